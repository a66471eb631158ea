/*
 * Lays out a growing pool of ShopTradeSlotView children in a grid of 75px bag cells with 2px gaps,
 * or of ShopLayout cards once UseShopCards is called. Slots are created on demand, possibly over
 * several calls, and hidden rather than removed when the target count drops. Every change to
 * columns, mode or count ends in LayoutAllSlots, which places the visible slots row by row and
 * sets the control's size to fit the rows in use. Resize notifications rerun that layout when the
 * grid has been stretched or scaled.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Bag / inventory slots 75px + 2px gap; shop slots use the shop card layout.
/// </summary>
public partial class ShopSlotGrid : Control
{
    private int _columns = 1;
    private bool _shopCards;
    private int _cardHeight = 75;
    /// <summary>
    /// Slots are only ever added, never removed, and a slot's index fixes its cell in the grid.
    /// </summary>
    private readonly List<ShopTradeSlotView> _slots = new();

    public IReadOnlyList<ShopTradeSlotView> Slots => _slots;
    public int ColumnCount => _columns;

    public ShopSlotGrid()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    }

    public void UseShopCards(int cardHeight)
    {
        _shopCards = true;
        _cardHeight = cardHeight;
        foreach (var slot in _slots)
        {
            slot.SetShopMode(_cardHeight);
        }

        // Existing slots switch to card mode before layout so that cell sizes match the new
        // height.
        LayoutAllSlots();
        QueueRedraw();
    }

    public void EnsureSlotCount(int count) => EnsureSlotCountStep(count, int.MaxValue);

    /// <summary>
    /// Create at most <paramref name="maxCreatePerStep"/> new slots per call, then LayoutAllSlots once.
    /// Returns how many slots were still missing. Call again (e.g. next frame) until 0.
    /// </summary>
    public int EnsureSlotCountStep(int targetCount, int maxCreatePerStep)
    {
        var created = 0;
        // With 4 slots, a target of 10 and a per-step limit of 3, this creates 3 slots and the
        // method returns 3.
        while (_slots.Count < targetCount && created < maxCreatePerStep)
        {
            var slot = new ShopTradeSlotView();
            if (_shopCards)
            {
                slot.SetShopMode(_cardHeight);
            }

            AddChild(slot);
            _slots.Add(slot);
            created++;
        }

        // Slots past the target are hidden, not freed, so raising the count again reuses them.
        for (var i = 0; i < _slots.Count; i++)
        {
            _slots[i].Visible = i < targetCount;
        }

        LayoutAllSlots();
        return Math.Max(0, targetCount - _slots.Count);
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationResized)
        {
            EnforceFixedGridSize();
        }
    }

    public override void _Draw()
    {
        if (!_shopCards)
        {
            return;
        }

        DrawRect(new Rect2(Vector2.Zero, Size), ShopLayout.CellBack, filled: true);
    }

    private void EnforceFixedGridSize()
    {
        var target = GridWidth();
        // LayoutAllSlots sets Size itself, and the resize this causes lands here with a matching
        // width and returns, which ends the cycle.
        if (Mathf.IsEqualApprox(Size.X, target) && Mathf.IsEqualApprox(Scale.X, 1f))
        {
            return;
        }

        Scale = Vector2.One;
        LayoutAllSlots();
    }

    public void SetColumnCount(int columns)
    {
        _columns = Math.Max(1, columns);
        LayoutAllSlots();
    }

    public void UpdateGridMetrics() => LayoutAllSlots();

    private void LayoutAllSlots()
    {
        _columns = Math.Max(1, _columns);
        var step = StepX();
        var rowStep = StepY();
        var pad = _shopCards ? ShopLayout.HalfGap(this) : 0;
        var visibleMax = -1;

        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            if (!slot.Visible)
            {
                continue;
            }

            visibleMax = i;
            // The index fixes the cell, row by row: with 4 columns, index 6 goes to row 1, column
            // 2, and a hidden slot still holds its cell.
            var row = i / _columns;
            var col = i % _columns;
            slot.Position = new Vector2(pad + col * step, pad + row * rowStep);
            if (_shopCards)
            {
                slot.SetShopMode(_cardHeight);
            }

            slot.ApplyFixedSlotSize();
        }

        // Rows follow the highest visible index: with 4 columns and a highest visible index of 9,
        // this gives 3 rows. With no visible slot, one row is still kept.
        var rows = visibleMax >= 0 ? (visibleMax / _columns) + 1 : 1;
        var gridSize = new Vector2(GridWidth(), GridHeight(rows));
        CustomMinimumSize = gridSize;
        Size = gridSize;
        Scale = Vector2.One;
    }

    private int CellWidth => _shopCards ? ShopLayout.CardWidth(this) : 75;

    private int CellHeight => _shopCards ? _cardHeight : 75;

    private int Gap => _shopCards ? ShopLayout.CardGap(this) : 2;

    private int StepX() => CellWidth + Gap;

    private int StepY() => CellHeight + Gap;

    private float GridWidth()
    {
        return _shopCards
            ? ShopLayout.GridWidth(_columns, this)
            : InventoryLayout.BagGridWidthPx(_columns);
    }

    private float GridHeight(int rows)
    {
        return _shopCards
            ? ShopLayout.GridHeight(rows, _cardHeight, this)
            : InventoryLayout.BagGridHeightPx(rows);
    }

    /// <summary>
    /// Always uses the bag column rule, whatever mode this grid is in.
    /// </summary>
    public static int ComputeColumns(int widthPx)
    {
        return InventoryLayout.ComputeBagColumns(widthPx);
    }
}
