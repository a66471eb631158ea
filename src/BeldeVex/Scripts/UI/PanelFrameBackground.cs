using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Draws the player info panel chrome: perimeter pan_*.jpg tiles + a center fill.
/// Mirrors the CSS border-image trick from the reference UI (1px seam overlap).
/// </summary>
public partial class PanelFrameBackground : Control
{
    public float DecorScaleFactor { get; set; } = 1f;

    /// <summary>Popup frame sizing — matches game menu art / gear popup (PopupMenu.tscn).</summary>
    public bool UsePopupDecorReference { get; set; }

    private PanelFrameMetrics _metrics;
    private UiResizeCoalescer? _resizeCoalescer;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        TextureFilter = TextureFilterEnum.Linear;
        _resizeCoalescer = new UiResizeCoalescer(this, ApplyLayoutMetrics);
        CallDeferred(MethodName.OnLayoutChanged);
    }

    public override void _EnterTree()
    {
        GodotSignalUtil.ConnectIfMissing(this, SignalName.Resized, Callable.From(OnLayoutChanged));
        var viewport = GetViewport();
        if (viewport != null)
            GodotSignalUtil.ConnectIfMissing(viewport, Viewport.SignalName.SizeChanged, Callable.From(OnLayoutChanged));
    }

    public override void _ExitTree()
    {
        GodotSignalUtil.DisconnectIfConnected(this, SignalName.Resized, Callable.From(OnLayoutChanged));
        var viewport = GetViewport();
        if (viewport != null)
            GodotSignalUtil.DisconnectIfConnected(viewport, Viewport.SignalName.SizeChanged, Callable.From(OnLayoutChanged));
    }

    private void OnLayoutChanged()
    {
        _resizeCoalescer?.Request();
    }

    private void ApplyLayoutMetrics()
    {
        var fallback = PanelFrameMetrics.FrameFallbackSize(this);
        _metrics = UsePopupDecorReference
            ? PanelFrameMetrics.ComputeForPopup(Size, fallback, this)
            : PanelFrameMetrics.Compute(Size, fallback, DecorScaleFactor, this);
        QueueRedraw();
    }

    public PanelFrameMetrics GetMetrics()
    {
        if (_metrics.Width <= 0 || _metrics.Height <= 0)
        {
            var fallback = PanelFrameMetrics.FrameFallbackSize(this);
            _metrics = UsePopupDecorReference
                ? PanelFrameMetrics.ComputeForPopup(Size, fallback, this)
                : PanelFrameMetrics.Compute(Size, fallback, DecorScaleFactor, this);
        }
        return _metrics;
    }

    public override void _Draw()
    {
        var m = GetMetrics();
        PanelFramePainter.Paint(this, m);
    }
}

