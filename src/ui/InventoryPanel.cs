/*
 * Runs the inventory screen. It lays out the equipment doll, weight bar, gift strip, scrollable
 * bag grid, quick-access mirror, drop zone and discard button, keeps them bound to the world
 * inventory through its change events, and turns slot gestures into item actions. Taps are told
 * apart as a double tap (use or unequip) or a delayed single tap (action menu). A long press lifts
 * the stack out of the model into saved fields and a ghost icon. That ghost follows input until
 * release, which discards, links to quick access, swaps or splits stacks locally, and then sends
 * the matching request when logged in.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI;

public partial class InventoryPanel : Control, IUiResizeAware, IItemSlotGestureActions
{
    /// <summary>
    /// Longest gap between two releases on the same slot that still counts as a double tap. For
    /// example, releases at 10.00 s and 10.25 s use the item, while a second release at 10.40 s
    /// starts a new single tap.
    /// </summary>
    private const float DoubleTapReleaseWindowSec = 0.32f;
    /// <summary>
    /// Wait after a single tap before the action menu opens, so a quick second tap can cancel it
    /// first.
    /// </summary>
    private const float SingleTapRadialDelaySec = 0.30f;
    /// <summary>
    /// Edge-scroll band: a drag pointer within 56 px of the bag scroll's top or bottom edge scrolls
    /// it. The speed rises linearly to 360 px/s at the very edge.
    /// </summary>
    private const float DragEdgeScrollZonePx = 56f;
    private const float DragEdgeScrollSpeedPxPerSec = 360f;
    /// <summary>
    /// Discard animation timing: the ghost shrinks to 0.18 of its drag scale and fades over 0.26 s
    /// before the drop request runs.
    /// </summary>
    private const float DropZoneZoomOutDuration = 0.26f;
    private const float DropZoneZoomOutEndScale = 0.18f;

    /// <summary>
    /// Fixed pixel geometry used by ApplyDesignLayout and LayoutBagSection to place every section
    /// absolutely instead of through containers.
    /// </summary>
    private const float DollSectionWidth = 256f;
    private const float DollSectionHeight = 556f;
    private const float WeightBarHeight = 56f;
    private const float SectionGap = 8f;
    private const float DropButtonGap = 40f;
    private const float LandscapeDiscardBottomGap = 16f;
    private const float BagColumnGap = 10f;
    private const float SideColumnGap = 14f;
    private const float SideColumnWidth = 297f;
    private const float QuickPanelHeight = 300f;
    private const float InsetPad = 10f;

    /// <summary>
    /// Last drag pointer position in canvas coordinates. MoveDragIcon and the cross-window branch
    /// of _Process write it; edge scrolling and drop-zone highlighting read it.
    /// </summary>
    private Vector2 _dragPointerGlobal;

    /// <summary>
    /// Reads the shared slot drag state, so other UI can check whether any slot drag is running
    /// without holding this panel.
    /// </summary>
    public static bool IsDragActive => ItemSlotDragState.IsDragActive;

    /// <summary>
    /// Raised by SetDragActive, and only when the active flag actually flips.
    /// </summary>
    public static event System.Action? DragStateChanged;

    private BagSlotGrid _bagGrid = null!;
    private VBoxContainer _bagScrollContent = null!;
    private MarginContainer _bagGridInsets = null!;
    private Control _bagScrollEndPad = null!;
    private Control _bagRowWidthHost = null!;
    private Control _bagScrollHost = null!;
    private DragPanScroll _bagScroll = null!;
    private VBoxContainer _bagColumn = null!;
    private Control _bagFooterHost = null!;
    private InventoryBagFooter _bagFooter = null!;
    private HBoxContainer _mainRow = null!;
    private VBoxContainer _portraitRoot = null!;
    private HBoxContainer _portraitTopRow = null!;
    private Control _flowersHost = null!;
    private Control _dollColumnHost = null!;
    /// <summary>
    /// Null until BuildQuickAccessMirror finds the game screen's quick-access panel to follow.
    /// </summary>
    private VBoxContainer? _quickAccessHost;
    private QuickAccessPanel? _quickAccessMirror;
    private InventoryFlowersPanel _flowersPanel = null!;
    private EquipmentSlotPanel _equipmentPanel = null!;
    /// <summary>
    /// Recorded on every ApplyDesignLayout pass.
    /// </summary>
    private bool _portraitLayoutApplied;

    /// <summary>
    /// Taken from the game session in _Ready before any UI is built, because the flowers panel is
    /// configured with it during construction.
    /// </summary>
    private WorldState _world = null!;
    /// <summary>
    /// Canvas layer 90 draws the drag ghost above the panel. CrossWindowDrag may move the icon out
    /// of this layer, and ReleaseCrossWindowGhost puts it back.
    /// </summary>
    private CanvasLayer _dragLayer = null!;
    private TextureRect _dragIcon = null!;
    /// <summary>
    /// Discard animation tween. It is killed before a new drag starts, in CleanupDragIconVisual,
    /// and on exit.
    /// </summary>
    private Tween? _dropZoneTween;
    private bool _dragActive;
    /// <summary>
    /// Set once the left button has been seen held during cross-window processing. Until then a
    /// frame without the button held does not finish the drag.
    /// </summary>
    private bool _crossDragArmed;
    private bool _dragFromEquipment;
    /// <summary>
    /// Source slot index of the current drag; reset to -1 as soon as FinishDrag starts.
    /// </summary>
    private int _dragSourceIndex = -1;
    /// <summary>
    /// Values of the lifted stack. The model stack is cleared when a drag starts, and these fields
    /// hold its contents until a drop, swap or restore. _dragSavedId returns to 0 once they have
    /// been written back or sent away, which makes later restore calls do nothing.
    /// </summary>
    private uint _dragSavedId;
    private int _dragSavedModif;
    private uint _dragSavedDurability;
    private uint _dragSavedCount;
    private int _dragSavedMagLevel;
    private uint _dragSavedCustomImageId;

    /// <summary>
    /// Single-tap generation counter. Every action that should cancel a pending menu increments it,
    /// and the timer callback acts only if the generation stored when scheduling still matches.
    /// </summary>
    private ulong _singleTapGen;
    private ulong _singleTapScheduledGen;
    private Timer? _singleTapTimer;
    private int _singleTapPendingSlotIndex;
    private bool _singleTapPendingFromEquipment;
    private Vector2 _singleTapPendingCenter;
    /// <summary>
    /// Starts far in the past so the first tap can never count as the second half of a double tap.
    /// </summary>
    private double _lastTapReleaseSec = -999d;
    private int _lastTapSlotIndex = -1;
    private bool _lastTapFromEquipment;

    private Control _dollColumn = null!;
    private Control _dollInset = null!;
    private Control _bagSection = null!;
    private Control _bagInner = null!;
    private Control _sideColumn = null!;
    private Control _quickInset = null!;
    private InventoryWeightBar _weightBar = null!;
    private InventoryDropZone _dropZone = null!;
    private InventoryDangerButton _discardButton = null!;
    private Label _giftCaption = null!;
    private Label _giftValue = null!;
    private TextureRect _giftChevron = null!;
    /// <summary>
    /// Source slot view dimmed while dragging; ClearDragDropHighlights returns it to full opacity.
    /// </summary>
    private ItemSlotView? _dragSourceSlot;

    /// <summary>
    /// Builds the UI, subscribes to world events that _ExitTree unsubscribes, binds the current
    /// inventory, then defers the image requests to the next idle frame.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _world = GameSession.Instance.World;
        BuildDesignUi();
        // Deferred because Size can still be below 8 px before the first layout pass, and
        // ApplyDesignLayout skips that case.
        Callable.From(UpdateBagColumnLayout).CallDeferred();

        _world.Inventory.Changed += OnInventoryChanged;
        _world.Flowers.Changed += OnFlowersChanged;
        _world.PlayerChanged += OnPlayerChanged;
        _world.ItemInfoChanged += OnItemInfoChanged;
        _world.ItemImageChanged += OnItemImageChanged;
        _world.ItemTextureAvailable += OnItemTextureAvailable;
        Refresh();
        // Request missing item images deferred so the first frame renders first.
        Callable.From(DeferredPrimeItemImages).CallDeferred();
    }

    /// <summary>
    /// A resize relays out through OnUiResize. On becoming visible, the layout is applied at once,
    /// and image priming, the doll and a second layout pass are deferred until sizes have settled.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationResized)
            OnUiResize();
        if (what == NotificationVisibilityChanged && IsVisibleInTree())
        {
            ApplyDesignLayout();
            Callable.From(DeferredPrimeItemImages).CallDeferred();
            Callable.From(RefreshDoll).CallDeferred();
            Callable.From(UpdateBagColumnLayout).CallDeferred();
        }
    }

    /// <summary>
    /// Shared by the resize notification and the resize-aware interface. Hidden panels are skipped
    /// because the visibility notification lays them out again when they are shown.
    /// </summary>
    public void OnUiResize()
    {
        if (!IsVisibleInTree())
            return;
        ApplyDesignLayout();
        Callable.From(UpdateBagColumnLayout).CallDeferred();
    }

    /// <summary>
    /// Asks the item catalogue for images of everything in the inventory, then rebinds the slots.
    /// The validity check covers the case where the deferred call runs after the panel has been
    /// freed.
    /// </summary>
    private void DeferredPrimeItemImages()
    {
        if (!IsInstanceValid(this) || _world == null)
            return;
        _world.Items.RequestImagesForInventory(_world.Inventory);
        Refresh();
    }

    /// <summary>
    /// Teardown order matters. Bumping the tap generation and removing the timer stops a late menu.
    /// A drag in progress writes its saved stack back into the model before the ghost is released,
    /// and SetDragActive(false) clears the shared static flag so other UI does not see a stale
    /// drag. Event handlers are removed last, and only if _world was ever set.
    /// </summary>
    public override void _ExitTree()
    {
        _singleTapGen++;
        ClearSingleTapTimer();
        UiAnimations.KillTween(ref _dropZoneTween);
        if (_dragActive)
            RestoreDragSourceIfNeeded(_dragFromEquipment, _dragSourceIndex);
        ReleaseCrossWindowGhost();
        CleanupDragIconVisual();
        SetDragActive(false);
        if (IsInstanceValid(_bagScroll))
            _bagScroll.Resized -= OnBagScrollResized;
        if (_world == null)
            return;
        _world.Inventory.Changed -= OnInventoryChanged;
        _world.Flowers.Changed -= OnFlowersChanged;
        _world.PlayerChanged -= OnPlayerChanged;
        _world.ItemInfoChanged -= OnItemInfoChanged;
        _world.ItemImageChanged -= OnItemImageChanged;
        _world.ItemTextureAvailable -= OnItemTextureAvailable;
    }

    /// <summary>
    /// Processing is switched on only while a drag is active. In cross-window mode the mouse is
    /// read from CrossWindowDrag every frame rather than from input events; otherwise this only
    /// drives edge scrolling and highlights.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_dragActive)
            return;

        if (CrossWindowDrag.Enabled)
        {
            var screen = CrossWindowDrag.ScreenMouse;
            // A release finishes the drag only after the button has been seen held at least once.
            if (!CrossWindowDrag.LeftHeld)
            {
                if (!_crossDragArmed)
                    return;
                FinishDrag(screen);
                return;
            }

            _crossDragArmed = true;
            // When the screen pointer maps onto this window's canvas, the ghost is pulled back
            // under _dragLayer, revealed again if it had been hidden or moved elsewhere, and
            // placed in canvas coordinates with edge scrolling. Otherwise it is placed by screen
            // coordinates outside the window.
            if (GetWindow() is { } inventoryWindow
                && CrossWindowDrag.TryMouseCanvas(inventoryWindow, out var canvas))
            {
                _dragPointerGlobal = canvas;
                var wasCrossContainer = !_dragIcon.Visible
                    || _dragIcon.GetParent() != _dragLayer;
                CrossWindowDrag.Restore(_dragIcon, _dragLayer);
                if (wasCrossContainer)
                    CrossWindowDrag.Reveal(_dragIcon);
                MoveDragIcon(canvas);
                UpdateDragEdgeScroll(delta);
            }
            else
            {
                PlaceDragIcon(screen);
            }

            UpdateDragDropHighlights();
            return;
        }

        UpdateDragEdgeScroll(delta);
        UpdateDragDropHighlights();
    }

    /// <summary>
    /// Consumes pointer events while dragging so the slots underneath do not also react. In
    /// cross-window mode only the left-button release is handled here, because _Process tracks
    /// movement.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!_dragActive)
            return;

        if (CrossWindowDrag.Enabled)
        {
            if (@event is InputEventMouseButton cross
                && !cross.Pressed
                && cross.ButtonIndex == MouseButton.Left)
            {
                FinishDrag(CrossWindowDrag.ScreenMouse);
                GetViewport().SetInputAsHandled();
            }
            return;
        }

        switch (@event)
        {
            // Motion counts only while the left button is held; plain hovering does not move the
            // ghost.
            case InputEventMouseMotion motion when motion.ButtonMask.HasFlag(MouseButtonMask.Left):
                MoveDragIcon(motion.GlobalPosition);
                UpdateDragDropHighlights();
                GetViewport().SetInputAsHandled();
                break;
            case InputEventScreenDrag screenDrag:
                // Touch positions are viewport-space, so the canvas transform turns them into the
                // same global space that mouse GlobalPosition uses.
                MoveDragIcon(GetViewport().GetCanvasTransform() * screenDrag.Position);
                UpdateDragDropHighlights();
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } release:
                FinishDrag(release.GlobalPosition);
                GetViewport().SetInputAsHandled();
                break;
            case InputEventScreenTouch { Pressed: false } touch:
                FinishDrag(GetViewport().GetCanvasTransform() * touch.Position);
                GetViewport().SetInputAsHandled();
                break;
        }
    }

    private void BuildUi()
    {
        _mainRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _mainRow.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _mainRow.AddThemeConstantOverride("separation", 4);
        AddChild(_mainRow);

        _portraitRoot = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            Visible = false,
        };
        _portraitRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _portraitRoot.AddThemeConstantOverride("separation", 4);
        _portraitTopRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _portraitTopRow.AddThemeConstantOverride("separation", 4);

        _flowersHost = new Control
        {
            CustomMinimumSize = new Vector2(InventoryLayout.FlowersColumnWidth, 555f),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            ClipContents = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _mainRow.AddChild(_flowersHost);
        _flowersPanel = new InventoryFlowersPanel
        {
            Position = new Vector2(-5f, 0f),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _flowersPanel.Configure(_world);
        _flowersHost.AddChild(_flowersPanel);

        _dollColumnHost = new Control
        {
            CustomMinimumSize = InventoryLayout.LeftPlatesSize,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            ClipContents = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _mainRow.AddChild(_dollColumnHost);

        _equipmentPanel = new EquipmentSlotPanel
        {
            Position = new Vector2((InventoryLayout.DollColumnWidth - 248) / 2f, 0f),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _dollColumnHost.AddChild(_equipmentPanel);
        _equipmentPanel.Build();
        for (var i = 0; i < 12; i++)
            _equipmentPanel[i].ConfigureEquipmentGestures(this);
        Callable.From(RefreshDoll).CallDeferred();

        _bagColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Begin,
        };
        _bagColumn.AddThemeConstantOverride("separation", 0);
        _mainRow.AddChild(_bagColumn);

        _bagScrollHost = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _bagColumn.AddChild(_bagScrollHost);

        _bagScroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _bagScroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _bagScroll.Resized += OnBagScrollResized;
        _bagScrollHost.AddChild(_bagScroll);

        _bagScrollContent = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _bagScrollContent.AddThemeConstantOverride("separation", 0);
        _bagScroll.AddChild(_bagScrollContent);

        _bagRowWidthHost = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _bagScrollContent.AddChild(_bagRowWidthHost);

        _bagGridInsets = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _bagRowWidthHost.AddChild(_bagGridInsets);

        _bagGrid = new BagSlotGrid
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        _bagGridInsets.AddChild(_bagGrid);
        _bagGrid.Build();
        _bagScrollEndPad = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _bagScrollContent.AddChild(_bagScrollEndPad);

        for (var i = 0; i < _bagGrid.Slots.Count; i++)
            _bagGrid.Slots[i].ConfigureBagSlot(this, _bagScroll, i);

        _bagFooterHost = new Control
        {
            CustomMinimumSize = new Vector2(0f, 99f),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _bagColumn.AddChild(_bagFooterHost);

        _bagFooter = new InventoryBagFooter
        {
            MouseFilter = MouseFilterEnum.Stop,
        };
        _bagFooter.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _bagFooterHost.AddChild(_bagFooter);

        _dragLayer = new CanvasLayer { Layer = 90, Visible = true };
        AddChild(_dragLayer);

        _dragIcon = new TextureRect
        {
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(75f, 75f),
        };
        _dragLayer.AddChild(_dragIcon);

        BuildQuickAccessMirror();
        ApplyOrientationLayout();
        Callable.From(ApplyOrientationLayout).CallDeferred();
    }

    private void EnsureLandscapeQuickAccess()
    {
        if (_quickAccessHost == null)
            BuildQuickAccessMirror();
        if (_quickAccessHost == null || _quickAccessMirror == null)
            return;
        if (_quickAccessHost.GetParent() == _mainRow && _quickAccessHost.Visible)
            return;
        AttachQuickAccessMirror();
        UpdateBagColumnLayout();
    }

    /// <summary>
    /// Builds the quick-access mirror once. If the game screen's panel does not exist yet, it
    /// returns without building, and LayoutQuickMirror retries on later layout passes.
    /// </summary>
    private void BuildQuickAccessMirror()
    {
        if (_quickAccessHost != null)
            return;
        var source = GameScreen.Instance?.QuickAccess;
        if (source == null)
            return;
        // The host is as wide as the panel would be at its largest slot size; its height is left
        // to the container.
        var size = QuickAccessLayout.ComputePanelSize(QuickAccessLayout.MaxSlotSize);
        _quickAccessHost = new VBoxContainer
        {
            Name = "InventoryQuickAccess",
            CustomMinimumSize = new Vector2(size.X, 0f),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _quickAccessHost.AddThemeConstantOverride("separation", 6);
        _quickAccessMirror = new QuickAccessPanel { MouseFilter = MouseFilterEnum.Stop };
        // The mirror follows the game screen's live quick-access panel instead of keeping its own
        // data.
        _quickAccessMirror.Follow(source);
        _quickAccessHost.AddChild(_quickAccessMirror);
    }

    private void ApplyOrientationLayout()
    {
        if (!IsInsideTree() || _flowersHost == null || _bagFooter == null)
            return;
        var portrait = PortraitUi.IsPortraitLayout(this);
        if (portrait == _portraitLayoutApplied
            && _flowersHost.GetParent() != null
            && _dollColumnHost.GetParent() != null)
        {
            if (portrait)
                ApplyPortraitFlowersHostSize();
            else
                EnsureLandscapeQuickAccess();
            return;
        }

        _portraitLayoutApplied = portrait;

        if (portrait)
            ApplyPortraitInventoryTree();
        else
            ApplyLandscapeInventoryTree();

        UpdateBagColumnLayout();
    }

    private void ApplyPortraitInventoryTree()
    {
        _mainRow.Visible = false;
        if (_portraitRoot.GetParent() != this)
            AddChild(_portraitRoot);
        _portraitRoot.Visible = true;
        _portraitRoot.MoveToFront();

        if (_portraitTopRow.GetParent() != _portraitRoot)
        {
            _portraitTopRow.GetParent()?.RemoveChild(_portraitTopRow);
            _portraitRoot.AddChild(_portraitTopRow);
            _portraitRoot.MoveChild(_portraitTopRow, 0);
        }

        ReparentInventoryNode(_dollColumnHost, _portraitTopRow);
        ReparentInventoryNode(_flowersHost, _portraitTopRow);
        _portraitTopRow.MoveChild(_dollColumnHost, 0);
        _portraitTopRow.MoveChild(_flowersHost, 1);

        _dollColumnHost.CustomMinimumSize = InventoryLayout.LeftPlatesSize;
        _dollColumnHost.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _flowersHost.Position = Vector2.Zero;
        ApplyPortraitFlowersHostSize();
        _flowersPanel.Position = Vector2.Zero;
        _flowersPanel.SetPortraitChrome(true);
        _flowersPanel.Refresh();

        ReparentInventoryNode(_bagColumn, _portraitRoot);
        _portraitRoot.MoveChild(_bagColumn, _portraitRoot.GetChildCount() - 1);
        DetachQuickAccessMirror();
        _bagColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _bagColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
    }

    private void ApplyLandscapeInventoryTree()
    {
        _flowersPanel.SetPortraitChrome(false);
        _flowersHost.CustomMinimumSize = new Vector2(InventoryLayout.FlowersColumnWidth, 555f);
        _flowersPanel.Position = new Vector2(-5f, 0f);
        _dollColumnHost.CustomMinimumSize = InventoryLayout.LeftPlatesSize;

        _portraitRoot.Visible = false;
        _mainRow.Visible = true;

        ReparentInventoryNode(_flowersHost, _mainRow);
        ReparentInventoryNode(_dollColumnHost, _mainRow);
        ReparentInventoryNode(_bagColumn, _mainRow);

        _mainRow.MoveChild(_flowersHost, 0);
        _mainRow.MoveChild(_dollColumnHost, 1);
        _mainRow.MoveChild(_bagColumn, 2);

        AttachQuickAccessMirror();
        _flowersPanel.Refresh();
    }

    private void AttachQuickAccessMirror()
    {
        if (_quickAccessHost == null || _quickAccessMirror == null)
            return;
        ReparentInventoryNode(_quickAccessHost, _mainRow);
        _mainRow.MoveChild(_quickAccessHost, _mainRow.GetChildCount() - 1);
        _quickAccessHost.Visible = true;
        _quickAccessMirror.ApplyEmbeddedGridLayout();
    }

    /// <summary>
    /// Used in portrait, where there is no side column. The bag footer goes back to the bag column
    /// first. The host is then hidden and unparented but kept in its field, so LayoutQuickMirror
    /// can reattach the same instance.
    /// </summary>
    private void DetachQuickAccessMirror()
    {
        RestoreBagFooterToColumn();
        if (_quickAccessHost == null)
            return;
        _quickAccessHost.Visible = false;
        _quickAccessHost.GetParent()?.RemoveChild(_quickAccessHost);
    }

    private bool FooterUnderQuickAccess =>
        !PortraitUi.IsPortraitLayout(this)
        && _quickAccessHost != null
        && _quickAccessHost.Visible
        && _quickAccessHost.GetParent() == _mainRow;

    /// <summary>
    /// Guards on every node because several of them can be unbuilt or freed; the footer's stacked
    /// mode is switched off before it is moved.
    /// </summary>
    private void RestoreBagFooterToColumn()
    {
        if (_bagFooterHost == null || _bagColumn == null)
            return;
        if (_bagFooter != null && IsInstanceValid(_bagFooter))
            _bagFooter.SetStackedUnderQuickAccess(false, 0f);
        ReparentInventoryNode(_bagFooterHost, _bagColumn);
    }

    private void ApplyPortraitFlowersHostSize()
    {
        const int panelW = 75;
        const int panelH = 555;
        _flowersHost.CustomMinimumSize = new Vector2(panelW, panelH);
        _flowersHost.Size = new Vector2(panelW, panelH);
        _flowersPanel.ApplyPortraitChromeSize(panelW, panelH);
    }

    /// <summary>
    /// Moves a node to a new parent, doing nothing if either node is invalid or the parent is
    /// already right. Nodes without a parent are added with AddChild, and Reparent is used only for
    /// nodes that already have one. Global transform is not kept, so the node's local Position
    /// stays the same under its new parent.
    /// </summary>
    private static void ReparentInventoryNode(Control node, Node newParent)
    {
        if (!GodotObject.IsInstanceValid(node) || !GodotObject.IsInstanceValid(newParent))
            return;
        if (node.GetParent() == newParent)
            return;
        var existing = node.GetParent();
        if (existing == null)
        {
            newParent.AddChild(node);
            return;
        }

        node.Reparent(newParent, keepGlobalTransform: false);
    }

    /// <summary>
    /// A real mouse double click skips the tap timing: it cancels any pending single-tap menu, then
    /// unequips an equipment slot or uses a bag slot.
    /// </summary>
    internal void NotifySlotMouseDoubleClick(bool fromEquipment, int slotIndex)
    {
        _singleTapGen++;
        ClearSingleTapTimer();
        if (fromEquipment)
            TryUnequipToBag(slotIndex);
        else
            TryUseBagSlot(slotIndex);
    }

    /// <summary>
    /// Tap timing in seconds since engine start. A second release within the window on the same
    /// zone and index runs the double-tap action and resets the last index to -1, so a third tap
    /// starts fresh. Any other release is recorded and schedules the menu. Example: bag 4 released
    /// at 5.00 s and again at 5.20 s uses bag 4; release bag 4 then bag 5 and both only schedule
    /// menus.
    /// </summary>
    internal void NotifySlotTapReleased(bool fromEquipment, int slotIndex, Vector2 slotCenterGlobal)
    {
        var now = Time.GetTicksMsec() / 1000.0;
        if (_lastTapFromEquipment == fromEquipment
            && _lastTapSlotIndex == slotIndex
            && now - _lastTapReleaseSec <= DoubleTapReleaseWindowSec)
        {
            _singleTapGen++;
            ClearSingleTapTimer();
            _lastTapSlotIndex = -1;
            if (fromEquipment)
                TryUnequipToBag(slotIndex);
            else
                TryUseBagSlot(slotIndex);
            return;
        }

        _lastTapReleaseSec = now;
        _lastTapSlotIndex = slotIndex;
        _lastTapFromEquipment = fromEquipment;
        ScheduleSingleTapRadial(fromEquipment, slotIndex, slotCenterGlobal);
    }

    /// <summary>
    /// Cancels a pending single tap and the double-tap tracking before opening the menu. Bag slots
    /// are converted to server cells, so bag 3 becomes cell 15.
    /// </summary>
    internal void NotifySlotContextMenu(bool fromEquipment, int slotIndex, Vector2 slotCenterGlobal)
    {
        _singleTapGen++;
        ClearSingleTapTimer();
        _lastTapSlotIndex = -1;
        var contextSlot = fromEquipment ? slotIndex : 12 + slotIndex;
        GameScreen.Instance?.OpenInventoryItemActionMenu(contextSlot, slotCenterGlobal);
    }

    /// <summary>
    /// Starts a drag from a long press. Equipment indices must be 0–11. Bag indices must lie inside
    /// the grid and the unlocked SlotCount, and a bag index past the Bags list counts as empty.
    /// Slots with nothing to show are ignored, and a second long press during a drag is ignored.
    /// </summary>
    internal void NotifySlotLongPressDrag(bool fromEquipment, int slotIndex, Vector2 globalStart)
    {
        if (_dragActive)
            return;

        ItemStack? dragStack;
        ItemSlotView? sourceSlot;

        if (fromEquipment)
        {
            if (slotIndex is < 0 or >= 12)
                return;
            dragStack = _world.Inventory.Equipment[slotIndex];
            sourceSlot = _equipmentPanel[slotIndex];
        }
        else
        {
            if (slotIndex < 0 || slotIndex >= _bagGrid.Slots.Count)
                return;
            if (slotIndex >= _world.Inventory.SlotCount)
                return;
            dragStack = slotIndex < _world.Inventory.Bags.Count ? _world.Inventory.Bags[slotIndex] : null;
            sourceSlot = _bagGrid.Slots[slotIndex];
        }

        if (dragStack == null || !dragStack.HasDisplayContent)
            return;

        // Clears any pending tap, any discard animation still running and the old ghost state
        // before the icon is reused.
        _singleTapGen++;
        ClearSingleTapTimer();
        UiAnimations.KillTween(ref _dropZoneTween);
        CleanupDragIconVisual();

        SetDragActive(true);
        _crossDragArmed = false;
        _dragFromEquipment = fromEquipment;
        _dragSourceIndex = slotIndex;
        _dragPointerGlobal = globalStart;
        // Per-frame and input processing run only for the length of the drag; FinishDrag turns
        // both off again.
        SetProcess(true);
        SetProcessInput(true);

        sourceSlot.MarkSlotDragging();
        // The size is reset to 75×75 before the texture is taken; the ghost stays hidden if the
        // slot has no drag texture.
        _dragIcon.CustomMinimumSize = new Vector2(75f, 75f);
        _dragIcon.Texture = sourceSlot.GetDragIcon();
        _dragIcon.RotationDegrees = -5f;
        _dragIcon.Visible = _dragIcon.Texture != null;
        MoveDragIcon(globalStart);

        // Lifts the stack: its values go into the saved fields and the model stack is emptied, so
        // the source slot shows as empty while dragging. The model gets the item back only through
        // RestoreDragSourceIfNeeded or by writing it into a destination.
        _dragSavedId = dragStack.Id;
        _dragSavedModif = dragStack.Modif;
        _dragSavedDurability = dragStack.Durability;
        _dragSavedCount = dragStack.Count;
        _dragSavedMagLevel = dragStack.MagLevel;
        _dragSavedCustomImageId = dragStack.CustomImageId;
        dragStack.Clear();
        sourceSlot.Refresh();
        _dragSourceSlot = sourceSlot;
        // The source slot is drawn translucent until ClearDragDropHighlights resets its modulate.
        sourceSlot.Modulate = new Color(1f, 1f, 1f, SingleTapRadialDelaySec);
    }

    /// <summary>
    /// Centres the ghost on the pointer and records the pointer for edge scrolling and hit tests.
    /// The pivot sits at the centre so the scale and the -5° tilt apply about the middle. The scale
    /// is the ghost scale times 1.11; for example, a portrait content scale of 0.8 gives 0.888.
    /// </summary>
    private void MoveDragIcon(Vector2 globalPosition)
    {
        _dragPointerGlobal = globalPosition;
        var renderSize = DragIconSize();
        var scale = DragGhostScale;
        _dragIcon.PivotOffset = renderSize * 0.5f;
        _dragIcon.Scale = new Vector2(scale * 1.11f, scale * 1.11f);
        _dragIcon.CustomMinimumSize = renderSize;
        _dragIcon.Size = renderSize;
        _dragIcon.GlobalPosition = globalPosition - renderSize * 0.5f;
    }

    /// <summary>
    /// Same sizing as MoveDragIcon, but CrossWindowDrag.Place positions the icon from screen
    /// coordinates with a half-size offset. The canvas pointer is not updated here.
    /// </summary>
    private void PlaceDragIcon(Vector2 screen)
    {
        var renderSize = DragIconSize();
        var scale = DragGhostScale * 1.11f;
        _dragIcon.PivotOffset = renderSize * 0.5f;
        _dragIcon.Scale = new Vector2(scale, scale);
        _dragIcon.CustomMinimumSize = renderSize;
        _dragIcon.Size = renderSize;
        CrossWindowDrag.Place(_dragIcon, _dragLayer, screen, renderSize * 0.5f);
    }

    /// <summary>
    /// Falls back to 75×75 if the icon's minimum size has collapsed below 1 px on either axis.
    /// </summary>
    private Vector2 DragIconSize()
    {
        var custom = _dragIcon.CustomMinimumSize;
        return custom.X >= 1f && custom.Y >= 1f
            ? custom
            : new Vector2(75f, 75f);
    }

    /// <summary>
    /// The ghost scales with portrait content scaling so it matches the size of the slots; in
    /// landscape it stays at 1.
    /// </summary>
    private float DragGhostScale =>
        PortraitUi.IsPortraitLayout(this)
            ? PortraitUi.ContentScaleFor(this)
            : 1f;

    /// <summary>
    /// Scrolls the bag while the pointer sits in a band at the top or bottom of the scroll area and
    /// is horizontally inside it. Depth into the band sets the speed. Example: top at 100 and
    /// pointer at 114 gives t = 1 - 14/56 = 0.75, so 270 px/s, about 4.5 px for a 1/60 s frame. The
    /// top band passes a positive delta and the bottom band a negative one.
    /// </summary>
    private void UpdateDragEdgeScroll(double delta)
    {
        if (!IsInstanceValid(_bagScroll) || delta <= 0.0)
            return;

        var rect = _bagScroll.GetGlobalRect();
        var pos = _dragPointerGlobal.X;
        var pointerY = _dragPointerGlobal.Y;
        if (pos < rect.Position.X || pos > rect.End.X)
            return;

        var topY = rect.Position.Y;
        var bottomY = rect.End.Y;
        if (pointerY >= topY && pointerY <= topY + DragEdgeScrollZonePx)
        {
            var t = 1f - Mathf.Clamp((pointerY - topY) / DragEdgeScrollZonePx, 0f, 1f);
            _bagScroll.ApplyScrollDelta(DragEdgeScrollSpeedPxPerSec * t * (float)delta);
        }
        else if (pointerY >= bottomY - DragEdgeScrollZonePx && pointerY <= bottomY)
        {
            var t = 1f - Mathf.Clamp((bottomY - pointerY) / DragEdgeScrollZonePx, 0f, 1f);
            _bagScroll.ApplyScrollDelta(-DragEdgeScrollSpeedPxPerSec * t * (float)delta);
        }
    }

    /// <summary>
    /// Resolves a release, and can be reached from both _Process and _Input; the _dragActive guard
    /// makes the second call do nothing. Drag state, processing and the slot's gesture are cleared
    /// before the target is resolved. Targets are tried in order: drop zone (animated discard),
    /// quick access (bag items only), then any slot. Anything else puts the stack back.
    /// </summary>
    private void FinishDrag(Vector2 globalPosition)
    {
        if (!_dragActive)
            return;

        var screenDrag = CrossWindowDrag.Enabled;
        var screen = screenDrag ? CrossWindowDrag.ScreenMouse : Vector2.Zero;
        // In cross-window mode the passed position is replaced with the live screen mouse
        // converted to this viewport's canvas, so hit tests use the same coordinate source as
        // tracking.
        if (screenDrag)
            globalPosition = CrossWindowDrag.ScreenToCanvas(GetViewport(), screen);

        var fromEquipment = _dragFromEquipment;
        var from = _dragSourceIndex;
        _dragSourceIndex = -1;
        SetDragActive(false);
        SetProcess(false);
        SetProcessInput(false);
        ResetDragSourceGesture(fromEquipment, from);

        if (HitDropZone(globalPosition, screen, screenDrag))
        {
            ClearDragDropHighlights();
            // The server drop is sent only once the zoom-out finishes; until then the saved fields
            // still hold the item.
            PlayDropZoneDiscardAnimation(() => TryDropDraggedItem(fromEquipment, from));
            return;
        }

        CleanupDragIconVisual();
        ClearDragDropHighlights();

        if (!fromEquipment && TryDropOnQuickAccess(globalPosition, screen, screenDrag, from))
        {
            // A quick-access drop only links the item: the stack returns to its bag slot, and the
            // quick-access page is refreshed so it shows the new entry.
            RestoreDragSourceIfNeeded(fromEquipment, from);
            GameScreen.Instance?.QuickAccess.ForceRefreshPage();
            return;
        }

        if (!TryHitSlot(globalPosition, screen, screenDrag, out var toEquipment, out var to))
        {
            RestoreDragSourceIfNeeded(fromEquipment, from);
            return;
        }

        FinishLocalDragAndSend(fromEquipment, from, toEquipment, to);
    }

    /// <summary>
    /// Brings the ghost back into this window, centres it on the drop zone, then shrinks and fades
    /// it. The tween callback clears its own field before cleanup, so KillTween does not touch a
    /// finished tween, then runs the drop. Without a texture there is nothing to animate, and the
    /// drop runs at once.
    /// </summary>
    private void PlayDropZoneDiscardAnimation(System.Action onComplete)
    {
        UiAnimations.KillTween(ref _dropZoneTween);
        CrossWindowDrag.Restore(_dragIcon, _dragLayer);
        var ghostScale = DragGhostScale;
        if (_dropZone != null && IsInstanceValid(_dropZone))
        {
            var rect = _dropZone.GetGlobalRect();
            var renderSize = _dragIcon.CustomMinimumSize;
            if (renderSize.X < 1f || renderSize.Y < 1f)
                renderSize = new Vector2(75f, 75f);
            _dragIcon.GlobalPosition = rect.GetCenter() - renderSize * 0.5f;
        }

        _dragIcon.Visible = _dragIcon.Texture != null;
        if (!_dragIcon.Visible)
        {
            onComplete();
            return;
        }

        _dragIcon.Scale = new Vector2(ghostScale, ghostScale);
        _dragIcon.Modulate = Colors.White;
        UiAnimations.ApplyPivotCenter(_dragIcon);
        _dropZoneTween = UiAnimations.PlayScaleFadeOut(
            _dragIcon,
            () =>
            {
                _dropZoneTween = null;
                CleanupDragIconVisual();
                onComplete();
            },
            DropZoneZoomOutDuration,
            DropZoneZoomOutEndScale * ghostScale);
    }

    /// <summary>
    /// Returns the ghost to its default state (hidden, no texture, unit scale, no rotation, white,
    /// pivot at origin) so the next drag starts clean. The cross-window ghost is released first so
    /// these properties apply to the icon under _dragLayer.
    /// </summary>
    private void CleanupDragIconVisual()
    {
        UiAnimations.KillTween(ref _dropZoneTween);
        ReleaseCrossWindowGhost();
        _dragIcon.Visible = false;
        _dragIcon.Texture = null;
        _dragIcon.Scale = Vector2.One;
        _dragIcon.RotationDegrees = 0f;
        _dragIcon.Modulate = Colors.White;
        _dragIcon.PivotOffset = Vector2.Zero;
    }

    /// <summary>
    /// Refreshed every drag frame. Only bag items can be dropped on quick access, so every
    /// quick-access slot is highlighted for bag drags and none for equipment drags.
    /// </summary>
    private void UpdateDragDropHighlights()
    {
        UpdateDropZoneHighlight();
        if (_dragFromEquipment)
            QuickAccessPanel.ClearAllDragHighlights();
        else
            QuickAccessPanel.HighlightEverySlot();
        UpdateSlotDragFaces();
    }

    /// <summary>
    /// Removes every drag highlight and restores the source slot's opacity. The source reference is
    /// dropped so a later clear does not touch that slot.
    /// </summary>
    private void ClearDragDropHighlights()
    {
        _dropZone?.SetActive(false);
        QuickAccessPanel.ClearAllDragHighlights();
        ClearSlotDragFaces();
        if (_dragSourceSlot != null && IsInstanceValid(_dragSourceSlot))
            _dragSourceSlot.Modulate = Colors.White;
        _dragSourceSlot = null;
    }

    /// <summary>
    /// Uses the screen mouse in cross-window mode and the tracked canvas pointer otherwise, the
    /// same split as HitDropZone.
    /// </summary>
    private void UpdateDropZoneHighlight()
    {
        if (_dropZone == null || !IsInstanceValid(_dropZone))
            return;
        var hit = CrossWindowDrag.Enabled
            ? CrossWindowDrag.Hits(_dropZone, CrossWindowDrag.ScreenMouse)
            : TryHitDropZone(_dragPointerGlobal);
        _dropZone.SetActive(hit);
    }

    private void UpdateQuickAccessDropHighlight()
    {
        var screenDrag = CrossWindowDrag.Enabled;
        QuickAccessPanel.HighlightDropTarget(
            _dragPointerGlobal,
            screenDrag ? CrossWindowDrag.ScreenMouse : Vector2.Zero,
            screenDrag);
    }

    /// <summary>
    /// Needs a real bag index and a held item, meaning either an id or a custom image. The item is
    /// identified to quick access by id, modifier and custom image id only; count and durability
    /// are not passed.
    /// </summary>
    private bool TryDropOnQuickAccess(
        Vector2 globalPosition,
        Vector2 screen,
        bool screenDrag,
        int bagIndex)
    {
        if (bagIndex < 0 || (_dragSavedId == 0 && _dragSavedCustomImageId == 0))
            return false;
        return QuickAccessPanel.TryDropItemOnHit(
            globalPosition,
            screen,
            screenDrag,
            _dragSavedId,
            _dragSavedModif,
            _dragSavedCustomImageId);
    }

    /// <summary>
    /// Hit test on release: screen coordinates in cross-window mode, canvas rectangle otherwise.
    /// </summary>
    private bool HitDropZone(Vector2 globalPosition, Vector2 screen, bool screenDrag)
    {
        if (_dropZone == null || !IsInstanceValid(_dropZone))
            return false;
        return screenDrag
            ? CrossWindowDrag.Hits(_dropZone, screen)
            : _dropZone.GetGlobalRect().HasPoint(globalPosition);
    }

    /// <summary>
    /// Canvas-only variant used for per-frame highlighting.
    /// </summary>
    private bool TryHitDropZone(Vector2 globalPosition)
    {
        if (_dropZone == null || !IsInstanceValid(_dropZone))
            return false;
        return _dropZone.GetGlobalRect().HasPoint(globalPosition);
    }

    /// <summary>
    /// If CrossWindowDrag has moved the icon out of _dragLayer, it is moved back while the layer is
    /// still in the tree. During teardown, when the layer is gone, the icon is queued for freeing
    /// instead.
    /// </summary>
    private void ReleaseCrossWindowGhost()
    {
        if (!IsInstanceValid(_dragIcon))
            return;
        if (_dragIcon.GetParent() == _dragLayer)
            return;
        if (IsInstanceValid(_dragLayer) && _dragLayer.IsInsideTree())
            CrossWindowDrag.Restore(_dragIcon, _dragLayer);
        else
            _dragIcon.QueueFree();
    }

    /// <summary>
    /// Runs after the discard animation. The source slot keeps the empty state it got at drag
    /// start, and _dragSavedId is zeroed so nothing restores it later. At least one unit is sent,
    /// so a saved count of 0 sends 1. The server request goes out only when logged in, after
    /// syncing the player and location context.
    /// </summary>
    private void TryDropDraggedItem(bool fromEquipment, int fromIndex)
    {
        _dropZone?.SetActive(false);
        if (_dragSavedId == 0)
            return;
        if (!TryGetCellIndex(fromEquipment, fromIndex, out var srcCell))
        {
            RestoreDragSourceIfNeeded(fromEquipment, fromIndex);
            return;
        }

        var count = (uint)(_dragSavedCount > 0 ? (int)_dragSavedCount : 1);

        _dragSavedId = 0;
        RefreshSlotUi(fromEquipment, fromIndex);
        RefreshWeight();

        var session = GameSession.Instance;
        if (!session.ConnectDialog.IsLoggedIn)
            return;
        session.ConnectDialog.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        session.ConnectDialog.DropItem(srcCell, count);
    }

    /// <summary>
    /// Moves or swaps the held stack onto another slot. A same-cell drop, an unmappable cell or a
    /// missing stack puts the item back. Bag-to-bag moves of more than one unit go through the
    /// count prompt. Otherwise the destination receives the held values and the source, already
    /// empty since drag start, receives the destination's old contents. Example: equipment 2
    /// dropped on an occupied bag 5 swaps cells 2 and 17.
    /// </summary>
    private void FinishLocalDragAndSend(
        bool fromEquipment,
        int fromIndex,
        bool toEquipment,
        int toIndex)
    {
        if (_dragSavedId == 0)
        {
            RestoreDragSourceIfNeeded(fromEquipment, fromIndex);
            return;
        }

        if (!TryGetCellIndices(fromEquipment, fromIndex, toEquipment, toIndex, out var srcCell, out var dstCell))
        {
            RestoreDragSourceIfNeeded(fromEquipment, fromIndex);
            return;
        }

        if (srcCell == dstCell)
        {
            RestoreDragSourceIfNeeded(fromEquipment, fromIndex);
            return;
        }

        if (!TryGetStackByCell(srcCell, out var srcStack) || !TryGetStackByCell(dstCell, out var dstStack))
        {
            RestoreDragSourceIfNeeded(fromEquipment, fromIndex);
            return;
        }

        var stackBagMove = !fromEquipment
                           && !toEquipment
                           && _dragSavedCount > 1;

        // The stack goes back to its source first, so the model holds the full stack while the
        // count dialog is open; the dialog then works from the live model.
        if (stackBagMove)
        {
            var movingId = _dragSavedId;
            var movingModif = _dragSavedModif;
            var movingDurability = _dragSavedDurability;
            var movingCount = _dragSavedCount;
            RestoreDragSourceIfNeeded(fromEquipment, fromIndex);
            PromptBagStackMove(
                srcCell,
                dstCell,
                fromIndex,
                toIndex,
                movingId,
                movingModif,
                movingDurability,
                movingCount);
            return;
        }

        var targetId = dstStack.Id;
        var targetModif = dstStack.Modif;
        var targetDurability = dstStack.Durability;
        var targetCount = dstStack.Count;
        var targetMagLevel = dstStack.MagLevel;
        var targetRemoteIconId = dstStack.CustomImageId;

        dstStack.Set(_dragSavedId, _dragSavedModif, _dragSavedDurability, _dragSavedCount, _dragSavedMagLevel, _dragSavedCustomImageId);
        // An id of 0 together with no custom image means the destination was empty, so the source
        // is simply cleared instead of given an empty copy.
        if (targetId == 0 && targetRemoteIconId == 0)
            srcStack.Clear();
        else
            srcStack.Set(targetId, targetModif, targetDurability, targetCount, targetMagLevel, targetRemoteIconId);

        // The count is read before _dragSavedId is zeroed; the server is sent at least 1.
        var drop = (int)_dragSavedCount;
        _dragSavedId = 0;
        RefreshSlotUi(fromEquipment, fromIndex);
        RefreshSlotUi(toEquipment, toIndex);

        var session = GameSession.Instance;
        if (!session.ConnectDialog.IsLoggedIn)
            return;
        if (drop < 1)
            drop = 1;
        session.ConnectDialog.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        session.ConnectDialog.InventoryReplace(srcCell, dstCell, drop);
    }

    /// <summary>
    /// Asks how many units to move, starting from the whole stack and capped at it. Single-unit
    /// stacks and a missing scene root skip the dialog entirely. The chosen count goes to
    /// ApplyBagStackMove with the original cells and item identity.
    /// </summary>
    private void PromptBagStackMove(
        int srcCell,
        int dstCell,
        int fromIndex,
        int toIndex,
        uint itemId,
        int modif,
        uint durability,
        uint count)
    {
        var host = GetTree()?.Root;
        if (host == null || count <= 1)
            return;

        ShopItemCountDialog.Show(
            host,
            new ShopItemCountRequest
            {
                Title = GameLocale.Tr("INVENTORY_TITLE"),
                Prompt = GameLocale.Tr("INV_STACK_MOVE_PROMPT"),
                MaxCount = count,
                ItemId = itemId,
                Modif = modif,
                Durability = durability,
                InitialCount = count,
            },
            chosen =>
            {
                ApplyBagStackMove(
                    srcCell,
                    dstCell,
                    fromIndex,
                    toIndex,
                    itemId,
                    modif,
                    durability,
                    chosen);
            });
    }

    /// <summary>
    /// Applies a chosen stack split after the dialog. The inventory may have changed meanwhile, so
    /// the source must still hold the same item, modifier and durability. The count is clamped to
    /// 1..total. With 10 units on an empty target, choosing 4 leaves 6 and moves 4. On a matching
    /// grouped stack of 5, choosing 4 gives 9 and 6. Choosing all 10 onto an empty target falls to
    /// the swap branch.
    /// </summary>
    private void ApplyBagStackMove(
        int srcCell,
        int dstCell,
        int fromIndex,
        int toIndex,
        uint itemId,
        int modif,
        uint durability,
        uint chosenCount)
    {
        if (srcCell == dstCell)
            return;
        if (!TryGetStackByCell(srcCell, out var srcStack)
            || !TryGetStackByCell(dstCell, out var dstStack))
            return;
        if (srcStack.Id != itemId || srcStack.Modif != modif || srcStack.Durability != durability)
            return;
        if (srcStack.Count < 1)
            return;

        var totalCount = srcStack.Count;
        var moveCount = chosenCount;
        if (moveCount < 1)
            moveCount = 1;
        if (moveCount > totalCount)
            moveCount = totalCount;

        var remainingCount = totalCount - moveCount;
        // Merging needs an occupied target holding the same id, modifier and durability, and the
        // item catalogue must report the item as grouped.
        var targetIsStack = !dstStack.IsEmpty
                            && _world.Items.IsGroupedItem(srcStack.Id, srcStack.Modif)
                            && dstStack.Id == srcStack.Id
                            && dstStack.Modif == srcStack.Modif
                            && dstStack.Durability == srcStack.Durability;
        var drop = moveCount;

        if (remainingCount > 0 && dstStack.IsEmpty)
        {
            dstStack.Set(
                srcStack.Id,
                srcStack.Modif,
                srcStack.Durability,
                moveCount,
                srcStack.MagLevel,
                srcStack.CustomImageId);
            srcStack.Count = remainingCount;
        }
        else if (targetIsStack)
        {
            dstStack.Count += moveCount;
            if (remainingCount == 0)
            {
                srcStack.Clear();
            }
            else
            {
                srcStack.Count = remainingCount;
            }
        }
        else
        {
            // A partial move onto an occupied, non-matching slot is dropped without any change;
            // only a whole-stack move swaps.
            if (moveCount < totalCount)
                return;

            var targetId = dstStack.Id;
            var targetModif = dstStack.Modif;
            var targetDurability = dstStack.Durability;
            var targetCount = dstStack.Count;
            var targetMagLevel = dstStack.MagLevel;
            var targetIconId = dstStack.CustomImageId;

            dstStack.Set(
                srcStack.Id,
                srcStack.Modif,
                srcStack.Durability,
                srcStack.Count,
                srcStack.MagLevel,
                srcStack.CustomImageId);

            if (targetId == 0 && targetIconId == 0)
                srcStack.Clear();
            else
                srcStack.Set(
                    targetId,
                    targetModif,
                    targetDurability,
                    targetCount,
                    targetMagLevel,
                    targetIconId);
            drop = totalCount;
        }

        // Both bag slots are refreshed, along with quick access, which may show counts from these
        // slots.
        RefreshSlotUi(false, fromIndex);
        RefreshSlotUi(false, toIndex);
        GameScreen.Instance?.QuickAccess.ForceRefreshPage();

        var session = GameSession.Instance;
        if (!session.ConnectDialog.IsLoggedIn)
            return;
        if (drop < 1)
            drop = 1;
        session.ConnectDialog.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        session.ConnectDialog.InventoryReplace(srcCell, dstCell, (int)drop);
    }

    /// <summary>
    /// Writes the saved stack back into its source slot and marks it consumed by zeroing the id.
    /// Further calls then do nothing, which lets several failure paths call this without
    /// double-restoring.
    /// </summary>
    private void RestoreDragSourceIfNeeded(bool fromEquipment, int fromIndex)
    {
        if (_dragSavedId == 0)
            return;
        if (!TryGetStack(fromEquipment, fromIndex, out var stack))
            return;
        stack.Set(_dragSavedId, _dragSavedModif, _dragSavedDurability, _dragSavedCount, _dragSavedMagLevel, _dragSavedCustomImageId);
        RefreshSlotUi(fromEquipment, fromIndex);
        _dragSavedId = 0;
    }

    /// <summary>
    /// Keeps the local flag, the shared static drag state and the DragStateChanged event in step,
    /// and notifies only on an actual change.
    /// </summary>
    private void SetDragActive(bool active)
    {
        if (_dragActive == active)
            return;
        _dragActive = active;
        ItemSlotDragState.SetDragActive(active);
        DragStateChanged?.Invoke();
    }

    /// <summary>
    /// The panel took over the release from the source slot view, so the slot's own gesture
    /// tracking is reset; out-of-range indices are ignored.
    /// </summary>
    private void ResetDragSourceGesture(bool fromEquipment, int fromIndex)
    {
        if (fromIndex < 0)
            return;
        if (fromEquipment)
        {
            if (fromIndex < 12)
                _equipmentPanel[fromIndex].ResetBagGestureFromHost();
            return;
        }

        if (fromIndex < _bagGrid.Slots.Count)
            _bagGrid.Slots[fromIndex].ResetBagGestureFromHost();
    }

    /// <summary>
    /// Screen-space slot hit test for cross-window drags. Equipment is checked before bag slots,
    /// and locked bag slots beyond SlotCount are never hit. Without screen dragging it falls back
    /// to the canvas overload.
    /// </summary>
    private bool TryHitSlot(
        Vector2 globalPosition,
        Vector2 screen,
        bool screenDrag,
        out bool isEquipment,
        out int index)
    {
        if (!screenDrag)
            return TryHitSlot(globalPosition, out isEquipment, out index);

        for (var i = 0; i < 12; i++)
        {
            if (CrossWindowDrag.Hits(_equipmentPanel[i], screen))
            {
                isEquipment = true;
                index = i;
                return true;
            }
        }

        for (var i = 0; i < _bagGrid.Slots.Count; i++)
        {
            if (i >= _world.Inventory.SlotCount)
                continue;
            if (CrossWindowDrag.Hits(_bagGrid.Slots[i], screen))
            {
                isEquipment = false;
                index = i;
                return true;
            }
        }

        isEquipment = false;
        index = -1;
        return false;
    }

    /// <summary>
    /// Canvas-rectangle version with the same order and locked-slot rule.
    /// </summary>
    private bool TryHitSlot(Vector2 globalPosition, out bool isEquipment, out int index)
    {
        for (var i = 0; i < 12; i++)
        {
            if (_equipmentPanel[i].GetGlobalRect().HasPoint(globalPosition))
            {
                isEquipment = true;
                index = i;
                return true;
            }
        }

        for (var i = 0; i < _bagGrid.Slots.Count; i++)
        {
            if (i >= _world.Inventory.SlotCount)
                continue;
            if (_bagGrid.Slots[i].GetGlobalRect().HasPoint(globalPosition))
            {
                isEquipment = false;
                index = i;
                return true;
            }
        }

        isEquipment = false;
        index = -1;
        return false;
    }

    /// <summary>
    /// Both ends must map to a server cell; the outputs are -1 until they are set.
    /// </summary>
    private bool TryGetCellIndices(
        bool fromEquipment,
        int fromIndex,
        bool toEquipment,
        int toIndex,
        out int srcCell,
        out int dstCell)
    {
        srcCell = -1;
        dstCell = -1;
        if (!TryGetCellIndex(fromEquipment, fromIndex, out srcCell))
            return false;
        return TryGetCellIndex(toEquipment, toIndex, out dstCell);
    }

    // Server grid: cells 0–11 equipment, bag slot k = 12 + k.
    private bool TryGetCellIndex(bool isEquipment, int index, out int cell)
    {
        cell = -1;
        if (isEquipment)
        {
            if (index is < 0 or >= 12)
                return false;
            cell = index;
            return true;
        }

        // Bag indices must be below both the unlocked SlotCount and the Bags list length; with
        // SlotCount 16, bag index 20 maps to no cell.
        if (index < 0 || index >= _world.Inventory.SlotCount || index >= _world.Inventory.Bags.Count)
            return false;
        cell = 12 + index;
        return true;
    }

    /// <summary>
    /// Cells 0–11 read equipment and higher cells read Bags[cell - 12]. The unlocked SlotCount is
    /// not checked here, only the list length.
    /// </summary>
    private bool TryGetStackByCell(int cell, out ItemStack stack)
    {
        stack = null!;
        if (cell is >= 0 and < 12)
        {
            stack = _world.Inventory.Equipment[cell];
            return true;
        }

        var bag = cell - 12;
        if (bag < 0 || bag >= _world.Inventory.Bags.Count)
            return false;
        stack = _world.Inventory.Bags[bag];
        return true;
    }

    /// <summary>
    /// Like TryGetStackByCell but keyed by zone and index; bag indices are bounded by the Bags list
    /// only.
    /// </summary>
    private bool TryGetStack(bool isEquipment, int index, out ItemStack stack)
    {
        stack = null!;
        if (isEquipment)
        {
            if (index is < 0 or >= 12)
                return false;
            stack = _world.Inventory.Equipment[index];
            return true;
        }

        if (index < 0 || index >= _world.Inventory.Bags.Count)
            return false;
        stack = _world.Inventory.Bags[index];
        return true;
    }

    /// <summary>
    /// Redraws one slot view; indices out of range are ignored.
    /// </summary>
    private void RefreshSlotUi(bool isEquipment, int index)
    {
        if (isEquipment)
        {
            if (index is >= 0 and < 12)
                _equipmentPanel[index].Refresh();
            return;
        }

        if (index >= 0 && index < _bagGrid.Slots.Count)
            _bagGrid.Slots[index].Refresh();
    }

    /// <summary>
    /// Returns the first empty unlocked bag slot, or -1 when every unlocked slot is occupied.
    /// </summary>
    private int FindFreeBagIndex()
    {
        var visible = _world.Inventory.SlotCount;
        for (var i = 0; i < visible && i < _world.Inventory.Bags.Count; i++)
        {
            if (_world.Inventory.Bags[i].IsEmpty) return i;
        }
        return -1;
    }

    /// <summary>
    /// Unequip requires a login before any local change. The item moves locally to the first free
    /// bag slot, then an InventoryReplace from the equipment cell to that bag cell is sent with a
    /// count of 1. A full bag or an empty equipment slot does nothing.
    /// </summary>
    private void TryUnequipToBag(int equipIndex)
    {
        var session = GameSession.Instance;
        if (!session.ConnectDialog.IsLoggedIn) return;
        if (equipIndex is < 0 or >= 12)
            return;
        var bagIndex = FindFreeBagIndex();
        if (bagIndex < 0)
            return;
        var stack = _world.Inventory.Equipment[equipIndex];
        if (!stack.HasDisplayContent)
            return;
        var equipCell = equipIndex;
        var bagCell = 12 + bagIndex;
        if (!TryGetStackByCell(equipCell, out var src) || !TryGetStackByCell(bagCell, out var dst))
            return;
        if (!dst.IsEmpty)
            return;
        dst.Set(stack.Id, stack.Modif, stack.Durability, stack.Count, stack.MagLevel, stack.CustomImageId);
        stack.Clear();
        RefreshSlotUi(true, equipIndex);
        RefreshSlotUi(false, bagIndex);
        session.ConnectDialog.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        session.ConnectDialog.InventoryReplace(equipCell, bagCell, 1);
    }

    /// <summary>
    /// Uses a bag item. It requires a login, an unlocked non-empty slot and, for energy items, that
    /// pets do not block use in the current combat state. If the item's info is not cached yet, it
    /// is only requested and this tap does nothing. Types with a positive Sunduk value go through
    /// the chest path.
    /// </summary>
    private void TryUseBagSlot(int bagIndex)
    {
        var session = GameSession.Instance;
        if (!session.ConnectDialog.IsLoggedIn) return;
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            return;
        if (bagIndex >= _world.Inventory.SlotCount)
            return;
        var stack = _world.Inventory.Bags[bagIndex];
        if (stack.IsEmpty)
            return;
        if (PlayerPetBook.IsEnergyItem(stack.Id)
            && _world.Pets.BlocksEnergyItemUse(_world.InCombat))
            return;

        var cell = 12 + bagIndex;
        // The target is the persona of the selected entity, or 0 when nothing is selected.
        var targetPlayer = _world.FindSelectedInEntities()?.PersId ?? 0;
        if (!_world.Items.TryGet(stack.Id, stack.Modif, out var info) || info.IsEmpty)
        {
            _world.Items.GetOrRequest(stack.Id, stack.Modif);
            return;
        }

        if (info.ItemType == 12 && info.Sunduk > 0)
        {
            TryUseChestItem(bagIndex, stack, cell, targetPlayer, info);
            return;
        }

        SendUseItem(bagIndex, stack, cell, targetPlayer, 0);
    }

    /// <summary>
    /// A Sunduk value of 1 opens a choice dialog, and the use is sent with the chosen item id only
    /// when it is positive. A closed or unavailable dialog sends nothing. Any other positive Sunduk
    /// value sends a use with 1 as the ground item id.
    /// </summary>
    private void TryUseChestItem(
        int bagIndex,
        ItemStack stack,
        int cell,
        int targetPlayer,
        ItemInfo info)
    {
        if (info.Sunduk == 1)
        {
            var dialog = ChestChoiceDialog.TryOpen(
                _world,
                info,
                stack.Count,
                GetTree().Root);
            if (dialog == null)
                return;
            // The stack captured here is the same model object, so the count decrement in
            // SendUseItem applies to whatever it holds when the dialog confirms.
            dialog.Confirmed += selectedItemId =>
            {
                if (selectedItemId > 0)
                    SendUseItem(bagIndex, stack, cell, targetPlayer, selectedItemId);
            };
            return;
        }

        SendUseItem(bagIndex, stack, cell, targetPlayer, 1);
    }

    /// <summary>
    /// Sends the use request, then removes one unit locally without waiting for a reply: a count of
    /// 3 becomes 2 and a count of 1 empties the slot. The bag view and quick access are refreshed
    /// to match.
    /// </summary>
    private void SendUseItem(
        int bagIndex,
        ItemStack stack,
        int cell,
        int targetPlayer,
        int groundItemId)
    {
        GameSession.Instance.ConnectDialog.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        GameSession.Instance.ConnectDialog.UseItem(cell, targetPlayer, groundItemId);
        if (stack.Count > 1)
            stack.Count -= 1;
        else
            stack.Clear();
        if (bagIndex >= 0 && bagIndex < _bagGrid.Slots.Count)
            _bagGrid.Slots[bagIndex].Refresh();
        GameScreen.Instance?.QuickAccess.ForceRefreshPage();
    }

    /// <summary>
    /// Replaces any earlier timer and stores the slot and the new generation. The one-shot timer is
    /// a child of the panel, so it is freed with it.
    /// </summary>
    private void ScheduleSingleTapRadial(bool fromEquipment, int slotIndex, Vector2 slotCenterGlobal)
    {
        ClearSingleTapTimer();
        _singleTapGen++;
        _singleTapScheduledGen = _singleTapGen;
        _singleTapPendingFromEquipment = fromEquipment;
        _singleTapPendingSlotIndex = slotIndex;
        _singleTapPendingCenter = slotCenterGlobal;
        _singleTapTimer = new Timer
        {
            OneShot = true,
            WaitTime = SingleTapRadialDelaySec,
        };
        _singleTapTimer.Timeout += OnSingleTapTimerTimeout;
        AddChild(_singleTapTimer);
        _singleTapTimer.Start();
    }

    /// <summary>
    /// Ignores a stale timer whose generation was overtaken by a double tap, context menu, drag or
    /// newer tap; otherwise opens the menu at the stored slot centre using server cell numbering.
    /// </summary>
    private void OnSingleTapTimerTimeout()
    {
        if (!IsInstanceValid(this) || _singleTapScheduledGen != _singleTapGen)
            return;
        var contextSlot = _singleTapPendingFromEquipment
            ? _singleTapPendingSlotIndex
            : 12 + _singleTapPendingSlotIndex;
        GameScreen.Instance?.OpenInventoryItemActionMenu(contextSlot, _singleTapPendingCenter);
    }

    /// <summary>
    /// Detaches the handler before freeing, so a timer that is already queued for deletion cannot
    /// still open the menu.
    /// </summary>
    private void ClearSingleTapTimer()
    {
        if (_singleTapTimer != null && IsInstanceValid(_singleTapTimer))
        {
            _singleTapTimer.Timeout -= OnSingleTapTimerTimeout;
            _singleTapTimer.QueueFree();
            _singleTapTimer = null;
        }
    }

    private void OnInventoryChanged() => Refresh();

    /// <summary>
    /// A flowers change can alter both the gift strip and the bonus caption.
    /// </summary>
    private void OnFlowersChanged()
    {
        if (_flowersPanel != null && IsInstanceValid(_flowersPanel))
            _flowersPanel.Refresh();
        RefreshGiftCaption();
    }

    private void OnPlayerChanged()
    {
        RefreshDoll();
        RefreshWeight();
    }

    /// <summary>
    /// New item info or images refresh only the slots showing that item id and modifier.
    /// </summary>
    private void OnItemInfoChanged(uint itemId, int modif) => RefreshSlotsFor(itemId, modif);

    private void OnItemImageChanged(uint itemId, int modif, uint _)
    {
        RefreshSlotsFor(itemId, modif);
    }

    // Refresh every slot showing the image that just became available.
    private void OnItemTextureAvailable(uint imageId)
    {
        if (imageId == 0)
            return;
        foreach (var slot in _bagGrid.Slots)
        {
            if (slot.UsesItemImageId(imageId))
                slot.Refresh();
        }
        for (var i = 0; i < 12; i++)
        {
            if (_equipmentPanel[i].UsesItemImageId(imageId))
                _equipmentPanel[i].Refresh();
        }
    }

    /// <summary>
    /// Checks every bag slot and all 12 equipment slots; a slot is redrawn only when MatchesItem
    /// reports the given id and modifier.
    /// </summary>
    private void RefreshSlotsFor(uint itemId, int modif)
    {
        foreach (var slot in _bagGrid.Slots)
        {
            if (slot.MatchesItem(itemId, modif))
                slot.Refresh();
        }
        for (var i = 0; i < 12; i++)
        {
            if (_equipmentPanel[i].MatchesItem(itemId, modif))
                _equipmentPanel[i].Refresh();
        }
    }

    /// <summary>
    /// Negative sex values are clamped to 0 before choosing the doll.
    /// </summary>
    private void RefreshDoll()
    {
        if (_equipmentPanel == null || !GodotObject.IsInstanceValid(_equipmentPanel))
            return;
        var sex = _world.Player.Sex;
        _equipmentPanel.SetDoll(sex > 0 ? sex : 0);
    }

    private void OnBagScrollResized()
    {
        if (!IsVisibleInTree())
            return;
        UpdateBagColumnLayout();
    }

    /// <summary>
    /// Every bag-layout request runs the full absolute layout pass.
    /// </summary>
    private void UpdateBagColumnLayout() => ApplyDesignLayout();

    /// <summary>
    /// The carried weight and the capacity come from the inventory together with the player and the
    /// item catalogue.
    /// </summary>
    private void RefreshWeight()
    {
        if (_weightBar == null || !GodotObject.IsInstanceValid(_weightBar) || _world == null)
            return;
        _world.Inventory.GetDisplayWeight(
            _world.Player,
            _world.Items,
            out var carried,
            out var totalCapacity);
        _weightBar.SetWeight(carried, totalCapacity);
    }

    /// <summary>
    /// Full rebind. The unlocked slot count is capped at the grid's capacity; for example,
    /// SlotCount 40 with a 30-slot grid activates 30. Active slots past the end of the Bags list
    /// are bound to null. The layout is reapplied last because the number of active slots can
    /// change the content height.
    /// </summary>
    private void Refresh()
    {
        RefreshGiftCaption();
        if (_flowersPanel != null && GodotObject.IsInstanceValid(_flowersPanel))
            _flowersPanel.Refresh();
        if (_equipmentPanel != null && GodotObject.IsInstanceValid(_equipmentPanel))
            _equipmentPanel.Bind(_world.Inventory);
        RefreshDoll();
        var activeCount = _world.Inventory.SlotCount;
        if (activeCount > InventoryLayout.BagGridSlotCount)
            activeCount = InventoryLayout.BagGridSlotCount;
        _bagGrid.SetActiveCount(activeCount);
        var bagSlots = _bagGrid.Slots;
        for (var i = 0; i < activeCount && i < bagSlots.Count; i++)
        {
            var stack = i < _world.Inventory.Bags.Count ? _world.Inventory.Bags[i] : null;
            bagSlots[i].Bind(stack);
        }
        RefreshWeight();
        ApplyDesignLayout();
    }

    /// <summary>
    /// Creates a plain frame filled by a nine-patch inset background with 12 px margins that
    /// stretch on both axes; children go on top of the background.
    /// </summary>
    private static Control CreateInset()
    {
        var frame = new Control { MouseFilter = MouseFilterEnum.Ignore };
        var bg = new NinePatchRect
        {
            Texture = WindowUi.Inset,
            PatchMarginLeft = 12,
            PatchMarginTop = 12,
            PatchMarginRight = 12,
            PatchMarginBottom = 12,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        frame.AddChild(bg);
        return frame;
    }

    /// <summary>
    /// Builds the node tree: doll inset with the equipment panel and weight bar, bag section with
    /// gift caption, gift strip, chevron and scroll grid, a hidden side column, drop zone, discard
    /// button and the drag layer. _world must already be set because the flowers panel is
    /// configured with it.
    /// </summary>
    private void BuildDesignUi()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _dollColumn = new Control { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_dollColumn);
        _dollInset = CreateInset();
        _dollColumn.AddChild(_dollInset);
        _equipmentPanel = new EquipmentSlotPanel
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _dollInset.AddChild(_equipmentPanel);
        _equipmentPanel.Build();
        // All 12 equipment slots and every bag slot report their gestures back to this panel; bag
        // slots also get the scroll, so they can tell a drag from a scroll.
        for (var i = 0; i < 12; i++)
            _equipmentPanel[i].ConfigureEquipmentGestures(this);
        Callable.From(RefreshDoll).CallDeferred();
        _weightBar = new InventoryWeightBar();
        _dollColumn.AddChild(_weightBar);

        _bagSection = CreateInset();
        AddChild(_bagSection);
        _bagInner = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _bagSection.AddChild(_bagInner);
        var caption = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        caption.AddThemeConstantOverride("separation", 6);
        _bagInner.AddChild(caption);
        _giftCaption = new Label { MouseFilter = MouseFilterEnum.Ignore };
        LoginDesign.StyleValueLabel(_giftCaption, LoginDesign.SansMedium, 17, WindowUi.GiftCaptionColor);
        _giftValue = new Label { MouseFilter = MouseFilterEnum.Ignore };
        LoginDesign.StyleValueLabel(_giftValue, LoginDesign.SansBold, 17, WindowUi.GiftValueColor);
        caption.AddChild(_giftCaption);
        caption.AddChild(_giftValue);
        _flowersHost = new Control
        {
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _bagInner.AddChild(_flowersHost);
        _flowersPanel = new InventoryFlowersPanel
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _flowersPanel.Configure(_world);
        _flowersHost.AddChild(_flowersPanel);
        _giftChevron = new TextureRect
        {
            Texture = V6Ui.IconChevronRight,
            CustomMinimumSize = new Vector2(22f, 22f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _bagInner.AddChild(_giftChevron);
        _bagScrollHost = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _bagInner.AddChild(_bagScrollHost);
        _bagScroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ShowScrollbar = false,
        };
        _bagScroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _bagScroll.Resized += OnBagScrollResized;
        _bagScrollHost.AddChild(_bagScroll);

        _bagScrollContent = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _bagScroll.AddChild(_bagScrollContent);
        _bagRowWidthHost = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _bagScrollContent.AddChild(_bagRowWidthHost);
        _bagGridInsets = new MarginContainer();
        _bagRowWidthHost.AddChild(_bagGridInsets);
        _bagGrid = new BagSlotGrid();
        _bagGridInsets.AddChild(_bagGrid);
        _bagGrid.Build();
        _bagScrollEndPad = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _bagScrollContent.AddChild(_bagScrollEndPad);
        for (var i = 0; i < _bagGrid.Slots.Count; i++)
            _bagGrid.Slots[i].ConfigureBagSlot(this, _bagScroll, i);

        _sideColumn = new Control { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        AddChild(_sideColumn);
        _quickInset = CreateInset();
        _sideColumn.AddChild(_quickInset);

        _dropZone = new InventoryDropZone();
        _discardButton = new InventoryDangerButton();
        AddChild(_dropZone);
        AddChild(_discardButton);

        _dragLayer = new CanvasLayer { Layer = 90, Visible = true };
        AddChild(_dragLayer);
        _dragIcon = new TextureRect
        {
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        _dragLayer.AddChild(_dragIcon);

        // These containers are created hidden and never added to the tree, so members that
        // reference them, such as DetachQuickAccessMirror, always have an instance to work on.
        _bagColumn = new VBoxContainer { Visible = false };
        _bagFooterHost = new Control { Visible = false };
        _mainRow = new HBoxContainer { Visible = false };
        _portraitRoot = new VBoxContainer { Visible = false };
        _portraitTopRow = new HBoxContainer { Visible = false };
        BuildQuickAccessMirror();
        // Laid out now and again after the first layout pass, once Size is known.
        ApplyDesignLayout();
        Callable.From(ApplyDesignLayout).CallDeferred();
    }

    /// <summary>
    /// Positions every section absolutely from the panel size. Landscape: doll at the left (256
    /// wide), side column at the right (297 wide), bag between x 266 and the side column minus 14.
    /// For a width of 1280 that gives sideX 983 and a bag width of 703. Portrait hides the side
    /// column and quick access, extends the bag to the right edge, and puts the drop zone under the
    /// weight bar.
    /// </summary>
    private void ApplyDesignLayout()
    {
        if (!IsInsideTree() || _dollColumn == null || !GodotObject.IsInstanceValid(_dollColumn))
            return;
        var portrait = PortraitUi.IsPortraitLayout(this);
        _portraitLayoutApplied = portrait;
        var size = Size;
        // The panel has not been sized yet; a later resize or deferred call lays it out.
        if (size.X < 8f || size.Y < 8f)
            return;

        var discardHeight = portrait ? 74f : 56f;
        _dollColumn.Position = Vector2.Zero;
        _dollColumn.Size = new Vector2(DollSectionWidth, size.Y);
        _dollInset.Position = Vector2.Zero;
        _dollInset.Size = new Vector2(DollSectionWidth, DollSectionHeight);

        _equipmentPanel.Position = new Vector2(6, 6);

        var weightY = 564f;
        _weightBar.Position = new Vector2(0f, weightY);
        _weightBar.Size = new Vector2(DollSectionWidth, WeightBarHeight);

        var sideX = size.X - SideColumnWidth;
        _sideColumn.Visible = !portrait;
        if (!portrait)
        {
            _sideColumn.Position = new Vector2(sideX, 0f);
            _sideColumn.Size = new Vector2(SideColumnWidth, size.Y);
            _quickInset.Position = Vector2.Zero;
            _quickInset.Size = new Vector2(SideColumnWidth, QuickPanelHeight);
            LayoutQuickMirror(SideColumnWidth);
        }
        else
        {
            DetachQuickAccessMirror();
        }

        const float bagLeftPad = 266f;
        var bagRight = portrait ? size.X : sideX - SideColumnGap;
        var bagSectionWidth = Mathf.Max(77f, bagRight - bagLeftPad);
        _bagSection.Position = new Vector2(bagLeftPad, 0f);
        _bagSection.Size = new Vector2(bagSectionWidth, size.Y);
        LayoutBagSection(bagSectionWidth, size.Y, portrait);

        // Drop zone height fills down to the discard button minus the 40 px gap, with a minimum of
        // 72. Landscape, height 720: discardY = 720-56-16 = 648, height 648-40-312 = 296.
        // Portrait, height 1200: discardY = 1126, dropY = 628, height 458.
        var dropY = portrait ? weightY + WeightBarHeight + SectionGap : 312f;
        var dropX = portrait ? 0f : sideX;
        var dropWidth = portrait ? DollSectionWidth : SideColumnWidth;
        var discardY = size.Y - discardHeight - (portrait ? 0f : LandscapeDiscardBottomGap);
        var dropHeight = Mathf.Max(72f, discardY - DropButtonGap - dropY);

        _dropZone.Position = new Vector2(dropX, dropY);
        _dropZone.Size = new Vector2(dropWidth, dropHeight);
        _discardButton.Position = new Vector2(dropX, discardY);
        _discardButton.Size = new Vector2(dropWidth, discardHeight);
        RefreshGiftCaption();
    }

    /// <summary>
    /// Stacks the caption, the gift strip and the bag viewport inside the bag inset. Columns are
    /// floor((inner width + 2) / 77), at least 1; an inner width of 683 gives 685/77 ≈ 8.9, so 8
    /// columns. The scroll content is sized to the grid's content height plus an 8 px end pad.
    /// </summary>
    private void LayoutBagSection(float width, float height, bool portrait)
    {
        var innerWidth = Mathf.Max(77f, width - InsetPad * 2);
        var bagPanelWidth = Mathf.Max(75f, innerWidth);
        var columns = Mathf.Max(1, Mathf.FloorToInt((bagPanelWidth + 2f) / 77f));
        _bagGrid.SetColumnCount(columns);
        var gridWidth = _bagGrid.ContentWidthPx;

        _bagInner.Position = new Vector2(InsetPad, 8);
        _bagInner.Size = new Vector2(innerWidth, Mathf.Max(1f, height - LandscapeDiscardBottomGap));
        ApplyGiftCaptionSharpness();

        float giftBlockTop = 20;
        // Relies on the caption row being the first child added to _bagInner in BuildDesignUi; its
        // height is at least 20 and rounded up.
        if (_bagInner.GetChild(0) is Control captionHost)
        {
            captionHost.Position = Vector2.Zero;
            giftBlockTop = Mathf.Max(giftBlockTop, Mathf.Ceil(captionHost.GetCombinedMinimumSize().Y));
            captionHost.Size = new Vector2(innerWidth, giftBlockTop);
        }

        float y = giftBlockTop + 4f;
        _flowersHost.Position = new Vector2(0f, y);
        // In portrait the strip leaves 22 px at the right for the chevron, which shows only when
        // the gifts can scroll; in landscape it matches the grid width.
        var giftStripWidth = portrait ? innerWidth - 22f : gridWidth;
        _flowersHost.Size = new Vector2(
            Mathf.Max(75f, giftStripWidth),
            75f);
        _flowersPanel.ApplyGiftStrip(_flowersHost.Size.X, _flowersHost.Size.Y);
        _giftChevron.Visible = portrait && _flowersPanel.CanScrollGifts;
        _giftChevron.Position = new Vector2(innerWidth - 22f, y + 26.5f);
        _giftChevron.Size = new Vector2(22f, 22f);
        y += 75f + 8f;
        // The bag viewport takes what remains below the gift strip, minus the 16 px bottom gap,
        // with a minimum of 75.
        var viewportHeight = Mathf.Max(
            75f,
            height - LandscapeDiscardBottomGap - y);
        _bagScrollHost.Position = new Vector2(0f, y);
        _bagScrollHost.Size = new Vector2(innerWidth, viewportHeight);

        _bagRowWidthHost.CustomMinimumSize = new Vector2(gridWidth, _bagGrid.ContentHeightPx);
        _bagScrollEndPad.CustomMinimumSize = new Vector2(gridWidth, 8f);
    }

    /// <summary>
    /// Builds the mirror on demand, moves it into the side column and gives it a fixed 300 px
    /// height with inventory chrome.
    /// </summary>
    private void LayoutQuickMirror(float width)
    {
        if (_quickAccessHost == null || _quickAccessMirror == null)
            BuildQuickAccessMirror();
        if (_quickAccessHost == null || _quickAccessMirror == null)
            return;
        if (_quickAccessHost.GetParent() != _sideColumn)
            ReparentInventoryNode(_quickAccessHost, _sideColumn);
        _quickAccessHost.Visible = true;
        _quickAccessHost.Position = Vector2.Zero;
        _quickAccessHost.Size = new Vector2(
            width,
            300f);
        _quickAccessMirror.ApplyInventoryChrome(
            width,
            300f);
    }

    /// <summary>
    /// Integer oversampling in portrait, disabled in landscape. The mode is set on the labels and
    /// on each CanvasItem from this panel upward, stopping after the first SlidePanelShell
    /// ancestor; if there is none, the walk reaches the root.
    /// </summary>
    private void ApplyGiftCaptionSharpness()
    {
        var mode = PortraitUi.IsPortraitLayout(this)
            ? CanvasItem.OversamplingWithScaleEnum.Integer
            : CanvasItem.OversamplingWithScaleEnum.Disabled;
        _giftCaption.OversamplingWithScale = mode;
        _giftValue.OversamplingWithScale = mode;

        Node? walk = this;
        while (walk != null)
        {
            if (walk is CanvasItem ci)
                ci.OversamplingWithScale = mode;
            if (walk is SlidePanelShell)
                break;
            walk = walk.GetParent();
        }
    }

    /// <summary>
    /// Appends "%+" when the flower bonus is at its cap and uses the override colour; otherwise "%"
    /// with the normal gift colour. For example, 25 at the cap shows "25%+".
    /// </summary>
    private void RefreshGiftCaption()
    {
        if (_giftCaption == null || _world == null)
            return;
        _giftCaption.Text = GameLocale.Tr("INVENTORY_GIFTS_CAPTION");
        var bonus = _world.Flowers.BonusPercent;
        var suffix = _world.Flowers.BonusAtCap ? "%+" : "%";
        _giftValue.Text = bonus + suffix;
        _giftValue.AddThemeColorOverride("font_color", _world.Flowers.BonusAtCap ? new Color("e8655f") : WindowUi.GiftValueColor);
    }

    /// <summary>
    /// Sets face 0 on every equipment and bag slot; the null checks let it run before the UI is
    /// built.
    /// </summary>
    private void ClearSlotDragFaces()
    {
        if (_equipmentPanel != null)
        {
            for (var i = 0; i < 12; i++)
                _equipmentPanel[i].SetDragFace(0);
        }

        if (_bagGrid == null)
            return;

        foreach (var slot in _bagGrid.Slots)
            slot.SetDragFace(0);
    }

    /// <summary>
    /// Per-frame drop hints. For equipment: a drag from equipment, or an item the slot rejects,
    /// gets face 3; accepting slots get 1 when empty and 2 when occupied. Uncached item info counts
    /// as rejected. For the bag: locked slots and the bag source slot get 0, occupied slots 2,
    /// empty slots 1.
    /// </summary>
    private void UpdateSlotDragFaces()
    {
        if (!_dragActive || _world == null)
            return;

        _world.Items.TryGet(_dragSavedId, _dragSavedModif, out var dragInfo);
        var dragFromBag = !_dragFromEquipment;

        for (var i = 0; i < 12; i++)
        {
            var slot = _equipmentPanel[i];
            if (!dragFromBag || !AcceptsEquip(i, dragInfo))
            {
                slot.SetDragFace(3);
                continue;
            }

            var empty = i >= _world.Inventory.Equipment.Length || _world.Inventory.Equipment[i].IsEmpty;
            slot.SetDragFace(empty ? 1 : 2);
        }

        var slotCount = _world.Inventory.SlotCount;
        for (var i = 0; i < _bagGrid.Slots.Count; i++)
        {
            var slot = _bagGrid.Slots[i];
            if (i >= slotCount)
            {
                slot.SetDragFace(0);
                continue;
            }

            if (!_dragFromEquipment && i == _dragSourceIndex)
            {
                slot.SetDragFace(0);
                continue;
            }

            var occupied = i < _world.Inventory.Bags.Count && !_world.Inventory.Bags[i].IsEmpty;
            slot.SetDragFace(occupied ? 2 : 1);
        }
    }

    /// <summary>
    /// Item types 1–11 map to equipment slots. Type 11 fits slots 10 or 11, type 6 fits 5 or 6, and
    /// any other type fits only slot type - 1; for example, type 3 fits slot 2. Missing or empty
    /// info, and types outside 1–11, fit nowhere.
    /// </summary>
    private static bool AcceptsEquip(int equipSlot, ItemInfo? info)
    {
        if (info == null || info.IsEmpty || info.ItemType is < 1 or > 11)
            return false;

        if (info.ItemType == 11)
            return equipSlot is 10 or 11;

        if (info.ItemType == 6)
            return equipSlot is 5 or 6;

        return equipSlot == info.ItemType - 1;
    }

    /// <summary>
    /// Gesture interface entry points: each turns the gesture zone into the equipment-or-bag flag
    /// and forwards the slot index to the matching Notify method.
    /// </summary>
    public void OnSlotDoubleClick(ItemSlotGestureContext context)
    {
        var fromEquipment = context.Zone == ItemSlotGestureZone.Equipment;
        NotifySlotMouseDoubleClick(fromEquipment, context.Index);
    }

    public void OnSlotSingleTap(ItemSlotGestureContext context, Vector2 slotCenterGlobal)
    {
        var fromEquipment = context.Zone == ItemSlotGestureZone.Equipment;
        NotifySlotTapReleased(fromEquipment, context.Index, slotCenterGlobal);
    }

    public void OnSlotContextMenu(ItemSlotGestureContext context, Vector2 slotCenterGlobal)
    {
        var fromEquipment = context.Zone == ItemSlotGestureZone.Equipment;
        NotifySlotContextMenu(fromEquipment, context.Index, slotCenterGlobal);
    }

    public void OnSlotLongPressDrag(ItemSlotGestureContext context, Vector2 globalStart)
    {
        var fromEquipment = context.Zone == ItemSlotGestureZone.Equipment;
        NotifySlotLongPressDrag(fromEquipment, context.Index, globalStart);
    }
}
