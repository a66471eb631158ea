using System.Globalization;

namespace BeldeVex.Network;

/// <summary>
/// Group commands: create, join, leave and lead a group.
/// </summary>
public static class GroupCommands
{
    /// <summary>`gcreate`: creates a group led by the player.</summary>
    public static void Create(GameClient client)
    {
        client.AddCommand("gcreate");
    }

    /// <summary>`gjoin`: asks to join the group of the given player.</summary>
    public static void Join(GameClient client, int persId)
    {
        client.AddCommand("gjoin", Num(persId));
    }

    /// <summary>`gquit`: leaves the group.</summary>
    public static void Quit(GameClient client)
    {
        client.AddCommand("gquit");
    }

    /// <summary>`gkick`: the leader removes a member.</summary>
    public static void Kick(GameClient client, int persId)
    {
        client.AddCommand("gkick", Num(persId));
    }

    /// <summary>`gleader`: the leader hands the lead to a member.</summary>
    public static void ChangeLeader(GameClient client, int persId)
    {
        client.AddCommand("gleader", Num(persId));
    }

    /// <summary>`gclose`: the leader dissolves the group.</summary>
    public static void Close(GameClient client)
    {
        client.AddCommand("gclose");
    }

    /// <summary>`glvl`: asks for the group's admission settings (answer `glvl`).</summary>
    public static void RequestLevels(GameClient client)
    {
        client.AddCommand("glvl");
    }

    /// <summary>`gset`: admission settings, in the field order of the `glvl` answer.</summary>
    public static void SetLevels(GameClient client, int minLevel, int maxLevel, bool neutral, bool sun, bool moon,
        bool order, bool chaos, int clanType, bool open)
    {
        client.AddCommand("gset", Num(minLevel), Num(maxLevel), Flag(neutral), Flag(sun), Flag(moon), Flag(order),
            Flag(chaos), Num(clanType), Flag(open));
    }

    private static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Flag(bool value) => value ? "1" : "0";
}
