using Godot;
using System;
using System.Collections.Generic;

namespace BeldeVex.UI;

/// <summary>
/// Reusable bag grid built from code-owned ItemSlotView instances.
/// UpdateView populates slots without rebuilding the tree each refresh.
/// </summary>
public partial class BagSlotGrid : GridContainer
{
    private readonly List<ItemSlotView> _slots = new();
    private int _columns = 1;
    private int _activeCount = InventoryLayout.BagGridSlotCount;

    public BagSlotGrid()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("h_separation", 2);
        AddThemeConstantOverride("v_separation", 2);
    }

    public IReadOnlyList<ItemSlotView> Slots => _slots;
    public int ColumnCount => _columns;
    /// <summary>Design-space width of one full grid row.</summary>
    public float ContentWidthPx => DesignWidth(_columns);
    /// <summary>Design-space height of the currently filled bag rows.</summary>
    public float ContentHeightPx => DesignHeight(ActiveRowCount);

    private int ActiveRowCount =>
        _columns < 1 ? 0 : (_activeCount + _columns - 1) / _columns;

    private static float DesignWidth(int columns) =>
        columns * 75 + (columns > 1 ? (columns - 1) * 2 : 0);

    private static float DesignHeight(int rows) =>
        rows <= 0 ? 0f : rows * 75 + (rows - 1) * 2;

    /// <summary>
    /// Design-space width of the first filled row, in pixels.
    /// </summary>
    public float MeasureRowWidthPx()
    {
        if (_columns < 1 || _slots.Count < _columns) return ContentWidthPx;
        var first = _slots[0];
        var last = _slots[_columns - 1];
        if (!first.IsInsideTree() || !last.IsInsideTree()) return ContentWidthPx;
        float measured = (last.Position.X + last.Size.X) - first.Position.X;
        return measured > 1f ? measured : ContentWidthPx;
    }

    public void Build()
    {
        if (_slots.Count > 0) return;
        for (int i = 0; i < InventoryLayout.BagGridSlotCount; i++)
        {
            var slot = new ItemSlotView();
            AddChild(slot);
            _slots.Add(slot);
        }

        SetColumnCount(5);
    }

    public void SetColumnCount(int columns)
    {
        if (columns < 1) columns = 1;
        if (_columns == columns && _slots.Count > 0) return;
        _columns = columns;
        Columns = columns;
        UpdateGridMetrics();
    }

    /// <summary>
    /// Fills the declared bag grid in index order.
    /// Trailing cells past <paramref name="count"/> stay invisible — deterministic, no pseudo-locks.
    /// </summary>
    public void SetActiveCount(int count)
    {
        if (count < 0) count = 0;
        if (count > _slots.Count) count = _slots.Count;
        _activeCount = count;
        for (int i = 0; i < _slots.Count; i++)
            _slots[i].Visible = i < count;
        UpdateGridMetrics();
    }

    private void UpdateGridMetrics()
    {
        // Declare the footprint of the filled rows (columns × active rows).
        // Trailing cells past _activeCount stay invisible — same index order,
        // so the hit-test / drag mapping is unchanged.
        var size = new Vector2(DesignWidth(_columns), DesignHeight(ActiveRowCount));
        CustomMinimumSize = size;
        Size = size;
    }
}
