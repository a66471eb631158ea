/*
 * Bundles the node references that the main-screen minimap, button and chat overlays share, so one
 * object can be passed instead of dozens of parameters. Every member is `required` and init-only,
 * so an instance cannot be built without all references, and none can be swapped afterwards. Only
 * RightBlockPanelBackground may be null.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 主界面小地图/按钮/聊天浮层共用的布局上下文。
/// 携带各布局块、浮层容器与锚定容器的节点引用。
/// </summary>
public sealed class MainScreenLayoutContext
{
    // ---- 布局块 ----
    public required MainScreenLayout Owner { get; init; }
    /// <summary>
    /// The layout blocks are the regions that MainScreenLayoutHelpers.PlaceBlock positions.
    /// TopContent is listed apart from TopBlock, so the two are separate references.
    /// </summary>
    public required Control LeftColumn { get; init; }
    public required Control TopBlock { get; init; }
    public required Control TopContent { get; init; }
    public required Control BottomBlock { get; init; }
    public required Control RightBlock { get; init; }

    // ---- 浮层共用的容器 ----
    public required Control OverlayRoot { get; init; }
    /// <summary>
    /// The Overlay* containers mirror the layout blocks. Overlay content can then sit above a
    /// specific region or over the whole screen.
    /// </summary>
    public required Control OverlayFullScreen { get; init; }
    public required Control OverlayLeftColumn { get; init; }
    public required Control OverlayBottom { get; init; }
    public required Control OverlayRight { get; init; }
    /// <summary>
    /// These two are CanvasLayers, not Controls. Content placed in them draws on its own layer
    /// rather than inside the Control tree of the blocks.
    /// </summary>
    public required CanvasLayer TopmostCanvasLayer { get; init; }
    public required CanvasLayer TopmostPopupCanvasLayer { get; init; }

    // ---- 竖屏根节点与滚动区域 ----
    public required Control PortraitRoot { get; init; }
    public required Control ScrollClip { get; init; }
    public required Control ScrollContent { get; init; }

    // ---- 锚定容器: 各子组件作为 panel 插进对应 host ----
    public required Control MapHost { get; init; }
    public required Control LocInfoHost { get; init; }
    public required Control EntityHost { get; init; }
    public required Control ChatHost { get; init; }
    public required Control QuickAccessHost { get; init; }
    /// <summary>
    /// QuickAccessBottomDock is a second anchor next to QuickAccessHost, so the quick-access
    /// content has two possible places to go.
    /// </summary>
    public required Control QuickAccessBottomDock { get; init; }
    public required Control FixedDock { get; init; }
    public required Control CombatDockHost { get; init; }
    public required Control ActionDockHost { get; init; }

    // ---- 面板 ----
    public required Control CombatStatusPanel { get; init; }
    public required Control EntityStripPanel { get; init; }
    public required Control BottomContent { get; init; }
    public required Control LocationImagePanel { get; init; }
    public required Control LocationInfoPanel { get; init; }
    public required Control LocationEnterButton { get; init; }
    public required Control GroundPanel { get; init; }
    public required Control QuickAccessPanel { get; init; }

    // ---- 按钮行 ----
    public required Control ActionButtonRow { get; init; }

    // ---- 聊天行 ----
    public required Control ChatRow { get; init; }

    // ---- 右侧块面板背景 ----
    public required Control? RightBlockPanelBackground { get; init; }
}
