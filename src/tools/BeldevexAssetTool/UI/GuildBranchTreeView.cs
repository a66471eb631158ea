/*
 * Wraps GuildBranchTreeCanvas in a ScrollContainer that fills the view, and passes rebuild,
 * selection and state calls through to it. EnsureUiBuilt creates the child controls on first need,
 * so the public methods work even before _Ready. A callback given to Bind before that point is
 * stored and handed to the canvas when it is built. After each rebuild, a deferred call sets the
 * canvas size from its minimum size. GetVisibleChildren gives the layout engine a parent's visible
 * children in catalog order.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>宗族分支树 ┬ 布局。</summary>
public partial class GuildBranchTreeView : Control
{
    private GuildBranchTreeCanvas _canvas;
    private ScrollContainer _scroll;
    private Action<uint> _onGuildSelected;
    private bool _uiBuilt;

    public override void _Ready()
    {
        EnsureUiBuilt();
        SetAnchorsPreset(LayoutPreset.FullRect);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
    }

    private void EnsureUiBuilt()
    {
        if (_uiBuilt)
        {
            return;
        }

        // The flag is set before building, so any call made during the build returns early and
        // does not build again.
        _uiBuilt = true;

        _scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto
        };
        _scroll.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_scroll);

        _canvas = new GuildBranchTreeCanvas
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        _scroll.AddChild(_canvas);
        if (_onGuildSelected is not null)
        {
            _canvas.Bind(_onGuildSelected);
        }
    }

    public void Bind(Action<uint> onGuildSelected)
    {
        _onGuildSelected = onGuildSelected;
        if (_uiBuilt)
        {
            _canvas.Bind(onGuildSelected);
        }
    }

    public void Rebuild(
        Domain.GuildTreeState guildTree,
        uint branchRootId,
        uint selectedGuildId,
        float slotWidth)
    {
        EnsureUiBuilt();
        _canvas.Rebuild(guildTree, branchRootId, selectedGuildId, slotWidth);
        // Deferred, so it runs after the current call returns; it then copies the canvas's new
        // CustomMinimumSize into Size so the scroll range matches the content.
        Callable.From(UpdateScrollContentSize).CallDeferred();
    }

    public void RebuildOrders(
        Domain.GuildTreeState guildTree,
        IReadOnlyList<uint> rootIds,
        uint selectedGuildId,
        float slotWidth)
    {
        EnsureUiBuilt();
        _canvas.RebuildOrders(guildTree, rootIds, selectedGuildId, slotWidth);
        Callable.From(UpdateScrollContentSize).CallDeferred();
    }

    private void UpdateScrollContentSize()
    {
        // The canvas may have been freed before the deferred call runs.
        if (!GodotObject.IsInstanceValid(_canvas))
        {
            return;
        }

        _canvas.Size = _canvas.CustomMinimumSize;
    }

    public void UpdateSelection(uint selectedGuildId)
    {
        EnsureUiBuilt();
        _canvas.UpdateSelection(selectedGuildId);
    }

    public void UpdateStates(Domain.GuildTreeState guildTree)
    {
        EnsureUiBuilt();
        _canvas.UpdateStates(guildTree);
    }

    internal static List<uint> GetVisibleChildren(
        Domain.GuildTreeState guildTree,
        uint parentId)
    {
        var children = new List<uint>();
        foreach (uint guildId in guildTree.VisibleGuildIds)
        {
            if (guildTree.TryGetGuild(guildId) is null)
            {
                continue;
            }

            // A guild with no parent gives null here, which never equals parentId, so such guilds
            // are never listed as anyone's children, even when parentId is 0.
            if (guildTree.TryGetGuild(guildId)?.Parent?.Id != parentId)
            {
                continue;
            }

            children.Add(guildId);
        }

        // 按目录序号排列（无序号为 int.MaxValue，排在已知序号之后）
        children.Sort((left, right) =>
        {
            // List.Sort is not stable, so guilds with the same index, such as several without one,
            // may come out in any order.
            int leftIndex = guildTree.TryGetGuild(left)?.CatalogIndex ?? int.MaxValue;
            int rightIndex = guildTree.TryGetGuild(right)?.CatalogIndex ?? int.MaxValue;
            return leftIndex.CompareTo(rightIndex);
        });
        return children;
    }
}
