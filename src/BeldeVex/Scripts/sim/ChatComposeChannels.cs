/*
 * Describes each chat compose channel for the UI: its menu order, locale caption, input
 * placeholder, the command word sent for it, and whether the current player may use it.
 * IsAvailable and UnavailableMessage apply the same rules. Every channel that IsAvailable rejects
 * therefore gets an error text from UnavailableMessage.
 */
using BeldeVex.Autoload;

namespace BeldeVex.Domain;

/// <summary>Explicit compose routing — no heuristics from message text.</summary>
public static class ChatComposeChannels
{
    public static readonly ChatComposeChannel[] MenuOrder =
    {
        ChatComposeChannel.General,
        ChatComposeChannel.Private,
        ChatComposeChannel.Trade,
        ChatComposeChannel.Group,
        ChatComposeChannel.Clan,
        ChatComposeChannel.Alliance,
        ChatComposeChannel.Staff,
    };

    public static string LocaleKey(ChatComposeChannel channel) => channel switch
    {
        ChatComposeChannel.Private => "CHAT_TAB_PRIVATE",
        ChatComposeChannel.Trade => "CHAT_COMPOSE_TRADE",
        ChatComposeChannel.Group => "CHAT_TAB_GROUP",
        ChatComposeChannel.Clan => "CHAT_COMPOSE_CLAN",
        ChatComposeChannel.Alliance => "CHAT_TAB_ALLIANCE",
        ChatComposeChannel.Staff => "CHAT_COMPOSE_STAFF",
        _ => "CHAT_TAB_GENERAL",
    };

    public static string Caption(ChatComposeChannel channel) => GameLocale.Tr(LocaleKey(channel));

    /// <summary>
    /// Private has its own placeholder. Every other channel formats its command token into a shared
    /// template; for example, Clan fills in "clan".
    /// </summary>
    public static string Placeholder(ChatComposeChannel channel) => channel == ChatComposeChannel.Private
        ? GameLocale.Tr("CHAT_PLACEHOLDER_PRIVATE")
        : GameLocale.TrFormat("CHAT_PLACEHOLDER_FORMAT", CommandToken(channel));

    public static string CommandToken(ChatComposeChannel channel) => channel switch
    {
        ChatComposeChannel.Group => "group",
        ChatComposeChannel.Clan => "clan",
        ChatComposeChannel.Alliance => "ally",
        ChatComposeChannel.Trade => "trade",
        ChatComposeChannel.Staff => "moder",
        _ => "say",
    };

    /// <summary>
    /// Staff access needs at least one bit of Special in common with the 2087 mask.
    /// </summary>
    public static bool IsAvailable(ChatComposeChannel channel, TPlayerInfo player, ClanRegistry clans) => channel switch
    {
        ChatComposeChannel.Group => player.InGroup,
        ChatComposeChannel.Clan => player.ClanID != 0,
        ChatComposeChannel.Alliance => IsAllianceAvailable(player, clans),
        ChatComposeChannel.Staff => (player.Special & 2087) != 0,
        _ => true,
    };

    public static string? UnavailableMessage(ChatComposeChannel channel, TPlayerInfo player, ClanRegistry clans)
    {
        if (IsAvailable(channel, player, clans))
            return null;

        return channel switch
        {
            ChatComposeChannel.Group => GameLocale.Tr("CHAT_ERR_NOT_IN_GROUP"),
            ChatComposeChannel.Clan => GameLocale.Tr("CHAT_ERR_NOT_IN_CLAN"),
            ChatComposeChannel.Alliance => player.ClanID == 0
                ? GameLocale.Tr("CHAT_ERR_NOT_IN_CLAN")
                : GameLocale.Tr("CHAT_ERR_NOT_IN_ALLIANCE"),
            ChatComposeChannel.Staff => GameLocale.Tr("CHAT_ERR_NOT_STAFF"),
            _ => null,
        };
    }

    private static bool IsAllianceAvailable(TPlayerInfo player, ClanRegistry clans)
    {
        if (player.ClanID == 0)
            return false;
        // A null answer from the registry counts as available, so the channel is offered while
        // alliance membership is unknown.
        return clans.IsInAlliance((uint)player.ClanID) ?? true;
    }
}
