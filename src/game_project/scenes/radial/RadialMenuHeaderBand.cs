/*
 * Builds a framed title-and-subtitle band and sizes and places it beside the radial wheel from a
 * header, the wheel centre and the viewport size. _Ready creates the node tree once, and it must
 * run before Apply, because until then the label and panel fields are unset. Apply hides the band
 * for a null or empty header. Otherwise it fills the labels, chooses a width, sets the subtitle's
 * wrap and scroll mode, sizes the band from the panel's minimum size and places it above or below
 * the wheel. For scrollable hints, a deferred second pass shrinks the scroll area to the wrapped
 * text and places the band again.
 */
using Godot;

namespace BeldeVex.Scenes.Radial;

/// <summary>
/// Optional title + subtitle above (or below) the radial wheel.
/// Title: single line. Subtitle: word-wrap; scrollable mode for long hints.
/// </summary>
public partial class RadialMenuHeaderBand : Control
{
    /// <summary>
    /// The scrollable hint's viewport height is the smaller of this share of viewport height and
    /// ScrollableHintMaxHeight; a 1000 px tall viewport gives 380 px before that cap.
    /// </summary>
    private const float ScrollableHintViewportFraction = 0.38f;

    private static float ScrollableHintMaxHeight =>
        BeldeVex.UI.PortraitUi.Px(280f);

    /// <summary>
    /// Kept so the deferred height clamp can place the band using the centre from the latest Apply.
    /// </summary>
    private Vector2 _lastCenterLocal;

    private PanelContainer _panel = null!;
    private Label _titleLabel = null!;
    private RadialHintScroll? _subtitleScroll;
    private bool _hintScrollable;
    private Label _levelsLabel = null!;

    /// <summary>
    /// The tree is Panel, then MarginContainer, then VBox holding the title label and the scroll
    /// container, which wraps the subtitle label; every node ignores the mouse until Apply switches
    /// input for scrollable hints.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;

        _panel = new PanelContainer { Name = "Panel" };
        _panel.MouseFilter = MouseFilterEnum.Ignore;
        _panel.AddThemeStyleboxOverride("panel", CreatePanelStyle());
        AddChild(_panel);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", RadialMenuTheme.HeaderPaddingH);
        margin.AddThemeConstantOverride("margin_right", RadialMenuTheme.HeaderPaddingH);
        margin.AddThemeConstantOverride("margin_top", RadialMenuTheme.HeaderPaddingV);
        margin.AddThemeConstantOverride("margin_bottom", RadialMenuTheme.HeaderPaddingV);
        margin.MouseFilter = MouseFilterEnum.Ignore;
        _panel.AddChild(margin);

        var lines = new VBoxContainer();
        lines.Alignment = BoxContainer.AlignmentMode.Center;
        lines.MouseFilter = MouseFilterEnum.Ignore;
        lines.AddThemeConstantOverride("separation", RadialMenuTheme.HeaderLineSeparation);
        margin.AddChild(lines);

        _titleLabel = CreateLabel(RadialMenuTheme.HeaderTitleFontSize);
        _subtitleScroll = new RadialHintScroll { Name = "SubtitleScroll", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _levelsLabel = CreateLabel(RadialMenuTheme.HeaderSubtitleFontSize);
        _levelsLabel.Modulate = RadialMenuTheme.HeaderSubtitleColor;
        _levelsLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _subtitleScroll.AddChild(_levelsLabel);
        lines.AddChild(_titleLabel);
        lines.AddChild(_subtitleScroll);
    }

