/*
 * A floating panel that shows a two-column grid of round action items above a centred hint label,
 * placed next to an anchor control and as wide as a host control. Configure rebuilds the items
 * from entries. ToggleAt records the anchor and calls ShowMenu, which picks portrait or landscape
 * metrics, shows the panel and defers AlignToAnchor. AlignToAnchor then measures the height and
 * positions the panel in its parent's space. Item presses run the entry's action and may close the
 * menu, while long-press drags are re-raised as ItemLongPressDrag with the entry's panel id.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 直排紧凑动作菜单：两列布局，每项为圆图标 + 文字标签。
/// 选项列表由外部配置，可复用于后续其他入口。
/// </summary>
public partial class ActionLaunchMenuPanel : PanelContainer
{
    public const int ItemsPerRow = 2;
    public const float ItemCircleSize = 64f;
    public const float ItemGap = 8f;
    public const float ColumnGap = 6f;
    public const float RowGap = 6f;
    public const float PanelPadding = 14f;
    public const float AnchorGap = 10f;
    /// <summary>
    /// In landscape the row height equals the circle size; portrait scaling can make _rowHeight
    /// differ from it.
    /// </summary>
    public const float RowHeight = ItemCircleSize;
    public const float HintGap = 10f;
    public const int HintFontSize = 13;

    /// <summary>
    /// These working metrics start at landscape values and are overwritten by ApplyHostMetrics each
    /// time the menu opens.
    /// </summary>
    private float _circleSize = ItemCircleSize;
    private float _rowHeight = RowHeight;
    private int _captionFontSize = 14;
    private int _hintFontSize = HintFontSize;
    private bool _alignBelow;
    private bool _allowAboveHost;

    private static readonly Color HintColor = new(0.78f, 0.80f, 0.84f);

    private const int DefaultZIndex = 32;
    /// <summary>
    /// Portrait opening uses this higher z index so the menu draws above content that sits at the
    /// default of 32.
    /// </summary>
    private const int PortraitAboveWindowsZIndex = 70;

    private GridContainer _grid = null!;
    private Label _hint = null!;
    private Control? _anchor;
    private bool _isOpen;
    private readonly List<ActionLaunchMenuItem> _items = [];

    public bool IsOpen => _isOpen;
    public float CurrentCircleSize => _circleSize;

    public event Action<string, Vector2>? ItemLongPressDrag;

    public override void _Ready()
    {
        Visible = false;
        MouseFilter = Control.MouseFilterEnum.Ignore;
        // With relative z off, ZIndex is absolute rather than added to the parent's z index.
        ZAsRelative = false;
        ZIndex = DefaultZIndex;
        SetAnchorsPreset(Control.LayoutPreset.TopLeft);

        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.09f, 0.12f, 0.96f),
            BorderColor = new Color(0.28f, 0.32f, 0.38f),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            ContentMarginLeft = PanelPadding,
            ContentMarginRight = PanelPadding,
            ContentMarginTop = PanelPadding,
            ContentMarginBottom = PanelPadding,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
        });
        _grid = new GridContainer
        {
            MouseFilter = Control.MouseFilterEnum.Pass,
            Columns = ItemsPerRow,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        // Theme constants are integers, so the float gaps are truncated (6f becomes 6).
        _grid.AddThemeConstantOverride("h_separation", (int)ColumnGap);
        _grid.AddThemeConstantOverride("v_separation", (int)RowGap);

        var root = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Pass,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
        };
        root.AddThemeConstantOverride("separation", 10);
        AddChild(root);
        root.AddChild(_grid);

        _hint = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        ApplyHintFont();
        root.AddChild(_hint);
    }

    /// <summary>
    /// Old items are queued for freeing, so they stay in the grid until the end of the frame, but
    /// _items is cleared at once and only tracks the new ones. New items take the current metrics,
    /// i.e. those of the last opening mode.
    /// </summary>
    public void Configure(IReadOnlyList<ActionLaunchMenuEntry> entries)
    {
        foreach (var item in _items)
            item.QueueFree();
        _items.Clear();

        foreach (var entry in entries)
        {
            var item = new ActionLaunchMenuItem(entry);
            item.ApplyChrome(_circleSize, _rowHeight, _captionFontSize, ItemGap);
            // The lambda captures this iteration's entry, so each item activates its own entry.
            item.Pressed += () => OnItemPressed(entry);
            item.LongPressDrag += (_, globalPos) =>
                ItemLongPressDrag?.Invoke(entry.PanelId, globalPos);
            item.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            item.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            _grid.AddChild(item);
            _items.Add(item);
        }
    }

    public void RefreshLocalizedText()
    {
        foreach (var item in _items)
            item.RefreshLocalizedText();
        if (GodotObject.IsInstanceValid(_hint))
            _hint.Text = GameLocale.Tr("ACTION_MENU_DRAG_HINT");
    }

    /// <summary>
    /// isPanelOpen is called once per item with that item's PanelId; the item is highlighted when
    /// it returns true.
    /// </summary>
    public void RefreshActiveStates(Func<string, bool> isPanelOpen)
    {
        foreach (var item in _items)
            item.SetActive(isPanelOpen(item.Entry.PanelId));
    }

    /// <param name="portraitChrome">竖屏入口：放大 chrome（仍为横向规格 + 倍率）。</param>
    /// <param name="allowAboveHost">该宿主的菜单必须盖住其他宿主（浏览器参考 z=11）时置 true。</param>
    public void ToggleAt(
        Control anchor,
        Control boundsHost,
        bool alignBelow = false,
        bool portraitChrome = false,
        bool allowAboveHost = false)
    {
        // An open menu is closed whatever anchor is passed, so a second tap on any entry point
        // acts as a toggle.
        if (_isOpen)
        {
            HideMenu();
            return;
        }

        _anchor = anchor;
        ShowMenu(boundsHost, alignBelow, portraitChrome, allowAboveHost);
    }

    public void ShowMenu(
        Control boundsHost,
        bool alignBelow = false,
        bool portraitChrome = false,
        bool allowAboveHost = false)
    {
        // Returns silently when the node is not ready or the anchor is missing or freed; _isOpen
        // then stays false. HideMenu clears _anchor, so after closing, only ToggleAt can supply a
        // new one.
        if (!IsNodeReady() || _anchor == null || !GodotObject.IsInstanceValid(_anchor))
            return;

        _alignBelow = alignBelow;
        _allowAboveHost = allowAboveHost;
        ApplyHostMetrics(portraitChrome);
        ZIndex = portraitChrome ? PortraitAboveWindowsZIndex : DefaultZIndex;
        _isOpen = true;
        Visible = true;
        MoveToFront();
        // Positioning runs at idle time, after the current callbacks, using the boundsHost passed
        // here.
        Callable.From(() => AlignToAnchor(boundsHost)).CallDeferred();
    }

    /// <summary>竖屏按钮尺寸 ≈ 浏览器(landscape)图鉴按钮；PC 保持横向规格。</summary>
    private void ApplyHostMetrics(bool portrait)
    {
        if (portrait)
        {
            var scale = EntityStripPortraitLayout.ComputeLandscapeMatchScale();
            // The scale only ever enlarges the landscape sizes. At scale 2 the circle is 128, the
            // row is max(128, round(121.6)) = 128, the caption is 32 and the hint is 30. At scale
            // 0.8 everything stays at the minimums: a circle of 64 and fonts of 20 and 18.
            _circleSize = Mathf.Max(ItemCircleSize, Mathf.Round(ItemCircleSize * scale));
            _rowHeight = Mathf.Max(_circleSize, Mathf.Round(RowHeight * scale * 0.95f));
            _captionFontSize = Mathf.Max(20, Mathf.RoundToInt(16f * scale));
            _hintFontSize = Mathf.Max(18, Mathf.RoundToInt(15f * scale));
        }
        else
        {
            _circleSize = ItemCircleSize;
            _rowHeight = RowHeight;
            _captionFontSize = 14;
            _hintFontSize = HintFontSize;
        }

        ApplyHintFont();
        // Items are re-chromed on every open so that existing items follow a switch between
        // portrait and landscape.
        _grid.AddThemeConstantOverride("h_separation", (int)ColumnGap);
        _grid.AddThemeConstantOverride("v_separation", (int)RowGap);
        foreach (var item in _items)
            item.ApplyChrome(_circleSize, _rowHeight, _captionFontSize, ItemGap);
    }

    public void HideMenu()
    {
        _isOpen = false;
        Visible = false;
        _anchor = null;
    }

    /// <summary>
    /// A closed menu never contains the point, even though its last rect may still be stored.
    /// </summary>
    public bool ContainsGlobalPoint(Vector2 globalPoint) =>
        _isOpen && GetGlobalRect().HasPoint(globalPoint);

    private void OnItemPressed(ActionLaunchMenuEntry entry)
    {
        entry.OnActivate();
        if (entry.CloseMenuOnActivate)
            HideMenu();
    }

    private void AlignToAnchor(Control boundsHost)
    {
        if (_anchor == null || !GodotObject.IsInstanceValid(_anchor))
            return;

        // Text is refreshed before measuring so the hint height reflects the current language.
        RefreshLocalizedText();

        var anchorRect = _anchor.GetGlobalRect();
        var hostRect = boundsHost.GetGlobalRect();
        // Both rects are global, so a Control parent is needed to convert them into the panel's
        // offset space.
        if (GetParent() is not Control menuParent)
            return;

        // The inverse of the parent's canvas transform maps global points into the parent's local
        // coordinates.
        var parentInv = menuParent.GetGlobalTransformWithCanvas().AffineInverse();
        var anchorTopLeft = parentInv * anchorRect.Position;
        var hostTopLeft = parentInv * hostRect.Position;

        // The width is the host's width, and x is the host's left edge, not the anchor's.
        var panelWidth = hostRect.Size.X;
        var panelHeight = MeasurePanelHeight(panelWidth);
        CustomMinimumSize = new Vector2(panelWidth, panelHeight);
        Size = CustomMinimumSize;

        var x = hostTopLeft.X;
        // Below the anchor means the anchor's bottom edge plus a 10-pixel gap.
        float y = _alignBelow
            ? anchorTopLeft.Y + _anchor.Size.Y + AnchorGap
            : PlaceAboveAnchor(anchorTopLeft.Y, hostTopLeft.Y, panelHeight);

        SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        OffsetLeft = x;
        OffsetTop = y;
        OffsetRight = x + panelWidth;
        OffsetBottom = y + panelHeight;

        // The text is refreshed a second time on the next idle pass, after this resize has taken
        // effect.
        Callable.From(RefreshLocalizedText).CallDeferred();
    }

    /// <summary>
    /// 优先贴在入口上方；空间不足时顶边对齐 host（除非 <see cref="_allowAboveHost"/>）。
    /// </summary>
    private float PlaceAboveAnchor(float anchorTop, float hostTop, float panelHeight)
    {
        // Worked example: with anchorTop 300, hostTop 50 and height 200, preferred is 90, the
        // minimum is 54, and 90 is returned. The minimum is 4 pixels below the host top, or 4
        // pixels in parent space when _allowAboveHost is set.
        var preferredY = anchorTop - AnchorGap - panelHeight;
        var minTop = _allowAboveHost ? 4f : hostTop + 4f;
        if (preferredY < minTop)
            preferredY = minTop;
        if (preferredY + panelHeight > anchorTop - AnchorGap)
            preferredY = anchorTop - AnchorGap - panelHeight;
        return preferredY;
    }

    private float MeasurePanelHeight(float panelWidth)
    {
        // An empty menu still reserves one row. With five items there are ceil(2.5) = 3 rows,
        // giving a grid of 3×64 + 2×6 = 204 in landscape.
        var rowCount = _items.Count <= 0
            ? 1
            : Mathf.CeilToInt(_items.Count / (float)ItemsPerRow);
        const float panelPadding = PanelPadding * 2f;
        var gridHeight = rowCount * _rowHeight + (rowCount - 1) * RowGap;

        // The grid, the 10-pixel gap, the hint and 28 pixels of top and bottom padding together
        // make the height.
        return gridHeight + HintGap + MeasureHintHeight(panelWidth) + panelPadding;
    }

    private float MeasureHintHeight(float panelWidth)
    {
        if (!GodotObject.IsInstanceValid(_hint))
            return 0f;

        // The inner width is kept at least 1 pixel so that wrapping never gets zero or negative
        // space.
        var innerWidth = Mathf.Max(1f, panelWidth - PanelPadding * 2f);
        _hint.CustomMinimumSize = new Vector2(innerWidth, 0f);

        var font = _hint.GetThemeDefaultFont();
        // Without a font or text, one line at the hint font size is the estimate.
        if (font == null || string.IsNullOrEmpty(_hint.Text))
            return _hintFontSize;

        var size = font.GetMultilineStringSize(
            _hint.Text,
            HorizontalAlignment.Center,
            innerWidth,
            _hintFontSize);
        var measured = Mathf.Ceil(size.Y);

        // Text taller than 1.3 times the font size has wrapped, so the Label's line_spacing is
        // added once.
        if (size.Y > _hintFontSize * 1.3f)
            measured += _hint.GetThemeConstant("line_spacing", "Label");

        // The measured height is written back as a minimum so the Label reserves exactly what the
        // panel budgeted.
        _hint.CustomMinimumSize = new Vector2(innerWidth, measured);
        return measured;
    }

    private void ApplyHintFont()
    {
        if (!GodotObject.IsInstanceValid(_hint))
            return;

        // The hint's font size follows the current metrics; it is re-applied on each open by
        // ApplyHostMetrics.
        _hint.AddThemeFontSizeOverride("font_size", _hintFontSize);
        _hint.AddThemeColorOverride("font_color", HintColor);
    }
}
