/*
 * Closed-form experience and gold costs per character level and per religion level. Each is a
 * piecewise formula truncated to a whole number.
 */
namespace BeldeVex.Domain;

public static class PlayerLevelCosts
{
    /// <summary>
    /// The formula changes at 300 and 381, and from 381 the base is raised to a power that grows by
    /// 0.025 per level. Level 100: 105 × 101 × 0.25 + 5 = 2656.25, giving 2656.
    /// </summary>
    public static long ExpForLevel(int level)
    {
        if (level < 300)
            return (long)Math.Truncate((5 + level) * (level + 1) * (level * 0.0025) + 5);
        if (level < 381)
            return (long)Math.Truncate((5 + level) * (level + 1) * (1 + (level - 299) * 0.25));
        return (long)Math.Truncate(Math.Pow((5 + level) * (level + 1) * (1 + (level - 299) * 0.25), (level - 380) * 0.025 + 1));
    }

    /// <summary>
    /// Levels up to 5 cost nothing. Level 100 costs (10,605 + 5) × 10 × 0.25 = 26,525.
    /// </summary>
    public static long GoldForLevel(int level)
    {
        if (level <= 5)
            return 0;
        if (level < 300)
            return (long)Math.Truncate((double)Math.Truncate((decimal)((5 + level) * (level + 1) + 5) * 10) * (level * 0.0025));
        if (level < 361)
            return (long)Math.Truncate((5 + level) * (level + 1) * (5 + (level - 299) * (level / 85.0)));
        if (level < 381)
            return (long)Math.Truncate((5 + level) * (level + 1) * (5 + (level - 299) * 0.5 * 10));
        return (long)Math.Truncate(Math.Pow((5 + level) * (level + 1) * (5 + (level - 299) * 0.5 * 10), (level - 380) * 0.005 + 1));
    }

    /// <summary>
    /// The integer division by 15 truncates: level 1 gives 12 × 106 × 10 = 12,720.
    /// </summary>
    public static long GoldForReligionLevel(int level) =>
        (10L + level * 2) * (100L * (level + 15) / 15) * 10;

    /// <summary>
    /// Level 10 costs 30 × 11 = 330. From level 60 the level term is also multiplied by level − 58,
    /// so level 60 costs 250 × 61 = 15,250.
    /// </summary>
    public static long ExpForReligionLevel(int level)
    {
        if (level < 60)
            return (10L + level * 2) * (level + 1);
        if (level < 96)
            return (10L + level * 2 * (level - 58)) * (level + 1);
        return (long)Math.Truncate((10L + level * 2 * (level - 58)) * (level + 1) * (1 + (level - 95) * 0.25));
    }
}
