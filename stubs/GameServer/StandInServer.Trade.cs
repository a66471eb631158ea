using System.Globalization;

namespace BeldeVex.StandIn;

/// <summary>
/// Trade: entering a location's building (shop <c>sinf</c>, private shops <c>gps</c>, bank <c>w$</c> with the bank gold,
/// inn <c>inn</c>), buying and selling, the private shop's owner tools, the bank transfers and the inn's get and put.
/// </summary>
public sealed partial class StandInServer
{
    partial void RegisterTrade()
    {
        _commands["enter"] = Enter;
        _commands["pso"] = OpenPrivateShop;
        _commands["buy"] = (s, c, f) => Trade(s, c, f, buy: true);
        _commands["sell"] = (s, c, f) => Trade(s, c, f, buy: false);
        _commands["sellall"] = SellAll;
        _commands["psput"] = PutPrivateItem;
        _commands["psswap"] = SwapPrivateItems;
        _commands["psgd"] = (s, c, f) => MoveTill(s, c, f, intoTill: true);
        _commands["psgw"] = (s, c, f) => MoveTill(s, c, f, intoTill: false);
        _commands["pm"] = (s, c, f) => Bank(s, c, f, deposit: true);
        _commands["tm"] = (s, c, f) => Bank(s, c, f, deposit: false);
        _commands["iget"] = (s, c, f) => InnGet(s, c, f, anyDurability: false);
        _commands["igetany"] = (s, c, f) => InnGet(s, c, f, anyDurability: true);
        _commands["iput"] = InnPut;
    }

    partial void ArrivedTrade(Session s, StandInWorld.Character c, StandInWorld.Location to) => c.Trading = null;


    private static long LongArg(string[] f, int i) =>
        i < f.Length && long.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private void Enter(Session s, StandInWorld.Character c, string[] f)
    {
        var loc = World.Locations[c.LocationId];
        if (!loc.HasBuilding || LongArg(f, 1) != loc.LocType)
        {
            Refuse(s, "There is nothing to enter here.");
            return;
        }

        switch (loc.LocType)
        {
            case StandInWorld.BankLocType:
                s.Send(World.Wallet(c));
                break;
            case 14 or 15:
                s.Send(World.InnPacket(c, loc.LocType == 14 ? "kinn" : "inn"));
                break;
            case 31 or 32:
                var list = World.PrivateShopList(loc.Id);
                if (list.Length > 1)
                {
                    s.Send(list);
                }
                else
                {
                    Refuse(s, "No shop is open here.");
                }

                break;
            default:
                if (World.Shops.TryGetValue(loc.Id, out var shop))
                {
                    c.Trading = shop;
                    s.Send(World.ShopPacket(shop));
                }
                else
                {
                    Refuse(s, "The shop is closed.");
                }

                break;
        }
    }

    private void OpenPrivateShop(Session s, StandInWorld.Character c, string[] f)
    {
        var shop = World.PrivateShops.FirstOrDefault(p => p.LocationId == c.LocationId && f.Length > 1 && p.Id == f[1]);
        if (shop == null)
        {
            Refuse(s, "That shop is not here.");
            return;
        }

        c.Trading = shop;
        s.Send(World.PrivateShopPacket(shop, c));
    }

    /// <summary>Everyone inside the private shop sees its new state.</summary>
    private void SendShop(StandInWorld.PrivateShop shop)
    {
        foreach (var o in _sessions.Where(o => o.Character?.Trading == shop))
        {
            o.Send(World.PrivateShopPacket(shop, o.Character!));
        }
    }

    private void SendBagAndWallet(Session s, StandInWorld.Character c, params int[] slots)
    {
        foreach (var slot in slots.Where(i => i >= 0).Distinct())
        {
            s.Send(World.BagCell(c, slot));
        }

        s.Send(World.Wallet(c));
        s.Send(World.Weight(c));
    }

