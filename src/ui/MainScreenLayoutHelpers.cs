/*
 * Stateless helpers for the main-screen layout. They place blocks at explicit rects, clear and
 * test overlay hosts, size panels to the viewport or to a host through PortraitUi scaling, and
 * choose landscape or portrait mode from a size.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>布局块小工具: 放置块、让面板适配 viewport 或 host、判定横/竖屏模式。</summary>
public static class MainScreenLayoutHelpers
{
    /// <summary>把布局块放到 (left, top) ~ (right, bottom)。</summary>
    public static void PlaceBlock(Control block, float left, float top, float right, float bottom)
    {
        // The TopLeft preset makes Position and Size absolute within the parent. Inverted edges
        // give a zero size instead of a negative one.
        block.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        block.Position = new Vector2(left, top);
        block.Size = new Vector2(Mathf.Max(0.0f, right - left), Mathf.Max(0.0f, bottom - top));
    }

    public static Rect2 GetControlRect(Control control)
        => new Rect2(control.Position, control.Size);

    public static void ClearOverlayHost(Node host)
    {
        foreach (Node child in host.GetChildren())
        {
            if (child is Node childNode)
            {
                // QueueFree defers removal, so the children stay in the tree until the end of the
                // frame. HasLiveChildren skips them in the meantime.
                childNode.QueueFree();
            }
        }
    }

    public static void FitPanelToViewport(Control panel)
    {
        // Without a viewport, or with a zero-sized visible rect, the panel is left untouched.
        Vector2 viewportSize = panel.GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
        if (viewportSize.X <= 0.0f || viewportSize.Y <= 0.0f)
        {
            return;
        }

        // Panels tagged with this meta skip content scaling and just fill the popup window at full
        // viewport size.
        if (panel.HasMeta("ds_overlay_unscaled"))
        {
            PortraitUi.ApplyPopupWindowFill(panel);
            panel.CustomMinimumSize = viewportSize;
            return;
        }

        PortraitUi.ApplyWindowContentScale(panel, viewportSize);
        // In portrait mode the minimum size is left as it was, and only the content scale is
        // applied.
        if (!PortraitUi.IsPortrait)
        {
            panel.CustomMinimumSize = viewportSize;
        }
    }

    public static void FitPanelToHost(Control panel, Control host)
    {
        Vector2 hostSize = host.Size;
        // When Size is at most 1px on either axis, the span between offsets is used instead. For
        // example, offsets 20..320 and 0..200 give a size of 300×200.
        if (hostSize.X <= 1.0f || hostSize.Y <= 1.0f)
        {
            hostSize = new Vector2(
                Mathf.Max(0.0f, host.OffsetRight - host.OffsetLeft),
                Mathf.Max(0.0f, host.OffsetBottom - host.OffsetTop));
        }

        PortraitUi.ApplyWindowContentScale(panel, hostSize);
        panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        panel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    }

    /// <summary>host 里是否还有有效、未排队释放的子节点。</summary>
    public static bool HasLiveChildren(Node host)
    {
        foreach (Node child in host.GetChildren())
        {
            // A child freed or queued in the same frame does not count, so this returns false
            // right after ClearOverlayHost.
            if (GodotObject.IsInstanceValid(child) && !child.IsQueuedForDeletion())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>按逻辑尺寸判定横/竖屏模式 (宽 ≥ 高 = 横屏, 否则竖屏)。</summary>
    public static MainScreenLayoutMode ResolveMode(Vector2 layoutSize)
        => layoutSize.X >= layoutSize.Y
            ? MainScreenLayoutMode.Landscape
            : MainScreenLayoutMode.Portrait;
}
