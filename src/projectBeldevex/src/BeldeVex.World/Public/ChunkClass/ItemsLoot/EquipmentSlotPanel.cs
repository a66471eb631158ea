/*
 * Builds an equipment panel of fixed design size entirely in code and keeps its doll picture in
 * step with an asynchronous image service. A layout root holds a doll layer (tinted parchment, a
 * hidden plate background and the doll texture) and, above it, a slots layer with the equipment
 * slot views placed by InventoryLayout. Build must run before Bind or RefreshSlot do anything.
 * SetDoll before Build only records the id, which Build then requests. Doll loads go through
 * RequestDoll and OnDollTextureReady, which drop stale callbacks, and the service's
 * TextureAvailable event retries the pending id from cache.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Equipment panel: parchment bg → doll plate + doll art → 12 equipment <see cref="ItemSlotView"/>.
/// No nested scenes — construct procedurally in C#.
/// </summary>
public partial class EquipmentSlotPanel : Control
{
    /// <summary>
    /// Indexed by equipment slot index, not by draw position; every entry is null until Build fills
    /// it.
    /// </summary>
    private readonly ItemSlotView[] _slots = new ItemSlotView[12];
    private Control _layoutRoot = null!;
    private Control _dollLayer = null!;
    private TextureRect _dollPlateBackground = null!;
    private TextureRect _dollImage = null!;
    private Control _slotsLayer = null!;

    private bool _built;
    /// <summary>
    /// Last id given to SetDoll; the all-ones value marks that none was requested, and
    /// RequestDoll(0) from Build leaves it unchanged.
    /// </summary>
    private uint _pendingDollId = 0xFFFFFFFF;
    /// <summary>
    /// Id whose texture (or, for id 0, empty picture) was last applied; RequestDoll uses it to skip
    /// repeat loads.
    /// </summary>
    private uint _activeDollId = 0xFFFFFFFF;
    /// <summary>
    /// Id of the newest request; callbacks carrying any other id are ignored, so only the latest
    /// request can change the picture.
    /// </summary>
    private uint _loadingDollId = 0xFFFFFFFF;
    /// <summary>
    /// Keeps the TextureAvailable handler from being subscribed twice and tells the unbind step
    /// whether there is anything to remove.
    /// </summary>
    private bool _imageEventsBound;

    /// <summary>
    /// Before Build this returns null, and an index outside 0–11 throws from the array.
    /// </summary>
    public ItemSlotView this[int index] => _slots[index];

    // === Public API ==========================================================

    public void Build()
    {
        // A second call does nothing, so children and slot views are created only once.
        if (_built)
            return;

        Vector2 designSize = InventoryLayout.ParchmentSize;

        // The panel, its root and every layer take the same design size, so slot positions from
        // InventoryLayout land in the same coordinate space.
        CustomMinimumSize = designSize;
        Size = designSize;
        // Explicit design size: must NOT use EXPAND_FILL (container layout would shrink the panel).
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;

        _layoutRoot = new Control
        {
            CustomMinimumSize = designSize,
            Size = designSize,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = false
        };
        // Top-left anchors keep the root at its explicit size instead of stretching with the
        // parent.
        _layoutRoot.SetAnchorsPreset(LayoutPreset.TopLeft);
        AddChild(_layoutRoot);


        Vector2 plateSize = designSize;
        _dollLayer = new Control
        {
            CustomMinimumSize = plateSize,
            Size = plateSize,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = false
        };
        _layoutRoot.AddChild(_dollLayer);

        // пергамент
        NinePatchRect parchmentBg = new NinePatchRect
        {
            Texture = WindowUi.Parchment,
            PatchMarginLeft = 24,
            PatchMarginTop = 24,
            PatchMarginRight = 24,
            PatchMarginBottom = 24,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // Modulate tints the parchment texture by multiplying its colours with this colour.
        parchmentBg.Modulate = new Color("cfc7b0");
        parchmentBg.SetAnchorsPreset(LayoutPreset.FullRect);
        _dollLayer.AddChild(parchmentBg);

        // Created but kept hidden in this class.
        _dollPlateBackground = CreateNativeSizeTextureRect();
        _dollPlateBackground.Visible = false;
        _dollLayer.AddChild(_dollPlateBackground);

        // Added after the plate background, so Godot draws the doll above it.
        _dollImage = CreateNativeSizeTextureRect();
        _dollLayer.AddChild(_dollImage);


        // Added to the root after the doll layer, so the slots draw over the doll, shifted by the
        // layout's layer offset.
        _slotsLayer = new Control
        {
            Position = InventoryLayout.EquipmentSlotsLayerOffset,
            CustomMinimumSize = designSize,
            Size = designSize,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = false
        };
        _slotsLayer.SetAnchorsPreset(LayoutPreset.TopLeft);
        _layoutRoot.AddChild(_slotsLayer);

        // Z index rises with position in the draw order, so where slots overlap a later one covers
        // an earlier one; the third slot in the order gets ZIndex 2.
        int zIndex = 0;
        foreach (int slotIndex in InventoryLayout.EquipmentSlotDrawOrder)
        {
            var slotView = new ItemSlotView
            {
                ZIndex = zIndex++,
                ZAsRelative = true
            };
            slotView.InitEquipmentSlotIndex(slotIndex);
            slotView.Position = InventoryLayout.EquipmentSlotPosition(slotIndex);
            _slotsLayer.AddChild(slotView);
            _slots[slotIndex] = slotView;
        }

        // A doll requested before Build is loaded now; otherwise id 0 is requested.
        if (_pendingDollId != 0xFFFFFFFF)
        {
            RequestDoll(_pendingDollId);
        }
        else
        {
            RequestDoll(0);
        }

        // Set after the doll request because RequestDoll does not check it, while the
        // texture-available and enter-tree paths do.
        _built = true;
        BindImageServiceEvents();
    }

    /// <summary>
    /// IgnoreSize with Keep draws the texture at its own pixel size, unscaled, which is what the
    /// doll centring maths expects.
    /// </summary>
    private static TextureRect CreateNativeSizeTextureRect()
    {
        return new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Keep
        };
    }

    public override void _ExitTree()
    {
        // Removes the handler so the service no longer calls into a panel that has left the tree.
        UnbindImageServiceEvents();
        base._ExitTree();
    }

    private void BindImageServiceEvents()
    {
        if (_imageEventsBound || !ImageService.TryGetInstance(out ImageService service))
        {
            return;
        }

        service.TextureAvailable += OnImageTextureAvailable;
        _imageEventsBound = true;
    }

    private void UnbindImageServiceEvents()
    {
        if (!_imageEventsBound || !ImageService.TryGetInstance(out ImageService service))
        {
            return;
        }

        service.TextureAvailable -= OnImageTextureAvailable;
        _imageEventsBound = false;
    }

    private void OnImageTextureAvailable(ImageCategory category, uint imageId)
    {
        // Only doll images with a nonzero id matter, and only when they match the id most recently
        // passed to SetDoll.
        if (category != ImageCategory.Dolls || imageId == 0)
        {
            return;
        }

        if (_pendingDollId != 0xFFFFFFFF && imageId == _pendingDollId)
        {
            TryApplyCachedDollTexture();
        }
    }

    private void TryApplyCachedDollTexture()
    {
        // Fills only an empty doll image; once any texture is shown, cache arrivals are ignored.
        if (!_built || _pendingDollId == 0xFFFFFFFF || _dollImage.Texture != null)
        {
            return;
        }

        if (!ImageService.TryGetInstance(out ImageService service))
        {
            return;
        }

        if (!service.TryGetCachedTexture(ImageCategory.Dolls, _pendingDollId, out Texture2D? cached)
            || cached == null)
        {
            return;
        }

        ApplyDollTexture(cached, _pendingDollId);
    }

    public override void _EnterTree()
    {
        base._EnterTree();

        // A panel that re-enters the tree without a doll texture asks again; CallDeferred runs the
        // request at idle time, after tree entry completes.
        if (_built && _dollImage.Texture == null && _pendingDollId != 0xFFFFFFFF)
        {
            Callable.From(() => RequestDoll(_pendingDollId)).CallDeferred();
        }
    }

    public override void _Notification(int what)
    {
        // Restore design size when the panel is resized.
        if (what == NotificationResized)
        {
            EnforceDesignSize();
        }
    }

    private void EnforceDesignSize()
    {
        if (!_built || _layoutRoot == null || !GodotObject.IsInstanceValid(_layoutRoot))
        {
            return;
        }

        Vector2 designSize = InventoryLayout.ParchmentSize;
        // Sizes are compared before assigning, so the resize notification raised by the snap back
        // changes nothing further.
        if (Size != designSize)
        {
            Size = designSize;
        }

        if (_layoutRoot.Size != designSize)
        {
            _layoutRoot.Size = designSize;
        }
    }

    /// <summary>Bind all 12 slot views to the player's equipment stacks (read-only for display).</summary>
    public void Bind(PlayerInventory inventory)
    {
        // Silently ignored before Build; inventory.Equipment is read at indices 0 to 11.
        if (!_built)
            return;

        for (int i = 0; i < 12; i++)
            _slots[i].Bind(inventory.Equipment[i], refreshItemImage: false);
    }

    public void RefreshSlot(int index, ItemStack? stack)
    {
        // Out-of-range indices and missing or freed slot views are ignored rather than thrown on.
        if (index < 0 || index >= _slots.Length)
            return;

        ItemSlotView slot = _slots[index];
        if (slot == null || !GodotObject.IsInstanceValid(slot))
            return;

        slot.Bind(stack, refreshItemImage: false);
    }

    /// <summary>Requests the doll sprite for the given doll id.</summary>
    public void SetDoll(uint dollId)
    {
        _pendingDollId = dollId;
        if (!_built)
        {
            return;
        }

        RequestDoll(dollId);
    }

    // === Helpers =============================================================

    private void RequestDoll(uint dollId)
    {
        // The same id with a texture already in place needs no new load.
        if (dollId == _activeDollId && _dollImage.Texture != null)
        {
            return;
        }

        _loadingDollId = dollId;

        if (!ImageService.TryGetInstance(out ImageService service))
        {
            GD.PushWarning("EquipmentSlotPanel: ImageService недоступен, кукла не загружена.");
            // Without the service the doll image is cleared; the active id changes only when the
            // requested id is 0.
            ApplyDollTexture(null, dollId);
            return;
        }

        service.RequestDoll(dollId, tex => OnDollTextureReady(dollId, tex));
    }

    private void OnDollTextureReady(uint dollId, Texture2D? texture)
    {
        // Drops callbacks for a freed panel or for a request superseded by a newer RequestDoll.
        if (!GodotObject.IsInstanceValid(this) || _loadingDollId != dollId)
        {
            return;
        }

        if (texture == null)
        {
            // A failed load may still have a cached copy for the pending id; the image is cleared
            // only if that also yields nothing.
            TryApplyCachedDollTexture();
            if (_dollImage.Texture == null)
            {
                ApplyDollTexture(null, dollId);
            }

            return;
        }

        ApplyDollTexture(texture, dollId);
    }

    private void ApplyDollTexture(Texture2D? texture, uint dollId)
    {
        _dollImage.Texture = texture;
        _dollImage.Visible = false;

        if (texture != null)
        {
            CenterDollOnPlate(texture);
        }

        // A failed load for a nonzero id keeps the old active id, so asking for that id again
        // triggers a new load; for example, if doll 7 fails while 3 is active, the next
        // RequestDoll(7) loads again.
        if (texture != null || dollId == 0)
        {
            _activeDollId = dollId;
        }
    }


    private void CenterDollOnPlate(Texture2D dollTexture)
    {
        Vector2 plateSize = InventoryLayout.DollPlateSize;
        Vector2 dollSize = dollTexture.GetSize();
        // Centres within the plate size, not the parchment: a 200×300 plate and a 100×200 doll
        // give position (50, 50).
        _dollImage.Position = (plateSize - dollSize) / 2f;
    }
}
