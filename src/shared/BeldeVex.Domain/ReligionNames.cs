/*
 * Maps a religion number and status to a localized label through GameLocale. A zero status gives
 * the religion's name, a nonzero status gives a rank label, and religions other than 1..4 get a
 * formatted unknown label.
 */
using BeldeVex.Autoload;

namespace BeldeVex.Domain;

/// <summary>Название веры в локали (religion 1..4).</summary>
public static class ReligionNames
{
    public static string Format(int religion, int religionStatus = 0)
    {
        // A religion of zero or below gives an empty string.
        if (religion <= 0)
            return string.Empty;

        // The rank is the status's absolute value capped at 6, so -3 and 3 both give 3 and 9 gives
        // 6.
        int rank = religionStatus > 6 ? 6 : (religionStatus < 0 ? -religionStatus : religionStatus);
        string? baseKey = religion switch
        {
            1 => "RELIGION_NAME_SUN",
            2 => "RELIGION_NAME_MOON",
            3 => "RELIGION_NAME_ORDER",
            4 => "RELIGION_NAME_CHAOS",
            _ => null,
        };

        if (baseKey == null)
            return GameLocale.TrFormat("RELIGION_UNKNOWN", religion);

        if (rank == 0)
            return GameLocale.Tr(baseKey);

        // Under default unchecked arithmetic only int.MinValue gets here, because its negation
        // stays negative.
        if (rank < 1 || rank > 6)
            return GameLocale.TrFormat("RELIGION_UNKNOWN", religion);

        // The religion is not part of the key, so status 4 yields RELIGION_RANK_4 for any known
        // religion.
        return GameLocale.Tr($"RELIGION_RANK_{rank}");
    }
}
