/*
 * Orders online-player entries for a list view. Compare returns a negative value when left should
 * come first and picks a chain of tie-breakers by sort mode, optionally preceded by a staff score
 * built from Special. Each helper reports a tie as true, so the next key is consulted only when
 * all earlier keys are equal. Every chain ends with a case-insensitive ordinal name comparison.
 * Plain integers sort high first, while religion and clan ids sort low first, with zero after
 * every non-zero id.
 */
namespace BeldeVex.Domain;

public static class OnlinePlayerListSorter
{
    public static int Compare(OnlinePlayerEntry left, OnlinePlayerEntry right, PlayerListSortMode mode, bool prioritizeStaff)
    {
        if (ReferenceEquals(left, right))
            return 0;

        // Level, and any mode not listed, falls through to level ordering.
        return mode switch
        {
            PlayerListSortMode.Name => CompareWithStaff(left, right, CompareByName, prioritizeStaff),
            PlayerListSortMode.Religion => CompareWithStaff(left, right, CompareByReligion, prioritizeStaff),
            PlayerListSortMode.Clans => CompareWithStaff(left, right, CompareByClans, prioritizeStaff),
            PlayerListSortMode.ReligionLevel => CompareWithStaff(left, right, CompareByReligionLevel, prioritizeStaff),
            _ => CompareWithStaff(left, right, CompareByLevel, prioritizeStaff),
        };
    }

    /// <summary>
    /// With staff priority on, a higher staff score wins before the mode's own keys are looked at.
    /// </summary>
    private static int CompareWithStaff(OnlinePlayerEntry left, OnlinePlayerEntry right, Func<OnlinePlayerEntry, OnlinePlayerEntry, int> compareUsers, bool prioritizeStaff)
    {
        if (!prioritizeStaff)
            return compareUsers(left, right);
        if (!CompareStaffScore(left, right, out var staffCompare))
            return staffCompare;
        return compareUsers(left, right);
    }

    /// <summary>
    /// Sorts by level high first, then religion, then name.
    /// </summary>
    private static int CompareByLevel(OnlinePlayerEntry left, OnlinePlayerEntry right)
    {
        if (!CompareInt(left.Level, right.Level, out var compare))
            return compare;
        if (!CompareReligion(left, right, out compare))
            return compare;
        return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareByName(OnlinePlayerEntry left, OnlinePlayerEntry right)
    {
        return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareByReligion(OnlinePlayerEntry left, OnlinePlayerEntry right)
    {
        if (!CompareReligion(left, right, out var compare))
            return compare;
        if (!CompareInt(left.Level, right.Level, out compare))
            return compare;
        return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareByReligionLevel(OnlinePlayerEntry left, OnlinePlayerEntry right)
    {
        if (!CompareReligionLevel(left, right, out var compare))
            return compare;
        if (!CompareInt(left.Level, right.Level, out compare))
            return compare;
        return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareByClans(OnlinePlayerEntry left, OnlinePlayerEntry right)
    {
        if (!CompareClan(left, right, out var compare))
            return compare;
        if (!CompareInt(left.Level, right.Level, out compare))
            return compare;
        if (!CompareReligion(left, right, out compare))
            return compare;
        return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On a tie, compare is reset to 0 and true is returned so the caller moves to its next key.
    /// </summary>
    private static bool CompareStaffScore(OnlinePlayerEntry left, OnlinePlayerEntry right, out int compare)
    {
        if (!CompareInt(ScoreSpec(left.Special), ScoreSpec(right.Special), out compare))
            return false;
        compare = 0;
        return true;
    }

    private static bool CompareReligion(OnlinePlayerEntry left, OnlinePlayerEntry right, out int compare)
    {
        if (!CompareIntNotNull(left.Religion, right.Religion, out compare))
            return false;
        return CompareInt(left.ReligionLevel, right.ReligionLevel, out compare);
    }

    /// <summary>
    /// Religion members (religion above zero) come before non-members. Within each group only
    /// religion level decides, high first, not which religion it is.
    /// </summary>
    private static bool CompareReligionLevel(OnlinePlayerEntry left, OnlinePlayerEntry right, out int compare)
    {
        if (!CompareIntNotNull(IsReligionMember(left.Religion), IsReligionMember(right.Religion), out compare))
            return false;
        return CompareInt(left.ReligionLevel, right.ReligionLevel, out compare);
    }

    /// <summary>
    /// Sorts by clan id ascending with clanless entries last, then by ClanRangeValue high first.
    /// </summary>
    private static bool CompareClan(OnlinePlayerEntry left, OnlinePlayerEntry right, out int compare)
    {
        if (!CompareIntNotNull(left.ClanId, right.ClanId, out compare))
            return false;
        return CompareInt(ClanRangeValue(left.ClanRange), ClanRangeValue(right.ClanRange), out compare);
    }

    private static int IsReligionMember(int religion)
    {
        return religion > 0 ? 1 : 0;
    }

    /// <summary>
    /// Remaps clan range for ordering so 2 ranks highest and 4 lowest. Ranges 1, 2, 3, 4 and 0 map
    /// to 1, 4, 3, -1 and 0, so they sort as 2, 3, 1, 0, 4.
    /// </summary>
    private static int ClanRangeValue(int clanRange)
    {
        if (clanRange == 4) return -1;
        if (clanRange == 2) return 4;
        return clanRange;
    }

    /// <summary>
    /// Builds a weighted sum of Special's bits where each weight is ten times the one before. A
    /// single higher bit therefore outweighs all lower bits together: 0x04 alone scores 10,000,000,
    /// while all the others sum to at most 1,111,110.
    /// </summary>
    private static int ScoreSpec(int special)
    {
        var score = 0;
        AddScore(ref score, special, 0x00000100, 10);
        AddScore(ref score, special, 0x00000001, 100);
        AddScore(ref score, special, 0x00000800, 1000);
        AddScore(ref score, special, 0x00000040, 10000);
        AddScore(ref score, special, 0x00000080, 100000);
        AddScore(ref score, special, 0x00000002, 1000000);
        AddScore(ref score, special, 0x00000004, 10000000);
        return score;
    }

    private static void AddScore(ref int score, int special, int mask, int value)
    {
        if ((special & mask) != 0)
            score += value;
    }

    /// <summary>
    /// Returns true on a tie. Otherwise compare is -1 when left is larger, which gives descending
    /// order.
    /// </summary>
    private static bool CompareInt(int left, int right, out int compare)
    {
        if (left == right)
        {
            compare = 0;
            return true;
        }
        compare = left > right ? -1 : 1;
        return false;
    }

    /// <summary>
    /// Zero counts as empty and sorts after any non-zero value, while non-zero values sort
    /// ascending. For example, religions 0, 3 and 1 come out as 1, 3, 0.
    /// </summary>
    private static bool CompareIntNotNull(int left, int right, out int compare)
    {
        if (left == 0)
        {
            if (right == 0)
            {
                compare = 0;
                return true;
            }
            compare = 1;
            return false;
        }

        if (right == 0)
        {
            compare = -1;
            return false;
        }

        if (left == right)
        {
            compare = 0;
            return true;
        }
        compare = left < right ? -1 : 1;
        return false;
    }
}
