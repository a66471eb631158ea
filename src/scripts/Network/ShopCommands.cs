using System.Globalization;

namespace BeldeVex.Network;

/// <summary>
/// Shop commands: buying and selling in a shop, and the owner's side of a private shop.
/// </summary>
public static class ShopCommands
{
    /// <summary>`buy`: id, modif, durability, count, the shop's type filter.</summary>
    public static void Buy(GameClient client, uint id, int modif, uint durability, uint count, int typeFilter)
    {
        client.AddCommand("buy", Num(id), Num(modif), Num(durability), Num(count), Num(typeFilter));
    }

    /// <summary>`sell`: same fields as `buy`.</summary>
    public static void Sell(GameClient client, uint id, int modif, uint durability, uint count, int typeFilter)
    {
        client.AddCommand("sell", Num(id), Num(modif), Num(durability), Num(count), Num(typeFilter));
    }

    /// <summary>`sellall`: sells the whole bag to the shop.</summary>
    public static void SellAll(GameClient client)
    {
        client.AddCommand("sellall");
    }

    /// <summary>`psgd`: character gold into the private shop's till.</summary>
    public static void DepositGold(GameClient client, long amount)
    {
        client.AddCommand("psgd", Num(amount));
    }

    /// <summary>`psgw`: gold from the private shop's till to the character.</summary>
    public static void WithdrawGold(GameClient client, long amount)
    {
        client.AddCommand("psgw", Num(amount));
    }

    /// <summary>`pso`: opens the private shop chosen from `gps`.</summary>
    public static void OpenPrivateShop(GameClient client, string id)
    {
        client.AddCommand("pso", id);
    }

    /// <summary>`psput`: puts a bag item on sale in the own private shop.</summary>
    public static void PutPrivateItem(GameClient client, uint id, int modif, uint durability, int count, long salePrice,
        long purchasePrice, int typeFilter, int index, long limit)
    {
        client.AddCommand("psput", Num(id), Num(modif), Num(durability), Num(count), Num(salePrice), Num(purchasePrice),
            Num(typeFilter), Num(index), Num(limit));
    }

    /// <summary>`psswap`: swaps two rows of the own private shop.</summary>
    public static void SwapPrivateItems(GameClient client, int shopIndexA, int shopIndexB)
    {
        client.AddCommand("psswap", Num(shopIndexA), Num(shopIndexB));
    }

    private static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);
}
