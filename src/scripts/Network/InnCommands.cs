using System.Globalization;

namespace BeldeVex.Network;

/// <summary>
/// Inn storage commands.
/// </summary>
public static class InnCommands
{
    /// <summary>`iget`: takes a stack out of the inn.</summary>
    public static void Get(GameClient client, uint id, int modif, uint durability, uint count)
    {
        client.AddCommand("iget", Num(id), Num(modif), Num(durability), Num(count));
    }

    /// <summary>`iput`: puts a bag stack into the inn.</summary>
    public static void Put(GameClient client, uint id, int modif, uint durability, uint count)
    {
        client.AddCommand("iput", Num(id), Num(modif), Num(durability), Num(count));
    }

    /// <summary>`igetany`: takes items of that id and modif whatever their durability (loadout restore).</summary>
    public static void GetIgnoreDurability(GameClient client, uint id, int modif, uint count)
    {
        client.AddCommand("igetany", Num(id), Num(modif), Num(count));
    }

    private static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);
}
