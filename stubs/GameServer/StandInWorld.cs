using System.Globalization;

namespace BeldeVex.StandIn;

/// <summary>The stand-in server's small world: accounts and their characters, locations, item kinds, ground.</summary>
public sealed partial class StandInWorld
{
    public sealed record Location(int Id, string Name, int[] Exits, int X, int Y, int LocType, bool Safe, bool HasBuilding);

    public sealed record ItemKind(uint Id, string Caption, int Type, int Level, int Cost, uint MaxDurability, uint Weight);

    public sealed record Stack(uint Id, int Modif, uint Durability, uint Count);

    /// <summary>An NPC; its persId is negative, as the client takes a positive one for a player's.</summary>
    public sealed record Npc(int PersId, string Caption, int Level);

    public sealed partial class Character
    {
        public required int Id { get; init; }
        public required string Login { get; init; }
        public required string Password { get; init; }
        public required string Name { get; init; }
        public int LocationId { get; set; } = 100;
        public int PreviousLocationId { get; set; } = 100;
        public long Gold { get; set; } = 1000;
        public int Level { get; set; } = 1;
        public int Race { get; set; } = 1;
        public Stack?[] Bag { get; } = new Stack?[10];
        public Stack?[] Equipment { get; } = new Stack?[12];
    }

    // Each feature file (StandInWorld.*.cs) adds its part of the world.
    partial void SeedMap();
    partial void SeedChat();
    partial void SeedInventory();
    partial void SeedTrade();
    partial void SeedCombat();
    partial void SeedQuests();
    partial void SeedCaptcha();

    // Combat's health and mana bars of an entity row of pss.
    partial void ShowCombat(string[] entity);

    public const int RegionId = 1;
    public const string RegionName = "Capital";

    public Dictionary<string, Character> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, Location> Locations { get; } = new();
    public Dictionary<uint, ItemKind> Items { get; } = new();
    public Dictionary<int, List<Stack>> Ground { get; } = new();
    public Dictionary<int, List<Npc>> Npcs { get; } = new();

    public StandInWorld()
    {
        // Exits: up, down, forward, back, left, right.
        Add(new Location(100, "Square", new[] { 0, 0, 101, 0, 102, 0 }, 10, 10, 1, true, false));
        Add(new Location(101, "Market", new[] { 0, 0, 0, 100, 0, 0 }, 10, 9, 4, true, true));
        Add(new Location(102, "Old Road", new[] { 0, 0, 0, 0, 0, 100 }, 9, 10, 1, false, false));

        foreach (var kind in new[]
                 {
                     new ItemKind(500, "Apple", 6, 1, 10, 100, 1),
                     new ItemKind(501, "Sword", 1, 1, 50, 500, 5),
                     new ItemKind(502, "Shield", 4, 1, 40, 400, 6),
                 })
        {
            Items[kind.Id] = kind;
        }

        Ground[100] = new List<Stack> { new(500, 0, 100, 3) };
        Npcs[102] = new List<Npc> { new(-5001, "Rat", 1) };

        AddCharacter(1001, "tester", "secret", "Tester");
        AddCharacter(1002, "alice", "secret", "Alice");
        SeedMap();
        SeedChat();
        SeedInventory();
        SeedTrade();
        SeedCombat();
        SeedQuests();
        SeedCaptcha();
    }

    private void Add(Location location) => Locations[location.Id] = location;

    private void AddCharacter(int id, string login, string password, string name)
    {
        var c = new Character { Id = id, Login = login, Password = password, Name = name };
        c.Bag[0] = new Stack(500, 0, 100, 5);
        c.Bag[1] = new Stack(502, 0, 400, 1);
        c.Equipment[0] = new Stack(501, 0, 500, 1);
        Accounts[login] = c;
    }

    private static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static string B(bool value) => value ? "1" : "0";

    /// <summary>44 fields; [6] to [8] are the staff bits, the clan and the rank in it; [43] is the session's PersIdCrypto
    /// key material (the captcha travels encrypted with it; PersIds stay plain numbers, which the client reads when they
    /// do not decrypt).</summary>
    public string[] PlayerInfo(Character c)
    {
        var f = new string[44];
        Array.Fill(f, "0");
        f[0] = "sti";
        f[1] = N(c.Id);
        f[2] = c.Name;
        f[5] = N(c.Race);
        f[6] = N(c.Special);
        f[7] = N(c.ClanId);
        f[8] = N(c.ClanRange);
        f[11] = f[12] = f[13] = f[14] = "10";
        f[36] = "1000";
        f[41] = "";
        f[43] = c.PersIdKey;
        return f;
    }

    public string[] Experience(Character c) => new[] { "exp", "0", "0", N(c.Level), "0", "0" };

    public string[] HpMp() => new[] { "hp", "100", "50" };

    /// <summary>Version 3: max HP (11), max MP (12), max weight (19).</summary>
    public string[] Stats() => new[]
    {
        "sts", "3", "3",
        "11", "100", "0", "0", "0", "0", "100",
        "12", "50", "0", "0", "0", "0", "50",
        "19", "1000", "0", "0", "0", "0", "1000",
    };

    public string[] CurrencyList(Character c) => new[]
    {
        "l$",
        "0", "0", "Gold", "", "0", "0", N(c.Gold), "0",
        "1", "0", "Platinum", "", "0", "0", "0", "0",
    };

