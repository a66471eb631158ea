/*
 * Maps numeric message type codes to ChatMessageKind: local types 9 through 16 count as combat,
 * and server types 50, 59 and 60 or 68 count as private, group and alliance, while every other
 * value falls back to General.
 */
namespace BeldeVex.Domain;

public static class ChatMessageClassifier
{
    public static ChatMessageKind FromMesType(byte mesType)
    {
        return mesType switch
        {
            >= 9 and <= 16 => ChatMessageKind.Combat,
            _ => ChatMessageKind.General
        };
    }

    public static ChatMessageKind FromServerMessageType(byte messageType)
    {
        // The explicit General codes give the same result as the default arm.
        return messageType switch
        {
            50 => ChatMessageKind.Private,
            59 => ChatMessageKind.Group,
            60 or 68 => ChatMessageKind.Alliance,
            48 or 49 or 52 or 58 or 65 or 66 or 67 => ChatMessageKind.General,
            _ => ChatMessageKind.General
        };
    }
}
