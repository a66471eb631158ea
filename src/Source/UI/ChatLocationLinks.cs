/*
 * Builds and parses "chatloc:" meta URLs and "#id" bracket tokens for chat location links,
 * accepting only positive plain decimal ids.
 */
using System.Globalization;

namespace BeldeVex.UI;

/// <summary>
/// Clickable location names inside <c>[#id]</c> content in chat messages.
/// </summary>
public static class ChatLocationLinks
{
    public const string Scheme = "chatloc:";

    public static string ToMetaUrl(int locationId) =>
        Scheme + locationId.ToString(CultureInfo.InvariantCulture);

    public static bool TryParseMetaUrl(string? meta, out int locationId)
    {
        locationId = 0;
        // The scheme match ignores case, so "CHATLOC:5" parses.
        if (string.IsNullOrEmpty(meta) || !meta.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        // NumberStyles.None rejects signs, spaces and separators, and the positive check rejects
        // "chatloc:0".
        return int.TryParse(meta.AsSpan(Scheme.Length), NumberStyles.None, CultureInfo.InvariantCulture, out locationId)
               && locationId > 0;
    }

    /// <summary>Whole bracket token such as <c>"#2030"</c>.</summary>
    public static bool TryParseTag(string? token, out int locationId)
    {
        locationId = 0;
        if (string.IsNullOrEmpty(token) || token[0] != '#')
            return false;
        // "#2030" gives 2030, while "# 2030" and "#-5" fail.
        return int.TryParse(token.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out locationId)
               && locationId > 0;
    }
}
