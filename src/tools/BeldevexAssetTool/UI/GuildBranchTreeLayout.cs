/*
 * Computes pixel positions for a guild branch tree. LayoutNode works recursively: it places a
 * single child straight below its parent and several children side by side with a fixed gap, with
 * the parent centered above them. Build then shifts the whole tree so its leftmost icon is at x =
 * 0, and it stores the measured width and height on the root. CenterInWidth can then move the tree
 * to the middle of a wider slot. ShiftSubtree changes every position in place across a whole
 * subtree. GuildTreeConnectorPainter draws the lines and arrowheads between the finished
 * positions.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>┬ 分支树布局节点（像素，相对 Slot 或经营区）。</summary>
internal sealed class GuildTreeLayoutNode
{
    public uint GuildId;

    /// <summary>图标左上角，绘制在父 Control 局部坐标系内。</summary>
    public Vector2 Position;

    /// <summary>
    /// Size of the box around this node and all its descendants; on the root after Build it comes
    /// from measured icon extents.
    /// </summary>
    public float SubtreeWidth;
    public float SubtreeHeight;

    public List<GuildTreeLayoutNode> Children { get; } = [];
}

/// <summary>宗族分支树 ┬ 布局（单子垂直对齐，多子总线）。</summary>
internal static class GuildTreeLayoutEngine
{
    public static GuildTreeLayoutNode Build(Domain.GuildTreeState guildTree, uint rootId)
    {
        GuildTreeLayoutNode layout = LayoutNode(guildTree, rootId, 0f, 0f);
        ApplyMeasuredBounds(layout);
        return layout;
    }

    /// <summary>
    /// Rounds up so that an integer slot of this width always holds the tree.
    /// </summary>
    public static int MeasureSubtreeWidth(Domain.GuildTreeState guildTree, uint rootId)
    {
        GuildTreeLayoutNode layout = Build(guildTree, rootId);
        return (int)Math.Ceiling(layout.SubtreeWidth);
    }

    public static void CenterInWidth(GuildTreeLayoutNode node, float slotWidth)
    {
        // If the slot is not wider, nothing moves and the tree stays left-aligned at x = 0.
        if (slotWidth <= node.SubtreeWidth)
        {
            return;
        }

        // Example: slot 400 and tree width 240 shift every node right by 80.
        ShiftSubtree(node, (slotWidth - node.SubtreeWidth) * 0.5f, 0f);
    }

    private static void ApplyMeasuredBounds(GuildTreeLayoutNode node)
    {
        int outer = GuildTreeLayout.IconOuterSize;
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        MeasureExtents(node, outer, ref minX, ref maxX, ref maxY);

        // Moves the leftmost icon to x = 0, then measures again so the stored width and height
        // match the final positions.
        if (Math.Abs(minX) > 0.01f)
        {
            ShiftSubtree(node, -minX, 0f);
        }

        minX = float.MaxValue;
        maxX = float.MinValue;
        maxY = float.MinValue;
        MeasureExtents(node, outer, ref minX, ref maxX, ref maxY);
        node.SubtreeWidth = Math.Max(outer, maxX - minX);
        // The root starts at y = 0, so the lowest icon bottom gives the height; both sizes are at
        // least one icon.
        node.SubtreeHeight = Math.Max(outer, maxY);
    }

    private static void MeasureExtents(
        GuildTreeLayoutNode node,
        float outer,
        ref float minX,
        ref float maxX,
        ref float maxY)
    {
        minX = Math.Min(minX, node.Position.X);
        maxX = Math.Max(maxX, node.Position.X + outer);
        maxY = Math.Max(maxY, node.Position.Y + outer);
        foreach (GuildTreeLayoutNode child in node.Children)
        {
            MeasureExtents(child, outer, ref minX, ref maxX, ref maxY);
        }
    }

    private static GuildTreeLayoutNode LayoutNode(
        Domain.GuildTreeState guildTree,
        uint guildId,
        float x,
        float y)
    {
        int outer = GuildTreeLayout.IconOuterSize;
        // Vertical gap between levels and horizontal gap between sibling subtree boxes, in pixels.
        const int levelGap = 20;
        const int spaceGap = 16;

        List<uint> children = GuildBranchTreeView.GetVisibleChildren(guildTree, guildId);
        var node = new GuildTreeLayoutNode { GuildId = guildId };

        // A leaf takes up exactly one icon square at the given point.
        if (children.Count == 0)
        {
            node.Position = new Vector2(x, y);
            node.SubtreeWidth = outer;
            node.SubtreeHeight = outer;
            return node;
        }

        if (children.Count == 1)
        {
            GuildTreeLayoutNode child = LayoutNode(guildTree, children[0], x, y + outer + levelGap);
            float width = Math.Max(outer, child.SubtreeWidth);
            // Example: with a 50-pixel icon and a child subtree 200 wide, the parent sits at x +
            // 75 and its center is at x + 100.
            float parentX = x + (width - outer) * 0.5f;
            node.Position = new Vector2(parentX, y);

            float desiredChildCenter = parentX + outer * 0.5f;
            float currentChildCenter = child.Position.X + outer * 0.5f;
            // Moves the whole child subtree so that its root's center sits under the parent's
            // center.
            ShiftSubtree(child, desiredChildCenter - currentChildCenter, 0f);
            node.SubtreeWidth = width;
            node.SubtreeHeight = outer + levelGap + child.SubtreeHeight;
            node.Children.Add(child);
            return node;
        }

        var layouts = new List<GuildTreeLayoutNode>();
        float cursorX = 0f;
        float maxChildHeight = 0f;

        foreach (uint childId in children)
        {
            // Each child is first laid out at its running offset, which gives its subtree width;
            // the loop below places it again.
            GuildTreeLayoutNode child = LayoutNode(guildTree, childId, x + cursorX, y + outer + levelGap);
            layouts.Add(child);
            cursorX += child.SubtreeWidth;
            maxChildHeight = Math.Max(maxChildHeight, child.SubtreeHeight);
        }

        // Adds one gap between each pair of neighbours. For example, widths 50, 120 and 50 with a
        // 16-pixel gap give 220 + 32 = 252.
        cursorX += spaceGap * (children.Count - 1);
        float totalWidth = Math.Max(outer, cursorX);
        float startX = x + (totalWidth - cursorX) * 0.5f;
        foreach (GuildTreeLayoutNode child in layouts)
        {
            // Places each child subtree at the running start and advances by its width plus the
            // gap, so the boxes lie left to right.
            ShiftSubtree(child, startX - child.Position.X, 0f);
            startX += child.SubtreeWidth + spaceGap;
        }

        // The parent is centered over the full row of children.
        node.Position = new Vector2(x + (totalWidth - outer) * 0.5f, y);
        node.SubtreeWidth = totalWidth;
        node.SubtreeHeight = outer + levelGap + maxChildHeight;
        node.Children.AddRange(layouts);
        return node;
    }

    /// <summary>
    /// Changes positions in place for the node and every descendant; sizes stay the same.
    /// </summary>
    private static void ShiftSubtree(GuildTreeLayoutNode node, float dx, float dy)
    {
        node.Position += new Vector2(dx, dy);
        foreach (GuildTreeLayoutNode child in node.Children)
        {
            ShiftSubtree(child, dx, dy);
        }
    }
}

/// <summary>折线连接线 + 方向箭头。</summary>
internal static class GuildTreeConnectorPainter
{
    public static void DrawLink(CanvasItem canvas, Vector2 from, Vector2 to, Color color, bool arrowAtEnd)
    {
        if (arrowAtEnd)
        {
            Vector2 dir = (to - from).Normalized();
            // The line stops 7 pixels short, where the arrowhead's base begins, so the line does
            // not cover the tip.
            Vector2 lineEnd = to - dir * 7f;
            canvas.DrawLine(from, lineEnd, color, 2f, antialiased: true);
            DrawArrowHead(canvas, to, dir, color);
            return;
        }

        canvas.DrawLine(from, to, color, 2f, antialiased: true);
    }

    private static void DrawArrowHead(CanvasItem canvas, Vector2 tip, Vector2 direction, Color color)
    {
        float size = 7f;
        Vector2 back = tip - direction * size;
        // Perpendicular half-width of 0.55 × 7 = 3.85 gives a triangle 7 pixels long and 7.7
        // pixels wide at its base.
        Vector2 perp = new Vector2(-direction.Y, direction.X) * (size * 0.55f);
        canvas.DrawColoredPolygon(
            [tip, back + perp, back - perp],
            color);
    }
}
