/*
 * Runs an inn storage screen with two grids: a virtualized grid of stored items and a grid of the
 * player's bag. In landscape the grids sit side by side, and in portrait they stack inside one
 * scrolling page. When the inn's storage revision changes, the panel requests missing item info in
 * timed batches and keeps filters and gestures locked until that catalog is ready. It then
 * requests storage images one entry per tick and builds the bag grid a few slots per tick. Taps,
 * double taps, context menus and long-press drags become radial menus, count dialogs, or get, put
 * and swap commands sent through the logged-in client. World and inn events feed a coalesced
 * refresh instead of rebuilding at once.
 */
using Godot;

using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.Scenes.Radial;
using BeldeVex.Storage;

namespace BeldeVex.UI;

/// <summary>
/// Inn main panel — virtual item grid, search/type filter, bag drag-drop (same pattern as shops).
/// </summary>
public partial class InnPanel : Control, IUiResizeAware, ITradeSlotHost, IItemSlotGestureActions
{
    /// <summary>
    /// Minimum cell count for both grids. With 12 visible storage entries the storage grid still
    /// shows 30 cells, and with 40 it shows 40. The bag grid uses the larger of 30 and the
    /// inventory slot count.
    /// </summary>
    private const int MinVisibleSlots = 30;
    /// <summary>
    /// The bulk take refuses, and shows a dialog instead, when more than 75 storage entries pass
    /// the current filters.
    /// </summary>
    private const int MaxGetAllVisibleSlots = 75;
    /// <summary>
    /// Number of loadout rows built in the bag footer; it must match the length of
    /// LoadoutSlotLocaleKeys, which is indexed by row position.
    /// </summary>
    private const int LoadoutSlotCount = 6;
    private static readonly string[] LoadoutSlotLocaleKeys =
    {
        "INN_SLOT_1", "INN_SLOT_2", "INN_SLOT_3", "INN_SLOT_4", "INN_SLOT_5", "INN_SLOT_6",
    };

    private const bool ShowLoadoutUi = false;

    /// <summary>
    /// Filtered storage list from the last RefreshStorageGrid. Storage slot indices, tap menus and
    /// drag lookups all index into it, so a storage index only means the same entry until the next
    /// refresh refills it.
    /// </summary>
    private readonly List<ShopItemEntry> _visibleStorageBuffer = new();

    /// <summary>
    /// Assigned in _Ready from the game session; _inn is the world's inn state.
    /// </summary>
    private WorldState _world = null!;
    private InnState _inn = null!;
    private bool _getAllBusy;
    /// <summary>
    /// Empty until the first RefreshHeader. Loadout save and load do nothing while it is empty.
    /// </summary>
    private string _characterKey = "";

    private HBoxContainer _mainRow = null!;
    private MarginContainer _layoutHost = null!;
    /// <summary>
    /// Portrait-only page scroll. It is kept detached from the tree while in landscape.
    /// </summary>
    private DragPanScroll _portraitPageScroll = null!;
    private VBoxContainer _portraitColumn = null!;
    private TextureRect _verticalSeparator = null!;
    private TextureRect _horizontalSeparator = null!;
    private VBoxContainer _storageColumn = null!;
    private VBoxContainer _bagColumn = null!;
    /// <summary>
    /// Orientation last applied. ApplyOrientationLayout pairs it with a check of the actual node
    /// tree to skip reparenting when nothing changed.
    /// </summary>
    private bool _portraitLayoutApplied;
    private Label _typeFilterLabel = null!;
    private Label _searchFilterLabel = null!;
    private OptionButton _typeFilter = null!;
    private LineEdit _searchEdit = null!;
    private SmallStateButton _searchClearButton = null!;
    private SmallStateButton _favoritesButton = null!;
    private StandardButton _storeAllButton = null!;
    private ProgressBar _loadProgress = null!;
    private Label _loadStatusLabel = null!;
    private ShopVirtualSlotGrid _storageGrid = null!;
    private ShopSlotGrid _bagGrid = null!;
    private DragPanScroll _storageScroll = null!;
    private DragPanScroll _bagScroll = null!;
    private VBoxContainer _storageScrollContent = null!;
    /// <summary>
    /// Spacer below the bag grid. UpdateGridColumns sizes it to the bag grid width and a fixed end
    /// pad.
    /// </summary>
    private Control _bagScrollEndPad = null!;
    private VBoxContainer _bagScrollContent = null!;
    private VBoxContainer _storageHeaderBlock = null!;
    private VBoxContainer _bagHeaderBlock = null!;
    private VBoxContainer _storageFooter = null!;
    private VBoxContainer _bagFooter = null!;
    private Label _slotCountLabel = null!;
    private Label _storageWeightLabel = null!;
    private Label _bagWeightLabel = null!;
    private GridContainer _loadoutGrid = null!;
    /// <summary>
    /// Six loadout rows built in BuildBagFooter, kept so they can be reached after construction.
    /// </summary>
    private readonly InnLoadoutSlotRow[] _loadoutRows = new InnLoadoutSlotRow[LoadoutSlotCount];
    /// <summary>
    /// Created on the first long-press drag and reused for later drags.
    /// </summary>
    private ItemSlotDragSession? _dragSession;
    /// <summary>
    /// Origin zone and index of the current drag, used to restore or reset that slot when the drag
    /// ends.
    /// </summary>
    private ItemSlotGestureContext _dragSource;
    /// <summary>
    /// Item id copied at drag start. A value of 0 means there is no payload, and RestoreDragSource
    /// and FinishInnDrag test this value.
    /// </summary>
    private uint _dragId;
    private int _dragModif;
    private uint _dragDurability;
    /// <summary>
    /// Dragged count, forced to at least 1 at drag start. It decides between a direct single-item
    /// command and a count dialog on drop.
    /// </summary>
    private uint _dragCount;
    private int _dragMagLevel;
    private uint _dragCustomImageId;
    private Texture2D? _dragIconTexture;
    /// <summary>
    /// Copy of the storage entry taken at drag start. ResolveStorageEntry falls back to it when the
    /// buffer no longer holds the index.
    /// </summary>
    private ShopItemEntry? _dragStorageEntry;
    /// <summary>
    /// Starts far in the past so the first tap can never pair with an earlier one as a double tap.
    /// </summary>
    private double _lastTapSec = -999d;
    /// <summary>
    /// Index of the last single tap. -1 disarms pairing after a double tap or a context menu.
    /// </summary>
    private int _lastTapIndex = -1;
    private ItemSlotGestureZone _lastTapZone;
    /// <summary>
    /// Delay before a single tap opens the radial menu; a second tap inside it runs the double-tap
    /// action instead.
    /// </summary>
    private const float SingleTapMenuDelaySec = 0.30f;
    private Timer? _singleTapTimer;
    /// <summary>
    /// Increments on every scheduled tap menu. _singleTapScheduledGen records the value for the
    /// timer that is live, so a stale timeout is ignored.
    /// </summary>
    private ulong _singleTapGen;
    private ulong _singleTapScheduledGen;
    private ItemSlotGestureZone _singleTapPendingZone;
    private int _singleTapPendingIndex = -1;
    private Vector2 _singleTapPendingCenter;
    /// <summary>
    /// Load pacing: up to 10 info requests per 0.05 s tick, one image request per 0.1 s tick, and
    /// 15 bag slots created or bound per bag-build tick. After every entry has been scanned, the
    /// panel waits at most 2.5 s for outstanding info before unlocking.
    /// </summary>
    private const int InfoLoadBatchSize = 10;
    private const double InfoLoadIntervalSec = 0.05;
    private const double ImageLoadIntervalSec = 0.1;
    private const int BagGridSlotsPerTick = 15;
    private const double InfoAwaitTimeoutSec = 2.5;
    private Timer? _infoLoadTimer;
    private Timer? _imageLoadTimer;
    private Timer? _bagBuildTimer;
    private UiResizeCoalescer? _refreshCoalescer;
    /// <summary>
    /// True once storage info is loaded or the wait has timed out. It gates the storage and bag
    /// grids, the type filter and slot gestures.
    /// </summary>
    private bool _catalogReady;
    /// <summary>
    /// False after each storage reload until the timer-driven bag build has created and bound every
    /// slot. After that, RefreshBagGrid binds synchronously.
    /// </summary>
    private bool _bagGridReady;
    private int _infoLoadIndex;
    private int _imageLoadIndex;
    private int _bagBuildTarget;
    private int _bagBindIndex;
    /// <summary>
    /// Storage revision last loaded. -1 means nothing is loaded, so the next open always starts a
    /// fresh info load.
    /// </summary>
    private int _loadedStorageRevision = -1;
    /// <summary>
    /// Set once the info scan index has passed every storage entry. This starts the await deadline.
    /// </summary>
    private bool _infoScanComplete;
    private double _infoAwaitDeadlineSec;

    /// <summary>
    /// Captures the session's world and inn, builds every control, then subscribes to change
    /// events. The first OnInnChanged is deferred so it runs after the node has finished entering
    /// the tree.
    /// </summary>
    public override void _Ready()
    {
        _world = GameSession.Instance.World;
        _inn = _world.Inn;

        SetAnchorsPreset(LayoutPreset.FullRect, keepOffsets: false);

        {
            BuildUi();
        }

        // These subscriptions are undone in _ExitTree; each event that is added here must also be
        // removed there.
        _world.Inventory.Changed += OnInventoryChanged;
        _world.ItemInfoChanged += OnItemInfoChanged;
        _world.ItemImageChanged += OnItemImageChanged;
        _world.ItemTextureAvailable += OnItemTextureAvailable;
        _inn.Changed += OnInnChanged;

        // Deferred call that applies the current open state and storage on the first frame.
        Callable.From(OnInnChanged).CallDeferred();
    }

    /// <summary>
    /// Unsubscribes from world and inn events, stops every load timer, cancels any drag (restoring
    /// a bag source stack), and disconnects the grid scroll resize handlers.
    /// </summary>
    public override void _ExitTree()
    {
        if (_world is not null)
        {
            _world.Inventory.Changed -= OnInventoryChanged;
            _world.ItemInfoChanged -= OnItemInfoChanged;
            _world.ItemImageChanged -= OnItemImageChanged;
            _world.ItemTextureAvailable -= OnItemTextureAvailable;
        }

        if (_inn is not null)
            _inn.Changed -= OnInnChanged;

        ShutdownCatalogLoading();
        CancelInnDrag();
        DetachGridViewportHandlers();
    }

    /// <summary>
    /// A resize runs OnUiResize. Becoming visible reapplies the orientation and queues a deferred
    /// grid refresh, so column counts and bindings are computed after layout has settled.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationResized)
            OnUiResize();

