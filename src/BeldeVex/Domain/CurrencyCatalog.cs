/*
 * Holds currency records keyed by money id and updates them from two packet layouts: a full list
 * with 8 fields per currency and a value update with 3 fields per currency. The list packet clears
 * the catalog first and so acts as a full snapshot. The value packet updates or creates entries in
 * place. CurrencyChanged fires for each touched id, Changed fires once per batch, and
 * NotifyItemInfoUpdated renames the currencies linked to an item.
 */
using BeldeVex.Network;

namespace BeldeVex.Domain;

public sealed class CurrencyCatalog
{
    private readonly Dictionary<uint, CurrencyInfo> _currencies = new();

    public event Action? Changed;

    public event Action<uint>? CurrencyChanged;

    public IReadOnlyDictionary<uint, CurrencyInfo> All => _currencies;

    public CurrencyInfo? Find(uint id) => _currencies.GetValueOrDefault(id);

    public void Reset()
    {
        _currencies.Clear();
        RaiseChanged();
    }

    /// <summary>
    /// buffer[0] is skipped. A buffer shorter than 2 returns false without clearing. Otherwise the
    /// catalog is cleared, Changed is raised, and the method returns false if no record was read.
    /// </summary>
    public bool TryApplyListPacket(string[] buffer)
    {
        if (buffer.Length < 2)
        {
            return false;
        }

        // After the clear, GetOrCreate always makes a new entry, and a duplicate id later in the
        // same packet overwrites the earlier one. This path raises no CurrencyChanged.
        _currencies.Clear();
        // A trailing partial record is ignored. For example, length 17 reads records at 1 and 9,
        // while length 16 reads only the record at 1. A non-numeric id stops parsing.
        for (var i = 1; i + 7 < buffer.Length; i += 8)
        {
            if (!uint.TryParse(buffer[i], out var moneyId))
            {
                break;
            }

            var info = GetOrCreate(moneyId);
            if (!uint.TryParse(buffer[i + 1], out var itemId))
            {
                itemId = 0;
            }

            info.ItemId = itemId;
            info.Name = buffer[i + 2] ?? "";
            info.Description = buffer[i + 3] ?? "";
            info.ImageTime = ParseUInt(buffer[i + 4]);
            // Only the exact text "1" marks a currency as hidden.
            info.Hidden = buffer[i + 5] == "1";
            info.Value = ParseLong(buffer[i + 6]);
            info.MaxValue = ParseLong(buffer[i + 7]);
        }

        RaiseChanged();
        return _currencies.Count > 0;
    }

    /// <summary>
    /// At least one id/value/max triple is needed. Ids not yet listed get new entries with empty
    /// names.
    /// </summary>
    public bool TryApplyValuePacket(string[] buffer)
    {
        if (buffer.Length < 4)
        {
            return false;
        }

        var changed = false;
        for (var i = 1; i + 2 < buffer.Length; i += 3)
        {
            if (!uint.TryParse(buffer[i], out var moneyId))
            {
                break;
            }

            var info = GetOrCreate(moneyId);
            info.Value = ParseLong(buffer[i + 1]);
            info.MaxValue = ParseLong(buffer[i + 2]);
            changed = true;
            CurrencyChanged?.Invoke(moneyId);
        }

        if (changed)
        {
            RaiseChanged();
        }

        return changed;
    }

    /// <summary>
    /// Matching is by ItemId, so a call with itemId 0 touches every currency that has no item.
    /// CurrencyChanged fires for each match even when the name is unchanged, but Changed fires only
    /// on a rename. A null or blank caption never renames.
    /// </summary>
    public void NotifyItemInfoUpdated(uint itemId, string? itemCaption = null)
    {
        var changed = false;
        foreach (var pair in _currencies)
        {
            if (pair.Value.ItemId != itemId)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(itemCaption) && pair.Value.Name != itemCaption)
            {
                pair.Value.Name = itemCaption;
                changed = true;
            }

            CurrencyChanged?.Invoke(pair.Key);
        }

        if (changed)
        {
            RaiseChanged();
        }
    }

    private CurrencyInfo GetOrCreate(uint id)
    {
        if (!_currencies.TryGetValue(id, out var info))
        {
            info = new CurrencyInfo { Id = id };
            _currencies[id] = info;
        }

        return info;
    }

    /// <summary>
    /// Values that do not parse become 0.
    /// </summary>
    private static uint ParseUInt(string value) =>
        uint.TryParse(value, out var result) ? result : 0;

    private static long ParseLong(string value) =>
        long.TryParse(value, out var result) ? result : 0;

    private void RaiseChanged()
    {
        Changed?.Invoke();
    }
}

public sealed class CurrencyInfo
{
    public uint Id { get; init; }
    public uint ItemId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public uint ImageTime { get; set; }
    public bool Hidden { get; set; }
    public long Value { get; set; }
    public long MaxValue { get; set; }

    /// <summary>
    /// Example: ItemId 0 and Id 12 gives 12, while ItemId 40 gives 40.
    /// </summary>
    public uint ResolveImageId() => ItemId > 0 ? ItemId : Id;

    public bool UsesItemImage => ItemId != 0;
}
