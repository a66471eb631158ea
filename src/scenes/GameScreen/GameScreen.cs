/*
 * Holds the game screen's widget references and layout constants, and wires the six bottom action
 * slots, the radial launch menu, and the bank, born-city and bulletin panels to world events. A
 * per-character binding set, keyed by account login and player ID, decides which panel each slot
 * opens, and it is saved whenever a slot changes. Long-pressing a launch menu entry starts a drag:
 * pointer motion moves a ghost and highlights the nearest slot, and releasing over a slot writes
 * the entry's panel ID into it. The bank, bulletin and born-city handlers are guarded by bound
 * flags, so repeated binding or unbinding does nothing. Panels open through the shared slide panel
 * controller and take their titles from the current location.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Protocol;
using BeldeVex.Scenes.ContextMenu;
using BeldeVex.Storage;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes;

public partial class GameScreen : Control
{
    /// <summary>
    /// Ghost control that follows the pointer during a slot drag. It is created in
    /// BindBottomActionButtons and freed in UnbindBottomActionButtons.
    /// </summary>
    private ActionButtonDragGhost _actionButtonDragGhost = null!;
    /// <summary>
    /// Set from BeginActionButtonDrag until FinishActionButtonDrag. While it is set, pointer input
    /// is routed to the drag, and presses no longer dismiss the launch menu.
    /// </summary>
    private bool _actionButtonDragActive;
    /// <summary>
    /// Last drag pointer position in canvas-global coordinates. Per-frame processing reuses it, so
    /// the ghost and highlight stay current even between input events.
    /// </summary>
    private Vector2 _actionButtonDragPoint;
    /// <summary>
    /// Lets BindPortraitActionSlots attach the Pressed handler and hint for slots 3 to 5 only once.
    /// </summary>
    private bool _portraitActionSlotsBound;

    private ActionLaunchMenuPanel _actionLaunchMenu = null!;
    private HamburgerMenuButton _btnMenu = null!;

    /// <summary>
    /// Set by BindBankUi and cleared by UnbindBankUi, so LocationChanged is subscribed at most
    /// once.
    /// </summary>
    private bool _bankUiBound;

    /// <summary>
    /// Same guard as the bank flag, for the born-city and death search party events.
    /// </summary>
    private bool _bornCityUiBound;

    /// <summary>
    /// Same guard as the bank flag, for BulletinChanged and the bulletin's LocationChanged handler.
    /// </summary>
    private bool _bulletinUiBound;

    private const int ChatFontSize = 14;
    private const int ChatInputFontSize = 15;
    private const float ChatInputRowHeight = 48f;
    private const float ChatContentLeftInset = 10f;
    private const float ChatInputRowGap = 8f;
    private const float ChatTabsGap = 0f;
    private const float ChatInputBottomInset = 2f;
    private const float PlayerListWidthFraction = 0.4f;
    private const float ChatToolbarButtonGap = 4f;
    private const float ChatToolbarRightPadding = 4f;
    private const float ChatPlayerListSearchWidth = 128f;
    private const float ChatPlayerListSearchGap = 4f;
    private const float ChatPlayerListSearchTrailingGap = 6f;
    /// <summary>
    /// Portrait mode takes its value from PortraitChatLayout. Any other mode, or a call before
    /// _mainLayout is assigned, uses the desktop ChatMetrics value. The two properties below follow
    /// the same rule.
    /// </summary>
    private float ChatTabsHeight => _mainLayout == null ||
                                    _mainLayout.CurrentMode != MainScreenLayoutMode.Portrait
        ? ChatMetrics.TabBarHeight
        : PortraitChatLayout.TabBarHeight;

    private float ChatToolbarButtonSize => _mainLayout == null ||
                                           _mainLayout.CurrentMode != MainScreenLayoutMode.Portrait
        ? ChatMetrics.ToolbarIconDisplaySize
        : PortraitChatLayout.ToolbarIconSize;

    private float ChatPlayerListSearchFieldHeight => _mainLayout == null ||
                                                     _mainLayout.CurrentMode != MainScreenLayoutMode.Portrait
        ? ChatMetrics.PlayerListSearchFieldHeight
        : PortraitChatLayout.PlayerListSearchFieldHeight;

    /// <summary>
    /// Search field plus its trailing gap: 128 + 6 = 134 pixels.
    /// </summary>
    private static float ChatPlayerListSearchBlockWidth =>
        ChatPlayerListSearchWidth + ChatPlayerListSearchTrailingGap;
    private ChatPlayerListView _playerListView = null!;
    private TextureButton _playerListToggleButton = null!;
    private TextureButton _playerListSortButton = null!;
    private TextureButton _chatExpandToggleButton = null!;
    private ChatPlayerListSearchBar _playerListSearchBar = null!;
    private PopupMenu _playerListSortPopup = null!;
    private bool _playerListPanelVisible;
    private bool _chatExpanded;
    private bool _playerListSortPrefsBound;
    private PlayerListSortMode _playerListSortMode = PlayerListSortMode.Level;

    /// <summary>
    /// Localization keys for the chat tab captions, one per tab.
    /// </summary>
    internal static readonly string[] ChatTabKeys =
    [
        "CHAT_TAB_ALL", "CHAT_TAB_COMBAT", "CHAT_TAB_GENERAL", "CHAT_TAB_PRIVATE", "CHAT_TAB_GROUP", "CHAT_TAB_ALLIANCE"
    ];

    private int _chatRenderedLineCount;
    private int _chatNickColorRevision;
    private bool _chatContinueQueued;
    private const int MaxChatLinesPerFlush = 32;
    private const int MaxDebugLineCount = 80;

    private MainScreenLayout _mainLayout = null!;
    private Control _bottomContent = null!;
    private Control _chatHeaderBackground = null!;
    private ColorRect _chatBackground = null!;
    private Control _chatRow = null!;
    private ChatTabBar _chatTabs = null!;
    private Control _locationImagePanel = null!;
    private LocationImagePanel _locationImageSwipe = null!;
    private LocationInfoPanel _locationInfoPanel = null!;
    private LocationEnterButton _locationEnterButton = null!;
    private EntityStripPanel _entityStripPanel = null!;
    private RichTextLabel _chatView = null!;
    private ChatChannel _activeChatChannel = ChatChannel.All;
    private int _chatLinesProcessed;
    private ChatTextInput _chatInput = null!;
    private Button _debugToggle = null!;
    private Control _debugPanel = null!;
    private Label _debugTitle = null!;
    private RichTextLabel _debugLogView = null!;
    private ChatSendButton _sendChatButton = null!;
    private ChatChannelButton _chatChannelButton = null!;
    private ChatSmileButton _smileChatButton = null!;
    private ChatSmilePanel _smilePanel = null!;
    private Control _moveOverlay = null!;
    private LocationSwipeTrail _locationSwipeTrail = null!;
    private SmallStateButton _btnUp = null!;
    private SmallStateButton _btnDown = null!;
    private SmallStateButton _btnForward = null!;
    private SmallStateButton _btnBack = null!;
    private SmallStateButton _btnLeft = null!;
    private SmallStateButton _btnRight = null!;
    private EntityActionMenu _entityActionMenu = null!;
    private PackedScene _entityActionMenuScene = null!;
    private ActionMenu _contextActionMenu = null!;
    private PackedScene _contextActionMenuScene = null!;
    private ActionMenu _inventoryItemActionMenu = null!;
    private bool _hasPendingChatMenuCenterCanvasGlobal;
    private Vector2 _pendingChatMenuCenterCanvasGlobal;
    private string _hoveredChatMeta = "";
    private bool _chatMetaHoverActive;
    private EntityIdentity _suppressRadialOpenFor;
    private LocationImageTransition _locationTransition = null!;
    private TextureRect _locationMinimapFrame = null!;
    private TextureRect _locationMinimapDecorOverlay = null!;
    private LocationMapOverlay _locationMapOverlay = null!;
    private LocationSwipeArrowOverlay _swipeArrow = null!;
    private ColorRect _locationBackgroundFallback = null!;
    private QuickAccessPanel _quickAccessPanel = null!;
    private Control _actionButtonRow = null!;
    private Button _btnInv = null!;
    private Button _btnSkills = null!;
    private Button _btnQuests = null!;
    private Button _btnGroup = null!;
    private Button _btnMap = null!;
    private Button _btnBank = null!;
    private SlidePanelController _slidePanels = null!;
    private uint _locationBackgroundGeneration;
    private MoveDirection? _pendingTransitionDirection;
    private int _pendingTransitionLocationId;
    private int _pendingMoveTickCount;
    private int _pendingPanOriginX;
    private int _pendingPanOriginY;
    private float _locationImageAreaWidth;
    private float _locationImageAreaHeight;
    private float _locationImageOriginX;
    private float _locationImageOriginY;
    private Texture2D? _displayedLocationTexture;
    private bool _chatTabsConfigured;
    private bool _viewportSizeChangedHooked;
    private uint _cachedGroupLeaderId;
    private bool _cachedIsGroupLeader;
    private float _virtualKeyboardBottomInset;
    private bool _trackVirtualKeyboardForChat;
    private Window? _hotkeyWindow;
    private Tween? _debugPanelTween;
    private LocationGroundOpenButton _groundOpenButton = null!;
    private LocationGroundPanel _groundPanel = null!;
    private bool _groundPanelOpen;
    private bool _guildTreeUiBound;
    private bool _innUiBound;
    private UiResizeCoalescer _mainLayoutCoalescer = null!;

    private const float QuickAccessSlideSeconds = 0.16f;
    private Vector2? _qaSlideFrom;
    private Tween? _qaSlideTween;
    private Control? _qaSlideHost;
    private bool _qaSlideHostClip;
    private int _qaSlideHostZ;

    /// <summary>
    /// Number-row and numpad keys share one order, with index 0 for 1 and index 9 for 0. A digit
    /// pressed on either block therefore maps to the same index.
    /// </summary>
    private static readonly Key[] NumberRowKeys =
    [
        Key.Key1, Key.Key2, Key.Key3, Key.Key4, Key.Key5,
        Key.Key6, Key.Key7, Key.Key8, Key.Key9, Key.Key0
    ];

    private static readonly Key[] NumpadKeys =
    [
        Key.Kp1, Key.Kp2, Key.Kp3, Key.Kp4, Key.Kp5,
        Key.Kp6, Key.Kp7, Key.Kp8, Key.Kp9, Key.Kp0
    ];

    private LocationMapOpenButton _mapOpenButton = null!;

    private bool _questDialogsBound;

    private Action? _chatWindowMenuClosed;
    private ReconnectOverlay _reconnectOverlay = null!;

    private bool _shopUiBound;

    /// <summary>
    /// Registers the three fixed buttons as slots 0 to 2, then creates the drag ghost and loads the
    /// current character's bindings. PlayerChanged reloads them whenever the character key changes.
    /// </summary>
    private void BindBottomActionButtons()
    {
        BindActionSlot(0, _btnInv);
        BindActionSlot(1, _btnSkills);
        BindActionSlot(2, _btnQuests);

        _actionButtonDragGhost = new ActionButtonDragGhost();
        AddChild(_actionButtonDragGhost);

        GameSession.Instance.World.PlayerChanged += OnActionButtonPlayerChanged;
        TryLoadActionButtonBindings();
    }

    private void BindPortraitActionSlots()
    {
        // Returns early if the slots are already bound or any portrait button is still missing, so
        // callers can retry until all three exist.
        if (_portraitActionSlotsBound || _btnGroup == null || _btnMap == null || _btnBank == null)
            return;

        BindActionSlot(3, _btnGroup);
        BindActionSlot(4, _btnMap);
        BindActionSlot(5, _btnBank);
        _portraitActionSlotsBound = true;
        // Applies the bindings at once, so the newly bound slots show their icons and pressed
        // state.
        ApplyBottomActionButtons();
    }

    private void BindActionSlot(int slot, Button button)
    {
        // Slot indices must be 0 to 5 to fit the six-entry button and hint arrays. Out-of-range
        // slots and freed buttons are ignored.
        if (slot < 0 || slot >= 6 || !GodotObject.IsInstanceValid(button))
            return;

        _bottomActionButtons[slot] = button;
        var slotIndex = slot;
        // The lambda captures this call's slot index, so each button reports its own slot.
        button.Pressed += () => OnBottomActionSlotPressed(slotIndex);

        // Each button gets its own replace-hint child, which RefreshBottomActionReplaceHints shows
        // while the launch menu is open.
        var hint = new ActionButtonReplaceHint();
        button.AddChild(hint);
        _bottomActionReplaceHints[slot] = hint;
    }

    private void UnbindBottomActionButtons()
    {
        // The null-conditional check lets teardown run after the session or world is already gone.
        if (GameSession.Instance?.World != null)
            GameSession.Instance.World.PlayerChanged -= OnActionButtonPlayerChanged;

        if (GodotObject.IsInstanceValid(_actionButtonDragGhost))
            _actionButtonDragGhost.QueueFree();
    }

    private void OnActionButtonPlayerChanged()
    {
        TryLoadActionButtonBindings();
    }

    private void TryLoadActionButtonBindings()
    {
        var world = GameSession.Instance.World;
        var key = ClientDataPaths.BuildCharacterKey(world.AccountLogin, world.Player.ID);
        // An unchanged key means the same character. Returning here keeps repeated PlayerChanged
        // events for that player from reloading and discarding in-memory bindings.
        if (key == _actionButtonCharacterKey)
            return;

        // Saves under the previous key before switching, so the outgoing character's bindings are
        // written to their own key.
        PersistActionButtonBindings();
        _actionButtonCharacterKey = key;
        // An empty key gets a fresh default binding set, which PersistActionButtonBindings never
        // saves because it skips empty keys.
        _actionButtonBindings = string.IsNullOrEmpty(key)
            ? new ActionButtonBindings()
            : ActionButtonSlotStore.Load(key);
        ApplyBottomActionButtons();
    }

    private void PersistActionButtonBindings()
    {
        if (string.IsNullOrEmpty(_actionButtonCharacterKey))
            return;

        ActionButtonSlotStore.Save(_actionButtonCharacterKey, _actionButtonBindings);
    }

    private void ApplyBottomActionButtons()
    {
        RefreshBottomActionButtonLabels();
        UpdateBottomActionButtonStates();
    }

    private void OnBottomActionSlotPressed(int slot)
    {
        // Presses on a slot bound to nothing, or to a panel that is not currently available, do
        // nothing.
        var panelId = _actionButtonBindings.GetPanelId(slot);
        if (string.IsNullOrEmpty(panelId) || !ActionButtonCatalog.IsAvailable(panelId))
            return;

        ActivateActionPanel(panelId);
    }

    private void ActivateActionPanel(string panelId)
    {
        // Most IDs open the slide panel of the same name. Group and world map use their own
        // handlers, chat opens only on desktop PC, and any other ID is checked for the exit-game
        // entry.
        switch (panelId)
        {
            case "panel.inventory":
                OpenSlidePanel("panel.inventory");
                break;
            case "panel.skills":
                OpenSlidePanel("panel.skills");
                break;
            case "panel.quests":
                OpenSlidePanel("panel.quests");
                break;
            case "panel.group":
                OnGroupButtonPressed();
                break;
            case "panel.world_map":
                OnMapOpenPressed();
                break;
            case "panel.bank":
                OpenSlidePanel("panel.bank");
                // The title is set only if the bank panel is open after the call.
                if (_slidePanels.IsOpen("panel.bank"))
                    FindOpenBankShell()?.SetTitle(ResolveBankTitle());
                break;
            case "panel.stats":
                OpenSlidePanel("panel.stats");
                break;
            case "panel.pets":
                OpenSlidePanel("panel.pets");
                break;
            case "panel.chat":
                if (UiMetrics.IsDesktopPcPlatform())
                    OpenSlidePanel("panel.chat");
                break;
            default:
                if (ActionButtonCatalog.IsExitGame(panelId))
                    RequestExitGame();
                break;
        }
    }

    private void BindActionLaunchMenuDrag()
    {
        _actionLaunchMenu.ItemLongPressDrag += OnActionMenuItemLongPressDrag;
    }

    private void OnActionMenuItemLongPressDrag(string panelId, Vector2 globalStart)
    {
        // Unknown IDs are ignored, and so is a second long press while a drag is already running.
        if (!ActionButtonCatalog.IsKnown(panelId) || _actionButtonDragActive)
            return;

        BeginActionButtonDrag(panelId, globalStart);
    }

    private void BeginActionButtonDrag(string panelId, Vector2 globalStart)
    {
        _actionButtonDragActive = true;
        _actionButtonDragPanelId = panelId;
        // -1 means no slot is highlighted, so the first highlight update counts as a change.
        _actionButtonDropHighlightSlot = -1;
        _actionButtonDragPoint = globalStart;
        // The ghost is sized to the launch menu's current circle size, or 0 if the menu has been
        // freed.
        _actionButtonDragGhost.ShowAt(
            globalStart,
            GodotObject.IsInstanceValid(_actionLaunchMenu) ? _actionLaunchMenu.CurrentCircleSize : 0f,
            panelId);
    }

    /// <summary>
    /// Returns true when the drag consumes the event. Mouse events already carry canvas-global
    /// positions, while touch positions are converted from viewport coordinates. A left-button
    /// release or any touch release ends the drag. Other events, such as new presses, pass through.
    /// </summary>
    private bool TryHandleActionButtonDragInput(InputEvent @event)
    {
        if (!_actionButtonDragActive)
            return false;

        if (@event is InputEventMouseMotion motion)
        {
            _actionButtonDragPoint = motion.GlobalPosition;
            _actionButtonDragGhost.MoveTo(_actionButtonDragPoint);
            UpdateActionButtonDropHighlight(_actionButtonDragPoint);
            return true;
        }

        if (@event is InputEventScreenDrag drag)
        {
            _actionButtonDragPoint = ToCanvasGlobal(drag.Position);
            _actionButtonDragGhost.MoveTo(_actionButtonDragPoint);
            UpdateActionButtonDropHighlight(_actionButtonDragPoint);
            return true;
        }

        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mouse)
        {
            FinishActionButtonDrag(mouse.GlobalPosition);
            return true;
        }

        if (@event is InputEventScreenTouch { Pressed: false } touch)
        {
            FinishActionButtonDrag(ToCanvasGlobal(touch.Position));
            return true;
        }

        return false;
    }

    private Vector2 ToCanvasGlobal(Vector2 viewportPosition)
    {
        var vp = GetViewport();
        // Applies the canvas transform to turn viewport coordinates into canvas coordinates.
        // Without a viewport, the position is returned unchanged.
        return vp == null ? viewportPosition : vp.GetCanvasTransform() * viewportPosition;
    }

    private void UpdateActionButtonDragProcess()
    {
        if (!_actionButtonDragActive)
            return;

        // Per-frame refresh from the last stored point. This keeps the ghost and highlight right
        // when the layout moves under a still pointer.
        _actionButtonDragGhost.MoveTo(_actionButtonDragPoint);
        UpdateActionButtonDropHighlight(_actionButtonDragPoint);
    }

    private void FinishActionButtonDrag(Vector2 globalPosition)
    {
        if (!_actionButtonDragActive)
            return;

        // Reads the panel ID before the drag state below is cleared.
        var panelId = _actionButtonDragPanelId;
        var slot = ResolveActionButtonDropSlot(globalPosition);

        // The drag state is reset before the slot check. A drop outside every slot therefore
        // cancels the drag and leaves the bindings unchanged.
        ClearActionButtonDropHighlight();
        _actionButtonDragActive = false;
        _actionButtonDragPanelId = "";
        _actionButtonDragGhost.Hide();

        if (slot < 0 || !ActionButtonCatalog.IsKnown(panelId))
            return;

        // A successful drop replaces that slot's binding and saves it at once. It then refreshes
        // the buttons and closes the launch menu.
        _actionButtonBindings.SetPanelId(slot, panelId);
        PersistActionButtonBindings();
        ApplyBottomActionButtons();
        CloseActionLaunchMenu();
    }

    private int ResolveActionButtonDropSlot(Vector2 globalPosition)
    {
        // Tries an exact hit first. Only if no button contains the point does it retry with every
        // rect grown by 8 pixels, so a drop 5 pixels outside a button still lands on it.
        var hit = HitActionButtonSlot(globalPosition, 0f);
        return hit >= 0 ? hit : HitActionButtonSlot(globalPosition, 8f);
    }

    /// <summary>
    /// Among valid, visible buttons whose rect (grown by the given amount) contains the point,
    /// returns the one whose center is nearest, or -1 if none match. The grown rects can overlap,
    /// and the nearest center settles ties. Squared distance is enough for this comparison.
    /// </summary>
    private int HitActionButtonSlot(Vector2 globalPosition, float grow)
    {
        var best = -1;
        var bestDist = float.MaxValue;
        for (var i = 0; i < 6; i++)
        {
            var button = _bottomActionButtons[i];
            if (!GodotObject.IsInstanceValid(button) || !button.Visible)
                continue;

            var rect = button.GetGlobalRect().Grow(grow);
            if (!rect.HasPoint(globalPosition))
                continue;

            var dist = rect.GetCenter().DistanceSquaredTo(globalPosition);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }

        return best;
    }

    private void UpdateActionButtonDropHighlight(Vector2 globalPosition)
    {
        var slot = ResolveActionButtonDropSlot(globalPosition);
        // An unchanged slot skips all work, so motion within one button does not reset colors on
        // every event.
        if (_actionButtonDropHighlightSlot == slot)
            return;

        ClearActionButtonDropHighlight();
        _actionButtonDropHighlightSlot = slot;
        if (slot >= 0 && GodotObject.IsInstanceValid(_bottomActionButtons[slot]))
            _bottomActionButtons[slot].Modulate = new Color(1.15f, 1.15f, 1.15f, 1f);
    }

    private void ClearActionButtonDropHighlight()
    {
        // Resets all six buttons to white, not just the last highlighted one, so no stale
        // highlight remains.
        for (var i = 0; i < 6; i++)
        {
            if (GodotObject.IsInstanceValid(_bottomActionButtons[i]))
                _bottomActionButtons[i].Modulate = Colors.White;
        }

        _actionButtonDropHighlightSlot = -1;
    }

    private void RefreshBottomActionReplaceHints()
    {
        // Hints are visible exactly while the launch menu is open, marking which slots a dragged
        // entry can replace.
        var menuOpen = GodotObject.IsInstanceValid(_actionLaunchMenu) && _actionLaunchMenu.IsOpen;
        for (var i = 0; i < 6; i++)
        {
            var hint = _bottomActionReplaceHints[i];
            if (!GodotObject.IsInstanceValid(hint))
                continue;

            hint.RefreshTexture();
            hint.SetHintVisible(menuOpen);
        }
    }

    private void UpdateBottomActionButtonStates()
    {
        for (var i = 0; i < 6; i++)
        {
            var button = _bottomActionButtons[i];
            if (!GodotObject.IsInstanceValid(button))
                continue;

            var panelId = _actionButtonBindings.GetPanelId(i);
            // The exit-game entry never shows as pressed. Other slots show as pressed while their
            // panel is open.
            var active = !ActionButtonCatalog.IsExitGame(panelId) && _slidePanels.IsOpen(panelId);
            SetActionButtonPressed(button, active);
        }
    }

    private void BindActionLaunchMenu()
    {
        // The menu is parented to the main layout and anchored top-left. ToggleAt then places it
        // relative to its anchor.
        _actionLaunchMenu = new ActionLaunchMenuPanel();
        _mainLayout.AddChild(_actionLaunchMenu);
        _actionLaunchMenu.SetAnchorsPreset(LayoutPreset.TopLeft);
        ConfigureActionLaunchMenuEntries();

        _btnMenu = GetNode<HamburgerMenuButton>("%BtnMenu");
        _btnMenu.Pressed += OnActionMenuButtonPressed;
    }

    private void ConfigureActionLaunchMenuEntries()
    {
        var entries = new List<ActionLaunchMenuEntry>();
        foreach (var descriptor in ActionButtonCatalog.EnumerateMenuItems())
        {
            // A per-entry local, so each OnActivate lambda activates its own panel.
            var panelId = descriptor.PanelId;
            entries.Add(new ActionLaunchMenuEntry
            {
                PanelId = panelId,
                LocaleKey = descriptor.MenuLocaleKey,
                OnActivate = () => ActivateActionPanel(panelId)
            });
        }

        _actionLaunchMenu.Configure(entries);
    }

    private void OnActionMenuButtonPressed()
    {
        if (!GodotObject.IsInstanceValid(_actionLaunchMenu) || !GodotObject.IsInstanceValid(_btnMenu))
            return;

        // In landscape, the menu is moved back under the main layout before toggling and may
        // extend above its host. In portrait it uses portrait chrome and stays within the host.
        // ResolveActionLaunchMenuHost picks RightBlock or the whole layout to match.
        var isPortrait = _mainLayout.CurrentMode == MainScreenLayoutMode.Portrait;
        if (!isPortrait)
            ReparentActionLaunchMenu(_mainLayout);

        // Anchors to the action button row while it exists, otherwise to the menu button.
        var anchor = GodotObject.IsInstanceValid(_actionButtonRow) ? _actionButtonRow : _btnMenu;
        _actionLaunchMenu.ToggleAt(
            anchor,
            ResolveActionLaunchMenuHost(),
            alignBelow: false,
            portraitChrome: isPortrait,
            allowAboveHost: !isPortrait);
        UpdateActionMenuButtonState();
    }

    private void CloseActionLaunchMenu()
    {
        if (!GodotObject.IsInstanceValid(_actionLaunchMenu) || !_actionLaunchMenu.IsOpen)
            return;
        _actionLaunchMenu.HideMenu();
        UpdateActionMenuButtonState();
    }

    private void UpdateActionMenuButtonState()
    {
        if (!GodotObject.IsInstanceValid(_btnMenu) || !GodotObject.IsInstanceValid(_actionLaunchMenu))
            return;
        _btnMenu.MenuOpen = _actionLaunchMenu.IsOpen;
        RefreshBottomActionReplaceHints();
    }

    private void RefreshActionLaunchMenuLocalizedUi()
    {
        if (GodotObject.IsInstanceValid(_actionLaunchMenu))
            _actionLaunchMenu.RefreshLocalizedText();
    }

    private void UpdateActionLaunchMenuActiveStates()
    {
        if (!GodotObject.IsInstanceValid(_actionLaunchMenu))
            return;

        _actionLaunchMenu.RefreshActiveStates(panelId =>
            !ActionButtonCatalog.IsExitGame(panelId) && _slidePanels.IsOpen(panelId));
    }

    /// <summary>
    /// Returns true only when it closed the menu. Points inside the menu or on the menu button
    /// leave it open, so a press on the button is left to its own toggle handler.
    /// </summary>
    private bool TryCloseActionLaunchMenuAtPoint(Vector2 canvasGlobal)
    {
        if (_actionButtonDragActive)
            return false;

        if (!GodotObject.IsInstanceValid(_actionLaunchMenu) || !_actionLaunchMenu.IsOpen)
            return false;

        if (_actionLaunchMenu.ContainsGlobalPoint(canvasGlobal))
            return false;

        if (GodotObject.IsInstanceValid(_btnMenu) && _btnMenu.GetGlobalRect().HasPoint(canvasGlobal))
            return false;

        CloseActionLaunchMenu();
        return true;
    }

    private void RefreshBottomActionButtonLabels()
    {
        for (var i = 0; i < 6; i++)
        {
            var button = _bottomActionButtons[i];
            if (!GodotObject.IsInstanceValid(button))
                continue;

            var panelId = _actionButtonBindings.GetPanelId(i);
            // Unavailable bindings are shown as an empty slot by passing an empty panel ID to the
            // icon lookup.
            if (!ActionButtonCatalog.IsAvailable(panelId))
                panelId = "";

            // Slot buttons show only an icon, so any caption text is cleared.
            button.Text = "";
            RoundActionButtonStyle.SetIcon(button, RoundActionButtonIcons.TryGet(panelId));
        }

        RefreshPortraitChatScrollButton();
    }

    private Control ResolveActionLaunchMenuHost()
    {
        return _mainLayout.CurrentMode != MainScreenLayoutMode.Portrait
            ? _mainLayout.RightBlock
            : _mainLayout;
    }

    /// <summary>
    /// Only pointer presses outside the menu and its button dismiss it. Events with no canvas
    /// position, or any event during a slot drag, are ignored.
    /// </summary>
    private bool TryDismissActionLaunchMenuInput(InputEvent @event)
    {
        if (_actionButtonDragActive)
            return false;

        if (!TryGetCanvasGlobal(@event, out var canvasGlobal))
            return false;

        if (!IsPointerPress(@event))
            return false;

        return TryCloseActionLaunchMenuAtPoint(canvasGlobal);
    }

    private void BindBankUi()
    {
        if (_bankUiBound)
            return;

        _bankUiBound = true;
        GameSession.Instance.World.LocationChanged += OnBankLocationChanged;
    }

    private void UnbindBankUi()
    {
        if (!_bankUiBound)
            return;

        _bankUiBound = false;
        GameSession.Instance.World.LocationChanged -= OnBankLocationChanged;
    }

    /// <summary>
    /// Moving to another location while the bank is open retitles it for the new location.
    /// </summary>
    private void OnBankLocationChanged()
    {
        if (!_slidePanels.IsOpen("panel.bank"))
            return;

        FindOpenBankShell()?.SetTitle(ResolveBankTitle());
    }

    private void OpenBankPanel()
    {
        // The launch menu is closed first. The title is then set only if the bank became the open
        // panel after Show.
        CloseActionLaunchMenu();
        var descriptor = SlidePanelCatalog.Get("panel.bank");
        _slidePanels.Show(descriptor);
        if (_slidePanels.OpenPanelId == "panel.bank")
            FindOpenBankShell()?.SetTitle(ResolveBankTitle());
    }

    /// <summary>
    /// Returns whether anything was closed, so callers can tell when the bank was not open.
    /// </summary>
    public bool TryCloseBankPanel()
    {
        if (!_slidePanels.IsOpen("panel.bank"))
            return false;

        _slidePanels.Hide("panel.bank");
        return true;
    }

    private SlidePanelShell? FindOpenBankShell()
    {
        return _slidePanels.TryGetShell("panel.bank");
    }

    private string ResolveBankTitle()
    {
        // When the location type equals 13, the location's own name becomes the title, falling
        // back to the localized BANK_TITLE if the name is blank. Every other type uses BANK_TITLE.
        if (GameSession.Instance.World.Loc.LocType != 13)
        {
            return GameLocale.Tr("BANK_TITLE");
        }

        var locName = GameSession.Instance.World.Loc.Name;
        return string.IsNullOrWhiteSpace(locName) ? GameLocale.Tr("BANK_TITLE") : locName;
    }

    private void BindBornCityUi()
    {
        if (_bornCityUiBound)
            return;

        _bornCityUiBound = true;
        var world = GameSession.Instance.World;
        world.BornCityReceived += OnBornCityReceived;
        world.DeathSearchPartyReceived += OnDeathSearchPartyReceived;
    }

    private void UnbindBornCityUi()
    {
        if (!_bornCityUiBound)
            return;

        _bornCityUiBound = false;
        var world = GameSession.Instance.World;
        world.BornCityReceived -= OnBornCityReceived;
        world.DeathSearchPartyReceived -= OnDeathSearchPartyReceived;
    }

    private void OnBornCityReceived()
    {
        var info = GameSession.Instance.World.BornCity;
        // A missing record means there is nothing to show, so no dialog is created.
        if (info == null)
            return;

        // The dialog is hosted on the scene tree root, so it is not confined to this screen's
        // layout.
        BornCityDialog.ShowOrRefresh(GameSession.Instance.World, info, GetTree().Root);
    }

    private void OnDeathSearchPartyReceived()
    {
        var info = GameSession.Instance.World.DeathSearchParty;
        if (info == null)
            return;

        // The world exposes this record as a nullable value, so the null check above guards the
        // .Value reads.
        DeathSearchPartyDialog.Show(info.Value.FreeUsesRemaining, info.Value.NextUseCost, GetTree().Root);
    }

    private void BindBulletinUi()
    {
        if (_bulletinUiBound)
            return;

        _bulletinUiBound = true;
        var world = GameSession.Instance.World;
        world.BulletinChanged += OnBulletinStateChanged;
        world.LocationChanged += OnBulletinLocationChanged;
    }

    private void UnbindBulletinUi()
    {
        if (!_bulletinUiBound)
            return;

        _bulletinUiBound = false;
        var world = GameSession.Instance.World;
        world.BulletinChanged -= OnBulletinStateChanged;
        world.LocationChanged -= OnBulletinLocationChanged;
    }

    /// <summary>
    /// Leaving a location while the board is open, either in world state or as a panel, closes
    /// both. If neither is open, nothing happens.
    /// </summary>
    private void OnBulletinLocationChanged()
    {
        var world = GameSession.Instance.World;
        if (!world.Bulletin.IsOpen && !_slidePanels.IsOpen("panel.bulletin"))
            return;

        CloseBulletinPanel();
        world.Bulletin.Close();
    }

    /// <summary>
    /// Keeps the slide panel in step with Bulletin.IsOpen. A closed state hides the panel, an open
    /// state with the panel already shown only updates the title, and otherwise the panel is
    /// opened.
    /// </summary>
    private void OnBulletinStateChanged()
    {
        if (!GameSession.Instance.World.Bulletin.IsOpen)
        {
            if (_slidePanels.IsOpen("panel.bulletin"))
                CloseBulletinPanel();
            return;
        }

        if (_slidePanels.IsOpen("panel.bulletin"))
        {
            FindOpenBulletinShell()?.SetTitle(ResolveBulletinTitle());
            return;
        }

        OpenBulletinPanel();
    }

    private void OpenBulletinPanel()
    {
        var descriptor = SlidePanelCatalog.Get("panel.bulletin");
        _slidePanels.Show(descriptor);
        FindOpenBulletinShell()?.SetTitle(ResolveBulletinTitle());
    }

    private void CloseBulletinPanel()
    {
        // This runs before Hide, so the board content has been allowed to close when the hide is
        // requested.
        if (FindOpenBulletinShell()?.ContentControl is BulletinBoardPanel board)
            board.AllowClose();

        if (_slidePanels.IsOpen("panel.bulletin"))
            _slidePanels.Hide("panel.bulletin");
    }

    private SlidePanelShell? FindOpenBulletinShell()
    {
        return _slidePanels.TryGetShell("panel.bulletin");
    }

    /// <summary>
    /// Title order: the bulletin's own location name, then the current location name, then the
    /// localized BOARD_TITLE when both are blank.
    /// </summary>
    private string ResolveBulletinTitle()
    {
        var title = GameSession.Instance.World.Bulletin.LocationName;
        if (string.IsNullOrWhiteSpace(title))
            title = GameSession.Instance.World.Loc.Name;
        return string.IsNullOrWhiteSpace(title) ? GameLocale.Tr("BOARD_TITLE") : title;
    }
}
