/*
 * Maps a location's safe-zone flag and region type to a minimap legend kind, and maps a kind to
 * the title and description keys used for its hint.
 */
namespace BeldeVex.Domain;

/// <summary>
/// Minimap legend for the current region/zone.
/// </summary>
public static class LocationRegionIcon
{
    /// <summary>
    /// A set saveZone flag wins over any regionType, and region types outside 0 to 4 give None.
    /// </summary>
    public static LocationRegionIconKind Resolve(bool saveZone, int regionType) => saveZone
        ? LocationRegionIconKind.Zone
        : regionType switch
        {
            0 => LocationRegionIconKind.Religion,
            1 => LocationRegionIconKind.LawfulRegion,
            2 => LocationRegionIconKind.Death,
            3 => LocationRegionIconKind.Siege,
            4 => LocationRegionIconKind.SuperChaos,
            _ => LocationRegionIconKind.None,
        };

    public static bool TryGetHintKeys(LocationRegionIconKind kind, out string titleKey, out string descKey)
    {
        switch (kind)
        {
            case LocationRegionIconKind.Zone:
                titleKey = "LOC_TYPE_ZONE";
                descKey = "LOC_TYPE_ZONE_DESC";
                return true;

            case LocationRegionIconKind.LawfulRegion:
                titleKey = "LOC_TYPE_LAWFUL";
                descKey = "LOC_TYPE_LAWFUL_DESC";
                return true;

            case LocationRegionIconKind.Religion:
                titleKey = "LOC_TYPE_RELIGION";
                descKey = "LOC_TYPE_RELIGION_DESC";
                return true;

            // Death uses the CHAOS key pair.
            case LocationRegionIconKind.Death:
                titleKey = "LOC_TYPE_CHAOS";
                descKey = "LOC_TYPE_CHAOS_DESC";
                return true;

            case LocationRegionIconKind.Siege:
                titleKey = "LOC_TYPE_SIEGE";
                descKey = "LOC_TYPE_SIEGE_DESC";
                return true;

            case LocationRegionIconKind.SuperChaos:
                titleKey = "LOC_TYPE_SUPER_CHAOS";
                descKey = "LOC_TYPE_SUPER_CHAOS_DESC";
                return true;
        }

        // None and any kind not listed fall through to here, returning false with both keys set to
        // empty strings so the out parameters are always assigned.
        titleKey = "";
        descKey = "";
        return false;
    }
}
