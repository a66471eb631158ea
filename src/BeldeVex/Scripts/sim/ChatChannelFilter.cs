namespace BeldeVex.Domain;

/// <summary>What chat channel a classified line belongs to — used by the unread-tracking layer.</summary>
public static class ChatChannelFilter
{
    public static bool Matches(ChatMessageKind kind, ChatChannel channel) => channel switch
    {
        ChatChannel.All => true,
        ChatChannel.Combat => kind == ChatMessageKind.Combat,
        ChatChannel.General => kind == ChatMessageKind.General,
        ChatChannel.Private => kind == ChatMessageKind.Private,
        ChatChannel.Group => kind == ChatMessageKind.Group,
        ChatChannel.Alliance => kind == ChatMessageKind.Alliance,
        _ => false,
    };

    /// <summary>Reverse mapping — used when an incoming line needs to bump the unread count for
    /// the channel that visually claims it. Always returns a concrete channel (never All).</summary>
    public static ChatChannel ChannelForKind(ChatMessageKind kind) => kind switch
    {
        ChatMessageKind.Combat => ChatChannel.Combat,
        ChatMessageKind.General => ChatChannel.General,
        ChatMessageKind.Private => ChatChannel.Private,
        ChatMessageKind.Group => ChatChannel.Group,
        ChatMessageKind.Alliance => ChatChannel.Alliance,
        _ => ChatChannel.General,
    };

    /// <summary>The "All" tab is informational only — it has no read state, so its badge is hidden.</summary>
    public static bool SupportsUnreadBadge(ChatChannel channel) => channel != ChatChannel.All && channel != ChatChannel.Combat;
}
