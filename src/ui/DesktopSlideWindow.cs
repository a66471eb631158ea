/*
 * Hosts a panel shell in its own borderless desktop window, adding custom edge and corner resize
 * handles, closing on Escape, and remembering where the user left it. A caller computes a
 * Placement with ComputePlacement, passes it to Setup along with the shell, then calls Open to
 * show the window. Window-manager move and resize notifications mark the placement dirty, and
 * `_Process` saves it to WindowPlacementStore once 400 ms pass with no further change. Leaving the
 * tree and losing focus save it at once.
 */
using System.Linq;
using Godot;
using Godot.Collections;
using BeldeVex.Storage;

namespace BeldeVex.UI;

public partial class DesktopSlideWindow : Window
{
    /// <summary>
    /// Thickness in pixels of the grip strips and of the hit zone that TryHitResizeEdge checks
    /// along each border.
    /// </summary>
    private const int ResizeMarginPx = 8;
    /// <summary>
    /// Full-window container for the eight grips; it ignores the mouse itself, so only the grips
    /// catch clicks.
    /// </summary>
    private Control _resizeGrips = null!;

    public SlidePanelShell Shell { get; private set; } = null!;

    /// <summary>
    /// Screen-space size and top-left position for a window, produced by ComputePlacement and
    /// consumed by Setup.
    /// </summary>
    public readonly struct Placement
    {
        public Vector2I Size { get; init; }

        public Vector2I Position { get; init; }
    }

    /// <summary>
    /// Key for saved placement; while it is empty, nothing is tracked or saved.
    /// </summary>
    private string _panelId = "";
    /// <summary>
    /// Stays hidden and idle until Setup and Open run.
    /// </summary>
    public DesktopSlideWindow()
    {
        Visible = false;
        SetProcess(false);
    }

    public void Setup(SlidePanelShell shell, string title, Placement placement, string panelId)
    {
        Shell = shell;

        // Without a system frame there are no native resize borders, which is why AddResizeGrips
        // builds its own.
        Borderless = true;
        Transparent = false;
        TransparentBg = false;
        Unresizable = false;

        Transient = false;
        Exclusive = false;
        AlwaysOnTop = false;
        WrapControls = false;
        Title = title;

        // With scaling off, the shell is laid out at the window's real pixel size.
        ContentScaleMode = ContentScaleModeEnum.Disabled;
        ContentScaleSize = Vector2I.Zero;
        ContentScaleFactor = 1f;
        Mode = ModeEnum.Windowed;

        // Only "panel.bulletin" can have a minimum above the placement; every other id caps its
        // minimum at the placement. A 600x500 bulletin placement becomes 700x640 here.
        var minimumSize = MinimumSize(panelId, placement.Size);
        var requestedSize = new Vector2I(
            Mathf.Max(placement.Size.X, minimumSize.X),
            Mathf.Max(placement.Size.Y, minimumSize.Y));
        var requestedPosition = placement.Position;
        // The window is only refitted to the screen when the size grew, since that is the only
        // case that can push it off-screen.
        if (requestedSize.X != placement.Size.X || requestedSize.Y != placement.Size.Y)
            WindowScreenFit.Apply(ref requestedPosition, ref requestedSize);

        // The screen fit may have shrunk the size below the minimum, so MinSize is kept no larger
        // than the size actually applied.
        MinSize = new Vector2I(
            Mathf.Min(minimumSize.X, requestedSize.X),
            Mathf.Min(minimumSize.Y, requestedSize.Y));
        Size = requestedSize;
        Position = requestedPosition;

        BindPanel(panelId);

        // The shell goes in before the grips so the grips are the later sibling and sit above it.
        shell.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(shell);
        AddResizeGrips();

        // Subscribed only after the initial children are in place, so those additions do not
        // trigger a reorder.
        ChildEnteredTree += OnWindowChildEntered;
    }

    private void AddResizeGrips()
    {
        _resizeGrips = new Control
        {
            Name = "ResizeGrips",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            FocusMode = Control.FocusModeEnum.None,
        };
        _resizeGrips.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_resizeGrips);

