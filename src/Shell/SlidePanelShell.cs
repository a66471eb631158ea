/*
 * Builds a game-window frame around one content control: a header with title and close button,
 * three corner decorations, and a margin that insets the content. The frame is built once, either
 * in _Ready or earlier when SetTitle or SetContent is called before the node is ready. Panel
 * resizes and viewport size changes are passed to a UiResizeCoalescer, which calls back into
 * RefreshLayout; that re-runs the manual layout and notifies resize-aware content. Pressing the
 * header starts a native window drag only when the panel is hosted in a separate, borderless OS
 * window. The close button only emits CloseRequested, so whoever hosts the panel decides what
 * closing means.
 */
using Godot;
using BeldeVex.Autoload;

namespace BeldeVex.UI;

public partial class SlidePanelShell : PanelContainer
{
    private Label _titleLabel = null!;
    private Control _contentSlot = null!;
    private TextureButton _closeButton = null!;
    private Control _headerBand = null!;
    private MarginContainer _contentMargin = null!;
    /// <summary>
    /// Created in _Ready, so it is still null for resize signals that arrive after _EnterTree but
    /// before _Ready; OnChromeLayoutChanged uses ?. to skip those.
    /// </summary>
    private UiResizeCoalescer _resizeCoalescer = null!;
    private NinePatchRect _gameHeader = null!;
    private TextureRect _cornerLeftTop = null!;
    private TextureRect _cornerLeftBottom = null!;
    private TextureRect _cornerRightBottom = null!;
    private Control _closeTouch = null!;

    [Signal]
    public delegate void CloseRequestedEventHandler();

    public override void _Ready()
    {
        // BuildChrome returns at once if SetTitle or SetContent already built the chrome before
        // the node was ready.
        BuildChrome();
        _resizeCoalescer = new UiResizeCoalescer(this, RefreshLayout);
        // Deferred so the layout runs after the container has been sized; LayoutGameWindow exits
        // early while either size axis is below 1.
        CallDeferred(MethodName.ApplyScaledChromeInsets);
    }

