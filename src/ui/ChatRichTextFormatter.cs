using System;
using System.Text;
using System.Text.RegularExpressions;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Builds <see cref="RichTextLabel"/> BBCode for one chat line.
/// </summary>
public static class ChatRichTextFormatter
{
    private const string ChatLineHighlightBg = "#2D3F5C99";
    /// <summary>Meta prefix for line-level clicks (open context menu for that message).</summary>
    public const string ChatLineUrlPrefix = "chatLine:";

    /// <summary>Meta prefix for nick-only clicks.</summary>
    public const string ChatNickUrlPrefix = "chatNick:";

    /// <summary>Meta for clickable tokens (URLs, commands, locations).</summary>
    public const string ChatTokenUrlPrefix = "chatToken:";

    private static string Base64UrlEncode(string text)
    {
        string base64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public static void AppendFormattedLine(
        RichTextLabel label,
        ChatLine line,
        string playerName,
        int lineGlobalIndex,
        bool highlight = false,
        bool showTime = true,
        ClanRegistry? clans = null)
    {
        if (string.IsNullOrEmpty(line.Text) && string.IsNullOrEmpty(line.SourceNick))
        {
            return;
        }

        string messageColor = ChatColors.ToHtmlRgb(ChatColors.MessageColorBgr(line.ColorCode));
        string urlColor = ChatColors.ToHtmlRgb(0x7F0000); // BGR blue
        string commandColor = ChatColors.ToHtmlRgb(0x800080); // BGR violet
        string locationColor = ChatColors.ToHtmlRgb(0x000080); // BGR red

        if (highlight)
        {
            label.AppendText($"[bgcolor={ChatLineHighlightBg}]");
        }

        if (showTime)
        {
            AppendLineUrlOpen(label, lineGlobalIndex);
            AppendTime(label, line.ReceivedAt);
            AppendLineUrlClose(label);
        }

        if (!string.IsNullOrEmpty(line.SourceNick))
        {
            AppendNick(label, lineGlobalIndex, "src", line.SourceNick, playerName);
        }

        if (!string.IsNullOrEmpty(line.DestinationNick))
        {
            AppendNick(label, lineGlobalIndex, "dst", line.DestinationNick, playerName);
        }

        string body = GetMessageBodyText(line);
        if (body.Length > 0)
        {
            AppendBody(label, body, lineGlobalIndex, playerName, line.ColorCode, messageColor, urlColor, commandColor, locationColor, clans);
        }

        if (highlight)
        {
            label.AppendText("[/bgcolor]");
        }
    }

    private static void AppendLineUrlOpen(RichTextLabel label, int lineGlobalIndex)
    {
        label.AppendText($"[url={ChatLineUrlPrefix}{lineGlobalIndex}]");
    }

    private static void AppendLineUrlClose(RichTextLabel label)
    {
        label.AppendText("[/url]");
    }

    /// <summary>Body text shown in chat.</summary>
    public static string GetMessageBodyText(ChatLine line) => line.Text ?? "";

    /// <summary>Plain-text variant of a chat line (no BBCode).</summary>
    public static string GetPlainTextLine(ChatLine line, bool showTime = true, bool stripSpeaker = false)
    {
        StringBuilder sb = new(); 
        if (showTime)
        {
            sb.Append(line.ReceivedAt.ToString("HH:mm:ss"));
            sb.Append(' ');
        }

        if (!stripSpeaker && !string.IsNullOrEmpty(line.SourceNick))
        {
            sb.Append('[').Append(line.SourceNick).Append("]: ");
        }

        if (!string.IsNullOrEmpty(line.DestinationNick))
        {
            sb.Append('[').Append(line.DestinationNick).Append("]: ");
        }

        sb.Append(GetMessageBodyText(line));
        return sb.ToString();
    }

    private static void AppendTime(RichTextLabel label, DateTime time)
    {
        string color = ChatColors.ToHtmlRgb(0x006666);
        label.AppendText($"[color={color}]{time:HH:mm:ss} [/color]");
    }

    private static OnlinePlayerUserMode LookupNickMode(string nick)
    {
        return GameSession.Instance?.World.ResolveNickMode(nick) ?? OnlinePlayerUserMode.None;
    }

    private static void AppendNick(RichTextLabel label, int lineGlobalIndex, string nickRole, string nick, string playerName)
    {
        uint bgr = ChatColors.NickColorBgr(nick, playerName, LookupNickMode(nick));
        string color = ChatColors.ToHtmlRgb(bgr);
        label.AppendText($"[url={ChatNickUrlPrefix}{lineGlobalIndex}:{nickRole}:{Base64UrlEncode(nick)}]" +
            $"[color={color}][lb]{EscapeLiteral(nick)}]: [/color][/url]");
    }

    private static void AppendBody(RichTextLabel label, string chunk, int lineGlobalIndex, string playerName, byte colorCode, string messageColor, string urlColor, string commandColor, string locationColor, ClanRegistry? clans)
    {
        if (chunk.Length == 0)
        {
            return;
        }

        bool parseBodyNicks = ShouldParseBodyNicks(colorCode);
        int smileBudget = parseBodyNicks ? 10 : 0;

        int cursor = 0;
        while (cursor < chunk.Length)
        {
            if (!TryFindNextToken(chunk, cursor, clans != null, parseBodyNicks, parseBodyNicks, out int tokenStart, out int tokenEnd, out BodyTokenKind kind, out uint clanId, out int locationId, out string linkHref))
            {
                AppendPlainLineSegment(label, chunk[cursor..], messageColor, lineGlobalIndex);
                break;
            }

            if (tokenStart > cursor)
            {
                AppendPlainLineSegment(label, chunk[cursor..tokenStart], messageColor, lineGlobalIndex);
            }

            string token = chunk[tokenStart..tokenEnd];
            switch (kind)
            {
                case BodyTokenKind.Command:
                    string commandUrl = ChatCommandLinks.ToMetaUrl(token);
                    label.AppendText($"[url={WrapTokenUrlValue(lineGlobalIndex, commandUrl)}]" +
                        $"[u][color={commandColor}]{EscapeLiteral(token)}[/color][/u][/url]");
                    break;
                case BodyTokenKind.Url:
                    string href = ChatUrlHelper.NormalizeHref(token);
                    if (href.Length == 0)
                    {
                        AppendPlainLineSegment(label, token, messageColor, lineGlobalIndex);
                    }
                    else
                    {
                        label.AppendText($"[url={WrapTokenUrlValue(lineGlobalIndex, href)}]" +
                            $"[color={urlColor}]{EscapeLiteral(token)}[/color][/url]");
                    }
                    break;
                case BodyTokenKind.MarkdownLink:
                    string mdHref = ChatUrlHelper.NormalizeHref(linkHref);
                    string linkLabel = ChatUrlHelper.GetMarkdownLinkLabel(token);
                    if (mdHref.Length == 0)
                    {
                        AppendPlainLineSegment(label, token, messageColor, lineGlobalIndex);
                    }
                    else
                    {
                        label.AppendText($"[url={WrapTokenUrlValue(lineGlobalIndex, mdHref)}]" +
                            $"[color={urlColor}]{EscapeLiteral(linkLabel)}[/color][/url]");
                    }
                    break;
                case BodyTokenKind.Nick:
                    int endBracket = token.IndexOf(']');
                    string nick = endBracket > 1 ? token.Substring(1, endBracket - 1) : "";
                    if (nick.Length == 0)
                    {
                        AppendPlainLineSegment(label, token, messageColor, lineGlobalIndex);
                    }
                    else
                    {
                        AppendNick(label, lineGlobalIndex, "body", nick, playerName);
                    }
                    break;
                case BodyTokenKind.ClanTag:
                    AppendClanTag(label, clanId, clans, lineGlobalIndex, messageColor);
                    break;
                case BodyTokenKind.LocationTag:
                    string locationUrl = ChatLocationLinks.ToMetaUrl(locationId);
                    label.AppendText($"[url={WrapTokenUrlValue(lineGlobalIndex, locationUrl)}]" +
                        $"[u][color={locationColor}]{EscapeLiteral(token)}[/color][/u][/url]");
                    break;
                case BodyTokenKind.ItemTag:
                    AppendItemTag(label, token);
                    break;
                case BodyTokenKind.Smile:
                    if (smileBudget > 0 && AppendSmile(label, token, lineGlobalIndex))
                    {
                        smileBudget--;
                    }
                    else
                    {
                        AppendPlainLineSegment(label, token, messageColor, lineGlobalIndex);
                    }
                    break;
            }

            cursor = tokenEnd;
        }
    }

    /// <summary>Scales a landscape-sized icon for the current layout.</summary>
    private static int InlineIconSize(int landscapePx)
    {
        return PortraitUi.PxI(landscapePx);
    }

    private static void SmileInlineSize(Texture2D texture, out int width, out int height)
    {
        float scale = ChatMetrics.SmileDrawScale;
        width = Mathf.Max(1, Mathf.RoundToInt(texture.GetWidth() * scale));
        height = Mathf.Max(1, Mathf.RoundToInt(texture.GetHeight() * scale));
    }

    private static void AppendClanTag(RichTextLabel label, uint clanId, ClanRegistry? clans, int lineGlobalIndex, string messageColor)
    {
        ChatClanTagCache.EnsureLoaded(clanId, clans);

        if (ChatClanTagCache.TryGetClanTexture(clanId, out Texture2D? texture) && texture != null)
        {
            AppendLineUrlOpen(label, lineGlobalIndex);
            label.AddImage(texture, InlineIconSize(20), InlineIconSize(20),
                inlineAlign: InlineAlignment.Center);
            AppendLineUrlClose(label);
            return;
        }

        AppendPlainLineSegment(label, ChatClanTagCache.FormatTag(clanId), messageColor, lineGlobalIndex);
    }

    private static bool AppendSmile(RichTextLabel label, string token, int lineGlobalIndex)
    {
        if (!SmileTextureCache.TryGet(token, out Texture2D? texture) || texture == null)
        {
            return false;
        }

        AppendLineUrlOpen(label, lineGlobalIndex);
        SmileInlineSize(texture, out int w, out int h);
        label.AddImage(texture, w, h, inlineAlign: InlineAlignment.Center);
        AppendLineUrlClose(label);
        return true;
    }

    private static void AppendItemTag(RichTextLabel label, string token)
    {
        if (!ChatItemTagCache.TryParseTag(token, out uint itemId, out int qlySum, out uint effectValue))
        {
            label.AppendText(EscapeLiteral(token));
            return;
        }

        WorldState world = GameSession.Instance.World;
        ChatItemTagCache.EnsureLoaded(itemId, qlySum, effectValue, world.Items);

        if (ChatItemTagCache.TryGetTexture(itemId, qlySum, effectValue, out Texture2D? texture) && texture != null)
        {
            string metaUrl = ChatItemTagCache.ToMetaUrl(itemId, qlySum, effectValue);
            label.AppendText($"[url={metaUrl}]");
            label.AddImage(texture, InlineIconSize(32), InlineIconSize(32), inlineAlign: InlineAlignment.Center);
            label.AppendText("[/url]");
            return;
        }
    }

    private static void AppendPlainLineSegment(RichTextLabel label, string chunk, string messageColor, int lineGlobalIndex)
    {
        if (chunk.Length == 0)
        {
            return;
        }

        AppendLineUrlOpen(label, lineGlobalIndex);
        label.AppendText($"[color={messageColor}]{EscapeLiteral(chunk)}[/color]");
        AppendLineUrlClose(label);
    }

    private static bool TryFindNextToken(
        string chunk,
        int from,
        bool parseClanTags,
        bool parseBodyNicks,
        bool parseSmiles,
        out int tokenStart,
        out int tokenEnd,
        out BodyTokenKind kind,
        out uint clanId,
        out int locationId,
        out string linkHref)
    {
        tokenStart = -1;
        tokenEnd = -1;
        kind = BodyTokenKind.Command;
        clanId = 0;
        locationId = 0;
        linkHref = "";

        int commandIndex = chunk.IndexOf('\\', from);
        int nickIndex = parseBodyNicks ? FindBodyNickIndex(chunk, from) : -1;
        int clanIndex = parseClanTags ? FindClanTagIndex(chunk, from) : -1;
        int smileIndex = parseSmiles ? FindSmileIndex(chunk, from) : -1;
        int itemTagIndex = FindItemTagIndex(chunk, from);
        int locationTagIndex = FindLocationTagIndex(chunk, from);
        int mdLinkIndex = ChatUrlHelper.FindMarkdownLinkIndex(chunk, from, out int mdLinkEnd, out linkHref);
        Match urlMatch = null;
        foreach (Match match in ChatUrlHelper.FindUrls(chunk))
        {
            if (match.Index >= from)
            {
                urlMatch = match;
                break;
            }
        }

        int best = int.MaxValue;
        if (commandIndex >= from)
        {
            best = commandIndex;
        }

        if (nickIndex >= from)
        {
            best = Math.Min(best, nickIndex);
        }

        if (clanIndex >= from)
        {
            best = Math.Min(best, clanIndex);
        }

        if (smileIndex >= from)
        {
            best = Math.Min(best, smileIndex);
        }

        if (itemTagIndex >= from)
        {
            best = Math.Min(best, itemTagIndex);
        }

        if (locationTagIndex >= from)
        {
            best = Math.Min(best, locationTagIndex);
        }

        if (mdLinkIndex >= from)
        {
            best = Math.Min(best, mdLinkIndex);
        }

        if (urlMatch != null)
        {
            best = Math.Min(best, urlMatch.Index);
        }

        if (best == int.MaxValue)
        {
            return false;
        }

        if (commandIndex == best)
        {
            tokenStart = commandIndex;
            tokenEnd = ChatCommands.FindCommandEnd(chunk, commandIndex);
            kind = BodyTokenKind.Command;
            return tokenEnd > tokenStart;
        }

        if (nickIndex == best)
        {
            tokenStart = nickIndex;
            tokenEnd = nickIndex + chunk.Substring(nickIndex).IndexOf("]:", StringComparison.Ordinal) + 2;
            kind = BodyTokenKind.Nick;
            return tokenEnd > tokenStart + 2;
        }

        if (clanIndex == best)
        {
            tokenStart = clanIndex;
            tokenEnd = clanIndex + 5;
            kind = BodyTokenKind.ClanTag;
            ChatClanTagCache.TryParseTag(chunk.AsSpan(tokenStart, 5), out clanId);
            return clanId != 0;
        }

        if (smileIndex == best)
        {
            tokenStart = smileIndex;
            tokenEnd = smileIndex + 5;
            kind = BodyTokenKind.Smile;
            return true;
        }

        if (itemTagIndex == best)
        {
            tokenStart = itemTagIndex;
            tokenEnd = chunk.IndexOf('}', itemTagIndex);
            if (tokenEnd < 0)
            {
                return false;
            }

            tokenEnd++;
            kind = BodyTokenKind.ItemTag;
            return true;
        }

        if (locationTagIndex == best)
        {
            tokenStart = locationTagIndex;
            tokenEnd = locationTagIndex + 1;
            while (tokenEnd < chunk.Length && char.IsDigit(chunk[tokenEnd]))
            {
                tokenEnd++;
            }

            if (!ChatLocationLinks.TryParseTag(chunk[tokenStart..tokenEnd], out locationId))
            {
                return false;
            }

            kind = BodyTokenKind.LocationTag;
            return true;
        }

        if (mdLinkIndex == best)
        {
            tokenStart = mdLinkIndex;
            tokenEnd = mdLinkEnd;
            kind = BodyTokenKind.MarkdownLink;
            return mdLinkEnd > mdLinkIndex;
        }

        tokenStart = urlMatch.Index;
        tokenEnd = urlMatch.Index + urlMatch.Length;
        kind = BodyTokenKind.Url;
        return true;
    }

    private static int FindBodyNickIndex(string chunk, int from)
    {
        for (int index = from; index < chunk.Length; index++)
        {
            if (chunk[index] != '[')
            {
                continue;
            }

            for (int close = index + 1; close < chunk.Length; close++)
            {
                if (chunk[close] == '[')
                {
                    break;
                }

                if (chunk[close] == ']')
                {
                    if (close + 1 < chunk.Length && chunk[close + 1] == ':' && close - index > 1)
                    {
                        return index;
                    }

                    break;
                }
            }
        }

        return -1;
    }

    /// <summary>Color codes whose body may contain clickable nicks and smiles.</summary>
    private static bool ShouldParseBodyNicks(byte colorCode)
    {
        return colorCode is 49 or 50 or 52 or 58 or 59 or 60 or 65 or 67 or 68 or 70;
    }

    private static int FindItemTagIndex(string chunk, int from)
    {
        for (int index = from; index < chunk.Length; index++)
        {
            if (chunk[index] != '{')
            {
                continue;
            }

            int close = chunk.IndexOf('}', index + 1);
            if (close >= 0 && ChatItemTagCache.LooksLikeItemTagContent(chunk.AsSpan(index + 1, close - index - 1)))
            {
                return index;
            }
        }

        return -1;
    }

    private static int FindLocationTagIndex(string chunk, int from)
    {
        for (int index = from; index < chunk.Length; index++)
        {
            if (chunk[index] == '#' && index + 1 < chunk.Length && char.IsDigit(chunk[index + 1]))
            {
                return index;
            }
        }

        return -1;
    }

    private static int FindSmileIndex(string chunk, int from)
    {
        for (int index = from; index + 5 <= chunk.Length; index++)
        {
            if (chunk[index] == '*' &&
                SmileCatalog.TryParseCode(chunk.AsSpan(index, 5), out _))
            {
                return index;
            }
        }

        return -1;
    }

    private static int FindClanTagIndex(string chunk, int from)
    {
        for (int index = from; index + 5 <= chunk.Length; index++)
        {
            if (chunk[index] == '<' &&
                ChatClanTagCache.TryParseTag(chunk.AsSpan(index, 5), out uint clanId))
            {
                return index;
            }
        }

        return -1;
    }

    private static string EscapeLiteral(string text)
    {
        return text.Replace("[", "[lb]", StringComparison.Ordinal);
    }

    private static string WrapTokenUrlValue(int lineGlobalIndex, string payload)
    {
        return $"{ChatTokenUrlPrefix}{lineGlobalIndex}:{Base64UrlEncode(payload)}";
    }

    private enum BodyTokenKind
    {
        Command = 0,
        Url = 1,
        MarkdownLink = 2,
        Nick = 3,
        ClanTag = 4,
        LocationTag = 5,
        ItemTag = 6,
        Smile = 7,
    }
}