        if (what == NotificationVisibilityChanged && IsVisibleInTree())
        {
            ApplyOrientationLayout();
            Callable.From(RefreshGridsAfterOrientation).CallDeferred();
        }
    }

    /// <summary>Layout + column recalc only — no virtual grid rebind (avoids nested EnforceLayoutSize).</summary>
    public void OnUiResize()
    {
        ApplyOrientationLayout();
        UpdateGridColumns();
        SyncColumnHeaderHeights();
        SyncColumnFooterHeights();

        if (PortraitUi.IsPortraitLayout(this))
            Callable.From(RefreshGridsAfterOrientation).CallDeferred();
    }

    /// <summary>
    /// Chooses one of three paths. If the inn is closed, it cancels drags, stops loading, forgets
    /// the revision so reopening reloads, and refreshes to clear the view. If the storage revision
    /// changed, it starts a full catalog load, which refreshes on its own. Otherwise the change is
    /// a filter or favorites update and only needs a coalesced refresh.
    /// </summary>
    private void OnInnChanged()
    {
        if (!_inn.IsOpen)
        {
            CancelInnDrag();
            ShutdownCatalogLoading();
            _loadedStorageRevision = -1;
            RefreshVisibleUi();
            return;
        }

        if (_inn.StorageRevision != _loadedStorageRevision)
        {
            _loadedStorageRevision = _inn.StorageRevision;
            OnInnStorageChanged();
            return;
        }

        QueueRefreshCoalesced();
    }

    private void OnInventoryChanged()
    {
        QueueRefreshCoalesced();
    }

    /// <summary>
    /// Passes the arrival to the inn first so its missing-info count is current before progress is
    /// updated or loading is finished.
    /// </summary>
    private void OnItemInfoChanged(uint itemId, int modif)
    {
        _inn.NotifyItemInfoReceived(itemId, modif, _world.Items);
        OnStorageInfoArrived();
    }

    private void OnItemImageChanged(uint itemId, int modif, uint imageId)
    {
        QueueRefreshCoalesced();
    }

    private void OnItemTextureAvailable(uint imageId)
    {
        QueueRefreshCoalesced();
    }

    /// <summary>
    /// Builds the controls for both orientations once. _mainRow goes under the margin host. The
    /// portrait page scroll, its column and the horizontal separator stay outside the tree until
    /// ApplyPortraitInnTree attaches them.
    /// </summary>
    private void BuildUi()
    {
        _layoutHost = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _layoutHost.SetAnchorsPreset(LayoutPreset.FullRect, keepOffsets: false);
        AddChild(_layoutHost);

        _mainRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        // Zero separation so the vertical separator texture alone sets the gap between columns.
        _mainRow.AddThemeConstantOverride("separation", 0);
        _layoutHost.AddChild(_mainRow);

        _portraitPageScroll = new DragPanScroll
        {
            Visible = false,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PanOverChildContent = true,
        };
        _portraitColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _portraitColumn.AddThemeConstantOverride("separation", 8);
        _portraitPageScroll.AddChild(_portraitColumn);

        _storageColumn = BuildStorageColumn();
        _storageColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _storageColumn.SizeFlagsStretchRatio = 1f;
        _mainRow.AddChild(_storageColumn);

        _verticalSeparator = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/quests/container_vertical_seperator.png"),
            CustomMinimumSize = new Vector2(18, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _mainRow.AddChild(_verticalSeparator);

        _horizontalSeparator = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/quests/open_quest_seperator.png"),
            CustomMinimumSize = new Vector2(0, 13),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _portraitColumn.AddChild(_horizontalSeparator);

        _bagColumn = BuildBagColumn();
        _bagColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _bagColumn.SizeFlagsStretchRatio = 1f;
        _mainRow.AddChild(_bagColumn);

        // Handlers are connected before the first orientation pass so that later scroll resizes
        // recompute columns.
        AttachGridViewportHandlers();
        ApplyOrientationLayout();
    }

    /// <summary>
    /// Reparents the columns only when the orientation differs from the last one applied or the
    /// node tree no longer matches it. Both checks are needed because nodes can end up under
    /// another parent even when the flag already matches. After a switch it recomputes columns and
    /// defers a full grid refresh.
    /// </summary>
    private void ApplyOrientationLayout()
    {
        // This can run from a notification before BuildUi has created the columns, or while the
        // panel is out of the tree.
        if (!IsInsideTree() || _storageColumn is null || _bagColumn is null)
            return;

        bool portrait = PortraitUi.IsPortraitLayout(this);
        bool treeOk = portrait ? IsPortraitInnTree() : IsLandscapeInnTree();
        if (portrait == _portraitLayoutApplied && treeOk)
            return;

        _portraitLayoutApplied = portrait;
        if (portrait)
            ApplyPortraitInnTree();
        else
            ApplyLandscapeInnTree();

        UpdateGridColumns();
        Callable.From(RefreshGridsAfterOrientation).CallDeferred();
    }

    /// <summary>
    /// Deferred target. It checks the instance is still valid and in the tree because the panel may
    /// have been freed before the call runs.
    /// </summary>
    private void RefreshGridsAfterOrientation()
    {
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
            return;

        UpdateGridColumns();
        RefreshStorageGrid();
    }

    /// <summary>
    /// True only when both columns are under the portrait column and the page scroll is attached
    /// and shown.
    /// </summary>
    private bool IsPortraitInnTree() =>
        _storageColumn.GetParent() == _portraitColumn &&
        _bagColumn.GetParent() == _portraitColumn &&
        _portraitPageScroll.GetParent() == _layoutHost &&
        _portraitPageScroll.Visible;

    private bool IsLandscapeInnTree() =>
        _storageColumn.GetParent() == _mainRow &&
        _bagColumn.GetParent() == _mainRow &&
        _mainRow.GetParent() == _layoutHost &&
        _mainRow.Visible;

    /// <summary>
    /// Attaches the page scroll and moves the columns under it in the order storage, separator,
    /// bag. _mainRow is removed but not freed so landscape can reattach it. Columns and scrolls
    /// shrink vertically so the page scroll does the scrolling, and each grid scroll gets a minimum
    /// height from ShopLayout.PortraitGridMinHeight.
    /// </summary>
    private void ApplyPortraitInnTree()
    {
        PortraitUi.EnsureParent(_portraitPageScroll, _layoutHost);
        _portraitPageScroll.Visible = true;
        PortraitUi.EnsureParent(_portraitColumn, _portraitPageScroll);
        PortraitUi.EnsureParent(_storageColumn, _portraitColumn);
        PortraitUi.EnsureParent(_horizontalSeparator, _portraitColumn);
        PortraitUi.EnsureParent(_bagColumn, _portraitColumn);
        _portraitColumn.MoveChild(_storageColumn, 0);
        _portraitColumn.MoveChild(_horizontalSeparator, 1);
        _portraitColumn.MoveChild(_bagColumn, 2);

        if (_mainRow.GetParent() == _layoutHost)
            _layoutHost.RemoveChild(_mainRow);
        _mainRow.Visible = false;
        _horizontalSeparator.Visible = true;
        _verticalSeparator.Visible = false;

        _storageColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _storageColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _storageColumn.SizeFlagsStretchRatio = 1f;
        _bagColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _bagColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _bagColumn.SizeFlagsStretchRatio = 1f;
        _storageScroll.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _bagScroll.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _storageScroll.CustomMinimumSize = new Vector2(0, ShopLayout.PortraitGridMinHeight(5));
        _bagScroll.CustomMinimumSize = new Vector2(0, ShopLayout.PortraitGridMinHeight(4));
    }

    /// <summary>
    /// Reverses the portrait layout: the columns go back under _mainRow around the vertical
    /// separator, and the page scroll is detached. Columns and scrolls expand, and the portrait
    /// minimum heights are cleared so the grid scrolls fill the column.
    /// </summary>
    private void ApplyLandscapeInnTree()
    {
        PortraitUi.EnsureParent(_mainRow, _layoutHost);
        _mainRow.Visible = true;
        PortraitUi.EnsureParent(_storageColumn, _mainRow);
        PortraitUi.EnsureParent(_verticalSeparator, _mainRow);
        PortraitUi.EnsureParent(_bagColumn, _mainRow);
        _mainRow.MoveChild(_storageColumn, 0);
        _mainRow.MoveChild(_verticalSeparator, 1);
        _mainRow.MoveChild(_bagColumn, 2);

        if (_portraitPageScroll.GetParent() == _layoutHost)
            _layoutHost.RemoveChild(_portraitPageScroll);
        _portraitPageScroll.Visible = false;
        _horizontalSeparator.Visible = false;
        _verticalSeparator.Visible = true;

        _storageColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _storageColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _storageColumn.SizeFlagsStretchRatio = 1f;
        _bagColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _bagColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _bagColumn.SizeFlagsStretchRatio = 1f;
        _storageScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        _bagScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        _storageScroll.CustomMinimumSize = Vector2.Zero;
        _bagScroll.CustomMinimumSize = Vector2.Zero;
    }

    /// <summary>
    /// Builds the title, a header block holding the filters, a scroll hosting the virtual grid, and
    /// the footer. The virtual grid calls BindStorageSlot for each visible cell.
    /// </summary>
    private VBoxContainer BuildStorageColumn()
    {
        var column = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        column.AddThemeConstantOverride("separation", 4);

        var title = new Label { Text = GameLocale.Tr("INN_STORAGE_TITLE"), HorizontalAlignment = HorizontalAlignment.Center };
        column.AddChild(title);
        _storageHeaderBlock = new VBoxContainer();
        _storageHeaderBlock.AddThemeConstantOverride("separation", 4);
        column.AddChild(_storageHeaderBlock);
        BuildStorageFilters(_storageHeaderBlock);

        _storageScroll = CreateScrollHost(out _storageScrollContent);
        _storageScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        column.AddChild(_storageScroll);

        _storageGrid = new ShopVirtualSlotGrid();
        _storageGrid.BindSlot = BindStorageSlot;
        _storageScrollContent.AddChild(_storageGrid);
        // The virtual grid follows this scroll to decide which cells to create and bind.
        _storageGrid.AttachScroll(_storageScroll);

        BuildStorageFooter(column);
        return column;
    }

    /// <summary>
    /// Builds the bag column to match the storage column. Its header block stays empty, and
    /// SyncColumnHeaderHeights grows it to the storage header height in landscape so both grids
    /// start at the same height.
    /// </summary>
    private VBoxContainer BuildBagColumn()
    {
        var column = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        column.AddThemeConstantOverride("separation", 4);

        var title = new Label { Text = GameLocale.Tr("INN_BAG_TITLE"), HorizontalAlignment = HorizontalAlignment.Center };
        column.AddChild(title);
        _bagHeaderBlock = new VBoxContainer();
        column.AddChild(_bagHeaderBlock);

        _bagScroll = CreateScrollHost(out _bagScrollContent);
        _bagScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        column.AddChild(_bagScroll);

        _bagGrid = new ShopSlotGrid();
        _bagScrollContent.AddChild(_bagGrid);
        _bagScrollEndPad = new Control();
        _bagScrollContent.AddChild(_bagScrollEndPad);

        BuildBagFooter(column);
        return column;
    }

    private void BuildStorageFilters(VBoxContainer column)
    {
        var row = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        row.AddThemeConstantOverride("separation", 6);
        row.CustomMinimumSize = new Vector2(0, 48);
        column.AddChild(row);

        // Toggling favorites only changes inn state; the grid updates when the inn raises Changed.
        _favoritesButton = TradeFilterUi.CreateFavoritesButton(() => _inn.ToggleFavoritesOnly());
        row.AddChild(_favoritesButton);

        _typeFilterLabel = CreateHeaderLabel(GameLocale.Tr("SHOP_FILTER_TYPE_LABEL"));
        row.AddChild(_typeFilterLabel);
        _typeFilter = new OptionButton();
        PopulateTypeFilterOptions();
        // ApplyTypeFilter ignores selections while the catalog is still loading, since the control
        // is also disabled then.
        _typeFilter.ItemSelected += _ => ApplyTypeFilter();
        row.AddChild(_typeFilter);

        _searchFilterLabel = CreateHeaderLabel(GameLocale.Tr("SHOP_SEARCH_LABEL"));
        row.AddChild(_searchFilterLabel);
        _searchEdit = new LineEdit
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Each keystroke goes straight to the inn, which re-filters on its side.
        _searchEdit.TextChanged += text => _inn.SetSearchText(text);
        row.AddChild(_searchEdit);
        _searchClearButton = new SmallStateButton
        {
            TooltipText = GameLocale.Tr("SHOP_SEARCH_CLEAR"),
        };
        _searchClearButton.Pressed += ClearSearch;
        row.AddChild(_searchClearButton);
        Callable.From(() => _searchClearButton.SetIcon(InventoryIconTextures.SearchClear)).CallDeferred();

        // Hidden until UpdateLoadProgress shows it during a catalog load.
        _loadProgress = new ProgressBar
        {
            Visible = false,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 8),
        };
        column.AddChild(_loadProgress);
        _loadStatusLabel = new Label
        {
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        column.AddChild(_loadStatusLabel);

    }

    /// <summary>
    /// Fills the type dropdown. Each item id is its list position and its metadata is the filter
    /// id. The filter ids skip 16, so they drift from positions: the scrolls entry is at position
    /// 16 and sends filter 17. ApplyTypeFilter therefore reads the metadata, not the index.
    /// </summary>
    private void PopulateTypeFilterOptions()
    {
        _typeFilter.Clear();
        (int Id, string Locale)[] options =
        {
            (0, "SHOP_FILTER_ALL_TYPES"),
            (1, "SHOP_FILTER_WEAPONS"),
            (2, "SHOP_FILTER_ARMOR"),
            (3, "SHOP_FILTER_HELM"),
            (4, "SHOP_FILTER_ARMOR_BODY"),
            (5, "SHOP_FILTER_SHIELD"),
            (6, "SHOP_FILTER_CLOTHES"),
            (7, "SHOP_FILTER_CLOAK"),
            (8, "SHOP_FILTER_GLOVES"),
            (9, "SHOP_FILTER_BELT"),
            (10, "SHOP_FILTER_PANTS"),
            (11, "SHOP_FILTER_BOOTS"),
            (12, "SHOP_FILTER_JEWELRY"),
            (13, "SHOP_FILTER_NECKLACE"),
            (14, "SHOP_FILTER_RING"),
            (15, "INN_FILTER_POTIONS"),
            (17, "INN_FILTER_SCROLLS"),
            (18, "INN_FILTER_JUNK"),
        };
        for (var i = 0; i < options.Length; i++)
        {
            _typeFilter.AddItem(GameLocale.Tr(options[i].Locale), i);
            _typeFilter.SetItemMetadata(i, options[i].Id);
        }

        // Position 0 maps to filter id 0, the all-types entry.
        _typeFilter.Select(0);
    }

    /// <summary>
    /// Footer with the used/max slot count on the left and storage weight on the right, at the same
    /// 48 px minimum height as the bag footer.
    /// </summary>
    private void BuildStorageFooter(VBoxContainer column)
    {
        _storageFooter = new VBoxContainer();
        _storageFooter.AddThemeConstantOverride("separation", 0);
        _storageFooter.CustomMinimumSize = new Vector2(0, 48);
        column.AddChild(_storageFooter);

        // Row 1: slot count (left), storage weight (right).
        var row1 = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        row1.AddThemeConstantOverride("separation", 6);
        _storageFooter.AddChild(row1);

        _slotCountLabel = CreateHeaderLabel("");
        _slotCountLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _slotCountLabel.HorizontalAlignment = HorizontalAlignment.Left;
        _slotCountLabel.VerticalAlignment = VerticalAlignment.Center;
        row1.AddChild(_slotCountLabel);

        _storageWeightLabel = CreateHeaderLabel("");
        _storageWeightLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _storageWeightLabel.HorizontalAlignment = HorizontalAlignment.Right;
        _storageWeightLabel.VerticalAlignment = VerticalAlignment.Center;
        row1.AddChild(_storageWeightLabel);

    }

    /// <summary>
    /// Bag footer with the weight label and the store-all button, plus a hidden three-column grid
    /// of six loadout rows. Each row gets callbacks to load with replace, load on top of the bag,
    /// and save.
    /// </summary>
    private void BuildBagFooter(VBoxContainer column)
    {
        _bagFooter = new VBoxContainer();
        _bagFooter.AddThemeConstantOverride("separation", 0);
        _bagFooter.CustomMinimumSize = new Vector2(0, 48);
        column.AddChild(_bagFooter);

        var footerRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        footerRow.AddThemeConstantOverride("separation", 6);
        _bagFooter.AddChild(footerRow);

        _bagWeightLabel = CreateHeaderLabel("");
        _bagWeightLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _bagWeightLabel.HorizontalAlignment = HorizontalAlignment.Left;
        _bagWeightLabel.VerticalAlignment = VerticalAlignment.Center;
        footerRow.AddChild(_bagWeightLabel);

        _storeAllButton = new StandardButton { Text = GameLocale.Tr("INN_STORE_ALL") };
        _storeAllButton.Pressed += OnStoreAllPressed;
        footerRow.AddChild(_storeAllButton);

        _loadoutGrid = new GridContainer
        {
            Columns = 3,
            Visible = false,
        };
        _bagFooter.AddChild(_loadoutGrid);
        for (var i = 0; i < LoadoutSlotCount; i++)
        {
            // Loadout slots are numbered from 1. Copying into a local gives each lambda its own
            // slot number.
            var slotIndex = i + 1;
            var row = new InnLoadoutSlotRow(
                GameLocale.Tr(LoadoutSlotLocaleKeys[i]),
                () => LoadLoadoutSlot(slotIndex, replaceExisting: true),
                () => LoadLoadoutSlot(slotIndex, replaceExisting: false),
                () => SaveLoadoutSlot(slotIndex))
            {
                Visible = false,
            };
            _loadoutRows[i] = row;
            _loadoutGrid.AddChild(row);
        }
    }

    /// <summary>
    /// Builds a vertical-only drag-pan scroll. The content box shrinks horizontally, so its width
    /// follows the grid inside instead of stretching to the scroll.
    /// </summary>
    private static DragPanScroll CreateScrollHost(out VBoxContainer content)
    {
        content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        var scroll = new DragPanScroll
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        scroll.AddChild(content);
        return scroll;
    }

    /// <summary>
    /// Shared 14 px label style for the filter captions and footer texts.
    /// </summary>
    private static Label CreateHeaderLabel(string text)
    {
        var label = new Label
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        label.AddThemeFontSizeOverride("font_size", 14);
        return label;
    }

    /// <summary>
    /// ConnectIfMissing keeps repeated calls from adding duplicate Resized connections.
    /// </summary>
    private void AttachGridViewportHandlers()
    {
        GodotSignalUtil.ConnectIfMissing(_storageScroll, Control.SignalName.Resized,
            Callable.From(OnGridViewportResized));
        GodotSignalUtil.ConnectIfMissing(_bagScroll, Control.SignalName.Resized,
            Callable.From(OnGridViewportResized));
    }

    /// <summary>
    /// Each scroll is checked for validity first because they may already be freed during teardown.
    /// </summary>
    private void DetachGridViewportHandlers()
    {
        if (GodotObject.IsInstanceValid(_storageScroll))
            GodotSignalUtil.DisconnectIfConnected(_storageScroll, Control.SignalName.Resized,
                Callable.From(OnGridViewportResized));
        if (GodotObject.IsInstanceValid(_bagScroll))
            GodotSignalUtil.DisconnectIfConnected(_bagScroll, Control.SignalName.Resized,
                Callable.From(OnGridViewportResized));
    }

    private void OnGridViewportResized()
    {
        UpdateGridColumns();
    }

    /// <summary>
    /// Recomputes the character key on every refresh and mirrors the inn's favorites-only flag on
    /// the toggle button.
    /// </summary>
    private void RefreshHeader()
    {
        _characterKey = ResolveCharacterKey();
        if (GodotObject.IsInstanceValid(_favoritesButton))
            _favoritesButton.ButtonPressed = _inn.FavoritesOnly;
        SyncColumnHeaderHeights();
    }

    /// <summary>
    /// Refills the buffer only when the catalog is ready and the inn is open. Cell count: 0 while
    /// closed or loading; 30 when ready but nothing matches; otherwise the larger of 30 and the
    /// entry count (45 entries give 45 cells). RefreshBindings then rebinds the cells that are
    /// visible.
    /// </summary>
    private void RefreshStorageGrid()
    {
        _visibleStorageBuffer.Clear();
        if (_catalogReady && _inn.IsOpen)
            _visibleStorageBuffer.AddRange(_inn.GetVisibleStorage(_world.Items, _characterKey));

        var slotCount = _visibleStorageBuffer.Count > 0
            ? Math.Max(MinVisibleSlots, _visibleStorageBuffer.Count)
            : _catalogReady && _inn.IsOpen
                ? MinVisibleSlots
                : 0;
        _storageGrid.SetItemCount(slotCount);
        _storageGrid.RefreshBindings();
    }

    /// <summary>
    /// The virtual grid reuses views, so every bind resets the slot's index, zone and gesture
    /// scroll. Indices past the buffer are padding and are bound empty. Filled cells show a new
    /// ItemStack built from the entry's fields.
    /// </summary>
    private void BindStorageSlot(int index, ShopTradeSlotView slot)
    {
        slot.Configure(this, index, ItemSlotGestureZone.InnStorage);
        slot.ConfigureGestures(this, _storageScroll);
        if (index >= _visibleStorageBuffer.Count)
        {
            slot.Bind(null, false);
            return;
        }

        var entry = _visibleStorageBuffer[index];
        var stack = new ItemStack();
        stack.Set(entry.Id, entry.Modif, entry.Durability, entry.Count, entry.MagLevel);
        slot.Bind(stack, false);
    }

    /// <summary>
    /// Does nothing until the inn is open and the catalog is ready. After each storage reload the
    /// first call starts the timer-driven build and returns. Later calls ensure the slot count and
    /// bind every slot at once.
    /// </summary>
    private void RefreshBagGrid()
    {
        if (!_inn.IsOpen)
            return;

        if (!_catalogReady)
            return;

        var targetCount = Math.Max(MinVisibleSlots, _world.Inventory.SlotCount);
        if (!_bagGridReady)
        {
            StartDeferredBagGridBuild(targetCount);
            return;
        }

        _bagGrid.EnsureSlotCount(targetCount);
        for (var i = 0; i < targetCount; i++)
            BindBagSlot(i);

        _bagGrid.UpdateGridMetrics();
    }

    /// <summary>
    /// Callers keep bagIndex below _bagGrid.Slots.Count. Slots past the inventory's Bags list, such
    /// as padding up to 30, are bound empty.
    /// </summary>
    private void BindBagSlot(int bagIndex)
    {
        var slot = _bagGrid.Slots[bagIndex];
        slot.Configure(this, bagIndex, ItemSlotGestureZone.InnBag);
        slot.ConfigureGestures(this, _bagScroll);
        var stack = bagIndex < _world.Inventory.Bags.Count ? _world.Inventory.Bags[bagIndex] : null;
        slot.Bind(stack, false);
    }

    /// <summary>
    /// Clears all three labels while the inn is closed. Otherwise it formats used/max slots,
    /// storage weight and the inventory's display weight.
    /// </summary>
    private void RefreshFooters()
    {
        if (!_inn.IsOpen)
        {
            _slotCountLabel.Text = "";
            _storageWeightLabel.Text = "";
            _bagWeightLabel.Text = "";
            return;
        }

        _slotCountLabel.Text = GameLocale.TrFormat("INN_SLOT_COUNT", new object[] { _inn.UsedSlots, _inn.MaxSlots });
        _storageWeightLabel.Text = GameLocale.TrFormat("INN_STORAGE_WEIGHT", new object[] { _inn.CurrentWeight, _inn.MaxWeight });
        uint bagWeight;
        uint maxBagWeight;
        _world.Inventory.GetDisplayWeight(_world.Player, _world.Items, out bagWeight, out maxBagWeight);
        _bagWeightLabel.Text = GameLocale.TrFormat("INVENTORY_WEIGHT", new object[] { bagWeight, maxBagWeight });
    }

    /// <summary>
    /// Uses one column count for both grids so their cells line up. Portrait derives it from the
    /// layout host and both scrolls, landscape from the two scrolls. A result below 1, as before
    /// layout has a size, leaves the grids alone. When the count is unchanged, the storage grid
    /// still re-enforces its size and rebinds, and the bag grid updates its metrics.
    /// </summary>
    private void UpdateGridColumns()
    {
        if (!GodotObject.IsInstanceValid(_storageScroll) ||
            !GodotObject.IsInstanceValid(_bagScroll))
            return;

        var columns = PortraitUi.IsPortraitLayout(this)
            ? ShopLayout.ComputePortraitColumns(_layoutHost, this, _storageScroll, _bagScroll)
            : ShopLayout.ComputeSharedColumns(_storageScroll, _bagScroll);
        if (columns < 1)
            return;

        if (_storageGrid.ColumnCount != columns)
            _storageGrid.SetColumnCount(columns);
        else
            _storageGrid.EnforceLayoutSize();
        _storageGrid.RefreshBindings();

        if (_bagGrid.ColumnCount != columns)
            _bagGrid.SetColumnCount(columns);
        else
            _bagGrid.UpdateGridMetrics();

        // The end pad width follows the bag grid width for the same column count.
        _bagScrollEndPad.CustomMinimumSize = new Vector2(
            InventoryLayout.BagGridWidthPx(columns),
            InventoryLayout.BagScrollEndPad);
    }

    /// <summary>
    /// Portrait clears both header minimums. Landscape defers one frame so the sizes reflect the
    /// new layout, then sets both minimums to the taller header; a 80 px storage header and an
    /// empty bag header both become 80. Because Size already includes the previous minimum, the
    /// matched height only grows while in landscape.
    /// </summary>
    private void SyncColumnHeaderHeights()
    {
        if (!GodotObject.IsInstanceValid(_storageHeaderBlock) ||
            !GodotObject.IsInstanceValid(_bagHeaderBlock))
            return;

        if (PortraitUi.IsPortraitLayout(this))
        {
            _storageHeaderBlock.CustomMinimumSize = Vector2.Zero;
            _bagHeaderBlock.CustomMinimumSize = Vector2.Zero;
            return;
        }

        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(this))
                return;
            if (!GodotObject.IsInstanceValid(_storageHeaderBlock) ||
                !GodotObject.IsInstanceValid(_bagHeaderBlock))
                return;

            var storageH = _storageHeaderBlock.Size.Y;
            var bagH = _bagHeaderBlock.Size.Y;
            var target = Mathf.Max(storageH, bagH);
            if (target > 0)
            {
                _storageHeaderBlock.CustomMinimumSize = new Vector2(0, target);
                _bagHeaderBlock.CustomMinimumSize = new Vector2(0, target);
            }
        }).CallDeferred();
    }

    /// <summary>
    /// Deferred like the header sync. It sets both footers to the same fixed 48 px minimum.
    /// </summary>
    private void SyncColumnFooterHeights()
    {
        if (!GodotObject.IsInstanceValid(_storageFooter) ||
            !GodotObject.IsInstanceValid(_bagFooter))
            return;

        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(this))
                return;
            if (!GodotObject.IsInstanceValid(_storageFooter) ||
                !GodotObject.IsInstanceValid(_bagFooter))
                return;

            float target = 48f;
            _storageFooter.CustomMinimumSize = new Vector2(0, target);
            _bagFooter.CustomMinimumSize = new Vector2(0, target);
        }).CallDeferred();
    }

    private string ResolveCharacterKey() =>
        ClientDataPaths.BuildCharacterKey(_world.AccountLogin, _world.Player.ID);

    /// <summary>
    /// Setting LineEdit.Text from code does not emit TextChanged, so the empty search is also
    /// pushed to the inn directly.
    /// </summary>
    private void ClearSearch()
    {
        if (!GodotObject.IsInstanceValid(_searchEdit))
            return;
        _searchEdit.Text = string.Empty;
        _inn.SetSearchText(string.Empty);
    }

    /// <summary>
    /// Sends the selected item's metadata filter id, not its position, to the inn.
    /// </summary>
    private void ApplyTypeFilter()
    {
        if (!_catalogReady || _typeFilter.Selected < 0)
            return;
        _inn.SetTypeFilter((int)_typeFilter.GetItemMetadata(_typeFilter.Selected));
    }

    /// <summary>
    /// With more than 75 visible entries, shows a one-button dialog that frees itself on confirm or
    /// cancel. Otherwise it requests each visible entry at its full count without count dialogs.
    /// </summary>
    private void OnGetAllPressed()
    {
        if (_visibleStorageBuffer.Count > MaxGetAllVisibleSlots)
        {
            var dialog = new AcceptDialog
            {
                Title = GameLocale.Tr("INN_TITLE"),
                DialogText = GameLocale.Tr("INN_GET_ALL_LIMIT"),
            };
            GetTree().Root.AddChild(dialog);
            dialog.PopupCentered();
            dialog.Confirmed += () => dialog.QueueFree();
            dialog.Canceled += () => dialog.QueueFree();
            return;
        }

        _getAllBusy = true;
        foreach (var entry in _visibleStorageBuffer)
            PromptGetItem(entry, immediateOnly: true);
        _getAllBusy = false;
    }

    /// <summary>
    /// Sends a whole-stack put for every non-empty bag stack, disabling the button while it runs.
    /// The loop stops at whichever is smaller, the slot count or the Bags list length.
    /// </summary>
    private void OnStoreAllPressed()
    {
        _storeAllButton.Disabled = true;
        for (var i = 0; i < _world.Inventory.SlotCount; i++)
        {
            if (i >= _world.Inventory.Bags.Count)
                break;
            var stack = _world.Inventory.Bags[i];
            if (!stack.IsEmpty)
                PromptPutItem(stack, immediateOnly: true);
        }

        _storeAllButton.Disabled = false;
    }

    /// <summary>
    /// Ignores id 0. A stack of more than one opens a count dialog capped at the entry's count
    /// unless immediateOnly is set; otherwise the full count is sent, or 1 when the count is 0. A
    /// double tap on a stack of 5 asks for a count, while get-all sends 5.
    /// </summary>
    internal void PromptGetItem(ShopItemEntry entry, bool immediateOnly = false)
    {
        if (entry.Id == 0)
            return;

        if (!immediateOnly && entry.Count > 1)
        {
            ShopItemCountDialog.Show(GetTree().Root, new ShopItemCountRequest
            {
                Title = GameLocale.Tr("INN_GET_TITLE"),
                Prompt = GameLocale.Tr("INN_COUNT_GET_PROMPT"),
                MaxCount = entry.Count,
                UnlimitedQuantity = false,
                ItemId = entry.Id,
                Modif = entry.Modif,
                Durability = entry.Durability,
            }, count => SendGet(entry, count));
            return;
        }

        SendGet(entry, entry.Count > 0 ? (uint)entry.Count : 1u);
    }

    /// <summary>
    /// Mirror of PromptGetItem for bag stacks. The count dialog's callback sends the chosen count
    /// from the same stack object.
    /// </summary>
    internal void PromptPutItem(ItemStack stack, bool immediateOnly = false)
    {
        if (stack.IsEmpty)
            return;

        if (!immediateOnly && stack.Count > 1)
        {
            ShopItemCountDialog.Show(GetTree().Root, new ShopItemCountRequest
            {
                Title = GameLocale.Tr("INN_PUT_TITLE"),
                Prompt = GameLocale.Tr("INN_COUNT_PUT_PROMPT"),
                MaxCount = stack.Count,
                UnlimitedQuantity = false,
                ItemId = stack.Id,
                Modif = stack.Modif,
                Durability = stack.Durability,
            }, count => SendPut(stack, count));
            return;
        }

        SendPut(stack, stack.Count > 0 ? (uint)stack.Count : 1u);
    }

    /// <summary>
    /// Drops a zero count or a request made while logged out. The client's salt context is synced
    /// to the player and location before each inn command.
    /// </summary>
    private void SendGet(ShopItemEntry entry, uint count)
    {
        if (count == 0)
            return;
        var client = GameSession.Instance.ConnectDialog;
        if (!client.IsLoggedIn)
            return;
        client.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        InnCommands.Get(client, entry.Id, entry.Modif, entry.Durability, count);
    }

    private void SendPut(ItemStack stack, uint count)
    {
        if (count == 0 || stack.IsEmpty)
            return;
        var client = GameSession.Instance.ConnectDialog;
        if (!client.IsLoggedIn)
            return;
        client.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        InnCommands.Put(client, stack.Id, stack.Modif, stack.Durability, count);
    }

    /// <summary>
    /// Saves exactly SlotCount entries, filling positions past the Bags list with empty stacks, so
    /// the saved layout matches the bag's slot count.
    /// </summary>
    private void SaveLoadoutSlot(int slotIndex)
    {
        if (string.IsNullOrEmpty(_characterKey))
            return;

        var list = new List<ItemStack>(_world.Inventory.SlotCount);
        for (var i = 0; i < _world.Inventory.SlotCount; i++)
            list.Add(i < _world.Inventory.Bags.Count ? _world.Inventory.Bags[i] : new ItemStack());
        InnSlotPrefsStore.SaveSlot(_characterKey, slotIndex, list);
    }

    /// <summary>
    /// Loads a saved layout sized to the current slot count and requests each non-empty entry from
    /// storage, ignoring durability. Without replace, it subtracts what the bag already holds of
    /// the same id and modif across every matching stack, stopping at zero. Saved 10 with bag
    /// stacks of 3 and 4 fetches 3; saved 5 with 8 in the bag fetches nothing.
    /// </summary>
    private void LoadLoadoutSlot(int slotIndex, bool replaceExisting)
    {
        if (string.IsNullOrEmpty(_characterKey))
            return;

        var saved = InnSlotPrefsStore.LoadSlot(_characterKey, slotIndex, _world.Inventory.SlotCount);
        var client = GameSession.Instance.ConnectDialog;
        if (!client.IsLoggedIn)
            return;
        client.SyncSaltContext(_world.Player.ID, _world.Loc.ID);

        for (var bagIndex = 0; bagIndex < saved.Count; bagIndex++)
        {
            var entry = saved[bagIndex];
            if (entry.IsEmpty)
                continue;

            var fetchCount = entry.Count;
            if (!replaceExisting)
            {
                foreach (var bagStack in _world.Inventory.Bags)
                {
                    if (bagStack.Id != entry.Id || bagStack.Modif != entry.Modif)
                        continue;
                    fetchCount = fetchCount > bagStack.Count ? fetchCount - bagStack.Count : 0;
                }
            }

            if (fetchCount == 0)
                continue;

            InnCommands.GetIgnoreDurability(client, entry.Id, entry.Modif, fetchCount);
        }
    }

    /// <summary>
    /// Created lazily on the first drag and kept for the panel's lifetime.
    /// </summary>
    private void EnsureDragSession()
    {
        if (_dragSession is not null)
            return;

        _dragSession = new ItemSlotDragSession(this, canvasLayer: 250);
    }

    /// <summary>
    /// Cancels any pending single-tap menu first. Storage slots then go through the get prompt and
    /// bag slots through the put prompt, both of which may open a count dialog.
    /// </summary>
    public void OnSlotDoubleClick(ItemSlotGestureContext context)
    {
        ClearSingleTapTimer();
        switch (context.Zone)
        {
            case ItemSlotGestureZone.InnStorage:
                GetFromStorage(context.Index);
                break;
            case ItemSlotGestureZone.InnBag:
                PutFromBag(context.Index);
                break;
        }
    }

    /// <summary>
    /// Pairs taps itself. A tap on the same zone and index within 0.32 s of the previous one
    /// becomes a double click, and the index is reset so a third tap starts a new pair. Any other
    /// tap is recorded and schedules the delayed menu.
    /// </summary>
    public void OnSlotSingleTap(ItemSlotGestureContext context, Vector2 slotCenterGlobal)
    {
        if (context.Zone is not (ItemSlotGestureZone.InnStorage or ItemSlotGestureZone.InnBag))
            return;

        var nowSec = Time.GetTicksMsec() / 1000.0;
        if (_lastTapZone == context.Zone &&
            _lastTapIndex == context.Index &&
            nowSec - _lastTapSec <= 0.32f)
        {
            _lastTapIndex = -1;
            OnSlotDoubleClick(context);
            return;
        }

        _lastTapSec = nowSec;
        _lastTapIndex = context.Index;
        _lastTapZone = context.Zone;
        ScheduleSingleTapMenu(context, slotCenterGlobal);
    }

    /// <summary>
    /// Opens the menu at once and disarms tap pairing so the next tap is treated as a first tap.
    /// </summary>
    public void OnSlotContextMenu(ItemSlotGestureContext context, Vector2 slotCenterGlobal)
    {
        if (context.Zone is not (ItemSlotGestureZone.InnStorage or ItemSlotGestureZone.InnBag))
            return;

        ClearSingleTapTimer();
        _lastTapIndex = -1;
        OpenInnItemTapMenu(context, slotCenterGlobal);
    }

    /// <summary>
    /// Copies the source stack's fields into the drag payload, because a bag source stack is
    /// cleared locally so the slot looks empty while dragging. RestoreDragSource writes the copy
    /// back if the drop fails. Storage entries are never modified; a clone of the entry is kept
    /// instead. Drags are ignored while one is active, the source is empty, or a bag index is out
    /// of range.
    /// </summary>
    public void OnSlotLongPressDrag(ItemSlotGestureContext context, Vector2 globalStart)
    {
        ClearSingleTapTimer();
        if (_dragSession?.IsActive == true)
            return;

        if (!TryReadDragSource(context, out var stack))
            return;

        if (context.Zone == ItemSlotGestureZone.InnBag && IsBagSlotDragDisabled(context.Index))
            return;

        EnsureDragSession();
        _dragSource = context;
        _dragId = stack.Id;
        _dragModif = stack.Modif;
        _dragDurability = stack.Durability;
        // A zero count becomes 1 so drop handling always sees at least one item.
        _dragCount = stack.Count > 0 ? stack.Count : 1u;
        _dragMagLevel = stack.MagLevel;
        _dragCustomImageId = stack.CustomImageId;
        _dragIconTexture = ResolveDragIcon(context);
        _dragStorageEntry = context.Zone == ItemSlotGestureZone.InnStorage ? CloneStorageEntry(context.Index) : null;
        _dragSession!.Begin(_dragIconTexture, globalStart);
        MarkSlotDragging(context);

        if (context.Zone == ItemSlotGestureZone.InnBag)
        {
            stack.Clear();
            RefreshBagSlot(context.Index);
        }
    }

    /// <summary>
    /// Active only during a drag. In cross-window mode a false poll means the pointer was released,
    /// and the drag finishes at the reported position. Edge scrolling runs only while the pointer
    /// is over this panel.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_dragSession?.IsActive != true)
            return;

        if (CrossWindowDrag.Enabled)
        {
            if (!_dragSession.PollCrossWindow(out var releasePos))
            {
                FinishInnDrag(releasePos);
                return;
            }

            if (CrossWindowDrag.IsPointerOver(this, CrossWindowDrag.ScreenMouse))
                UpdateInnDragEdgeScroll(delta);
            return;
        }

        UpdateInnDragEdgeScroll(delta);
    }

    /// <summary>
    /// In cross-window mode a left-button release finishes the drag at the window's canvas mouse
    /// position, or at the session's last pointer if that is unavailable. Otherwise the session
    /// consumes motion, and FinishFromInput yields a position only on release; that release is then
    /// marked handled.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (_dragSession?.IsActive != true)
            return;

        if (CrossWindowDrag.Enabled)
        {
            if (@event is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left })
            {
                var finishPos = GetWindow() is { } win && CrossWindowDrag.TryMouseCanvas(win, out var localPos)
                    ? localPos
                    : _dragSession.PointerGlobal;
                FinishInnDrag(finishPos);
                GetViewport().SetInputAsHandled();
            }

            return;
        }

        if (_dragSession.HandleInput(@event))
            return;

        if (_dragSession.FinishFromInput(@event) is not { } releasePos)
            return;

        FinishInnDrag(releasePos);
        GetViewport().SetInputAsHandled();
    }

    private void GetFromStorage(int storageIndex)
    {
        if (storageIndex < 0 || storageIndex >= _visibleStorageBuffer.Count)
            return;
        PromptGetItem(_visibleStorageBuffer[storageIndex]);
    }

    private void PutFromBag(int bagIndex)
    {
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            return;
        var stack = _world.Inventory.Bags[bagIndex];
        if (stack.IsEmpty)
            return;
        PromptPutItem(stack);
    }

    /// <summary>
    /// Ends the session's visuals first. With no payload it only resets the source gesture. A drop
    /// outside any slot, or back on the source slot, restores the payload. The finally block resets
    /// the source slot's gesture on every path, including an exception from the drop.
    /// </summary>
    private void FinishInnDrag(Vector2 globalPosition)
    {
        if (_dragSession is null || !_dragSession.IsActive)
            return;

        var from = _dragSource;
        var hadPayload = _dragId != 0;
        _dragSession.End(_ => { });

        if (!hadPayload)
        {
            ResetSlotGesture(from);
            return;
        }

        try
        {
            if (!TryResolveDropTarget(globalPosition, out var to))
            {
                RestoreDragSource();
                return;
            }

            if (to.Zone == from.Zone && to.Index == from.Index)
            {
                RestoreDragSource();
                return;
            }

            ApplyInnDrop(from, to);
        }
        finally
        {
            ResetSlotGesture(from);
        }
    }

    /// <summary>
    /// Bag to bag swaps locally and on the server; storage to bag requests a get; bag to storage
    /// requests a put. Storage to storage is restored. The payload is cleared afterwards in every
    /// case.
    /// </summary>
    private void ApplyInnDrop(ItemSlotGestureContext from, ItemSlotGestureContext to)
    {
        switch (from.Zone)
        {
            case ItemSlotGestureZone.InnBag when to.Zone == ItemSlotGestureZone.InnBag:
                SwapBagSlots(from.Index, to.Index);
                break;
            case ItemSlotGestureZone.InnStorage when to.Zone == ItemSlotGestureZone.InnBag:
                GetFromStorageToBag(from.Index, to.Index);
                break;
            case ItemSlotGestureZone.InnBag when to.Zone == ItemSlotGestureZone.InnStorage:
                PutFromBagToStorage(from.Index);
                break;
            default:
                RestoreDragSource();
                break;
        }

        ClearDragPayload();
    }

    /// <summary>
    /// The entry comes from the live buffer or, if that index is gone, from the drag-start clone. A
    /// single item is requested directly; larger stacks go through the count prompt.
    /// </summary>
    private void GetFromStorageToBag(int storageIndex, int bagIndex)
    {
        var entry = ResolveStorageEntry(storageIndex);
        if (entry is null || entry.Id == 0)
        {
            RestoreDragSource();
            return;
        }

        var count = _dragCount > 0 ? _dragCount : 1u;
        if (count < 2)
            SendGet(entry, 1);
        else
            PromptGetItem(entry);
    }

    /// <summary>
    /// Works from a snapshot of the payload because the live source stack was cleared when the drag
    /// began.
    /// </summary>
    private void PutFromBagToStorage(int bagIndex)
    {
        var stack = CreateDragStackSnapshot();
        if (stack.IsEmpty)
        {
            RestoreDragSource();
            return;
        }

        var count = _dragCount > 0 ? _dragCount : 1u;
        if (count < 2)
            SendPut(stack, 1);
        else
            PromptPutItem(stack);
    }

    /// <summary>
    /// Falls back to the drag-start clone when a refresh during the drag shrank the buffer below
    /// the index.
    /// </summary>
    private ShopItemEntry? ResolveStorageEntry(int storageIndex)
    {
        if (storageIndex >= 0 && storageIndex < _visibleStorageBuffer.Count)
            return _visibleStorageBuffer[storageIndex];
        return _dragStorageEntry;
    }

    private ShopItemEntry? CloneStorageEntry(int storageIndex)
    {
        if (storageIndex < 0 || storageIndex >= _visibleStorageBuffer.Count)
            return null;
        var src = _visibleStorageBuffer[storageIndex];
        return new ShopItemEntry
        {
            Id = src.Id,
            Modif = src.Modif,
            Durability = src.Durability,
            Count = src.Count,
            MagLevel = src.MagLevel,
        };
    }

    private ItemStack CreateDragStackSnapshot()
    {
        var stack = new ItemStack();
        stack.Set(_dragId, _dragModif, _dragDurability, _dragCount, _dragMagLevel, _dragCustomImageId);
        return stack;
    }

    /// <summary>
    /// Saves the destination's fields, writes the payload into the destination, then gives the
    /// source the old destination contents. If the destination was empty (id 0 and no custom
    /// image), the source is cleared. Both slots are redrawn before the replace command is sent.
    /// Bag index 0 to 3 sends cells 12 and 15 with the dragged count.
    /// </summary>
    private void SwapBagSlots(int fromIndex, int toIndex)
    {
        if (!TryGetBagCell(fromIndex, out var srcCell) || !TryGetBagCell(toIndex, out var dstCell) || srcCell == dstCell)
        {
            RestoreDragSource();
            return;
        }

        if (!TryGetBagStack(fromIndex, out var srcStack) || !TryGetBagStack(toIndex, out var dstStack))
        {
            RestoreDragSource();
            return;
        }

        var dstId = dstStack.Id;
        var dstModif = dstStack.Modif;
        var dstDurability = dstStack.Durability;
        var dstCount = dstStack.Count;
        var dstMagLevel = dstStack.MagLevel;
        var dstCustomImage = dstStack.CustomImageId;

        dstStack.Set(_dragId, _dragModif, _dragDurability, _dragCount, _dragMagLevel, _dragCustomImageId);
        if (dstId == 0 && dstCustomImage == 0)
            srcStack.Clear();
        else
            srcStack.Set(dstId, dstModif, dstDurability, dstCount, dstMagLevel, dstCustomImage);

        RefreshBagSlot(fromIndex);
        RefreshBagSlot(toIndex);

        SendInventoryReplace(srcCell, dstCell, (int)_dragCount);
    }

    /// <summary>
    /// Storage returns a new stack built from the buffer entry. Bag returns the inventory's own
    /// stack object, which the long-press handler then clears in place.
    /// </summary>
    private bool TryReadDragSource(ItemSlotGestureContext context, out ItemStack stack)
    {
        stack = null!;
        switch (context.Zone)
        {
            case ItemSlotGestureZone.InnStorage:
                if (context.Index < 0 || context.Index >= _visibleStorageBuffer.Count)
                    return false;
                var entry = _visibleStorageBuffer[context.Index];
                stack = new ItemStack();
                stack.Set(entry.Id, entry.Modif, entry.Durability, entry.Count, entry.MagLevel);
                return !stack.IsEmpty;

            case ItemSlotGestureZone.InnBag:
                if (context.Index < 0 || context.Index >= _world.Inventory.Bags.Count)
                    return false;
                stack = _world.Inventory.Bags[context.Index];
                return !stack.IsEmpty;

            default:
                return false;
        }
    }

    /// <summary>
    /// Out-of-range and empty bag slots cannot start a drag.
    /// </summary>
    private bool IsBagSlotDragDisabled(int bagIndex) =>
        bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count || _world.Inventory.Bags[bagIndex].IsEmpty;

    /// <summary>
    /// The virtual storage grid only has views for visible rows, so this searches them and returns
    /// null when the slot has been scrolled out.
    /// </summary>
    private Texture2D? ResolveDragIcon(ItemSlotGestureContext context)
    {
        if (context.Zone == ItemSlotGestureZone.InnStorage)
        {
            foreach (var view in _storageGrid.EnumerateVisibleSlots())
            {
                if (view.SlotIndex == context.Index)
                    return view.GetDragIcon();
            }

            return null;
        }

        if (context.Zone == ItemSlotGestureZone.InnBag && context.Index >= 0 && context.Index < _bagGrid.Slots.Count)
            return _bagGrid.Slots[context.Index].GetDragIcon();

        return null;
    }

    /// <summary>
    /// Does nothing if the payload is already cleared. Only bag sources need their data written
    /// back, since storage entries were never touched. A coalesced refresh then rebinds both grids.
    /// </summary>
    private void RestoreDragSource()
    {
        if (_dragId == 0)
            return;

        if (_dragSource.Zone == ItemSlotGestureZone.InnBag && TryGetBagStack(_dragSource.Index, out var stack))
        {
            stack.Set(_dragId, _dragModif, _dragDurability, _dragCount, _dragMagLevel, _dragCustomImageId);
            RefreshBagSlot(_dragSource.Index);
        }

        ClearDragPayload();
        QueueRefreshCoalesced();
    }

    private void ClearDragPayload()
    {
        _dragId = 0;
        _dragModif = 0;
        _dragDurability = 0;
        _dragCount = 0;
        _dragMagLevel = 0;
        _dragCustomImageId = 0;
        _dragStorageEntry = null;
        _dragIconTexture = null;
    }

    /// <summary>
    /// Tries exact cell hits first, bag then storage, and then falls back to computing a cell from
    /// the position inside each scroll.
    /// </summary>
    private bool TryResolveDropTarget(Vector2 globalPosition, out ItemSlotGestureContext target)
    {
        if (TryHitBagSlot(globalPosition, out var bagIndex))
        {
            target = ItemSlotGestureContext.InnBag(bagIndex);
            return true;
        }

        if (TryHitStorageSlot(globalPosition, out var storageIndex))
        {
            target = ItemSlotGestureContext.InnStorage(storageIndex);
            return true;
        }

        if (TryResolveBagIndexInScroll(globalPosition, out bagIndex))
        {
            target = ItemSlotGestureContext.InnBag(bagIndex);
            return true;
        }

        if (TryResolveStorageIndexInScroll(globalPosition, out storageIndex))
        {
            target = ItemSlotGestureContext.InnStorage(storageIndex);
            return true;
        }

        target = default;
        return false;
    }

    /// <summary>
    /// Skips padding cells at or beyond the inventory slot count, so dropping on them misses.
    /// </summary>
    private bool TryHitBagSlot(Vector2 globalPosition, out int bagIndex)
    {
        bagIndex = -1;
        for (var i = 0; i < _bagGrid.Slots.Count; i++)
        {
            if (i >= _world.Inventory.SlotCount)
                continue;
            if (_bagGrid.Slots[i].GetGlobalRect().HasPoint(globalPosition))
            {
                bagIndex = i;
                return true;
            }
        }

        return false;
    }

    private bool TryHitStorageSlot(Vector2 globalPosition, out int storageIndex)
    {
        return _storageGrid.TryHitCatalogIndex(globalPosition, out storageIndex);
    }

    /// <summary>
    /// Maps the point into grid-local coordinates with a 77 px stride and a 75 px cell, so the 2 px
    /// gaps miss. With 4 columns, local (160, 80) gives column 2 and row 1 at offset (6, 3), which
    /// is index 6. Local x 153 is column 1 at offset 76, which misses. The index must also be below
    /// the slot count.
    /// </summary>
    private bool TryResolveBagIndexInScroll(Vector2 globalPosition, out int bagIndex)
    {
        bagIndex = -1;
        if (!GodotObject.IsInstanceValid(_bagScroll) || !_bagScroll.GetGlobalRect().HasPoint(globalPosition))
            return false;

        if (!GodotObject.IsInstanceValid(_bagGrid))
            return false;

        const int slotStride = 77;
        const float slotExtent = 75f;
        var local = _bagGrid.GetGlobalTransformWithCanvas().AffineInverse() * globalPosition;
        if (local.X < 0 || local.Y < 0 || slotStride <= 0 || _bagGrid.ColumnCount < 1)
            return false;

        var col = (int)(local.X / slotStride);
        var row = (int)(local.Y / slotStride);
        if (col < 0 || col >= _bagGrid.ColumnCount || row < 0)
            return false;

        var withinSlotX = local.X - col * slotStride;
        var withinSlotY = local.Y - row * slotStride;
        if (withinSlotX > slotExtent || withinSlotY > slotExtent)
            return false;

        bagIndex = row * _bagGrid.ColumnCount + col;
        return bagIndex >= 0 && bagIndex < _world.Inventory.SlotCount;
    }

    private bool TryResolveStorageIndexInScroll(Vector2 globalPosition, out int storageIndex)
    {
        storageIndex = -1;
        if (!GodotObject.IsInstanceValid(_storageScroll) || !_storageScroll.GetGlobalRect().HasPoint(globalPosition))
            return false;

        return _storageGrid.TryHitCatalogIndex(globalPosition, out storageIndex);
    }

    /// <summary>
    /// Uses the session's pointer; the storage scroll is checked before the bag scroll.
    /// </summary>
    private void UpdateInnDragEdgeScroll(double delta)
    {
        if (_dragSession is null || !_dragSession.IsActive || delta <= 0)
            return;

        var mouse = _dragSession.PointerGlobal;
        if (GodotObject.IsInstanceValid(_storageScroll) && _storageScroll.GetGlobalRect().HasPoint(mouse))
        {
            UpdateEdgeScrollFor(_storageScroll, mouse, delta);
            return;
        }

        if (GodotObject.IsInstanceValid(_bagScroll) && _bagScroll.GetGlobalRect().HasPoint(mouse))
            UpdateEdgeScrollFor(_bagScroll, mouse, delta);
    }

    /// <summary>
    /// Within 56 px of the top or bottom edge, scroll speed grows linearly up to 360 px/s at the
    /// edge: positive near the top, negative near the bottom. A pointer 14 px below the top gives
    /// ratio 0.75, so a 1/60 s frame applies 4.5.
    /// </summary>
    private static void UpdateEdgeScrollFor(DragPanScroll scroll, Vector2 pointerGlobal, double delta)
    {
        if (!GodotObject.IsInstanceValid(scroll))
            return;

        const float margin = 56f;
        const float speed = 360f;
        var rect = scroll.GetGlobalRect();
        var localY = pointerGlobal.Y;
        var top = rect.Position.Y;
        var bottom = rect.End.Y;
        if (localY < top + margin)
        {
            var ratio = 1f - Mathf.Clamp((localY - top) / margin, 0f, 1f);
            scroll.ApplyScrollDelta(speed * ratio * (float)delta);
        }
        else if (localY > bottom - margin)
        {
            var ratio = 1f - Mathf.Clamp((bottom - localY) / margin, 0f, 1f);
            scroll.ApplyScrollDelta(-speed * ratio * (float)delta);
        }
    }

    private bool TryGetBagStack(int bagIndex, out ItemStack stack)
    {
        stack = null!;
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            return false;

        stack = _world.Inventory.Bags[bagIndex];
        return true;
    }

    /// <summary>
    /// Bounded by the inventory slot count, while TryGetBagStack is bounded by the Bags list
    /// length; a swap needs both to pass. The cell is the bag index offset by 12.
    /// </summary>
    private bool TryGetBagCell(int bagIndex, out int cell)
    {
        cell = -1;
        if (bagIndex < 0 || bagIndex >= _world.Inventory.SlotCount)
            return false;
        cell = 12 + bagIndex;
        return true;
    }

    /// <summary>
    /// Drops the request when logged out and raises a count below 1 to 1 before syncing the salt
    /// context.
    /// </summary>
    private void SendInventoryReplace(int srcCell, int dstCell, int count)
    {
        var client = GameSession.Instance.ConnectDialog;
        if (!client.IsLoggedIn)
            return;

        if (count < 1)
            count = 1;

        client.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        client.InventoryReplace(srcCell, dstCell, count);
    }

    private void RefreshBagSlot(int bagIndex)
    {
        if (bagIndex < 0 || bagIndex >= _bagGrid.Slots.Count)
            return;
        BindBagSlot(bagIndex);
    }

    /// <summary>
    /// A storage view that has scrolled out of the virtual grid is not found, and then nothing is
    /// reset.
    /// </summary>
    private void ResetSlotGesture(ItemSlotGestureContext context)
    {
        switch (context.Zone)
        {
            case ItemSlotGestureZone.InnStorage:
                foreach (var view in _storageGrid.EnumerateVisibleSlots())
                {
                    if (view.SlotIndex == context.Index)
                        view.ResetGesture();
                }

                break;
            case ItemSlotGestureZone.InnBag:
                if (context.Index >= 0 && context.Index < _bagGrid.Slots.Count)
                    _bagGrid.Slots[context.Index].ResetGesture();
                break;
        }
    }

    private void MarkSlotDragging(ItemSlotGestureContext context)
    {
        switch (context.Zone)
        {
            case ItemSlotGestureZone.InnStorage:
                foreach (var view in _storageGrid.EnumerateVisibleSlots())
                {
                    if (view.SlotIndex == context.Index)
                        view.MarkSlotDragging();
                }

                break;
            case ItemSlotGestureZone.InnBag:
                if (context.Index >= 0 && context.Index < _bagGrid.Slots.Count)
                    _bagGrid.Slots[context.Index].MarkSlotDragging();
                break;
        }
    }

    /// <summary>
    /// Replaces any pending timer with a new one-shot timer and records the zone, index and center
    /// to use when it fires. The generation stamp lets OnSingleTapMenuTimeout ignore a firing that
    /// no longer matches.
    /// </summary>
    private void ScheduleSingleTapMenu(ItemSlotGestureContext context, Vector2 slotCenterGlobal)
    {
        ClearSingleTapTimer();
        _singleTapGen++;
        _singleTapScheduledGen = _singleTapGen;
        _singleTapPendingZone = context.Zone;
        _singleTapPendingIndex = context.Index;
        _singleTapPendingCenter = slotCenterGlobal;
        _singleTapTimer = new Timer
        {
            OneShot = true,
            WaitTime = SingleTapMenuDelaySec,
        };
        _singleTapTimer.Timeout += OnSingleTapMenuTimeout;
        AddChild(_singleTapTimer);
        _singleTapTimer.Start();
    }

    private void OnSingleTapMenuTimeout()
    {
        if (!GodotObject.IsInstanceValid(this) || _singleTapScheduledGen != _singleTapGen)
            return;

        var context = new ItemSlotGestureContext
        {
            Zone = _singleTapPendingZone,
            Index = _singleTapPendingIndex,
        };
        OpenInnItemTapMenu(context, _singleTapPendingCenter);
    }

    /// <summary>
    /// Unhooks the handler before queueing the free, so a timer awaiting deletion cannot still open
    /// a menu.
    /// </summary>
    private void ClearSingleTapTimer()
    {
        if (_singleTapTimer is null || !GodotObject.IsInstanceValid(_singleTapTimer))
            return;

        _singleTapTimer.Timeout -= OnSingleTapMenuTimeout;
        _singleTapTimer.QueueFree();
        _singleTapTimer = null;
    }

    /// <summary>
    /// Closes pending and open tap menus. An active drag is cancelled and its bag source restored;
    /// otherwise any leftover payload is cleared.
    /// </summary>
    private void CancelInnDrag()
    {
        ClearSingleTapTimer();
        CloseInnItemTapMenu();
        if (_dragSession?.IsActive == true)
        {
            var ctx = _dragSource;
            _dragSession.Cancel();
            RestoreDragSource();
            ResetSlotGesture(ctx);
        }
        else
            ClearDragPayload();
    }

    /// <summary>
    /// Slot gestures stay inert while the storage catalog is loading.
    /// </summary>
    bool ITradeSlotHost.IsCatalogReadyForGestures => _catalogReady;

    /// <summary>
    /// Creates the repeating info and image timers and the refresh coalescer on the first storage
    /// load. Until then _refreshCoalescer is null and QueueRefreshCoalesced does nothing.
    /// </summary>
    private void EnsureLoadTimers()
    {
        if (_infoLoadTimer is not null)
            return;

        _infoLoadTimer = new Timer
        {
            WaitTime = InfoLoadIntervalSec,
            OneShot = false,
            Autostart = false,
        };
        _infoLoadTimer.Timeout += OnInfoLoadTimer;
        AddChild(_infoLoadTimer);

        _imageLoadTimer = new Timer
        {
            WaitTime = ImageLoadIntervalSec,
            OneShot = false,
            Autostart = false,
        };
        _imageLoadTimer.Timeout += OnImageLoadTimer;
        AddChild(_imageLoadTimer);

        _refreshCoalescer = new UiResizeCoalescer(this, RefreshVisibleUi);
    }

    private void OnInnStorageChanged()
    {
        EnsureLoadTimers();
        StopImageLoading();
        BeginStorageInfoLoad();
    }

    /// <summary>
    /// Resets every load flag and index, stops any bag build, and locks interaction. If every
    /// entry's info is already cached it finishes at once. Otherwise it sends the first batch of 10
    /// immediately and lets the timer send the rest.
    /// </summary>
    private void BeginStorageInfoLoad()
    {
        _catalogReady = false;
        _bagGridReady = false;
        _infoScanComplete = false;
        _infoAwaitDeadlineSec = 0;
        StopBagGridBuild();
        _infoLoadIndex = 0;
        _imageLoadIndex = 0;
        _inn.ResetMissingInfoCount(_world.Items);
        SetInnInteractionEnabled(false);
        UpdateLoadProgress();

        if (_inn.CountMissingItemInfo(_world.Items) == 0)
        {
            FinishStorageInfoLoad();
            return;
        }

        EnqueueInfoRequests(InfoLoadBatchSize);
        _infoLoadTimer!.Start();
        // Refreshes header, footers and columns only; the grids stay empty until the catalog is
        // ready.
        RefreshLightUi();
    }

    /// <summary>
    /// Before ready, each tick sends the next batch, updates progress, and finishes when nothing is
    /// missing or 2.5 s after the scan reaches the end. With 35 missing entries, the first batch
    /// plus three ticks reach the end, and the deadline is set about 2.65 s after the load began.
    /// After ready, each tick re-requests missing info until none remains, then stops.
    /// </summary>
    private void OnInfoLoadTimer()
    {
        if (_catalogReady)
        {
            if (_inn.CountMissingItemInfo(_world.Items) == 0)
            {
                _infoLoadTimer?.Stop();
                return;
            }

            RetryPendingInfoRequests();
            return;
        }

        EnqueueInfoRequests(InfoLoadBatchSize);
        MarkInfoScanProgress();
        UpdateLoadProgress();

        if (_inn.CountMissingItemInfo(_world.Items) == 0)
        {
            FinishStorageInfoLoad();
            return;
        }

        if (_infoScanComplete)
        {
            RetryPendingInfoRequests();
            if (Time.GetTicksMsec() / 1000.0 >= _infoAwaitDeadlineSec)
                FinishStorageInfoLoad();
        }
    }

    /// <summary>
    /// Sets the await deadline only once per load; BeginStorageInfoLoad and ShutdownCatalogLoading
    /// reset it to 0.
    /// </summary>
    private void MarkInfoScanProgress()
    {
        if (_infoLoadIndex < _inn.StorageEntries.Count)
            return;

        _infoScanComplete = true;
        if (_infoAwaitDeadlineSec > 0)
            return;

        _infoAwaitDeadlineSec = Time.GetTicksMsec() / 1000.0 + InfoAwaitTimeoutSec;
    }

    /// <summary>
    /// Re-requests every entry whose info is still absent or empty on each tick, without batching.
    /// </summary>
    private void RetryPendingInfoRequests()
    {
        foreach (var entry in _inn.StorageEntries)
        {
            if (!_world.Items.TryGet(entry.Id, entry.Modif, out var info) || info.IsEmpty)
                _world.Items.RequestInfo(entry.Id, entry.Modif);
        }
    }

    /// <summary>
    /// Advances past entries that already have info without counting them, so a batch holds up to
    /// 10 actual requests.
    /// </summary>
    private int EnqueueInfoRequests(int batchSize)
    {
        var entries = _inn.StorageEntries;
        var sent = 0;
        while (_infoLoadIndex < entries.Count && sent < batchSize)
        {
            var entry = entries[_infoLoadIndex++];
            if (!_world.Items.TryGet(entry.Id, entry.Modif, out var info) || info.IsEmpty)
            {
                _world.Items.RequestInfo(entry.Id, entry.Modif);
                sent++;
            }
        }

        return sent;
    }

    /// <summary>
    /// Once ready, new info only needs a redraw. During loading, the last missing item finishes the
    /// load.
    /// </summary>
    private void OnStorageInfoArrived()
    {
        UpdateLoadProgress();
        if (_catalogReady)
        {
            QueueRefreshCoalesced();
            return;
        }

        if (_inn.CountMissingItemInfo(_world.Items) == 0)
            FinishStorageInfoLoad();
    }

    /// <summary>
    /// May run with info still missing after the timeout; the info timer then keeps running in
    /// retry mode. Unlocks interaction, requests images for the bag inventory, queues a refresh and
    /// starts per-entry image loading.
    /// </summary>
    private void FinishStorageInfoLoad()
    {
        _catalogReady = true;
        SetInnInteractionEnabled(true);
        UpdateLoadProgress();
        _world.Items.RequestImagesForInventory(_world.Inventory);
        QueueRefreshCoalesced();
        StartImageLoading();

        if (_inn.CountMissingItemInfo(_world.Items) == 0)
            _infoLoadTimer?.Stop();
        else
            _infoLoadTimer?.Start();
    }

    private void StartImageLoading()
    {
        _imageLoadIndex = 0;
        _imageLoadTimer?.Start();
    }

    private void StopImageLoading()
    {
        _imageLoadTimer?.Stop();
    }

    /// <summary>
    /// Requests at most one storage image per tick, in storage order. An entry whose info is not
    /// yet available holds the index in place, and later entries wait until its info arrives. The
    /// timer stops after the last entry.
    /// </summary>
    private void OnImageLoadTimer()
    {
        var entries = _inn.StorageEntries;
        while (_imageLoadIndex < entries.Count)
        {
            var entry = entries[_imageLoadIndex];
            if (_world.Items.GetOrRequest(entry.Id, entry.Modif).IsEmpty)
                return;

            _imageLoadIndex++;
            var stack = new ItemStack();
            stack.Set(entry.Id, entry.Modif, entry.Durability, entry.Count, entry.MagLevel);
            _world.Items.RequestImageForStack(stack);
            return;
        }

        _imageLoadTimer?.Stop();
    }

    /// <summary>
    /// Hidden when storage is empty or the catalog is ready. Otherwise it shows loaded versus
    /// total; 40 entries with 12 missing show 28 of 40.
    /// </summary>
    private void UpdateLoadProgress()
    {
        if (!GodotObject.IsInstanceValid(_loadProgress))
            return;

        var total = _inn.StorageEntries.Count;
        if (total <= 0 || _catalogReady)
        {
            _loadProgress.Visible = false;
            if (GodotObject.IsInstanceValid(_loadStatusLabel))
                _loadStatusLabel.Visible = false;
            return;
        }

        var missing = _inn.CountMissingItemInfo(_world.Items);
        var ready = total - missing;
        _loadProgress.Visible = true;
        _loadProgress.MaxValue = total;
        _loadProgress.Value = ready;
        if (GodotObject.IsInstanceValid(_loadStatusLabel))
        {
            _loadStatusLabel.Visible = true;
            _loadStatusLabel.Text = GameLocale.TrFormat("SHOP_LOADING_ITEMS", new object[] { ready, total });
        }

        SyncColumnHeaderHeights();
    }

    /// <summary>
    /// Locks or unlocks the filters, search, favorites and store-all controls, and switches the
    /// storage scroll's mouse filter between Pass and Stop.
    /// </summary>
    private void SetInnInteractionEnabled(bool enabled)
    {
        if (GodotObject.IsInstanceValid(_typeFilter))
            _typeFilter.Disabled = !enabled;
        if (GodotObject.IsInstanceValid(_searchEdit))
            _searchEdit.Editable = enabled;
        if (GodotObject.IsInstanceValid(_searchClearButton))
            _searchClearButton.Enabled = enabled;
        if (GodotObject.IsInstanceValid(_favoritesButton))
            _favoritesButton.Disabled = !enabled;
        if (GodotObject.IsInstanceValid(_storeAllButton))
            _storeAllButton.Disabled = !enabled;
        if (GodotObject.IsInstanceValid(_storageScroll))
            _storageScroll.MouseFilter = enabled ? MouseFilterEnum.Pass : MouseFilterEnum.Stop;
    }

    private void QueueRefreshCoalesced()
    {
        if (!GodotObject.IsInstanceValid(this))
            return;
        _refreshCoalescer?.Request();
    }

    private void RefreshLightUi()
    {
        if (!GodotObject.IsInstanceValid(this))
            return;
        RefreshHeader();
        RefreshFooters();
        UpdateGridColumns();
    }

    /// <summary>
    /// Full redraw: header, both grids, footers, columns and footer heights.
    /// </summary>
    private void RefreshVisibleUi()
    {
        if (!GodotObject.IsInstanceValid(this))
            return;
        RefreshHeader();
        RefreshStorageGrid();
        RefreshBagGrid();
        RefreshFooters();
        UpdateGridColumns();
        SyncColumnFooterHeights();
    }

    /// <summary>
    /// Repeating timer with a 0.016 s interval, created once and restarted for each bag build.
    /// </summary>
    private void EnsureBagBuildTimer()
    {
        if (_bagBuildTimer is not null)
            return;

        _bagBuildTimer = new Timer
        {
            WaitTime = 0.016,
            OneShot = false,
            Autostart = false,
        };
        _bagBuildTimer.Timeout += OnBagBuildTimer;
        AddChild(_bagBuildTimer);
    }

    private void StartDeferredBagGridBuild(int targetCount)
    {
        EnsureBagBuildTimer();
        _bagBuildTarget = targetCount;
        _bagBindIndex = 0;
        _bagGridReady = false;
        _bagBuildTimer!.Start();
    }

    /// <summary>
    /// Runs in two phases: first it creates slots in steps of 15 until the target is reached, then
    /// it binds 15 slots per tick. A target of 45 takes three creation ticks and three binding
    /// ticks, then marks the grid ready and stops the timer.
    /// </summary>
    private void OnBagBuildTimer()
    {
        if (_bagGrid.Slots.Count < _bagBuildTarget)
        {
            _bagGrid.EnsureSlotCountStep(_bagBuildTarget, BagGridSlotsPerTick);
            _bagGrid.UpdateGridMetrics();
            return;
        }

        var end = Math.Min(_bagBindIndex + BagGridSlotsPerTick, _bagBuildTarget);
        for (var i = _bagBindIndex; i < end; i++)
            BindBagSlot(i);
        _bagBindIndex = end;

        if (_bagBindIndex < _bagBuildTarget)
            return;

        _bagGridReady = true;
        _bagGrid.UpdateGridMetrics();
        StopBagGridBuild();
    }

    private void StopBagGridBuild()
    {
        _bagBuildTimer?.Stop();
        _bagBuildTarget = 0;
        _bagBindIndex = 0;
    }

    /// <summary>
    /// Cancels any pending coalesced refresh, stops all timers, and clears the ready flags so the
    /// next open starts a fresh load.
    /// </summary>
    private void ShutdownCatalogLoading()
    {
        _refreshCoalescer?.Invalidate();
        _infoLoadTimer?.Stop();
        _imageLoadTimer?.Stop();
        StopBagGridBuild();
        _catalogReady = false;
        _bagGridReady = false;
        _infoScanComplete = false;
        _infoAwaitDeadlineSec = 0;
    }
    private ShopItemActionMenuHost? _itemMenuHost;

    /// <summary>
    /// Radial menu host, created on first use and shared by the storage and bag tap menus.
    /// </summary>
    private ShopItemActionMenuHost ItemMenu => _itemMenuHost ??= new ShopItemActionMenuHost(this);

    /// <summary>
    /// Moves the menu anchor 37.5 px up from the slot center.
    /// </summary>
    private static Vector2 AdjustInnMenuAnchor(Vector2 slotCenterGlobal) =>
        slotCenterGlobal - new Vector2(0, 37.5f);

    private void OpenInnItemTapMenu(ItemSlotGestureContext context, Vector2 slotCenterGlobal)
    {
        var center = AdjustInnMenuAnchor(slotCenterGlobal);
        switch (context.Zone)
        {
            case ItemSlotGestureZone.InnStorage:
                OpenStorageTapMenu(context.Index, center);
                break;
            case ItemSlotGestureZone.InnBag:
                OpenBagTapMenu(context.Index, center);
                break;
        }
    }

    /// <summary>
    /// Captures the entry when the menu opens, so Take and Favorite act on it even if the buffer
    /// refreshes before a choice is made.
    /// </summary>
    private void OpenStorageTapMenu(int storageIndex, Vector2 center)
    {
        if (storageIndex < 0 || storageIndex >= _visibleStorageBuffer.Count)
            return;
        var entry = _visibleStorageBuffer[storageIndex];
        var header = BuildItemHeader(entry.Id, entry.Modif, entry.Durability);
        var items = new List<RadialMenuItem>
        {
            new("take", GameLocale.Tr("INN_GET_TITLE"), () =>
            {
                ItemMenu.Close();
                PromptGetItem(entry);
            }),
        };
        items.Add(TradeItemMenuBuilder.CreateFavoriteItem(ResolveCharacterKey(), entry.Id, () => ToggleItemFavorite(entry.Id)));
        ItemMenu.Open(center, items, header);
    }

    /// <summary>
    /// Captures the inventory's stack object, so Store uses that slot's contents at the moment of
    /// choosing.
    /// </summary>
    private void OpenBagTapMenu(int bagIndex, Vector2 center)
    {
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            return;
        var stack = _world.Inventory.Bags[bagIndex];
        if (stack.IsEmpty)
            return;
        var header = BuildItemHeader(stack.Id, stack.Modif, stack.Durability);
        var items = new List<RadialMenuItem>
        {
            new("store", GameLocale.Tr("INN_PUT_TITLE"), () =>
            {
                ItemMenu.Close();
                PromptPutItem(stack);
            }),
        };
        items.Add(TradeItemMenuBuilder.CreateFavoriteItem(ResolveCharacterKey(), stack.Id, () => ToggleItemFavorite(stack.Id)));
        ItemMenu.Open(center, items, header);
    }

    private RadialMenuHeader BuildItemHeader(uint id, int modif, uint durability)
    {
        return new RadialMenuHeader
        {
            Card = HintAnchors.BuildItem(id, modif, durability, HintShopSurface.None),
        };
    }

    private void CloseInnItemTapMenu()
    {
        _itemMenuHost?.Close();
    }

    /// <summary>
    /// Favorites are stored per character key and item id, without modif. This flips the stored
    /// flag, closes the menu and notifies the inn.
    /// </summary>
    private void ToggleItemFavorite(uint itemId)
    {
        var key = ResolveCharacterKey();
        if (string.IsNullOrWhiteSpace(key) || itemId == 0)
            return;

        ItemMenu.Close();

        var toggledOn = !InventoryCharacterPrefsStore.IsFavorite(key, itemId);
        InventoryCharacterPrefsStore.SetFavorite(key, itemId, toggledOn);
        _inn.NotifyFavoritePrefsChanged();
    }
}
