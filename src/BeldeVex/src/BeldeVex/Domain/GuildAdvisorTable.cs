using System;
using System.Collections.Generic;
using BeldeVex.Localization;

namespace BeldeVex.Domain;

/// <summary>
/// The warrior guild advisor's plan: for each race (1-5) and level (1-380), the guild whose lesson comes next.
/// Read from res://localization/guild_advisor.txt, one line per race: the race, then the guild ids by level.
/// Without the table there is no advice (0).
/// </summary>
public static class GuildAdvisorTable
{
    private const string Path = "res://localization/guild_advisor.txt";
    private static Dictionary<int, uint[]>? _plans;

    public static uint Get(int race, int level)
    {
        _plans ??= Load();
        return _plans.TryGetValue(race, out uint[]? plan) && level >= 1 && level <= plan.Length ? plan[level - 1] : 0;
    }

    private static Dictionary<int, uint[]> Load()
    {
        var plans = new Dictionary<int, uint[]>();
        IReadOnlyList<string> lines;
        try
        {
            lines = LngFileReader.ReadAllLines(Path);
        }
        catch (InvalidOperationException)
        {
            return plans;
        }

        foreach (string line in lines)
        {
            string[] fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2 || !int.TryParse(fields[0], out int race))
            {
                continue;
            }

            var plan = new uint[fields.Length - 1];
            for (int i = 1; i < fields.Length; i++)
            {
                uint.TryParse(fields[i], out plan[i - 1]);
            }

            plans[race] = plan;
        }

        return plans;
    }
}
