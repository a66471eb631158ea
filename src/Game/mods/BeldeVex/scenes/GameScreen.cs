/*
 * Holds the game screen's per-screen state: six bottom action buttons with their replace hints and
 * bindings, drag-and-drop tracking, chat rendering values, debug lines and the hotkey service.
 */
using BeldeVex.Domain;
using BeldeVex.UI;
using Godot;
using System.Collections.Generic;

namespace BeldeVex.Scenes
{
    public partial class GameScreen
    {
        /// <summary>
        /// The button array and the replace-hint array share the same six slot indices.
        /// </summary>
        private readonly Button[] _bottomActionButtons = new Button[6];
        private readonly ActionButtonReplaceHint[] _bottomActionReplaceHints = new ActionButtonReplaceHint[6];

        private ActionButtonBindings _actionButtonBindings = new();
        /// <summary>Klucz postaci, do którego załadowano <see cref="_actionButtonBindings"/>.</summary>
        private string _actionButtonCharacterKey = "";

        private string _actionButtonDragPanelId = "";
        /// <summary>
        /// Starts at -1, outside the slot indices 0 to 5 of the two six-element arrays.
        /// </summary>
        private int _actionButtonDropHighlightSlot = -1;

        private string _playerListSortCharacterKey = "";

        /// <summary>
        /// The chat fields all start at -1; for the selected line index, -1 lies outside any
        /// zero-based position.
        /// </summary>
        private int _chatRenderedRevision = -1;
        private ChatChannel _chatRenderedChannel = (ChatChannel)(-1);
        private int _chatInlineScaleStamp = -1;
        private int _chatSelectedGlobalLineIndex = -1;

        private readonly List<string> _debugLines = new();
        private readonly BeldeVex.UI.Hotkeys.GameHotkeyService _hotkeys = new();
    }
}
