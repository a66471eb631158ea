/*
 * Keeps a bounded chat history of at most 200 lines in memory, stamping each appended line with
 * the local time and dropping the oldest lines once the cap is passed. Revision goes up on every
 * add and on every removal, so a reader can compare it with a saved value to see whether anything
 * changed. AddMessage turns a numeric message type into a kind and a colour before appending, and
 * GetLines filters by channel as the caller enumerates.
 */
namespace BeldeVex.Domain;

public sealed class ChatLog
{
    private const int MaxLineCount = 200;

    private readonly List<ChatLine> _lines = new();

    public IReadOnlyList<ChatLine> Lines => _lines;

    public int Revision { get; private set; }

    /// <summary>
    /// Null or empty text is ignored and leaves Revision unchanged.
    /// </summary>
    public void Append(ChatMessageKind kind, string text, string destinationNick = "", string sourceNick = "", byte colorCode = 48)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        _lines.Add(new ChatLine(kind, text, sourceNick, destinationNick, colorCode, DateTime.Now));
        Revision++;
        // The cap is applied after the add, so appending to a full log of 200 lines removes one
        // old line and raises Revision by 2 in total.
        TrimOverflow();
    }

    public void AppendLine(string text)
    {
        Append(ChatMessageKind.General, text);
    }

    public void AddMessage(byte mesType, string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Only message type 3 gets the "[!] " marker in front of its text.
        var displayText = mesType == 3 ? $"[!] {text}" : text;
        Append(
            ChatMessageClassifier.FromMesType(mesType),
            displayText,
            colorCode: ChatColors.MesTypeToColorCode(mesType));
    }
    /// <summary>
    /// Filtering runs lazily over the live list, so appending to the log while this sequence is
    /// being enumerated makes the list enumerator throw.
    /// </summary>
    public IEnumerable<ChatLine> GetLines(ChatChannel channel)
    {
        foreach (var line in _lines)
        {
            if (ChatChannelFilter.Matches(line.Kind, channel))
            {
                yield return line;
            }
        }
    }

    private void TrimOverflow()
    {
        while (_lines.Count > MaxLineCount)
        {
            _lines.RemoveAt(0);
            Revision++;
        }
    }
}
