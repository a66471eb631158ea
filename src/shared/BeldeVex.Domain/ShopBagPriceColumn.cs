/*
 * Describes a shop bag price column value: a kind plus a long amount. The Empty and Dash presets
 * leave Amount at 0.
 */
namespace BeldeVex.Domain;

public enum ShopBagPriceKind
{
    None,
    Dash,
    Locked,
    Amount,
    Sale, Purchase, Buy, SellAsVisitor, SellAsOwner, Negative,
}

public readonly struct ShopBagPrice
{
    public ShopBagPriceKind Kind { get; init; }

    public long Amount { get; init; }

    public static ShopBagPrice Empty => new() { Kind = ShopBagPriceKind.None };

    public static ShopBagPrice Dash => new() { Kind = ShopBagPriceKind.Dash };
}
