/*
 * Turns login news text written in a BBCode dialect into markup for Godot's RichTextLabel, either
 * as one converted string or as a list of segments. ParseSegments works line by line: headline and
 * image lines become their own segments, and the lines between them are gathered into paragraph
 * segments that keep their source BBCode. ConvertForRichText runs a fixed chain of regex rewrites,
 * each pass working on the previous pass's result, so the order of the passes decides which tags
 * are still present when later patterns look for them. The image and headline parsers are used by
 * both paths, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BeldeVex.UI;


/// <summary>
/// Holds one paragraph's trimmed source lines joined by newlines, still in the source dialect.
/// </summary>
public sealed record LoginNewsParagraphSegment(string BbCode) : LoginNewsSegment;

/// <summary>
/// TitleBbCode is already converted, with literal brackets escaped; Date is unescaped plain text,
/// or empty when the headline is not in the three-part form.
/// </summary>
public sealed record LoginNewsHeadlineSegment(string TitleBbCode, string Date) : LoginNewsSegment;

/// <summary>
/// MaxWidth stays 0 when no [img=N] width is given, and LinkUrl stays null unless the image is
/// wrapped in [url=].
/// </summary>
public sealed record LoginNewsImageSegment(
    string Url,
    int MaxWidth = 0,
    bool Centered = false,
    string? LinkUrl = null
) : LoginNewsSegment;

/// <summary>
/// Converts the small avalonia-markup BBCode dialect used by the retail login news feed
/// into Godot RichTextLabel-compatible BBCode.
/// </summary>
public static class LoginNewsBbCode
{
    /// <summary>
    /// Each line is trimmed before it is classified, so indentation is lost and blank lines stay in
    /// the paragraph as empty strings; for example "a\n[img]x[/img]\nb" yields paragraph "a", image
    /// "x", paragraph "b".
    /// </summary>
    public static IReadOnlyList<LoginNewsSegment> ParseSegments(string body)
    {
        var text = NormalizeLineEndings(body);
        if (string.IsNullOrWhiteSpace(text))
            return [];

        var output = new List<LoginNewsSegment>();
        var paragraph = new List<string>();

        // Adds a segment only when lines have piled up, so back-to-back headline or image lines
        // create no empty paragraphs.
        void Flush()
        {
            if (paragraph.Count == 0)
                return;

            output.Add(new LoginNewsParagraphSegment(string.Join('\n', paragraph)));
            paragraph.Clear();
        }

        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();

            // Headlines are tested first, so a line that would match both checks becomes a
            // headline.
            if (IsHeadlineLine(line))
            {
                Flush();
                output.Add(ParseHeadlineLine(line));
                continue;
            }

            if (IsImageLine(line))
            {
                Flush();
                output.Add(ParseImageLine(line));
                continue;
            }

            paragraph.Add(line);
        }

        Flush();
        return output;
    }

    /// <summary>
    /// Null or empty input returns an empty string; otherwise the passes below run strictly in this
    /// order.
    /// </summary>
    public static string ConvertForRichText(string? input, string linkColor = "#69b7ff")
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var text = NormalizeLineEndings(input);
        // Line rules go first, while each rule still occupies a whole line by itself.
        text = ConvertLineRules(text);
        text = ReplaceTagPair(text, "b", "[b]", "[/b]");
        text = ReplaceTagPair(text, "i", "[i]", "[/i]");
        text = ReplaceTagPair(text, "u", "[u]", "[/u]");
        text = ReplaceTagPair(text, "s", "[s]", "[/s]");
        text = ReplaceSized(text);
        text = ReplaceColored(text);
        text = ReplaceLinks(text, linkColor);
        text = ReplaceMonospace(text);
        text = ReplaceAligned(text);
        text = ReplaceHeadline(text);
        text = ReplaceSingleLineBackground(text);
        text = ReplaceMultilineBackground(text);
        // Only bare [img]...[/img] pairs match here; [img=N] forms are left unchanged by this
        // pass.
        text = ReplaceSingleTag(text, "img", ConvertImage);
        text = ReplaceSingleTag(text, "br", _ => "\n");
        text = ReplaceSingleTag(text, "temp", _ => string.Empty);
        // Text inside noparse is converted again recursively with the same link color.
        text = ReplaceSingleTag(text, "noparse", value => ConvertForRichText(value, linkColor));
        text = NormalizeLineBreaks(text);
        return text;
    }

    private static string ConvertLineRules(string text)
    {
        // A rule is a line made only of at least 20 hyphens, 10 &quot; entities or quote
        // characters, or 8 "~~" or "__" pairs; a leading newline that was matched is written back
        // so the lines around it stay separated.
        return Regex.Replace(
            text,
            @"(^|\n)(?:-{20,}|(?:&quot;){10,}|(?:""){10,}|(?:~~){8,}|(?:__){8,})(?=\n|$)",
            value => $"{(value.Value.StartsWith("\n", StringComparison.Ordinal) ? "\n" : string.Empty)}┄[/s]\n"
        );
    }

    /// <summary>
    /// The lazy match with Singleline lets a pair span lines and closes each pair at the nearest
    /// closing tag.
    /// </summary>
    private static string ReplaceTagPair(string text, string tagName, string open, string close)
    {
        var escaped = Regex.Escape(tagName);
        return Regex.Replace(
            text,
            $@"\[{escaped}\](.*?)\[/{escaped}\]",
            value => $"{open}{value.Groups[1].Value}{close}",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    private static string ReplaceSized(string text)
    {
        // [sized=18]x[/sized] becomes [font_size=18]x[/font_size]; without a number, the tags are
        // dropped and the text is kept.
        text = Regex.Replace(
            text,
            @"\[sized(?:[=\s]""?(\d+)""?)?\](.*?)\[/sized\]",
            value => value.Groups[1].Success
                ? $"[font_size={value.Groups[1].Value}]{value.Groups[2].Value}[/font_size]"
                : value.Groups[2].Value,
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );

        // Plain [size] has no value, so it always maps to size 24.
        return ReplaceTagPair(text, "size", "[font_size=24]", "[/font_size]");
    }

    /// <summary>
    /// The value "hide" removes the tags and their content, so [color=hide]x[/color] becomes
    /// nothing.
    /// </summary>
    private static string ReplaceColored(string text)
    {
        return Regex.Replace(
            text,
            @"\[color=?""?([^\]""\s]+)""?\](.*?)\[/color\]",
            value => value.Groups[1].Value.Equals("hide", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : $"[color={value.Groups[1].Value}]{value.Groups[2].Value}[/color]",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    /// <summary>
    /// Both [url] and [link] become a Godot url tag wrapped in the given link color.
    /// </summary>
    private static string ReplaceLinks(string text, string linkColor)
    {
        text = Regex.Replace(
            text,
            @"\[url=?""?([^\]""\s]+)""?\](.*?)\[/url\]",
            value => $"[color={linkColor}][url={value.Groups[1].Value}]{value.Groups[2].Value}[/url][/color]",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );

        return Regex.Replace(
            text,
            @"\[link=?""?([^\]""\s]+)""?\](.*?)\[/link\]",
            value => $"[color={linkColor}][url={value.Groups[1].Value}]{value.Groups[2].Value}[/url][/color]",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    /// <summary>
    /// The opening and closing names need not match, so [mono]x[/monospace] also becomes size 20.
    /// </summary>
    private static string ReplaceMonospace(string text)
    {
        return Regex.Replace(
            text,
            @"\[(?:mono|monospace|monowidth)\](.*?)\[/(?:mono|monospace|monowidth)\]",
            value => $"[font_size=20]{value.Groups[1].Value}[/font_size]",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    /// <summary>
    /// Only "right" alignment survives; any other value drops the tags and keeps the body.
    /// </summary>
    private static string ReplaceAligned(string text)
    {
        return Regex.Replace(
            text,
            @"\[align=?""?([^\]""\s]+)""?\](.*?)\[/align\]",
            value => string.Equals(value.Groups[1].Value, "right", StringComparison.OrdinalIgnoreCase)
                ? $"[right]{value.Groups[2].Value}[/right]"
                : value.Groups[2].Value,
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    private static string ReplaceHeadline(string text)
    {
        return Regex.Replace(
            text,
            @"\[headline\](.*?)\[/headline\]",
            value => ConvertHeadline(value.Groups[1].Value),
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    /// <summary>
    /// The negative lookahead skips centers followed directly by a closing tag, leaving those for
    /// the multiline pass.
    /// </summary>
    private static string ReplaceSingleLineBackground(string text)
    {
        return Regex.Replace(
            text,
            @"\[(center)\s?=?\s?""?([^\]^""]*?)""?\](.*?)\[/\1\](?!\[/)",
            value => ApplyBackgroundTag(value.Groups[2].Value, value.Groups[3].Value),
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    /// <summary>
    /// Each pass turns [center=word] blocks that sit between a closing tag and an opening bracket,
    /// with at most two line breaks on each side, into background tags. The loop repeats until the
    /// text stops changing, because one replacement can create the closing tag that the next
    /// block's lookbehind needs.
    /// </summary>
    private static string ReplaceMultilineBackground(string text)
    {
        string Previous;
        do
        {
            Previous = text;
            text = Regex.Replace(
                text,
            @"(?<=\[/.*\][\r\n]{0,2})\[center\s?=?(\w+)\](.*?)\[/center\](?=[\r\n]{0,2}\[)",
                value => $"[background={value.Groups[1].Value}]{value.Groups[2].Value}[/background]",
                RegexOptions.IgnoreCase | RegexOptions.Singleline
            );
        } while (!string.Equals(Previous, text, StringComparison.Ordinal));

        // Any remaining center blocks lose their argument and are followed by a blank line, and
        // any [url=...] opening tags right after them are moved past that break.
        return Regex.Replace(
            text,
            @"\[center\s?=?\s?""?([^\]^""]*?)""?\](.*?)\[/center\][\r\n]*(\[url=.*?\])*",
            value => $"[center]{value.Groups[2].Value}[/center]\n\n{value.Groups[3].Value}",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    /// <summary>
    /// Unlike ReplaceTagPair, the replacement is computed from the inner text by the resolver.
    /// </summary>
    private static string ReplaceSingleTag(string text, string tagName, Func<string, string> resolver)
    {
        var escaped = Regex.Escape(tagName);
        return Regex.Replace(
            text,
            $@"\[{escaped}\](.*?)\[/{escaped}\]",
            value => resolver(value.Groups[1].Value),
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
    }

    /// <summary>
    /// For example "#ff0000" becomes a color tag, while "right" becomes [right]body[/right].
    /// </summary>
    private static string ApplyBackgroundTag(string arguments, string body)
    {
        var candidate = TrimQuotes(arguments);
        if (LooksLikeHexColor(candidate))
            return $"[color={candidate}]{body}[/color]";

        return $"[{candidate}]{body}[/{candidate}]";
    }

    /// <summary>
    /// Splits on pipes and trims each part; a first part that does not start with '[' is wrapped in
    /// a forum search link that uses its own text as the author query. The parts are then joined
    /// with " / " inside bold black-outlined text, so "A | B" gives a linked A, then " / B".
    /// </summary>
    private static string ConvertHeadline(string value)
    {
        var parts = value.Split('|').Select(x => x.Trim()).ToArray();
        if (parts.Length > 0 && !parts[0].StartsWith("[", StringComparison.Ordinal))
            parts[0] = $"[url=https://forums.example/search?author={parts[0]}&show_as=topics&order=desc]{parts[0]}[/url]";

        return $"[b][outline_size=7][outline_color=#000000]{string.Join(" / ", parts)}[/outline_color][/outline_size][/b]";
    }

    /// <summary>
    /// With no [img tag left, ParseImageLine uses the whole trimmed value as the URL; brackets in
    /// the URLs are escaped before they are wrapped.
    /// </summary>
    private static string ConvertImage(string value)
    {
        var segment = ParseImageLine(value.Trim());
        var url = Escape(segment.Url);
        return string.IsNullOrWhiteSpace(segment.LinkUrl)
            ? $"[img]{url}[/img]"
            : $"[url={Escape(segment.LinkUrl)}][img]{url}[/img][/url]";
    }

    /// <summary>
    /// \r\n is replaced before a lone \r, so "a\r\nb" gives one newline and not two.
    /// </summary>
    private static string NormalizeLineEndings(string? text)
    {
        return (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
    }

    /// <summary>
    /// Double breaks are collapsed first and then every break is doubled: "a\n\nb\nc" becomes
    /// "a\n\nb\n\nc", while three breaks in a row become four.
    /// </summary>
    private static string NormalizeLineBreaks(string text)
    {
        return text
            .Replace("\n\n", "\n", StringComparison.Ordinal)
            .Replace("\n", "\n\n", StringComparison.Ordinal);
    }

    private static string TrimQuotes(string value)
    {
        return value.Trim().Trim('"');
    }

    private static bool LooksLikeHexColor(string value)
    {
        // Only the length and the leading '#' are checked, matching forms such as "#abc",
        // "#aabbcc" and "#aabbccdd".
        return value.Length is 4 or 7 or 9 && value.StartsWith("#", StringComparison.Ordinal);
    }

    private static bool IsHeadlineLine(string text)
    {
        return text.StartsWith("[headline]", StringComparison.OrdinalIgnoreCase)
               && text.EndsWith("[/headline]", StringComparison.OrdinalIgnoreCase);
    }

    private static LoginNewsHeadlineSegment ParseHeadlineLine(string text)
    {
        // Needs title, a non-empty date and author separated by two pipes.
        var match = Regex.Match(
            text,
            @"^\[headline\]\s*(?<title>.*?)\s*\|\s*(?<date>[^|]+?)\s*\|\s*(?<author>.*?)\s*\[/headline\]$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );

        if (!match.Success)
            return new LoginNewsHeadlineSegment(ConvertForRichText(text), string.Empty);

        var title = Unescape(match.Groups["title"].Value);
        var author = Unescape(match.Groups["author"].Value);
        // An author that already starts with '[' is treated as markup and kept as it is; otherwise
        // it becomes an escaped forum search link.
        var authorMarkup = author.StartsWith("[", StringComparison.Ordinal)
            ? author
            : $"[url=https://forums.example/search?author={Escape(author)}&show_as=topics&order=desc]{Escape(author)}[/url]";

        return new LoginNewsHeadlineSegment(
            $"[b][outline_size=7][outline_color=#000000]{Escape(title)} / {authorMarkup}[/outline_color][/outline_size][/b]",
            Unescape(match.Groups["date"].Value)
        );
    }

    private static bool IsImageLine(string text)
    {
        // && binds tighter than ||, so the [img checks apply only to lines starting with [url=.
        return text.StartsWith("[img", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith("[center][img", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith("[url=", StringComparison.OrdinalIgnoreCase)
                  && (text.Contains("[img", StringComparison.OrdinalIgnoreCase)
                      || text.Contains("[img--", StringComparison.OrdinalIgnoreCase));
    }

    private static LoginNewsImageSegment ParseImageLine(string text)
    {
        var trimmed = text.Trim();
        // A surrounding center pair sets the flag and is stripped before the link and image tags
        // are parsed.
        var centered = trimmed.StartsWith("[center]", StringComparison.OrdinalIgnoreCase)
                       && trimmed.EndsWith("[/center]", StringComparison.OrdinalIgnoreCase);
        if (centered)
            trimmed = trimmed["[center]".Length..^"[/center]".Length].Trim();

        var maxWidth = 0;
        var linkUrl = (string?)null;

        var linked = Regex.Match(
            trimmed,
            @"^\[url=\s*""?(?<url>[^\]"">]+)""?\]\s*(?<img>\[img.*?\].*?\[/img\])\s*\[/url\]$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
        if (linked.Success)
        {
            linkUrl = Unescape(linked.Groups["url"].Value);
            trimmed = linked.Groups["img"].Value.Trim();
        }

        // The width comes only from an [img=N] tag; anything else leaves it at 0.
        var widthMatch = Regex.Match(
            trimmed,
            @"\[img=\s*(?<width>\d+)\]",
            RegexOptions.IgnoreCase
        );
        if (widthMatch.Success)
            maxWidth = int.Parse(widthMatch.Groups["width"].Value);

        var urlMatch = Regex.Match(
            trimmed,
            @"\[img.*?\](?<url>.*?)\[/img\]",
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );

        // If no [img]...[/img] pair is found, the remaining text itself is taken as the URL.
        var url = Unescape((urlMatch.Success ? urlMatch.Groups["url"].Value : trimmed).Trim());
        return new LoginNewsImageSegment(url, maxWidth, centered, linkUrl);
    }

    private static string Escape(string value)
    {
        // Godot's [lb] shows a literal '[', so user text cannot open tags.
        return value.Replace("[", "[lb]", StringComparison.Ordinal);
    }

    private static string Unescape(string value)
    {
        // &amp; is decoded after &quot;, so "&amp;quot;" ends up as "&quot;" and not as a quote.
        return value
            .Replace("&quot;", "\"", StringComparison.Ordinal)
            .Replace("&amp;", "&", StringComparison.Ordinal)
            .Replace("&#39;", "'", StringComparison.Ordinal)
            .Replace("&lt;", "<", StringComparison.Ordinal)
            .Replace("&gt;", ">", StringComparison.Ordinal);
    }
}
