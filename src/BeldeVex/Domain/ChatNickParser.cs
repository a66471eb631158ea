/*
 * Reads and writes the "[Nick]: " recipient prefix that marks a private chat message.
 * TryExtractRecipient splits text at the first '[' and the first "]:" after it, hands back the
 * prefix with a trailing space, and leaves the trimmed body in the ref argument.
 * ApplyRecipientPrefix cleans a nick, strips any prefix already present, and puts the new one in
 * front, but leaves slash commands as they are.
 */
namespace BeldeVex.Domain;

public static class ChatNickParser
{
    /// <summary>
    /// Example: "hi [Bob]: hello" first becomes "[Bob]: hello", the "]:" is found at 4, nickPrefix
    /// becomes "[Bob]: " and text becomes "hello". Anything before the '[' is discarded, and that
    /// cut happens even when the later "]:" check fails.
    /// </summary>
    public static bool TryExtractRecipient(ref string text, out string nickPrefix)
    {
        nickPrefix = "";
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var start = text.IndexOf('[');
        if (start < 0)
        {
            return false;
        }

        if (start > 0)
        {
            text = text[start..];
        }

        var end = text.IndexOf("]:", StringComparison.Ordinal);
        // A "]:" at index 1 means empty brackets, as in "[]: x", which is rejected.
        if (end <= 1)
        {
            return false;
        }

        nickPrefix = text[..(end + 2)] + " ";
        text = text[(end + 2)..].TrimStart();
        return true;
    }

    /// <summary>Applies <c>[Nick]: </c>, replacing a stale leading prefix.</summary>
    public static string ApplyRecipientPrefix(string currentText, string nick)
    {
        if (ChatCommands.IsSlashCommand(currentText))
        {
            return currentText;
        }

        var normalized = NormalizeNick(nick);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return currentText;
        }

        var prefix = $"[{normalized}]: ";
        var body = StripLeadingRecipientPrefix(currentText);
        return prefix + body;
    }

    /// <summary>
    /// Examples: "[Bob] " gives "Bob", and "Bob]x" gives "Bob", because everything from the first
    /// ']' onward is dropped.
    /// </summary>
    private static string NormalizeNick(string nick)
    {
        var value = nick.Trim();
        if (value.Length == 0)
        {
            return "";
        }

        if (value[0] == '[')
        {
            value = value[1..];
        }

        var closeBracket = value.IndexOf(']');
        if (closeBracket >= 0)
        {
            value = value[..closeBracket];
        }

        return value.Trim();
    }

    public static string RemoveLeadingRecipientPrefix(string text)
    {
        return StripLeadingRecipientPrefix(text);
    }

    /// <summary>
    /// Works on a copy of the text, so the caller's string is never shortened.
    /// </summary>
    public static bool TryGetLeadingRecipientPrefix(string text, out string nickPrefix)
    {
        nickPrefix = "";
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var remaining = text;
        return TryExtractRecipient(ref remaining, out nickPrefix);
    }

    /// <summary>
    /// This accepts empty brackets (end 0 rejected, 1 allowed), so "[]: x" is stripped to "x"
    /// although TryExtractRecipient rejects it. Text that has no "]:" after its first '[' comes
    /// back whole.
    /// </summary>
    private static string StripLeadingRecipientPrefix(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var start = text.IndexOf('[');
        if (start < 0)
        {
            return text;
        }

        var rest = start > 0 ? text[start..] : text;
        var end = rest.IndexOf("]:", StringComparison.Ordinal);
        if (end <= 0)
        {
            return text;
        }

        return rest[(end + 2)..].TrimStart();
    }
}
