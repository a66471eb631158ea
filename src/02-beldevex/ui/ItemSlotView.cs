/*
 * Draws one inventory or equipment slot as a Godot panel: a framed well, the item icon, a
 * magic-level overlay, the stack count, a favorite star, a long-press ring and a dim cover. Bind
 * stores a stack and bumps a generation counter, then runs Refresh at once or deferred until the
 * node is ready. Refresh sets the tooltip, count and mouse filter, then calls RequestTexture,
 * which takes a cached texture from the image service or starts a load that ends in ApplyTexture.
 * ApplyTexture drops any result whose generation no longer matches, so a late load cannot paint
 * over a newer binding. Once a host panel is configured, input and per-frame work go to an
 * ItemSlotGestureTracker, which reads the slot through the IItemSlotGestureSource members; world
 * image events and favorite changes are subscribed on ready or configure and released on leaving
 * the tree.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.UI;

public partial class ItemSlotView : PanelContainer, IItemSlotGestureSource
{
    /// <summary>Отображается на клиенте как ∞.</summary>
    private const uint UnlimitedStackCount = 999_999;

    /// <summary>
    /// Shared by every slot: built on first use and reused afterwards, so all non-equipment slots
    /// hold the same style instance.
    /// </summary>
    private static StyleBoxFlat? _emptyBagSlotStyle;
    private static StyleBoxEmpty? _equipmentSlotStyle;

    /// <summary>
    /// Frame face during drag and drop: 1 shows the drop frame, 2 the replace frame, 3 keeps the
    /// normal frame and shows the dim cover, and any other value shows the normal frame.
    /// </summary>
    private int _dragFace;
    /// <summary>
    /// The well is added before the content and the border-only rim after it, so the rim draws over
    /// the icon.
    /// </summary>
    private V6SlotFrame? _well;
    private V6SlotFrame? _rim;
    private ColorRect? _dim;
    private Control? _content;

    private bool _isEquipmentSlot;
    /// <summary>
    /// -1 means no index has been assigned; IsGestureSlot accepts an equipment slot only once this
    /// is 0 or more.
    /// </summary>
    private int _equipmentSlotIndex = -1;
    private TextureRect? _placeholder;
    private TextureRect? _icon;
    private TextureRect? _magOverlay;
    private ImageLoadingSpinner? _loadingSpinner;
    private Label? _countLabel;
    private ItemFavoriteStar? _favoriteStar;
    private bool _favoriteSubscribed;
    private LongPressProgressRing? _holdRing;
    private ItemStack? _stack;
    private bool _locked;
    /// <summary>
    /// When false, RequestTexture starts no load of its own and waits for the world's
    /// ItemTextureAvailable event to fill the icon.
    /// </summary>
    private bool _refreshItemImage = true;
    /// <summary>
    /// Each Bind raises this value. Texture callbacks capture it, and ApplyTexture ignores any
    /// callback whose captured value differs from the current one.
    /// </summary>
    private uint _bindGeneration;
    private InventoryPanel? _inventoryHost;
    private int _bagSlotIndex = -1;
    private DragPanScroll? _bagScroll;
    private bool _worldImageSubscribed;
    private ItemSlotGestureTracker? _gestureTracker;

    /// <summary>
    /// Only sizing is set here; child controls are built in _Ready. ShrinkBegin keeps the 75×75
    /// size inside containers, and Pass holds until Refresh finds content.
    /// </summary>
    public ItemSlotView()
    {
        const int itemSize = 75;
        var size = new Vector2(itemSize, itemSize);
        CustomMinimumSize = size;
        Size = size;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = false;
    }

    public override void _Ready()
    {
        const int itemSize = 75;
        var size = new Vector2(itemSize, itemSize);
        // The style depends on _isEquipmentSlot, so InitEquipmentSlotIndex applies it again if it
        // runs after the node is ready.
        ApplyPanelStyle();

        // Child order sets draw order: well, then content, then rim, then the dim cover on top.
        _well = new V6SlotFrame();
        AddChild(_well);
        _well.SetTexture(V6Ui.SlotNormal);

        _content = new Control
        {
            CustomMinimumSize = size,
            Size = size,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = false,
        };
        _content.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_content);

        _placeholder = new TextureRect
        {
            Visible = false,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _placeholder.SetAnchorsPreset(LayoutPreset.FullRect);
        _content.AddChild(_placeholder);

        _icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        _icon.OffsetLeft = 0f;
        _icon.OffsetTop = 0f;
        _icon.OffsetRight = 0f;
        _icon.OffsetBottom = 0f;
        _content.AddChild(_icon);

        _magOverlay = new TextureRect
        {
            Visible = false,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _magOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
        _content.AddChild(_magOverlay);

        _loadingSpinner = ImageLoadingSpinner.AttachTo(_content, 6);

        _countLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _countLabel.SetAnchorsPreset(LayoutPreset.TopLeft);
        _countLabel.OffsetLeft = 5f;
        _countLabel.OffsetTop = 4f;
        ConfigureCountLabelStyle();
        _content.AddChild(_countLabel);

        _favoriteStar = new ItemFavoriteStar();
        _content.AddChild(_favoriteStar);
        _favoriteStar.ApplyLayout(itemSize, scale: 1f);

        _holdRing = new LongPressProgressRing { Visible = false };
        _content.AddChild(_holdRing);
        // Moved to the last child so the hold ring draws above the icon, the count and the star.
        _content.MoveChild(_holdRing, _content.GetChildCount() - 1);

        _rim = new V6SlotFrame { BorderOnly = true };
        AddChild(_rim);
        _rim.SetTexture(V6Ui.SlotNormal);

        _dim = new ColorRect
        {
            Color = new Color(0.031372549f, 0.015686275f, 0.011764706f, 0.5f),
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_dim);

        // Applies any drag face set before the node was ready. It also subscribes slots that never
        // get a host, and refreshes a stack that was bound before ready.
        ApplyDragFace();
        EnsureWorldImageSubscription();
        EnsureFavoriteSubscription();
        if (_stack != null)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Marking a slot as equipment changes its panel style, its gesture context, whether scrolling
    /// is allowed, and hides the favorite star.
    /// </summary>
    public void InitEquipmentSlotIndex(int slotIndex)
    {
        _isEquipmentSlot = true;
        _equipmentSlotIndex = slotIndex;

        if (IsNodeReady())
        {
            ApplyPanelStyle();
        }
    }

    public void ConfigureEquipmentGestures(InventoryPanel host)
    {
        _inventoryHost = host;
        EnsureGestureTracker(host);
        EnsureWorldImageSubscription();
    }

    /// <summary>
    /// The bag index becomes the gesture index, and the scroll container is exposed as ScrollHost
    /// for scroll gestures.
    /// </summary>
    public void ConfigureBagSlot(InventoryPanel host, DragPanScroll bagScroll, int bagIndex)
    {
        _inventoryHost = host;
        _bagScroll = bagScroll;
        _bagSlotIndex = bagIndex;
        EnsureGestureTracker(host);
        EnsureWorldImageSubscription();
    }

    private void EnsureGestureTracker(InventoryPanel host)
    {
        // The ??= keeps the first tracker and its host when configuration is called again.
        _gestureTracker ??= new ItemSlotGestureTracker(this, host);
    }

    Control IItemSlotGestureSource.Control => this;

    /// <summary>
    /// Evaluated on every access, so it reflects the slot's current kind and index.
    /// </summary>
    ItemSlotGestureContext IItemSlotGestureSource.Context =>
        _isEquipmentSlot
            ? ItemSlotGestureContext.Equipment(_equipmentSlotIndex)
            : ItemSlotGestureContext.InventoryBag(_bagSlotIndex);

    IScrollDeltaHost? IItemSlotGestureSource.ScrollHost => _bagScroll;

    bool IItemSlotGestureSource.AllowScrollGesture => !_isEquipmentSlot;

    bool IItemSlotGestureSource.CanBeginGesture => CanUseSlotGestures();

    LongPressProgressRing? IItemSlotGestureSource.HoldRing => _holdRing;

    Texture2D? IItemSlotGestureSource.GetDragIcon() => _icon?.Texture;

    void IItemSlotGestureSource.OnGestureEnded() => Refresh();

    private int GestureSlotIndex => _isEquipmentSlot ? _equipmentSlotIndex : _bagSlotIndex;

    /// <summary>
    /// A slot takes gestures once it has a bag index of 0 or more, or is an equipment slot with an
    /// index of 0 or more.
    /// </summary>
    private bool IsGestureSlot =>
        _bagSlotIndex >= 0 || (_isEquipmentSlot && _equipmentSlotIndex >= 0);

    private void EnsureWorldImageSubscription()
    {
        if (_worldImageSubscribed)
        {
            return;
        }

        // With no session or world yet, the slot stays unsubscribed; a later configure call tries
        // again.
        var world = GameSession.Instance?.World;
        if (world == null)
        {
            return;
        }

        world.ItemImageChanged += OnWorldItemImageChanged;
        world.ItemTextureAvailable += OnWorldItemTextureAvailable;
        _worldImageSubscribed = true;
    }

    /// <summary>
    /// Only a change to this slot's exact id and modif reloads the icon, under the current binding
    /// generation.
    /// </summary>
    private void OnWorldItemImageChanged(uint itemId, int modif, uint _)
    {
        if (!MatchesItem(itemId, modif))
        {
            return;
        }

        RequestTexture(GameSession.Instance!.World, _bindGeneration);
    }

    private void OnWorldItemTextureAvailable(uint imageId)
    {
        // An image id of 0 is never treated as a match.
        if (imageId == 0 || !UsesItemImageId(imageId))
        {
            return;
        }

        RequestTexture(GameSession.Instance!.World, _bindGeneration);
    }

    /// <summary>
    /// A positive custom image id takes the place of the catalogue image. Otherwise the item info
    /// is looked up by id and modif, and the result is false when no info is found.
    /// </summary>
    public bool UsesItemImageId(uint imageId)
    {
        if (_stack == null || _stack.IsEmpty)
        {
            return false;
        }

        if (_stack.CustomImageId > 0)
        {
            return _stack.CustomImageId == imageId;
        }

        return GameSession.Instance!.World.Items.TryGet(_stack.Id, _stack.Modif, out var info)
               && info.ImageId == imageId;
    }

    /// <summary>
    /// Unhooks from the world and from the static favorites event so removed nodes no longer
    /// receive callbacks.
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
            }

            _worldImageSubscribed = false;
        }

        ReleaseFavoriteSubscription();
        base._ExitTree();
    }

    public bool MatchesItem(uint itemId, int modif)
        => _stack != null && !_stack.IsEmpty && _stack.Id == itemId && _stack.Modif == modif;

    public void Bind(ItemStack stack, bool locked = false, bool refreshItemImage = true)
    {
        _stack = stack;
        _locked = locked;
        _refreshItemImage = refreshItemImage;
        _bindGeneration++;
        if (IsNodeReady())
        {
            Refresh();
        }
        else
        {
            // Before ready the child controls do not exist yet, so the refresh is queued; Refresh
            // still returns early if the node is not ready when it runs.
            Callable.From(Refresh).CallDeferred();
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        // GUI input is ignored unless a host is set and the slot holds unlocked content. While a
        // drag is active, only _Input feeds the tracker.
        if (_inventoryHost == null || !IsGestureSlot || !CanUseSlotGestures())
        {
            return;
        }

        if (_gestureTracker?.IsDragging == true)
        {
            return;
        }

        _gestureTracker?.HandleGuiInput(@event);
    }

    /// <summary>
    /// _Input sees events outside the slot's rectangle too, which lets the tracker follow a drag or
    /// release anywhere on screen.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        _gestureTracker?.HandleInput(@event);
    }

    public override void _Process(double delta)
    {
        _gestureTracker?.Process(delta);
    }

    private bool CanUseSlotGestures()
        => _stack != null
           && _stack.HasDisplayContent
           && !_locked
           && _inventoryHost != null
           && IsGestureSlot;

    internal void MarkSlotDragging()
    {
        _gestureTracker?.MarkDragging();
    }

    internal void ResetBagGestureFromHost()
    {
        _gestureTracker?.Reset();
    }

    public void Refresh()
    {
        if (!IsNodeReady())
        {
            return;
        }

        UpdateFavoriteStar();

        // A locked slot is drawn at 45% opacity and keeps MouseFilter Pass, so clicks go through
        // to the parent.
        Modulate = _locked ? new Color(1f, 1f, 1f, 0.45f) : Colors.White;

        var hasStackContent = _stack != null && _stack.HasDisplayContent;
        MouseFilter = hasStackContent && !_locked ? MouseFilterEnum.Stop : MouseFilterEnum.Pass;

        // An empty slot clears the icon, overlay, count, hint and spinner, then stops without
        // requesting a texture.
        if (!hasStackContent)
        {
            _icon!.Texture = null;
            UpdateMagOverlay(0, false);
            _countLabel!.Text = "";
            HintAnchors.Clear(this);
            _loadingSpinner?.SetActive(false);
            UpdateEquipmentPlaceholder();
            return;
        }

        if (_isEquipmentSlot && _placeholder != null)
        {
            _placeholder.Visible = false;
        }

        // A stack with Id 0 and a custom image shows only that image: there is no count, and the
        // tooltip shows the image number instead of an item hint.
        if (_stack!.Id == 0 && _stack.CustomImageId > 0)
        {
            _countLabel!.Text = "";
            TooltipText = $"img #{_stack.CustomImageId}";
            RequestTexture(GameSession.Instance!.World, _bindGeneration);
            return;
        }

        _countLabel!.Text = FormatStackCount(_stack.Count);
        UpdateTooltip();
        RequestTexture(GameSession.Instance!.World, _bindGeneration);
    }

    private void UpdateTooltip()
    {
        if (_stack == null || _stack.IsEmpty)
        {
            HintAnchors.Clear(this);
            return;
        }

        HintAnchors.BindItem(this, _stack.Id, _stack.Modif, _stack.Durability, HintShopSurface.None);
    }

    /// <summary>
    /// Lookup order is: custom image from the cache, then item info, then catalogue image from the
    /// cache. A new load is started only when _refreshItemImage is set.
    /// </summary>
    private void RequestTexture(WorldState world, uint generation)
    {
        if (_stack == null
            || !_stack.HasDisplayContent
            || !BeldeVex.Autoload.ImageService.TryGetInstance(out var imageService))
        {
            return;
        }

        if (_stack.CustomImageId > 0)
        {
            if (imageService.TryGetCachedTexture(ImageCategory.Items, _stack.CustomImageId, out var customCached)
                && customCached != null)
            {
                ApplyTexture(customCached, generation, _stack.CustomImageId);
                return;
            }

            // Without refreshItemImage the slot starts no request; the world's request fills it (ItemTextureAvailable).
            if (!_refreshItemImage)
            {
                ApplyTexture(null, generation, _stack.CustomImageId);
                return;
            }

            _loadingSpinner?.SetActive(true);
            imageService.RequestItem(_stack.CustomImageId, 0, tex =>
            {
                // This reads _stack when the load finishes; after a rebind the generation check in
                // ApplyTexture discards the result.
                ApplyTexture(tex, generation, _stack.CustomImageId);
            });
            return;
        }

        // If the item info or its image id is not known yet, the slot shows the spinner and asks
        // the world. A later ItemImageChanged event for a matching item then calls this method
        // again.
        var info = world.Items.GetOrRequest(_stack.Id, _stack.Modif);
        if (info.IsEmpty || info.ImageId == 0)
        {
            _loadingSpinner?.SetActive(true);
            world.Items.RequestImageForStack(_stack);
            return;
        }

        if (imageService.TryGetCachedTexture(ImageCategory.Items, info.ImageId, out var cached)
            && cached != null)
        {
            ApplyTexture(cached, generation, info.ImageId);
            return;
        }

        if (!_refreshItemImage)
        {
            ApplyTexture(null, generation, info.ImageId);
            return;
        }

        _loadingSpinner?.SetActive(true);

        // After the load, the hint is bound again, but only while the same binding is current and
        // the node is still valid.
        imageService.RequestItem(info.ImageId, info.LastTime, tex =>
        {
            ApplyTexture(tex, generation, info.ImageId);
            if (generation == _bindGeneration
                && GodotObject.IsInstanceValid(this))
            {
                UpdateTooltip();
            }
        });
    }

    /// <summary>
    /// A result is dropped if the node has been freed, the binding changed, or the icon was never
    /// built. The spinner receives every other result, including a null texture.
    /// </summary>
    private void ApplyTexture(Texture2D? texture, uint generation, uint imageId)
    {
        if (!GodotObject.IsInstanceValid(this)
            || generation != _bindGeneration
            || _icon == null)
        {
            return;
        }

        if (BeldeVex.Autoload.ImageService.TryGetInstance(out var imageService))
        {
            // The spinner is told whether the image service has marked this image as permanently
            // missing.
            _loadingSpinner?.ApplyLoadResult(
                texture,
                imageService.IsPermanentlyMissing(ImageCategory.Items, imageId));
        }
        else
        {
            _loadingSpinner?.ApplyLoadResult(texture, permanentlyMissing: false);
        }

        if (texture == null)
        {
            _icon.Texture = null;
            return;
        }

        _icon.Texture = texture;
        if (_isEquipmentSlot && _placeholder != null)
        {
            _placeholder.Visible = false;
        }

        // Only catalogue images get a magic overlay. For example, CustomImageId 0 with MagLevel 3
        // gives UpdateMagOverlay(3, false), while CustomImageId 5 gives (0, true), which hides it.
        UpdateMagOverlay(_stack?.CustomImageId == 0 ? _stack?.MagLevel ?? 0 : 0, _stack != null && _stack.CustomImageId != 0);
    }

    private void EnsureFavoriteSubscription()
    {
        if (_favoriteSubscribed)
        {
            return;
        }

        InventoryCharacterPrefsStore.FavoritesChanged += OnFavoritesChanged;
        _favoriteSubscribed = true;
    }

    private void ReleaseFavoriteSubscription()
    {
        if (!_favoriteSubscribed)
        {
            return;
        }

        InventoryCharacterPrefsStore.FavoritesChanged -= OnFavoritesChanged;
        _favoriteSubscribed = false;
    }

    private void OnFavoritesChanged()
    {
        UpdateFavoriteStar();
    }

    private void UpdateFavoriteStar()
    {
        if (!GodotObject.IsInstanceValid(_favoriteStar))
        {
            return;
        }

        // The star gets bag mode only for a non-equipment bag slot holding a non-zero item id;
        // with no stack, Apply receives id 0.
        var inBag = _bagSlotIndex >= 0
                    && !_isEquipmentSlot
                    && _stack != null
                    && _stack.Id != 0;
        _favoriteStar!.Apply(_stack?.Id ?? 0, inBag);
    }

    private void UpdateMagOverlay(int magLevel, bool hasCustomImage)
    {
        if (!GodotObject.IsInstanceValid(_magOverlay))
        {
            return;
        }

        // Only levels 1 to 4 have overlays; any other level, or a custom image, clears the
        // overlay.
        if (hasCustomImage || magLevel < 1 || magLevel > 4)
        {
            _magOverlay!.Visible = false;
            _magOverlay.Texture = null;
            return;
        }

        _magOverlay!.Texture = ItemMagOverlayTextures.Get(magLevel);
        // The overlay stays hidden if no texture exists for that level.
        _magOverlay.Visible = _magOverlay.Texture != null;
    }

    /// <summary>
    /// The placeholder is created hidden, and this code only ever hides it.
    /// </summary>
    private void UpdateEquipmentPlaceholder()
    {
        if (_placeholder != null)
        {
            _placeholder.Visible = false;
        }
    }

    private void ConfigureCountLabelStyle()
    {
        _countLabel!.LabelSettings = new LabelSettings
        {
            Font = LoginDesign.SansBold,
            FontSize = 15,
            FontColor = WindowUi.StackCountColor,
            OutlineSize = 1,
            OutlineColor = Colors.Black,
        };
    }

    public void SetDragFace(int face)
    {
        // Setting the same face again returns early and does no retexturing.
        if (_dragFace == face)
        {
            return;
        }

        _dragFace = face;
        if (IsNodeReady())
        {
            ApplyDragFace();
        }
    }

    private void ApplyDragFace()
    {
        var tex = _dragFace switch
        {
            1 => V6Ui.SlotDrop,
            2 => V6Ui.SlotReplace,
            _ => V6Ui.SlotNormal,
        };
        _well!.SetTexture(tex);
        _rim!.SetTexture(tex);
        _dim!.Visible = _dragFace == 3;
    }

    /// <summary>
    /// Counts 0 and 1 show nothing, 999999 shows "∞", and 12 shows "×12".
    /// </summary>
    private static string FormatStackCount(uint count)
    {
        if (count <= 1)
        {
            return "";
        }

        if (count == UnlimitedStackCount)
        {
            return "∞";
        }

        return "×" + count;
    }

    /// <summary>
    /// The null-forgiving access is valid only after _Ready has created the icon.
    /// </summary>
    internal Texture2D? GetDragIcon() => _icon!.Texture;

    private void ApplyPanelStyle()
    {
        AddThemeStyleboxOverride(
            "panel",
            _isEquipmentSlot ? GetEquipmentSlotStyle() : GetEmptyBagSlotStyle());
    }

    private static StyleBoxFlat GetEmptyBagSlotStyle()
    {
        if (_emptyBagSlotStyle != null)
        {
            return _emptyBagSlotStyle;
        }

        _emptyBagSlotStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.12f, 0.12f, 0.14f, 0.95f),
            BorderColor = new Color(0.35f, 0.35f, 0.4f, 1f),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
        };
        return _emptyBagSlotStyle;
    }

    private static StyleBoxEmpty GetEquipmentSlotStyle()
    {
        // One shared empty style, so equipment panels draw no background or border.
        return _equipmentSlotStyle ??= new StyleBoxEmpty();
    }
}