    public string[] CurrencyValues(Character c) => new[] { "w$", "0", N(c.Gold), "0", "1", "0", "0" };

    /// <summary>Full form, 27 fields: the current location.</summary>
    public string[] FullLocation(Location l)
    {
        var f = new List<string> { "loc", N(l.Id), l.Name };
        f.AddRange(l.Exits.Select(e => N(e)));
        f.AddRange(new[] { N(l.X), N(l.Y), "0", "Mainland", "Kingdom", RegionName, N(l.LocType), B(l.Safe), "0", "0",
            B(l.HasBuilding), "0", "0", "0", "0", "0", N(RegionId), "0" });
        return f.ToArray();
    }

    /// <summary>Short form, 19 fields: a location described for the map.</summary>
    public string[] ShortLocation(Location l)
    {
        var f = new List<string> { "li", N(l.Id), l.Name };
        f.AddRange(l.Exits.Select(e => N(e)));
        f.AddRange(new[] { N(l.X), N(l.Y), "0", N(l.LocType), "0", RegionName, "Kingdom", "Mainland", N(RegionId), "0" });
        return f.ToArray();
    }

    public string[] GroundList(int locationId)
    {
        var stacks = Ground.GetValueOrDefault(locationId) ?? new List<Stack>();
        var f = new List<string> { "tl", N(stacks.Count) };
        foreach (var s in stacks)
        {
            f.AddRange(new[] { N(s.Id), N(s.Modif), N(s.Durability), N(s.Count) });
        }

        return f.ToArray();
    }

    /// <summary>Entities at a location, 23 fields each, as <paramref name="viewer"/> sees them: the other characters in
    /// <paramref name="here"/>, then NPCs, then the familiars of the characters standing there, his own too.</summary>
    public string[] Entities(int locationId, Character viewer, IEnumerable<Character> here)
    {
        var others = here.ToList();
        var rows = new List<string[]>();
        foreach (var c in others)
        {
            var row = Entity(c.Name, c.Id, c.Level, 1);
            DescribeEntity(c, row);
            rows.Add(row);
        }

        foreach (var npc in Npcs.GetValueOrDefault(locationId) ?? new List<Npc>())
        {
            rows.Add(Entity(npc.Caption, npc.PersId, npc.Level, 0));
        }

        foreach (var row in rows)
        {
            ShowCombat(row);
        }

        foreach (var c in others.Append(viewer))
        {
            AddFamiliar(c, rows);
        }

        var f = new List<string> { "pss", N(rows.Count) };
        rows.ForEach(f.AddRange);
        return f.ToArray();
    }

    /// <summary>What the feature files add to a character's 23 <c>pss</c> fields (group, war, ...).</summary>
    partial void DescribeEntity(Character c, string[] fields);

    /// <summary>The familiar that stands beside a character, if a feature file has one for him (a summoned pet).</summary>
    partial void AddFamiliar(Character c, List<string[]> rows);

    private static string[] Entity(string caption, int persId, int level, int playerType)
    {
        var f = new string[23];
        Array.Fill(f, "0");
        f[0] = caption;
        f[1] = N(persId);
        f[3] = "73";
        f[4] = N(level);
        f[11] = "73";
        f[21] = "";
        f[22] = N(playerType);
        return f;
    }

    public string[] EquipmentPacket(Character c)
    {
        var f = new List<string> { "eq" };
        foreach (var s in c.Equipment)
        {
            f.AddRange(s == null
                ? new[] { "0", "0", "0", "0", "0" }
                : new[] { N(s.Id), N(s.Modif), N(s.Durability), N(s.Count), "0" });
        }

        return f.ToArray();
    }

    public string[] InventoryPacket(Character c)
    {
        var f = new List<string> { "inv", "0", "", N(c.Bag.Length) };
        foreach (var s in c.Bag)
        {
            f.AddRange(s == null
                ? new[] { "0", "0", "0", "0" }
                : new[] { N(s.Id), N(s.Modif), N(s.Durability), N(s.Count) });
        }

        return f.ToArray();
    }

    public string[] Weight(Character c)
    {
        long weight = 0;
        foreach (var s in c.Bag.Concat(c.Equipment))
        {
            if (s != null && Items.TryGetValue(s.Id, out var kind))
            {
                weight += kind.Weight * s.Count;
            }
        }

        return new[] { "wg", N(weight), "1000" };
    }

    /// <summary>One <c>ii</c> packet (12 fields, then a chest's contents), or null for an unknown item.</summary>
    public string[]? ItemInfo(uint id, int modif) =>
        Items.TryGetValue(id, out var k)
            ? new[] { "ii", N(k.Id), N(modif), k.Caption, N(k.Id), N(k.Type), N(k.Level), N(k.Cost), "0", "0",
                N(k.MaxDurability), N(k.Weight) }.Concat(ItemInfoTail(k)).ToArray()
            : null;

    /// <summary><c>lf</c>: a header (the count), then 13 fields per online character.</summary>
    public string[] OnlineList(IEnumerable<Character> online)
    {
        var list = online.ToList();
        var f = new List<string> { "lf", N(list.Count) };
        foreach (var c in list)
        {
            f.AddRange(OnlineEntry(c, withName: true));
        }

        return f.ToArray();
    }
}