    public void Apply(RadialMenuHeader? header, Vector2 centerLocal, Vector2 viewportSize)
    {
        // A null or empty header only hides the band; the labels keep their earlier text.
        if (header is not { IsEmpty: false } h)
        {
            Visible = false;
            return;
        }

        var scrollableHint = h.ScrollableSubtitle;
        _hintScrollable = scrollableHint;
        ApplyHintInputCapture(scrollableHint);
        _lastCenterLocal = centerLocal;
        var maxWidth = ComputeMaxWidth(centerLocal, viewportSize, wideHint: scrollableHint);

        _titleLabel.Text = h.Title ?? "";
        _titleLabel.Visible = !string.IsNullOrWhiteSpace(h.Title);

        _levelsLabel.Text = h.Subtitle ?? "";
        _levelsLabel.Visible = !string.IsNullOrWhiteSpace(h.Subtitle);
        // The scroll container is shown only when there is a subtitle to hold.
        _subtitleScroll!.Visible = _levelsLabel.Visible;

        if (_levelsLabel.Visible)
        {
            // These settings replace CreateLabel's single-line, clipped, ellipsis style so the
            // subtitle wraps at word boundaries.
            _levelsLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _levelsLabel.ClipText = false;
            _levelsLabel.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
            // The subtitle's minimum width is 8 below the band width, floored at 1; a maxWidth of
            // 300 gives 292.
            _levelsLabel.CustomMinimumSize = new Vector2(Mathf.Max(1f, maxWidth - 8f), 0f);

            if (scrollableHint)
            {
                // At first the scroll area takes the full cap, and ClampScrollableHintHeight later
                // shrinks it to fit short text.
                var viewH = Mathf.Min(ScrollableHintMaxHeight, viewportSize.Y * ScrollableHintViewportFraction);
                _subtitleScroll.CustomMinimumSize = new Vector2(maxWidth, viewH);
                _subtitleScroll.ClipContents = true;
                _subtitleScroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
            }
            else
            {
                _subtitleScroll.CustomMinimumSize = new Vector2(maxWidth, 0f);
                _subtitleScroll.ClipContents = false;
                _subtitleScroll.VerticalScrollMode = ScrollContainer.ScrollMode.Disabled;
            }
        }

        _titleLabel.CustomMinimumSize = new Vector2(maxWidth, 0f);
        Visible = true;
        // ResetSize lets the panel shrink back to its minimum, so the size read next comes from
        // the current content rather than from an earlier, larger layout.
        _panel.ResetSize();

        var band = _panel.GetCombinedMinimumSize();
        if (band.X < maxWidth)
            band.X = maxWidth;
        Size = band;
        CustomMinimumSize = band;
        Position = ComputeBandPosition(centerLocal, band, viewportSize);

        if (scrollableHint && _levelsLabel.Visible)
            Callable.From(() => ClampScrollableHintHeight(maxWidth, viewportSize)).CallDeferred();
    }

    /// <summary>
    /// Sets the scroll height to the text height, capped at the same viewport limit as Apply; with
    /// a 20 px line height and 3 lines the text needs 60 plus twice HeaderPaddingV. It then resizes
    /// and places the band the same way Apply does.
    /// </summary>
    private void ClampScrollableHintHeight(float maxWidth, Vector2 viewportSize)
    {
        // The deferred call can run after these nodes are freed, so it stops if either one is
        // gone.
        if (!GodotObject.IsInstanceValid(_levelsLabel) || !GodotObject.IsInstanceValid(_subtitleScroll))
            return;
        var viewH = Mathf.Min(ScrollableHintMaxHeight, viewportSize.Y * ScrollableHintViewportFraction);
        var lineH = _levelsLabel.GetLineHeight();
        // The line count is held at one or more, so an empty layout still reserves one line.
        var lines = Mathf.Max(1, _levelsLabel.GetLineCount());
        var textH = lines * lineH + RadialMenuTheme.HeaderPaddingV * 2f;
        var scrollH = Mathf.Min(textH, viewH);

        _subtitleScroll!.CustomMinimumSize = new Vector2(maxWidth, scrollH);
        _subtitleScroll.ClipContents = true;

        _panel.ResetSize();
        var band = _panel.GetCombinedMinimumSize();
        if (band.X < maxWidth)
            band.X = maxWidth;
        Size = band;
        CustomMinimumSize = band;
        Position = ComputeBandPosition(_lastCenterLocal, band, viewportSize);
    }

