/*
 * Builds the colored price and purchase-limit lines shown in shop tooltips, either for a catalog
 * entry or for a stack in the player's bag. Both paths produce a list of Line values, which is
 * then either joined into plain text or appended to a HintDocument under a rule. Prices carry the
 * shop's currency name when the world's currency catalog has one.
 */
using System.Collections.Generic;
using System.Text;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;

namespace BeldeVex.UI;

internal static class ShopPriceHintBuilder
{
    public readonly struct Line
    {
        public string Text { get; init; }
        public Godot.Color Color { get; init; }
    }

    public static string BuildCatalogText(
        ShopState shop,
        ShopItemEntry entry)
    {
        var lines = BuildCatalog(shop, entry);
        return Join(lines);
    }

    public static string BuildBagText(ShopState shop, ItemStack stack, ItemCatalog items)
    {
        var lines = BuildBag(shop, stack, items);
        return Join(lines);
    }

    public static void AppendCatalog(HintDocument document, ShopState shop, ShopItemEntry entry)
    {
        Append(document, BuildCatalog(shop, entry));
    }

    public static void AppendBag(HintDocument document, ShopState shop, ItemStack stack, ItemCatalog items)
    {
        Append(document, BuildBag(shop, stack, items));
    }

    /// <summary>
    /// An empty hint returns the subtitle unchanged, an empty subtitle returns the hint alone, and
    /// otherwise a blank line separates the two.
    /// </summary>
    public static string AppendToSubtitle(string? subtitle, string priceHint)
    {
        if (string.IsNullOrEmpty(priceHint))
            return subtitle!;
        if (string.IsNullOrEmpty(subtitle))
            return priceHint;
        return subtitle + "\n\n" + priceHint;
    }

    private static List<Line> BuildCatalog(ShopState shop, ShopItemEntry entry)
    {
        var lines = new List<Line>();
        // In a private shop, a Sale of exactly 999999 shows the not-for-sale text instead of a
        // sell price.
        bool sellClosed = shop.IsPrivateShop && entry.Sale == 999999;
        bool notForSale = sellClosed || entry.Sale > 0;
        // Private shops can offer both lines, while public shops offer a buy line only when Sale
        // is not positive; for example, public Sale 50 and Purchase 20 yields only the sell line,
        // whereas private Sale 999999 and Purchase 30 yields not-for-sale, buy and limit lines.
        bool buyable = shop.IsPrivateShop
            ? entry.Purchase > 0
            : entry.Sale <= 0 && entry.Purchase > 0;

        if (notForSale)
            lines.Add(sellClosed
                ? new Line
                {
                    Text = GameLocale.Tr("SHOP_NOT_FOR_SALE"), Color = HintPalette.ShopSell,
                }
                : SellLine(shop, entry.Sale));

        if (!buyable)
            return lines;

        lines.Add(BuyLine(shop, entry.Purchase));
        AddLimit(lines, shop, entry.Id, entry.Modif, entry.Durability, entry.Limit);
        return lines;
    }

    private static List<Line> BuildBag(ShopState shop, ItemStack stack, ItemCatalog items)
    {
        var lines = new List<Line>();
        var quote = shop.QuoteBag(stack, items);
        // Only Buy or Negative quotes with a positive amount produce lines, so every other quote
        // kind gives an empty list and no hint section.
        if (quote.Kind is not (ShopBagPriceKind.Buy or ShopBagPriceKind.Negative) || quote.Amount <= 0)
            return lines;

        lines.Add(BuyLine(shop, quote.Amount));
        // The stack carries no limit of its own, so passing 0 makes AddLimit use the limit of a
        // matching listed entry.
        AddLimit(lines, shop, stack.Id, stack.Modif, stack.Durability, 0);
        return lines;
    }

    private static void AddLimit(
        List<Line> lines,
        ShopState shop,
        uint id,
        int modif,
        uint durability,
        long itemLimit)
    {
        // A positive per-item limit takes priority; otherwise the first active entry matching id,
        // modif and durability with a positive limit is used, and no line is added when none
        // matches.
        long limit = itemLimit > 0 ? itemLimit : FindListedLimit(shop, id, modif, durability);
        if (limit <= 0)
            return;
        lines.Add(new Line
        {
            Text = GameLocale.TrFormat("SHOP_HINT_LIMIT", limit.ToString()), Color = HintPalette.ShopLimit,
        });
    }

    private static long FindListedLimit(ShopState shop, uint id, int modif, uint durability)
    {
        foreach (var slot in shop.ActiveEntries)
        {
            if (slot.Matches(id, modif, durability) && slot.Limit > 0)
                return slot.Limit;
        }

        return 0;
    }

    private static Line SellLine(ShopState shop, long cost) => new()
    {
        Text = GameLocale.TrFormat("SHOP_HINT_SELL", PriceText(shop, cost)), Color = HintPalette.ShopSell,
    };

    private static Line BuyLine(ShopState shop, long cost) => new()
    {
        Text = GameLocale.TrFormat("SHOP_HINT_BUY", PriceText(shop, cost)), Color = HintPalette.ShopBuy,
    };

    private static string PriceText(ShopState shop, long cost)
    {
        var currency = CurrencyName(shop);
        // The platinum formatting flag applies only when there is no currency name to print after
        // the amount.
        var amount = ShopMoneyFormat.FormatAmount(
            cost,
            string.IsNullOrEmpty(currency) && shop.UsesPlatinum);
        return string.IsNullOrEmpty(currency) ? amount : $"{amount} {currency}";
    }

    private static string CurrencyName(ShopState shop)
    {
        // Returns an empty string when there is no session, the currency is not found, or its name
        // is blank.
        var info = GameSession.Instance?.World.CurrencyCatalog.Find(shop.CurrencyId);
        if (!string.IsNullOrWhiteSpace(info?.Name))
            return info.Name;
        return "";
    }

    private static void Append(HintDocument document, List<Line> lines)
    {
        if (lines.Count == 0)
            return;

        // The rule separates the price block from the hint content above it; empty lists add
        // nothing, not even the rule.
        document.AddRule();
        foreach (var line in lines)
        {
            document.AddText(line.Text, line.Color, 16, true, true, HintAlign.Left, 6f);
        }
    }

    /// <summary>
    /// Lines are joined with single newlines and colors are dropped, so plain-text callers lose the
    /// sell, buy and limit coloring.
    /// </summary>
    private static string Join(List<Line> lines)
    {
        if (lines.Count == 0)
            return "";
        var text = new StringBuilder();
        for (int i = 0; i < lines.Count; i++)
        {
            if (i > 0)
                text.Append('\n');
            text.Append(lines[i].Text);
        }
        return text.ToString();
    }
}
