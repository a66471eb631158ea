/*
 * Checks whether a bag item can go into an equipment slot. It first rejects bad indices and empty
 * items, then tests whether the item type fits the slot, and finally compares the player level
 * with the item's level.
 */
using BeldeVex.Domain;

namespace BeldeVex.UI;

internal static class InventoryEquipRules
{
    public static bool CanEquipToSlot(int srcCell, int equipSlot, ItemStack bagItem, ItemInfo itemInfo, int playerLevel)
    {
        if (srcCell < 0 || equipSlot < 0 || equipSlot >= 12)
        {
            return false;
        }

        if (bagItem.IsEmpty || itemInfo.IsEmpty)
        {
            return false;
        }

        if (!MatchesEquipSlot(equipSlot, itemInfo.ItemType))
        {
            return false;
        }

        return playerLevel >= itemInfo.Level;
    }

    /// <summary>
    /// Type 11 fits only slots 10 or 11, and type 6 fits only slots 5 or 6. Every other type fits
    /// any slot.
    /// </summary>
    private static bool MatchesEquipSlot(int equipSlot, byte itemType) => itemType switch
    {
        11 => equipSlot is 10 or 11,
        6 => equipSlot is 5 or 6,
        _ => true,
    };
}
