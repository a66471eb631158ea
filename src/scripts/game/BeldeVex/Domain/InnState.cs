namespace BeldeVex.Domain;

using System;
using System.Collections.Generic;
using BeldeVex.Items;

/// <summary>Promo-storage / keeper-chest modal state.</summary>
public sealed class InnState
{
    private readonly List<ShopItemEntry> _storage = new();
    private readonly List<ShopItemEntry> _visibleStorageCache = new();
    private bool _isOpen;
    private bool _isClanBar;
    private int _usedSlots;
    private int _maxSlots;
    private uint _currentWeight;
    private uint _maxWeight;
    private int _typeFilter;
    private string _searchText = "";
    private bool _favoritesOnly;
    private int _storageRevision;
    private long _visibleStorageFilterKey = -1L;
    private int _missingInfoCount = -1;

    public bool IsOpen => _isOpen;
    public bool IsClanBar => _isClanBar;
    public int UsedSlots => _usedSlots;
    public int MaxSlots => _maxSlots;
    public uint CurrentWeight => _currentWeight;
    public uint MaxWeight => _maxWeight;
    public int TypeFilter => _typeFilter;
    public string SearchText => _searchText;
    public bool FavoritesOnly => _favoritesOnly;
    public IReadOnlyList<ShopItemEntry> StorageEntries => _storage;
    public int StorageRevision => _storageRevision;

    public event Action Changed;

    public void Reset()
    {
        _isOpen = false;
        _isClanBar = false;
        _storage.Clear();
        _usedSlots = 0;
        _maxSlots = 0;
        _currentWeight = 0;
        _maxWeight = 0;
        _typeFilter = 0;
        _searchText = "";
        _favoritesOnly = false;
        RaiseChanged();
    }

    /// <summary>Closes the modal without clearing the cached storage snapshot.</summary>
    public void Close()
    {
        if (!_isOpen)
            return;
        _isOpen = false;
        RaiseChanged();
    }

    public void SetTypeFilter(int filter)
    {
        _typeFilter = filter;
        _visibleStorageFilterKey = -1L;
        RaiseChanged();
    }

    public void SetSearchText(string text)
    {
        _searchText = text ?? "";
        _visibleStorageFilterKey = -1L;
        RaiseChanged();
    }

    /// <summary>Turns the favorites-only storage filter on or off.</summary>
    public void ToggleFavoritesOnly()
    {
        _favoritesOnly = !_favoritesOnly;
        _visibleStorageFilterKey = -1L;
        RaiseChanged();
    }

    /// <summary>Refreshes favorite filtering after local preferences change.</summary>
    public void NotifyFavoritePrefsChanged()
    {
        if (!_favoritesOnly)
            return;
        _visibleStorageFilterKey = -1L;
        RaiseChanged();
    }


    /// <summary>
    /// Applies a packed storage snapshot when it targets a storage location.
    /// Returns false for unrelated location packets.
    /// </summary>
    public bool TryApplyPacket(string[] buffer, bool isClanBar, int locType)
    {
        var supportsShop = locType is 14 or 15;
        if (!supportsShop)
            return false;

        // Minimal header: tag, used slots, max slots, current weight, max weight.
        if (buffer.Length < 5)
            return false;

        if (!int.TryParse(buffer[1], out var usedSlots)
            || !int.TryParse(buffer[2], out var maxSlots)
            || !uint.TryParse(buffer[3], out var currentWeight)
            || !uint.TryParse(buffer[4], out var maxWeight))
        {
            return false;
        }

        // Verify again past the usedSlots*4 fields before mutating the live list;
        // a truncated packet needs to be fully rejected.
        if (buffer.Length < 5 + usedSlots * 4)
            return false;

        _isClanBar = isClanBar;
        _usedSlots = usedSlots;
        _maxSlots = maxSlots;
        _currentWeight = currentWeight;
        _maxWeight = maxWeight;
        ReadStorage(buffer, 5, usedSlots);

        _isOpen = true;
        RaiseChanged();
        return true;
    }

