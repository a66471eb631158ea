/*
 * Drives the shop window's item gestures, drag and drop, and catalog loading. Slot views report
 * taps, context menus and long presses through the gesture interface. A tap either schedules a
 * delayed item menu or, when repeated quickly, acts as a double click that buys or sells. A long
 * press copies the dragged item into the _drag fields, which _Process and _Input follow until the
 * drop is routed by zone pair to buy, sell, bag swap or private-catalog reorder, and restored on
 * failure. A separate timer pipeline requests missing item info in batches, keeping gestures
 * disabled until the catalog is ready, then requests item images one per tick.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using Godot;
using GdColor = Godot.Color;
using GdVector2 = Godot.Vector2;

namespace BeldeVex.UI;

/// <summary>Shop trade window — catalog grid, buy/sell, search/filter, drag between catalog and bag.</summary>
public partial class ShopPanel : Control, IUiResizeAware, ITradeSlotHost, IItemSlotGestureActions
{
    /// <summary>
    /// Returns null for out-of-range indexes instead of throwing, so callers can pass stale
    /// indexes.
    /// </summary>
    private Texture2D? ResolveBagIcon(int bagIndex)
    {
        if (bagIndex < 0 || bagIndex >= _bagGrid.Slots.Count)
            return null;
        return _bagGrid.Slots[bagIndex].GetDragIcon();
    }

    /// <summary>
    /// Only visible catalog slot views are searched, so a catalog entry scrolled out of view yields
    /// no icon.
    /// </summary>
    private Texture2D? ResolveCatalogIcon(int catalogIndex)
    {
        if (catalogIndex < 0)
            return null;
        foreach (ShopTradeSlotView slot in _shopGrid.EnumerateVisibleSlots())
        {
            if (slot.SlotIndex == catalogIndex)
                return slot.GetDragIcon();
        }
        return null;
    }

    /// <summary>
    /// The drag session is created on first use and then reused for every later drag.
    /// </summary>
    private void EnsureDragSession()
    {
        if (_dragSession != null)
            return;
        _dragSession = new ItemSlotDragSession(this, 250);
    }

    /// <summary>
    /// Clears any pending single-tap menu first, so a double click never also opens the item menu.
    /// </summary>
    public void OnSlotDoubleClick(ItemSlotGestureContext context)
    {
        ClearSingleTapTimer();
        // Bag double clicks still work while the catalog is loading; only catalog buys are
        // blocked.
        if (!_catalogReady && context.Zone == ItemSlotGestureZone.ShopCatalog)
            return;
        switch (context.Zone)
        {
            case ItemSlotGestureZone.ShopCatalog:
                BuyFromShop(context.Index);
                break;
            case ItemSlotGestureZone.ShopBag:
                SellFromBag(context.Index);
                break;
        }
    }

    public void OnSlotSingleTap(ItemSlotGestureContext context, GdVector2 slotCenterGlobal)
    {
        if (context.Zone is not (ItemSlotGestureZone.ShopCatalog or ItemSlotGestureZone.ShopBag))
            return;
        // Converts milliseconds to seconds so it can be compared with the tap window below.
        double now = Time.GetTicksMsec() / 1000.0;
        // For example, a first tap at 10.00 s and a second on the same slot at 10.25 s gives 0.25,
        // which is within 0.32, so it counts as a double click. A tap on another slot or zone just
        // starts a new pending tap.
        bool secondTap = _lastTapZone == context.Zone
                         && _lastTapIndex == context.Index
                         && now - _lastTapSec <= 0.32f;
        if (secondTap)
        {
            // Resetting the index means a third quick tap starts a new sequence instead of firing
            // another double click.
            _lastTapIndex = -1;
            OnSlotDoubleClick(context);
            return;
        }
        _lastTapSec = now;
        _lastTapIndex = context.Index;
        _lastTapZone = context.Zone;
        ScheduleSingleTapMenu(context, slotCenterGlobal);
    }

    public void OnSlotContextMenu(ItemSlotGestureContext context, GdVector2 slotCenterGlobal)
    {
        if (context.Zone is not (ItemSlotGestureZone.ShopCatalog or ItemSlotGestureZone.ShopBag))
            return;
        // The context menu replaces any pending single-tap menu and forgets the last tap, so a
        // following tap cannot pair with it.
        ClearSingleTapTimer();
        _lastTapIndex = -1;
        OpenShopItemTapMenu(context, slotCenterGlobal);
    }

    public void OnSlotLongPressDrag(ItemSlotGestureContext context, GdVector2 globalStart)
    {
        ClearSingleTapTimer();
        // A second long press during an active drag is ignored, so the payload of the current drag
        // is never overwritten.
        if (_dragSession?.IsActive == true)
            return;
        if (context.Zone == ItemSlotGestureZone.ShopCatalog && !_catalogReady)
            return;
        if (!TryReadDragSource(context, out ItemStack? stack) || stack == null)
            return;
        // The disabled check runs after the stack is read, so empty bag slots have already been
        // rejected.
        if (context.Zone == ItemSlotGestureZone.ShopBag && IsBagSlotDragDisabled(context.Index))
            return;

        EnsureDragSession();
        _dragSource = context;
        _dragId = stack.Id;
        _dragModif = stack.Modif;
        _dragDurability = stack.Durability;
        // A stack reporting a count of zero is treated as one item, so buy and sell always move at
        // least one.
        _dragCount = stack.Count > 0 ? stack.Count : 1u;
        _dragMagLevel = stack.MagLevel;
        _dragCustomImageId = stack.CustomImageId;
        _dragIconTexture = ResolveDragIcon(context);
        // The catalog entry is cloned at drag start so a buy can still resolve its entry if the
        // visible catalog changes before the drop.
        _dragCatalogEntry = context.Zone == ItemSlotGestureZone.ShopCatalog
            ? CloneCatalogEntry(context.Index)
            : null;
        Control? dragGhost = FindShopSlot(context)?.CreateDragGhost();
        _dragSession.Begin(null, globalStart, dragGhost);
        MarkSlotDragging(context);
    }

    public override void _Process(double delta)
    {
        if (_dragSession?.IsActive != true)
            return;

        // In cross-window mode the session is polled each frame; a false poll means the pointer
        // was released, and the drop uses the position it reports.
        if (CrossWindowDrag.Enabled)
        {
            if (!_dragSession.PollCrossWindow(out GdVector2 globalPos))
            {
                FinishShopDrag(globalPos);
                return;
            }

            // Edge scrolling only runs while the pointer is over this panel, but the insert stripe
            // updates in either case.
            if (CrossWindowDrag.IsPointerOver(this, CrossWindowDrag.ScreenMouse))
                UpdateShopDragEdgeScroll(delta);
            UpdateInsertStripe();
            return;
        }

        UpdateShopDragEdgeScroll(delta);
        UpdateInsertStripe();
    }

    public override void _Input(InputEvent @event)
    {
        if (_dragSession?.IsActive != true)
            return;

        if (CrossWindowDrag.Enabled)
        {
            // In cross-window mode only a left-button release ends the drag. Other input passes
            // through untouched.
            if (@event is InputEventMouseButton
                {
                    Pressed: false,
                    ButtonIndex: MouseButton.Left,
                })
            {
                Window? window = GetWindow();
                // Prefers the pointer position within this window and falls back to the session's
                // last known pointer.
                GdVector2 pos = window != null
                    && CrossWindowDrag.TryMouseCanvas(window, out GdVector2 inWin)
                    ? inWin
                    : _dragSession.PointerGlobal;
                FinishShopDrag(pos);
                GetViewport().SetInputAsHandled();
            }

            return;
        }

        // Input the session consumes, such as motion, does not end the drag; FinishFromInput only
        // returns a position for an event that drops.
        if (_dragSession.HandleInput(@event))
            return;

        GdVector2? globalPos = _dragSession.FinishFromInput(@event);
        if (!globalPos.HasValue)
            return;
        FinishShopDrag(globalPos.Value);
        GetViewport().SetInputAsHandled();
    }

    private void FinishShopDrag(GdVector2 globalPosition)
    {
        if (_dragSession == null || !_dragSession.IsActive)
            return;

        // The source and payload flag are captured before End, because the drop and restore logic
        // below still need them.
        ItemSlotGestureContext source = _dragSource;
        bool hadPayload = _dragId != 0;
        _shopGrid.SetInsertStripe(-1);
        _dragSession.End(_ => { });

        if (!hadPayload)
        {
            ResetSlotGesture(source);
            return;
        }

        try
        {
            // A drop outside every bag and catalog slot, or back onto the source slot, puts the
            // item back where it came from.
            if (!TryResolveDropTarget(globalPosition, out ItemSlotGestureContext target))
            {
                RestoreDragSource();
                return;
            }

            if (target.Zone == source.Zone && target.Index == source.Index)
            {
                RestoreDragSource();
                return;
            }

            ApplyShopDrop(source, target);
        }
        finally
        {
            // The source slot's gesture state is reset on every path, including when the drop
            // handler throws.
            ResetSlotGesture(source);
        }
    }

    private void ApplyShopDrop(ItemSlotGestureContext from, ItemSlotGestureContext to)
    {
        // Routes by source and target zone: catalog to bag buys, bag to catalog sells, bag to bag
        // swaps, and catalog to catalog reorders. Any other pair restores the source.
        switch (from.Zone, to.Zone)
        {
            case (ItemSlotGestureZone.ShopCatalog, ItemSlotGestureZone.ShopBag):
                BuyFromShopToBag(from.Index, to.Index);
                break;
            case (ItemSlotGestureZone.ShopBag, ItemSlotGestureZone.ShopCatalog):
                SellFromBagToShop(from.Index, to.Index);
                break;
            case (ItemSlotGestureZone.ShopBag, ItemSlotGestureZone.ShopBag):
                SwapBagSlots(from.Index, to.Index);
                break;
            case (ItemSlotGestureZone.ShopCatalog, ItemSlotGestureZone.ShopCatalog):
                SwapShopCatalog(from.Index, to.Index);
                break;
            default:
                RestoreDragSource();
                break;
        }

        // Each handler has already used or copied the payload it needs before this point, for
        // example the snapshot captured by the deferred sell dialog.
        ClearDragPayload();
    }

    private void BuyFromShopToBag(int catalogIndex, int bagIndex = -1)
    {
        // A zero Id counts the same as a missing entry, and the item is put back.
        ShopItemEntry? entry = ResolveBuyCatalogEntry(catalogIndex);
        if (entry == null || entry.Id == 0)
        {
            RestoreDragSource();
            return;
        }

        // The dragged count is passed on, so a catalog drag offers the full count read from the
        // entry when the drag started.
        PromptBuyItem(entry, catalogIndex, bagIndex, _dragCount);
    }

    private ShopItemEntry? ResolveBuyCatalogEntry(int catalogIndex)
    {
        // An in-range drop index uses the live visible entry. Otherwise it falls back to the clone
        // taken at drag start, then to a search by id, modifier and durability.
        if (catalogIndex >= 0 && catalogIndex < _visibleCatalogBuffer.Count)
            return _visibleCatalogBuffer[catalogIndex];
        return _dragCatalogEntry ?? ResolveDragCatalogEntry(catalogIndex);
    }

    /// <summary>
    /// Returns a field-by-field copy, so later changes to the visible buffer do not change the
    /// drag's entry.
    /// </summary>
    private ShopItemEntry? CloneCatalogEntry(int catalogIndex)
    {
        if (catalogIndex < 0 || catalogIndex >= _visibleCatalogBuffer.Count)
            return null;
        ShopItemEntry e = _visibleCatalogBuffer[catalogIndex];
        return new ShopItemEntry
        {
            Id = e.Id,
            Modif = e.Modif,
            Durability = e.Durability,
            Count = e.Count,
            Sale = e.Sale,
            Purchase = e.Purchase,
            Limit = e.Limit,
            ShopIndex = e.ShopIndex,
            MagLevel = e.MagLevel,
        };
    }

    /// <summary>
    /// Tries the preferred index first and then scans the whole buffer, returning the first entry
    /// whose id, modifier and durability match the drag payload.
    /// </summary>
    private ShopItemEntry? ResolveDragCatalogEntry(int preferredIndex)
    {
        if (preferredIndex >= 0 && preferredIndex < _visibleCatalogBuffer.Count)
        {
            ShopItemEntry preferred = _visibleCatalogBuffer[preferredIndex];
            if (preferred.Id == _dragId && preferred.Modif == _dragModif
                && preferred.Durability == _dragDurability)
                return preferred;
        }
        foreach (ShopItemEntry entry in _visibleCatalogBuffer)
        {
            if (entry.Id == _dragId && entry.Modif == _dragModif
                && entry.Durability == _dragDurability)
                return entry;
        }
        return null;
    }

    private void SellFromBagToShop(int bagIndex, int catalogIndex)
    {
        if (_dragId == 0)
        {
            RestoreDragSource();
            return;
        }

        ItemStack stack = CreateDragStackSnapshot();
        // The shop owner does not sell. Instead the put-item dialog opens, deferred to the next
        // idle step after the slot is redrawn. The index and stack are copied into locals so the
        // closure still has them after the payload is cleared.
        if (_shop.IsOwner)
        {
            int index = bagIndex;
            int target = catalogIndex;
            Callable.From(() =>
            {
                // The panel may be freed before the deferred call runs.
                if (!IsInstanceValid(this))
                    return;
                RefreshBagSlot(index);
                ShopPutItemDialog.Show(this, _shop, stack, index, target);
            }).CallDeferred();
            return;
        }

        // Non-owners can only sell items the shop accepts; anything else is put back in the bag.
        if (!_shop.CanSellInventoryItem(stack, _world.Items))
        {
            RestoreDragSource();
            return;
        }

        // Zero becomes one, and the count never exceeds the snapshot's stack count.
        uint sellCount = _dragCount > 0 ? _dragCount : 1u;
        if (sellCount > stack.Count)
            sellCount = stack.Count;
        SendSell(stack, sellCount, bagIndex, catalogIndex);
    }

    /// <summary>
    /// Builds a new stack from the drag fields, so it does not depend on the live bag slot.
    /// </summary>
    private ItemStack CreateDragStackSnapshot()
    {
        ItemStack stack = new ItemStack();
        stack.Set(_dragId, _dragModif, _dragDurability, _dragCount, _dragMagLevel, _dragCustomImageId);
        return stack;
    }

    private void SwapBagSlots(int fromIndex, int toIndex)
    {
        // Both indexes must map to distinct inventory cells within SlotCount; otherwise the drag
        // is restored.
        if (!TryGetBagCell(fromIndex, out int srcCell)
            || !TryGetBagCell(toIndex, out int dstCell)
            || srcCell == dstCell)
        {
            RestoreDragSource();
            return;
        }

        if (!TryGetBagStack(fromIndex, out ItemStack? fromStack)
            || !TryGetBagStack(toIndex, out ItemStack? toStack))
        {
            RestoreDragSource();
            return;
        }

        // The target's contents are copied first, because toStack is overwritten with the dragged
        // item on the next step.
        uint targetId = toStack!.Id;
        int targetModif = toStack.Modif;
        uint targetDurability = toStack.Durability;
        uint targetCount = toStack.Count;
        int targetMagLevel = toStack.MagLevel;
        uint targetCustom = toStack.CustomImageId;

        toStack.Set(_dragId, _dragModif, _dragDurability, _dragCount, _dragMagLevel, _dragCustomImageId);
        // An empty target, with zero id and zero custom image, leaves the source empty; otherwise
        // the source gets the target's old item, completing the swap.
        if (targetId == 0 && targetCustom == 0)
            fromStack!.Clear();
        else
            fromStack!.Set(targetId, targetModif, targetDurability, targetCount, targetMagLevel, targetCustom);

        RefreshBagSlot(fromIndex);
        RefreshBagSlot(toIndex);
        // The local bags are updated before the server is told, and both slots are redrawn so the
        // swap shows at once.
        SendInventoryReplace(srcCell, dstCell, (int)_dragCount);
    }

    private void SwapShopCatalog(int fromIndex, int toIndex)
    {
        // Catalog reordering is only allowed for the owner of a private shop, which matches the
        // condition for the insert stripe.
        if (!_shop.IsOwner || !_shop.IsPrivateShop)
        {
            RestoreDragSource();
            return;
        }
        if (fromIndex < 0 || toIndex < 0
            || fromIndex >= _visibleCatalogBuffer.Count
            || toIndex >= _visibleCatalogBuffer.Count)
        {
            RestoreDragSource();
            return;
        }

        ShopItemEntry a = _visibleCatalogBuffer[fromIndex];
        ShopItemEntry b = _visibleCatalogBuffer[toIndex];
        // Visible positions are turned into each entry's ShopIndex before they are sent. No local
        // reorder happens here.
        ShopCommands.SwapPrivateItems(
            GameSession.Instance.ConnectDialog, a.ShopIndex, b.ShopIndex);
    }

    private bool TryReadDragSource(ItemSlotGestureContext context, out ItemStack? stack)
    {
        stack = null;
        switch (context.Zone)
        {
            case ItemSlotGestureZone.ShopCatalog:
            {
                // Catalog sources build a new stack with custom image 0. Bag sources below return
                // the live stack from the inventory.
                if (context.Index < 0 || context.Index >= _visibleCatalogBuffer.Count)
                    return false;
                ShopItemEntry e = _visibleCatalogBuffer[context.Index];
                stack = new ItemStack();
                stack.Set(e.Id, e.Modif, e.Durability, e.Count, e.MagLevel, 0u);
                return !stack.IsEmpty;
            }
            case ItemSlotGestureZone.ShopBag:
            {
                // Either zone reports success only for a non-empty stack, so empty slots never
                // start a drag.
                if (context.Index < 0 || context.Index >= _world.Inventory.Bags.Count)
                    return false;
                stack = _world.Inventory.Bags[context.Index];
                return !stack.IsEmpty;
            }
            default:
                return false;
        }
    }

    private Texture2D? ResolveDragIcon(ItemSlotGestureContext context)
    {
        switch (context.Zone)
        {
            case ItemSlotGestureZone.ShopCatalog:
                foreach (ShopTradeSlotView slot in _shopGrid.EnumerateVisibleSlots())
                {
                    if (slot.SlotIndex == context.Index)
                        return slot.GetDragIcon();
                }
                break;
            case ItemSlotGestureZone.ShopBag:
                if (context.Index >= 0 && context.Index < _bagGrid.Slots.Count)
                    return _bagGrid.Slots[context.Index].GetDragIcon();
                break;
        }
        return null;
    }

    /// <summary>
    /// Does nothing once the payload is cleared, so later calls after a handled drop have no
    /// effect.
    /// </summary>
    private void RestoreDragSource()
    {
        if (_dragId == 0)
            return;

        // Only bag sources have a stack to write back into. A catalog source just has its payload
        // dropped and the view refreshed.
        if (_dragSource.Zone == ItemSlotGestureZone.ShopBag
            && TryGetBagStack(_dragSource.Index, out ItemStack? src))
        {
            src!.Set(_dragId, _dragModif, _dragDurability, _dragCount, _dragMagLevel, _dragCustomImageId);
            RefreshBagSlot(_dragSource.Index);
        }

        ClearDragPayload();
        QueueRefreshCoalesced();
    }

    /// <summary>
    /// Zeroing _dragId is what marks "no payload" for FinishShopDrag and RestoreDragSource.
    /// </summary>
    private void ClearDragPayload()
    {
        _dragId = 0;
        _dragModif = 0;
        _dragDurability = 0;
        _dragCount = 0;
        _dragMagLevel = 0;
        _dragCustomImageId = 0;
        _dragCatalogEntry = null;
        _dragIconTexture = null;
    }

    /// <summary>
    /// Exact slot hits are checked first, bag before catalog. The scroll-area math below then
    /// catches drops that fall where no slot view is currently found.
    /// </summary>
    private bool TryResolveDropTarget(GdVector2 globalPosition, out ItemSlotGestureContext target)
    {
        if (TryHitBagSlot(globalPosition, out int bagIndex))
        {
            target = ItemSlotGestureContext.ShopBag(bagIndex);
            return true;
        }
        if (TryHitCatalogSlot(globalPosition, out int catIndex))
        {
            target = ItemSlotGestureContext.ShopCatalog(catIndex);
            return true;
        }
        if (TryResolveBagIndexInScroll(globalPosition, out bagIndex))
        {
            target = ItemSlotGestureContext.ShopBag(bagIndex);
            return true;
        }
        if (TryResolveCatalogIndexInScroll(globalPosition, out catIndex))
        {
            target = ItemSlotGestureContext.ShopCatalog(catIndex);
            return true;
        }
        target = default;
        return false;
    }

    private bool TryHitBagSlot(GdVector2 globalPosition, out int bagIndex)
    {
        bagIndex = -1;
        for (int i = 0; i < _bagGrid.Slots.Count; i++)
        {
            // Slot views beyond the inventory's SlotCount never accept a drop.
            if (i >= _world.Inventory.SlotCount)
                continue;
            if (_bagGrid.Slots[i].GetGlobalRect().HasPoint(globalPosition))
            {
                bagIndex = i;
                return true;
            }
        }
        return false;
    }

    private bool TryHitCatalogSlot(GdVector2 globalPosition, out int catalogIndex)
    {
        return _shopGrid.TryHitCatalogIndex(globalPosition, out catalogIndex);
    }

    private bool TryResolveBagIndexInScroll(GdVector2 globalPosition, out int bagIndex)
    {
        bagIndex = -1;
        if (!IsInstanceValid(_bagScroll) || !_bagScroll.GetGlobalRect().HasPoint(globalPosition))
            return false;
        if (!IsInstanceValid(_bagGrid))
            return false;

        // Maps the global point into the grid's own coordinates, so scroll offset and canvas
        // transform are already taken into account.
        GdVector2 local = _bagGrid.GetGlobalTransformWithCanvas().AffineInverse() * globalPosition;
        if (local.X < 0f || local.Y < 0f)
            return false;

        int sx = ShopLayout.StepX(this);
        int sy = ShopLayout.StepY(ShopLayout.OneLineCardHeight(this), this);
        if (sx <= 0 || sy <= 0 || _bagGrid.ColumnCount < 1)
            return false;

        // Cells are laid out at a fixed step after a half-gap margin. For example, with a step of
        // 100, a half gap of 5 and card width 90, local X 215 becomes 210, giving column 2 with 10
        // px inside the card. A point in the gap past 90 is rejected.
        local -= new GdVector2(ShopLayout.HalfGap(this), ShopLayout.HalfGap(this));
        int col = (int)(local.X / sx);
        int row = (int)(local.Y / sy);
        if (col < 0 || col >= _bagGrid.ColumnCount)
            return false;
        float localX = local.X - col * sx;
        float localY = local.Y - row * sy;
        if (localX > ShopLayout.CardWidth(this) || localY > ShopLayout.OneLineCardHeight(this))
            return false;

        // Converts the row and column to a flat bag index, which must also fall below SlotCount.
        bagIndex = row * _bagGrid.ColumnCount + col;
        return bagIndex >= 0 && bagIndex < _world.Inventory.SlotCount;
    }

    private bool TryResolveCatalogIndexInScroll(GdVector2 globalPosition, out int catalogIndex)
    {
        catalogIndex = -1;
        if (!IsInstanceValid(_shopScroll) || !_shopScroll.GetGlobalRect().HasPoint(globalPosition))
            return false;
        // Limits catalog hits to points inside the catalog scroll area.
        return _shopGrid.TryHitCatalogIndex(globalPosition, out catalogIndex);
    }

    private void UpdateInsertStripe()
    {
        int insert = -1;
        ItemSlotDragSession? drag = _dragSession;
        // The stripe shows only while a catalog item is dragged over a catalog slot by the owner
        // of a private shop. In every other case, -1 hides it.
        if (drag?.IsActive == true
            && _shop.IsOwner
            && _shop.IsPrivateShop
            && _dragSource.Zone == ItemSlotGestureZone.ShopCatalog
            && TryHitCatalogSlot(drag.PointerGlobal, out int catIndex))
        {
            insert = catIndex;
        }

        _shopGrid.SetInsertStripe(insert);
    }

    private ShopTradeSlotView? FindShopSlot(ItemSlotGestureContext context)
    {
        if (context.Zone == ItemSlotGestureZone.ShopCatalog)
        {
            foreach (ShopTradeSlotView slot in _shopGrid.EnumerateVisibleSlots())
            {
                if (slot.SlotIndex == context.Index)
                    return slot;
            }
        }
        else if (context.Zone == ItemSlotGestureZone.ShopBag
                 && context.Index >= 0 && context.Index < _bagGrid.Slots.Count)
            return _bagGrid.Slots[context.Index];
        return null;
    }

    /// <summary>
    /// The catalog area is checked first. Only the area under the pointer scrolls, and a zero or
    /// negative delta does nothing.
    /// </summary>
    private void UpdateShopDragEdgeScroll(double delta)
    {
        if (_dragSession == null || !_dragSession.IsActive || delta <= 0d)
            return;

        GdVector2 p = _dragSession.PointerGlobal;
        if (IsInstanceValid(_shopScroll) && _shopScroll.GetGlobalRect().HasPoint(p))
            UpdateEdgeScrollFor(_shopScroll, p, delta);
        else if (IsInstanceValid(_bagScroll) && _bagScroll.GetGlobalRect().HasPoint(p))
            UpdateEdgeScrollFor(_bagScroll, p, delta);
    }

    private static void UpdateEdgeScrollFor(DragPanScroll scroll, GdVector2 pointerGlobal, double delta)
    {
        if (!IsInstanceValid(scroll))
            return;
        Rect2 rect = scroll.GetGlobalRect();
        const float edge = 56f;
        const float speed = 360f;
        float y = pointerGlobal.Y;
        float top = rect.Position.Y;
        float bottom = rect.Position.Y + rect.Size.Y;
        // Scroll speed grows linearly within 56 px of an edge. For example, 14 px below the top
        // gives t = 0.75, so at delta 0.016 the step is 360 × 0.75 × 0.016 = 4.32. The bottom edge
        // uses the same formula with a negative sign.
        if (y < top + edge)
        {
            float t = 1f - Mathf.Clamp((y - top) / edge, 0f, 1f);
            scroll.ApplyScrollDelta(speed * t * (float)delta);
        }
        else if (y > bottom - edge)
        {
            float t = 1f - Mathf.Clamp((bottom - y) / edge, 0f, 1f);
            scroll.ApplyScrollDelta(-speed * t * (float)delta);
        }
    }

    /// <summary>
    /// Unlike TryGetBagCell, this is bounded by the Bags list length, not by SlotCount.
    /// </summary>
    private bool TryGetBagStack(int bagIndex, out ItemStack? stack)
    {
        stack = null;
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            return false;
        stack = _world.Inventory.Bags[bagIndex];
        return true;
    }

    private bool TryGetBagCell(int bagIndex, out int cell)
    {
        cell = -1;
        if (bagIndex < 0 || bagIndex >= _world.Inventory.SlotCount)
            return false;
        // Bag indexes map to cells by a fixed offset of 12, so bag 0 is cell 12 and bag 5 is cell
        // 17.
        cell = 12 + bagIndex;
        return true;
    }

    private void SendInventoryReplace(int srcCell, int dstCell, int count)
    {
        // When not logged in, the local swap stays and nothing is sent.
        if (!GameSession.Instance.ConnectDialog.IsLoggedIn)
            return;
        if (count < 1)
            count = 1;
        // The context sync is sent right before the replace request, using the current player and
        // location IDs.
        GameSession.Instance.ConnectDialog.SyncSaltContext(_world.Player.ID, _world.Loc.ID);
        GameSession.Instance.ConnectDialog.InventoryReplace(srcCell, dstCell, count);
    }

    private void RefreshBagSlot(int bagIndex)
    {
        if (bagIndex < 0 || bagIndex >= _bagGrid.Slots.Count)
            return;
        // Out-of-range indexes are ignored, so callers can refresh without checking bounds first.
        BindBagSlot(bagIndex);
    }

    /// <summary>
    /// Catalog slots are matched through the visible views. A catalog slot scrolled out of view has
    /// no view to reset.
    /// </summary>
    private void ResetSlotGesture(ItemSlotGestureContext context)
    {
        switch (context.Zone)
        {
            case ItemSlotGestureZone.ShopCatalog:
                foreach (ShopTradeSlotView slot in _shopGrid.EnumerateVisibleSlots())
                {
                    if (slot.SlotIndex == context.Index)
                        slot.ResetGesture();
                }
                break;
            case ItemSlotGestureZone.ShopBag:
                if (context.Index >= 0 && context.Index < _bagGrid.Slots.Count)
                    _bagGrid.Slots[context.Index].ResetGesture();
                break;
        }
    }

    private void MarkSlotDragging(ItemSlotGestureContext context)
    {
        switch (context.Zone)
        {
            case ItemSlotGestureZone.ShopCatalog:
                foreach (ShopTradeSlotView slot in _shopGrid.EnumerateVisibleSlots())
                {
                    if (slot.SlotIndex == context.Index)
                        slot.MarkSlotDragging();
                }
                break;
            case ItemSlotGestureZone.ShopBag:
                if (context.Index >= 0 && context.Index < _bagGrid.Slots.Count)
                    _bagGrid.Slots[context.Index].MarkSlotDragging();
                break;
        }
    }

    /// <summary>
    /// Each schedule replaces the previous timer and increments the generation, so only the latest
    /// tap can open a menu.
    /// </summary>
    private void ScheduleSingleTapMenu(ItemSlotGestureContext context, GdVector2 slotCenterGlobal)
    {
        ClearSingleTapTimer();
        _singleTapGen++;
        _singleTapScheduledGen = _singleTapGen;
        _singleTapPendingZone = context.Zone;
        _singleTapPendingIndex = context.Index;
        _singleTapPendingCenter = slotCenterGlobal;

        // The 0.3 s one-shot wait leaves room for a second tap to turn this into a double click.
        _singleTapTimer = new Timer
        {
            OneShot = true,
            WaitTime = 0.3f,
        };
        _singleTapTimer.Timeout += OnSingleTapMenuTimeout;
        AddChild(_singleTapTimer);
        _singleTapTimer.Start();
    }

    private void OnSingleTapMenuTimeout()
    {
        // The generation check skips the menu when a newer schedule has replaced this one.
        if (!IsInstanceValid(this) || _singleTapScheduledGen != _singleTapGen)
            return;
        var ctx = new ItemSlotGestureContext
        {
            Zone = _singleTapPendingZone,
            Index = _singleTapPendingIndex,
        };
        OpenShopItemTapMenu(ctx, _singleTapPendingCenter);
    }

    private void ClearSingleTapTimer()
    {
        // The handler is disconnected before the timer is freed, so a freed timer can no longer
        // trigger the menu.
        if (_singleTapTimer != null && IsInstanceValid(_singleTapTimer))
        {
            _singleTapTimer.Timeout -= OnSingleTapMenuTimeout;
            _singleTapTimer.QueueFree();
            _singleTapTimer = null;
        }
    }

    /// <summary>
    /// Closes any menu and pending tap. An active drag is cancelled and its item put back, and an
    /// idle drag just has its leftover payload cleared.
    /// </summary>
    private void CancelShopDrag()
    {
        ClearSingleTapTimer();
        CloseShopItemTapMenu();
        _shopGrid.SetInsertStripe(-1);
        if (_dragSession?.IsActive == true)
        {
            ItemSlotGestureContext source = _dragSource;
            _dragSession.Cancel();
            RestoreDragSource();
            ResetSlotGesture(source);
        }
        else
        {
            ClearDragPayload();
        }
    }

    bool ITradeSlotHost.IsCatalogReadyForGestures => _catalogReady;

    /// <summary>
    /// Created once, guarded by _infoLoadTimer. Both timers repeat and are started by the load
    /// pipeline, not automatically.
    /// </summary>
    private void EnsureLoadTimers()
    {
        if (_infoLoadTimer != null)
            return;
        _infoLoadTimer = new Timer
        {
            WaitTime = InfoLoadIntervalSec,
            OneShot = false,
            Autostart = false,
        };
        _infoLoadTimer.Timeout += OnInfoLoadTimer;
        AddChild(_infoLoadTimer);

        _imageLoadTimer = new Timer
        {
            WaitTime = ImageLoadIntervalSec,
            OneShot = false,
            Autostart = false,
        };
        _imageLoadTimer.Timeout += OnImageLoadTimer;
        AddChild(_imageLoadTimer);

        _refreshCoalescer = new UiResizeCoalescer(this, RefreshVisibleUi);
    }

    /// <summary>
    /// A catalog change stops any image loading in progress and restarts info loading from the
    /// first entry.
    /// </summary>
    private void OnShopCatalogChanged()
    {
        EnsureLoadTimers();
        StopImageLoading();
        BeginCatalogInfoLoad();
    }

    private void BeginCatalogInfoLoad()
    {
        // Gestures stay disabled until FinishCatalogInfoLoad sets _catalogReady again.
        _catalogReady = false;
        _bagGridReady = false;
        _infoScanComplete = false;
        StopBagGridBuild();
        _infoLoadIndex = 0;
        _imageLoadIndex = 0;
        _shop.ResetMissingInfoCount(_world.Items);
        SetShopInteractionEnabled(false);

        UpdateLoadProgress();
        // If every entry's info is already cached, loading finishes at once and no timer starts.
        if (_shop.CountMissingItemInfo(_world.Items) == 0)
        {
            FinishCatalogInfoLoad();
            return;
        }

        // The first batch is queued right away, and later batches follow on each timer tick.
        EnqueueInfoRequests(InfoLoadBatchSize);
        _infoLoadTimer!.Start();
        RefreshShopGrid();
        RefreshLightUi();
    }

    private void OnInfoLoadTimer()
    {
        if (_catalogReady || _infoScanComplete)
        {
            _infoLoadTimer?.Stop();
            return;
        }

        EnqueueInfoRequests(InfoLoadBatchSize);
        MarkInfoScanProgress();
        UpdateLoadProgress();
        QueueRefreshCoalesced();

        // Finishes when nothing is missing or the scan has covered every entry, so the catalog can
        // become ready while some replies are still outstanding.
        if (_shop.CountMissingItemInfo(_world.Items) == 0 || _infoScanComplete)
            FinishCatalogInfoLoad();
    }

    private void MarkInfoScanProgress()
    {
        if (_infoLoadIndex < _shop.ActiveEntries.Count)
            return;
        _infoScanComplete = true;
    }

    /// <summary>
    /// Advances _infoLoadIndex over entries in order and requests info only where the cache lacks
    /// usable info. Cached entries are skipped without counting toward the batch size.
    /// </summary>
    private int EnqueueInfoRequests(int batchSize)
    {
        IReadOnlyList<ShopItemEntry> entries = _shop.ActiveEntries;
        int queued = 0;
        while (_infoLoadIndex < entries.Count && queued < batchSize)
        {
            ShopItemEntry entry = entries[_infoLoadIndex++];
            if (!_world.Items.TryGet(entry.Id, entry.Modif, out ItemInfo? info)
                || info == null || info.IsEmpty)
            {
                _world.Items.RequestInfo(entry.Id, entry.Modif);
                queued++;
            }
        }
        return queued;
    }

    /// <summary>
    /// Once the catalog is ready, new info only triggers a refresh. Before that, the arrival of the
    /// last missing info completes loading.
    /// </summary>
    private void OnCatalogInfoArrived()
    {
        UpdateLoadProgress();
        if (_catalogReady)
        {
            QueueRefreshCoalesced();
            return;
        }
        if (_shop.CountMissingItemInfo(_world.Items) == 0)
            FinishCatalogInfoLoad();
    }

    private void FinishCatalogInfoLoad()
    {
        // The flag is set before filter options are rebuilt and interaction is enabled, so the
        // refresh that follows sees a ready catalog.
        _catalogReady = true;
        _shop.RebuildFilterOptionsFromCache(_world.Items);
        SetShopInteractionEnabled(true);
        UpdateLoadProgress();
        QueueRefreshCoalesced();
        StartImageLoading();
        _infoLoadTimer?.Stop();
    }

    private void StartImageLoading()
    {
        _imageLoadIndex = 0;
        _imageLoadTimer?.Start();
    }

    private void StopImageLoading()
    {
        _imageLoadTimer?.Stop();
    }

    /// <summary>
    /// Requests at most one image per tick. If an entry's info is still missing, the index stays
    /// put and the same entry is retried on the next tick. The timer stops after the last entry.
    /// </summary>
    private void OnImageLoadTimer()
    {
        IReadOnlyList<ShopItemEntry> entries = _shop.ActiveEntries;
        while (_imageLoadIndex < entries.Count)
        {
            ShopItemEntry entry = entries[_imageLoadIndex];
            ItemInfo? info = _world.Items.GetOrRequest(entry.Id, entry.Modif);
            if (info == null || info.IsEmpty)
                return;
            _imageLoadIndex++;
            var imageStack = new ItemStack();
            imageStack.Set(entry.Id, entry.Modif, entry.Durability, entry.Count, entry.MagLevel, 0u);
            _world.Items.RequestImageForStack(imageStack, 90);
            return;
        }
        _imageLoadTimer?.Stop();
    }

    private void UpdateLoadProgress()
    {
        if (!IsInstanceValid(_loadProgress))
            return;
        // The bar shows only while a non-empty catalog is still loading. Header heights are
        // re-synced only when its visibility changes.
        int total = _shop.ActiveEntries.Count;
        bool show = total > 0 && !_catalogReady;
        if (_loadProgress.Visible != show)
        {
            _loadProgress.Visible = show;
            SyncColumnHeaderHeights();
        }
        if (!show)
        {
            if (IsInstanceValid(_loadStatusLabel))
                _loadStatusLabel.Visible = false;
            return;
        }
        // For example, 40 entries with 6 still missing gives a bar value of 34 out of 40 and a
        // label showing 34 of 40.
        int missing = _shop.CountMissingItemInfo(_world.Items);
        int loaded = total - missing;
        _loadProgress.MaxValue = total;
        _loadProgress.Value = loaded;
        if (IsInstanceValid(_loadStatusLabel))
        {
            _loadStatusLabel.Visible = true;
            _loadStatusLabel.Text = GameLocale.TrFormat("SHOP_LOADING_ITEMS", loaded, total);
        }
    }
}