    /// <summary><c>buy</c>/<c>sell</c>: id, modif, durability, count, type filter.</summary>
    private void Trade(Session s, StandInWorld.Character c, string[] f, bool buy)
    {
        uint id = (uint)LongArg(f, 1), durability = (uint)LongArg(f, 3), count = (uint)LongArg(f, 4);
        var modif = (int)LongArg(f, 2);
        if (count == 0 || !World.Items.TryGetValue(id, out var kind))
        {
            return;
        }

        switch (c.Trading)
        {
            case StandInWorld.RegularShop shop when buy:
                var goods = shop.Goods.FirstOrDefault(g => g.Matches(id, modif, durability));
                if (goods == null)
                {
                    Refuse(s, "That is not sold here.");
                }
                else if (goods.Sale * count > c.Gold)
                {
                    Refuse(s, "You cannot afford that.");
                }
                else if (StandInWorld.BagAdd(c, id, modif, durability, count) is var slot and >= 0)
                {
                    c.Gold -= goods.Sale * count;
                    SendBagAndWallet(s, c, slot);
                }
                else
                {
                    Refuse(s, "Your bag is full.");
                }

                break;
            case StandInWorld.RegularShop shop:
                if (!StandInWorld.ShopBuys(shop.ShopType, kind.Type))
                {
                    Refuse(s, "The shop does not buy that.");
                    break;
                }

                var sold = StandInWorld.BagTake(c, id, modif, durability, count, out var from);
                c.Gold += StandInWorld.SellPrice(kind) * sold;
                SendBagAndWallet(s, c, from);
                break;
            case StandInWorld.PrivateShop shop:
                if (buy)
                {
                    BuyPrivate(s, c, shop, id, modif, durability, count);
                }
                else
                {
                    SellPrivate(s, c, shop, id, modif, durability, count);
                }

                break;
            default:
                Refuse(s, "You are not in a shop.");
                break;
        }
    }

    /// <summary>A visitor pays the sale price in bank gold into the till; the owner takes his goods back.</summary>
    private void BuyPrivate(Session s, StandInWorld.Character c, StandInWorld.PrivateShop shop, uint id, int modif,
        uint durability, uint count)
    {
        var owner = shop.OwnerId == c.Id;
        var goods = shop.Goods.FirstOrDefault(g => g.Matches(id, modif, durability));
        if (goods == null || goods.Count < count || (!owner && goods.Sale == StandInWorld.NotForSale))
        {
            Refuse(s, "That is not for sale.");
            return;
        }

        var price = owner ? 0 : goods.Sale * count;
        if (price > c.BankGold)
        {
            Refuse(s, "You cannot afford that.");
            return;
        }

        var slot = StandInWorld.BagAdd(c, id, modif, durability, count);
        if (slot < 0)
        {
            Refuse(s, "Your bag is full.");
            return;
        }

        c.BankGold -= price;
        shop.Gold += price;
        goods.Count -= count;
        if (goods.Count == 0 && goods.Purchase <= 0)
        {
            shop.Goods.Remove(goods);
        }

        SendBagAndWallet(s, c, slot);
        SendShop(shop);
    }

    /// <summary>A visitor sells to a shop that buys the item: the till pays its purchase price in bank gold.</summary>
    private void SellPrivate(Session s, StandInWorld.Character c, StandInWorld.PrivateShop shop, uint id, int modif,
        uint durability, uint count)
    {
        var goods = shop.Goods.FirstOrDefault(g => g.Matches(id, modif, durability));
        if (!shop.Buys || goods == null || goods.Purchase <= 0 || (goods.Limit > 0 && count > goods.Limit))
        {
            Refuse(s, "The shop does not buy that.");
            return;
        }

        var pieces = Math.Min(count, Array.Find(c.Bag, b => b != null && b.Id == id && b.Modif == modif && b.Durability == durability)?.Count ?? 0);
        if (goods.Purchase * pieces > shop.Gold)
        {
            Refuse(s, "The shop cannot pay for that.");
            return;
        }

        var sold = StandInWorld.BagTake(c, id, modif, durability, pieces, out var from);
        shop.Gold -= goods.Purchase * sold;
        c.BankGold += goods.Purchase * sold;
        goods.Count += sold;
        if (goods.Limit > 0)
        {
            goods.Limit -= sold;
        }

        SendBagAndWallet(s, c, from);
        SendShop(shop);
    }

