/*
 * Supplies the separate predicates a shop list combines: item type by filter index, name search,
 * level and per-character favorites. Some type indices cover a group of types and others a single
 * type of that group. Types 13 and 14 are split by a fixed list of essence ids.
 */
using BeldeVex.Autoload;
using BeldeVex.Items;
using BeldeVex.Storage;

namespace BeldeVex.Domain;

/// <summary>Фильтрация предметов магазина по типу, поиску, уровню и избранному.</summary>
public static class ShopItemFilter
{
    /// <summary>
    /// Empty info never matches, even for index 0, and indices outside 0..20 match nothing.
    /// </summary>
    public static bool MatchesType(int filterIndex, ItemInfo info)
    {
        if (info.IsEmpty)
            return false;

        // Groups 2, 6 and 12 cover exactly the types of indices 3-5, 7-11 and 13-14. Index 18 adds
        // non-essence types 13 and 14 to index 19's type 17, and index 20 is the type-14 part of
        // that.
        return filterIndex switch
        {
            0 => true,
            1 => info.ItemType == 6,
            2 => info.ItemType is 1 or 4 or 7,
            3 => info.ItemType == 1,
            4 => info.ItemType == 4,
            5 => info.ItemType == 7,
            6 => info.ItemType is 3 or 5 or 8 or 9 or 10,
            7 => info.ItemType == 3,
            8 => info.ItemType == 5,
            9 => info.ItemType == 8,
            10 => info.ItemType == 9,
            11 => info.ItemType == 10,
            12 => info.ItemType is 2 or 11,
            13 => info.ItemType == 2,
            14 => info.ItemType == 11,
            15 => info.ItemType == 12,
            16 => info.ItemType is 13 or 14
                && IsEssence(info.Id),
            17 => info.ItemType is 15 or 16,
            18 => (info.ItemType is 13 or 14
                && !IsEssence(info.Id))
                || info.ItemType == 17,
            19 => info.ItemType == 17,
            20 => info.ItemType == 14 && !IsEssence(info.Id),
            _ => false,
        };
    }

    public static bool MatchesSearch(string search, ItemInfo info)
    {
        if (string.IsNullOrWhiteSpace(search))
            return true;

        // Only the search text is trimmed, and the match is a case-insensitive substring of the
        // display name, so "sw" finds "Sword".
        string name = ItemHintBuilder.GetDisplayName(info);
        return name.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A level filter of 0 accepts every level; any other value needs an exact match.
    /// </summary>
    public static bool MatchesLevel(int levelFilter, ItemInfo info) =>
        levelFilter == 0 || levelFilter == info.Level;

    public static bool MatchesFavorite(bool favoritesOnly, string characterKey, uint itemId) =>
        !favoritesOnly || InventoryCharacterPrefsStore.IsFavorite(characterKey, itemId);

    private static readonly int[] EssenceIds =
    [
        16325,
        29292,
        43214,
        43216,
        43217,
        45533,
        45534,
        60699,
        65812,
        69768,
        81319,
        82140,
    ];

    /// <summary>
    /// The list is searched linearly after casting the id to int, so ids above int.MaxValue wrap to
    /// negative values and never match.
    /// </summary>
    private static bool IsEssence(uint itemId) => Array.IndexOf(EssenceIds, (int)itemId) >= 0;
}
