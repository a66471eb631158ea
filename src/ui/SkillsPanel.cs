/*
 * A side panel that manages spells and macros, bound to the session's world and player magic list.
 * _Ready builds the UI, subscribes to world, magic, locale, macro-runner and texture events, binds
 * the character's saved state, and refreshes; most of these events lead to a refresh. Drags are
 * driven in two ways: single-window drags from _Input events, and cross-window drags by polling
 * the screen mouse in _Process. Both end in FinishDrag. The static IsDragActive, ActiveDragHost
 * and DragStateChanged members publish drag state for other code.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Scenes;
using BeldeVex.Scenes.Radial;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.UI;

/// <summary>Side panel: spell list, macro nav, create flow and sequence drag-drop.</summary>
public partial class SkillsPanel : Control, IUiResizeAware
{
    public static bool IsDragActive { get; private set; }

    public static SkillsPanel? ActiveDragHost { get; private set; }

    public static event Action? DragStateChanged;
    /// <summary>
    /// Matches the 40-pixel pivot given to the ghost in BuildUi.
    /// </summary>
    private const float DragGhostSize = 80f;
    /// <summary>
    /// Height in pixels of each autoscroll edge zone and band.
    /// </summary>
    private const float AutoscrollZone = 72f;
    /// <summary>
    /// Pixels per second at the very edge, scaled down towards the inner edge of the zone.
    /// </summary>
    private const float AutoscrollMaxSpeed = 600f;

    private readonly SkillActionMenuHost _actionMenu;
    private readonly List<SkillsNavRow> _macroNavRows = [];
    private readonly List<SkillListRow> _spellRows = [];
    private readonly List<SkillSequenceCard> _sequenceCards = [];
    private readonly List<SkillListEntry> _spellEntryBuffer = [];

    private string _characterKey = "";
    private int _lastMacroIndexForEditing = -1;
    private SkillListRow? _contextSpellRow;
    private SkillsNavRow? _contextNavRow;
    private int _contextMacroSpellIndex = -1;
    private WorldState _world = null!;
    private PlayerMagicList _magics = null!;

    private Button? _createMacroButton;
    private Label? _allTitle;
    private Label? _sequenceTitle;
    private Label? _dragHint;
    private Control? _allSection;
    private Control? _sequenceSection;
    private Control? _quickSection;
    private Control? _macroSection;
    private Control? _quickHost;
    private QuickAccessPanel? _quickMirror;
    private SkillsNavRow? _allSpellsNavRow;
    private DragPanScroll? _navScroll;
    private VBoxContainer? _navContent;
    private DragPanScroll? _spellScroll;
    private VBoxContainer? _spellContent;
    private DragPanScroll? _sequenceScroll;
    private Control? _sequenceContent;
    private NinePatchRect? _sequenceDrop;
    private NinePatchRect? _insertLine;
    private NinePatchRect? _bandTop;
    private NinePatchRect? _bandBottom;
    private TextureRect? _arrowTop;
    private TextureRect? _arrowBottom;
    private CanvasLayer? _dragLayer;
    private Control? _dragGhost;
    private TextureRect? _dragIcon;

    private bool _dragActive;
    /// <summary>
    /// Set by _Process once a cross-window drag has seen the left button held; a release seen while
    /// it is false is ignored.
    /// </summary>
    private bool _crossDragArmed;
    private SkillsDragKind _dragKind = SkillsDragKind.None;
    private uint _dragSpellId;
    private int _dragMacroIndex = -1;
    private string _dragMacroName = "";
    private Vector2 _dragPointerGlobal;
    private Vector2 _dragStart;
    /// <summary>
    /// False while a cross-window drag is outside this window's canvas, which stops autoscroll.
    /// </summary>
    private bool _dragPointerInside;
    private SkillListRow? _dragSpellRow;
    private SkillsNavRow? _dragMacroRow;
    /// <summary>
    /// Index of the sequence card being dragged, or −1. Layout and slot counting skip this card.
    /// </summary>
    private int _sequenceDragIndex = -1;
    /// <summary>
    /// Index of the sequence card that is swiped open, or −1.
    /// </summary>
    private int _openSwipeIndex = -1;
    private int _sequenceCount;
    private int _macroDropHighlightIndex = -1;
    private bool _scrollStyled;

    private Window? _namePrompt;
    private LineEdit? _nameInput;
    private Control? _namePromptIconHost;
    private TextureRect? _namePromptIcon;
    private Label? _namePromptIconLabel;
    private Button? _namePromptOk;
    private Button? _namePromptCancel;
    private int _namePromptIconIndex = 1;
    private Timer? _macroMenuTimer;
    /// <summary>
    /// Bumped by every CancelMacroMenuDelay; a delayed macro menu opens only if this still equals
    /// _macroMenuScheduledGen.
    /// </summary>
    private int _macroMenuGen;
    private int _macroMenuScheduledGen;
    private SkillsNavRow? _macroMenuRow;

    private enum SkillsDragKind
    {
        None = 0,
        Spell = 1,
        Macro = 2,
        Sequence = 3,
    }

    public SkillsPanel()
    {
        _actionMenu = new SkillActionMenuHost(this);
    }

    /// <summary>
    /// The order matters: the UI must exist before WireEvents and RefreshAll touch its controls. A
    /// second ApplyLayout is deferred until sizes have settled.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;
        _world = GameSession.Instance.World;
        _magics = _world.Magics;
        BuildUi();
        WireEvents();
        TryLoadCharacterState();
        RefreshAll();
        Callable.From(ApplyLayout).CallDeferred();
    }

    /// <summary>
    /// Cancels pending menus, returns the ghost and clears the static drag host, then detaches the
    /// event handlers on the world, magic list, locale, runner and image service.
    /// </summary>
    public override void _ExitTree()
    {
        CancelMacroMenuDelay();
        _actionMenu.Close();
        ReleaseCrossWindowGhost();
        SetDragActive(false);
        _world.PlayerChanged -= OnPlayerChanged;
        _magics.Changed -= OnMagicsChanged;
        _magics.SelectionChanged -= OnSelectionChanged;
        GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
        GameSession.Instance.SkillMacroRunner.SpellStepChanged -= OnMacroStepChanged;
        ImageService.Instance.TextureAvailable -= OnTextureAvailable;
    }

    /// <summary>
    /// In single-window mode this only keeps the pointer marked as inside and updates visuals;
    /// motion arrives through _Input. In cross-window mode, once the button has been seen held, a
    /// release finishes the drag at the screen mouse. While held, the ghost follows the
    /// window-local canvas point or, outside the window, the raw screen point.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_dragActive)
        {
            return;
        }

        if (!CrossWindowDrag.Enabled)
        {
            _dragPointerInside = true;
            UpdateDragVisuals((float)delta);
            return;
        }

        var screen = CrossWindowDrag.ScreenMouse;
        if (!CrossWindowDrag.LeftHeld)
        {
            if (!_crossDragArmed)
            {
                return;
            }

            FinishDrag(screen);
            return;
        }

        _crossDragArmed = true;
        var window = GetWindow();
        if (window is not null && CrossWindowDrag.TryMouseCanvas(window, out var localCanvas))
        {
            _dragPointerInside = true;
            _dragPointerGlobal = localCanvas;
            // Computed before Restore re-parents the ghost, so Reveal runs only when the ghost was
            // hidden or had been moved off the layer.
            var restore = _dragGhost.Visible == false || _dragGhost.GetParent() != _dragLayer;
            CrossWindowDrag.Restore(_dragGhost, _dragLayer);
            if (restore)
            {
                CrossWindowDrag.Reveal(_dragGhost);
            }

            MoveDragGhost(localCanvas);
        }
        else
        {
            _dragPointerInside = false;
            PlaceDragIcon(screen);
        }

        UpdateDragVisuals((float)delta);
    }

    public override void _Input(InputEvent @event)
    {
        if (TryHandleDragInput(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        if (TryCloseSwipeOnOutsidePress(@event))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Returns true when the event was used by the drag, and _Input then marks it handled. A
    /// cross-window drag consumes only the left release. A single-window drag also consumes motion
    /// with the left button held and screen drags; touch positions are converted with the viewport
    /// canvas transform.
    /// </summary>
    public bool TryHandleDragInput(InputEvent @event)
    {
        if (!_dragActive)
        {
            return false;
        }

        if (CrossWindowDrag.Enabled)
        {
            // Ignore per-window MouseMotion.
            // Ghost tracks in _Process; release uses CrossWindowDrag.ScreenMouse.
            if (@event is InputEventMouseButton releaseCross
                && !releaseCross.Pressed
                && releaseCross.ButtonIndex == MouseButton.Left)
            {
                FinishDrag(CrossWindowDrag.ScreenMouse);
                return true;
            }

            return false;
        }

        switch (@event)
        {
            case InputEventMouseMotion motion when (motion.ButtonMask & MouseButtonMask.Left) != 0:
                MoveDragGhost(motion.GlobalPosition);
                return true;
            case InputEventScreenDrag drag:
                MoveDragGhost(GetViewport().GetCanvasTransform() * drag.Position);
                return true;
            case InputEventMouseButton button when button.ButtonIndex == MouseButton.Left && !button.Pressed:
                FinishDrag(button.GlobalPosition);
                return true;
            case InputEventScreenTouch touch when !touch.Pressed:
                FinishDrag(GetViewport().GetCanvasTransform() * touch.Position);
                return true;
        }

        return false;
    }

    /// <summary>
    /// Becoming visible refreshes the data and the layout; a resize only re-lays out.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationVisibilityChanged && IsVisibleInTree())
        {
            RefreshAll();
            ApplyLayout();
        }

        if (what == NotificationResized)
        {
            ApplyLayout();
        }
    }

    /// <summary>
    /// Also re-lays out the name prompt if it is showing.
    /// </summary>
    public void OnUiResize()
    {
        ApplyLayout();
        if (_namePrompt is { Visible: true })
        {
            LayoutNamePrompt();
        }
    }

    private void WireEvents()
    {
        _createMacroButton!.Pressed += OnCreateMacroPressed;
        _spellScroll!.Resized += SyncListWidths;
        _sequenceScroll!.Resized += SyncListWidths;
        _navScroll!.Resized += SyncListWidths;
        _world.PlayerChanged += OnPlayerChanged;
        _magics.Changed += OnMagicsChanged;
        _magics.SelectionChanged += OnSelectionChanged;
        GameLocale.Instance.LocaleChanged += OnLocaleChanged;
        GameSession.Instance.SkillMacroRunner.SpellStepChanged += OnMacroStepChanged;
        ImageService.Instance.TextureAvailable += OnTextureAvailable;
    }

    private void OnTextureAvailable(ImageCategory category, uint imageId)
    {
        if (category != ImageCategory.Magic)
        {
            return;
        }

        RefreshSpellList();
        RefreshSequence();
    }

    private void OnLocaleChanged()
    {
        _dragHint!.Text = GameLocale.Tr("SKILLS_MACRO_DRAG_HINT");
        _createMacroButton!.Text = GameLocale.Tr("SKILLS_CREATE_MACRO");
        _allTitle!.Text = GameLocale.Tr("SKILLS_ALL_SPELLS");
        if (_namePromptOk is not null)
        {
            _namePromptOk.Text = GameLocale.Tr("SKILLS_PROMPT_OK");
        }

        if (_namePromptCancel is not null)
        {
            _namePromptCancel.Text = GameLocale.Tr("SKILLS_PROMPT_CANCEL");
        }

        if (_nameInput is not null)
        {
            _nameInput.PlaceholderText = GameLocale.Tr("SKILLS_MACRO_NAME_HINT");
        }

        RefreshAll();
    }

    private void OnPlayerChanged()
    {
        TryLoadCharacterState();
    }

    /// <summary>
    /// The key combines the account login and the player id. The same key does nothing, so a
    /// repeated event for the same character keeps the current selection. A new key rebinds _magics
    /// to that character and returns to the all-spells view.
    /// </summary>
    private void TryLoadCharacterState()
    {
        var key = ClientDataPaths.BuildCharacterKey(_world.AccountLogin, _world.Player.ID);
        if (key == _characterKey)
        {
            return;
        }

        _characterKey = key;
        _magics.BindCharacter(_characterKey);
        _magics.SelectAllSpells();
    }

    private void OnMagicsChanged()
    {
        RefreshAll();
    }

    private void OnSelectionChanged()
    {
        RefreshAll();
    }

    /// <summary>
    /// Only the macro rows are refreshed when the runner advances a step; the event's values are
    /// ignored.
    /// </summary>
    private void OnMacroStepChanged(int _, int __, int ___)
    {
        RefreshNavList();
    }
}
