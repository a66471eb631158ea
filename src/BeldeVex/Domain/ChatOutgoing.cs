/*
 * Sends chat text through a GameClient and picks the client call from a chat channel, a compose
 * selection or an explicit route. Each entry point trims the input and returns false with no error
 * for blank text. The private helpers check a precondition (the recipient prefix, group
 * membership, a nonzero clan id or bits of Special) and set a localized error message when they
 * refuse. Otherwise the result is whatever the chosen client call returns.
 */
using BeldeVex.Autoload;
using BeldeVex.Network;

namespace BeldeVex.Domain;

public static class ChatOutgoing
{
    public static bool TrySend(GameClient client, TPlayerInfo player, ChatChannel channel, string text, out string? errorMessage)
    {
        errorMessage = null;
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // The "\modif" text toggles the item hint option and then still goes through the routing
        // below like any other text.
        if (string.Equals(trimmed, "\\modif", StringComparison.OrdinalIgnoreCase))
        {
            BeldeVex.Items.ItemHintOptions.ShowIdAndModif = !BeldeVex.Items.ItemHintOptions.ShowIdAndModif;
        }

        // Slash commands skip channel routing and always go through Say.
        if (ChatCommands.IsSlashCommand(trimmed))
        {
            return client.Say(trimmed);
        }

        // All, Combat and General all send through Say. Combat has no send call of its own.
        return channel switch
        {
            ChatChannel.All or ChatChannel.Combat or ChatChannel.General => client.Say(trimmed),
            ChatChannel.Private => TrySendPrivate(client, trimmed, out errorMessage),
            ChatChannel.Group => TrySendGroup(client, player, trimmed, out errorMessage),
            ChatChannel.Alliance => TrySendAlliance(client, player, trimmed, out errorMessage),
            _ => client.Say(trimmed)
        };
    }
    /// <summary>
    /// Unlike TrySend, the availability check runs first, so an unavailable channel blocks even
    /// slash commands and the "\modif" toggle. Clamp resets the selection so that the next attempt
    /// uses a channel that is available.
    /// </summary>
    public static bool TrySendCompose(
        GameClient client,
        TPlayerInfo player,
        ClanRegistry clans,
        ChatComposeSelection selection,
        string text,
        out string? errorMessage)
    {
        errorMessage = null;
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var channel = selection.Channel;

        if (!ChatComposeChannels.IsAvailable(channel, player, clans))
        {
            selection.Clamp(player, clans);
            errorMessage = ChatComposeChannels.UnavailableMessage(channel, player, clans);
            return false;
        }

        if (string.Equals(trimmed, "\\modif", StringComparison.OrdinalIgnoreCase))
        {
            BeldeVex.Items.ItemHintOptions.ShowIdAndModif = !BeldeVex.Items.ItemHintOptions.ShowIdAndModif;
        }

        if (ChatCommands.IsSlashCommand(trimmed))
        {
            return client.Say(trimmed);
        }

        // Trade has no precondition here and goes straight to TradeSay.
        return channel switch
        {
            ChatComposeChannel.Private => TrySendPrivate(client, trimmed, out errorMessage),
            ChatComposeChannel.Trade => client.TradeSay(trimmed),
            ChatComposeChannel.Group => TrySendGroup(client, player, trimmed, out errorMessage),
            ChatComposeChannel.Clan => TrySendClan(client, player, trimmed, out errorMessage),
            ChatComposeChannel.Alliance => TrySendAlliance(client, player, trimmed, out errorMessage),
            ChatComposeChannel.Staff => TrySendStaff(client, player, trimmed, out errorMessage),
            _ => client.Say(trimmed)
        };
    }

    /// <summary>
    /// There is no slash-command or "\modif" handling here. An unknown route returns false with
    /// errorMessage left null.
    /// </summary>
    public static bool TrySendRoute(
        GameClient client,
        TPlayerInfo player,
        ChatSendRoute route,
        string text,
        out string? errorMessage)
    {
        errorMessage = null;
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        return route switch
        {
            ChatSendRoute.Private => TrySendPrivate(client, trimmed, out errorMessage),
            ChatSendRoute.Group => TrySendGroup(client, player, trimmed, out errorMessage),
            ChatSendRoute.Clan => TrySendClan(client, player, trimmed, out errorMessage),
            ChatSendRoute.Ally => TrySendAlliance(client, player, trimmed, out errorMessage),
            ChatSendRoute.Trade => client.TradeSay(trimmed),
            ChatSendRoute.Moder => client.SayModer(trimmed),
            ChatSendRoute.Adult => client.Say18(trimmed),
            _ => false
        };
    }

    /// <summary>
    /// The text must start, after anything before its first '[', with "[Nick]: body". The nick
    /// passed to SayWhisper is the whole prefix as extracted. For example, "[Bob]: hi" calls
    /// SayWhisper("[Bob]: ", "hi").
    /// </summary>
    private static bool TrySendPrivate(GameClient client, string text, out string? errorMessage)
    {
        errorMessage = null;
        var message = text;
        if (!ChatNickParser.TryExtractRecipient(ref message, out var nick))
        {
            errorMessage = GameLocale.Tr("CHAT_ERR_PRIVATE_RECIPIENT");
            return false;
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            errorMessage = GameLocale.Tr("CHAT_ERR_EMPTY_MESSAGE");
            return false;
        }

        return client.SayWhisper(nick, message);
    }

    private static bool TrySendGroup(GameClient client, TPlayerInfo player, string text, out string? errorMessage)
    {
        errorMessage = null;
        if (!player.InGroup)
        {
            errorMessage = GameLocale.Tr("CHAT_ERR_NOT_IN_GROUP");
            return false;
        }

        return client.SayGroup(text);
    }

    /// <summary>
    /// Alliance sends use the same nonzero-ClanID check and the same error key as clan sends.
    /// </summary>
    private static bool TrySendAlliance(GameClient client, TPlayerInfo player, string text, out string? errorMessage)
    {
        errorMessage = null;
        if (player.ClanID == 0)
        {
            errorMessage = GameLocale.Tr("CHAT_ERR_NOT_IN_CLAN");
            return false;
        }

        return client.SayAlly(text);
    }

    private static bool TrySendClan(GameClient client, TPlayerInfo player, string text, out string? errorMessage)
    {
        errorMessage = null;
        if (player.ClanID == 0)
        {
            errorMessage = GameLocale.Tr("CHAT_ERR_NOT_IN_CLAN");
            return false;
        }

        return client.SayClan(text);
    }

    private static bool TrySendStaff(GameClient client, TPlayerInfo player, string text, out string? errorMessage)
    {
        errorMessage = null;
        // Refuses unless Special shares at least one set bit with the mask 2087.
        if ((player.Special & 2087) == 0)
        {
            errorMessage = GameLocale.Tr("CHAT_ERR_NOT_STAFF");
            return false;
        }

        return client.SayModer(text);
    }
}
