namespace BeldeVex.Network;

/// <summary>
/// Komendy przelewu pieniędzy między bankiem gracza a postacią.
/// </summary>
public static class BankCommands
{
    /// <summary>`tm`: wypłata z banku gracza na postać.</summary>
    public static void Withdraw(GameClient client, string amount)
    {
        client.AddCommand("tm", amount);
    }

    /// <summary>`pm`: wpłata z postaci na bank gracza.</summary>
    public static void Deposit(GameClient client, string amount)
    {
        client.AddCommand("pm", amount);
    }
}
