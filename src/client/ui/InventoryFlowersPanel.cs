/*
 * Shows the gift entries from a WorldState inside a fixed-size plate with a scrolling list
 * viewport, or in portrait mode as a resizable strip with no plate. Configure must supply the
 * world before Refresh does anything. _Ready builds the node tree and applies any layout flags set
 * earlier through SetPortraitChrome. Tapping a slot selects it and, except on desktop PC, opens a
 * hint popup built from that slot. Hiding the panel or refreshing it clears both the hint and the
 * selection. A static helper loads inventory icons on first use and keeps them.
 */
using Godot;
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>Страница «Подарки».</summary>
public partial class InventoryFlowersPanel : Control
{
    private const string PresentsPlateResource = "res://assets/ui/equipment/presents_panel.jpg";

    /// <summary>
    /// Source of the entries; Refresh returns early while this is null.
    /// </summary>
    private WorldState? _world;
    private Control? _layoutRoot;
    private TextureRect? _plateBackground;
    private FlowersListViewport? _listViewport;
    private TapHintPopup? _hintPopup;
    private bool _portraitMode;
    private bool _portraitHorizontal;

    public void Configure(WorldState world)
    {
        _world = world;
    }

    public void SetPortraitChrome(bool enabled, bool horizontal = false)
    {
        _portraitMode = enabled;
        _portraitHorizontal = horizontal;
        // Before _Ready the child nodes do not exist, so the flags are only stored here, and
        // _Ready applies them when it calls ApplyLayoutMode.
        if (!IsNodeReady())
            return;
        ApplyLayoutMode();
    }

    /// <summary>Горизонтальная полоса подарков.</summary>
    public void ApplyGiftStrip(float width, float height)
    {
        // Forces horizontal portrait mode before sizing, because ApplyPortraitChromeSize ignores
        // sizes while portrait mode is off.
        SetPortraitChrome(true, true);
        ApplyPortraitChromeSize(width, height);
        if (IsNodeReady())
            Refresh();
    }

    public bool CanScrollGifts =>
        _listViewport is not null
        && GodotObject.IsInstanceValid(_listViewport)
        && _listViewport.CanScroll;

    public void ApplyPortraitChromeSize(float width, float height)
    {
        if (!_portraitMode)
            return;
        // Each axis is clamped to at least one pixel, so a request of (0, 40) becomes (1, 40).
        var size = new Vector2(Mathf.Max(1f, width), Mathf.Max(1f, height));
        CustomMinimumSize = size;
        Size = size;
        if (_layoutRoot is not null && GodotObject.IsInstanceValid(_layoutRoot))
        {
            _layoutRoot.CustomMinimumSize = size;
            _layoutRoot.Size = size;
        }

        if (_listViewport is not null && GodotObject.IsInstanceValid(_listViewport))
        {
            _listViewport.Position = Vector2.Zero;
            _listViewport.CustomMinimumSize = size;
            _listViewport.Size = size;
        }
    }

    public override void _Ready()
    {
        // Фиксированный размер оформления Presents.
        var plateSize = InventoryLayout.PresentsPlateSize;
        CustomMinimumSize = plateSize;
        Size = plateSize;
        // ShrinkBegin keeps parent containers from stretching the panel beyond the plate size.
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;

        _layoutRoot = new Control
        {
            CustomMinimumSize = plateSize,
            Size = plateSize,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = false,
        };
        _layoutRoot.SetAnchorsPreset(LayoutPreset.TopLeft);
        AddChild(_layoutRoot);

        // Рамка: jpg подложка + скролл-сетка внутри.
        _plateBackground = CreateNativeSizeTextureRect();
        _plateBackground.Texture = LoadPlateTexture();
        _layoutRoot.AddChild(_plateBackground);

        var viewportSize = InventoryLayout.PresentsViewportSize;
        _listViewport = new FlowersListViewport
        {
            Position = InventoryLayout.PresentsViewportOffset,
            CustomMinimumSize = viewportSize,
            Size = viewportSize,
        };
        // Unsubscribed again in _ExitTree.
        _listViewport.SlotTapped += OnSlotTapped;
        _layoutRoot.AddChild(_listViewport);

        _hintPopup = new TapHintPopup();
        AddChild(_hintPopup);
        ApplyLayoutMode();
    }

    public override void _ExitTree()
    {
        if (GodotObject.IsInstanceValid(_listViewport))
            _listViewport!.SlotTapped -= OnSlotTapped;
        base._ExitTree();
    }

    public override void _Notification(int what)
    {
        // In plate mode, any outside resize is snapped back to the plate size. Setting Size raises
        // another resize notification, but by then the sizes already match, so nothing is written
        // again.
        if (what == NotificationResized)
            EnforcePlateSize();
        if (what == NotificationVisibilityChanged && !IsVisibleInTree())
            HideFlowerHint();
    }

    private void EnforcePlateSize()
    {
        if (_layoutRoot is null || !GodotObject.IsInstanceValid(_layoutRoot))
            return;
        if (_portraitMode)
            return;
        var size = InventoryLayout.PresentsPlateSize;
        if (Size != size)
            Size = size;
        if (_layoutRoot.Size != size)
            _layoutRoot.Size = size;
    }

