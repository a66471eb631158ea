/*
 * Manages the touch shop panel: it enables or disables its controls, refreshes it, builds the bag
 * grid across timer ticks, stops catalog loading, and opens radial tap menus for catalog and bag
 * slots. A tap is routed by zone to a catalog or bag menu. That menu checks its index against the
 * current list, then builds an item card header plus a buy or sell entry and a favorite entry. The
 * bag build first grows the slot count in steps and then binds slots in batches, setting
 * _bagGridReady only once every slot is bound. ShutdownCatalogLoading stops the info, image and
 * bag timers and clears the readiness flags.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using Godot;
using TouchRadialMenuItem = BeldeVex.Scenes.Radial.RadialMenuItem;
using TouchRadialMenuHeader = BeldeVex.Scenes.Radial.RadialMenuHeader;

namespace BeldeVex.UI;

public partial class ShopPanel : Control, IUiResizeAware, ITradeSlotHost, IItemSlotGestureActions
{
    /// <summary>
    /// Each control is checked with IsInstanceValid, so this can run before the controls exist or
    /// after they are freed.
    /// </summary>
    private void SetShopInteractionEnabled(bool enabled)
    {
        if (GodotObject.IsInstanceValid(_typeFilter))
        {
            _typeFilter.Disabled = !enabled;
        }

        if (GodotObject.IsInstanceValid(_levelFilter))
        {
            _levelFilter.Disabled = !enabled;
        }

        if (GodotObject.IsInstanceValid(_searchEdit))
        {
            _searchEdit.Editable = enabled;
        }

        if (GodotObject.IsInstanceValid(_searchClearButton))
        {
            _searchClearButton.Enabled = enabled;
        }

        if (GodotObject.IsInstanceValid(_favoritesButton))
        {
            _favoritesButton.Disabled = !enabled;
        }

        if (GodotObject.IsInstanceValid(_sellAllButton))
        {
            // Sell-all is disabled only when interaction is off and the shop does not report
            // IsOwner, so an owner keeps it usable.
            _sellAllButton.Disabled = !enabled && !_shop.IsOwner;
        }

        if (GodotObject.IsInstanceValid(_shopScroll))
        {
            // While interaction is disabled, the scroll area stops mouse events instead of passing
            // them on.
            _shopScroll.MouseFilter = enabled ? MouseFilterEnum.Pass : MouseFilterEnum.Stop;
        }
    }

    /// <summary>
    /// Does nothing once this node has been freed, or when no coalescer exists.
    /// </summary>
    private void QueueRefreshCoalesced()
    {
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        _refreshCoalescer?.Request();
    }

    /// <summary>
    /// Unlike RefreshVisibleUi, this skips rebuilding the shop and bag grids and only updates the
    /// header, the footer and the column count.
    /// </summary>
    private void RefreshLightUi()
    {
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        RefreshHeader();
        RefreshFooter();
        UpdateGridColumns();
    }

    private void RefreshVisibleUi()
    {
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        RefreshHeader();
        RefreshShopGrid();
        RefreshBagGrid();
        RefreshFooter();
        UpdateGridColumns();
    }

    /// <summary>
    /// The timer is created once, on first use. It is added as a child so it ticks in the scene
    /// tree, and it repeats about every 16 ms until stopped.
    /// </summary>
    private void EnsureBagBuildTimer()
    {
        if (_bagBuildTimer != null)
        {
            return;
        }

        _bagBuildTimer = new Timer
        {
            WaitTime = 0.016,
            OneShot = false,
            Autostart = false,
        };
        _bagBuildTimer.Timeout += OnBagBuildTimer;
        AddChild(_bagBuildTimer);
    }

    /// <summary>
    /// The bind index and ready flag are reset before starting, so a restarted build binds again
    /// from slot 0.
    /// </summary>
    private void StartDeferredBagGridBuild(int targetCount)
    {
        EnsureBagBuildTimer();
        _bagBuildTarget = targetCount;
        _bagBindIndex = 0;
        _bagGridReady = false;
        _bagBuildTimer.Start();
    }

    private void OnBagBuildTimer()
    {
        // Phase one grows the slot count by up to BagGridSlotsPerTick per tick and binds nothing
        // until the target count is reached.
        if (_bagGrid.Slots.Count < _bagBuildTarget)
        {
            _bagGrid.EnsureSlotCountStep(_bagBuildTarget, BagGridSlotsPerTick);
            _bagGrid.UpdateGridMetrics();
            return;
        }

        // Phase two binds one batch per tick. For example, with a batch size of 8 and a target of
        // 20, successive ticks bind slots 0–7, 8–15 and 16–19.
        int end = Math.Min(_bagBindIndex + BagGridSlotsPerTick, _bagBuildTarget);
        for (int i = _bagBindIndex; i < end; i++)
        {
            BindBagSlot(i);
        }

        _bagBindIndex = end;
        if (_bagBindIndex < _bagBuildTarget)
        {
            return;
        }

        // The grid is marked ready only after the last batch is bound, and then the timer is
        // stopped.
        _bagGridReady = true;
        _bagGrid.UpdateGridMetrics();
        StopBagGridBuild();
    }

    private void StopBagGridBuild()
    {
        _bagBuildTimer?.Stop();
        _bagBuildTarget = 0;
        _bagBindIndex = 0;
    }

    /// <summary>
    /// Image deferral is switched off and pending coalesced refreshes are invalidated, so no queued
    /// work lands on a torn-down catalog.
    /// </summary>
    private void ShutdownCatalogLoading()
    {
        if (_world != null)
        {
            _world.Items.DeferItemImages = false;
        }

        _refreshCoalescer?.Invalidate();
        _infoLoadTimer?.Stop();
        _imageLoadTimer?.Stop();
        StopBagGridBuild();
        _catalogReady = false;
        _bagGridReady = false;
        _infoScanComplete = false;
    }

    private ShopItemActionMenuHost ItemMenu => _itemMenuHost ??= new ShopItemActionMenuHost(this);

    /// <summary>
    /// Lifts the menu anchor 37.5 units above the slot center.
    /// </summary>
    private static Vector2 AdjustShopMenuAnchor(Vector2 slotCenterGlobal) => slotCenterGlobal - new Vector2(0f, 37.5f);

    private void OpenShopItemTapMenu(ItemSlotGestureContext context, Vector2 slotCenterGlobal)
    {
        Vector2 anchor = AdjustShopMenuAnchor(slotCenterGlobal);

        // Zones other than the catalog and the bag open no menu.
        switch (context.Zone)
        {
            case ItemSlotGestureZone.ShopCatalog:
                OpenCatalogTapMenu(context.Index, anchor);
                break;
            case ItemSlotGestureZone.ShopBag:
                OpenBagTapMenu(context.Index, anchor);
                break;
        }
    }

    private void OpenCatalogTapMenu(int catalogIndex, Vector2 center)
    {
        // Indices come from the visible-catalog buffer, so an index past its current end is
        // ignored.
        if (catalogIndex < 0 || catalogIndex >= _visibleCatalogBuffer.Count)
        {
            return;
        }

        ShopItemEntry entry = _visibleCatalogBuffer[catalogIndex];
        TouchRadialMenuHeader header = BuildCatalogItemHeader(entry);
        var menuItems = new List<TouchRadialMenuItem>
        {
            new TouchRadialMenuItem("trade", GameLocale.Tr("SHOP_BUY_TITLE"), () =>
            {
                // The menu is closed before the purchase runs. The buy uses the captured index
                // against the buffer as it is at tap time.
                ItemMenu.Close();
                BuyFromShop(catalogIndex);
            }),
        };
        menuItems.Add(TradeItemMenuBuilder.CreateFavoriteItem(ResolveCharacterKey(), entry.Id, () => ToggleItemFavorite(entry.Id)));

        ItemMenu.Open(center, menuItems, header, true);
    }

    private void OpenBagTapMenu(int bagIndex, Vector2 center)
    {
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
        {
            return;
        }

        ItemStack stack = _world.Inventory.Bags[bagIndex];
        if (stack.IsEmpty)
        {
            return;
        }

        TouchRadialMenuHeader header = BuildBagItemHeader(stack);

        // An unsellable stack still gets a menu with its item card but no actions.
        if (IsBagSlotDragDisabled(bagIndex))
        {
            ItemMenu.Open(center, Array.Empty<TouchRadialMenuItem>(), header, true);
            return;
        }

        var menuItems = new List<TouchRadialMenuItem>
        {
            new TouchRadialMenuItem("trade", GameLocale.Tr("SHOP_SELL_TITLE"), () =>
            {
                ItemMenu.Close();
                SellFromBag(bagIndex);
            }),
        };
        menuItems.Add(TradeItemMenuBuilder.CreateFavoriteItem(
            ResolveCharacterKey(),
            stack.Id,
            () => ToggleItemFavorite(stack.Id)));

        ItemMenu.Open(center, menuItems, header, true);
    }

    private TouchRadialMenuHeader BuildCatalogItemHeader(ShopItemEntry entry)
    {
        return new TouchRadialMenuHeader
        {
            Card = HintAnchors.BuildItem(entry.Id, entry.Modif, entry.Durability, HintShopSurface.Catalog),
        };
    }

    private TouchRadialMenuHeader BuildBagItemHeader(ItemStack stack)
    {
        return new TouchRadialMenuHeader
        {
            Card = HintAnchors.BuildItem(stack.Id, stack.Modif, stack.Durability, HintShopSurface.Bag),
        };
    }

    private bool IsBagSlotDragDisabled(int bagIndex)
    {
        // An out-of-range index counts as disabled. Otherwise the slot is disabled when it is
        // empty or the shop refuses to buy the stack.
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
        {
            return true;
        }

        ItemStack stack = _world.Inventory.Bags[bagIndex];
        return stack.IsEmpty || !_shop.CanSellInventoryItem(stack, _world.Items);
    }

    private void CloseShopItemTapMenu()
    {
        _itemMenuHost?.Close();
    }

    private void ToggleItemFavorite(uint itemId)
    {
        string characterKey = ResolveCharacterKey();
        // A blank character key or item id 0 is ignored. Otherwise the stored favorite flag is
        // flipped and the shop is notified so it can react.
        if (string.IsNullOrWhiteSpace(characterKey) || itemId == 0u)
        {
            return;
        }

        ItemMenu.Close();
        bool next = !BeldeVex.Storage.InventoryCharacterPrefsStore.IsFavorite(characterKey, itemId);
        BeldeVex.Storage.InventoryCharacterPrefsStore.SetFavorite(characterKey, itemId, next);
        _shop.NotifyFavoritePrefsChanged();
    }
}
