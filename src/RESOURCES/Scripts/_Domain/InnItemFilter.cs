/*
 * Decides whether one shop entry passes the inn list filters: item type, search text, and
 * optionally the character's favorites, checked in that order.
 */
using BeldeVex.Storage;

namespace BeldeVex.Domain;

/// <summary>Ihan dükkani: tip + arama + favori.</summary>
public static class InnItemFilter
{
    public static bool Matches(
        ShopItemEntry entry,
        ItemInfo info,
        int typeFilter,
        string searchText,
        bool favoritesOnly,
        string characterKey)
    {
        if (!ShopItemFilter.MatchesType(typeFilter, info))
            return false;

        if (!ShopItemFilter.MatchesSearch(searchText, info))
            return false;

        // The favorite check runs only when favoritesOnly is set, keyed by character and entry id.
        if (favoritesOnly && !InventoryCharacterPrefsStore.IsFavorite(characterKey, entry.Id))
            return false;

        return true;
    }
}
