/*
 * Supplies localized guild name lists. Each ru, en or uk file is read once, its lines are trimmed,
 * blank ones are dropped, and the array is cached per locale. Any other locale uses en.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeldeVex.Localization;

namespace BeldeVex.Domain;

public static class GuildNameCatalog
{
    private static readonly Dictionary<string, string[]> Cache = [];

    public static IReadOnlyList<string> GetNames(string locale)
    {
        var normalized = NormalizeLocale(locale);
        if (Cache.TryGetValue(normalized, out var names))
        {
            return names;
        }

        names = LoadNames(normalized);
        Cache[normalized] = names;
        return names;
    }

    public static void ClearCache() => Cache.Clear();

    private static string NormalizeLocale(string locale)
    {
        return locale is "ru" or "en" or "uk" ? locale : "en";
    }

    private static string[] LoadNames(string locale)
    {
        var path = "res://localization/guildnames/guildnames." + locale + ".lng";
        try
        {
            return LngFileReader
                .ReadAllLines(path)
                .Select(static line => line.Trim())
                .Where(static line => !string.IsNullOrEmpty(line))
                .ToArray();
        }
        catch (InvalidOperationException)
        {
            // If a non-en read fails, it falls back to en and caches that list under the requested
            // locale; if the en read fails, the list is empty.
            return locale == "en" ? [] : LoadNames("en");
        }
    }
}
