/*
 * Converts quest completion text into Godot BBCode in three stages, each working on the output of
 * the previous one. PreprocessHtml flattens HTML entities and tags into plain markup, with anchors
 * rewritten as [[address@label]]. Parser then walks that markup once, escaping literal runs and
 * emitting the gray sections, links and removed picture tokens. SubstitutePlayer inserts the
 * player name and level last, with the name bracket-escaped. OpenLink is the separate path taken
 * when a rendered link is clicked.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using BeldeVex.Scenes;
using BeldeVex.Storage;

namespace BeldeVex.UI;

/// <summary>
/// Текст завершения задания → BBCode.
/// <c>$name</c>/<c>$level</c>, <c>%0:s</c>/<c>%1:s</c>; первый <c>%s</c> — имя, второй — уровень;
/// <c>&lt;br&gt;</c> → новая строка; <c>*[</c>…<c>]*</c> — серый текст; <c>x###x</c> убирается;
/// <c>[[адрес@надпись]]</c> и <c>[[адрес]]</c> — ссылки цвета <c>#e6c56a</c> с подчёркиванием.
/// </summary>
public static partial class QuestTextMarkup
{
    private const string GrayOpen = "[color=#b8ad99]";
    private const string GrayClose = "[/color]";
    private const string LinkColorOpen = "[color=#e6c56a][u]";
    private const string LinkColorClose = "[/u][/color]";

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakTag();

    [GeneratedRegex(@"<a\s+href\s*=\s*['""]([^'""]+)['""]\s*>(.*?)</a>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex AnchorTag();

    [GeneratedRegex(@"</?[^>]+>", RegexOptions.Singleline)]
    private static partial Regex AnyTag();

    public static string ToBbcode(string text, string playerName, int playerLevel)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        // The HTML pass must come first, because the parser only understands [[…]] links, so
        // anchors have to be rewritten before parsing.
        string s = PreprocessHtml(text);
        string bb = new Parser(s).Run();
        // Placeholders contain no brackets, so they pass through the parser's escaping unchanged
        // and can still be found here.
        return SubstitutePlayer(bb, playerName, playerLevel);
    }

    /// <summary>Открывает ссылку в браузере; относительный адрес дополняется адресом сайта для текущей локали.</summary>
    public static void OpenLink(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return;
        string url = raw.Trim();
        // Anything without an http or https scheme counts as relative and is prefixed with the
        // locale's site base, with leading slashes removed from the path.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = LoginNewsUrls.GetSiteBaseUrl(
                      Autoload.GameLocale.Instance != null
                          ? Autoload.GameLocale.Instance.CurrentLocale
                          : "ru")
                  + url.TrimStart('/');
        ChatUrlHelper.TryOpenInBrowser(url);
    }

    /// <summary>Нормализует переводы строк, расшифровывает основные HTML-сущности,
    /// <c>&lt;br&gt;</c> → перевод строки, <c>&lt;a href&gt;</c> → <c>[[адрес@надпись]]</c>, остальные теги удаляются.</summary>
    private static string PreprocessHtml(string text)
    {
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // The ampersand check skips all six replacements for text that has no entities.
        if (text.IndexOf('&') >= 0)
        {
            // Godot не расшифровывает HTML-сущности
            text = text
                .Replace("&nbsp;", " ", StringComparison.OrdinalIgnoreCase)
                .Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase)
                .Replace("&lt;", "<", StringComparison.OrdinalIgnoreCase)
                .Replace("&gt;", ">", StringComparison.OrdinalIgnoreCase)
                .Replace("&quot;", "\"", StringComparison.OrdinalIgnoreCase)
                .Replace("&#39;", "'", StringComparison.OrdinalIgnoreCase);
        }
        // Text without '<' cannot hold a tag, so the three regex passes are skipped.
        if (text.IndexOf('<') < 0)
            return text;
        text = BreakTag().Replace(text, "\n");
        // <a href="…">надпись</a> → [[адрес@надпись]], дальше разбирается как ссылка
        text = AnchorTag().Replace(text,
            m => "[[" + m.Groups[1].Value + "@" + m.Groups[2].Value + "]]");
        // This runs after the anchor rewrite, so only the surrounding anchor tags become [[…]].
        // Any inner tags such as <b> inside a label are stripped here.
        return AnyTag().Replace(text, "");
    }

    private static string SubstitutePlayer(string text, string playerName, int playerLevel)
    {
        string name = EscapeBbcode(playerName ?? "");
        string level = playerLevel.ToString();
        // A match evaluator returns the name literally, so '$' sequences in the name are not read
        // as regex substitutions. IgnoreCase also matches "$Name".
        text = Regex.Replace(text, Regex.Escape("$name"), _ => name, RegexOptions.IgnoreCase);
        text = Regex.Replace(text, Regex.Escape("$level"), _ => level, RegexOptions.IgnoreCase);
        text = text.Replace("%0:s", name, StringComparison.Ordinal)
                   .Replace("%1:s", level, StringComparison.Ordinal);
        // Одиночные %s: первый — имя, второй — уровень
        text = ReplaceFirst(text, "%s", name);
        // This runs after the first %s was replaced, so it hits the next one. For example, "Hi %s,
        // level %s" becomes "Hi Ann, level 5".
        text = ReplaceFirst(text, "%s", level);
        return text;
    }

    private static string ReplaceFirst(string text, string needle, string value)
    {
        int i = text.IndexOf(needle, StringComparison.Ordinal);
        // When the needle is absent, the original string is returned unchanged.
        return i < 0 ? text : string.Concat(text.AsSpan(0, i), value, text.AsSpan(i + needle.Length));
    }

    /// <summary>Литеральный текст не должен читаться как теги BBCode.</summary>
    private static string EscapeBbcode(string text) =>
        text.Replace("[", "[lb]", StringComparison.Ordinal)
            .Replace("]", "[rb]", StringComparison.Ordinal);

    /// <summary>Метка <c>xNNNx</c> с номером от 1 до 32.</summary>
    private static bool IsPictureToken(string text, int index)
    {
        // The index+4 bound ensures all five characters exist. Only a lowercase 'x' starts or ends
        // a token.
        if (index + 4 >= text.Length || text[index] != 'x' || text[index + 4] != 'x')
            return false;
        int value = 0;
        for (int j = index + 1; j <= index + 3; j++)
        {
            char c = text[j];
            if (c < '0' || c > '9')
                return false;
            value = value * 10 + (c - '0');
        }
        // "x007x" yields 7 and matches. "x000x" and "x033x" are out of range and stay as literal
        // text.
        return value is >= 1 and <= 32;
    }

    /// <summary>Разбор разметки: <c>*[…]*</c> — серый цвет,
    /// <c>[[url@label]]</c> — ссылка, <c>x###x</c> — удаляется.</summary>
    private sealed class Parser
    {
        private readonly string _text;
        private readonly StringBuilder _output = new();
        /// <summary>
        /// Whether a gray color tag is currently open in _output.
        /// </summary>
        private bool _gray;
        /// <summary>
        /// Scan position in _text.
        /// </summary>
        private int _index;
        /// <summary>
        /// Start of the pending literal run that has not yet been copied to _output.
        /// </summary>
        private int _last;

        public Parser(string text) => _text = text;

        public string Run()
        {
            int length = _text.Length;
            while (_index < length)
            {
                // Each Try method flushes the pending literal and advances _index itself.
                // Otherwise the character joins the literal run.
                if (TryGrayStart() || TryGrayEnd() || TryLink() || TryPicture())
                    continue;
                _index++;
            }
            EmitRange(_last, length);
            // An unclosed "*[" section is closed here, so the output is always balanced.
            if (_gray) _output.Append(GrayClose);
            return _output.ToString();
        }

        private bool TryGrayStart()
        {
            if (_text[_index] != '*' || _index + 1 >= _text.Length || _text[_index + 1] != '[')
                return false;
            EmitRange(_last, _index);
            // A nested "*[" emits no second color tag, so a single close is enough.
            if (!_gray) { _output.Append(GrayOpen); _gray = true; }
            _index += 2;
            _last = _index;
            return true;
        }

        private bool TryGrayEnd()
        {
            if (_text[_index] != ']' || _index + 1 >= _text.Length || _text[_index + 1] != '*')
                return false;
            EmitRange(_last, _index);
            // A stray "]*" with no open section is dropped without output.
            if (_gray) { _output.Append(GrayClose); _gray = false; }
            _index += 2;
            _last = _index;
            return true;
        }

        /// <summary><c>[[…]]</c> — ссылка; если она закрывается на <c>]*</c>, заодно закрывается серый раздел.</summary>
        private bool TryLink()
        {
            if (_text[_index] != '[' || _index + 1 >= _text.Length || _text[_index + 1] != '[')
                return false;
            int close = FindLinkClose(_index + 2, out int separator, out bool endsGray);
            // Without a closing "]]" or "]*", the '[' is kept as plain text.
            if (close < 0)
                return false;
            EmitRange(_last, _index);
            int start = _index + 2;
            string url, label;
            // With a separator, "[[quests/1@Read more]]" gives url "quests/1" and label "Read
            // more". Without one, the whole text serves as both.
            if (separator >= 0) { url = _text[start..separator]; label = _text[(separator + 1)..close]; }
            else { label = _text[start..close]; url = label; }
            AppendLink(url, label);
            // A link ending on "]*" also ends the gray section, and closes it only if one is open.
            if (endsGray && _gray) { _output.Append(GrayClose); _gray = false; }
            _index = close + 2;
            _last = _index;
            return true;
        }

        /// <summary>Закрытие — <c>]]</c> или <c>]*</c>; первый <c>@</c> отделяет адрес от надписи.</summary>
        private int FindLinkClose(int from, out int separator, out bool endsGray)
        {
            separator = -1;
            endsGray = false;
            for (int i = from; i < _text.Length; i++)
            {
                // Only the first '@' is kept; any later '@' remains part of the label.
                if (_text[i] == '@' && separator < 0)
                    separator = i;
                else if (_text[i] == ']' && i + 1 < _text.Length
                    && (_text[i + 1] == ']' || _text[i + 1] == '*'))
                {
                    endsGray = _text[i + 1] == '*';
                    return i;
                }
            }
            return -1;
        }

        /// <summary>BBCode-ссылка; квадратные скобки в адресе кодируются (%5B/%5D).</summary>
        private void AppendLink(string url, string label)
        {
            // Brackets are percent-encoded so they cannot end the [url=…] tag early.
            string safeUrl = url.Trim().Replace("]", "%5D", StringComparison.Ordinal)
                .Replace("[", "%5B", StringComparison.Ordinal);
            if (string.IsNullOrEmpty(label))
                label = url;
            _output.Append(LinkColorOpen);
            _output.Append("[url=");
            _output.Append(safeUrl);
            _output.Append(']');
            // Escaping shows brackets in the label as text instead of parsing them as tags.
            _output.Append(EscapeBbcode(label));
            _output.Append("[/url]");
            _output.Append(LinkColorClose);
        }

        private bool TryPicture()
        {
            if (!IsPictureToken(_text, _index))
                return false;
            EmitRange(_last, _index);
            // A token is always five characters, so the whole token is skipped and never emitted.
            _index += 5;
            _last = _index;
            return true;
        }

        private void EmitRange(int from, int to)
        {
            if (to > from)
                _output.Append(EscapeBbcode(_text[from..to]));
        }
    }
}
