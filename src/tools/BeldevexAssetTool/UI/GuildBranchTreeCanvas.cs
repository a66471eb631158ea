/*
 * Draws a guild tree inside a fixed-width slot using icon buttons and connector lines. Rebuild
 * lays out one branch through GuildTreeLayoutEngine, adds a button per guild and collects
 * connector segments; RebuildOrders instead places root guilds in a four-column grid with no
 * connectors. Both first clear earlier buttons and segments, then set CustomMinimumSize so the
 * parent scroll container can size its content. _buttons keeps each button by guild id, so
 * UpdateSelection and UpdateStates can refresh buttons without rebuilding. Clicks reach the
 * outside only through the callback given to Bind, and _Draw paints the collected segments.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>在固定宽度 Slot 内绘制宗族分支树。</summary>
public partial class GuildBranchTreeCanvas : Control
{
    private static readonly Color LineColor = new(0.58f, 0.58f, 0.58f, 1f);

    /// <summary>
    /// Line pieces in this control's local coordinates, filled by CollectSegments and painted in
    /// _Draw; ArrowAtEnd marks pieces that end at a child icon.
    /// </summary>
    private readonly List<(Vector2 From, Vector2 To, bool ArrowAtEnd)> _segments = [];
    private readonly Dictionary<uint, GuildIconButton> _buttons = new();
    private uint _selectedGuildId;
    private Action<uint> _onGuildSelected;

    public void Bind(Action<uint> onGuildSelected)
    {
        _onGuildSelected = onGuildSelected;
    }

    public void Rebuild(
        Domain.GuildTreeState guildTree,
        uint branchRootId,
        uint selectedGuildId,
        float slotWidth)
    {
        _selectedGuildId = selectedGuildId;
        Clear();

        // A zero root id or a root missing from the tree leaves the canvas empty and zero-sized,
        // since Clear has already run.
        if (branchRootId == 0 || guildTree.TryGetGuild(branchRootId) is null)
        {
            CustomMinimumSize = Vector2.Zero;
            return;
        }

        GuildTreeLayoutNode layout = GuildTreeLayoutEngine.Build(guildTree, branchRootId);
        GuildTreeLayoutEngine.CenterInWidth(layout, slotWidth);
        ApplyLayout(guildTree, layout);
        // The width is the larger of slot and tree, so a tree wider than the slot overflows to the
        // right and can be scrolled instead of being squeezed.
        CustomMinimumSize = new Vector2(Math.Max(slotWidth, layout.SubtreeWidth), layout.SubtreeHeight);
        QueueRedraw();
    }

    /// <summary>经营单位标签页：多根时按每行 4 个排成网格，溢出由父级 ScrollContainer 滚动。</summary>
    public void RebuildOrders(
        Domain.GuildTreeState guildTree,
        IReadOnlyList<uint> rootIds,
        uint selectedGuildId,
        float slotWidth)
    {
        _selectedGuildId = selectedGuildId;
        Clear();

        var visible = new List<uint>();
        foreach (uint rootId in rootIds)
        {
            // Only roots that are visible clones and present in the tree take grid cells, so the
            // cell index below counts visible roots only.
            if (Domain.GuildCatalog.IsVisibleCloneGuild(rootId) && guildTree.TryGetGuild(rootId) is not null)
            {
                visible.Add(rootId);
            }
        }

        if (visible.Count == 0)
        {
            CustomMinimumSize = Vector2.Zero;
            return;
        }

        int iconSize = GuildTreeLayout.IconOuterSize;
        const int gapX = 16;
        const int gapY = 20;
        const int columns = 4;

        int gridWidth = GuildTreeLayout.ComputeOrdersGridWidth();
        int gridHeight = GuildTreeLayout.ComputeOrdersGridHeight(visible.Count);
        // Centers the grid when the slot is wider. For example, slot 400 and grid 300 give an
        // offset of 50; a narrower slot gives 0 and the grid overflows.
        float offsetX = slotWidth > gridWidth ? (slotWidth - gridWidth) * 0.5f : 0f;

        for (int i = 0; i < visible.Count; i++)
        {
            // A null lookup skips the guild but its index still counts, so its grid cell stays
            // empty.
            if (guildTree.TryGetGuild(visible[i]) is not { } info)
            {
                continue;
            }

            // Example: i = 5 with 4 columns gives row 1, column 1, at (offsetX + iconSize + 16,
            // iconSize + 20).
            int row = i / columns;
            int col = i % columns;
            var position = new Vector2(offsetX + col * (iconSize + gapX), row * (iconSize + gapY));
            AddIconButton(guildTree, info, position);
        }

        CustomMinimumSize = new Vector2(Math.Max(slotWidth, gridWidth), gridHeight);
        QueueRedraw();
    }

    private void Clear()
    {
        _buttons.Clear();
        _segments.Clear();
        // QueueFree removes old buttons at the end of the frame, not at once. Clearing _buttons
        // first stops selection and state updates from reaching them meanwhile.
        foreach (Node child in GetChildren())
        {
            child.QueueFree();
        }
    }

    private void ApplyLayout(Domain.GuildTreeState guildTree, GuildTreeLayoutNode layout)
    {
        PlaceNode(guildTree, layout);
        CollectSegments(layout);
    }

    private void PlaceNode(Domain.GuildTreeState guildTree, GuildTreeLayoutNode node)
    {
        if (guildTree.TryGetGuild(node.GuildId) is { } info)
        {
            AddIconButton(guildTree, info, node.Position);
        }

        foreach (GuildTreeLayoutNode child in node.Children)
        {
            PlaceNode(guildTree, child);
        }
    }

    private void AddIconButton(Domain.GuildTreeState guildTree, Domain.GuildInfo info, Vector2 position)
    {
        var button = new GuildIconButton(info.Id, info, 56)
        {
            Position = position
        };
        // The button's Pressed event carries its guild id, which OnIconPressed passes on to the
        // bound callback.
        button.Pressed += OnIconPressed;
        button.SetSelected(info.Id == _selectedGuildId);
        _buttons[info.Id] = button;
        AddChild(button);
    }

    private void OnIconPressed(uint guildId)
    {
        _onGuildSelected?.Invoke(guildId);
    }

    private void CollectSegments(GuildTreeLayoutNode node)
    {
        if (node.Children.Count == 0)
        {
            return;
        }

        float half = GuildTreeLayout.IconOuterSize * 0.5f;
        // Bottom center of the parent icon; the bus line runs 10 pixels below it.
        var parentIcon = node.Position + new Vector2(half, GuildTreeLayout.IconOuterSize);
        float vBus = parentIcon.Y + 10f;

        if (node.Children.Count == 1)
        {
            GuildTreeLayoutNode child = node.Children[0];
            // 单子节点：直连指向子图标顶边，减少斜杠段
            var childTip = child.Position + new Vector2(half, 0f) + new Vector2(0f, 3f);
            // The arrow tip sits 3 pixels inside the child's top edge.
            _segments.Add((parentIcon, childTip, ArrowAtEnd: true));
            CollectSegments(child);
            return;
        }

        // With several children, the connector is a short stub down to the bus, a horizontal bus
        // from the first child's center to the last child's center, then one arrowed drop per
        // child. This assumes the children are ordered left to right, which the layout engine
        // provides.
        _segments.Add((parentIcon, new Vector2(parentIcon.X, vBus), ArrowAtEnd: false));

        float busLeft = node.Children[0].Position.X + half;
        float busRight = node.Children[^1].Position.X + half;
        _segments.Add((new Vector2(busLeft, vBus), new Vector2(busRight, vBus), ArrowAtEnd: false));

        foreach (GuildTreeLayoutNode child in node.Children)
        {
            float childX = child.Position.X + half;
            var childTip = child.Position + new Vector2(half, 0f) + new Vector2(0f, 3f);
            _segments.Add((new Vector2(childX, vBus), childTip, ArrowAtEnd: true));
            CollectSegments(child);
        }
    }

    /// <summary>
    /// Changes only the highlight on existing buttons; it adds and removes none.
    /// </summary>
    public void UpdateSelection(uint selectedGuildId)
    {
        _selectedGuildId = selectedGuildId;
        foreach (KeyValuePair<uint, GuildIconButton> kv in _buttons)
        {
            kv.Value.SetSelected(kv.Key == selectedGuildId);
        }
    }

    /// <summary>
    /// Guilds no longer found in the tree keep their button and its old state.
    /// </summary>
    public void UpdateStates(Domain.GuildTreeState guildTree)
    {
        foreach (KeyValuePair<uint, GuildIconButton> kv in _buttons)
        {
            if (guildTree.TryGetGuild(kv.Key) is { } info)
            {
                kv.Value.ApplyState(info);
            }
        }
    }

    public override void _Draw()
    {
        // Segments are drawn in the order they were collected, and the icon buttons are drawn over
        // them as child controls.
        foreach ((Vector2 from, Vector2 to, bool arrowAtEnd) in _segments)
        {
            GuildTreeConnectorPainter.DrawLink(this, from, to, LineColor, arrowAtEnd);
        }
    }
}
