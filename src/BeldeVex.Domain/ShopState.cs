/*
 * Holds the client-side state of one open shop: the parsed item catalog, the filter choices and
 * options, and caches derived from them, and raises Changed when that state moves. Packets already
 * split into string fields go through TryApplyRegularShopPacket or TryApplyPrivateShopPacket,
 * which parse a header and then hand the item fields to ReadCatalog. ReadCatalog merges duplicate
 * items, bumps CatalogRevision and invalidates the caches. GetVisibleCatalog rebuilds a filtered,
 * sorted list only when a hash of the revision, the filters and the character key changes. Missing
 * item info is counted lazily and shrinks as info arrives, and sell checks and bag prices depend
 * on the shop type, owner flag and currency set by the last packet.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Items;

namespace BeldeVex.Domain;

public sealed class ShopState
{
    /// <summary>
    /// Shop type that marks a player-run shop; when passed as locType it also makes each catalog
    /// item 7 fields wide instead of 6.
    /// </summary>
    private const int PrivateShopLocType = 31;
    
    private readonly List<ShopItemEntry> _catalog = new();
    /// <summary>
    /// Result of the last BuildFilteredCatalog run, returned as is while _visibleCatalogFilterKey
    /// still matches.
    /// </summary>
    private readonly List<ShopItemEntry> _visibleCatalogCache = new();
    private readonly List<int> _typeFilterOptions = new();
    private readonly List<int> _levelFilterOptions = new();

    private bool _isOpen;
    /// <summary>
    /// While true, the next applied packet clears filter options and filter choices first; Reset
    /// and MarkNewShop set it again.
    /// </summary>
    private bool _newShop = true;
    /// <summary>
    /// Picks the sort in BuildFilteredCatalog: true sorts by item info (regular packets), false
    /// keeps packet order (private packets).
    /// </summary>
    private bool _sorted = true;
    private bool _owner;
    private bool _canSell;
    /// <summary>
    /// True only for currency id 1; a regular shop accepts an item only when its CashPlatinum
    /// equals this flag.
    /// </summary>
    private bool _platinum;
    private int _shopType;
    private uint _currencyId;
    private string _shopGold = "";
    private string _shopName = "";
    private int _typeFilter;
    private int _levelFilter;
    private string _searchText = "";
    private bool _favoritesOnly;
    /// <summary>
    /// Filter key the visible cache was built for; -1 makes the next GetVisibleCatalog rebuild it.
    /// </summary>
    private long _visibleCatalogFilterKey = -1;
    /// <summary>
    /// -1 means not yet counted, so CountMissingItemInfo runs the full count.
    /// </summary>
    private int _missingInfoCount = -1;
    /// <summary>
    /// For each (id, modif) without item info, how many catalog entries share it, so one info
    /// arrival can remove all of them from the count at once.
    /// </summary>
    private readonly Dictionary<(uint, int), int> _missingByKey = new();

    public event Action? Changed;

    public bool IsOpen => _isOpen;
    public bool IsPrivateShop => _shopType == PrivateShopLocType;
    public bool IsOwner => _owner;
    public bool CanSellToShop => _canSell;
    public bool UsesPlatinum => _platinum;
    public int ShopType => _shopType;
    public uint CurrencyId => _currencyId;
    public string ShopGold => _shopGold;
    public string ShopName => _shopName;
    public int TypeFilter => _typeFilter;
    public int LevelFilter => _levelFilter;
    public string SearchText => _searchText;
    public bool FavoritesOnly => _favoritesOnly;
    public bool FiltersVisible { get; private set; }
    public IReadOnlyList<int> TypeFilterOptions => _typeFilterOptions;
    public IReadOnlyList<int> LevelFilterOptions => _levelFilterOptions;
    public IReadOnlyList<ShopItemEntry> ActiveEntries => _catalog;

    /// <summary>
    /// Bumped on every catalog read and mixed into the filter key, so a new catalog never reuses
    /// the old visible list.
    /// </summary>
    public int CatalogRevision => _catalogRevision;
    private int _catalogRevision;

    /// <summary>
    /// Returns to a closed, empty shop with no filters and raises Changed even when nothing
    /// differed.
    /// </summary>
    public void Reset()
    {
        _isOpen = false;
        _newShop = true;
        _catalog.Clear();
        ClearFilterOptions();
        _owner = false;
        _canSell = false;
        _platinum = false;
        _shopType = 0;
        _currencyId = 0;
        _shopGold = "";
        _shopName = "";
        _typeFilter = 0;
        _levelFilter = 0;
        _searchText = "";
        _favoritesOnly = false;
        FiltersVisible = false;
        _missingInfoCount = -1;
        _missingByKey.Clear();
        RaiseChanged();
    }

    public void MarkNewShop() => _newShop = true;

    /// <summary>
    /// Null is stored as empty, and Changed fires only when the name actually changes.
    /// </summary>
    public void SetShopName(string? name)
    {
        name ??= "";
        if (_shopName == name)
            return;
        _shopName = name;
        RaiseChanged();
    }

    public void SetTypeFilter(int filter)
    {
        _typeFilter = filter;
        // Drops the cached visible list so the next read applies the new filter.
        _visibleCatalogFilterKey = -1;
        RaiseChanged();
    }

    public void SetLevelFilter(int filter)
    {
        _levelFilter = filter;
        _visibleCatalogFilterKey = -1;
        RaiseChanged();
    }

    public void SetSearchText(string text)
    {
        _searchText = text ?? "";
        _visibleCatalogFilterKey = -1;
        RaiseChanged();
    }

    public void ToggleFavoritesOnly()
    {
        _favoritesOnly = !_favoritesOnly;
        _visibleCatalogFilterKey = -1;
        RaiseChanged();
    }

    /// <summary>
    /// Favourite changes only alter the visible list when the favourites-only filter is on, so
    /// otherwise nothing is invalidated or raised.
    /// </summary>
    public void NotifyFavoritePrefsChanged()
    {
        if (!_favoritesOnly)
            return;
        _visibleCatalogFilterKey = -1;
        RaiseChanged();
    }

    /// <summary>
    /// Reads count from field 1, shop type from field 2 and currency from field 3; field 0 is not
    /// read. A count of "-1", an unparsable header or a short buffer returns false and leaves the
    /// old catalog in place. Example: count 3 with a non-private locType needs at least 4 + 3 × 6 =
    /// 22 fields.
    /// </summary>
    public bool TryApplyRegularShopPacket(string[] buffer, ItemCatalog items, int locType)
    {
        if (_newShop)
        {
            _newShop = false;
            ClearFilterOptions();
        }

        // Cleared before validation, so even a rejected packet leaves none of the previous shop's
        // owner, sell, gold or name values.
        _canSell = false;
        _owner = false;
        _shopGold = "";
        _shopName = "";

        if (buffer.Length < 4 || buffer[1] == "-1")
            return false;

        if (!int.TryParse(buffer[1], out var count) ||
            !int.TryParse(buffer[2], out var shopType) ||
            !uint.TryParse(buffer[3], out var currency))
        {
            return false;
        }

        _sorted = true;
        _shopType = shopType;
        _currencyId = currency;
        _platinum = currency == 1;
        _shopGold = "";

        // The private shop type adds a per-item limit field, making each item 7 fields.
        var fieldsPerItem = locType == PrivateShopLocType ? 7 : 6;
        if (buffer.Length < 4 + count * fieldsPerItem)
            return false;

        ReadCatalog(buffer, 4, count, fieldsPerItem, locType == PrivateShopLocType);
        _isOpen = true;
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Reads owner flag, can-sell flag, raw gold text and count from fields 1–4, then count items
    /// of 7 fields each from field 5. The flags accept only "1" or "true". Example: count 2 needs
    /// at least 5 + 2 × 7 = 19 fields. The shop type is forced to the private value and the
    /// currency id to 4.
    /// </summary>
    public bool TryApplyPrivateShopPacket(string[] buffer, ItemCatalog items)
    {
        if (_newShop)
        {
            _newShop = false;
            ClearFilterOptions();
        }

        if (buffer.Length < 5)
            return false;

        // Private catalogs keep the seller's order instead of sorting by item info.
        _sorted = false;
        var ownerValue = buffer[1];
        var owner = ownerValue == "1" || ownerValue == "true";
        var canSellValue = buffer[2];
        var canSell = canSellValue == "1" || canSellValue == "true";
        _owner = owner;
        _canSell = canSell;
        _shopGold = buffer[3];
        // Owner, sell and gold are already stored when this parse fails, but the shop stays closed
        // and the catalog is not replaced.
        if (!int.TryParse(buffer[4], out var count))
            return false;

        _shopType = PrivateShopLocType;
        _currencyId = 4;
        _platinum = false;
        if (buffer.Length < 5 + count * 7)
            return false;

        ReadCatalog(buffer, 5, count, 7, includeLimit: true);
        _isOpen = true;
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Only signals when the shop was open; the catalog and filters are kept.
    /// </summary>
    public void Close()
    {
        if (!_isOpen)
            return;
        _isOpen = false;
        RaiseChanged();
    }

    /// <summary>
    /// The character key is part of the cache key because favourites are checked per character. The
    /// returned list is the internal cache and is overwritten by the next rebuild.
    /// </summary>
    public IReadOnlyList<ShopItemEntry> GetVisibleCatalog(ItemCatalog items, string characterKey)
    {
        var filterKey = ComputeVisibleCatalogFilterKey(characterKey);
        if (_visibleCatalogFilterKey != filterKey)
        {
            _visibleCatalogCache.Clear();
            _visibleCatalogCache.AddRange(BuildFilteredCatalog(items, characterKey));
            _visibleCatalogFilterKey = filterKey;
        }

        return _visibleCatalogCache;
    }

    /// <summary>
    /// Recounts regardless of any cached value.
    /// </summary>
    public void ResetMissingInfoCount(ItemCatalog items)
    {
        CountMissingItemInfoSlow(items);
    }

    public int CountMissingItemInfo(ItemCatalog items)
    {
        if (_missingInfoCount < 0)
            CountMissingItemInfoSlow(items);
        return _missingInfoCount;
    }

    /// <summary>
    /// Ignores arrivals while nothing is missing, when the info is still empty, or when the key was
    /// not counted as missing. Example: count 3 with two entries for (5, 0) missing; info for (5,
    /// 0) drops the count to 1.
    /// </summary>
    public void NotifyItemInfoReceived(uint id, int modif, ItemCatalog items)
    {
        if (_missingInfoCount <= 0)
            return;
        if (!items.TryGet(id, modif, out var info) || info.IsEmpty)
            return;

        var key = (id, modif);
        if (!_missingByKey.TryGetValue(key, out var occurrences))
            return;

        _missingByKey.Remove(key);
        _missingInfoCount -= occurrences;
        // Floors at zero so the count never turns into the -1 "not counted" marker.
        if (_missingInfoCount < 0)
            _missingInfoCount = 0;
    }

    /// <summary>
    /// Counts entries, not distinct items: two catalog entries sharing an (id, modif) with no info
    /// add 2 to the total and store 2 under that key.
    /// </summary>
    private int CountMissingItemInfoSlow(ItemCatalog items)
    {
        _missingByKey.Clear();
        var total = 0;
        foreach (var entry in ActiveEntries)
        {
            if (!items.TryGet(entry.Id, entry.Modif, out var info) || info.IsEmpty)
            {
                var key = (entry.Id, entry.Modif);
                _missingByKey.TryGetValue(key, out var occurrences);
                _missingByKey[key] = occurrences + 1;
                total++;
            }
        }

        _missingInfoCount = total;
        return total;
    }

    /// <summary>
    /// Any change in these six inputs yields a new key, barring a hash collision; the int hash is
    /// widened to long.
    /// </summary>
    private long ComputeVisibleCatalogFilterKey(string characterKey)
    {
        return HashCode.Combine(
            _catalogRevision,
            _typeFilter,
            _levelFilter,
            _searchText,
            _favoritesOnly,
            characterKey);
    }

    /// <summary>
    /// Runs after every catalog read so the visible list and the missing counts are recomputed from
    /// the new entries.
    /// </summary>
    private void InvalidateCatalogCaches()
    {
        _visibleCatalogFilterKey = -1;
        _missingInfoCount = -1;
        _missingByKey.Clear();
    }

    /// <summary>
    /// Clears the current filter choices as well, then collects options only from entries whose
    /// info is known; private shops get no options at all.
    /// </summary>
    public void RebuildFilterOptionsFromCache(ItemCatalog items)
    {
        ClearFilterOptions();
        if (IsPrivateShop)
            return;

        foreach (var entry in _catalog)
        {
            if (!items.TryGet(entry.Id, entry.Modif, out var info) || info.IsEmpty)
                continue;

            AddFilterOptions(info);
        }
    }

    /// <summary>
    /// Linear scan returning the first entry that Matches; on a miss, entry is null and must not be
    /// used.
    /// </summary>
    public bool TryFindCatalogItem(uint id, int modif, uint durability, out ShopItemEntry entry)
    {
        foreach (var candidate in _catalog)
        {
            if (candidate.Matches(id, modif, durability))
            {
                entry = candidate;
                return true;
            }
        }

        entry = null!;
        return false;
    }

    /// <summary>
    /// Empty stacks and items without info are never sellable. In a private shop the owner may sell
    /// anything, while visitors may sell only items the shop lists with a positive Purchase price.
    /// A regular shop needs both a matching item type and matching currency.
    /// </summary>
    public bool CanSellInventoryItem(ItemStack stack, ItemCatalog items)
    {
        if (stack.IsEmpty)
            return false;
        if (!items.TryGet(stack.Id, stack.Modif, out var info) || info.IsEmpty)
            return false;

        if (IsPrivateShop)
        {
            if (_owner)
                return true;
            return TryFindCatalogItem(stack.Id, stack.Modif, stack.Durability, out var entry) && entry.Purchase > 0;
        }

        return TestRegularShopSellType(info) && info.CashPlatinum == _platinum;
    }

    /// <summary>
    /// 3 price lines when a private shop buys at least one item, otherwise 1.
    /// </summary>
    public int CatalogPriceLineCount
    {
        get
        {
            if (!IsPrivateShop)
                return 1;
            foreach (var entry in _catalog)
            {
                if (entry.Purchase > 0)
                    return 3;
            }

            return 1;
        }
    }

    /// <summary>
    /// Private shops quote the matching entry's Purchase price, tagged by owner or visitor, and
    /// regular shops quote 80% of Cost, truncated (Cost 125 gives 100). Any other case quotes a
    /// dash.
    /// </summary>
    public ShopBagPrice QuoteBag(ItemStack stack, ItemCatalog items)
    {
        if (stack.IsEmpty)
            return ShopBagPrice.Empty;

        if (IsPrivateShop)
        {
            var buyPrice = TryFindCatalogItem(stack.Id, stack.Modif, stack.Durability, out var entry)
                ? entry.Purchase
                : 0;
            if (buyPrice > 0)
                return new ShopBagPrice { Kind = _owner ? ShopBagPriceKind.SellAsOwner : ShopBagPriceKind.SellAsVisitor, Amount = buyPrice };
            return ShopBagPrice.Dash;
        }

        if (items.TryGet(stack.Id, stack.Modif, out var info) && TestRegularShopSellType(info) && info.CashPlatinum == _platinum && info.Cost > 0)
            return new ShopBagPrice { Kind = ShopBagPriceKind.Sale, Amount = (long)(info.Cost * 0.8) };
        return ShopBagPrice.Dash;
    }

    /// <summary>
    /// Replaces the whole catalog. Entries sharing (id, modif, durability) are merged: a later
    /// duplicate's count is added to the first one, which keeps its own prices and ShopIndex. The
    /// catalog order then comes from the dictionary's values.
    /// </summary>
    private void ReadCatalog(string[] buffer, int readIndex, int count, int fieldsPerItem, bool includeLimit)
    {
        _catalog.Clear();

        var grouped = new Dictionary<(uint, int, uint), ShopItemEntry>(count);
        for (var i = 0; i < count; i++)
        {
            var entry = ReadEntry(buffer, ref readIndex, fieldsPerItem, includeLimit, i);
            var key = (entry.Id, entry.Modif, entry.Durability);

            if (grouped.TryGetValue(key, out var existing))
            {
                existing.AddCount(entry.Count);
            }
            else
            {
                grouped[key] = entry;
            }
        }

        _catalog.AddRange(grouped.Values);
        _catalogRevision++;

        InvalidateCatalogCaches();
    }

    /// <summary>
    /// Reads id, modif, durability, count and sale, then purchase when fieldsPerItem is at least 6,
    /// and limit only when includeLimit is set and fieldsPerItem is at least 7, advancing readIndex
    /// by each field it reads. Fields that fail to parse become 0.
    /// </summary>
    private static ShopItemEntry ReadEntry(string[] buffer, ref int readIndex, int fieldsPerItem, bool includeLimit, int shopIndex)
    {
        // Read before the initializer advances readIndex, so it is the same field that becomes
        // Modif.
        var magLevelRaw = ParseInt(buffer[readIndex + 1]);
        return new ShopItemEntry
        {
            Id = ParseUInt(buffer[readIndex++]),
            Modif = ParseInt(buffer[readIndex++]),
            Durability = ParseUInt(buffer[readIndex++]),
            Count = ParseUInt(buffer[readIndex++]),
            Sale = ParseLong(buffer[readIndex++]),
            Purchase = fieldsPerItem >= 6 ? ParseLong(buffer[readIndex++]) : 0,
            Limit = includeLimit && fieldsPerItem >= 7 ? ParseLong(buffer[readIndex++]) : 0,
            ShopIndex = shopIndex,
            MagLevel = ItemMagLevel.Calculate(magLevelRaw)
        };
    }

    /// <summary>
    /// Entries without info are kept only when no active filter would need that info; entries with
    /// info must pass all four filters, and the result is then sorted.
    /// </summary>
    private List<ShopItemEntry> BuildFilteredCatalog(ItemCatalog items, string characterKey)
    {
        var result = new List<ShopItemEntry>(_catalog.Count);

        foreach (var entry in _catalog)
        {
            if (!items.TryGet(entry.Id, entry.Modif, out var info) || info.IsEmpty)
            {
                if (CanShowWithoutItemInfo(characterKey, entry.Id))
                    result.Add(entry);
                continue;
            }

            if (!ShopItemFilter.MatchesLevel(_levelFilter, info))
                continue;
            if (!ShopItemFilter.MatchesType(_typeFilter, info))
                continue;
            if (!ShopItemFilter.MatchesSearch(_searchText, info))
                continue;
            if (!ShopItemFilter.MatchesFavorite(_favoritesOnly, characterKey, entry.Id))
                continue;

            result.Add(entry);
        }

        if (_sorted)
            result.Sort(CompareByItemInfo(items));
        else
            result.Sort((a, b) => a.ShopIndex.CompareTo(b.ShopIndex));

        return result;
    }

    /// <summary>
    /// Favourites are looked up by item id alone, so with only the favourites filter on, a
    /// favourited entry with no info still shows.
    /// </summary>
    private bool CanShowWithoutItemInfo(string characterKey, uint itemId) =>
        _typeFilter == 0 &&
        _levelFilter == 0 &&
        string.IsNullOrWhiteSpace(_searchText) &&
        (!_favoritesOnly || ShopItemFilter.MatchesFavorite(true, characterKey, itemId));

    /// <summary>
    /// Entries with info come before those without, and the ones without keep shop order. Entries
    /// with info sort by level, then item type, then cost, then caption ignoring case.
    /// </summary>
    private static Comparison<ShopItemEntry> CompareByItemInfo(ItemCatalog items)
    {
        return (a, b) =>
        {
            var hasInfoA = items.TryGet(a.Id, a.Modif, out var infoA) && !infoA.IsEmpty;
            var hasInfoB = items.TryGet(b.Id, b.Modif, out var infoB) && !infoB.IsEmpty;

            if (hasInfoA != hasInfoB)
                return hasInfoA ? -1 : 1;
            if (!hasInfoA)
                return a.ShopIndex.CompareTo(b.ShopIndex);

            var levelCompare = infoA.Level.CompareTo(infoB.Level);
            if (levelCompare != 0)
                return levelCompare;

            var typeCompare = infoA.ItemType.CompareTo(infoB.ItemType);
            if (typeCompare != 0)
                return typeCompare;

            var costCompare = infoA.Cost.CompareTo(infoB.Cost);
            return costCompare != 0
                ? costCompare
                : string.Compare(infoA.Caption, infoB.Caption, StringComparison.OrdinalIgnoreCase);
        };
    }

    /// <summary>
    /// Item types a regular shop buys, by shop type. Shop types not listed buy nothing, and the
    /// private type accepts every item.
    /// </summary>
    private bool TestRegularShopSellType(ItemInfo info)
    {
        return _shopType switch
        {
            1 => info.ItemType is 12 or 14 or 16 or 17,
            2 => info.ItemType is >= 1 and <= 11,
            3 => info.ItemType == 13,
            6 => info.ItemType is 14 or 15 or 16,
            9 => info.ItemType is >= 1 and <= 11,
            PrivateShopLocType => true,
            _ => false
        };
    }

    /// <summary>
    /// Adds non-zero levels as level options and maps each item type to one or two type option ids.
    /// Filters become visible once any type option exists.
    /// </summary>
    private void AddFilterOptions(ItemInfo info)
    {
        if (IsPrivateShop)
            return;

        if (info.Level != 0)
            AddFilterOption(_levelFilterOptions, info.Level);

        switch (info.ItemType)
        {
            case 6:
                AddFilterOption(_typeFilterOptions, 1);
                break;
            case 1:
                AddFilterOption(_typeFilterOptions, 2);
                AddFilterOption(_typeFilterOptions, 3);
                break;
            case 4:
                AddFilterOption(_typeFilterOptions, 2);
                AddFilterOption(_typeFilterOptions, 4);
                break;
            case 7:
                AddFilterOption(_typeFilterOptions, 2);
                AddFilterOption(_typeFilterOptions, 5);
                break;
            case 3:
                AddFilterOption(_typeFilterOptions, 6);
                AddFilterOption(_typeFilterOptions, 7);
                break;
            case 5:
                AddFilterOption(_typeFilterOptions, 6);
                AddFilterOption(_typeFilterOptions, 8);
                break;
            case 8:
                AddFilterOption(_typeFilterOptions, 6);
                AddFilterOption(_typeFilterOptions, 9);
                break;
            case 9:
                AddFilterOption(_typeFilterOptions, 6);
                AddFilterOption(_typeFilterOptions, 10);
                break;
            case 10:
                AddFilterOption(_typeFilterOptions, 6);
                AddFilterOption(_typeFilterOptions, 11);
                break;
            case 2:
                AddFilterOption(_typeFilterOptions, 12);
                AddFilterOption(_typeFilterOptions, 13);
                break;
            case 11:
                AddFilterOption(_typeFilterOptions, 12);
                AddFilterOption(_typeFilterOptions, 14);
                break;
        }

        if (_typeFilterOptions.Count > 0)
            FiltersVisible = true;
    }

    /// <summary>
    /// Keeps the list ascending without duplicates. Example: adding 4 to [2, 6] makes BinarySearch
    /// return ~1, so 4 is inserted at index 1.
    /// </summary>
    private static void AddFilterOption(List<int> options, int value)
    {
        if (options.Contains(value))
            return;

        var index = options.BinarySearch(value);
        if (index < 0)
            options.Insert(~index, value);
    }

    /// <summary>
    /// Also resets the current filter choices, so a new shop opens unfiltered and with the filter
    /// panel hidden.
    /// </summary>
    private void ClearFilterOptions()
    {
        _typeFilterOptions.Clear();
        _levelFilterOptions.Clear();
        _typeFilter = 0;
        _levelFilter = 0;
        _searchText = "";
        _favoritesOnly = false;
        FiltersVisible = false;
    }

    /// <summary>
    /// A value that fails to parse reads as 0, as in the other two parsers.
    /// </summary>
    private static uint ParseUInt(string value) => uint.TryParse(value, out var parsed) ? parsed : 0;

    private static int ParseInt(string value) => int.TryParse(value, out var parsed) ? parsed : 0;

    private static long ParseLong(string value) => long.TryParse(value, out var parsed) ? parsed : 0;

    private void RaiseChanged() => Changed?.Invoke();
}
