/*
 * Decides whether a chat line is dropped: only the listed say-message color codes are filtered,
 * and then only when the sender or the receiver nick is ignored.
 */
namespace BeldeVex.Domain;

public static class ChatRelationFilter
{
    public static bool ShouldDrop(PlayerRelationBook relations, byte colorCode,
        string sourceNick, string destinationNick)
    {
        if (!IsSayMessage(colorCode))
            return false;
        return relations.IsIgnored(sourceNick) || relations.IsIgnored(destinationNick);
    }

    public static bool IsSayMessage(byte colorCode) =>
        colorCode is 49 or 50 or 52
            or 58 or 59 or 60
            or 65 or 67 or 68 or 70;
}