    /// <summary>
    /// The band goes above the wheel when that keeps its top at or below the edge margin, and below
    /// the wheel otherwise. For example, with a centre at Y 400, radius 150, gap 10 and a band 60
    /// high, the top is 180, so the band goes above. It is then centred on the wheel horizontally
    /// and clamped inside the margins on both axes.
    /// </summary>
    private static Vector2 ComputeBandPosition(Vector2 centerLocal, Vector2 bandSize, Vector2 viewportSize)
    {
        var margin = RadialMenuTheme.ScreenEdgeMargin;
        var outerR = RadialMenuTheme.SectorOuterRadius;
        var above = centerLocal.Y - outerR - RadialMenuTheme.HeaderGap - bandSize.Y;
        var below = centerLocal.Y + outerR + RadialMenuTheme.HeaderGap;
        var y = above >= margin ? above : below;
        var x = Mathf.Clamp(
            centerLocal.X - bandSize.X * 0.5f,
            margin,
            viewportSize.X - margin - bandSize.X);
        y = Mathf.Clamp(y, margin, viewportSize.Y - margin - bandSize.Y);
        return new Vector2(x, y);
    }

    /// <summary>
    /// Labels start as centred single lines that clip with an ellipsis, in the header title colour,
    /// and they ignore the mouse.
    /// </summary>
    private static Label CreateLabel(int fontSize)
    {
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.Off,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", RadialMenuTheme.HeaderTitleColor);
        label.MouseFilter = MouseFilterEnum.Ignore;
        return label;
    }

    private static float ComputeMaxWidth(Vector2 centerLocal, Vector2 viewportSize, bool wideHint)
    {
        var margin = RadialMenuTheme.ScreenEdgeMargin;
        // This is twice the distance to the nearer side margin, so a band centred on the wheel
        // stays on screen; a centre X of 200 with a margin of 20 gives 360.
        var screenW = Mathf.Min(centerLocal.X - margin, viewportSize.X - margin - centerLocal.X) * 2f;
        var wheelW = RadialMenuTheme.SectorOuterRadius * 2f;
        // Wide hints may reach the wheel width plus 120 scaled pixels, capped at 420 scaled
        // pixels; other headers are held to the wheel width and HeaderMaxWidth.
        var cap = wideHint ? BeldeVex.UI.PortraitUi.Px(420f) : RadialMenuTheme.HeaderMaxWidth;
        if (wideHint)
        {
            return Mathf.Clamp(Mathf.Min(screenW, wheelW + BeldeVex.UI.PortraitUi.Px(120f)),
                RadialMenuTheme.HeaderMinWidth, cap);
        }

        return Mathf.Clamp(Mathf.Min(screenW, wheelW), RadialMenuTheme.HeaderMinWidth, cap);
    }

    /// <summary>Scrollable hints capture mouse input; other headers stay click-through.</summary>
    private void ApplyHintInputCapture(bool scrollable)
    {
        // The root and the panel get the same filter, so a scrollable hint takes drag and wheel
        // input anywhere on the band.
        var filter = scrollable
            ? MouseFilterEnum.Stop
            : MouseFilterEnum.Ignore;
        MouseFilter = filter;
        _panel.MouseFilter = filter;
    }

    /// <summary>
    /// This is the same test as BlocksDismissAt, so a hidden band contains no point.
    /// </summary>
    public bool ContainsCanvasPoint(Vector2 canvasGlobal) => BlocksDismissAt(canvasGlobal);

    /// <summary>
    /// True when the band is visible and the point lies inside it.
    /// </summary>
    public bool BlocksDismissAt(Vector2 canvasGlobal)
    {
        return Visible && GetGlobalRect().HasPoint(canvasGlobal);
    }

    private static StyleBoxFlat CreatePanelStyle() =>
        new()
        {
            BgColor = RadialMenuTheme.HeaderBackground,
            BorderColor = RadialMenuTheme.HeaderBorder,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            ContentMarginLeft = 0f,
            ContentMarginRight = 0f,
            ContentMarginTop = 0f,
            ContentMarginBottom = 0f,
        };
}