    public override void _EnterTree()
    {
        // The panel's own Resized and the viewport's SizeChanged both feed one handler, which only
        // queues a refresh.
        GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.Resized, Callable.From(OnChromeLayoutChanged));
        if (GetViewport() != null)
            GodotSignalUtil.ConnectIfMissing(GetViewport(), Viewport.SignalName.SizeChanged, Callable.From(OnChromeLayoutChanged));
    }

    public override void _ExitTree()
    {
        // Mirrors _EnterTree so the viewport stops calling into a panel that has left the tree.
        GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.Resized, Callable.From(OnChromeLayoutChanged));
        if (GetViewport() != null)
            GodotSignalUtil.DisconnectIfConnected(GetViewport(), Viewport.SignalName.SizeChanged, Callable.From(OnChromeLayoutChanged));
    }

    public void SetTitle(string title)
    {
        EnsureChrome();
        _titleLabel.Text = title;
    }

    public void PlayTransitionIn() => SlidePanelTransitions.PlayIn(this);

    /// <summary>
    /// Null when the slot is empty or its first child is not a Control.
    /// </summary>
    public Control? ContentControl =>
        _contentSlot != null && _contentSlot.GetChildCount() > 0
            ? _contentSlot.GetChild(0) as Control
            : null;

    public void SetContent(Control content)
    {
        EnsureChrome();
        // Earlier content is queued for freeing, so the slot is meant to hold one content control.
        ClearContentSlot();
        // Full-rect anchors and expand-fill make the content fill the slot inside the margin
        // insets.
        content.SetAnchorsPreset(LayoutPreset.FullRect);
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        content.SizeFlagsVertical = SizeFlags.ExpandFill;
        _contentSlot.AddChild(content);
    }

    private void EnsureChrome()
    {
        // Lets callers set title or content before the node enters the tree without hitting null
        // fields.
        if (!IsNodeReady())
            BuildChrome();
    }

    private void ClearContentSlot()
    {
        foreach (var child in _contentSlot.GetChildren())
            if (child is Node node)
                node.QueueFree();
    }

    private void BuildChrome()
    {
        // The close button serves as the marker that chrome exists, which keeps a second call from
        // adding duplicate children.
        if (_closeButton != null && GodotObject.IsInstanceValid(_closeButton)) return;

        BuildGameWindowChrome();
    }

    private void OnHeaderGuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouse || !mouse.Pressed || mouse.ButtonIndex != MouseButton.Left)
            return;
        if (!NativeWindowDragEnabled())
            return;
        if (GetParent() is Window hostWindow)
            hostWindow.StartDrag();
        // Consumes the press so it does not reach controls behind the header.
        AcceptEvent();
    }

    private bool NativeWindowDragEnabled()
    {
        if (GetParent() is not Window hostWindow)
            return false;
        var tree = GetTree();
        var rootWindow = tree?.Root;
        // True only when the parent Window is not the root, the root does not embed subwindows (so
        // the host is its own OS window), and the host is borderless, meaning it has no OS title
        // bar to drag by.
        return rootWindow != null
            && !ReferenceEquals(hostWindow, rootWindow)
            && !rootWindow.GuiEmbedSubwindows
            && hostWindow.Borderless;
    }

    private void OnChromeLayoutChanged()
    {
        _resizeCoalescer?.Request();
    }

    public void RefreshLayout()
    {
        if (!IsNodeReady()) return;
        ApplyScaledChromeInsets();

        if (_contentSlot == null || !GodotObject.IsInstanceValid(_contentSlot)) return;
        foreach (var child in _contentSlot.GetChildren())
        {
            // Only direct children of the slot are notified.
            if (child is IUiResizeAware aware)
                aware.OnUiResize();
        }
    }

    private void ApplyScaledChromeInsets()
    {
        if (_contentMargin == null || !GodotObject.IsInstanceValid(_contentMargin))
            return;

        LayoutGameWindow();
    }

    private void BuildGameWindowChrome()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // An empty stylebox stops the panel drawing a background; the frame added below supplies
        // the visuals.
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        ClipContents = false;
        // Cleared here; LayoutGameWindow picks the portrait theme or null on each layout pass.
        Theme = null;

        var frame = WindowUi.CreateFrame();
        frame.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(frame);

        // A plain Control rather than a container, so LayoutGameWindow positions the header, close
        // area and corners by hand; children added after _contentMargin draw above the content.
        var root = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(root);

        _contentMargin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        _contentMargin.SetAnchorsPreset(LayoutPreset.FullRect);
        root.AddChild(_contentMargin);
        _contentSlot = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        _contentMargin.AddChild(_contentSlot);

        // Left and right patch margins of 24 keep the header's end caps from stretching.
        _gameHeader = new NinePatchRect
        {
            Texture = WindowUi.Header,
            PatchMarginLeft = 24,
            PatchMarginRight = 24,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        root.AddChild(_gameHeader);

        // Overlays the header to catch drag presses; its mouse filter is switched in
        // LayoutGameWindow.
        _headerBand = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _headerBand.GuiInput += OnHeaderGuiInput;
        root.AddChild(_headerBand);

        _titleLabel = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _titleLabel.AddThemeFontOverride("font", LoginDesign.ScExtraBold);
        _titleLabel.AddThemeFontSizeOverride("font_size", 25);
        _titleLabel.AddThemeColorOverride("font_color", WindowUi.TitleColor);
        _titleLabel.AddThemeColorOverride("font_shadow_color", Colors.Black);
        _titleLabel.AddThemeConstantOverride("shadow_offset_x", 0);
        _titleLabel.AddThemeConstantOverride("shadow_offset_y", 2);
        _headerBand.AddChild(_titleLabel);

        // A 48x48 holder that positions the 42x42 close button inside it.
        _closeTouch = new Control { MouseFilter = MouseFilterEnum.Ignore };
        root.AddChild(_closeTouch);

        _closeButton = new TextureButton
        {
            TooltipText = GameLocale.Tr("OPTIONS_CLOSE"),
            TextureNormal = WindowUi.CloseNormal,
            TextureHover = WindowUi.CloseHover,
            TexturePressed = WindowUi.ClosePressed,
            TextureDisabled = WindowUi.CloseDisabled,
            StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
            IgnoreTextureSize = true,
            MouseFilter = MouseFilterEnum.Stop,
        };
        _closeButton.Pressed += () =>
        {
            EmitSignal(SignalName.CloseRequested);
        };
        _closeTouch.AddChild(_closeButton);

        _cornerLeftTop = CreateCorner(false, false);
        _cornerLeftBottom = CreateCorner(false, true);
        _cornerRightBottom = CreateCorner(true, true);
        root.AddChild(_cornerLeftTop);
        root.AddChild(_cornerLeftBottom);
        root.AddChild(_cornerRightBottom);

        // The first pass may do nothing if the panel has no size yet; the deferred call in _Ready
        // repeats it.
        LayoutGameWindow();
    }

    private static TextureRect CreateCorner(bool flipH, bool flipV) => new()
    {
        Texture = WindowUi.Corner,
        FlipH = flipH,
        FlipV = flipV,
        MouseFilter = MouseFilterEnum.Ignore,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.Scale,
        CustomMinimumSize = new Vector2(28f, 28f),
    };

    /// <summary>
    /// Worked example for w = 400: the header sits at (5, 5) with size 390x48, the title gets 390 -
    /// 68 = 322 px, closeRight is 390, and the close holder sits at x = 346, spanning 346 to 394.
    /// </summary>
    private void LayoutGameWindow()
    {
        if (GetParent() is Window)
            PortraitUi.ApplyPopupWindowFill(this);
        Theme = PortraitUi.IsPortraitLayout(this) ? PortraitUi.WindowTheme : null;
        var w = Size.X;
        var h = Size.Y;
        // Margins, header and corners are left untouched while the panel is unsized.
        if (w < 1f || h < 1f) return;

        const int contentInsetX = 23;
        // A top inset of 65 clears the header, which ends at 5 + 48 = 53.
        const int contentInsetTop = 65;
        const int contentInsetBottom = 17;
        _contentMargin.AddThemeConstantOverride("margin_left", contentInsetX);
        _contentMargin.AddThemeConstantOverride("margin_top", contentInsetTop);
        _contentMargin.AddThemeConstantOverride("margin_right", contentInsetX);
        _contentMargin.AddThemeConstantOverride("margin_bottom", contentInsetBottom);

        const int headerInset = 5;
        var headerX = headerInset;
        var headerWidth = Mathf.Max(0f, w - (headerInset * 2f));
        _gameHeader.Position = new Vector2(headerX, headerInset);
        _gameHeader.Size = new Vector2(headerWidth, 48f);
        _headerBand.Position = _gameHeader.Position;
        _headerBand.Size = _gameHeader.Size;
        // The band catches clicks only when a native drag is possible; otherwise presses pass
        // through it.
        _headerBand.MouseFilter = NativeWindowDragEnabled()
            ? MouseFilterEnum.Stop
            : MouseFilterEnum.Ignore;
        _titleLabel.Position = new Vector2(20f, 0f);
        // Subtracts the 20 px left offset and a 48 px area on the right, where the close button
        // sits.
        _titleLabel.Size = new Vector2(Mathf.Max(0f, headerWidth - 20f - 48f), 48f);
        var closeRight = w - headerInset - 5f;
        var closeX = closeRight - 6f - 38f;
        _closeTouch.Position = new Vector2(closeX, 5f);
        _closeTouch.Size = new Vector2(38f + 10f, 38f + 10f);
        const float closeInset = 3f;
        // Inset 3 px inside the 48 px holder, so the 42 px button leaves a 3 px border on every
        // side.
        _closeButton.Position = new Vector2(closeInset, closeInset);
        _closeButton.Size = new Vector2(38f + 4f, 38f + 4f);

        // The top-right corner is left out because the close button occupies it; for h = 300 the
        // bottom corners sit at y = 266.
        PlaceCorner(_cornerLeftTop, 6f, 6f);
        PlaceCorner(_cornerLeftBottom, 6f, h - 6f - 28f);
        PlaceCorner(_cornerRightBottom, w - 6f - 28f, h - 6f - 28f);
    }

    private static void PlaceCorner(TextureRect corner, float x, float y)
    {
        // The size is reset on every pass to the same 28 px as the corner's minimum size.
        corner.Position = new Vector2(x, y);
        corner.Size = new Vector2(28f, 28f);
    }
}
