using System.Globalization;

namespace BeldeVex.Network;

/// <summary>
/// Guild tree commands: lessons, level changes and resets.
/// </summary>
public static class GuildTreeCommands
{
    /// <summary>`ggain`: takes lessons in a guild; guild 0 is the pet guild.</summary>
    public static void GainLevel(GameClient client, uint guildId, int count)
    {
        client.AddCommand("ggain", Num(guildId), Num(count));
    }

    /// <summary>`gdown`: gives back a level of a guild.</summary>
    public static void RaiseLevel(GameClient client, uint guildId)
    {
        client.AddCommand("gdown", Num(guildId));
    }

    /// <summary>`gwreset`: resets the warrior guilds.</summary>
    public static void RequestWarriorReset(GameClient client)
    {
        client.AddCommand("gwreset");
    }

    /// <summary>`grreset`: resets the religion guilds.</summary>
    public static void RequestReligionReset(GameClient client)
    {
        client.AddCommand("grreset");
    }

    /// <summary>`ginf`: asks for a guild's details (answer `ginf`).</summary>
    public static void RequestGuildInfo(GameClient client, uint guildId)
    {
        client.AddCommand("ginf", Num(guildId));
    }

    private static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);
}