    /// <summary><c>sellall</c>: every bag stack the shop buys.</summary>
    private void SellAll(Session s, StandInWorld.Character c, string[] f)
    {
        if (c.Trading == null)
        {
            Refuse(s, "You are not in a shop.");
            return;
        }

        foreach (var stack in c.Bag.Where(b => b != null).ToList())
        {
            var quiet = new[] { "", stack!.Id.ToString(CultureInfo.InvariantCulture), stack.Modif.ToString(CultureInfo.InvariantCulture),
                stack.Durability.ToString(CultureInfo.InvariantCulture), stack.Count.ToString(CultureInfo.InvariantCulture) };
            if (c.Trading is StandInWorld.RegularShop shop && World.Items.TryGetValue(stack.Id, out var kind) &&
                StandInWorld.ShopBuys(shop.ShopType, kind.Type))
            {
                Trade(s, c, quiet, buy: false);
            }
            else if (c.Trading is StandInWorld.PrivateShop p &&
                     p.Goods.Any(g => g.Matches(stack.Id, stack.Modif, stack.Durability) && g.Purchase > 0))
            {
                Trade(s, c, quiet, buy: false);
            }
        }
    }

    private StandInWorld.PrivateShop? OwnShop(Session s, StandInWorld.Character c)
    {
        if (c.Trading is StandInWorld.PrivateShop shop && shop.OwnerId == c.Id)
        {
            return shop;
        }

        Refuse(s, "This is not your shop.");
        return null;
    }

    /// <summary><c>psput</c>: id, modif, durability, count, sale, purchase, type filter, index, limit. The bag's pieces
    /// join the row of that item (its prices set anew) or make a new row at the index.</summary>
    private void PutPrivateItem(Session s, StandInWorld.Character c, string[] f)
    {
        if (OwnShop(s, c) is not { } shop)
        {
            return;
        }

        uint id = (uint)LongArg(f, 1), durability = (uint)LongArg(f, 3);
        var modif = (int)LongArg(f, 2);
        var put = StandInWorld.BagTake(c, id, modif, durability, (uint)Math.Max(0, LongArg(f, 4)), out var from);
        if (put == 0)
        {
            Refuse(s, "You have no such item.");
            return;
        }

        var goods = shop.Goods.FirstOrDefault(g => g.Matches(id, modif, durability));
        if (goods == null)
        {
            goods = new StandInWorld.ShopGoods { Id = id, Modif = modif, Durability = durability };
            shop.Goods.Insert((int)Math.Clamp(LongArg(f, 8), 0, shop.Goods.Count), goods);
        }

        goods.Count += put;
        goods.Sale = LongArg(f, 5);
        goods.Purchase = LongArg(f, 6);
        goods.Limit = LongArg(f, 9);
        SendBagAndWallet(s, c, from);
        SendShop(shop);
    }

    private void SwapPrivateItems(Session s, StandInWorld.Character c, string[] f)
    {
        if (OwnShop(s, c) is not { } shop)
        {
            return;
        }

        int a = (int)LongArg(f, 1), b = (int)LongArg(f, 2);
        if (a >= 0 && b >= 0 && a < shop.Goods.Count && b < shop.Goods.Count)
        {
            (shop.Goods[a], shop.Goods[b]) = (shop.Goods[b], shop.Goods[a]);
            SendShop(shop);
        }
    }