        const int m = ResizeMarginPx;
        // Edge strips span the border but stop 8 px short of each corner. For Top, the anchors run
        // across the full top line and the offsets trim it to x from 8 to width-8 and y from 0 to
        // 8. The corner entries are 8x8 squares.
        AddResizeEdge(DisplayServer.WindowResizeEdge.Top, Control.CursorShape.Vsize, 0, 0, 1, 0, m, 0, -m, m);
        AddResizeEdge(DisplayServer.WindowResizeEdge.Bottom, Control.CursorShape.Vsize, 0, 1, 1, 1, m, -m, -m, 0);
        AddResizeEdge(DisplayServer.WindowResizeEdge.Left, Control.CursorShape.Hsize, 0, 0, 0, 1, 0, m, m, -m);
        AddResizeEdge(DisplayServer.WindowResizeEdge.Right, Control.CursorShape.Hsize, 1, 0, 1, 1, -m, m, 0, -m);
        AddResizeEdge(DisplayServer.WindowResizeEdge.TopLeft, Control.CursorShape.Fdiagsize, 0, 0, 0, 0, 0, 0, m, m);
        AddResizeEdge(DisplayServer.WindowResizeEdge.TopRight, Control.CursorShape.Bdiagsize, 1, 0, 1, 0, -m, 0, 0, m);
        AddResizeEdge(DisplayServer.WindowResizeEdge.BottomLeft, Control.CursorShape.Bdiagsize, 0, 1, 0, 1, 0, -m, m, 0);
        AddResizeEdge(DisplayServer.WindowResizeEdge.BottomRight, Control.CursorShape.Fdiagsize, 1, 1, 1, 1, -m, -m, 0, 0);
    }

    /// <summary>
    /// Creates one grip from anchors and offsets. Its cursor shape shows the resize direction, and
    /// a left press on it starts a native resize toward that edge.
    /// </summary>
    private void AddResizeEdge(
        DisplayServer.WindowResizeEdge edge,
        Control.CursorShape cursor,
        float anchorLeft,
        float anchorTop,
        float anchorRight,
        float anchorBottom,
        float offsetLeft,
        float offsetTop,
        float offsetRight,
        float offsetBottom)
    {
        var grip = new Control
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = cursor,
            AnchorLeft = anchorLeft,
            AnchorTop = anchorTop,
            AnchorRight = anchorRight,
            AnchorBottom = anchorBottom,
            OffsetLeft = offsetLeft,
            OffsetTop = offsetTop,
            OffsetRight = offsetRight,
            OffsetBottom = offsetBottom,
        };
        grip.GuiInput += @event => OnResizeEdgeInput(grip, edge, @event);
        _resizeGrips.AddChild(grip);
    }

    private void OnResizeEdgeInput(Control grip, DisplayServer.WindowResizeEdge edge, InputEvent @event)
    {
        // Only a left-button press starts a resize. Releases, motion and other buttons pass
        // through.
        if (@event is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left)
            return;

        StartResize(edge);
        // The event is consumed so the shell underneath does not also react to the press.
        grip.AcceptEvent();
    }

    /// <summary>
    /// Panels added later could cover the grips. Any new direct child other than the grip container
    /// moves the grips back to the last slot.
    /// </summary>
    private void OnWindowChildEntered(Node child)
    {
        if (!GodotObject.IsInstanceValid(_resizeGrips) || child == _resizeGrips || child.GetParent() != this)
            return;

        // Deferred so the move runs after the child addition has finished.
        Callable.From(RaiseResizeGrips).CallDeferred();
    }

    private void RaiseResizeGrips()
    {
        if (!GodotObject.IsInstanceValid(_resizeGrips)) return;
        var last = GetChildCount() - 1;
        if (last < 0 || _resizeGrips.GetIndex() == last) return;
        MoveChild(_resizeGrips, last);
    }

    /// <summary>
    /// Tracking, focus and shell relayout are deferred to run after the window becomes visible. Any
    /// move or resize reported before tracking starts is ignored.
    /// </summary>
    public void Open()
    {
        Visible = true;
        CallDeferred(MethodName.StartPlacementTracking);
        CallDeferred(Window.MethodName.GrabFocus);

        if (GodotObject.IsInstanceValid(Shell))
            Shell.CallDeferred(SlidePanelShell.MethodName.RefreshLayout);
    }

    /// <summary>
    /// `_Input` sees the press before GUI controls do, so a click within the margin starts a resize
    /// even over a control that would stop the mouse. The event is then marked handled.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (@event is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left)
            return;

        if (!TryHitResizeEdge(mb.Position, out var edge))
            return;

        StartResize(edge);
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Escape raises the same CloseRequested signal as a native close, so whoever listens to it
    /// does the closing. Key repeats are ignored.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is not InputEventKey keyEvent || !keyEvent.Pressed || keyEvent.Echo)
            return;

        if (keyEvent.Keycode != Key.Escape)
            return;

        var focus = GuiGetFocusOwner();
        // While a text field has focus, Escape does not close the window.
        if (focus is LineEdit or TextEdit)
            return;

        EmitSignal(SignalName.CloseRequested);
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// The window is 640x480 in this example. A press at (3,3) is within 8 px of both left and top,
    /// so it maps to TopLeft. A press at (636,240) only meets right (636 &gt;= 632), so it maps to
    /// Right.
    /// </summary>
    private bool TryHitResizeEdge(Vector2 position, out DisplayServer.WindowResizeEdge edge)
    {
        var windowSize = Size;
        var left = position.X <= ResizeMarginPx;
        var right = position.X >= windowSize.X - ResizeMarginPx;
        var top = position.Y <= ResizeMarginPx;
        var bottom = position.Y >= windowSize.Y - ResizeMarginPx;

        if (!left && !right && !top && !bottom)
        {
            // Placeholder value; callers ignore it when the result is false.
            edge = DisplayServer.WindowResizeEdge.Left;
            return false;
        }

        // Top wins over bottom, and left wins over right, when a very small window satisfies both
        // tests.
        edge = top switch
        {
            true when left => DisplayServer.WindowResizeEdge.TopLeft,
            true when right => DisplayServer.WindowResizeEdge.TopRight,
            true => DisplayServer.WindowResizeEdge.Top,
            false when bottom => left
                ? DisplayServer.WindowResizeEdge.BottomLeft
                : right
                    ? DisplayServer.WindowResizeEdge.BottomRight
                    : DisplayServer.WindowResizeEdge.Bottom,
            false when left => DisplayServer.WindowResizeEdge.Left,
            _ => DisplayServer.WindowResizeEdge.Right,
        };
        return true;
    }

    /// <summary>
    /// A saved placement, fitted to the current screen, takes priority over everything else.
    /// </summary>
    public static Placement ComputePlacement(
        string panelId,
        SlidePanelSize panelSize,
        int cascadeIndex,
        Window main)
    {
        if (WindowPlacementStore.TryLoad(panelId, out var savedPosition, out var savedSize))
        {
            WindowScreenFit.Apply(ref savedPosition, ref savedSize);
            return new Placement { Size = savedSize, Position = savedPosition, };
        }

        var size = DefaultSize(panelId);
        var screenSize = DisplayServer.ScreenGetSize(main.CurrentScreen);
        // Screens of 100 px or less are treated as unreported, and the default size is kept.
        // Otherwise the size is capped at the screen minus 48 px, but never below 320x240. On a
        // 1280x720 screen the inventory's 1269x710 becomes 1232x672.
        if (screenSize.X > 100 && screenSize.Y > 100)
        {
            size = new Vector2I(
                Mathf.Min(size.X, Mathf.Max(320, screenSize.X - 48)),
                Mathf.Min(size.Y, Mathf.Max(240, screenSize.Y - 48)));
        }

        var mainSize = main.Size;
        // A tiny main window falls back to the design size, so the offsets below stay sensible.
        if (mainSize.X < 200 || mainSize.Y < 200)
            mainSize = UiMetrics.DesignSize;

        // Each cascade step shifts the window 28 px right and down, so index 2 adds (56,56).
        var cascade = new Vector2I(cascadeIndex * 28, cascadeIndex * 28);
        // Bottom panels sit 16 px in from the main window's left edge and 16 px above its bottom.
        // FullScreen panels are centred on the main window. All other panels sit 16 px in from its
        // top-left corner.
        var position = panelSize switch
        {
            SlidePanelSize.Bottom => main.Position + new Vector2I(16, Mathf.Max(0, mainSize.Y - size.Y - 16)) + cascade,
            SlidePanelSize.FullScreen => main.Position + new Vector2I(
                Mathf.Max(0, (mainSize.X - size.X) / 2),
                Mathf.Max(0, (mainSize.Y - size.Y) / 2)) + cascade,
            _ => main.Position + new Vector2I(16, 16) + cascade,
        };

        if (screenSize.X > 100 && screenSize.Y > 100)
        {
            var origin = DisplayServer.ScreenGetPosition(main.CurrentScreen);
            // Keeps an 8 px gap at the right and bottom screen edges. The Max in the clamp keeps
            // the range valid when the window is larger than the screen, pinning it to the screen
            // origin.
            var maxPos = origin + screenSize - size - new Vector2I(8, 8);
            position = new Vector2I(
                Mathf.Clamp(position.X, origin.X, Mathf.Max(origin.X, maxPos.X)),
                Mathf.Clamp(position.Y, origin.Y, Mathf.Max(origin.Y, maxPos.Y)));
        }

        WindowScreenFit.Apply(ref position, ref size);
        return new Placement { Size = size, Position = position };
    }

    /// <summary>
    /// Gives the lower bound used for MinSize; apart from the bulletin case, it never exceeds the
    /// placement size passed in.
    /// </summary>
    private static Vector2I MinimumSize(string panelId, Vector2I placement)
    {
        return panelId switch
        {
            "panel.bulletin" => DefaultSize(panelId),
            "panel.inventory" => new Vector2I(
                Mathf.Min(860, placement.X),
                Mathf.Min(640, placement.Y)),
            "panel.skills" => new Vector2I(
                Mathf.Min(1100, placement.X),
                Mathf.Min(640, placement.Y)),
            _ => new Vector2I(
                Mathf.Min(420, placement.X),
                Mathf.Min(280, placement.Y)),
        };
    }

    /// <summary>
    /// Unknown panel ids get 640x480.
    /// </summary>
    private static Vector2I DefaultSize(string panelId)
    {
        return panelId switch
        {
            "panel.inventory" => new Vector2I(1269, 710),
            "panel.world_map" => new Vector2I(795, 620),
            "panel.shop" => new Vector2I(1132, 718),
            "panel.inn" => new Vector2I(1132, 718),
            "panel.guild_tree" => new Vector2I(1165, 671),
            "panel.stats" => new Vector2I(845, 600),
            "panel.bank" => new Vector2I(755, 460),
            "panel.group" => new Vector2I(695, 470),
            "panel.quests" => new Vector2I(975, 585),
            "panel.skills" => new Vector2I(1269, 710),
            "panel.pets" => new Vector2I(718, 484),
            "panel.chat" => new Vector2I(732, 516),
            "panel.bulletin" => new Vector2I(700, 640),
            _ => new Vector2I(640, 480),
        };
    }

    /// <summary>
    /// Quiet period after the last move or resize before the placement is saved.
    /// </summary>
    private const int PlacementSaveDelayMs = 400;

    /// <summary>
    /// Baseline captured when tracking starts; a placement equal to it is never saved.
    /// </summary>
    private Vector2I _openedPosition;
    private Vector2I _openedSize;
    private bool _trackPlacement;
    private bool _placementDirty;
    private ulong _placementDirtyAtMs;
    /// <summary>
    /// Records the last saved values, so repeated flushes of an unchanged placement do not write
    /// again.
    /// </summary>
    private bool _placementWritten;
    private Vector2I _writtenPosition;
    private Vector2I _writtenSize;

    public override void _EnterTree()
    {
        // Per-frame processing stays off unless a save is already pending.
        if (!_placementDirty)
            SetProcess(false);
    }

    public override void _ExitTree()
    {
        FlushPlacement();
    }

    public override void _Notification(int what)
    {
        // Every window-manager move or resize restarts the debounce; losing focus saves
        // immediately.
        if (what == NotificationWMPositionChanged || what == NotificationWMSizeChanged)
        {
            OnPlacementChanged();
            return;
        }

        if (what != NotificationWMWindowFocusOut)
            return;

        FlushPlacement();
    }

    public override void _Process(double delta)
    {
        if (!_placementDirty)
        {
            SetProcess(false);
            return;
        }

        // The timestamp is reset on every change. If a drag ends at 1000 ms, the save happens on
        // the first frame at or after 1400 ms.
        var elapsedMs = Time.GetTicksMsec() - _placementDirtyAtMs;
        if (elapsedMs < PlacementSaveDelayMs) return;

        FlushPlacement();
    }

    private void BindPanel(string panelId)
    {
        // A null id is stored as empty, which disables persistence.
        _panelId = panelId ?? "";
    }

    private void StartPlacementTracking()
    {
        // Outside the tree the current position is not meaningful, so tracking stays off.
        if (!IsInsideTree()) return;

        _openedPosition = Position;
        _openedSize = Size;
        _trackPlacement = true;
    }

    private void OnPlacementChanged()
    {
        if (!_trackPlacement || string.IsNullOrEmpty(_panelId)) return;

        if (Position == _openedPosition && Size == _openedSize) return;

        var size = Size;
        // Placements with a non-positive width or height are never recorded.
        if (size.X <= 0 || size.Y <= 0) return;

        _placementDirty = true;
        _placementDirtyAtMs = Time.GetTicksMsec();
        SetProcess(true);
    }

    private void FlushPlacement()
    {
        // The debounce is cleared before any early return, so every path leaves processing idle.
        _placementDirty = false;
        SetProcess(false);

        if (!_trackPlacement || string.IsNullOrEmpty(_panelId)) return;

        var position = Position;
        var size = Size;
        if (size.X <= 0 || size.Y <= 0) return;
        // A window that ends where it opened writes nothing, and neither does one identical to the
        // last save.
        if (position == _openedPosition && size == _openedSize)
            return;
        if (_placementWritten && position == _writtenPosition &&
            size == _writtenSize)
            return;

        _placementWritten = true;
        _writtenPosition = position;
        _writtenSize = size;
        WindowPlacementStore.Save(_panelId, position, size);
    }
}
