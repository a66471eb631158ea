/*
 * Shows one item stack as a Godot panel cell in one of two layouts. The square layout is a fixed
 * 75×75 cell with count, limit and buy/sell text drawn over the icon. The shop-card layout,
 * switched on by SetShopMode or BindShopCard, moves the icon and its overlays into a square clip
 * at the top and lays price rows with optional currency icons beneath it. Each Bind bumps a
 * generation counter, and RefreshVisuals either applies a cached texture or shows a spinner and
 * requests the image; late callbacks whose generation no longer matches are dropped. World item
 * events and favorites changes trigger refreshes for matching items. Those handlers are removed on
 * exit, and gesture input goes to a tracker installed by ConfigureGestures.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.UI
{
    /// <summary>
    /// Ячейка магазина и торговли: иконка на весь квадрат + текст поверх (мешок).
    /// ShopMode — ячейки каталога: иконка в верхней части, фон как в инвентаре, цены текстом.
    /// </summary>
    public partial class ShopTradeSlotView : PanelContainer, IItemSlotGestureSource
    {
        /// <summary>
        /// Counts at or above this value are treated as unlimited, and FormatStackCount shows no
        /// count text for them.
        /// </summary>
        public const uint UnlimitedStackCount = 999999;
        /// <summary>
        /// Base size for every overlay label; it also sets the height of the top-wide price labels
        /// (top + 10 + 2 px), and only the count label grows past it in portrait.
        /// </summary>
        private const int OverlayFontSize = 10;

        /// <summary>
        /// Square-mode text colours: yellow count, green buy price, white sell price, cyan limit;
        /// DisabledOverlay darkens a disabled stack's icon at 45% alpha.
        /// </summary>
        private static readonly Color CountLabelColor = new Color(1f, 1f, 0f);
        private static readonly Color BuyPriceColor = new Color(0f, 1f, 0f);
        private static readonly Color SellPriceColor = Colors.White;
        private static readonly Color LimitColor = new Color(0f, 1f, 1f);
        private static readonly Color DisabledOverlay = new Color(0f, 0f, 0f, 0.45f);

        /// <summary>С зазором 3 px от левого и верхнего края.</summary>
        private const float OverlayOffset = 3f;
        /// <summary>
        /// Vertical offsets inside the 75 px square for the buy and sell labels; each is 12 px
        /// tall, so sell ends at 72 px and stays within the square.
        /// </summary>
        private const float BuyPriceTop = 45f;
        private const float SellPriceTop = 60f;

        /// <summary>
        /// Shared by every instance and created lazily once, so changing one of these objects
        /// changes all cells.
        /// </summary>
        private static StyleBoxFlat _slotStyle;
        private static StyleBoxEmpty _shopStyle;
        private static SystemFont _priceFont;

        /// <summary>
        /// Set to true by SetShopMode and never reset; _cardHeight only affects size once shop mode
        /// is on.
        /// </summary>
        private bool _shopMode;
        private int _cardHeight = 75;
        /// <summary>
        /// Shop-card state: _iconClip and the price arrays are built only by ApplyShopChrome, and
        /// _lines holds the copy made in BindShopCard.
        /// </summary>
        private Texture2D _currency;
        private Control _content;
        private Control _iconClip;
        private Label[] _priceLabels;
        private TextureRect[] _currencyIcons;
        private ShopCardLine[] _lines = Array.Empty<ShopCardLine>();
        private ShopCardFrame _frame;

        /// <summary>
        /// All created in _Ready and null before it, which is why RefreshVisuals and other callers
        /// check IsNodeReady or the field first.
        /// </summary>
        private TextureRect _icon;
        private TextureRect _magOverlay;
        private ImageLoadingSpinner _loadingSpinner;
        private Label _countLabel;
        private Label _buyPriceLabel;
        private Label _sellPriceLabel;
        private Label _limitLabel;
        private ColorRect _disabledOverlay;
        private ItemFavoriteStar _favoriteStar;
        private bool _favoriteSubscribed;
        private LongPressProgressRing _holdRing;
        /// <summary>
        /// These texts are shown only in square mode; BindShopCard clears them.
        /// </summary>
        private string _buyPriceText = "";
        private string _sellPriceText = "";
        private string _limitText = "";
        private ItemStack _stack;
        /// <summary>
        /// Incremented by every Bind; async texture callbacks capture the value and ApplyTexture
        /// ignores them once a newer bind has happened.
        /// </summary>
        private uint _bindGeneration;
        private bool _disabled;
        private bool _worldImageSubscribed;
        private ItemSlotGestureTracker _gestureTracker;
        private DragPanScroll _scrollHost;

        /// <summary>
        /// Stays -1 until Configure runs, and CanBeginGesture refuses gestures while it is
        /// negative.
        /// </summary>
        public int SlotIndex { get; private set; } = -1;
        public ITradeSlotHost Host { get; private set; }
        public ItemSlotGestureZone GestureZone { get; private set; } = ItemSlotGestureZone.ShopCatalog;

        /// <summary>
        /// Sizes the cell as a square immediately, because _shopMode is still false; Pass lets
        /// events reach the parent until RefreshVisuals switches filled cells to Stop.
        /// </summary>
        public ShopTradeSlotView()
        {
            ApplyFixedSlotSize();
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            SizeFlagsVertical = SizeFlags.ShrinkBegin;
            MouseFilter = MouseFilterEnum.Pass;
            ClipContents = false;
        }

        /// <summary>
        /// Any resize, for example a container stretching the cell, is pulled back to the fixed
        /// size.
        /// </summary>
        public override void _Notification(int what)
        {
            if (what == NotificationResized)
                ApplyFixedSlotSize();
        }

        /// <summary>
        /// Clamps the height to at least the one-line card height: if that is 90 and 80 is passed,
        /// 90 is used. Before the node is ready only the fields are stored, and _Ready then applies
        /// the chrome because _shopMode is set.
        /// </summary>
        public void SetShopMode(int cardHeight)
        {
            _shopMode = true;
            _cardHeight = cardHeight < ShopLayout.OneLineCardHeight(this) ? ShopLayout.OneLineCardHeight(this) : cardHeight;
            if (!IsNodeReady())
                return;

            // Chrome goes first so that _iconClip exists before ApplyFixedSlotSize sizes it.
            ApplyShopChrome();
            ApplyFixedSlotSize();
            QueueRedraw();
        }

        /// <summary>Размер ячейки view = CustomMinimumSize (ради сетки).</summary>
        public void ApplyFixedSlotSize()
        {
            // Resetting Scale keeps the visible size equal to the layout size; square cells are
            // 75×75, and shop cards are CardWidth by _cardHeight.
            Scale = Vector2.One;
            var size = _shopMode
                ? new Vector2(ShopLayout.CardWidth(this), _cardHeight)
                : new Vector2(75f, 75f);

            // Setting both minimum and actual size makes a grid reserve exactly this area.
            CustomMinimumSize = size;
            Size = size;

            // _content is null before _Ready, and the validity check skips a node that has already
            // been freed.
            if (_content != null && GodotObject.IsInstanceValid(_content))
            {
                _content.Position = Vector2.Zero;
                _content.CustomMinimumSize = size;
                _content.Size = size;
            }

            // The clip is a square of CardWidth − 2 placed at (1,1), leaving a 1 px margin around
            // the icon; price rows start below it.
            if (_shopMode && _iconClip != null && GodotObject.IsInstanceValid(_iconClip))
                _iconClip.Size = new Vector2(
                    ShopLayout.CardWidth(this) - 2,
                    ShopLayout.CardWidth(this) - 2);

            ApplyOverlayFont();
            LayoutFavoriteStar();
        }

        /// <summary>
        /// Only the count label adapts. In portrait its size is round(10 × CardScale × 1.25) but
        /// never below 10; with CardScale 1.6 that gives 20. Each label has its own LabelSettings,
        /// so no other label changes.
        /// </summary>
        private void ApplyOverlayFont()
        {
            if (_countLabel == null || !GodotObject.IsInstanceValid(_countLabel) || _countLabel.LabelSettings == null)
                return;

            int size = OverlayFontSize;
            if (PortraitUi.IsPortrait)
                size = Mathf.Max(
                    OverlayFontSize,
                    Mathf.RoundToInt(OverlayFontSize * ShopLayout.CardScale(this) * 1.25f));
            _countLabel.LabelSettings.FontSize = size;
        }

        /// <summary>
        /// Always swaps the panel to the empty style. The hierarchy is built only on the first
        /// call, and the early return below keeps later calls from rebuilding it. This needs _Ready
        /// to have created _content and the overlays.
        /// </summary>
        private void ApplyShopChrome()
        {
            AddThemeStyleboxOverride("panel", _shopStyle);

            if (_iconClip != null)
                return;

            _iconClip = new Control
            {
                Position = new Vector2(1, 1),
                Size = new Vector2(
                    ShopLayout.CardWidth(this) - 2,
                    ShopLayout.CardWidth(this) - 2),
                ClipContents = true,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            _content.AddChild(_iconClip);

            // Later children draw on top, so this order keeps the hold ring above everything in
            // the clip. The limit, buy and sell labels stay in _content and are hidden.
            ReparentIntoClip(_icon);
            ReparentIntoClip(_magOverlay);
            ReparentIntoClip(_loadingSpinner);
            ReparentIntoClip(_disabledOverlay);
            if (_favoriteStar != null)
                ReparentIntoClip(_favoriteStar);
            ReparentIntoClip(_countLabel);
            ReparentIntoClip(_holdRing);

            // Re-anchoring makes these fill the clip rather than the old parent's rectangle.
            _icon.SetAnchorsPreset(LayoutPreset.FullRect);
            _magOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
            _disabledOverlay.SetAnchorsPreset(LayoutPreset.FullRect);

            _buyPriceLabel.Visible = false;
            _sellPriceLabel.Visible = false;
            _limitLabel.Visible = false;

            // LayoutShopPrices treats rows 0 and 1 as price rows and row 2 as the limit row; with
            // two currency icons, at most two lines per card can show one.
            int lineCount = 3;
            _priceLabels = new Label[lineCount];
            _currencyIcons = new TextureRect[2];
            for (int i = 0; i < lineCount; i++)
            {
                var line = new Label
                {
                    MouseFilter = MouseFilterEnum.Ignore,
                    Visible = false,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                _priceLabels[i] = line;
                _content.AddChild(line);
            }

            for (int i = 0; i < _currencyIcons.Length; i++)
            {
                var icon = new TextureRect
                {
                    MouseFilter = MouseFilterEnum.Ignore,
                    Visible = false,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                };
                _currencyIcons[i] = icon;
                _content.AddChild(icon);
            }

            // Added last to _content, so the frame draws over the clip and the price labels;
            // LayoutShopPrices queues its redraw.
            _frame = new ShopCardFrame { MouseFilter = MouseFilterEnum.Ignore };
            _frame.SetAnchorsPreset(LayoutPreset.FullRect);
            _content.AddChild(_frame);
        }

        /// <summary>
        /// Does nothing if the node is already in the clip; the node is removed from its old parent
        /// first because a Godot node can only have one parent when AddChild is called.
        /// </summary>
        private void ReparentIntoClip(Control node)
        {
            if (node.GetParent() == _iconClip)
                return;
            node.GetParent()?.RemoveChild(node);
            _iconClip.AddChild(node);
        }

        /// <summary>
        /// The ghost is always a shop card of the same height with the same stack, lines and
        /// currency, but never disabled. It is not in the tree yet, so its hierarchy is built by
        /// its own _Ready when it is added.
        /// </summary>
        public Control CreateDragGhost()
        {
            var ghost = new ShopTradeSlotView
            {
                MouseFilter = MouseFilterEnum.Ignore,
            };
            ghost.SetShopMode(_cardHeight);
            ghost.BindShopCard(_stack, false, _cardHeight, _lines, _currency);
            return ghost;
        }

        /// <summary>
        /// Copies the caller's list into a new array and clears the square-mode texts before
        /// binding; lines must not be null, because Count is read right away.
        /// </summary>
        public void BindShopCard(
            ItemStack stack,
            bool disabled,
            int cardHeight,
            System.Collections.Generic.IReadOnlyList<ShopCardLine> lines,
            Texture2D currency)
        {
            SetShopMode(cardHeight);
            _lines = new ShopCardLine[lines.Count];
            for (int i = 0; i < lines.Count; i++)
                _lines[i] = lines[i];
            _currency = currency;
            _buyPriceText = "";
            _sellPriceText = "";
            _limitText = "";
            Bind(stack, disabled, "", "", "");
        }

        /// <summary>
        /// Builds the whole hierarchy once; _content starts as a 75 px square and
        /// ApplyFixedSlotSize resizes it at the end.
        /// </summary>
        public override void _Ready()
        {
            _slotStyle ??= new StyleBoxFlat
            {
                BgColor = new Color(0.12f, 0.12f, 0.14f),
                BorderColor = new Color(0.35f, 0.35f, 0.38f),
                BorderWidthTop = 1,
                BorderWidthRight = 1,
                BorderWidthBottom = 1,
                BorderWidthLeft = 1,
            };
            _shopStyle ??= new StyleBoxEmpty();
            // Chooses the panel style from the mode known at this moment; ApplyShopChrome
            // overrides it later if shop mode is set after ready.
            AddThemeStyleboxOverride("panel", _shopMode ? _shopStyle : _slotStyle);

            int side = 75;
            var contentSize = new Vector2(side, side);
            _content = new Control
            {
                Position = Vector2.Zero,
                CustomMinimumSize = contentSize,
                Size = contentSize,
                MouseFilter = MouseFilterEnum.Ignore,
                ClipContents = false,
            };
            AddChild(_content);

            _icon = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            _icon.SetAnchorsPreset(LayoutPreset.FullRect);
            _icon.OffsetRight = 0;
            _icon.OffsetBottom = 0;
            _content.AddChild(_icon);

            _magOverlay = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
                Visible = false,
            };
            _magOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
            _content.AddChild(_magOverlay);

            _loadingSpinner = ImageLoadingSpinner.AttachTo(_content, 6);

            _disabledOverlay = new ColorRect
            {
                Color = DisabledOverlay,
                Visible = false,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            _disabledOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
            _content.AddChild(_disabledOverlay);

            // Children are added back to front: icon, magic overlay, spinner, disabled tint, star,
            // then the text labels, so text draws above the images.
            _favoriteStar = new ItemFavoriteStar();
            _content.AddChild(_favoriteStar);

            _countLabel = CreateOverlayLabel(CountLabelColor);
            ConfigureTopLeftOverlay(_countLabel, OverlayOffset);
            _content.AddChild(_countLabel);

            _limitLabel = CreateOverlayLabel(LimitColor);
            ConfigureTopLeftOverlay(_limitLabel, OverlayOffset + 12);
            _content.AddChild(_limitLabel);

            _buyPriceLabel = CreateOverlayLabel(BuyPriceColor);
            ConfigureTopWideOverlay(_buyPriceLabel, BuyPriceTop);
            _content.AddChild(_buyPriceLabel);

            _sellPriceLabel = CreateOverlayLabel(SellPriceColor);
            ConfigureTopWideOverlay(_sellPriceLabel, SellPriceTop);
            _content.AddChild(_sellPriceLabel);

            _holdRing = new LongPressProgressRing { Visible = false };
            _content.AddChild(_holdRing);
            // Keeps the hold ring as the last child so it draws over every other overlay.
            _content.MoveChild(_holdRing, _content.GetChildCount() - 1);

            // The world may not exist yet; RefreshVisuals calls EnsureWorldImageSubscription
            // again, so the subscription is retried on each refresh.
            EnsureWorldImageSubscription();
            EnsureFavoriteSubscription();
            if (_shopMode)
                ApplyShopChrome();

            ApplyFixedSlotSize();
            RefreshVisuals();
        }

        /// <summary>
        /// In shop mode the panel style is empty, so the card background is painted here over the
        /// whole cell; square cells use _slotStyle instead.
        /// </summary>
        public override void _Draw()
        {
            if (!_shopMode)
                return;
            DrawRect(
                new Rect2(Vector2.Zero, Size),
                ShopLayout.CellBack,
                filled: true);
        }

        /// <summary>
        /// Each label gets its own LabelSettings instance, which lets ApplyOverlayFont resize the
        /// count label alone.
        /// </summary>
        private static Label CreateOverlayLabel(Color color)
        {
            return new Label
            {
                MouseFilter = MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                LabelSettings = CreateOverlayLabelSettings(color),
            };
        }

        /// <summary>
        /// Places the label's top-left corner at (3, top); the count label uses top 3 and the limit
        /// label top 15.
        /// </summary>
        private static void ConfigureTopLeftOverlay(Label label, float top)
        {
            label.SetAnchorsPreset(LayoutPreset.TopLeft);
            label.OffsetLeft = OverlayOffset;
            label.OffsetTop = top;
        }

        /// <summary>
        /// Stretches the label across the cell width with its right edge 3 px in; with right
        /// alignment, the price hugs the right side.
        /// </summary>
        private static void ConfigureTopWideOverlay(Label label, float top)
        {
            label.SetAnchorsPreset(LayoutPreset.TopWide);
            label.OffsetTop = top;
            label.OffsetBottom = top + OverlayFontSize + 2;
            label.OffsetRight = -OverlayOffset;
        }

        /// <summary>
        /// Emboldens the theme fallback font and adds a 1 px black shadow so the text stays
        /// readable over any icon.
        /// </summary>
        private static LabelSettings CreateOverlayLabelSettings(Color color)
        {
            Font baseFont = ThemeDB.FallbackFont;
            var boldFont = new FontVariation
            {
                BaseFont = baseFont,
                VariationEmbolden = 1f,
            };

            return new LabelSettings
            {
                Font = boldFont,
                FontSize = OverlayFontSize,
                FontColor = color,
                ShadowColor = Colors.Black,
                ShadowOffset = new Vector2(1, 1),
                ShadowSize = 1,
            };
        }

        /// <summary>
        /// Zone later drives the gesture context, the hint surface, the favorite star and the image
        /// priority. Nothing is refreshed here, so the star follows on the next RefreshVisuals.
        /// </summary>
        public void Configure(ITradeSlotHost host, int slotIndex, ItemSlotGestureZone zone)
        {
            Host = host;
            SlotIndex = slotIndex;
            GestureZone = zone;
        }

        /// <summary>
        /// The scroll host is replaced on each call, but the tracker is created only once, so a
        /// different actions host passed later is ignored.
        /// </summary>
        public void ConfigureGestures(IItemSlotGestureActions host, DragPanScroll scroll)
        {
            _scrollHost = scroll;
            _gestureTracker ??= new ItemSlotGestureTracker(this, host);
        }

        #region IItemSlotGestureSource

        Control IItemSlotGestureSource.Control => this;

        /// <summary>
        /// Known zones use their factory methods; any other zone gets a plain context carrying just
        /// the zone and the index.
        /// </summary>
        ItemSlotGestureContext IItemSlotGestureSource.Context => GestureZone switch
        {
            ItemSlotGestureZone.ShopCatalog => ItemSlotGestureContext.ShopCatalog(SlotIndex),
            ItemSlotGestureZone.ShopBag => ItemSlotGestureContext.ShopBag(SlotIndex),
            ItemSlotGestureZone.InnStorage => ItemSlotGestureContext.InnStorage(SlotIndex),
            ItemSlotGestureZone.InnBag => ItemSlotGestureContext.InnBag(SlotIndex),
            _ => new ItemSlotGestureContext { Zone = GestureZone, Index = SlotIndex },
        };

        IScrollDeltaHost IItemSlotGestureSource.ScrollHost => _scrollHost;

        bool IItemSlotGestureSource.AllowScrollGesture => true;

        /// <summary>
        /// Needs a host, a valid index and a non-empty stack; catalog and inn storage also wait
        /// until the host reports its catalog ready.
        /// </summary>
        bool IItemSlotGestureSource.CanBeginGesture =>
            Host != null
            && SlotIndex >= 0
            && _stack != null
            && !_stack.IsEmpty
            && (GestureZone is not (ItemSlotGestureZone.ShopCatalog or ItemSlotGestureZone.InnStorage)
                || Host.IsCatalogReadyForGestures);

        /// <summary>
        /// In catalog and storage zones a disabled cell can still be dragged; in bag zones a
        /// disabled cell blocks the drag but not other gestures.
        /// </summary>
        bool IItemSlotGestureSource.CanBeginDrag =>
            ((IItemSlotGestureSource)this).CanBeginGesture
            && (GestureZone is ItemSlotGestureZone.ShopCatalog or ItemSlotGestureZone.InnStorage || !_disabled);

        LongPressProgressRing IItemSlotGestureSource.HoldRing => _holdRing;

        Texture2D IItemSlotGestureSource.GetDragIcon() => _icon?.Texture;

        /// <summary>
        /// Refreshes after a gesture so that any state the tracker changed is redrawn from the
        /// bound data.
        /// </summary>
        void IItemSlotGestureSource.OnGestureEnded() => RefreshVisuals();

        #endregion

        /// <summary>
        /// Public form of the interface member, returning null before _Ready creates the icon.
        /// </summary>
        public Texture2D GetDragIcon() => _icon?.Texture;

        internal void MarkSlotDragging()
        {
            _gestureTracker?.MarkDragging();
        }

        public void ResetGesture()
        {
            _gestureTracker?.Reset();
        }

        /// <summary>
        /// Stores the data and bumps the generation, which invalidates texture requests still in
        /// flight. Hint anchors follow the item's id, modif and durability; only the catalog and
        /// bag zones get a hint surface.
        /// </summary>
        public void Bind(
            ItemStack stack,
            bool disabled,
            string buyPriceText = "",
            string sellPriceText = "",
            string limitText = "")
        {
            _stack = stack;
            _disabled = disabled;
            _buyPriceText = buyPriceText;
            _sellPriceText = sellPriceText;
            _limitText = limitText;
            _bindGeneration++;

            if (stack == null || stack.IsEmpty)
                HintAnchors.Clear(this);
            else
            {
                var hintSurface = GestureZone switch
                {
                    ItemSlotGestureZone.ShopCatalog => HintShopSurface.Catalog,
                    ItemSlotGestureZone.ShopBag => HintShopSurface.Bag,
                    _ => HintShopSurface.None,
                };
                HintAnchors.BindItem(this, stack.Id, stack.Modif, stack.Durability, hintSurface);
            }

            // Before ready, the refresh is deferred to idle time; if the node is still not ready
            // then, RefreshVisuals returns early and _Ready refreshes instead.
            if (IsNodeReady())
                RefreshVisuals();
            else
                Callable.From(RefreshVisuals).CallDeferred();
        }

        public override void _GuiInput(InputEvent @event)
        {
            // While a drag is running, GUI events over this cell are withheld from the tracker;
            // _Input below still passes it every event.
            if (_gestureTracker?.IsDragging == true)
                return;
            _gestureTracker?.HandleGuiInput(@event);
        }

        public override void _Input(InputEvent @event)
        {
            _gestureTracker?.HandleInput(@event);
        }

        public override void _Process(double delta)
        {
            _gestureTracker?.Process(delta);
        }

        /// <summary>
        /// Handlers are removed only if the world still exists. The flag is cleared either way, so
        /// a later RefreshVisuals subscribes again.
        /// </summary>
        public override void _ExitTree()
        {
            if (_worldImageSubscribed)
            {
                var world = GameSession.Instance?.World;
                if (world != null)
                {
                    world.ItemImageChanged -= OnWorldItemImageChanged;
                    world.ItemTextureAvailable -= OnWorldItemTextureAvailable;
                    world.ItemInfoChanged -= OnWorldItemInfoChanged;
                }
                _worldImageSubscribed = false;
            }
            ReleaseFavoriteSubscription();
        }

        /// <summary>
        /// The flag prevents double subscription, which would make each event run the handler
        /// twice.
        /// </summary>
        private void EnsureWorldImageSubscription()
        {
            if (_worldImageSubscribed)
                return;

            var world = GameSession.Instance?.World;
            if (world == null)
                return;

            world.ItemImageChanged += OnWorldItemImageChanged;
            world.ItemTextureAvailable += OnWorldItemTextureAvailable;
            world.ItemInfoChanged += OnWorldItemInfoChanged;
            _worldImageSubscribed = true;
        }

        /// <summary>
        /// Reacts only to the bound item's id and modif, and re-requests the texture under the
        /// current generation.
        /// </summary>
        private void OnWorldItemInfoChanged(uint itemId, int modif)
        {
            if (!MatchesItem(itemId, modif))
                return;
            RequestTexture(GameSession.Instance.World, _bindGeneration);
        }

        /// <summary>
        /// The third argument is ignored; matching uses only the id and modif.
        /// </summary>
        private void OnWorldItemImageChanged(uint itemId, int modif, uint _)
        {
            if (!MatchesItem(itemId, modif))
                return;
            RequestTexture(GameSession.Instance.World, _bindGeneration);
        }

        /// <summary>
        /// Image id 0 is skipped, and the event is ignored unless this stack displays that image.
        /// </summary>
        private void OnWorldItemTextureAvailable(uint imageId)
        {
            if (imageId == 0)
                return;
            if (!UsesItemImageId(imageId))
                return;
            RequestTexture(GameSession.Instance.World, _bindGeneration);
        }

        private bool MatchesItem(uint itemId, int modif)
        {
            return _stack != null
                && !_stack.IsEmpty
                && _stack.Id == itemId
                && _stack.Modif == modif;
        }

        /// <summary>
        /// A custom image id takes precedence; otherwise the id comes from cached item info, and a
        /// miss returns false.
        /// </summary>
        private bool UsesItemImageId(uint imageId)
        {
            if (_stack == null || _stack.IsEmpty)
                return false;

            if (_stack.CustomImageId > 0u)
                return _stack.CustomImageId == imageId;

            var world = GameSession.Instance.World;
            if (!world.Items.TryGet(_stack.Id, _stack.Modif, out var info))
                return false;
            return info.ImageId == imageId;
        }

        /// <summary>
        /// Redraws everything from the bound fields, and does nothing until _Ready has built the
        /// children.
        /// </summary>
        private void RefreshVisuals()
        {
            if (!IsNodeReady())
                return;

            EnsureWorldImageSubscription();
            UpdateFavoriteStar();

            bool empty = _stack == null || _stack.IsEmpty;

            if (empty)
            {
                _icon.Texture = null;
                UpdateMagOverlay(0, hasCustomImage: false);
                _loadingSpinner.SetActive(false);
            }
            else
            {
                var world = GameSession.Instance.World;
                RequestTexture(world, _bindGeneration);
            }

            // Disabled tint shows only for a filled cell; filled cells use Stop to keep mouse
            // events, and empty ones use Pass so they reach the parent.
            _countLabel.Text = empty ? "" : FormatStackCount(_stack.Count);
            _disabledOverlay.Visible = _disabled && !empty;
            MouseFilter = empty ? MouseFilterEnum.Pass : MouseFilterEnum.Stop;

            // Shop cards hide the square labels on every refresh and rebuild their price rows;
            // square cells just copy the stored texts.
            if (_shopMode)
            {
                _buyPriceLabel.Visible = false;
                _sellPriceLabel.Visible = false;
                _limitLabel.Visible = false;
                LayoutShopPrices();
            }
            else
            {
                _buyPriceLabel.Text = _buyPriceText;
                _sellPriceLabel.Text = _sellPriceText;
                _limitLabel.Text = _limitText;
            }
        }

        /// <summary>Строки в ряд с иконками: [текст][иконка] — по правому краю ячейки.</summary>
        private void LayoutShopPrices()
        {
            // The price arrays exist only after ApplyShopChrome, so a square cell or a card before
            // ready skips this layout.
            if (_priceLabels == null || _currencyIcons == null)
                return;

            for (int i = 0; i < _priceLabels.Length; i++)
                _priceLabels[i].Visible = false;
            for (int i = 0; i < _currencyIcons.Length; i++)
                _currencyIcons[i].Visible = false;

            int iconIndex = 0;
            foreach (var line in _lines)
            {
                // Lines outside rows 0–2 or with empty text are skipped; if two lines share a row,
                // the later one overwrites the label.
                if (line.Row < 0 || line.Row >= _priceLabels.Length || string.IsNullOrEmpty(line.Text))
                    continue;

                int fontSize = ResolvePriceFontSize(line);
                var label = _priceLabels[line.Row];
                label.Text = line.Text;
                label.LabelSettings = PriceSettings(line.Color, fontSize);
                float textW = PriceFont().GetStringSize(line.Text, fontSize: fontSize).X;
                float textH = PriceFont().GetHeight(fontSize);
                var icon = line.ShowCurrency ? _currency : null;
                int iconW = icon?.GetWidth() ?? 0;
                int groupW = icon != null ? iconW + ShopLayout.PriceIconGap(this) : 0;
                // Right-aligns the text-plus-icon group. With CardWidth 100, right pad 4, a 12 px
                // icon, a 2 px gap and 40 px of text, gx = 100 − 4 − 14 − 40 = 42; it never drops
                // below 2.
                float gx = ShopLayout.CardWidth(this) - ShopLayout.PriceRightPad(this) - groupW - textW;
                if (gx < 2f)
                    gx = 2f;

                // Rows start at CardWidth, just below the clip. Row r sits at CardWidth + r ×
                // PriceStep, so with PriceStep 15 row 1 is at 115. Row 2 is given LimitStep height
                // instead of PriceStep.
                int rowY = line.Row == 2
                    ? ShopLayout.CardWidth(this) + ShopLayout.PriceStep(this) * 2
                    : ShopLayout.CardWidth(this) + line.Row * ShopLayout.PriceStep(this);
                int rowH = line.Row == 2
                    ? ShopLayout.LimitStep(this)
                    : ShopLayout.PriceStep(this);

                label.Position = new Vector2(gx, rowY);
                label.Size = new Vector2(textW + 2f, rowH);
                label.Visible = true;

                // Currency icons are assigned in line order, and a third line asking for one shows
                // text only. Each icon is centred on the text height: rowY + (textH − iconH) / 2.
                if (icon != null && iconIndex < _currencyIcons.Length)
                {
                    var iconRect = _currencyIcons[iconIndex++];
                    iconRect.Texture = icon;
                    iconRect.Position = new Vector2(
                        gx + textW + ShopLayout.PriceIconGap(this),
                        rowY + (textH - icon.GetHeight()) * 0.5f);
                    iconRect.Size = new Vector2(icon.GetWidth(), icon.GetHeight());
                    iconRect.Visible = true;
                }
            }

            _frame?.QueueRedraw();
        }

        /// <summary>
        /// A compact long price (more than 8 characters) drops one size but not below 13 in
        /// portrait or 8 otherwise. That floor can raise it: a portrait base of 12 becomes max(13,
        /// 11) = 13.
        /// </summary>
        private int ResolvePriceFontSize(ShopCardLine line)
        {
            var font = PriceFont();
            int fontSize = ShopLayout.PriceFontSize(this);
            if (line.CompactLongPrice && line.Text.Length > 8)
                fontSize = Mathf.Max(PortraitUi.IsPortraitLayout(this) ? 13 : 8, fontSize - 1);
            // ShrinkToCard lowers the size step by step until the text fits CardWidth − 4 or
            // reaches 12 in portrait or 7 otherwise; at that floor the text may still overflow.
            if (!line.ShrinkToCard)
                return fontSize;

            int maxWidth = ShopLayout.CardWidth(this) - 4;
            int minSize = PortraitUi.IsPortraitLayout(this) ? 12 : 7;
            while (fontSize > minSize
                && font.GetStringSize(line.Text, fontSize: fontSize).X > maxWidth)
                fontSize--;
            return fontSize;
        }

        /// <summary>
        /// One shared system font requested as bold weight 700 with grey antialiasing.
        /// </summary>
        private static SystemFont PriceFont()
        {
            return _priceFont ??= new SystemFont
            {
                FontNames = new[] { "Arial" },
                FontWeight = 700,
                Antialiasing = TextServer.FontAntialiasing.Gray,
            };
        }

        /// <summary>
        /// Returns a new settings object on every call, so each line gets its own colour and size.
        /// </summary>
        private static LabelSettings PriceSettings(Color color, int fontSize)
        {
            return new LabelSettings
            {
                Font = PriceFont(),
                FontSize = fontSize,
                FontColor = color,
                OutlineColor = Colors.Black,
                OutlineSize = 1,
            };
        }

        /// <summary>
        /// Counts of 0, 1 or unlimited show nothing; 5 gives "x 5".
        /// </summary>
        private static string FormatStackCount(uint count)
        {
            if (count <= 1 || count >= UnlimitedStackCount)
                return "";
            return $"x {count}";
        }

        /// <summary>
        /// Each callback captures the generation passed in, so a callback that arrives after a
        /// rebind is ignored. Without the image service nothing is requested.
        /// </summary>
        private void RequestTexture(WorldState world, uint generation)
        {
            if (_stack == null || _stack.IsEmpty || !ImageService.TryGetInstance(out var imageService))
                return;

            // A custom image is looked up by its own id and requested with time 0, bypassing item
            // info.
            if (_stack.CustomImageId > 0)
            {
                uint customImageId = _stack.CustomImageId;
                if (imageService.TryGetCachedTexture(ImageCategory.Items, customImageId, out var cached)
                    && cached != null)
                {
                    ApplyTexture(cached, generation, customImageId);
                    return;
                }

                _loadingSpinner.SetActive(true);
                imageService.RequestItem(customImageId, 0, tex => ApplyTexture(
                    tex, generation, customImageId), ShopImagePriority);
                return;
            }

            // When info is missing, GetOrRequest may start a fetch; the ItemInfoChanged and
            // ItemImageChanged handlers call this method again once data arrives.
            bool hasInfo = world.Items.TryGet(_stack.Id, _stack.Modif, out var info) && !info.IsEmpty;
            if (!hasInfo)
                info = world.Items.GetOrRequest(_stack.Id, _stack.Modif);

            // With no image id known yet, the icon is cleared and the spinner stays on while the
            // world asks for the stack's image.
            if (info.IsEmpty || info.ImageId == 0)
            {
                _icon.Texture = null;
                _loadingSpinner.SetActive(true);
                world.Items.RequestImageForStack(_stack, ShopImagePriority);
                return;
            }

            if (imageService.TryGetCachedTexture(ImageCategory.Items, info.ImageId, out var tex)
                && tex != null)
            {
                ApplyTexture(tex, generation, info.ImageId);
                return;
            }

            _loadingSpinner.SetActive(true);
            imageService.RequestItem(info.ImageId, info.LastTime, loaded => ApplyTexture(
                loaded, generation, info.ImageId), ShopImagePriority);
        }

        /// <summary>
        /// Shop catalog and bag requests pass 40 as the priority; inn zones pass null.
        /// </summary>
        private int? ShopImagePriority =>
            GestureZone is ItemSlotGestureZone.ShopCatalog or ItemSlotGestureZone.ShopBag
                ? 40
                : null;

        /// <summary>
        /// Drops stale or freed-node callbacks; the spinner is told whether the image is
        /// permanently missing so it can show that state instead of loading.
        /// </summary>
        private void ApplyTexture(Texture2D texture, uint generation, uint imageId)
        {
            if (!GodotObject.IsInstanceValid(this) || generation != _bindGeneration)
                return;

            if (ImageService.TryGetInstance(out var imageSvc))
                _loadingSpinner.ApplyLoadResult(texture,
                    imageSvc.IsPermanentlyMissing(ImageCategory.Items, imageId));
            else
                _loadingSpinner.ApplyLoadResult(texture, permanentlyMissing: false);

            _icon.Texture = texture;
            // A magic overlay is shown only for items without a custom image, using the stack's
            // MagLevel.
            UpdateMagOverlay(_stack?.CustomImageId == 0 ? _stack?.MagLevel ?? 0 : 0,
                _stack?.CustomImageId > 0);
        }

        /// <summary>
        /// The event is static, so its handler holds this node until ReleaseFavoriteSubscription
        /// runs in _ExitTree.
        /// </summary>
        private void EnsureFavoriteSubscription()
        {
            if (_favoriteSubscribed)
                return;
            InventoryCharacterPrefsStore.FavoritesChanged += OnFavoritesChanged;
            _favoriteSubscribed = true;
        }

        private void ReleaseFavoriteSubscription()
        {
            if (!_favoriteSubscribed)
                return;
            InventoryCharacterPrefsStore.FavoritesChanged -= OnFavoritesChanged;
            _favoriteSubscribed = false;
        }

        private void OnFavoritesChanged() => UpdateFavoriteStar();

        /// <summary>
        /// The star appears only in the shop bag and inn bag zones for a nonzero item id; Apply is
        /// still called with show false elsewhere.
        /// </summary>
        private void UpdateFavoriteStar()
        {
            if (_favoriteStar == null || !GodotObject.IsInstanceValid(_favoriteStar))
                return;

            bool inInventoryBagZone = GestureZone is ItemSlotGestureZone.ShopBag or ItemSlotGestureZone.InnBag;
            bool showStar = inInventoryBagZone && _stack != null && _stack.Id != 0;
            _favoriteStar.Apply(_stack?.Id ?? 0, showStar);
        }

        /// <summary>
        /// Uses the clip width in shop mode, the cell width in square mode, and 75 before either
        /// has a usable size; shop cards also scale the star by CardScale.
        /// </summary>
        private void LayoutFavoriteStar()
        {
            if (_favoriteStar == null || !GodotObject.IsInstanceValid(_favoriteStar))
                return;

            float iconSide = 75f;
            if (_shopMode && _iconClip != null && GodotObject.IsInstanceValid(_iconClip)
                && _iconClip.Size.X > 1f)
                iconSide = _iconClip.Size.X;
            else if (!_shopMode && Size.X > 1f)
                iconSide = Size.X;

            float scale = _shopMode ? ShopLayout.CardScale(this) : 1f;
            _favoriteStar.ApplyLayout(iconSide, scale);
        }

        /// <summary>
        /// Only levels 1–4 get an overlay, and never for custom images; the overlay is visible only
        /// when a texture exists for that level.
        /// </summary>
        private void UpdateMagOverlay(int magLevel, bool hasCustomImage)
        {
            if (!GodotObject.IsInstanceValid(_magOverlay))
                return;

            bool hide = hasCustomImage || magLevel is < 1 or > 4;
            if (hide)
            {
                _magOverlay.Visible = false;
                _magOverlay.Texture = null;
                return;
            }

            _magOverlay.Texture = ItemMagOverlayTextures.Get(magLevel);
            _magOverlay.Visible = _magOverlay.Texture != null;
        }
    }
}
