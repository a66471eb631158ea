/*
 * Decides from location id, type, building, clan id and arena readiness whether entering is
 * allowed.
 */
namespace BeldeVex.Domain;

/// <summary>
/// Client-side gate for the minimap enter button.
/// </summary>
public static class LocationEnterRules
{
    public static bool CanEnter(
        int locationId, int locType, bool hasBuilding,
        int clanId, bool arenaReady = true)
    {
        if (locationId <= 0 || locType == 0)
            return false;

        // Arms match top-down, so types 17, 14, 26 and the building ranges are settled before the
        // catch-all 1 to 37; higher types are refused.
        return locType switch
        {
            17 => false,
            14 => clanId > 0,
            26 => arenaReady,

            >= 4 and <= 11 => hasBuilding,
            >= 22 and <= 25 => hasBuilding,
            30 => hasBuilding,

            >= 1 and <= 37 => true,

            _ => false,
        };
    }
}
