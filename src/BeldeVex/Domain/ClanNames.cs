/*
 * Formats a clan id through the CLAN_FORMAT localized string and gives empty text for ids of zero
 * or below.
 */
using BeldeVex.Autoload;

namespace BeldeVex.Domain;

public static class ClanNames
{
    public static string Format(int clanId)
    {
        if (clanId <= 0)
        {
            return "";
        }

        return GameLocale.TrFormat("CLAN_FORMAT", clanId);
    }
}
