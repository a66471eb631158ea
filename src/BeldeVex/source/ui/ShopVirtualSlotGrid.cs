/*
 * A scroll-virtualized grid that keeps a small pool of ShopTradeSlotView children and repositions
 * and rebinds them as the attached ScrollContainer scrolls or resizes, so the node count follows
 * the visible rows rather than the item count. AttachScroll routes the container's Resized signal
 * and its vertical bar's ValueChanged to RefreshBindings. SetColumnCount, SetItemCount and
 * UseShopCards each resize the control and then rebind. RefreshBindings picks a window of rows
 * with buffer rows around it, grows the pool, hides spare slots and calls BindSlot for each shown
 * index. Bag mode uses 75-pixel cells with 2-pixel gaps, while shop-card mode uses ShopLayout
 * sizes, a half-gap inset and a background fill.
 */
using System;
using System.Collections.Generic;
using Godot;
using Range = Godot.Range;

namespace BeldeVex.UI;

/// <summary>
/// Viewport-only shop store grid. Pool is sized to visible cells only — never one slot node
/// per catalog item.
/// </summary>
public partial class ShopVirtualSlotGrid : Control
{
    /// <summary>
    /// Rows bound beyond the viewport on each side, so slots are already filled before they scroll
    /// into view.
    /// </summary>
    private const int BufferRows = 2;

    private ScrollContainer? _scroll;
    private int _columns = 1;
    private int _itemCount;
    private bool _shopCards;
    private int _cardHeight = 75;
    /// <summary>
    /// -1 means no insert position; any out-of-range index hides the stripe.
    /// </summary>
    private int _insertIndex = -1;
    private ColorRect? _insertStripe;

    /// <summary>
    /// Grows on demand and never shrinks; surplus slots are hidden, not freed.
    /// </summary>
    private readonly List<ShopTradeSlotView> _pool = new();

    /// <summary>
    /// Invoked with the catalog index and the slot for each shown slot during RefreshBindings; when
    /// null, slots are still positioned but left unfilled.
    /// </summary>
    public Action<int, ShopTradeSlotView>? BindSlot;

    public ShopVirtualSlotGrid()
    {
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = false;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    }

    public int ColumnCount => _columns;

    public void AttachScroll(ScrollContainer scroll)
    {
        // Reattaching the same container only re-runs the hook step, which goes through
        // ConnectIfMissing.
        if (_scroll == scroll)
        {
            HookScrollSignals();

            return;
        }

        // The old container is unhooked first so its signals stop driving this grid.
        UnhookScrollSignals();
        _scroll = scroll;
        HookScrollSignals();
    }

    public void DetachScroll()
    {
        UnhookScrollSignals();
        _scroll = null;
    }

    public override void _ExitTree()
    {
        UnhookScrollSignals();
    }

    public override void _EnterTree()
    {
        HookScrollSignals();
        if (_itemCount > 0)
        {
            // Deferred with CallDeferred so the rebind runs at idle time rather than inside the
            // tree-entry notification.
            Callable.From(RefreshBindings).CallDeferred();
        }
    }

    private void HookScrollSignals()
    {
        if (_scroll == null || !GodotObject.IsInstanceValid(_scroll))
        {
            return;
        }

        GodotSignalUtil.ConnectIfMissing(_scroll, Control.SignalName.Resized,
            Callable.From(OnScrollGeometryChanged));

        var bar = _scroll.GetVScrollBar();
        if (bar == null)
        {
            return;
        }

        GodotSignalUtil.ConnectIfMissing(bar, Range.SignalName.ValueChanged,
            Callable.From<double>(OnScrollValueChanged));
    }

