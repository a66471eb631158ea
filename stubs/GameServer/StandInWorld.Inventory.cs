namespace BeldeVex.StandIn;

/// <summary>The inventory's part of the world: usable items, a chest, flowers and presents, the furnace.</summary>
public sealed partial class StandInWorld
{
    // Item types as the client reads them: 1-11 equipment, 12 chest, 13 potion, 14 flower, 16 tool (not used).
    public const int TypeChest = 12;
    public const int TypePotion = 13;
    public const int TypeFlower = 14;
    public const int TypeTool = 16;

    /// <summary>The client's furnace and evaporator ids (InventoryItemMenuIds).</summary>
    public static readonly uint[] FurnaceIds = [36916, 47641, 16323, 18195, 67852, 82138, 84773];
    public static readonly uint[] EvaporatorIds = [43233, 81561, 82142];

    public const int PresentBonusCap = 180;

    /// <summary>A flower received: image, name, description, signature, two bonus parameters, image time.</summary>
    public sealed record Present(uint ImageId, string Name, string Description, string Signature, int Param1Id,
        int Param1Value, int Param2Id, int Param2Value, uint LastTime);

    public sealed partial class Character
    {
        public List<Present> Presents { get; } = new();
    }

    /// <summary>What each chest kind offers: one of these stacks, chosen by the player.</summary>
    public Dictionary<uint, Stack[]> ChestRewards { get; } = new();

    /// <summary>The bonus (parameter id, percent) a flower kind gives once it is among the presents.</summary>
    public Dictionary<uint, (int ParamId, int Percent)> FlowerBonus { get; } = new();

    partial void SeedInventory()
    {
        foreach (var kind in new[]
                 {
                     new ItemKind(503, "Ring", 11, 1, 30, 300, 1),
                     new ItemKind(505, "Potion", TypePotion, 1, 5, 1, 1),
                     new ItemKind(506, "Rose", TypeFlower, 1, 20, 1, 1),
                     new ItemKind(510, "Chest", TypeChest, 1, 100, 1, 2),
                     new ItemKind(36916, "Furnace", TypeTool, 1, 200, 1, 10),
                     new ItemKind(43233, "Evaporator", TypeTool, 1, 200, 1, 10),
                 })
        {
            Items[kind.Id] = kind;
        }

        for (uint gem = 600; gem < 612; gem++)
            Items[gem] = new ItemKind(gem, "Gem " + (gem - 599), TypeTool, 1, 50, 1, 1);

        ChestRewards[510] = [new Stack(505, 0, 1, 3), new Stack(503, 0, 300, 1), new Stack(600, 0, 1, 2)];
        FlowerBonus[506] = (0, 10);
        Ground[100].Add(new Stack(505, 0, 1, 2));

        // The end of every bag, so that the slots in front stay for the other features' seeds.
        foreach (var c in Accounts.Values)
        {
            c.Bag[5] = new Stack(36916, 0, 1, 1);
            c.Bag[6] = new Stack(506, 0, 1, 2);
            c.Bag[7] = new Stack(503, 0, 300, 1);
            c.Bag[8] = new Stack(505, 0, 1, 4);
            c.Bag[9] = new Stack(510, 0, 1, 1);
            c.Presents.Add(new Present(506, "Rose", "A red rose", "Alice", 0, 10, 0, 0, 0));
        }
    }

    /// <summary>What follows the 12 base fields of <c>ii</c>: for a chest a skipped field, its state (1 = choose one),
    /// then id, caption, an unused field and count per reward; otherwise nothing.</summary>
    private string[] ItemInfoTail(ItemKind k)
    {
        if (!ChestRewards.TryGetValue(k.Id, out var rewards))
            return [];
        var f = new List<string> { "-", "1" };
        foreach (var r in rewards)
            f.AddRange([N(r.Id), Items.TryGetValue(r.Id, out var rk) ? rk.Caption : "", "-", N(r.Count)]);
        return f.ToArray();
    }

    public bool IsGrouped(uint id) => Items.TryGetValue(id, out var k) && k.Type is >= 12 and <= 16;

    /// <summary><c>inu</c>: one cell (0-11 equipment, 12+n bag n) as it is now.</summary>
    public string[] CellPacket(Character c, int cell)
    {
        var s = GetCell(c, cell);
        return s == null
            ? ["inu", N(cell), "0", "0", "0", "0", "0"]
            : ["inu", N(cell), N(s.Id), N(s.Modif), N(s.Durability), N(s.Count), "0"];
    }

    /// <summary><c>pr</c>: nine fields per present.</summary>
    public string[] PresentsPacket(Character c)
    {
        var f = new List<string> { "pr" };
        foreach (var p in c.Presents)
            f.AddRange([N(p.ImageId), p.Name, p.Description, p.Signature, N(p.Param1Id), N(p.Param1Value),
                N(p.Param2Id), N(p.Param2Value), N(p.LastTime)]);
        return f.ToArray();
    }

    /// <summary><c>pcap</c>: the presents' bonus in percent, capped.</summary>
    public string[] PresentBonus(Character c) =>
        ["pcap", N(Math.Min(PresentBonusCap, c.Presents.Sum(p => p.Param1Value + p.Param2Value)))];

    public static bool IsCell(Character c, int cell) => cell >= 0 && cell < 12 + c.Bag.Length;

    public static Stack? GetCell(Character c, int cell) => cell < 12 ? c.Equipment[cell] : c.Bag[cell - 12];

    public static void SetCell(Character c, int cell, Stack? s)
    {
        if (s is { Count: 0 })
            s = null;
        if (cell < 12)
            c.Equipment[cell] = s;
        else
            c.Bag[cell - 12] = s;
    }

    /// <summary>Whether an item kind may sit in an equipment slot: type n in slot n-1, weapons in 5 or 6, rings in
    /// 10 or 11, and not above the character's level.</summary>
    public bool FitsSlot(Character c, uint id, int slot)
    {
        if (!Items.TryGetValue(id, out var k) || k.Level > c.Level)
            return false;
        return k.Type switch
        {
            6 => slot is 5 or 6,
            11 => slot is 10 or 11,
            >= 1 and <= 10 => slot == k.Type - 1,
            _ => false,
        };
    }

    /// <summary>Puts a stack into the bag: onto an equal stack when the kind stacks, else into the first free slot.
    /// Returns the bag cell, or -1 when there is no room.</summary>
    public int AddToBag(Character c, Stack s)
    {
        if (IsGrouped(s.Id))
        {
            for (var i = 0; i < c.Bag.Length; i++)
            {
                if (c.Bag[i] is { } b && b.Id == s.Id && b.Modif == s.Modif && b.Durability == s.Durability)
                {
                    c.Bag[i] = b with { Count = b.Count + s.Count };
                    return 12 + i;
                }
            }
        }

        var free = Array.IndexOf(c.Bag, null);
        if (free < 0)
            return -1;
        c.Bag[free] = s;
        return 12 + free;
    }

    /// <summary>Lays a stack on the ground of a location, onto an equal stack if there is one.</summary>
    public void AddToGround(int locationId, Stack s)
    {
        if (!Ground.TryGetValue(locationId, out var stacks))
            Ground[locationId] = stacks = new List<Stack>();
        var same = stacks.FindIndex(g => g.Id == s.Id && g.Modif == s.Modif && g.Durability == s.Durability);
        if (same >= 0)
            stacks[same] = stacks[same] with { Count = stacks[same].Count + s.Count };
        else
            stacks.Add(s);
    }
}