public readonly struct PanelFrameMetrics
{
    public int Width { get; init; }
    public int Height { get; init; }
    public float Scale { get; init; }
    public int Left { get; init; }
    public int Right { get; init; }
    public int Top { get; init; }
    public int Bottom { get; init; }

    public int InnerWidth => Mathf.Max(0, Width - Left - Right);
    public int InnerHeight => Mathf.Max(0, Height - Top - Bottom);
    public int InnerX => Left;
    public int InnerY => Top;

    /// <summary>Nearest sized ancestor window, else the visible viewport, else the design size.</summary>
    public static Vector2 FrameFallbackSize(Control host)
    {
        for (Node node = host; node != null; node = node.GetParent())
        {
            if (node is Window window && window.Size.X > 1 && window.Size.Y > 1)
                return window.Size;
        }

        var viewport = host.GetViewport();
        var visibleSize = viewport == null ? Vector2.Zero : viewport.GetVisibleRect().Size;
        if (visibleSize.X > 1f && visibleSize.Y > 1f)
            return visibleSize;
        return UiMetrics.DesignSize;
    }

    public static PanelFrameMetrics Compute(Vector2 panelSize, Vector2 fallbackSize, float decorScaleFactor = 1f, Control host = null)
    {
        var hasSize = panelSize.X > 1f && panelSize.Y > 1f;
        int width = Mathf.RoundToInt(hasSize ? panelSize.X : fallbackSize.X);
        int height = Mathf.RoundToInt(hasSize ? panelSize.Y : fallbackSize.Y);
        if (width <= 0)
            width = (int)UiMetrics.DesignSize.X;
        if (height <= 0)
            height = (int)UiMetrics.DesignSize.Y;

        var resolvedSize = new Vector2(width, height);
        float scale = ResolveScale(resolvedSize, fallbackSize, decorScaleFactor);
        return Build(width, height, scale);
    }

    private static float ResolveScale(Vector2 resolvedSize, Vector2 fallbackSize, float decorScaleFactor)
    {
        // Desktop: ONE fixed frame length in pixels, every screen, so the exterior is
        // pixel-identical everywhere. Any asset that carries a size baked at one resolution
        // (hp/mp bars, icons) scales with this frame AND with UiMetrics.DesignScale (derived
        // from UiMetrics.DesignSize), so relative proportions — and therefore the art — are
        // preserved. Mobile / bigger desktops keep the proportional path to fill the screen.
        if (UiMetrics.IsDesktopPcPlatform())
            return PanelFrameLayout.DesktopFrameScale * decorScaleFactor;
        return PanelFrameLayout.GetScale(resolvedSize, fallbackSize) * decorScaleFactor;
    }

    /// <summary>Inventory / stats / quests / world map — matches PopupMenu.tscn frame size.</summary>
    public static PanelFrameMetrics ComputeForPopup(Vector2 panelSize, Vector2 fallbackSize, Node host = null)
    {
        int width = Mathf.RoundToInt(panelSize.X > 0f ? panelSize.X : fallbackSize.X);
        int height = Mathf.RoundToInt(panelSize.Y > 0f ? panelSize.Y : fallbackSize.Y);
        if (width <= 0)
            width = (int)UiMetrics.DesignSize.X;
        if (height <= 0)
            height = (int)UiMetrics.DesignSize.Y;
        // Desktop: identical fixed frame scale to the player HUD / game menu so every
        // popup window's outer shell matches pixel-for-pixel (window size differs by design).
        float scale = UiMetrics.IsDesktopPcPlatform()
            ? PanelFrameLayout.DesktopFrameScale
            : PanelFrameLayout.GetPopupFrameScale(fallbackSize, host);
        return Build(width, height, scale);
    }

    private static PanelFrameMetrics Build(int width, int height, float scale)
    {
        int left = Mathf.RoundToInt(PanelFrameLayout.LeftWidth * scale);
        int right = Mathf.RoundToInt(PanelFrameLayout.RightWidth * scale);
        int top = Mathf.RoundToInt(PanelFrameLayout.TopHeight * scale);
        int bottom = Mathf.RoundToInt(PanelFrameLayout.BottomHeight * scale);

        left = Mathf.Clamp(left, 0, width / 3);
        right = Mathf.Clamp(right, 0, width - left);

        // Desktop: keep the full authored top band even if the frame renders shorter than
        // the art (popups). Other platforms clamp to a third so thin windows stay usable.
        if (!UiMetrics.IsDesktopPcPlatform())
            top = Mathf.Clamp(top, 0, height / 3);
        else if (top > height)
            top = height;
        bottom = Mathf.Clamp(bottom, 0, Mathf.Max(0, height - top));

        if (left + right > width)
            right = Mathf.Max(0, width - left);
        if (top + bottom > height)
            bottom = Mathf.Max(0, height - top);

        return new PanelFrameMetrics
        {
            Width = width,
            Height = height,
            Scale = scale,
            Left = left,
            Right = right,
            Top = top,
            Bottom = bottom
        };
    }
}
