/*
 * Builds and maintains a shop trading screen: a goods column with filters, a virtual slot grid and
 * a footer, and a bag column with its own grid, weight, currency and a sell-all button. On _Ready
 * it takes world and shop state from the game session, builds the node tree once, subscribes to
 * inventory, item info, shop, currency and image events, and defers a first shop-state pass. The
 * two columns are moved between a horizontal row for landscape and a vertical column for portrait,
 * chosen by PortraitUi, and the unused container is detached and hidden. Opening or closing the
 * shop switches deferred item images on or off and starts or stops catalog loading, keyed on the
 * shop's catalog revision.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;
using GodotArray = Godot.Collections.Array;
using GodotDict = Godot.Collections.Dictionary;

namespace BeldeVex.UI;

public partial class ShopPanel : Control, IUiResizeAware, ITradeSlotHost, IItemSlotGestureActions
{
    private const int MinVisibleSlots = 30;
    private WorldState? _world;
    private ShopState? _shop;
    private HBoxContainer? _mainRow;
    private MarginContainer? _layoutHost;
    private VBoxContainer? _portraitColumn;
    private TextureRect? _verticalSeparator;
    private TextureRect? _horizontalSeparator;
    private VBoxContainer? _shopColumn;
    private VBoxContainer? _bagColumn;
    private bool _portraitLayoutApplied;
    private Label? _currencyLabel;
    private Label? _currencyValueLabel;
    private TextureRect? _currencyIcon;
    private HBoxContainer? _shopCurrencyRow;
    private Label? _typeFilterLabel;
    private Label? _levelFilterLabel;
    private Label? _searchFilterLabel;
    private OptionButton? _typeFilter;
    private OptionButton? _levelFilter;
    private LineEdit? _searchEdit;
    private SmallStateButton? _searchClearButton;
    private StandardButton? _sellAllButton;
    private SmallStateButton? _favoritesButton;
    private ProgressBar? _loadProgress;
    private ShopVirtualSlotGrid? _shopGrid;
    private ShopSlotGrid? _bagGrid;
    private DragPanScroll? _shopScroll;
    private DragPanScroll? _bagScroll;
    private VBoxContainer? _shopScrollContent;
    private Control? _bagScrollEndPad;
    private VBoxContainer? _bagScrollContent;
    private VBoxContainer? _shopHeaderBlock;
    private VBoxContainer? _bagHeaderBlock;
    private VBoxContainer? _shopFooter;
    private VBoxContainer? _bagFooter;
    private Label? _weightLabel;
    private Label? _bagCurrencyLabel;
    private Label? _loadStatusLabel;
    private ShopOwnerPanel? _ownerPanel;
    private CanvasLayer? _tradeFxLayer;

    /// <summary>
    /// Snapshot of the item being dragged out of a slot, held for the whole drag; CancelShopDrag is
    /// called when the shop closes and when the panel leaves the tree.
    /// </summary>
    private ItemSlotDragSession? _dragSession;
    private ItemSlotGestureContext _dragSource;
    private uint _dragId;
    private int _dragModif;
    private uint _dragDurability;
    private uint _dragCount;
    private int _dragMagLevel;
    private uint _dragCustomImageId;
    private Texture2D? _dragIconTexture;
    private ShopItemEntry? _dragCatalogEntry;

    /// <summary>
    /// Pending single-tap state: the zone and screen center of the last tap, plus two generation
    /// counters used with a timer of SingleTapMenuDelaySec (0.3 s).
    /// </summary>
    private ItemSlotGestureZone _lastTapZone = ItemSlotGestureZone.Equipment;
    private const float SingleTapMenuDelaySec = 0.3f;
    private Timer? _singleTapTimer;
    private ulong _singleTapGen;
    private ulong _singleTapScheduledGen;
    private ItemSlotGestureZone _singleTapPendingZone = ItemSlotGestureZone.Equipment;
    private Vector2 _singleTapPendingCenter;

    /// <summary>
    /// Pacing for incremental loading: item info in batches of 10 every 0.05 s, images every 0.1 s,
    /// and bag grid slots 15 per tick.
    /// </summary>
    private const int InfoLoadBatchSize = 10;
    private const double InfoLoadIntervalSec = 0.05;
    private const double ImageLoadIntervalSec = 0.1;
    private const int BagGridSlotsPerTick = 15;
    private Timer? _infoLoadTimer;
    private Timer? _imageLoadTimer;
    private Timer? _bagBuildTimer;
    private UiResizeCoalescer? _refreshCoalescer;

    /// <summary>
    /// Progress of the incremental loads; the indexes mark how far each timer-driven pass has got
    /// through the catalog or bag.
    /// </summary>
    private bool _catalogReady;
    private bool _bagGridReady;
    private int _infoLoadIndex;
    private int _imageLoadIndex;
    private int _bagBuildTarget;
    private int _bagBindIndex;
    private bool _infoScanComplete;
    private ShopItemActionMenuHost? _itemMenuHost;
    /// <summary>
    /// Catalog revision the loaded data belongs to; -1 means nothing is loaded, and OnShopChanged
    /// compares it with the shop's CatalogRevision.
    /// </summary>
    private int _loadedCatalogRevision = -1;

    public override void _Ready()
    {
        // _world and _shop are set only here and are used with null-forgiving operators in the
        // handlers, so the session's World must exist before the panel enters the tree.
        _world = GameSession.Instance.World;
        _shop = _world.Shop;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Controls are built before any event is subscribed, so a handler that fires early already
        // finds its labels and grids.
        BuildUi();
        _world.Inventory.Changed += OnInventoryChanged;
        _world.ItemInfoChanged += OnItemInfoChanged;
        _shop.Changed += OnShopChanged;
        _world.CurrencyCatalog.Changed += OnCurrencyCatalogChanged;
        _world.CurrencyCatalog.CurrencyChanged += OnShopCurrencyChanged;
        // The image service may not exist; the subscription is skipped then, and _ExitTree repeats
        // the same check when unsubscribing.
        if (ImageService.TryGetInstance(out var images))
        {
            images.TextureAvailable += OnImageTextureAvailable;
        }
        // The first pass is deferred until idle time, so a shop that is already open when the
        // panel appears starts loading once the tree has settled.
        Callable.From(() => OnShopChanged()).CallDeferred();
    }

    private void OnShopChanged()
    {
        // Closing turns image deferral off, drops any drag and owner settings, stops loading and
        // resets the revision, so the next open reloads the catalog.
        if (!_shop!.IsOpen)
        {
            _world!.Items.DeferItemImages = false;
            CancelShopDrag();
            CloseOwnerSettings();
            ShutdownCatalogLoading();
            _loadedCatalogRevision = -1;
            RefreshVisibleUi();
            return;
        }
        // While the shop is open, item images are deferred on the world's item store.
        _world!.Items.DeferItemImages = true;
        // Example: revision 3 loaded and the shop reports 4, so the catalog is reloaded; if it
        // still reports 3, only a coalesced refresh is queued.
        if (_shop!.CatalogRevision != _loadedCatalogRevision)
        {
            _loadedCatalogRevision = _shop.CatalogRevision;
            OnShopCatalogChanged();
        }
        else
        {
            QueueRefreshCoalesced();
        }
    }

    public override void _ExitTree()
    {
        CloseOwnerSettings();
        // Unsubscribes exactly the handlers _Ready added; the null checks cover a panel that
        // leaves the tree without _Ready having set the fields.
        if (_world is not null)
        {
            _world.Inventory.Changed -= OnInventoryChanged;
            _world.ItemInfoChanged -= OnItemInfoChanged;
        }
        if (_shop is not null)
        {
            _shop.Changed -= OnShopChanged;
        }
        if (_world is not null)
        {
            _world.CurrencyCatalog.Changed -= OnCurrencyCatalogChanged;
            _world.CurrencyCatalog.CurrencyChanged -= OnShopCurrencyChanged;
        }
        if (ImageService.TryGetInstance(out var images))
        {
            images.TextureAvailable -= OnImageTextureAvailable;
        }
        // Loading timers, any drag and the scroll resize handlers are torn down after the events
        // are detached.
        ShutdownCatalogLoading();
        CancelShopDrag();
        DetachGridViewportHandlers();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            OnUiResize();
        }
        // Layout may have changed while the panel was hidden, so orientation is checked again on
        // becoming visible and the grids are refreshed once sizes settle.
        if (what == NotificationVisibilityChanged && IsVisibleInTree())
        {
            ApplyOrientationLayout();
            Callable.From(RefreshGridsAfterOrientation).CallDeferred();
        }
    }

    /// <summary>
    /// Called on every resize: the tree is fixed first, then grid columns and the header and footer
    /// heights of both columns are matched.
    /// </summary>
    public void OnUiResize()
    {
        ApplyOrientationLayout();
        UpdateGridColumns();
        SyncColumnHeaderHeights();
        SyncColumnFooterHeights();
        // In portrait a grid refresh is deferred even when the layout did not switch, so the
        // stacked columns are measured at their final size.
        if (PortraitUi.IsPortraitLayout(this))
        {
            Callable.From(RefreshGridsAfterOrientation).CallDeferred();
        }
    }

    private void BuildUi()
    {
        _layoutHost = new MarginContainer { SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill, SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill };
        _layoutHost.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_layoutHost);

        _mainRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill, SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill };
        _mainRow.AddThemeConstantOverride("separation", 0);
        _layoutHost.AddChild(_mainRow);

        // The portrait column starts hidden and without a parent; ApplyPortraitShopTree attaches
        // it to _layoutHost when portrait layout is chosen.
        _portraitColumn = new VBoxContainer
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill,
            SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        _portraitColumn.AddThemeConstantOverride("separation", 8);

        _shopColumn = BuildShopColumn();
        _shopColumn.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _shopColumn.SizeFlagsStretchRatio = 1f;
        _mainRow.AddChild(_shopColumn);

        // The vertical separator sits between the columns in the row; the horizontal one, 13 px
        // tall, lives in the portrait column instead.
        _verticalSeparator = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/quests/container_vertical_seperator.png"),
            CustomMinimumSize = new Vector2(18, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _mainRow.AddChild(_verticalSeparator);
        _horizontalSeparator = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/quests/open_quest_seperator.png"),
            CustomMinimumSize = new Vector2(0, 13),
            SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _portraitColumn.AddChild(_horizontalSeparator);
        _bagColumn = BuildBagColumn();
        _bagColumn.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _bagColumn.SizeFlagsStretchRatio = 1f;
        _mainRow.AddChild(_bagColumn);
        // Scroll resize handlers are hooked before the first layout, so the column count follows
        // the first real scroll size.
        AttachGridViewportHandlers();
        ApplyOrientationLayout();
    }

    private void ApplyOrientationLayout()
    {
        // Returns early until the node is in the tree and both columns exist.
        if (!IsInsideTree() || _shopColumn is null || _bagColumn is null)
        {
            return;
        }
        bool portrait = PortraitUi.IsPortraitLayout(this);
        // treeMismatch catches a tree whose parents no longer match the flag, so the layout is
        // rebuilt even when the orientation is unchanged.
        bool treeMismatch = portrait ? !IsPortraitShopTree() : !IsLandscapeShopTree();
        if (portrait == _portraitLayoutApplied && !treeMismatch)
        {
            return;
        }
        _portraitLayoutApplied = portrait;
        if (portrait)
        {
            ApplyPortraitShopTree();
        }
        else
        {
            ApplyLandscapeShopTree();
        }
        // Columns are recounted at once and again, deferred, after the reparented containers get
        // their new sizes.
        UpdateGridColumns();
        Callable.From(RefreshGridsAfterOrientation).CallDeferred();
    }

    private void RefreshGridsAfterOrientation()
    {
        // The deferred call can arrive after the panel was freed or removed, so it checks validity
        // first.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            return;
        }
        UpdateGridColumns();
        RefreshShopGrid();
    }

    private bool IsPortraitShopTree()
    {
        // True only when both columns sit in the portrait column, that column is attached to
        // _layoutHost and it is visible.
        return _shopColumn!.GetParent() == _portraitColumn
            && _bagColumn!.GetParent() == _portraitColumn
            && _portraitColumn!.GetParent() == _layoutHost
            && _portraitColumn.Visible;
    }

    private bool IsLandscapeShopTree()
    {
        // True only when both columns sit in the main row, the row is attached to _layoutHost and
        // it is visible.
        return _shopColumn!.GetParent() == _mainRow
            && _bagColumn!.GetParent() == _mainRow
            && _mainRow!.GetParent() == _layoutHost
            && _mainRow.Visible;
    }

    private void ApplyPortraitShopTree()
    {
        PortraitUi.EnsureParent(_portraitColumn!, _layoutHost!);
        _portraitColumn!.Visible = true;
        _portraitColumn.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _portraitColumn.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        PortraitUi.EnsureParent(_shopColumn!, _portraitColumn);
        PortraitUi.EnsureParent(_horizontalSeparator!, _portraitColumn);
        PortraitUi.EnsureParent(_bagColumn!, _portraitColumn);
        // EnsureParent does not fix order, so the children are set explicitly: shop, separator,
        // bag.
        _portraitColumn.MoveChild(_shopColumn!, 0);
        _portraitColumn.MoveChild(_horizontalSeparator!, 1);
        _portraitColumn.MoveChild(_bagColumn!, 2);
        // The row is detached, not freed; it stays referenced with the vertical separator inside
        // it for a later switch back to landscape.
        if (_mainRow!.GetParent() == _layoutHost)
        {
            _layoutHost!.RemoveChild(_mainRow!);
        }
        _mainRow.Visible = false;
        _horizontalSeparator!.Visible = true;
        _verticalSeparator!.Visible = false;
        _shopColumn.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _shopColumn.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        _shopColumn.SizeFlagsStretchRatio = 1f;
        _bagColumn.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _bagColumn.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        _bagColumn.SizeFlagsStretchRatio = 1f;
        _shopScroll!.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        _bagScroll!.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        // Both scrolls lose any minimum size, so in either orientation they only expand into the
        // space left.
        _shopScroll.CustomMinimumSize = Vector2.Zero;
        _bagScroll.CustomMinimumSize = Vector2.Zero;
    }

    private void ApplyLandscapeShopTree()
    {
        PortraitUi.EnsureParent(_mainRow!, _layoutHost!);
        _mainRow!.Visible = true;
        PortraitUi.EnsureParent(_shopColumn!, _mainRow!);
        PortraitUi.EnsureParent(_verticalSeparator!, _mainRow!);
        PortraitUi.EnsureParent(_bagColumn!, _mainRow!);
        _mainRow.MoveChild(_shopColumn!, 0);
        _mainRow.MoveChild(_verticalSeparator!, 1);
        _mainRow.MoveChild(_bagColumn!, 2);
        // Mirrors the portrait switch: the portrait column is detached but kept, with the
        // horizontal separator still inside it.
        if (_portraitColumn!.GetParent() == _layoutHost)
        {
            _layoutHost!.RemoveChild(_portraitColumn!);
        }
        _portraitColumn.Visible = false;
        _horizontalSeparator!.Visible = false;
        _verticalSeparator!.Visible = true;
        _shopColumn.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _shopColumn.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        _shopColumn.SizeFlagsStretchRatio = 1f;
        _bagColumn.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _bagColumn.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        _bagColumn.SizeFlagsStretchRatio = 1f;
        _shopScroll!.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        _bagScroll!.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        _shopScroll.CustomMinimumSize = Vector2.Zero;
        _bagScroll.CustomMinimumSize = Vector2.Zero;
    }

    private void AttachGridViewportHandlers()
    {
        // ConnectIfMissing keeps this idempotent if it is called again for the same scroll.
        GodotSignalUtil.ConnectIfMissing(_shopScroll!, Control.SignalName.Resized, Callable.From(OnGridViewportResized));
        GodotSignalUtil.ConnectIfMissing(_bagScroll!, Control.SignalName.Resized, Callable.From(OnGridViewportResized));
    }

    private void DetachGridViewportHandlers()
    {
        // At exit the scrolls may already be freed, so each is checked before disconnecting.
        if (_shopScroll is not null && GodotObject.IsInstanceValid(_shopScroll))
        {
            GodotSignalUtil.DisconnectIfConnected(_shopScroll, Control.SignalName.Resized, Callable.From(OnGridViewportResized));
        }
        if (_bagScroll is not null && GodotObject.IsInstanceValid(_bagScroll))
        {
            GodotSignalUtil.DisconnectIfConnected(_bagScroll, Control.SignalName.Resized, Callable.From(OnGridViewportResized));
        }
    }

    /// <summary>
    /// Scroll size decides how many slot columns fit, so any viewport resize recounts them.
    /// </summary>
    private void OnGridViewportResized()
    {
        UpdateGridColumns();
    }

    private VBoxContainer BuildShopColumn()
    {
        VBoxContainer column = new()
        {
            SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill,
            SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill,
        };
        column.AddThemeConstantOverride("separation", 4);
        column.AddChild(new Label { Text = GameLocale.Tr("SHOP_GOODS_TITLE"), HorizontalAlignment = HorizontalAlignment.Center });
        _shopHeaderBlock = new VBoxContainer();
        _shopHeaderBlock.AddThemeConstantOverride("separation", 4);
        column.AddChild(_shopHeaderBlock);
        BuildShopFilters(_shopHeaderBlock);
        _shopScroll = CreateScrollHost(out _shopScrollContent);
        _shopScroll.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        column.AddChild(_shopScroll);
        _shopGrid = new ShopVirtualSlotGrid();
        // Card height comes from ShopLayout for this control; the bag grid uses the same value, so
        // both columns show cards of equal height.
        _shopGrid.UseShopCards(ShopLayout.OneLineCardHeight(this));
        // The virtual grid calls BindShopSlot to fill each slot it shows, rather than holding a
        // node per catalog item.
        _shopGrid.BindSlot = BindShopSlot;
        _shopScrollContent.AddChild(_shopGrid);
        // The grid reads the scroll position to decide which slots to bind.
        _shopGrid.AttachScroll(_shopScroll);
        BuildShopFooter(column);
        return column;
    }

    private VBoxContainer BuildBagColumn()
    {
        VBoxContainer column = new()
        {
            SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill,
            SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill,
        };
        column.AddThemeConstantOverride("separation", 4);
        column.AddChild(new Label { Text = GameLocale.Tr("SHOP_BAG_TITLE"), HorizontalAlignment = HorizontalAlignment.Center });
        _bagHeaderBlock = new VBoxContainer();
        _bagHeaderBlock.AddThemeConstantOverride("separation", 4);
        column.AddChild(_bagHeaderBlock);
        _bagScroll = CreateScrollHost(out _bagScrollContent);
        _bagScroll.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
        column.AddChild(_bagScroll);
        // The bag uses a plain ShopSlotGrid, whose slots are built in steps by the bag build
        // timer.
        _bagGrid = new ShopSlotGrid();
        _bagGrid.UseShopCards(ShopLayout.OneLineCardHeight(this));
        _bagScrollContent.AddChild(_bagGrid);
        // An empty control after the bag grid, at the end of the scroll content.
        _bagScrollEndPad = new Control();
        _bagScrollContent.AddChild(_bagScrollEndPad);
        BuildBagFooter(column);
        return column;
    }

    private void BuildShopFilters(VBoxContainer column)
    {
        HBoxContainer filters = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            CustomMinimumSize = new Vector2(0, 48),
        };
        filters.AddThemeConstantOverride("separation", 6);
        column.AddChild(filters);
        // Filter controls write straight into the shop state: favorites toggle, type and level
        // selections, and search text on each keystroke.
        _favoritesButton = TradeFilterUi.CreateFavoritesButton(() => _shop!.ToggleFavoritesOnly());
        filters.AddChild(_favoritesButton);
        _typeFilterLabel = CreateHeaderLabel(GameLocale.Tr("SHOP_FILTER_TYPE_LABEL"));
        filters.AddChild(_typeFilterLabel);
        _typeFilter = new OptionButton();
        _typeFilter.ItemSelected += _ => ApplyTypeFilter();
        filters.AddChild(_typeFilter);
        _levelFilterLabel = CreateHeaderLabel(GameLocale.Tr("SHOP_FILTER_LEVEL_LABEL"));
        filters.AddChild(_levelFilterLabel);
        _levelFilter = new OptionButton();
        _levelFilter.ItemSelected += _ => ApplyLevelFilter();
        filters.AddChild(_levelFilter);
        _searchFilterLabel = CreateHeaderLabel(GameLocale.Tr("SHOP_SEARCH_LABEL"));
        filters.AddChild(_searchFilterLabel);
        HBoxContainer searchRow = new() { SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill };
        searchRow.AddThemeConstantOverride("separation", 4);
        filters.AddChild(searchRow);
        _searchEdit = new LineEdit { PlaceholderText = GameLocale.Tr("SHOP_SEARCH_PLACEHOLDER"), SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill };
        _searchEdit.TextChanged += text => _shop!.SetSearchText(text);
        searchRow.AddChild(_searchEdit);
        _searchClearButton = new SmallStateButton { TooltipText = GameLocale.Tr("SHOP_SEARCH_CLEAR") };
        _searchClearButton.Pressed += ClearSearch;
        searchRow.AddChild(_searchClearButton);
        // The clear icon is set deferred, after the button has entered the tree.
        Callable.From(() => _searchClearButton.SetIcon(InventoryIconTextures.SearchClear)).CallDeferred();
        // Progress bar and status label start hidden and sit under the filters inside the header
        // block.
        _loadProgress = new ProgressBar { Visible = false, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8) };
        column.AddChild(_loadProgress);
        _loadStatusLabel = new Label { Visible = false, HorizontalAlignment = HorizontalAlignment.Center };
        column.AddChild(_loadStatusLabel);
    }

    private void BuildBagFooter(VBoxContainer column)
    {
        // The footer has a 48 px minimum height, matching the filter row; SyncColumnFooterHeights
        // lines it up with the shop footer.
        _bagFooter = new VBoxContainer { CustomMinimumSize = new Vector2(0, 48) };
        _bagFooter.AddThemeConstantOverride("separation", 0);
        column.AddChild(_bagFooter);
        HBoxContainer footerRow = new() { SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill, SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill };
        footerRow.AddThemeConstantOverride("separation", 6);
        _bagFooter.AddChild(footerRow);
        // Weight text takes the spare width on the left, currency shrinks to the end, and the
        // sell-all button sits at the far right; both labels start empty.
        _weightLabel = CreateHeaderLabel("");
        _weightLabel.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _weightLabel.HorizontalAlignment = HorizontalAlignment.Left;
        _weightLabel.VerticalAlignment = VerticalAlignment.Center;
        footerRow.AddChild(_weightLabel);
        _bagCurrencyLabel = CreateHeaderLabel("");
        _bagCurrencyLabel.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        _bagCurrencyLabel.HorizontalAlignment = HorizontalAlignment.Right;
        _bagCurrencyLabel.VerticalAlignment = VerticalAlignment.Center;
        footerRow.AddChild(_bagCurrencyLabel);
        _sellAllButton = new StandardButton { Text = GameLocale.Tr("SHOP_SELL_ALL") };
        _sellAllButton.Pressed += OnSellAllPressed;
        footerRow.AddChild(_sellAllButton);
    }

    /// <summary>
    /// Shared label style for filter captions and footer text: vertically centered, not stretched,
    /// font size 14.
    /// </summary>
    private static Label CreateHeaderLabel(string text)
    {
        Label label = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        label.AddThemeFontSizeOverride("font_size", 14);
        return label;
    }
}
