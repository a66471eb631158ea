namespace BeldeVex.Domain;

/// <summary>One classified chat line — immutable so the log can be queried without defensive copies.</summary>
public readonly record struct ChatLine(
    ChatMessageKind Kind,
    string Text,
    string SourceNick,
    string DestinationNick,
    byte ColorCode,
    DateTime ReceivedAt)
{
    /// <summary><c>IsInMe</c> — destination nick matches the local player name (private messages and whispers).</summary>
    public bool IsAddressedToPlayer(string playerName)
        => !string.IsNullOrEmpty(DestinationNick)
            && !string.IsNullOrEmpty(playerName)
            && string.Equals(DestinationNick, playerName, StringComparison.OrdinalIgnoreCase);
}
