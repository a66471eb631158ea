namespace BeldeVex.StandIn;

/// <summary>Trade: the market's shop, the bazaar's private shops, the bank and the inn, and the bag moves they make.</summary>
public sealed partial class StandInWorld
{
    /// <summary>Count a regular shop sends for goods it never runs out of (the client shows no count for it).</summary>
    public const uint UnlimitedCount = 999999;

    /// <summary>A sale price that keeps a private shop's row out of sale.</summary>
    public const long NotForSale = 999999;

    public const int BankLocType = 13;
    public const int InnMaxSlots = 50;
    public const uint InnMaxWeight = 5000;

    public sealed class ShopGoods
    {
        public required uint Id { get; init; }
        public int Modif { get; init; }
        public required uint Durability { get; init; }
        public uint Count { get; set; }
        public long Sale { get; set; }
        public long Purchase { get; set; }
        public long Limit { get; set; }

        public bool Matches(uint id, int modif, uint durability) => Id == id && Modif == modif && Durability == durability;
    }

    /// <summary>A location's own shop: sells its goods for gold and buys back the item types of its kind.</summary>
    public sealed class RegularShop
    {
        public required int LocationId { get; init; }
        public required int ShopType { get; init; }
        public List<ShopGoods> Goods { get; } = new();
    }

    /// <summary>A player's shop: trades in bank gold; its till pays for what it buys.</summary>
    public sealed class PrivateShop
    {
        public required string Id { get; init; }
        public required int LocationId { get; init; }
        public required string Name { get; init; }
        public required int OwnerId { get; init; }
        public int BuildingType { get; init; }
        public bool Buys { get; init; }
        public long Gold { get; set; }
        public List<ShopGoods> Goods { get; } = new();
    }

    public sealed partial class Character
    {
        public long BankGold { get; set; }
        public List<Stack> Inn { get; } = new();

        /// <summary>The shop (RegularShop or PrivateShop) the character has entered; left when he moves.</summary>
        public object? Trading { get; set; }
    }

    public Dictionary<int, RegularShop> Shops { get; } = new();
    public List<PrivateShop> PrivateShops { get; } = new();

    partial void SeedTrade()
    {
        Items[530] = new ItemKind(530, "Crown", 3, 5, 5000, 1000, 2);

        // Market 101 (a shop, locType 4): bank to the left, inn to the right, the bazaar forward and the alley beyond.
        var market = Locations[101];
        market.Exits[2] = 132;
        market.Exits[4] = 130;
        market.Exits[5] = 131;
        Add(new Location(130, "Bank", new[] { 0, 0, 0, 0, 0, 101 }, 9, 11, BankLocType, true, true));
        Add(new Location(131, "Inn", new[] { 0, 0, 0, 0, 101, 0 }, 11, 11, 15, true, true));
        Add(new Location(132, "Bazaar", new[] { 0, 0, 133, 101, 0, 0 }, 10, 12, 31, true, true));
        Add(new Location(133, "Alley", new[] { 0, 0, 0, 132, 0, 0 }, 10, 13, 32, true, true));

        var shop = new RegularShop { LocationId = 101, ShopType = 2 };
        foreach (var (id, count) in new (uint, uint)[] { (500, UnlimitedCount), (501, 1), (502, 1), (530, 1) })
        {
            var kind = Items[id];
            shop.Goods.Add(new ShopGoods
            {
                Id = id, Durability = kind.MaxDurability, Count = count, Sale = kind.Cost, Purchase = SellPrice(kind),
            });
        }

        Shops[shop.LocationId] = shop;

        var alice = Accounts["alice"].Id;
        var tester = Accounts["tester"].Id;
        var goods = new PrivateShop { Id = "7001", LocationId = 132, Name = "Alice's Goods", OwnerId = alice, Gold = 500 };
        goods.Goods.Add(new ShopGoods { Id = 500, Durability = 100, Count = 4, Sale = 12 });
        goods.Goods.Add(new ShopGoods { Id = 501, Durability = 500, Count = 1, Sale = 60 });
        var stall = new PrivateShop { Id = "7002", LocationId = 132, Name = "Tester's Stall", OwnerId = tester, Gold = 200, Buys = true };
        stall.Goods.Add(new ShopGoods { Id = 502, Durability = 400, Count = 1, Sale = 45 });
        stall.Goods.Add(new ShopGoods { Id = 501, Durability = 500, Sale = NotForSale, Purchase = 30, Limit = 2 });
        var corner = new PrivateShop { Id = "7003", LocationId = 133, Name = "Corner Stall", OwnerId = alice };
        corner.Goods.Add(new ShopGoods { Id = 530, Durability = 1000, Count = 1, Sale = 4800 });
        PrivateShops.AddRange(new[] { goods, stall, corner });

        foreach (var c in Accounts.Values)
        {
            c.Inn.Add(new Stack(501, 0, 480, 1));
            c.Inn.Add(new Stack(500, 0, 100, 10));
        }
    }

    /// <summary>What a regular shop pays for one piece: four fifths of its cost.</summary>
    public static long SellPrice(ItemKind kind) => kind.Cost * 8L / 10;

