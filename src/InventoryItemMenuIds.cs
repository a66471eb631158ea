/*
 * Fixed item ID tables and membership checks that the menu builder uses to decide which crafting
 * entries to offer.
 */
namespace BeldeVex.UI;

/// <summary>
/// Служебные ID предметов для радиального меню инвентаря.
/// </summary>
internal static class InventoryItemMenuIds
{
    public static readonly uint[] FurnaceIds =
    [
        36916,
        47641,
        16323,
        18195,
        67852,
        82138,
        84773
    ];

    public static readonly uint[] EvaporatorIds =
    [
        43233,
        81561,
        82142
    ];

    /// <summary>
    /// Only this ID triggers the collision entry; its partner IDs follow.
    /// </summary>
    public const uint CollisionEssenceId = 29292;

    public static readonly uint[] CollisionPartnerIds =
    [
        16517,
        18127,
        84774,
        29293,
        47640,
        65813
    ];

    public static bool IsFurnace(uint id)
    {
        foreach (uint furnaceId in FurnaceIds)
        {
            if (furnaceId == id)
                return true;
        }
        return false;
    }

    public static bool IsEvaporator(uint id)
    {
        // Compares against literals matching EvaporatorIds rather than the array, so a change to
        // one needs the same change in the other.
        return id is 43233 or 81561 or 82142;
    }

    public static bool IsCollisionPartner(uint id)
    {
        foreach (uint partnerId in CollisionPartnerIds)
        {
            if (partnerId == id)
                return true;
        }
        return false;
    }
}
