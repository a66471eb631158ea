using BeldeVex.Domain;
using System;

namespace BeldeVex.Protocol;

public readonly struct ParsedServerChatMessage
{
    public ParsedServerChatMessage(
        byte colorCode,
        ChatMessageKind kind,
        string text,
        string sourceNick,
        string destinationNick)
    {
        ColorCode = colorCode;
        Kind = kind;
        Text = text;
        SourceNick = sourceNick;
        DestinationNick = destinationNick;
    }

    public byte ColorCode { get; }

    public ChatMessageKind Kind { get; }

    public string Text { get; }

    public string SourceNick { get; }

    public string DestinationNick { get; }
}

/// <summary>
/// Server→client chat payload (preceded by <c>\u0002</c> and the message type byte).
/// Drops control characters and tag bytes, and splits leading <c>[nick]:</c> prefixes.
/// </summary>
public static class ServerChatMessageParser
{
    private const char PrefixMarker = '\u0002';

    public static bool TryParse(string raw, out ParsedServerChatMessage message)
    {
        message = default;
        if (string.IsNullOrEmpty(raw) || raw[0] != PrefixMarker || raw.Length < 2)
        {
            return false;
        }

        // The type character is cast to a byte, so only its low 8 bits are kept. The same byte
        // becomes ColorCode and decides the kind, the prefix limit and the formatting.
        var messageType = (byte)raw[1];
        var kind = ChatMessageClassifier.FromServerMessageType(messageType);
        var body = raw[2..];
        var normalized = NormalizeBody(body);

        var (sourceNick, destinationNick, messageText) = SplitNicknames(normalized, messageType);
        var displayText = FormatChatLine(messageType, sourceNick, destinationNick, messageText);
        // A message with neither text nor a source nickname is rejected.
        if (string.IsNullOrEmpty(displayText))
        {
            return false;
        }

        message = new ParsedServerChatMessage(messageType, kind, displayText, sourceNick, destinationNick);
        return true;
    }

    private static string NormalizeBody(string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return "";
        }

        var result = "";
        for (var index = 0; index < body.Length; index++)
        {
            var c = body[index];
            if (c >= ' ')
            {
                result += c;
                continue;
            }

            if (c == PrefixMarker && index + 1 < body.Length)
            {
                index++;
            }
        }

        return result;
    }

    private static string FormatChatLine(byte messageType, string sourceNick, string destinationNick, string messageText)
    {
        if (string.IsNullOrEmpty(messageText) && string.IsNullOrEmpty(sourceNick))
        {
            return "";
        }

        string line;
        // Type 66 is the only one that gets the "[!] " prefix; every other type uses the bare
        // text.
        if (messageType == 66)
        {
            line = "[!] " + messageText;
        }
        else
        {
            line = messageText;
        }

        return line;
    }

    /// <summary>
    /// Each non-empty nickname becomes "[nick]: ", source first, so ("Ann", "Bob") gives "[Ann]:
    /// [Bob]: ".
    /// </summary>
    public static string FormatNickPrefixes(string sourceNick, string destinationNick)
    {
        var line = "";
        if (!string.IsNullOrEmpty(sourceNick))
        {
            line += "[" + sourceNick + "]: ";
        }

        if (!string.IsNullOrEmpty(destinationNick))
        {
            line += "[" + destinationNick + "]: ";
        }

        return line;
    }

    /// <summary>
    /// For a type with a limit of 2, "[Ann]: [Bob]: hi" gives source Ann, destination Bob and text
    /// "hi". With a limit of 1, only Ann is taken, and "[Bob]: hi" stays as the text.
    /// </summary>
    private static (string SourceNick, string DestinationNick, string Message) SplitNicknames(string body, byte messageType)
    {
        var rest = body;
        var sourceNick = "";
        var destinationNick = "";
        var maxPrefixes = MaxServerNickPrefixes(messageType);

        while (maxPrefixes > 0 && rest.Length > 0 && rest[0] == '[')
        {
            // The first "]:" anywhere in the rest is used. If it sits at index 0 or 1, which
            // includes an empty "[]:", splitting stops and the text is kept as is.
            var closeIndex = rest.IndexOf("]:", StringComparison.Ordinal);
            if (closeIndex <= 1)
            {
                break;
            }

            var nick = rest.Substring(1, closeIndex - 1);
            rest = rest.Substring(closeIndex + 2).TrimStart();
            if (string.IsNullOrEmpty(sourceNick))
            {
                sourceNick = nick;
            }
            else
            {
                destinationNick = nick;
            }

            if (destinationNick.Length > 0 || maxPrefixes <= 1)
            {
                break;
            }
        }

        while (rest.Length > 0 && rest[0] == ' ')
        {
            rest = rest.Substring(1);
        }

        return (sourceNick, destinationNick, rest);
    }

    /// <summary>
    /// Types not listed have a limit of 0, so any bracketed prefix stays part of the text.
    /// </summary>
    private static int MaxServerNickPrefixes(byte messageType)
    {
        return messageType switch
        {
            50 or 59 or 60 or 68 => 2,
            49 or 65 or 67 => 1,
            _ => 0,
        };
    }
}
