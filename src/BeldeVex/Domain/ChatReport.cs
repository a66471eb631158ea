/*
 * Builds the text of a chat report command as a prefix, a channel label taken from the line's
 * colour code, and then the line itself. Also holds the rate limit that ChatReportWindow applies:
 * 4 reports per 60,000 ms window.
 */
namespace BeldeVex.Domain;

public static class ChatReport
{
    /// <summary>Max reports per rolling window.</summary>
    public const int MaxPerWindow = 4;

    public const ulong WindowMs = 60_000;

    public const string SilenceStatusId = "7";

    private const byte Say18 = 70;

    /// <summary>
    /// Colour codes are matched against ServerChatMessageType values, plus 70 for the 18+ channel.
    /// Any other code is labelled "&lt;Unknown&gt; ".
    /// </summary>
    public static string TypeLabel(byte colorCode) => colorCode switch
    {
        (byte)ServerChatMessageType.Say => "<Main> ",
        (byte)ServerChatMessageType.Private => "<Private> ",
        (byte)ServerChatMessageType.System or (byte)ServerChatMessageType.Social => "<System> ",
        (byte)ServerChatMessageType.Auto => "<Auto> ",
        (byte)ServerChatMessageType.Group => "<Group> ",
        (byte)ServerChatMessageType.Clan => "<Clan> ",
        (byte)ServerChatMessageType.TorgSay => "<Trade> ",
        (byte)ServerChatMessageType.Ally => "<Ally> ",
        Say18 => "<18+> ",
        _ => "<Unknown> "
    };

    /// <summary>
    /// A single space is added when the prefix does not already end in one. For example, ("Report",
    /// "hi", 70) gives "Report &lt;18+&gt; hi", and a null or empty prefix gives " &lt;Main&gt; hi"
    /// for the Say code.
    /// </summary>
    public static string BuildCommandText(string localizedPrefix, string plainLine, byte colorCode)
    {
        var prefix = localizedPrefix ?? "";
        if (prefix.Length == 0 || prefix[^1] != ' ')
        {
            prefix += " ";
        }

        return prefix + TypeLabel(colorCode) + plainLine;
    }
}