    private void UnhookScrollSignals()
    {
        if (_scroll == null || !GodotObject.IsInstanceValid(_scroll))
        {
            // A freed container is dropped so later refreshes return early instead of touching it.
            _scroll = null;

            return;
        }

        GodotSignalUtil.DisconnectIfConnected(_scroll, Control.SignalName.Resized,
            Callable.From(OnScrollGeometryChanged));

        var bar = _scroll.GetVScrollBar();
        if (bar != null)
        {
            GodotSignalUtil.DisconnectIfConnected(bar, Range.SignalName.ValueChanged,
                Callable.From<double>(OnScrollValueChanged));
        }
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

    /// <summary>
    /// Snaps the control back when its width drifts from GridWidth or its X scale is not 1,
    /// resetting scale and reapplying the computed size.
    /// </summary>
    private void EnforceFixedGridSize()
    {
        var fixedWidth = GridWidth();
        if (Mathf.IsEqualApprox(Size.X, fixedWidth) && Mathf.IsEqualApprox(Scale.X, 1f))
        {
            return;
        }

        Scale = Vector2.One;
        UpdateContentSize();
    }

    /// <summary>
    /// Existing pooled slots are switched to card mode here; slots created later get it in
    /// EnsurePool.
    /// </summary>
    public void UseShopCards(int cardHeight)
    {
        _shopCards = true;
        _cardHeight = cardHeight;

        foreach (var slot in _pool)
        {
            slot.SetShopMode(_cardHeight);
        }

        UpdateContentSize();
        RefreshBindings();
        QueueRedraw();
    }

    public void SetInsertStripe(int catalogIndex)
    {
        _insertIndex = catalogIndex;
        EnsureInsertStripe();
        if (_insertStripe == null)
        {
            return;
        }

        if (!_shopCards || catalogIndex < 0 || catalogIndex >= _itemCount || _columns < 1)
        {
            _insertStripe.Visible = false;

            return;
        }

        // Here row holds the column (index modulo columns) and rowIndex the row; with 4 columns,
        // index 6 gives row 2 and rowIndex 1, so x is HalfGap plus two StepX.
        var row = catalogIndex % _columns;
        var rowIndex = catalogIndex / _columns;
        var x = ShopLayout.HalfGap(this) + row * StepX();
        var y = ShopLayout.HalfGap(this) + rowIndex * StepY();

        // In the first column the 3-pixel stripe sits on the cell's left edge; in other columns it
        // is moved 3 pixels left into the gap before the cell.
        _insertStripe.Position = row == 0 ? new Vector2(x, y) : new Vector2(x - 3, y);
        _insertStripe.Size = new Vector2(3, _cardHeight);
        _insertStripe.Visible = true;
    }

    public void SetColumnCount(int columns)
    {
        if (columns < 1)
        {
            columns = 1;
        }

        _columns = columns;
        UpdateContentSize();
        RefreshBindings();
    }

    public void SetItemCount(int count)
    {
        if (count < 0)
        {
            count = 0;
        }

        // An unchanged count skips the resize and rebind; SetColumnCount has no such check.
        if (_itemCount == count)
        {
            return;
        }

        _itemCount = count;
        UpdateContentSize();
        RefreshBindings();
    }

    /// <summary>
    /// Rebinds visible slots from <see cref="BindSlot"/>. Call after scroll changes.
    /// </summary>
    public void RefreshBindings()
    {
        if (_scroll == null || !GodotObject.IsInstanceValid(_scroll))
        {
            return;
        }

        var rowHeight = StepY();
        if (rowHeight <= 0 || _columns < 1)
        {
            return;
        }

        // Ceiling division with a floor of 1: 10 items in 4 columns give 3 rows.
        var totalRows = Math.Max(1, (_itemCount + _columns - 1) / _columns);
        var scrollPixels = Math.Max(0, _scroll.ScrollVertical);
        var topRow = Math.Max(0, (scrollPixels / rowHeight) - BufferRows);
        var viewportHeight = Math.Max(0f, _scroll.Size.Y);
        // A viewport under 75 pixels tall is treated as not yet laid out, and the larger of its
        // minimum height and 225 is used instead.
        if (viewportHeight < 75f)
        {
            viewportHeight = Math.Max(_scroll.CustomMinimumSize.Y, 225f);
        }

        // With a 300-pixel viewport and 77-pixel rows, ceil(3.9) is 4, plus 4 buffer rows gives 8.
        var visibleRows = Math.Max(1, (int)Math.Ceiling(viewportHeight / rowHeight) + (BufferRows * 2));
        // Keeps the window from running past the end: with 10 rows and a window of 8, the top row
        // is at most 2.
        var maxTopRow = Math.Max(0, totalRows - visibleRows);
        var firstRow = Math.Min(topRow, maxTopRow);
        var neededSlots = visibleRows * _columns;

        EnsurePool(neededSlots);

        var firstCatalogIndex = firstRow * _columns;
        for (var i = 0; i < _pool.Count; i++)
        {
            var slot = _pool[i];
            // Slots beyond the current window stay in the pool but hidden.
            if (i >= neededSlots)
            {
                slot.Visible = false;

                continue;
            }

            var catalogIndex = firstCatalogIndex + i;
            // Covers the partly filled last row and windows larger than the catalog.
            if (catalogIndex >= _itemCount)
            {
                slot.Visible = false;

                continue;
            }

            slot.Visible = true;
            PositionSlot(slot, catalogIndex);
            BindSlot?.Invoke(catalogIndex, slot);
        }
    }

    private void EnsurePool(int needed)
    {
        while (_pool.Count < needed)
        {
            var slot = new ShopTradeSlotView();
            if (_shopCards)
            {
                slot.SetShopMode(_cardHeight);
            }

            AddChild(slot);
            _pool.Add(slot);
        }
    }

    private void PositionSlot(ShopTradeSlotView slot, int catalogIndex)
    {
        var row = catalogIndex / _columns;
        var column = catalogIndex % _columns;
        // Only card mode insets the grid by half a gap.
        var inset = _shopCards ? ShopLayout.HalfGap(this) : 0;
        slot.Position = new Vector2(
            inset + (column * StepX()),
            inset + (row * StepY()));
        if (_shopCards)
        {
            slot.SetShopMode(_cardHeight);
        }

        slot.ApplyFixedSlotSize();
    }

    private void UpdateContentSize()
    {
        // An empty catalog still reserves one row of height.
        var rows = _itemCount <= 0 ? 1 : (_itemCount + _columns - 1) / _columns;
        var height = GridHeight(rows);
        // Bottom padding is the card gap in card mode and BagScrollEndPad in bag mode.
        CustomMinimumSize = new Vector2(GridWidth(), height + (_shopCards ? ShopLayout.CardGap(this) : InventoryLayout.BagScrollEndPad));
        // Size is set directly as well, so the control matches before the next layout pass.
        Size = CustomMinimumSize;
    }

    private void OnScrollValueChanged(double _)
    {
        RefreshBindings();
    }

    private void OnScrollGeometryChanged()
    {
        RefreshBindings();
    }

    /// <summary>Keeps content size pinned to the grid size for the current columns.</summary>
    public void EnforceLayoutSize()
    {
        UpdateContentSize();
    }

    /// <summary>Viewport width in bag grid cells.</summary>
    public static int ComputeColumns(int widthPx) => InventoryLayout.ComputeBagColumns(widthPx);

    public IEnumerable<ShopTradeSlotView> EnumerateVisibleSlots()
    {
        foreach (var slot in _pool)
        {
            if (slot.Visible)
            {
                yield return slot;
            }
        }
    }

    /// <summary>Catalog index under global point, or false.</summary>
    public bool TryHitCatalogIndex(Vector2 globalPosition, out int catalogIndex)
    {
        catalogIndex = -1;
        if (!GodotObject.IsInstanceValid(this) || _columns < 1 || _itemCount <= 0)
        {
            return false;
        }

        // Pooled slots are checked first, using their real global rects; slots with a negative
        // SlotIndex are skipped.
        foreach (var slot in _pool)
        {
            if (!slot.Visible || slot.SlotIndex < 0)
            {
                continue;
            }

            var rect = slot.GetGlobalRect();
            if (rect.HasPoint(globalPosition))
            {
                catalogIndex = slot.SlotIndex;

                return true;
            }
        }

        // Falls back to grid arithmetic in local space, using the inverse canvas transform.
        var local = GetGlobalTransformWithCanvas().AffineInverse() * globalPosition;
        if (local.X < 0 || local.Y < 0)
        {
            return false;
        }

        var offset = _shopCards ? ShopLayout.HalfGap(this) : 0f;
        local -= new Vector2(offset, offset);

        var stride = StepX();
        var stepY = StepY();
        if (stride <= 0 || stepY <= 0)
        {
            return false;
        }

        var col = (int)(local.X / stride);
        var row = (int)(local.Y / stepY);
        if (col < 0 || col >= _columns)
        {
            return false;
        }

        var cellX = local.X - (col * stride);
        var cellY = local.Y - (row * stepY);
        // Points in the gap between cells miss: with a 77-pixel stride, local X 76 falls in column
        // 0 but 76 exceeds 75.
        if (cellX > CellWidth || cellY > CellHeight)
        {
            return false;
        }

        catalogIndex = row * _columns + col;

        // Rows past the last item are rejected here, since row has no other upper bound.
        return catalogIndex >= 0 && catalogIndex < _itemCount;
    }

    /// <summary>
    /// Bag cells are fixed at 75 pixels, while card sizes come from ShopLayout and the configured
    /// card height.
    /// </summary>
    private int CellWidth => _shopCards ? ShopLayout.CardWidth(this) : 75;

    private int CellHeight => _shopCards ? _cardHeight : 75;

    private int Gap => _shopCards ? ShopLayout.CardGap(this) : 2;

    private int StepX() => CellWidth + Gap;

    private int StepY() => CellHeight + Gap;

    private float GridWidth()
    {
        if (!_shopCards)
        {
            return InventoryLayout.BagGridWidthPx(_columns);
        }

        return ShopLayout.GridWidth(_columns, this);
    }

    private float GridHeight(int rows)
    {
        if (!_shopCards)
        {
            return InventoryLayout.BagGridHeightPx(rows);
        }

        return ShopLayout.GridHeight(rows, _cardHeight, this);
    }

    private void EnsureInsertStripe()
    {
        if (_insertStripe != null)
        {
            return;
        }

        // Created lazily once; it ignores the mouse so it does not block input to slots, and
        // ZIndex 20 draws it above them.
        _insertStripe = new ColorRect
        {
            Color = ShopLayout.InsertStripeColor,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
            ZIndex = 20,
        };
        AddChild(_insertStripe);
    }
}