    /// <summary>The item types a regular shop buys, by its shop type.</summary>
    public static bool ShopBuys(int shopType, int itemType) => shopType switch
    {
        1 => itemType is 12 or 14 or 16 or 17,
        2 or 9 => itemType is >= 1 and <= 11,
        3 => itemType == 13,
        6 => itemType is 14 or 15 or 16,
        _ => false,
    };

    public string[] Wallet(Character c) => new[] { "w$", "0", N(c.Gold), "0", "4", N(c.BankGold), "0" };

    /// <summary><c>sinf</c>: count, shop type, currency (gold), then id, modif, durability, count, sale, purchase.</summary>
    public string[] ShopPacket(RegularShop shop)
    {
        var f = new List<string> { "sinf", N(shop.Goods.Count), N(shop.ShopType), "0" };
        foreach (var g in shop.Goods)
        {
            f.AddRange(new[] { N(g.Id), N(g.Modif), N(g.Durability), N(g.Count), N(g.Sale), N(g.Purchase) });
        }

        return f.ToArray();
    }

    /// <summary><c>gps</c>: the private shops at a location (at most five) as id, building type, name.</summary>
    public string[] PrivateShopList(int locationId)
    {
        var f = new List<string> { "gps" };
        foreach (var shop in PrivateShops.Where(p => p.LocationId == locationId).Take(5))
        {
            f.AddRange(new[] { shop.Id, N(shop.BuildingType), shop.Name });
        }

        return f.ToArray();
    }

    /// <summary><c>psi</c> as the viewer sees it: owner flag, whether it buys, its till (owner only), then 7 per row.</summary>
    public string[] PrivateShopPacket(PrivateShop shop, Character viewer)
    {
        var owner = shop.OwnerId == viewer.Id;
        var f = new List<string> { "psi", B(owner), B(shop.Buys), owner ? N(shop.Gold) : "0", N(shop.Goods.Count) };
        foreach (var g in shop.Goods)
        {
            f.AddRange(new[] { N(g.Id), N(g.Modif), N(g.Durability), N(g.Count), N(g.Sale), N(g.Purchase), N(g.Limit) });
        }

        return f.ToArray();
    }

    /// <summary><c>inn</c> (or <c>kinn</c> in a clan bar): rows, max rows, weight, max weight, then 4 per row.</summary>
    public string[] InnPacket(Character c, string name)
    {
        long weight = c.Inn.Sum(s => Items.TryGetValue(s.Id, out var k) ? (long)k.Weight * s.Count : 0);
        var f = new List<string> { name, N(c.Inn.Count), N(InnMaxSlots), N(weight), N(InnMaxWeight) };
        foreach (var s in c.Inn)
        {
            f.AddRange(new[] { N(s.Id), N(s.Modif), N(s.Durability), N(s.Count) });
        }

        return f.ToArray();
    }

    /// <summary><c>inu</c> for one bag slot (cell 12 + slot).</summary>
    public string[] BagCell(Character c, int slot)
    {
        var s = c.Bag[slot];
        return s == null
            ? new[] { "inu", N(12 + slot), "0", "0", "0", "0", "0" }
            : new[] { "inu", N(12 + slot), N(s.Id), N(s.Modif), N(s.Durability), N(s.Count), "0" };
    }

    /// <summary>Puts a stack into the bag, onto a like stack or else into the first free slot; the slot, or -1 if full.</summary>
    public static int BagAdd(Character c, uint id, int modif, uint durability, uint count)
    {
        var slot = Array.FindIndex(c.Bag, s => s != null && s.Id == id && s.Modif == modif && s.Durability == durability);
        if (slot >= 0)
        {
            c.Bag[slot] = c.Bag[slot]! with { Count = c.Bag[slot]!.Count + count };
            return slot;
        }

        slot = Array.FindIndex(c.Bag, s => s == null);
        if (slot >= 0)
        {
            c.Bag[slot] = new Stack(id, modif, durability, count);
        }

        return slot;
    }

    /// <summary>Takes up to <paramref name="count"/> pieces from the bag stack of that item; what was taken (0 if none).</summary>
    public static uint BagTake(Character c, uint id, int modif, uint durability, uint count, out int slot)
    {
        slot = Array.FindIndex(c.Bag, s => s != null && s.Id == id && s.Modif == modif && s.Durability == durability);
        if (slot < 0)
        {
            return 0;
        }

        var stack = c.Bag[slot]!;
        var taken = Math.Min(count, stack.Count);
        c.Bag[slot] = taken == stack.Count ? null : stack with { Count = stack.Count - taken };
        return taken;
    }

    /// <summary>Adds a stack to the inn, onto a like row if there is one; false when the inn is full.</summary>
    public static bool InnAdd(Character c, Stack stack)
    {
        var row = c.Inn.FindIndex(s => s.Id == stack.Id && s.Modif == stack.Modif && s.Durability == stack.Durability);
        if (row >= 0)
        {
            c.Inn[row] = c.Inn[row] with { Count = c.Inn[row].Count + stack.Count };
            return true;
        }

        if (c.Inn.Count >= InnMaxSlots)
        {
            return false;
        }

        c.Inn.Add(stack);
        return true;
    }
}
