using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Drag & drop across desktop windows: the main window and panels shown in their
/// own windows. Everything is done in SCREEN coordinates: which window the mouse
/// stands over, where on that window the pointer sits, and where the drag ghost
/// goes. The drag ghost is parked in the hovered window's drag layer.
/// </summary>
public static class CrossWindowDrag
{
    private const string DragLayerName = "CrossWindowDragLayer";

    public static bool Enabled => DesktopNativeWindows.Enabled;

    /// <summary>The pointer in SCREEN coordinates (not per-window canvas space).</summary>
    public static Vector2 ScreenMouse => DisplayServer.MouseGetPosition();

    public static bool LeftHeld => (DisplayServer.MouseGetButtonState() & MouseButtonMask.Left) != 0;

    /// <summary>
    /// Screen coordinates -> a point in <paramref name="viewport"/>'s own canvas space.
    /// </summary>
    public static Vector2 ScreenToCanvas(Viewport viewport, Vector2 screen) =>
        viewport.GetCanvasTransform().AffineInverse()
        * (viewport.GetScreenTransform().AffineInverse() * screen);

    /// <summary>A point in <paramref name="control"/>'s own canvas space.</summary>
    public static Vector2 CanvasOf(Control control, Vector2 screen) =>
        ScreenToCanvas(control.GetViewport(), screen);

    /// <summary>The pointer in <paramref name="window"/>'s canvas space, or false when
    /// the window is gone, hidden, or the pointer is outside its screen rect.</summary>
    public static bool TryMouseCanvas(Window window, out Vector2 canvas)
    {
        canvas = Vector2.Zero;
        if (!GodotObject.IsInstanceValid(window) || !window.Visible)
        {
            return false;
        }
        if (!ScreenRect(window).HasPoint(ScreenMouse))
        {
            return false;
        }
        canvas = window.GetCanvasTransform().AffineInverse() * window.GetMousePosition();
        return true;
    }

    /// <summary>The pointer is over the control, on the window it is drawn onto.</summary>
    public static bool Hits(Control control, Vector2 screen)
    {
        if (!GodotObject.IsInstanceValid(control) || !control.IsVisibleInTree())
        {
            return false;
        }
        Window own = control.GetWindow();
        SceneTree tree = control.GetTree();
        if (own == null || tree == null || TopWindowAt(tree.Root, screen) != own)
        {
            return false;
        }
        return TryMouseCanvas(own, out Vector2 canvas) && control.GetGlobalRect().HasPoint(canvas);
    }

    /// <summary>The window found at the screen point is this node's window.</summary>
    public static bool IsPointerOver(Node node, Vector2 screen)
    {
        SceneTree tree = node.GetTree();
        return tree != null && TopWindowAt(tree.Root, screen) == node.GetWindow();
    }

    /// <summary>The window the pointer belongs to, in screen coordinates: among those
    /// whose rect holds it, subwindows rank above the main window and a focused window
    /// ranks higher still; on a tie the one visited last wins.</summary>
    public static Window TopWindowAt(Window root, Vector2 screen)
    {
        Window found = null;
        int foundScore = int.MinValue;
        Walk(root, screen, ref found, ref foundScore);
        return found;
    }

    /// <summary>
    /// Parks the ghost on <paramref name="screen"/>'s window (its drag layer), its
    /// grab point <paramref name="originOffset"/> under the pointer — or hides it when
    /// no window is found.
    /// </summary>
    public static void Place(Control ghost, CanvasLayer home, Vector2 screen, Vector2 originOffset)
    {
        if (!GodotObject.IsInstanceValid(ghost))
        {
            return;
        }
        SceneTree tree = ghost.GetTree();
        if (tree == null)
        {
            return;
        }
        Window window = TopWindowAt(tree.Root, screen);
        if (window == null)
        {
            ghost.Visible = false;
            return;
        }
        CanvasLayer target = DragLayer(window);
        Node parent = ghost.GetParent();
        bool movedWindow = parent != target;
        if (movedWindow)
        {
            if (parent == null)
            {
                target.AddChild(ghost);
            }
            else
            {
                ghost.Reparent(target);
            }
        }
        if (!TryMouseCanvas(window, out Vector2 canvas))
        {
            ghost.Visible = false;
            return;
        }
        if (movedWindow || !ghost.Visible)
        {
            Reveal(ghost);
        }
        ghost.GlobalPosition = canvas - originOffset;
    }

    /// <summary>Back into the layer the ghost was spawned in.</summary>
    public static void Restore(Control ghost, CanvasLayer home)
    {
        if (!GodotObject.IsInstanceValid(ghost) || !GodotObject.IsInstanceValid(home))
        {
            return;
        }
        if (ghost.GetParent() != home)
        {
            ghost.Reparent(home);
        }
    }

    /// <summary>Hidden then shown again in the same frame, so the control's layout
    /// is refreshed after it moved.</summary>
    public static void Reveal(Control ghost)
    {
        if (!GodotObject.IsInstanceValid(ghost))
        {
            return;
        }
        ghost.Visible = false;
        ghost.Visible = true;
    }

    /// <summary>The window's drag layer, created on first use.</summary>
    private static CanvasLayer DragLayer(Window window)
    {
        if (window.GetNodeOrNull<CanvasLayer>(DragLayerName) is { } found)
        {
            return found;
        }
        CanvasLayer layer = new() { Name = DragLayerName, Layer = 120 };
        window.AddChild(layer);
        return layer;
    }

    public static Rect2 ScreenRect(Window window)
    {
        int id = window.GetWindowId();
        return new Rect2(DisplayServer.WindowGetPosition(id), DisplayServer.WindowGetSize(id));
    }

    private static void Walk(Node node, Vector2 screen, ref Window best, ref int bestScore)
    {
        if (node is Window window && window.Visible && !window.IsQueuedForDeletion()
            && ScreenRect(window).HasPoint(screen))
        {
            int score = window == window.GetTree().Root ? 0 : 10;
            if (window.HasFocus())
            {
                score += 5;
            }
            if (score >= bestScore)
            {
                bestScore = score;
                best = window;
            }
        }
        int count = node.GetChildCount();
        for (int i = 0; i < count; i++)
        {
            Walk(node.GetChild(i), screen, ref best, ref bestScore);
        }
    }
}
