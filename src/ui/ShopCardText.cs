using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// One line of a card's price column. <see cref="ShowCurrency"/> swaps the Arial glyph for
/// the ẞ coin <see cref="TextureRect"/>; the rest carry their colour in the <see cref="Text"/>.
/// </summary>
public readonly struct ShopCardLine
{
    public string Text { get; init; }
    public Color Color { get; init; }
    public bool ShowCurrency { get; init; }

    /// <summary>Grow the tile to the text instead of ellipsing it — «Не продаётся».</summary>
    public bool ShrinkToCard { get; init; }

    /// <summary>A long catalog price drops smallest-first so it lands whole on a narrow card.</summary>
    public bool CompactLongPrice { get; init; }

    /// <summary>
    /// Each line holds a fixed price-column slot, so a card stacking only Продажа and Лимит
    /// shows them in rows 1 and 2, not packed up against the name: Продажа alone keeps its
    /// lone slot, and adding Закупка appends rather than shifting it off row 1.
    /// </summary>
    public int Row { get; init; }
}

/// <summary>
/// Card copy. Catalog lines carry Продажа / Закупка only; Лимит is a pinned corner there;
/// a bag card may show anything, so each line takes its own <see cref="Color"/>.
/// </summary>
public static class ShopCardText
{
    public static System.Collections.Generic.List<ShopCardLine> Catalog(ShopState shop, ShopItemEntry entry)
    {
        var lines = new System.Collections.Generic.List<ShopCardLine>(3);
        var withPurchase = shop.CatalogPriceLineCount >= 3;


        var notForSale = shop.IsPrivateShop && entry.Sale == 999999;

        if (withPurchase)
        {
            // Каталог повторении Продажа или Закупка. Тут 3 строки: [Цена (Продажа), Закупка и Лимит].
            if (notForSale)
            {
                lines.Add(NotForSale(row: 0));
            }
            else if (entry.Sale > 0)
            {
                lines.Add(Price($"{ShopMoneyFormat.FormatShop(entry.Sale)}", Colors.White, 0));
            }
            if (entry.Purchase > 0)
            {
                lines.Add(Price($"{ShopMoneyFormat.FormatShop(entry.Purchase)}", ShopLayout.PurchaseColor, 1));
                lines.Add(LimitLine(entry.Limit));
            }
            return lines;
        }
        if (notForSale)
        {
            lines.Add(NotForSale(row: 0));
        }
        else if (entry.Sale > 0)
        {
            lines.Add(Price($"{ShopMoneyFormat.FormatShop(entry.Sale)}", Colors.White, 0));
        }
        else if (entry.Purchase > 0)
        {
            // Sell-only universal shop: counter buys at purchase price.
            lines.Add(Price($"{ShopMoneyFormat.FormatShop(entry.Purchase)}", ShopLayout.PurchaseColor, 0));
        }
        return lines;
    }

    /// <summary>
    /// One line on a bag card: what selecting it would do — sell it for the catalog sale,
    /// or buy it back for the price it sold at. Same semantics as dragging it in.
    /// </summary>
    public static System.Collections.Generic.List<ShopCardLine> Bag(ShopState shop, ItemStack stack, ItemCatalog items)
    {
        var lines = new System.Collections.Generic.List<ShopCardLine>(1);

        ShopBagPrice quote = shop.QuoteBag(stack, items);
        switch (quote.Kind)
        {
            case ShopBagPriceKind.Sale:
                lines.Add(Price(ShopMoneyFormat.FormatShop(quote.Amount), Colors.White, 0));
                break;
            case ShopBagPriceKind.Purchase:
                // Counter buys back at what the sale price was.
                lines.Add(Price(ShopMoneyFormat.FormatShop(quote.Amount), ShopLayout.PurchaseColor, 0));
                break;
            case ShopBagPriceKind.Dash:
                lines.Add(new ShopCardLine { Text = "-", Color = ShopLayout.DashColor, Row = 0 });
                break;
        }
        return lines;
    }

    private static ShopCardLine Price(string text, Color color, int row) =>
        new()
        {
            Text = text,
            Color = color,
            ShowCurrency = true,
            CompactLongPrice = true,
            Row = row,
        };

    private static ShopCardLine NotForSale(int row) =>
        new()
        {
            Text = GameLocale.Tr("SHOP_NOT_FOR_SALE"),
            Color = Colors.White,
            ShrinkToCard = true,
            Row = row,
        };

    /// <summary>
    /// `x N` from the entry's <c>Limit</c>; no positive limit → `∞`.
    /// </summary>
    private static ShopCardLine LimitLine(long limit) =>
        new()
        {
            Text = limit > 0 ? $"x {limit}" : "∞",
            Color = ShopLayout.LimitColor,
            Row = 2
        };
}