    private void ApplyLayoutMode()
    {
        // These nodes are created in _Ready, so calls made before it change nothing here.
        if (_plateBackground is null || !GodotObject.IsInstanceValid(_plateBackground)
            || _listViewport is null || !GodotObject.IsInstanceValid(_listViewport))
            return;

        _plateBackground.Visible = !_portraitMode;
        _listViewport.HorizontalLayout = _portraitMode && _portraitHorizontal;

        if (_portraitMode)
        {
            // Portrait mode keeps the current size but enforces at least 75 pixels on each axis.
            ApplyPortraitChromeSize(Mathf.Max(Size.X, 75f), Mathf.Max(Size.Y, 75f));
            return;
        }

        var plateSize = InventoryLayout.PresentsPlateSize;
        CustomMinimumSize = plateSize;
        Size = plateSize;
        // _layoutRoot is non-null here because _Ready creates it before the background and the
        // viewport that the guard above checks.
        _layoutRoot!.CustomMinimumSize = plateSize;
        _layoutRoot.Size = plateSize;

        _listViewport.Position = InventoryLayout.PresentsViewportOffset;
        _listViewport.CustomMinimumSize = InventoryLayout.PresentsViewportSize;
        _listViewport.Size = InventoryLayout.PresentsViewportSize;
    }

    public void Refresh()
    {
        if (!IsNodeReady() || _world is null)
            return;

        HideFlowerHint();
        ApplyLayoutMode();
        int viewportWidth = 0;
        // The width is counted in 77-pixel columns and rounded up: a width of 385 gives 5, and 300
        // gives 4 (3.9 rounded up). In every other case 0 is passed.
        if (_portraitHorizontal && Size.X > 1f)
            viewportWidth = Mathf.CeilToInt(Size.X / 77f);
        _listViewport!.Rebuild(_world.Flowers.Entries, viewportWidth);
    }

    private void OnSlotTapped(int index)
    {
        var slot = _listViewport!.GetSlot(index);
        // Taps on placeholders, or on indices with no slot, are ignored and leave the selection
        // unchanged.
        if (slot is null || slot.IsPlaceholder)
            return;

        // Leaves exactly the tapped slot selected.
        for (int i = 0; i < _listViewport.Slots.Count; i++)
            _listViewport.Slots[i].SetSelected(i == index);

        // On desktop PC a tap only selects the slot; no popup is shown.
        if (UiMetrics.IsDesktopPcPlatform())
            return;

        var document = slot.BuildHintDocument();
        // An empty hint document hides any popup left open from an earlier tap.
        if (document.Pieces.Count == 0)
        {
            _hintPopup!.HideHint();
            return;
        }

        _hintPopup!.ShowDocument(slot, document);
    }

    private void HideFlowerHint()
    {
        if (_hintPopup is not null && GodotObject.IsInstanceValid(_hintPopup))
            _hintPopup.HideHint();
        // Each slot is still checked on its own, because slots may already have been freed.
        if (_listViewport is null)
            return;
        foreach (var slot in _listViewport.Slots)
        {
            if (GodotObject.IsInstanceValid(slot))
                slot.SetSelected(false);
        }
    }

    /// <summary>
    /// IgnoreSize together with Keep draws the texture at its native pixel size from the top-left
    /// corner.
    /// </summary>
    private static TextureRect CreateNativeSizeTextureRect() => new()
    {
        MouseFilter = MouseFilterEnum.Ignore,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.Keep,
    };

    private static Texture2D? LoadPlateTexture()
    {
        // A missing plate only logs a warning and returns null, so the panel is still built
        // without a background.
        if (!ResourceLoader.Exists(PresentsPlateResource))
        {
            GD.PushWarning("InventoryFlowersPanel: подложка подарков не найдена (res://assets/ui/equipment/presents_panel.jpg).");
            return null;
        }
        // CacheMode.Reuse returns the already loaded resource if there is one.
        return ResourceLoader.Load<Texture2D>(PresentsPlateResource, null, ResourceLoader.CacheMode.Reuse);
    }
}

/// <summary>Иконки инвентаря из <c>client/assets/ui/inventory</c>.</summary>
public static class InventoryIconTextures
{
    private const string BasePath = "res://assets/ui/inventory/";

    private static Texture2D? _searchClear;
    private static Texture2D? _noSell;
    private static Texture2D? _favorite;

    /// <summary>Крестик очистки в поиске инвентаря.</summary>
    public static Texture2D SearchClear => _searchClear ??= LoadRequired("x_icon.png");
    public static Texture2D NoSell => _noSell ??= LoadRequired("nosell.png");
    public static Texture2D Favorite => _favorite ??= LoadRequired("favorite.png");

    /// <summary>
    /// Unlike the plate texture, a missing icon is an error and throws FileNotFoundException.
    /// </summary>
    private static Texture2D LoadRequired(string fileName)
    {
        string path = BasePath + fileName;
        if (!ResourceLoader.Exists(path))
            throw new System.IO.FileNotFoundException($"Inventory icon not found: {path}");
        return ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse);
    }
}
