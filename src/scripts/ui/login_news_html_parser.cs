/*
 * Converts CMS login-news HTML into a list of segments (bbcode text, headlines, block images) for
 * a RichTextLabel. Parse strips comments and script, style and head blocks, narrows the page to
 * its body, emits any content before the first dated paragraph, then splits the rest into one
 * section per dated paragraph, each with a headline or date line followed by its body. Every HTML
 * fragment goes to a fresh NewsHtmlWalker, which reads tags in source order, buffers bbcode in a
 * StringBuilder and flushes it into segments at center, image and end-of-walk boundaries. The
 * image count is passed by ref, so the 128-image cap covers the whole document rather than each
 * fragment. Trailing blank text segments and segments made only of stray tags are removed at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace BeldeVex.UI;

/// <summary>Parses cms login_news HTML into RichTextLabel bbcode.</summary>
public static class LoginNewsHtmlParser
{
    /// <summary>
    /// Group 1 is the yyyy-mm-dd date inside a bold paragraph, which may carry one link. Group 2
    /// lazily takes everything up to the next dated paragraph or the end of input. Singleline lets
    /// the body span newlines.
    /// </summary>
    private static readonly Regex NewsSectionRegex = new(
        @"<p><b>(\d{4}-\d{2}-\d{2})</b>[^<]*(?:<a[^>]*>[^<]*</a>)?[^<]*</p>(.*?)(?=<p><b>\d{4}-\d{2}-\d{2}</b>|\z)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// The index of this match marks where the prefix content ends.
    /// </summary>
    private static readonly Regex FirstNewsDateRegex = new(
        @"<p><b>\d{4}-\d{2}-\d{2}</b>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Captures the href of an anchor followed only by whitespace and then a paragraph whose class
    /// contains the newsh token; that href becomes the headline link.
    /// </summary>
    private static readonly Regex DigestBeforeNewshRegex = new(
        @"<a\s+href=[""']([^""']+)[""'][^>]*>\s*<p\s+class=[""'][^""']*?\bnewsh\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// The capture is greedy, so it runs to the last closing body tag in the input.
    /// </summary>
    private static readonly Regex BodyRegex = new(@"<body\b[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex CenterAlignStyleRegex = new(
        @"text-align\s*:\s*center\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the inner HTML of the first newsh-class paragraph, lazily ending at the first
    /// closing p tag.
    /// </summary>
    private static readonly Regex NewshParagraphRegex = new(
        @"<p\s+class=[""'][^""']*?\bnewsh\b[^""']*[""'][^>]*>(.*?)</p>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Both values go to every walker: the cap is checked against the running count, and 420 is the
    /// width given to block images that declare none.
    /// </summary>
    private const int MaxImageSegments = 128;
    private const int DefaultImageMaxWidth = 420;
    private const string BeginActionsMarker = "<!--Begin Actions -->";

    /// <summary>
    /// Returns an empty document for null, empty or whitespace input. Comments are removed before
    /// the block passes, so markup inside a comment is never matched as a real script, style or
    /// head block.
    /// </summary>
    public static LoginNewsDocument Parse(string html, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(html))
            return new LoginNewsDocument();

        html = RemoveComments(html);
        html = RemoveTaggedBlocks(html, "script");
        html = RemoveTaggedBlocks(html, "style");
        html = RemoveTaggedBlocks(html, "head");

        string newsContent = ExtractNewsContent(html);
        var segments = new List<LoginNewsSegment>();
        int imageCount = 0;
        // imageCount is shared by ref through every AppendFragment call, so images in earlier
        // sections count toward the cap in later ones.
        AppendPrefixBeforeFirstNews(segments, newsContent, baseUrl, ref imageCount);

        foreach (Match section in NewsSectionRegex.Matches(newsContent))
        {
            AppendNewsSection(segments, section.Groups[1].Value, section.Groups[2].Value, baseUrl, ref imageCount);
        }

        // When neither a prefix nor any dated section produced segments, the whole content is
        // walked as one fragment, so undated pages still render.
        if (segments.Count == 0)
            AppendFragment(segments, newsContent, baseUrl, ref imageCount);

        // Trailing separators are trimmed before stray-tag segments are dropped, so a blank
        // segment uncovered by the second pass is not trimmed again.
        TrimTrailingBreaks(segments);
        RemoveStrayMarkupSegments(segments);
        return new LoginNewsDocument { Segments = segments };
    }

    /// <summary>Drops segments that contain only cms/bbcode tag noise (e.g. "[/p]") and no prose.</summary>
    private static void RemoveStrayMarkupSegments(List<LoginNewsSegment> segments)
    {
        segments.RemoveAll(s => s is LoginNewsTextSegment text && IsStrayMarkup(text.BbCode));
    }

    /// <summary>
    /// Whitespace-only text counts as stray. When any prose is left after stripping every bracketed
    /// tag, the text is kept. For example, "[/p]" strips to nothing and matches the tag list, so it
    /// is dropped. "[img]" also strips to nothing but is not in the list, so it is kept. A segment
    /// holding only an inline-image placeholder keeps its placeholder characters after stripping,
    /// so it survives.
    /// </summary>
    private static bool IsStrayMarkup(string bbcode)
    {
        string t = bbcode.Trim();
        if (t.Length == 0)
            return true;
        // Keep anything with real prose left once every bbcode tag is stripped.
        if (Regex.Replace(t, @"\[[^\]]*\]", "").Trim().Length > 0)
            return false;
        return Regex.IsMatch(t, @"^(\[/?(?:p|url|b|i|u|color|center|ul|ol|br)(?:\s+[^\]]*)?\]\s*)+$",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Turns br tags into spaces, strips all other tags, decodes entities and collapses whitespace.
    /// For example, "&lt;b&gt;Big&lt;/b&gt;&lt;br&gt;news" becomes "Big news".
    /// </summary>
    private static string HtmlToPlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return "";
        html = Regex.Replace(html, @"<br\s*/?>", " ", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"<[^>]+>", "");
        return Regex.Replace(System.Net.WebUtility.HtmlDecode(html), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Returns "" when the section has no newsh paragraph; AppendNewsSection then falls back to a
    /// date line.
    /// </summary>
    private static string ExtractNewshTitle(string html)
    {
        Match m = NewshParagraphRegex.Match(html);
        if (!m.Success)
            return "";
        return HtmlToPlainText(m.Groups[1].Value);
    }

    /// <summary>
    /// Regex.Replace removes every newsh paragraph in the section, not just the first, so the title
    /// is not repeated in the body.
    /// </summary>
    private static string RemoveNewshParagraph(string html) =>
        NewshParagraphRegex.Replace(html, "");

    /// <summary>CMS headline: linked (digest page) or bold only (back page).</summary>
    private static string FormatHeadlineBbCode(string title, string digestHref, string baseUrl)
    {
        // Brackets in the title are escaped so they cannot open bbcode tags. With no digest link
        // the headline is bold only; otherwise the href is resolved against the page URL and wraps
        // the bold title.
        string escaped = BbEscape(title);
        if (string.IsNullOrEmpty(digestHref))
            return "[b]" + escaped + "[/b]";

        string url = ResolveUrl(baseUrl, digestHref);
        return $"[url={url}][b]{escaped}[/b][/url]";
    }

    private static string ExtractNewsContent(string html)
    {
        string bodyContent = ExtractBody(html);
        // When the marker text is present, everything up to and including it is dropped before
        // trimming.
        int actionsStart = bodyContent.IndexOf(BeginActionsMarker, StringComparison.OrdinalIgnoreCase);
        if (actionsStart >= 0)
            bodyContent = bodyContent[(actionsStart + BeginActionsMarker.Length)..];

        return bodyContent.Trim();
    }

    /// <summary>
    /// Nothing is emitted when no dated paragraph exists, when it sits at index 0, or when the
    /// prefix has no visible text once tags are stripped. Otherwise the prefix is walked and
    /// followed by a "\n" separator segment.
    /// </summary>
    private static void AppendPrefixBeforeFirstNews(List<LoginNewsSegment> segments, string content,
        string baseUrl, ref int imageCount)
    {
        var firstDate = FirstNewsDateRegex.Match(content);
        if (!firstDate.Success || firstDate.Index <= 0)
            return;

        string prefix = content[..firstDate.Index].Trim();
        if (prefix.Length == 0 || !HasVisibleHtml(prefix))
            return;

        AppendFragment(segments, prefix, baseUrl, ref imageCount);
        segments.Add(new LoginNewsTextSegment("\n"));
    }

    private static void AppendNewsSection(List<LoginNewsSegment> segments, string date, string sectionHtml,
        string baseUrl, ref int imageCount)
    {
        // The digest href must be read before the newsh paragraph is removed, because the regex
        // needs that paragraph to find the anchor.
        Match digestMatch = DigestBeforeNewshRegex.Match(sectionHtml);
        string digestHref = digestMatch.Success ? digestMatch.Groups[1].Value : "";
        string title = ExtractNewshTitle(sectionHtml);

        if (!string.IsNullOrWhiteSpace(title))
        {
            segments.Add(new LoginNewsHeadlineSegment(FormatHeadlineBbCode(title, digestHref, baseUrl), date));
            sectionHtml = RemoveNewshParagraph(sectionHtml);
        }
        else
        {
            // Undated-title fallback: the section date becomes a bold, colored text line.
            segments.Add(new LoginNewsTextSegment("[color=#9ab0d0][b]" + BbEscape(date) + "[/b][/color]\n"));
        }

        // Once the newsh paragraph is cut out, the digest anchor that wrapped it is left empty;
        // this removes such whitespace-only anchors before walking the body.
        sectionHtml = Regex.Replace(sectionHtml, @"<a\s+href=[""'][^""']+[""'][^>]*>\s*</a>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        AppendFragment(segments, sectionHtml, baseUrl, ref imageCount);
        // A "\n" segment separates sections; TrimTrailingBreaks removes the one after the last
        // section.
        segments.Add(new LoginNewsTextSegment("\n"));
    }

    /// <summary>
    /// Decoded "&amp;nbsp;" is U+00A0, which counts as whitespace, so a prefix made only of tags
    /// and non-breaking spaces counts as invisible.
    /// </summary>
    private static bool HasVisibleHtml(string html) =>
        !string.IsNullOrWhiteSpace(System.Net.WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]+>", "")));

    /// <summary>
    /// A new walker per fragment means list, style and center state never leak between sections;
    /// only the image count carries over. Reading Segments flushes any buffered text.
    /// </summary>
    private static void AppendFragment(List<LoginNewsSegment> segments, string html, string baseUrl, ref int imageCount)
    {
        var walker = new NewsHtmlWalker(baseUrl, imageCount, MaxImageSegments,
            DefaultImageMaxWidth);
        walker.Walk(html);
        imageCount = walker.ImageCount;
        segments.AddRange(walker.Segments);
    }

    private static string ExtractBody(string html)
    {
        Match match = BodyRegex.Match(html);
        // Without a body tag the whole cleaned HTML is used.
        if (!match.Success)
            return html;
        return match.Groups[1].Value;
    }

    private static void TrimTrailingBreaks(List<LoginNewsSegment> segments)
    {
        // Stops at the first segment from the end that is an image, a headline or non-blank text.
        while (segments.Count > 0 && segments[^1] is LoginNewsTextSegment text && string.IsNullOrWhiteSpace(text.BbCode))
            segments.RemoveAt(segments.Count - 1);
    }

    private static string RemoveComments(string html) =>
        Regex.Replace(html, @"<!--.*?-->", "", RegexOptions.Singleline);

    /// <summary>
    /// The \b keeps the tag name whole, so "&lt;header&gt;" is not removed as a head block. The
    /// lazy match ends at the first matching close tag.
    /// </summary>
    private static string RemoveTaggedBlocks(string html, string tagName) =>
        Regex.Replace(html, $@"<{tagName}\b[^>]*>.*?</{tagName}>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Resolves a possibly protocol-relative / root-relative href against the news page URL.</summary>
    public static string ResolveUrl(string baseUrl, string href)
    {
        // An empty href resolves to the base URL itself. A protocol-relative href gets "https:"
        // prepended, and absolute http or https hrefs pass unchanged.
        if (string.IsNullOrWhiteSpace(href))
            return baseUrl;
        if (href.StartsWith("//", StringComparison.Ordinal))
            return "https:" + href;
        if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return href;
        // Otherwise a slash is ensured on the base and stripped from the href, so "/img/a.png" is
        // appended under the base path, not the host root.
        if (!baseUrl.EndsWith('/'))
            baseUrl += "/";
        if (href.StartsWith('/'))
            href = href[1..];
        return baseUrl + href;
    }

    /// <summary>
    /// Prefixes each bracket with a backslash, so "[b]" becomes "\[b\]".
    /// </summary>
    public static string BbEscape(string text) =>
        text.Replace("[", "\\[").Replace("]", "\\]");

    /// <summary>
    /// Walks cms news HTML tag-by-tag into bbcode.
    /// <para>
    /// The CMS wraps every markup line in <c>\n</c> source whitespace, but <b>browsers drop inline
    /// whitespace adjacent to block tags</b>. So block tags swallow the whitespace around themselves,
    /// while text and inline tags (<c>&lt;b&gt;</c>, <c>&lt;a&gt;</c>, <c>&lt;font&gt;</c>) keep their own.
    /// </para>
    /// <para>
    /// Whitespace and <c>&lt;br&gt;</c> right after a list tag is source whitespace and is dropped
    /// via <see cref="_eatListGaps"/> until the next visible text or list item.
    /// </para>
    /// </summary>
    private sealed class NewsHtmlWalker
    {
        /// <summary>
        /// When _textOnly is true, images are skipped entirely; Parse always builds walkers with it
        /// false.
        /// </summary>
        private readonly string _baseUrl;
        private readonly bool _textOnly;
        private readonly int _maxImages;
        private readonly int _defaultImageWidth;
        private readonly StringBuilder _text = new();
        private readonly List<LoginNewsSegment> _segments = new();
        /// <summary>
        /// Holds the closing bbcode for each open b, i, u, color and url, innermost on top, so they
        /// can be closed in reverse order.
        /// </summary>
        private readonly Stack<string> _openStyles = new();
        /// <summary>
        /// One entry per open block tag, recording whether that tag raised _centerDepth, so its
        /// close knows whether to lower it again.
        /// </summary>
        private readonly Stack<bool> _centerScopes = new();
        private readonly Stack<ListFrame> _lists = new();
        /// <summary>
        /// Inline images referenced by placeholders in the current buffer; they move to the text
        /// segment at the next flush, and placeholder indices restart at 0 afterwards.
        /// </summary>
        private readonly List<LoginNewsInlineImage> _pendingInline = new();
        /// <summary>
        /// Number of open centering scopes; text is wrapped in [center] at flush while this is
        /// above zero and no list is open.
        /// </summary>
        private int _centerDepth;
        /// <summary>Whitespace after a list element must not move list content out of the list.</summary>
        private bool _eatListGaps;
        /// <summary>Stray <c>li</c> with no open list; closes on its own <c>/li</c> (see <see cref="OpenListItem"/>).</summary>
        private bool _strayItem;
        /// <summary>Source-html cursor (position just past the last parsed tag), used to look ahead
        /// down an inline run when deciding whether an image shares its surrounding text's line.</summary>
        private int _sourcePos;
        private string _sourceHtml = "";
        /// <summary>
        /// Link from an opened anchor, held back until the first text arrives so an anchor with no
        /// text emits no [url]. An image uses it as its own link.
        /// </summary>
        private string? _pendingAnchorUrl;

        /// <summary>
        /// imageCount is the running total from earlier fragments; ImageCount is read back after
        /// the walk.
        /// </summary>
        public NewsHtmlWalker(string baseUrl, int imageCount, int maxImages, int defaultImageWidth,
            bool textOnly = false)
        {
            _baseUrl = baseUrl;
            _textOnly = textOnly;
            ImageCount = imageCount;
            _maxImages = maxImages;
            _defaultImageWidth = defaultImageWidth;
        }

        public int ImageCount { get; private set; }

        public IReadOnlyList<LoginNewsSegment> Segments
        {
            // Flushes on every read, so buffered text becomes a segment before the list is
            // returned.
            get
            {
                FlushText();
                return _segments;
            }
        }

        /// <summary>
        /// Joins only text segments with newlines; images and headlines are left out of the result.
        /// </summary>
        public string WalkText(string html)
        {
            Walk(html);
            var sb = new StringBuilder();
            foreach (LoginNewsSegment segment in _segments)
            {
                if (segment is LoginNewsTextSegment text)
                    sb.Append(text.BbCode).Append('\n');
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Text between tags is decoded and appended in source order. A '&lt;' with no later '&gt;'
        /// ends the loop, so nothing from that point on is emitted. _sourcePos is set before
        /// ProcessTag so image lookahead starts just past the current tag.
        /// </summary>
        public void Walk(string html)
        {
            _sourceHtml = html;
            int i = 0;
            while (i < html.Length)
            {
                int tagStart = html.IndexOf('<', i);
                if (tagStart < 0)
                {
                    AppendDecoded(html[i..]);
                    break;
                }

                if (tagStart > i)
                    AppendDecoded(html[i..tagStart]);

                int tagEnd = html.IndexOf('>', tagStart);
                if (tagEnd < 0)
                    break;

                _sourcePos = tagEnd + 1;
                ProcessTag(html[tagStart..(tagEnd + 1)]);
                i = tagEnd + 1;
            }

            FinishWalk();
        }

        private void ProcessTag(string rawTag)
        {
            // Trim strips '<', '>' and spaces from both ends. For example, "<br/>" gives tag
            // "br/", name "br" and attrs "/", so selfClosing is true. Comments and unknown tags
            // such as span fall through the switch; only their text is kept.
            string tag = rawTag.Trim('<', '>', ' ');
            if (tag.Length == 0)
                return;

            bool isClose = tag[0] == '/';
            int nameStart = isClose ? 1 : 0;
            while (nameStart < tag.Length && char.IsWhiteSpace(tag[nameStart]))
                nameStart++;

            int nameEnd = nameStart;
            while (nameEnd < tag.Length && !char.IsWhiteSpace(tag[nameEnd]) && tag[nameEnd] != '/')
                nameEnd++;

            string name = tag[nameStart..nameEnd].ToLowerInvariant();
            string attrs = tag[nameEnd..];
            bool selfClosing = attrs.TrimStart().StartsWith('/') || rawTag.TrimEnd().EndsWith("/>", StringComparison.Ordinal);

            switch (name)
            {
                case "br":
                    AppendBreak();
                    return;
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                case "div":
                case "blockquote":
                case "center":
                case "p":
                    // A self-closing block tag like "<p/>" opens nothing, so it must not push a
                    // center scope that no close would pop.
                    if (selfClosing)
                        return;
                    if (isClose)
                        CloseBlock(name);
                    else
                        OpenBlock(name, attrs);
                    return;
                case "li":
                    if (selfClosing)
                        return;
                    if (isClose)
                        CloseListItem();
                    else
                        OpenListItem();
                    return;
                case "ul":
                case "ol":
                    if (selfClosing)
                        return;
                    if (isClose)
                        CloseList(name);
                    else
                        OpenList(name);
                    return;
                case "strong":
                case "b":
                    ToggleStyle(isClose, "[b]", "[/b]");
                    return;
                case "em":
                case "i":
                    ToggleStyle(isClose, "[i]", "[/i]");
                    return;
                case "u":
                    ToggleStyle(isClose, "[u]", "[/u]");
                    return;
                // A font tag without a recognised color pushes nothing. Its close pops only when
                // [/color] is on top of the style stack.
                case "font":
                    if (isClose)
                    {
                        PopStyle("[/color]");
                        return;
                    }

                    string? fontColor = ParseFontColor(attrs);
                    if (fontColor == null)
                        return;
                    string openTag = "[color=" + fontColor + "]";
                    _text.Append(openTag);
                    _openStyles.Push("[/color]");
                    return;
                // Opening an anchor only records its resolved URL. [url] is written on the first
                // text (EnsureAnchorOpened) or taken by an image, and a close that finds the link
                // still pending drops it.
                case "a":
                    if (isClose)
                    {
                        if (_pendingAnchorUrl != null)
                        {
                            // The anchor never opened (no text inside it); just drop the pending link.
                            _pendingAnchorUrl = null;
                            return;
                        }

                        PopStyle("[/url]");
                        return;
                    }

                    string? href = GetAttribute(attrs, "href");
                    if (string.IsNullOrEmpty(href))
                        return;
                    _pendingAnchorUrl = LoginNewsHtmlParser.ResolveUrl(_baseUrl, href);
                    return;
                case "img":
                    if (!isClose)
                        AppendImage(attrs);
                    return;
            }
        }

        /// <summary>
        /// Decorative separators, text-only walks and walks past the image cap all skip the image.
        /// It is centered when its own attributes ask for it, or when it sits in a center scope
        /// outside any list item. Width and height come from attributes first, then from the style.
        /// </summary>
        private void AppendImage(string attrs)
        {
            string? src = GetAttribute(attrs, "src");
            if (string.IsNullOrWhiteSpace(src) || IsDecorativeImage(src))
                return;
            if (_textOnly || ImageCount >= _maxImages)
                return;

            string? linkUrl = _pendingAnchorUrl;
            bool centered = TagRequestsCenter("img", attrs) || (_centerDepth > 0 && !IsInsideListItem);
            string resolvedSrc = LoginNewsHtmlParser.ResolveUrl(_baseUrl, src);
            int? width = ParseIntAttribute(attrs, "width") ?? ParseStyleWidth(attrs);
            int? height = ParseIntAttribute(attrs, "height") ?? ParseStyleHeight(attrs);

            // An image that shares its line with text is embedded inline as a placeholder.
            if (!centered && ImageSharesLine())
            {
                _pendingAnchorUrl = null;
                int index = _pendingInline.Count;
                _pendingInline.Add(new LoginNewsInlineImage(resolvedSrc, width ?? 0, height ?? 0, linkUrl));
                _text.Append('\uE000').Append(index).Append('\uE001');
                if (IsInsideListItem)
                    _lists.Peek().ItemHasText = true;
                ImageCount++;
                return;
            }

            // A block image ends the current text: styles are closed so the bbcode before it is
            // balanced, open lists are closed around it, and the buffer is flushed. Styles that
            // were open are not reopened after the image, while lists are reopened by ResumeLists.
            _pendingAnchorUrl = null;
            FinalizeOpenStyles();
            SuspendLists();
            FlushText();
            _openStyles.Clear();
            _segments.Add(new LoginNewsImageSegment(resolvedSrc, width ?? _defaultImageWidth, centered, linkUrl));
            ImageCount++;
            ResumeLists();
        }

        /// <summary>True when text already precedes this image on its own line,
        /// or when text follows it on the same line within the surrounding inline run.</summary>
        private bool ImageSharesLine() => CurrentLineHasText() || LookaheadLineHasText();

        /// <summary>
        /// The line starts after whichever comes last, "\n" or "[br]". For example, buffer
        /// "Hello\n[b]" leaves "[b]", which strips to empty, so the result is false. "[b]Hi "
        /// leaves "Hi", so it is true. With neither marker present, the whole buffer is the line.
        /// </summary>
        private bool CurrentLineHasText()
        {
            string raw = _text.ToString();
            int lineStart = 0;
            int lastNewline = raw.LastIndexOf('\n');
            int lastBreak = raw.LastIndexOf("[br]", StringComparison.Ordinal);
            if (lastBreak >= 0 && lastBreak >= lastNewline)
                lineStart = lastBreak + 4;
            else if (lastNewline >= 0)
                lineStart = lastNewline + 1;

            string line = raw[lineStart..];
            line = Regex.Replace(line, @"\uE000\d+\uE001", "");   // other inline images' placeholders
            line = Regex.Replace(line, @"\[[^\]]*\]", "");        // bbcode tags around the text
            return line.Trim().Length > 0;
        }

        /// <summary>Scans ahead through the source until the end of this output line, looking for visible
        /// text that has not been appended yet when the image is reached.</summary>
        private bool LookaheadLineHasText()
        {
            string source = _sourceHtml;
            int pos = _sourcePos;
            while (pos < source.Length)
            {
                char ch = source[pos];
                if (ch == '<')
                {
                    int tagEnd = source.IndexOf('>', pos);
                    if (tagEnd < 0)
                        return false;
                    if (IsLookaheadLineBreak(source[(pos + 1)..tagEnd]))
                        return false;
                    pos = tagEnd + 1;
                    continue;
                }

                if (ch == '&')
                {
                    int semi = source.IndexOf(';', pos);
                    if (semi > pos && semi - pos <= 10)
                    {
                        string entity = source[pos..(semi + 1)];
                        if (entity.Equals("&nbsp;", StringComparison.OrdinalIgnoreCase) ||
                            entity.Equals("&#160;", StringComparison.OrdinalIgnoreCase))
                        {
                            pos = semi + 1;
                            continue;
                        }
                    }

                    return true;
                }

                if (!char.IsWhiteSpace(ch))
                    return true;
                pos++;
            }

            return false;
        }

        /// <summary>Tags whose opening/closing begins a new output line, ending the lookahead.</summary>
        private bool IsLookaheadLineBreak(string rawTag)
        {
            string tag = rawTag.Trim();
            if (tag.StartsWith("!--", StringComparison.Ordinal) || tag.Length == 0)
                return false;
            if (tag[0] == '/')
                tag = tag[1..].TrimStart();

            int nameEnd = 0;
            while (nameEnd < tag.Length && !char.IsWhiteSpace(tag[nameEnd]) && tag[nameEnd] != '/')
                nameEnd++;
            if (nameEnd == 0)
                return false;

            string name = tag[..nameEnd].ToLowerInvariant();
            if (name == "br")
                return true;
            if (IsInsideListItem)
                return name == "li" || name == "ul" || name == "ol";
            return IsFlowBlock(name) || name == "center" || name == "li" || name == "ul" || name == "ol";
        }

        /// <summary>
        /// Lists are closed first, then open styles, then each remaining center scope is popped so
        /// centered text flushes as centered. A last flush handles the rest, and a pending anchor
        /// with no text is dropped.
        /// </summary>
        private void FinishWalk()
        {
            CloseRemainingLists();
            FinalizeOpenStyles();
            while (_centerScopes.Count > 0)
                PopCenterScope();
            FlushText();
            _pendingAnchorUrl = null;
        }

        /// <summary>
        /// Inside a list item a false scope is pushed so the matching CloseBlock pops the right
        /// entry. A flow block adds [br] only when the item already has text.
        /// </summary>
        private void OpenBlock(string name, string attrs)
        {
            // Block tags inside a list item must not flush the buffer: the whole list's lines stay together.
            if (IsInsideListItem)
            {
                _centerScopes.Push(false);
                if (IsFlowBlock(name) && CurrentItemHasText())
                    _text.Append("[br]");
                return;
            }

            // The center scope is pushed before the "\n\n" is appended, so a centering block
            // flushes earlier text first and its own leading break lands in the centered buffer.
            PushCenterScope(TagRequestsCenter(name, attrs));

            // A flow block always starts on a fresh line with one blank line of separation;
            // extra newlines are collapsed at flush time.
            if (IsFlowBlock(name))
                _text.Append("\n\n");

            // Centering is emitted at flush time as [center]…[/center] rather than as an open/close pair per tag.
        }

        private void CloseBlock(string name)
        {
            // Only flow blocks end with a newline; center tags rely on the flush boundaries of
            // their scope instead.
            if (!IsInsideListItem && IsFlowBlock(name))
                _text.Append('\n');
            PopCenterScope();
        }

        /// <summary>
        /// Flushing before the depth rises keeps preceding text out of the [center] wrap. Nested
        /// centering tags each add one to the depth.
        /// </summary>
        private void PushCenterScope(bool opened)
        {
            // Flushing around an out-of-list scope isolates it: its text gets wrapped in
            // [center] and any image inside lands in its own segment. Inside a <ul>/<ol>
            // the list's lines are not flushed apart.
            if (opened && _lists.Count == 0)
            {
                FlushText();
                _centerDepth++;
            }
            else if (opened)
            {
                _centerDepth++;
            }

            _centerScopes.Push(opened);
        }

        /// <summary>
        /// A close with no open scope is ignored. Outside lists the buffer is flushed before the
        /// depth drops, so the scope's text is still wrapped as centered.
        /// </summary>
        private void PopCenterScope()
        {
            if (_centerScopes.Count == 0)
                return;

            bool opened = _centerScopes.Pop();
            if (!opened || _centerDepth <= 0)
                return;

            if (_lists.Count == 0)
                FlushText();
            _centerDepth--;
        }

        private static bool IsFlowBlock(string name) => name is "p" or "div" or "blockquote"
            or "h1" or "h2" or "h3" or "h4" or "h5" or "h6";

        /// <summary>
        /// Checked in order: the center tag, align="center", a text-align:center style, then the
        /// cms-align-center class token. For example, style="margin:0; text-align: center" returns
        /// true.
        /// </summary>
        private static bool TagRequestsCenter(string name, string attrs)
        {
            if (name == "center")
                return true;
            if (string.IsNullOrEmpty(attrs))
                return false;

            string? align = GetAttribute(attrs, "align");
            if (align != null && align.Equals("center", StringComparison.OrdinalIgnoreCase))
                return true;

            string? style = GetAttribute(attrs, "style");
            if (!string.IsNullOrEmpty(style) && CenterAlignStyleRegex.IsMatch(style))
                return true;

            string? cls = GetAttribute(attrs, "class");
            return !string.IsNullOrEmpty(cls) && ClassHasToken(cls, "cms-align-center");
        }

        /// <summary>
        /// Split with a null separator splits on whitespace, so "big cms-align-center" matches but
        /// "cms-align-centered" does not.
        /// </summary>
        private static bool ClassHasToken(string cls, string token)
        {
            foreach (string part in cls.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Equals(token, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        // -----------------------------------------------------------------
        //  <ul>/<ol>/<li> → bbcode tags the login-news label understands
        // -----------------------------------------------------------------

        private bool IsInsideListItem => _lists.Count > 0 && _lists.Peek().ItemOpen;

        private bool CurrentItemHasText() => IsInsideListItem && _lists.Peek().ItemHasText;

        /// <summary>
        /// Emitted means the opening bbcode tag has been written and not yet closed. HasItem means
        /// at least one item with text has ended since then, and ItemOpen and ItemHasText track the
        /// current li.
        /// </summary>
        private sealed class ListFrame
        {
            public string Tag = "";
            public bool Emitted;
            public bool HasItem;
            public bool ItemOpen;
            public bool ItemHasText;
            /// <summary>Set while an image suspends the list so its still-open item can restart with the list.</summary>
            public bool HoldItem;
        }

        /// <summary>
        /// A top-level list gets its own blank line, and a nested list inside an item that has text
        /// starts after [br]. The HTML tag name becomes the bbcode tag, for example "[ol]".
        /// </summary>
        private void OpenList(string tag)
        {
            if (_lists.Count == 0)
            {
                _text.Append("\n\n");   // own blank line above, like <p>/<div>
            }
            else if (IsInsideListItem && _lists.Peek().ItemHasText)
            {
                _text.Append("[br]");   // nested list starts on a fresh line inside the item
            }

            _text.Append('[').Append(tag).Append(']');
            _lists.Push(new ListFrame { Tag = tag, Emitted = true });
            _eatListGaps = true;   // source \n right after <ul>/<ol> is dropped
        }

        /// <summary>
        /// Pops frames until one with the same tag is finished. If none matches, every open list is
        /// closed. For example, "&lt;ul&gt;&lt;li&gt;a&lt;ol&gt;&lt;li&gt;b&lt;/ul&gt;" finishes
        /// the ol frame first, then the ul.
        /// </summary>
        private void CloseList(string tag)
        {
            // Close any items the document left open (unclosed <li>), then the list itself.
            while (_lists.Count > 0)
            {
                ListFrame frame = _lists.Pop();
                bool isTarget = frame.Tag == tag;

                FinishOpenList(frame);
                if (isTarget)
                    break;
            }

            _eatListGaps = true;   // source \n right after </ul> is dropped
        }

        /// <summary>Unclosed lists still emit their closing tag at the end of the walk.</summary>
        private void CloseRemainingLists()
        {
            while (_lists.Count > 0)
                FinishOpenList(_lists.Pop());
            _eatListGaps = false;
        }

        /// <summary>
        /// Leaves _eatListGaps off, so whitespace and br inside the item are handled by the item
        /// rules instead.
        /// </summary>
        private void OpenListItem()
        {
            _eatListGaps = false;
            // An item outside any list (stray <li>, malformed source) gets a bullet prefix.
            if (_lists.Count == 0)
            {
                _text.Append("\n• ");
                _strayItem = true;
                return;
            }

            ListFrame frame = _lists.Peek();
            frame.ItemOpen = true;
            frame.ItemHasText = false;
        }

        private void CloseListItem()
        {
            // A stray item only needs its line ended; no frame exists to update.
            if (_strayItem)
            {
                _strayItem = false;
                if (_text.Length == 0 || _text[^1] != '\n')
                    _text.Append('\n');
                _eatListGaps = true;
                return;
            }

            if (_lists.Count == 0)
                return;

            FinishListItem(_lists.Peek());
            _eatListGaps = true;
        }

        /// <summary>Ends the open item line; empty items vanish together with their separator.</summary>
        private void FinishListItem(ListFrame frame)
        {
            if (!frame.ItemOpen)
                return;

            frame.ItemOpen = false;
            if (!frame.ItemHasText)
                return;   // no separator pushed: a following item must not leave an empty line

            frame.HasItem = true;
            frame.ItemHasText = false;
            TrimEndBreaks(_text);
            _text.Append('\n');
        }

        /// <summary>Closes a frame's open tag, or drops it when it received no item.</summary>
        private void FinishOpenList(ListFrame frame)
        {
            if (frame.ItemOpen)
                FinishListItem(frame);

            if (!frame.Emitted)
                return;

            frame.Emitted = false;
            if (!frame.HasItem)
            {
                DropEmptyListTag(frame.Tag);
                return;
            }

            TrimEndBreaks(_text);
            AppendCloseTag(frame.Tag);
            frame.HasItem = false;
        }

        /// <summary>An image inside a list item suspends the list (closes its bbcode tag) and restarts
        /// it right after, so the image becomes its own segment without breaking the item semantics.</summary>
        private void SuspendLists()
        {
            foreach (ListFrame frame in _lists)
            {
                frame.HoldItem = frame.ItemOpen;
                if (frame.ItemOpen)
                    FinishListItem(frame);
                if (!frame.Emitted)
                    continue;

                frame.Emitted = false;
                if (!frame.HasItem)
                {
                    DropEmptyListTag(frame.Tag);
                    continue;
                }

                TrimEndBreaks(_text);
                AppendCloseTag(frame.Tag);
                frame.HasItem = false;
            }
        }

        /// <summary>
        /// If the opening tag is the last thing in the buffer, the empty list is erased entirely,
        /// for example a bare "[ul]". Otherwise a close tag keeps the bbcode balanced.
        /// </summary>
        private void DropEmptyListTag(string tag)
        {
            string openTag = "[" + tag + "]";
            if (EndsWith(_text, openTag))
                RemoveSuffix(_text, openTag);
            else
                AppendCloseTag(tag);
        }

        private void AppendCloseTag(string tag)
        {
            _text.Append("[/").Append(tag).Append(']');
        }

        /// <summary>
        /// CopyTo fills the array innermost first, so the loop runs backwards to reopen the
        /// outermost list first. For example, stack ol over ul gives frames {ol, ul} and appends
        /// "[ul][ol]".
        /// </summary>
        private void ResumeLists()
        {
            ListFrame[] frames = new ListFrame[_lists.Count];
            _lists.CopyTo(frames, 0);
            for (int i = frames.Length - 1; i >= 0; i--)
            {
                ListFrame frame = frames[i];
                _text.Append('[').Append(frame.Tag).Append(']');
                frame.Emitted = true;
                frame.HasItem = false;
                if (frame.HoldItem)
                {
                    frame.ItemOpen = true;
                    frame.ItemHasText = false;
                    frame.HoldItem = false;
                }
            }
        }

        /// <summary>
        /// Outside items, br directly after a list tag is dropped. Inside an item, a br before any
        /// text is dropped and later ones become [br], so the list's lines stay together.
        /// </summary>
        private void AppendBreak()
        {
            if (_eatListGaps && !IsInsideListItem && !_strayItem)
                return;   // the CMS-indentation <br> right after <ul>/<ol>

            if (IsInsideListItem)
            {
                if (!_lists.Peek().ItemHasText)
                    return;   // blank line / indentation at the start of an item

                _text.Append("[br]");
                return;
            }

            _text.Append('\n');
        }

        private void ToggleStyle(bool isClose, string open, string close)
        {
            if (isClose)
            {
                PopStyle(close);
                return;
            }

            _text.Append(open);
            _openStyles.Push(close);
        }

        /// <summary>
        /// A close that does not match the top is ignored, and the style stays open until its own
        /// close or FinalizeOpenStyles. For example, "&lt;b&gt;&lt;i&gt;x&lt;/b&gt;&lt;/i&gt;"
        /// ignores &lt;/b&gt;, pops [/i], and emits [/b] at the end of the walk.
        /// </summary>
        private void PopStyle(string close)
        {
            // Tags arrive badly nested from the CMS; never let a stray close corrupt the stack.
            if (_openStyles.Count > 0 && _openStyles.Peek() == close)
                _text.Append(_openStyles.Pop());
        }

        private void FinalizeOpenStyles()
        {
            while (_openStyles.Count > 0)
                _text.Append(_openStyles.Pop());
        }

        /// <summary>
        /// [/url] goes onto the style stack, so a later &lt;/a&gt;, an image or the end of the walk
        /// closes the link like any other style.
        /// </summary>
        private void EnsureAnchorOpened()
        {
            if (_pendingAnchorUrl == null)
                return;

            _text.Append($"[url={_pendingAnchorUrl}]");
            _openStyles.Push("[/url]");
            _pendingAnchorUrl = null;
        }

        private void AppendDecoded(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return;

            // Each '\r' becomes '\n', so "\r\n" becomes two newlines; CollapseWhitespace later
            // reduces runs of three or more.
            string content = System.Net.WebUtility.HtmlDecode(raw).Replace('\r', '\n');
            if (content.Length == 0)
                return;

            // Source whitespace after a list tag is trimmed away, and the first visible text ends
            // gap eating.
            if (_eatListGaps && !IsInsideListItem && !_strayItem)
            {
                content = content.TrimStart();
                if (content.Length == 0)
                    return;
                _eatListGaps = false;
            }

            if (IsInsideListItem)
            {
                ListFrame frame = _lists.Peek();
                // Inside an item, newlines and tabs become spaces, and leading spaces are dropped
                // until the item has text. This keeps each item on one bbcode line.
                content = Regex.Replace(content, @"[\n\t\f\v]+", " ");
                if (!frame.ItemHasText)
                    content = content.TrimStart(' ');
                if (content.Length == 0)
                    return;
                frame.ItemHasText = true;
            }
            else if (_strayItem)
            {
                content = content.TrimStart('\n', '\r', '\t', ' ');
                if (content.Length == 0)
                    return;
            }

            // Text is escaped after decoding, so "&#91;" decodes to "[" and is still escaped.
            EnsureAnchorOpened();
            _text.Append(BbEscape(content));
        }

        private void FlushText()
        {
            if (_text.Length == 0)
                return;

            string text = CollapseWhitespace(_text.ToString());
            _text.Clear();
            if (string.IsNullOrWhiteSpace(text))
                return;

            // Lists are never wrapped in [center], matching AppendImage's rule that list items are
            // not centered.
            bool centered = _centerDepth > 0 && _lists.Count == 0;
            if (centered)
                text = "[center]" + text + "[/center]";

            IReadOnlyList<LoginNewsInlineImage>? inlineImages = null;
            if (_pendingInline.Count > 0)
            {
                inlineImages = _pendingInline.ToArray();
                _pendingInline.Clear();
            }

            _segments.Add(new LoginNewsTextSegment(text, centered, inlineImages));
        }

        /// <summary>
        /// Example: "a  \n\n\n\nb " becomes "a \n\nb", since space runs collapse, three or more
        /// newlines become two, and the ends are trimmed.
        /// </summary>
        private static string CollapseWhitespace(string text)
        {
            text = Regex.Replace(text, @"[ \t\f\v]+", " ");
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            return text.Trim();
        }

        /// <summary>
        /// Compares ordinally in place, without copying the builder to a string.
        /// </summary>
        private static bool EndsWith(StringBuilder text, string suffix)
        {
            if (text.Length < suffix.Length)
                return false;
            for (int i = 0; i < suffix.Length; i++)
            {
                if (text[text.Length - suffix.Length + i] != suffix[i])
                    return false;
            }

            return true;
        }

        private static void RemoveSuffix(StringBuilder text, string suffix)
        {
            if (!EndsWith(text, suffix))
                return;
            text.Length -= suffix.Length;
        }

        private static void TrimEndBreaks(StringBuilder text)
        {
            while (text.Length > 0 && text[^1] is '\n' or '\r' or ' ')
                text.Length--;
        }

        /// <summary>
        /// Any src containing "/hr" counts, so every path segment starting with "hr" is filtered,
        /// not just the separator image.
        /// </summary>
        private static bool IsDecorativeImage(string src) =>
            src.Contains("hr2.png", StringComparison.OrdinalIgnoreCase) ||
            src.Contains("/hr", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Finds the first place where the name, as a substring, is followed by '=' and a
        /// double-quoted, single-quoted or unquoted value. It returns whichever of groups 2 to 4
        /// captured.
        /// </summary>
        private static string? GetAttribute(string attrs, string name)
        {
            Match match = Regex.Match(
                attrs, name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^""'\s>]+))",
                RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            return match.Groups[2].Success ? match.Groups[2].Value
                : match.Groups[3].Success ? match.Groups[3].Value
                : match.Groups[4].Value;
        }

        /// <summary>
        /// Values that are not plain positive integers, such as "100%" or "0", give null, so the
        /// style or default width applies instead.
        /// </summary>
        private static int? ParseIntAttribute(string attrs, string name)
        {
            string? value = GetAttribute(attrs, name);
            if (string.IsNullOrEmpty(value))
                return null;
            return int.TryParse(value, out int n) && n > 0 ? n : null;
        }

        /// <summary>
        /// Takes the digits after the first "width:" in the style string, so "300px" gives 300;
        /// this also matches inside longer property names that end in "width".
        /// </summary>
        private static int? ParseStyleWidth(string attrs)
        {
            string? style = GetAttribute(attrs, "style");
            if (string.IsNullOrEmpty(style))
                return null;
            Match match = Regex.Match(style, @"width\s*:\s*(\d+)", RegexOptions.IgnoreCase);
            return match.Success && int.TryParse(match.Groups[1].Value, out int n) && n > 0 ? n : null;
        }

        private static int? ParseStyleHeight(string attrs)
        {
            string? style = GetAttribute(attrs, "style");
            if (string.IsNullOrEmpty(style))
                return null;
            Match match = Regex.Match(style, @"height\s*:\s*(\d+)", RegexOptions.IgnoreCase);
            return match.Success && int.TryParse(match.Groups[1].Value, out int n) && n > 0 ? n : null;
        }

        /// <summary>
        /// Hex colors of 4, 7 or 9 characters (#rgb, #rrggbb, #rrggbbaa) pass through unchanged.
        /// The listed names map to fixed hex values, and any other value gives null so no color tag
        /// is opened.
        /// </summary>
        private static string? ParseFontColor(string attrs)
        {
            string? color = GetAttribute(attrs, "color");
            if (string.IsNullOrWhiteSpace(color))
                return null;
            color = color.Trim();
            if (color.StartsWith('#') && color.Length is 4 or 7 or 9)
                return color;

            return color.ToLowerInvariant() switch
            {
                "red" => "#ff4444",
                "blue" => "#4488ff",
                "green" => "#44cc66",
                "yellow" => "#ffcc44",
                "white" => "#ffffff",
                "black" => "#111111",
                "gray" or "grey" => "#aaaaaa",
                _ => null,
            };
        }
    }
}
