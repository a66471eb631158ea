/*
 * Drives a two-column trade panel: the shop catalog grid beside the player's bag grid, with
 * filter, search and currency rows above them and weight and currency footers below. Refresh
 * either redraws header, catalog and footer at once while item info is still missing, or hands off
 * to QueueRefreshCoalesced. RefreshShopGrid snapshots the visible catalog into
 * _visibleCatalogBuffer, and BindShopSlot, BuyFromShop, SendBuy and the fly effects all index into
 * that snapshot. Buying and selling either send at once or open a count dialog, then send through
 * ShopCommands and queue a deferred fly animation between slot centres. Inventory, currency and
 * image events lead back to QueueRefreshCoalesced.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Network;
using BeldeVex.Storage;
using Godot;
using System;
using System.Collections.Generic;

namespace BeldeVex.UI
{
    public partial class ShopPanel : Control, IUiResizeAware, ITradeSlotHost, IItemSlotGestureActions
    {
        /// <summary>
        /// Builds the footer under the shop column: a 48-pixel-high box holding a centred row with
        /// the currency label, a hidden icon and the amount label. The box is kept in _shopFooter
        /// so SyncColumnFooterHeights can later hide or resize it.
        /// </summary>
        private void BuildShopFooter(VBoxContainer column)
        {
            VBoxContainer outer = new();
            outer.AddThemeConstantOverride("separation", 0);
            // 48 is the same height SyncColumnFooterHeights gives both footers for non-private
            // shops, so the two columns end level.
            outer.CustomMinimumSize = new Vector2(0, 48);
            _shopFooter = outer;
            column.AddChild(outer);

            HBoxContainer actionsRow = new()
            {
                Alignment = BoxContainer.AlignmentMode.Center,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            actionsRow.AddThemeConstantOverride("separation", 6);
            outer.AddChild(actionsRow);

            _shopCurrencyRow = new HBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            _shopCurrencyRow.AddThemeConstantOverride("separation", 4);
            actionsRow.AddChild(_shopCurrencyRow);

            _currencyLabel = new Label { Text = GameLocale.Tr("SHOP_CURRENCY_LABEL") };
            _shopCurrencyRow.AddChild(_currencyLabel);

            // Starts hidden; RequestCurrencyIcon shows it only once it has a texture, and
            // IgnoreSize with KeepAspectCentered fits any texture size into the 20x20 box.
            _currencyIcon = new TextureRect
            {
                CustomMinimumSize = new Vector2(20, 20),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Visible = false,
            };
            _shopCurrencyRow.AddChild(_currencyIcon);

            _currencyValueLabel = new Label { SizeFlagsHorizontal = SizeFlags.ShrinkBegin, HorizontalAlignment = HorizontalAlignment.Left };
            _shopCurrencyRow.AddChild(_currencyValueLabel);

        }

        /// <summary>
        /// Gives the shop and bag header blocks a shared minimum height in landscape, so both grids
        /// start at the same vertical offset. The measurement runs deferred at idle time, so the
        /// callback rechecks validity because the panel or either block may have been freed by
        /// then.
        /// </summary>
        private void SyncColumnHeaderHeights()
        {
            if (!GodotObject.IsInstanceValid(_shopHeaderBlock) || !GodotObject.IsInstanceValid(_bagHeaderBlock))
            {
                return;
            }

            // In portrait the shared minimum is cleared, so each block returns to its own natural
            // height.
            if (PortraitUi.IsPortraitLayout(this))
            {
                _shopHeaderBlock.CustomMinimumSize = Vector2.Zero;
                _bagHeaderBlock.CustomMinimumSize = Vector2.Zero;
                return;
            }

            Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(this) ||
                    !GodotObject.IsInstanceValid(_shopHeaderBlock) ||
                    !GodotObject.IsInstanceValid(_bagHeaderBlock))
                {
                    return;
                }

                float shopH = _shopHeaderBlock.Size.Y;
                float bagH = _bagHeaderBlock.Size.Y;
                // Example: shop header 60 high, bag header 44 high gives both a minimum of 60; a
                // shared value of 0 means neither was measured yet, so the minimums are left
                // unchanged.
                float shared = Mathf.Max(shopH, bagH);
                if (shared > 0f)
                {
                    _shopHeaderBlock.CustomMinimumSize = new Vector2(0f, shared);
                    _bagHeaderBlock.CustomMinimumSize = new Vector2(0f, shared);
                }
            }).CallDeferred();
        }

        private void SyncColumnFooterHeights()
        {
            if (!GodotObject.IsInstanceValid(_shopFooter) || !GodotObject.IsInstanceValid(_bagFooter))
            {
                return;
            }

            // Private shops hide the shop footer entirely by giving it height 0, while the bag
            // footer always keeps 48.
            int minH = _shop.IsPrivateShop ? 0 : 48;
            _shopFooter.Visible = minH > 0;
            _shopFooter.CustomMinimumSize = new Vector2(0f, minH);
            _bagFooter.CustomMinimumSize = new Vector2(0f, 48f);
        }

        /// <summary>
        /// Returns a scroll box that scrolls only vertically, plus its content column through the
        /// out parameter; the column shrinks to its contents instead of filling the scroll width.
        /// </summary>
        private static DragPanScroll CreateScrollHost(out VBoxContainer content)
        {
            DragPanScroll scroll = new()
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
                PanOverChildContent = true,
            };

            content = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
                SizeFlagsVertical = SizeFlags.ShrinkBegin,
            };
            scroll.AddChild(content);
            return scroll;
        }

        /// <summary>
        /// Does no redrawing here; QueueRefreshCoalesced does the work later.
        /// </summary>
        private void OnInventoryChanged()
        {
            QueueRefreshCoalesced();
        }

        /// <summary>
        /// Hands the new item info to the shop model first, so its record of missing info is
        /// updated before OnCatalogInfoArrived runs.
        /// </summary>
        private void OnItemInfoChanged(uint id, int modif)
        {
            _shop.NotifyItemInfoReceived(id, modif, _world.Items);
            OnCatalogInfoArrived();
        }

        /// <summary>
        /// Clears both the text box and the model's search text; does nothing if the edit box was
        /// freed.
        /// </summary>
        private void ClearSearch()
        {
            if (!GodotObject.IsInstanceValid(_searchEdit))
            {
                return;
            }

            _searchEdit.Text = string.Empty;
            _shop.SetSearchText(string.Empty);
        }

        /// <summary>
        /// Key built from account login and player ID, passed to GetVisibleCatalog in
        /// RefreshShopGrid.
        /// </summary>
        private string ResolveCharacterKey()
        {
            return ClientDataPaths.BuildCharacterKey(_world.AccountLogin, _world.Player.ID);
        }

        /// <summary>
        /// Each option row carries its filter value as metadata (see RebuildFilterOptionButton), so
        /// the model gets the value, not the row index. It is ignored before the catalog is ready
        /// or while nothing is selected (Selected is -1).
        /// </summary>
        private void ApplyTypeFilter()
        {
            if (!_catalogReady || _typeFilter.Selected < 0)
            {
                return;
            }

            _shop.SetTypeFilter((int)_typeFilter.GetItemMetadata(_typeFilter.Selected));
        }

        /// <summary>
        /// Same rules as ApplyTypeFilter, for the level filter.
        /// </summary>
        private void ApplyLevelFilter()
        {
            if (!_catalogReady || _levelFilter.Selected < 0)
            {
                return;
            }

            _shop.SetLevelFilter((int)_levelFilter.GetItemMetadata(_levelFilter.Selected));
        }

        /// <summary>
        /// Does nothing while the shop is closed. While the catalog is not ready and the model
        /// still counts missing item info, it redraws header, shop grid and footer immediately and
        /// updates load progress. The bag grid is not redrawn here, and RefreshBagGrid would return
        /// early anyway until the catalog is ready. Otherwise it defers to QueueRefreshCoalesced.
        /// </summary>
        public void Refresh()
        {
            if (!_shop.IsOpen)
            {
                return;
            }

            if (!_catalogReady && _shop.CountMissingItemInfo(_world.Items) > 0)
            {
                RefreshHeader();
                RefreshShopGrid();
                RefreshFooter();
                UpdateLoadProgress();
                return;
            }

            QueueRefreshCoalesced();
        }

        private void RefreshHeader()
        {
            bool privateShop = _shop.IsPrivateShop;
            // Filters are hidden for private shops even when the model says FiltersVisible;
            // search, clear and favorites stay visible in every case.
            bool showFilters = _shop.FiltersVisible && !privateShop;
            _shopCurrencyRow.Visible = !privateShop;
            RefreshCurrencyDisplay();

            _sellAllButton.Text = ResolveSellAllCaption();

            _typeFilterLabel.Visible = showFilters;
            _typeFilter.Visible = showFilters;
            _levelFilterLabel.Visible = showFilters;
            _levelFilter.Visible = showFilters;

            _searchFilterLabel.Visible = true;
            _searchEdit.Visible = true;
            _searchClearButton.Visible = true;
            _favoritesButton.Visible = true;
            _favoritesButton.ButtonPressed = _shop.FavoritesOnly;

            // Filter options are rebuilt only once the catalog is ready, matching the guards in
            // ApplyTypeFilter and ApplyLevelFilter.
            if (_catalogReady)
            {
                RebuildFilterOptions();
            }

            // Runs last because the visibility changes above alter the header and footer sizes
            // being matched.
            SyncColumnHeaderHeights();
            SyncColumnFooterHeights();
        }

        /// <summary>
        /// The same button opens owner settings for the shop's owner (see OnSellAllPressed) and
        /// sells everything for anyone else, so its caption follows that choice.
        /// </summary>
        private string ResolveSellAllCaption()
        {
            return _shop.IsOwner ? GameLocale.Tr("SHOP_OWNER_TITLE") : GameLocale.Tr("SHOP_SELL_ALL");
        }

        private void RebuildFilterOptions()
        {
            RebuildFilterOptionButton(_typeFilter, _shop.TypeFilterOptions, "SHOP_FILTER_ALL_TYPES",
                ShopFilterLabels.TypeLabel);
            RebuildFilterOptionButton(_levelFilter, _shop.LevelFilterOptions, "SHOP_FILTER_ALL_LEVELS",
                ShopFilterLabels.LevelLabel);
        }

        /// <summary>
        /// Refills an OptionButton while keeping the previous selection by value rather than by
        /// row. Row 0 is always the "all" entry with metadata 0. Example: value 5 was selected and
        /// the new options are [3, 5, 9]; they land in rows 1 to 3, and row 2 is selected again. If
        /// 5 is no longer offered, the selection falls back to row 0.
        /// </summary>
        private static void RebuildFilterOptionButton(OptionButton button, IReadOnlyList<int> options, string allKey,
            Func<int, string> labelFactory)
        {
            int selectedValue = button.Selected >= 0 ? (int)button.GetItemMetadata(button.Selected) : 0;
            button.Clear();
            button.AddItem(GameLocale.Tr(allKey), 0);
            button.SetItemMetadata(0, 0);

            int selectedRow = 0;
            for (int i = 0; i < options.Count; i++)
            {
                int value = options[i];
                // Uses the current ItemCount as both the item id and the metadata index, so both
                // always equal the row.
                int row = button.ItemCount;
                button.AddItem(labelFactory(value), row);
                button.SetItemMetadata(row, value);
                if (value == selectedValue)
                {
                    selectedRow = row;
                }
            }

            button.Select(selectedRow);
        }

        /// <summary>
        /// Snapshots the visible catalog into the reusable buffer, then sizes the grid to at least
        /// MinVisibleSlots. With fewer entries than that, the extra slots exist but BindShopSlot
        /// binds them as empty cards.
        /// </summary>
        private void RefreshShopGrid()
        {
            _characterKey = ResolveCharacterKey();
            _visibleCatalogBuffer.Clear();
            _visibleCatalogBuffer.AddRange(_shop.GetVisibleCatalog(_world.Items, _characterKey));
            int desiredCount = Math.Max(MinVisibleSlots, _visibleCatalogBuffer.Count);
            _shopGrid.SetItemCount(desiredCount);
            _shopGrid.RefreshBindings();
        }

        /// <summary>
        /// Binds one catalog slot by its index into _visibleCatalogBuffer. Indexes past the buffer
        /// get an empty card with the same height and icon, so padding slots match real ones.
        /// </summary>
        private void BindShopSlot(int index, ShopTradeSlotView slot)
        {
            slot.Configure(this, index, ItemSlotGestureZone.ShopCatalog);
            slot.ConfigureGestures(this, _shopScroll);

            if (index >= _visibleCatalogBuffer.Count)
            {
                slot.BindShopCard(null, false, ShopLayout.CardHeight(_shop.CatalogPriceLineCount, this), [],
                    ShopCurrencyIcon.Get(_world, _shop.CurrencyId, this));
                return;
            }

            ShopItemEntry entry = _visibleCatalogBuffer[index];
            // Builds a fresh preview stack from the entry's fields for display only; it is not
            // part of the inventory.
            ItemStack preview = new();
            preview.Set(entry.Id, entry.Modif, entry.Durability, entry.Count, entry.MagLevel);
            slot.BindShopCard(preview, false, ShopLayout.CardHeight(_shop.CatalogPriceLineCount, this),
                ShopCardText.Catalog(_shop, entry),
                ShopCurrencyIcon.Get(_world, _shop.CurrencyId, this));
        }
        /// <summary>
        /// The bag grid is drawn only once the catalog is ready. Its first draw goes through
        /// StartDeferredBagGridBuild; later draws reuse and rebind the existing slots, at least
        /// MinVisibleSlots of them.
        /// </summary>
        private void RefreshBagGrid()
        {
            if (!_catalogReady)
            {
                return;
            }

            int desiredCount = Math.Max(MinVisibleSlots, _world.Inventory.SlotCount);
            if (!_bagGridReady)
            {
                StartDeferredBagGridBuild(desiredCount);
                return;
            }

            _bagGrid.EnsureSlotCount(desiredCount);
            for (int i = 0; i < desiredCount; i++)
            {
                BindBagSlot(i);
            }

            _bagGrid.UpdateGridMetrics();
        }

        private void BindBagSlot(int bagIndex)
        {
            ShopTradeSlotView slot = _bagGrid.Slots[bagIndex];
            slot.Configure(this, bagIndex, ItemSlotGestureZone.ShopBag);
            slot.ConfigureGestures(this, _bagScroll);

            // Padding slots past Bags.Count get a null stack; null or empty stacks, and stacks the
            // shop model refuses, are shown sell-locked.
            ItemStack? stack = bagIndex < _world.Inventory.Bags.Count ? _world.Inventory.Bags[bagIndex] : null;
            bool sellLocked = stack == null || stack.IsEmpty || !_shop.CanSellInventoryItem(stack, _world.Items);
            List<ShopCardLine> bagLines = stack == null ? [] : ShopCardText.Bag(_shop, stack, _world.Items);
            // Bag cards always use the one-line card height, while catalog cards take their height
            // from the catalog's price line count.
            slot.BindShopCard(stack, sellLocked, ShopLayout.OneLineCardHeight(this), bagLines,
                ShopCurrencyIcon.Get(_world, _shop.CurrencyId, this));
        }

        private void RefreshFooter()
        {
            // Weight and its maximum come from the inventory; the owner panel's cash is refreshed
            // only while that panel is still alive.
            _world.Inventory.GetDisplayWeight(_world.Player, _world.Items, out uint weight, out uint maxWeight);
            _weightLabel.Text = GameLocale.TrFormat("SHOP_WEIGHT", weight, maxWeight);
            RefreshBagCurrency();
            if (_ownerPanel != null && GodotObject.IsInstanceValid(_ownerPanel))
            {
                _ownerPanel.RefreshCash(_shop.ShopGold);
            }
        }

        private void OnCurrencyCatalogChanged()
        {
            QueueRefreshCoalesced();
        }

        /// <summary>
        /// Changes to any currency other than the shop's own are ignored.
        /// </summary>
        private void OnShopCurrencyChanged(uint currencyId)
        {
            if (_shop.IsOpen && currencyId == _shop.CurrencyId)
            {
                QueueRefreshCoalesced();
            }
        }

        /// <summary>
        /// Reacts to a newly loaded texture only if it may be the shop currency icon. Currency id 4
        /// is looked up as global id 0; other ids are looked up as they are. If neither lookup
        /// finds an entry, nothing happens. On a match, the shared icon cache is invalidated before
        /// the refresh is queued.
        /// </summary>
        private void OnImageTextureAvailable(ImageCategory category, uint imageId)
        {
            bool iconCategory = category == ImageCategory.Currency || category == ImageCategory.Items;
            if (!iconCategory || !_shop.IsOpen)
            {
                return;
            }

            uint globalCurrencyId = _shop.CurrencyId == 4u
                ? 0u
                : _shop.CurrencyId;
            CurrencyInfo? perShop = _world.CurrencyCatalog.Find(_shop.CurrencyId);
            CurrencyInfo? globalInfo = _world.CurrencyCatalog.Find(globalCurrencyId);
            if (perShop == null && globalInfo == null)
            {
                return;
            }

            // Without a global entry the expected image id is 0.
            uint desiredImageId = globalInfo?.ResolveImageId() ?? 0u;
            if (category == ImageCategory.Currency && imageId == desiredImageId)
            {
                ShopCurrencyIcon.Invalidate();
                QueueRefreshCoalesced();
                return;
            }

            if (category == ImageCategory.Items && globalInfo is { UsesItemImage: true } && imageId == globalInfo.ItemId)
            {
                ShopCurrencyIcon.Invalidate();
                QueueRefreshCoalesced();
            }
        }

        /// <summary>
        /// Shows the shop currency name, amount and icon on the shop row; the icon loads
        /// asynchronously and updates in place when the texture lands.
        /// </summary>
        private void RefreshCurrencyDisplay()
        {
            // Hides the icon when the shop is closed, is private, or the amount label has been
            // freed.
            if (!GodotObject.IsInstanceValid(_currencyValueLabel) || !_shop.IsOpen || _shop.IsPrivateShop)
            {
                if (GodotObject.IsInstanceValid(_currencyIcon))
                {
                    _currencyIcon.Visible = false;
                }

                return;
            }

            uint currencyId = _shop.CurrencyId;
            CurrencyInfo? currencyInfo = _world.CurrencyCatalog.Find(currencyId);
            string? name = currencyInfo?.Name;
            // A blank catalog name falls back to the localized platinum or gold name, chosen by
            // UsesPlatinum.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = _shop.UsesPlatinum ? GameLocale.Tr("SHOP_CURRENCY_PLATINUM") : GameLocale.Tr("SHOP_CURRENCY_GOLD");
            }

            // The catalog value is used when present; the wallet amount is used only when the
            // lookup gives no value.
            long amount = currencyInfo?.Value ?? _world.GetShopWalletCurrencyAmount(currencyId);
            string amountText = ShopMoneyFormat.FormatAmount(amount);
            _currencyValueLabel.Text = GameLocale.TrFormat("SHOP_CURRENCY_VALUE", name, amountText);
            RequestCurrencyIcon(currencyInfo, currencyId);
        }

        /// <summary>
        /// Takes the icon either from the currency's linked item image or from its own currency
        /// image. A cached texture is applied at once; otherwise an async request is made. Its
        /// callback drops the result if the icon was freed or the shop's currency changed in the
        /// meantime, which is checked against the captured currencyId. A null texture hides the
        /// icon.
        /// </summary>
        private void RequestCurrencyIcon(CurrencyInfo? info, uint currencyId)
        {
            if (!GodotObject.IsInstanceValid(_currencyIcon) || !ImageService.TryGetInstance(out ImageService images))
            {
                return;
            }

            if (info == null)
            {
                _currencyIcon.Visible = false;
                return;
            }

            if (info.UsesItemImage)
            {
                // While the item info is still empty or has no image id, the icon stays hidden.
                ItemInfo itemInfo = _world.Items.GetOrRequest(info.ItemId);
                if (itemInfo.IsEmpty || itemInfo.ImageId == 0)
                {
                    _currencyIcon.Visible = false;
                    return;
                }

                if (images.TryGetCachedTexture(ImageCategory.Items, itemInfo.ImageId, out Texture2D? cachedItemTexture) &&
                    cachedItemTexture != null)
                {
                    _currencyIcon.Texture = cachedItemTexture;
                    _currencyIcon.Visible = true;
                    return;
                }

                images.RequestItem(itemInfo.ImageId, itemInfo.LastTime, texture =>
                {
                    if (!GodotObject.IsInstanceValid(_currencyIcon) || _shop.CurrencyId != currencyId)
                    {
                        return;
                    }

                    _currencyIcon.Texture = texture;
                    _currencyIcon.Visible = texture != null;
                });
                return;
            }

            uint imageId = info.ResolveImageId();
            if (images.TryGetCachedTexture(ImageCategory.Currency, imageId, out Texture2D? cached) && cached != null)
            {
                _currencyIcon.Texture = cached;
                _currencyIcon.Visible = true;
                return;
            }

            images.RequestCurrency(imageId, info.ImageTime, texture =>
            {
                if (!GodotObject.IsInstanceValid(_currencyIcon) || _shop.CurrencyId != currencyId)
                {
                    return;
                }

                _currencyIcon.Texture = texture;
                _currencyIcon.Visible = texture != null;
            });
        }

        /// <summary>Private shops: shows the owner's shop gold or the buyer's wallet.</summary>
        private void RefreshBagCurrency()
        {
            // Public shops get an empty, hidden label. The owner sees the shop's gold in grouped
            // form; a buyer sees their wallet amount in the shop's currency.
            if (!GodotObject.IsInstanceValid(_bagCurrencyLabel) || !_shop.IsPrivateShop)
            {
                if (GodotObject.IsInstanceValid(_bagCurrencyLabel))
                {
                    _bagCurrencyLabel.Visible = false;
                    _bagCurrencyLabel.Text = "";
                }

                return;
            }

            _bagCurrencyLabel.Visible = true;
            _bagCurrencyLabel.Text = _shop.IsOwner
                ? GameLocale.TrFormat("SHOP_OWNER_GOLD", ShopMoneyFormat.FormatGroupedText(_shop.ShopGold))
                : GameLocale.TrFormat("SHOP_PLAYER_GOLD", FormatPrivateShopWalletAmount());
        }

        /// <summary>
        /// Usable width is the scroll width minus a visible vertical bar, e.g. 400 wide with a
        /// 12-pixel bar gives 388. Widths of 1 or less, before layout, give 0.
        /// </summary>
        private static int MeasureShopViewport(ScrollContainer scroll)
        {
            if (!GodotObject.IsInstanceValid(scroll) || scroll.Size.X <= 1f)
            {
                return 0;
            }

            int viewport = (int)scroll.Size.X;
            VScrollBar? vScroll = scroll.GetVScrollBar();
            if (vScroll != null && vScroll.Visible)
            {
                viewport -= (int)vScroll.Size.X;
            }

            return Math.Max(0, viewport);
        }

        private string FormatPrivateShopWalletAmount()
        {
            return ShopMoneyFormat.FormatAmount(_world.GetShopWalletCurrencyAmount(_shop.CurrencyId));
        }

        /// <summary>
        /// Sets card heights on both grids, then computes column counts from each scroll's usable
        /// width. A changed count goes through SetColumnCount; an unchanged one only re-enforces
        /// layout size or updates metrics. The catalog is always rebound, and the bag's end pad is
        /// sized to one card row across the full bag grid width.
        /// </summary>
        private void UpdateGridColumns()
        {
            if (!GodotObject.IsInstanceValid(_shopScroll) || !GodotObject.IsInstanceValid(_bagScroll))
            {
                return;
            }

            int cardHeight = ShopLayout.CardHeight(_shop.CatalogPriceLineCount, this);
            _shopGrid.UseShopCards(cardHeight);
            _bagGrid.UseShopCards(ShopLayout.OneLineCardHeight(this));

            int shopCols = ShopLayout.ComputeCardColumns(MeasureShopViewport(_shopScroll), this);
            int bagCols = ShopLayout.ComputeCardColumns(MeasureShopViewport(_bagScroll), this);

            if (_shopGrid.ColumnCount != shopCols)
            {
                _shopGrid.SetColumnCount(shopCols);
            }
            else
            {
                _shopGrid.EnforceLayoutSize();
            }
            _shopGrid.RefreshBindings();

            if (_bagGrid.ColumnCount != bagCols)
            {
                _bagGrid.SetColumnCount(bagCols);
            }
            else
            {
                _bagGrid.UpdateGridMetrics();
            }

            _bagScrollEndPad.CustomMinimumSize = new Vector2(
                ShopLayout.GridWidth(bagCols, this),
                ShopLayout.OneLineCardHeight(this));
        }

        /// <summary>
        /// Checks the index against the current snapshot, then passes no bag target and no drag
        /// count, so only the entry's stock count decides whether a dialog opens.
        /// </summary>
        private void BuyFromShop(int visibleIndex)
        {
            if (visibleIndex < 0 || visibleIndex >= _visibleCatalogBuffer.Count)
            {
                return;
            }

            ShopItemEntry entry = _visibleCatalogBuffer[visibleIndex];
            PromptBuyItem(entry, visibleIndex, -1, 0u);
        }

        /// <summary>
        /// An entry with Id 0 is an empty card and is ignored. Stock above 1 caps the dialog at
        /// that count; otherwise the cap is 999999 and the request is flagged UnlimitedQuantity.
        /// The dialog callback goes through SendBuy, which looks the entry up again in the
        /// snapshot.
        /// </summary>
        private void PromptBuyItem(ShopItemEntry entry, int catalogIndex, int bagIndex = -1, uint dragStackCount = 0u)
        {
            if (entry.Id == 0)
            {
                return;
            }

            uint? immediateCount = ResolveImmediateBuyCount(entry, dragStackCount);
            if (immediateCount.HasValue)
            {
                SendBuy(entry, immediateCount.Value, catalogIndex, bagIndex);
                return;
            }

            uint max = entry.Count > 1 ? entry.Count : 999999u;
            ShopItemCountDialog.Show(GetTree().Root, new ShopItemCountRequest
            {
                Title = GameLocale.Tr("SHOP_BUY_TITLE"),
                Prompt = GameLocale.Tr("SHOP_COUNT_BUY_PROMPT"),
                MaxCount = max,
                UnlimitedQuantity = entry.Count <= 1,
                ItemId = entry.Id,
                Modif = entry.Modif,
                Durability = entry.Durability,
            }, count => SendBuy(entry, count, catalogIndex, bagIndex));
        }

        /// <summary>
        /// Traces: a dragged stack of 1 buys 1 at once; a drag of 5 returns null, so the dialog
        /// opens. Without a drag, stock of 0 or 1 buys 1 at once, and stock of 3 opens the dialog.
        /// </summary>
        private static uint? ResolveImmediateBuyCount(ShopItemEntry entry, uint dragStackCount)
        {
            if (dragStackCount > 0)
            {
                return dragStackCount >= 2 ? null : 1u;
            }

            return entry.Count > 1 ? null : 1u;
        }

        /// <summary>
        /// Ignores bad indexes, empty stacks and items the shop refuses. The owner gets the
        /// put-item dialog instead of a sale. A stack of 1 sells at once; larger stacks open a
        /// count dialog capped at the stack size.
        /// </summary>
        private void SellFromBag(int bagIndex)
        {
            if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            {
                return;
            }

            ItemStack stack = _world.Inventory.Bags[bagIndex];
            if (stack.IsEmpty || !_shop.CanSellInventoryItem(stack, _world.Items))
            {
                return;
            }

            if (_shop.IsOwner)
            {
                ShopPutItemDialog.Show(this, _shop, stack, bagIndex, -1);
                return;
            }

            if (stack.Count <= 1)
            {
                SendSell(stack, 1, bagIndex);
                return;
            }

            ShopItemCountDialog.Show(GetTree().Root, new ShopItemCountRequest
            {
                Title = GameLocale.Tr("SHOP_SELL_TITLE"),
                Prompt = GameLocale.Tr("SHOP_COUNT_SELL_PROMPT"),
                MaxCount = stack.Count,
                ItemId = stack.Id,
                Modif = stack.Modif,
                Durability = stack.Durability,
            }, count => SendSell(stack, count, bagIndex));
        }

        /// <summary>
        /// Ignores a zero count or empty id, then swaps in the live snapshot row and clamps to
        /// stock when stock is known. Example: asking for 10 when the live row shows 4 buys 4,
        /// while a stock of 0 leaves the count unclamped. The fly effect is queued only when a
        /// catalog index is known.
        /// </summary>
        private void SendBuy(ShopItemEntry entry, uint count, int catalogIndex = -1, int bagIndex = -1)
        {
            if (count == 0 || entry.Id == 0)
            {
                return;
            }

            entry = ResolveLiveCatalogEntry(entry, catalogIndex);
            if (entry.Count > 0 && count > entry.Count)
            {
                count = entry.Count;
            }

            if (count == 0)
            {
                return;
            }

            ShopCommands.Buy(GameSession.Instance.ConnectDialog, entry.Id, entry.Modif, entry.Durability, count,
                _shop.TypeFilter);
            if (catalogIndex >= 0)
            {
                QueueTradeBuyFx(catalogIndex, bagIndex, ResolveTradeFxIconForQueue(catalogIndex, isCatalog: true));
            }
        }

        /// <summary>Uses the live catalog row when PromptBuyItem captured a stale copy (dialogs can mutate shared state).</summary>
        private ShopItemEntry ResolveLiveCatalogEntry(ShopItemEntry entry, int catalogIndex)
        {
            if (catalogIndex < 0 || catalogIndex >= _visibleCatalogBuffer.Count)
            {
                return entry;
            }

            ShopItemEntry live = _visibleCatalogBuffer[catalogIndex];
            // A match needs id, modif and durability; if that index now holds a different item,
            // the captured copy is kept.
            if (live.Id == entry.Id && live.Modif == entry.Modif && live.Durability == entry.Durability)
            {
                return live;
            }

            return entry;
        }

        /// <summary>
        /// The sell command is always sent for a nonzero count; the fly effect needs a known bag
        /// index.
        /// </summary>
        private void SendSell(ItemStack stack, uint count, int bagIndex = -1, int catalogIndex = -1)
        {
            if (count == 0)
            {
                return;
            }

            ShopCommands.Sell(GameSession.Instance.ConnectDialog, stack.Id, stack.Modif, stack.Durability, count,
                _shop.TypeFilter);
            if (bagIndex >= 0)
            {
                QueueTradeSellFx(bagIndex, catalogIndex, ResolveTradeFxIconForQueue(bagIndex, isCatalog: false));
            }
        }

        private void OnSellAllPressed()
        {
            if (_shop.IsOwner)
            {
                OpenOwnerSettings();
                return;
            }

            ShopCommands.SellAll(GameSession.Instance.ConnectDialog);
        }

        /// <summary>
        /// Reuses an open owner panel and only refreshes its cash. Otherwise it creates one under
        /// the tree root, wires Dismissed to CloseOwnerSettings and shows it centred at 420x640,
        /// clamped.
        /// </summary>
        private void OpenOwnerSettings()
        {
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }

            if (_ownerPanel != null && GodotObject.IsInstanceValid(_ownerPanel))
            {
                _ownerPanel.RefreshCash(_shop.ShopGold);
                return;
            }

            _ownerPanel = new ShopOwnerPanel();
            _ownerPanel.Dismissed += CloseOwnerSettings;
            GetTree().Root.AddChild(_ownerPanel);
            _ownerPanel.RefreshCash(_shop.ShopGold);
            FramedPopupWindow.PopupCenteredClamped(_ownerPanel, 420, 640);
        }

        /// <summary>
        /// Always clears the field, freeing the panel only while it is still valid.
        /// </summary>
        private void CloseOwnerSettings()
        {
            if (_ownerPanel == null || !GodotObject.IsInstanceValid(_ownerPanel))
            {
                _ownerPanel = null;
                return;
            }

            _ownerPanel.QueueFree();
            _ownerPanel = null;
        }

        /// <summary>
        /// Lazily creates the canvas layer used by the fly effects as a child of this panel, and
        /// creates it again if it was freed.
        /// </summary>
        private void EnsureTradeFxLayer()
        {
            if (_tradeFxLayer != null && GodotObject.IsInstanceValid(_tradeFxLayer))
            {
                return;
            }

            _tradeFxLayer = new CanvasLayer { Layer = 260, Visible = true };
            AddChild(_tradeFxLayer);
        }

        /// <summary>
        /// Deferred to idle time, so the animation starts after the command is sent and reads slot
        /// positions then.
        /// </summary>
        private void QueueTradeBuyFx(int catalogIndex, int bagIndex, Texture2D? icon)
        {
            Callable.From(() => PlayBuyFx(catalogIndex, bagIndex, icon)).CallDeferred();
        }

        private void QueueTradeSellFx(int bagIndex, int catalogIndex, Texture2D? icon)
        {
            Callable.From(() => PlaySellFx(bagIndex, catalogIndex, icon)).CallDeferred();
        }

        /// <summary>
        /// A held drag icon takes priority; otherwise the icon comes from the catalog or bag slot
        /// at that index.
        /// </summary>
        private Texture2D? ResolveTradeFxIconForQueue(int index, bool isCatalog)
        {
            if (_dragIconTexture != null && GodotObject.IsInstanceValid(_dragIconTexture))
            {
                return _dragIconTexture;
            }

            return isCatalog ? ResolveCatalogIcon(index) : ResolveBagIcon(index);
        }


        /// <summary>
        /// The start falls back to the shop scroll's centre; the end is the bag slot's centre, or
        /// the bag scroll's centre when no bag target is given.
        /// </summary>
        private void PlayBuyFx(int catalogIndex, int bagIndex, Texture2D? icon)
        {
            Vector2 fromGlobal;
            if (!TryResolveCatalogCenter(catalogIndex, out fromGlobal))
            {
                fromGlobal = _shopScroll.GetGlobalRect().GetCenter();
            }

            Vector2 toGlobal;
            if (bagIndex >= 0 && TryResolveBagCenter(bagIndex, out toGlobal))
            {
                PlayTradeFx(fromGlobal, toGlobal, icon, isBuy: true);
                return;
            }

            PlayTradeFx(fromGlobal, _bagScroll.GetGlobalRect().GetCenter(), icon, isBuy: true);
        }

        /// <summary>
        /// Selling needs a resolvable bag slot, or no effect plays; the end falls back to the shop
        /// scroll's centre.
        /// </summary>
        private void PlaySellFx(int bagIndex, int catalogIndex, Texture2D? icon)
        {
            Vector2 fromGlobal;
            if (!TryResolveBagCenter(bagIndex, out fromGlobal))
            {
                return;
            }

            Vector2 toGlobal;
            if (catalogIndex >= 0 && TryResolveCatalogCenter(catalogIndex, out toGlobal))
            {
                PlayTradeFx(fromGlobal, toGlobal, icon, isBuy: false);
                return;
            }

            PlayTradeFx(fromGlobal, _shopScroll.GetGlobalRect().GetCenter(), icon, isBuy: false);
        }

        private void PlayTradeFx(Vector2 fromGlobal, Vector2 toGlobal, Texture2D? icon, bool isBuy)
        {
            // Without a valid icon no effect is played and no layer is created.
            if (icon == null || !GodotObject.IsInstanceValid(icon))
            {
                return;
            }

            EnsureTradeFxLayer();
            ShopTradeFlyFx.Play(_tradeFxLayer, icon, fromGlobal, toGlobal, isBuy);
        }

        /// <summary>
        /// Uses a visible slot's rect when one has this index. Otherwise it computes the centre
        /// from the grid's columns. Example: index 7 with 3 columns gives col 1, row 2, so local
        /// (114.5, 191.5), which is then mapped to global. Returns true for every nonnegative
        /// index.
        /// </summary>
        private bool TryResolveCatalogCenter(int catalogIndex, out Vector2 center)
        {
            center = default;
            if (catalogIndex < 0)
            {
                return false;
            }

            foreach (ShopTradeSlotView slot in _shopGrid.EnumerateVisibleSlots())
            {
                if (slot.SlotIndex != catalogIndex)
                {
                    continue;
                }

                center = slot.GetGlobalRect().GetCenter();
                return true;
            }

            // Off-screen (scrolled out of view) — compute center manually.
            int cols = Math.Max(1, _shopGrid.ColumnCount);
            int col = catalogIndex % cols;
            int row = catalogIndex / cols;
            int pitch = 77;
            Vector2 local = new(col * pitch + 37.5f, row * pitch + 37.5f);
            center = (_shopGrid.GetGlobalTransformWithCanvas() * local);
            return true;
        }

        /// <summary>
        /// Bag slots exist up to Slots.Count, so the slot rect is used directly even when it is
        /// scrolled out of view.
        /// </summary>
        private bool TryResolveBagCenter(int bagIndex, out Vector2 center)
        {
            center = default;
            if (bagIndex < 0 || bagIndex >= _bagGrid.Slots.Count)
            {
                return false;
            }

            center = _bagGrid.Slots[bagIndex].GetGlobalRect().GetCenter();
            return true;
        }
    }
}