    /// <summary><c>psgd</c>/<c>psgw</c>: the owner's gold into or out of the till.</summary>
    private void MoveTill(Session s, StandInWorld.Character c, string[] f, bool intoTill)
    {
        if (OwnShop(s, c) is not { } shop)
        {
            return;
        }

        var amount = LongArg(f, 1);
        if (amount <= 0 || amount > (intoTill ? c.Gold : shop.Gold))
        {
            Refuse(s, "Not that much gold.");
            return;
        }

        c.Gold += intoTill ? -amount : amount;
        shop.Gold += intoTill ? amount : -amount;
        s.Send(World.Wallet(c));
        SendShop(shop);
    }

    /// <summary><c>pm</c>/<c>tm</c>: gold into or out of the bank, only in a bank. The wallet goes back either way.</summary>
    private void Bank(Session s, StandInWorld.Character c, string[] f, bool deposit)
    {
        var amount = LongArg(f, 1);
        if (World.Locations[c.LocationId].LocType != StandInWorld.BankLocType)
        {
            Refuse(s, "You are not in a bank.");
        }
        else if (amount <= 0)
        {
            Refuse(s, "Enter an amount.");
        }
        else if (amount > (deposit ? c.Gold : c.BankGold))
        {
            Refuse(s, "Not that much gold.");
        }
        else
        {
            c.Gold += deposit ? -amount : amount;
            c.BankGold += deposit ? amount : -amount;
        }

        s.Send(World.Wallet(c));
    }

    private string? InnName(Session s, StandInWorld.Character c)
    {
        var type = World.Locations[c.LocationId].LocType;
        if (type is 14 or 15)
        {
            return type == 14 ? "kinn" : "inn";
        }

        Refuse(s, "You are not in an inn.");
        return null;
    }

    /// <summary><c>iget</c> id, modif, durability, count; <c>igetany</c> id, modif, count (any durability).</summary>
    private void InnGet(Session s, StandInWorld.Character c, string[] f, bool anyDurability)
    {
        if (InnName(s, c) is not { } name)
        {
            return;
        }

        uint id = (uint)LongArg(f, 1), durability = anyDurability ? 0 : (uint)LongArg(f, 3);
        var modif = (int)LongArg(f, 2);
        var wanted = (uint)Math.Max(0, LongArg(f, anyDurability ? 3 : 4));
        var slots = new List<int>();
        for (var row = 0; row < c.Inn.Count && wanted > 0;)
        {
            var stack = c.Inn[row];
            if (stack.Id != id || stack.Modif != modif || (!anyDurability && stack.Durability != durability))
            {
                row++;
                continue;
            }

            var taken = Math.Min(wanted, stack.Count);
            var slot = StandInWorld.BagAdd(c, id, modif, stack.Durability, taken);
            if (slot < 0)
            {
                Refuse(s, "Your bag is full.");
                break;
            }

            slots.Add(slot);
            wanted -= taken;
            if (taken == stack.Count)
            {
                c.Inn.RemoveAt(row);
            }
            else
            {
                c.Inn[row] = stack with { Count = stack.Count - taken };
                row++;
            }
        }

        s.Send(World.InnPacket(c, name));
        SendBagAndWallet(s, c, slots.ToArray());
    }

    private void InnPut(Session s, StandInWorld.Character c, string[] f)
    {
        if (InnName(s, c) is not { } name)
        {
            return;
        }

        uint id = (uint)LongArg(f, 1), durability = (uint)LongArg(f, 3);
        var modif = (int)LongArg(f, 2);
        if (c.Inn.Count >= StandInWorld.InnMaxSlots &&
            !c.Inn.Any(i => i.Id == id && i.Modif == modif && i.Durability == durability))
        {
            Refuse(s, "The inn is full.");
            return;
        }

        var put = StandInWorld.BagTake(c, id, modif, durability, (uint)Math.Max(0, LongArg(f, 4)), out var from);
        if (put == 0)
        {
            Refuse(s, "You have no such item.");
            return;
        }

        StandInWorld.InnAdd(c, new StandInWorld.Stack(id, modif, durability, put));
        s.Send(World.InnPacket(c, name));
        SendBagAndWallet(s, c, from);
    }
}
