/*
 * Maps lesson text in a guild's level descriptions to entries from a per-locale 'name|description'
 * table. ResolveGuildLessons loads the table through EnsureLoaded and splits each level's text
 * into lesson names with LessonSegmentPattern. It looks each name up via TryResolve and keeps only
 * the first entry per name. Each table is built once per locale and cached until ClearCache.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BeldeVex.Localization;

namespace BeldeVex.Domain;

public static class GuildStudyInfoCatalog
{
    private static readonly Dictionary<string, Dictionary<string, Entry>> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Each segment is '+', a number with an optional %, then a name that ends before two spaces
    /// and another '+digit', or at the end of the text. '+5% Swords  +3 Magic' yields 'Swords' and
    /// 'Magic'; with one space, '+5 A +3 B' yields only 'A +3 B'.
    /// </summary>
    private static readonly Regex LessonSegmentPattern = new(
        @"\+\s*(?<value>\d+%?)\s+(?<name>.+?)(?=\s{2}\+\s*\d|\s*$)",
        RegexOptions.Compiled);
    private static readonly Regex WhitespacePattern = new(@"\s+", RegexOptions.Compiled);

    public static void ClearCache() => Cache.Clear();

    public static IReadOnlyList<GuildStudyInfoEntry> ResolveGuildLessons(string locale, GuildInfo info)
    {
        // This call must come before the indexer below, which throws if the locale was never
        // loaded.
        EnsureLoaded(locale);
        var lookup = Cache[NormalizeLocale(locale)];
        var ordered = new List<GuildStudyInfoEntry>();
        // Duplicates are dropped by entry name, ignoring case, so the order follows the first
        // level and token that name each entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var level = 0; level < 15; level++)
        {
            var raw = info.GetDescription(level);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            foreach (var token in ParseLessonTokens(raw))
            {
                if (!TryResolve(lookup, token, out var entry))
                {
                    continue;
                }

                if (!seen.Add(entry.Name))
                {
                    continue;
                }

                ordered.Add(new GuildStudyInfoEntry
                {
                    Name = entry.Name,
                    Description = entry.Description,
                });
            }
        }

        return ordered;
    }

    private static bool TryResolve(Dictionary<string, Entry> lookup, string token, out Entry entry)
    {
        entry = default;
        var normalized = NormalizeToken(token);
        if (normalized.Length == 0)
        {
            return false;
        }

        if (lookup.TryGetValue(normalized, out entry))
        {
            return true;
        }

        // A token like 'Fire / Ice' that misses as a whole is retried by its left half, then its
        // right half.
        var at = normalized.IndexOf(" / ", StringComparison.Ordinal);
        if (at < 0)
        {
            return false;
        }

        var left = normalized[..at].Trim();
        if (left.Length > 0 && lookup.TryGetValue(left, out entry))
        {
            return true;
        }

        var right = normalized[(at + 3)..].Trim();
        return right.Length > 0 && lookup.TryGetValue(right, out entry);
    }

    /// <summary>
    /// Trims the text and collapses whitespace runs to one space, so 'Fire   /  Ice' becomes 'Fire
    /// / Ice' and table keys match tokens.
    /// </summary>
    private static string NormalizeToken(string text) => WhitespacePattern.Replace(text.Trim(), " ");

    private static IEnumerable<string> ParseLessonTokens(string lesson)
    {
        foreach (Match match in LessonSegmentPattern.Matches(lesson))
        {
            var name = match.Groups["name"].Value;
            if (name.Length > 0)
            {
                yield return NormalizeToken(name);
            }
        }
    }

    private static void EnsureLoaded(string locale)
    {
        var normalized = NormalizeLocale(locale);
        if (Cache.ContainsKey(normalized))
        {
            return;
        }

        Cache[normalized] = LoadTable(normalized);
    }

    private static Dictionary<string, Entry> LoadTable(string locale)
    {
        var path = "res://localization/guilds_info/guilds_info_" + locale + ".txt";
        var lookup = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var line in LngFileReader.ReadAllLines(path))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                var sep = trimmed.IndexOf('|');
                // Splits at the first '|'; lines with no '|', or that start or end with it, are
                // skipped.
                if (sep <= 0 || sep >= trimmed.Length - 1)
                {
                    continue;
                }

                var name = trimmed[..sep].Trim();
                var description = trimmed[(sep + 1)..].Trim();
                if (name.Length == 0 || description.Length == 0)
                {
                    continue;
                }

                RegisterEntry(lookup, name, description);
            }
        }
        catch (InvalidOperationException)
        {
            // uk falls back to ru, which may in turn fall back to en; an en failure is not
            // retried, and its lookup is returned as it stands.
            if (locale == "uk")
            {
                return LoadTable("ru");
            }

            if (locale != "en")
            {
                return LoadTable("en");
            }
        }

        return lookup;
    }

    private readonly record struct Entry(string Name, string Description);

    /// <summary>
    /// The full name always claims its key, which ignores case; each ' / ' part is added only when
    /// no entry holds that key yet.
    /// </summary>
    private static void RegisterEntry(Dictionary<string, Entry> lookup, string name, string description)
    {
        var entry = new Entry(name, description);
        lookup[NormalizeToken(name)] = entry;
        foreach (var part in name.Split(" / ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var key = NormalizeToken(part);
            if (key.Length > 0 && !lookup.ContainsKey(key))
            {
                lookup[key] = entry;
            }
        }
    }

    private static string NormalizeLocale(string locale)
    {
        return locale is "ru" or "en" or "uk" ? locale : "en";
    }
}