    public IReadOnlyList<ShopItemEntry> GetVisibleStorage(ItemCatalog items, string characterKey)
    {
        var key = ComputeVisibleStorageFilterKey(characterKey);
        if (_visibleStorageFilterKey != key)
        {
            _visibleStorageCache.Clear();
            _visibleStorageCache.AddRange(BuildFilteredStorage(items, characterKey));
            _visibleStorageFilterKey = key;
        }

        return _visibleStorageCache;
    }

    /// <summary>Reset incremental missing-slot counter after a storage packet and item catalog snapshot.</summary>
    public void ResetMissingInfoCount(ItemCatalog items)
    {
        _missingInfoCount = CountMissingItemInfoSlow(items);
    }

    /// <summary>Missing catalog rows across current storage (cached).</summary>
    public int CountMissingItemInfo(ItemCatalog items)
    {
        if (_missingInfoCount < 0)
            _missingInfoCount = CountMissingItemInfoSlow(items);
        return _missingInfoCount;
    }

    /// <summary>
    /// Call after an ItemInfo reply is applied to the catalog. Re-counts missing
    /// rows while any are outstanding and the received row is resolved.
    /// </summary>
    public void NotifyItemInfoReceived(uint id, int modif, ItemCatalog items)
    {
        if (_missingInfoCount <= 0)
            return;
        if (!items.TryGet(id, modif, out var info) || info.IsEmpty)
            return;
        _missingInfoCount = CountMissingItemInfoSlow(items);
    }

    private int CountMissingItemInfoSlow(ItemCatalog items)
    {
        var n = 0;
        foreach (var entry in _storage)
        {
            if (!items.TryGet(entry.Id, entry.Modif, out var info) || info.IsEmpty)
                n++;
        }
        return n;
    }

    private long ComputeVisibleStorageFilterKey(string characterKey)
    {
        // Combine without allocating a string tuple key per row during filtering.
        return HashCode.Combine(
            _storageRevision,
            _typeFilter,
            _searchText,
            _favoritesOnly,
            characterKey);
    }

    private void ReadStorage(string[] buffer, int readIndex, int count)
    {
        _storage.Clear();
        // Rows with the same id, modif and durability are merged into one entry.
        var merged = new Dictionary<(uint id, int modif, uint durab), ShopItemEntry>(count);

        for (var i = 0; i < count; i++)
        {
            var id = ParseUInt(buffer[readIndex++]);
            var modif = ParseInt(buffer[readIndex++]);
            var durab = ParseUInt(buffer[readIndex++]);
            var itemCount = ParseUInt(buffer[readIndex++]);

            var key = (id, modif, durab);
            if (merged.TryGetValue(key, out var existing))
            {
                existing.AddCount(itemCount);
                continue;
            }

            merged[key] = new ShopItemEntry
            {
                Id = id,
                Modif = modif,
                Durability = durab,
                Count = itemCount,
                MagLevel = ItemMagLevel.Calculate(modif)
            };
        }

        _storage.AddRange(merged.Values);
        _storageRevision++;
        _visibleStorageFilterKey = -1L;
    }

    private List<ShopItemEntry> BuildFilteredStorage(ItemCatalog items, string characterKey)
    {
        var visible = new List<ShopItemEntry>(_storage.Count);
        foreach (var entry in _storage)
        {
            var hasInfo = items.TryGet(entry.Id, entry.Modif, out var info) && !info.IsEmpty;
            if (!hasInfo)
            {
                // Still missing a catalog row. Hide while a filter/search is active
                // rather than showing a row whose name/icon can't be resolved yet.
                if (_typeFilter == 0 && string.IsNullOrWhiteSpace(_searchText) && !_favoritesOnly)
                    visible.Add(entry);
                continue;
            }

            if (InnItemFilter.Matches(entry, info, _typeFilter, _searchText, _favoritesOnly, characterKey))
                visible.Add(entry);
        }
        return visible;
    }

    private static uint ParseUInt(string value) => uint.TryParse(value, out var n) ? n : 0;
    private static int ParseInt(string value) => int.TryParse(value, out var n) ? n : 0;

    private void RaiseChanged() => Changed?.Invoke();
}
