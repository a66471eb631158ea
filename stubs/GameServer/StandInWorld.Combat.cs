namespace BeldeVex.StandIn;

/// <summary>Combat's part of the world: the magics, the characters' pools, experience, spell levels and combat
/// state, the NPCs' health, the affects on characters and NPCs, and the packets built from them.</summary>
public sealed partial class StandInWorld
{
    /// <summary>A magic. WarKind as <c>mi</c> sends it: 0 war magic, 1 peaceful, 2 offline. An affect lasts
    /// <paramref name="AffectSeconds"/> and adds <paramref name="ArmorBonus"/> to the armour class of its bearer.</summary>
    public sealed record Magic(int Id, string Caption, int WarKind, int ManaCost, int Damage, int Heal, int AffectSeconds,
        int ArmorBonus);

    /// <summary>An affect laid by a magic; it ends at the server tick <see cref="EndTick"/>.</summary>
    public sealed record Affect(int MagicId, int Level, int EndTick);

    public sealed partial class Character
    {
        public int Hp { get; set; } = MaxHp;
        public int Mp { get; set; } = MaxMp;
        public long Experience { get; set; }
        public Dictionary<int, int> MagicLevels { get; } = new();
        public Dictionary<int, int> MagicUses { get; } = new();
        public int AutoMagicId { get; set; } = FireArrow;

        /// <summary>Whom the character fights (an NPC or a character); 0 = not in combat.</summary>
        public int CombatTargetId { get; set; }

        public int ProtectTargetId { get; set; }
    }

    public const int FireArrow = 1;
    public const int Heal = 2;
    public const int StoneSkin = 3;
    public const int Curse = 4;
    public const int SummonWolf = 5;

    /// <summary>Con, Str, Dex and Int of every character, as <c>sti</c> sends them.</summary>
    public const int Attribute = 10;

    public const int MaxHp = Attribute * 10;
    public const int MaxMp = Attribute * 5;
    public const int SpellUsesPerLevel = 3;
    public const int MaxSpellLevel = 10;

    public Dictionary<int, Magic> Magics { get; } = new();
    public Dictionary<int, int> NpcHp { get; } = new();

    /// <summary>Affects by the persId of their bearer (a character's id or an NPC's persId).</summary>
    public Dictionary<int, List<Affect>> Affects { get; } = new();

    partial void SeedCombat()
    {
        foreach (var magic in new[]
                 {
                     new Magic(FireArrow, "Fire Arrow", 0, 5, 8, 0, 0, 0),
                     new Magic(Heal, "Heal", 1, 10, 0, 20, 0, 0),
                     new Magic(StoneSkin, "Stone Skin", 1, 8, 0, 0, 6, 3),
                     new Magic(Curse, "Curse", 0, 6, 0, 0, 6, -2),
                     new Magic(SummonWolf, "Summon Wolf", 2, 20, 0, 0, 0, 0),
                 })
        {
            Magics[magic.Id] = magic;
        }

        foreach (var c in Accounts.Values)
        {
            foreach (var id in new[] { FireArrow, Heal, StoneSkin, Curse })
            {
                c.MagicLevels[id] = 1;
            }
        }

        foreach (var npc in Npcs.Values.SelectMany(n => n))
        {
            NpcHp[npc.PersId] = NpcMaxHp(npc);
        }
    }


    public static int NpcMaxHp(Npc npc) => npc.Level * 30;

    public Npc? FindNpc(int locationId, int persId) =>
        Npcs.GetValueOrDefault(locationId)?.FirstOrDefault(n => n.PersId == persId);

    public int ArmorBonus(int persId) =>
        Affects.GetValueOrDefault(persId)?.Sum(a => Magics[a.MagicId].ArmorBonus) ?? 0;

    /// <summary>Armour class: a shield (item type 4) gives 3, the affects on the character the rest.</summary>
    public int ArmorClass(Character c) => EquipmentArmor(c) + ArmorBonus(c.Id);

    private int EquipmentArmor(Character c) => c.Equipment.Count(s => s != null && Items[s.Id].Type == 4) * 3;

    /// <summary>A weapon (item type 1) adds 2 to the least and 4 to the most damage.</summary>
    private int WeaponCount(Character c) => c.Equipment.Count(s => s != null && Items[s.Id].Type == 1);

    /// <summary>The damage of one blow: the middle of the character's damage range.</summary>
    public int Damage(Character c) => (2 + 4 + WeaponCount(c) * 6) / 2;

    public string[] MagicList(Character c)
    {
        var f = new List<string> { "mi", N(Magics.Count) };
        foreach (var m in Magics.Values)
        {
            f.AddRange(new[] { N(m.Id), N(m.WarKind), m.Caption, N(c.MagicLevels.GetValueOrDefault(m.Id)) });
        }

        return f.ToArray();
    }

    public string[] CharacterHpMp(Character c) => new[] { "hp", N(c.Hp), N(c.Mp) };

    public string[] CharacterExperience(Character c) =>
        new[] { "exp", N(c.Experience), "0", N(c.Level), "0", "0" };

    /// <summary>Version 3 rows (id, base, guild, equip, magic, presents, total) computed from the character.</summary>
    public string[] CharacterStats(Character c)
    {
        var weapons = WeaponCount(c);
        var rows = new (int Id, int Base, int Equip, int Magic)[]
        {
            (1, Attribute, 0, 0), (2, Attribute, 0, 0), (3, Attribute, 0, 0), (4, Attribute, 0, 0),
            (5, 2, weapons * 2, 0), (18, 4, weapons * 4, 0), (8, 0, EquipmentArmor(c), ArmorBonus(c.Id)),
            (11, MaxHp, 0, 0), (12, MaxMp, 0, 0), (19, 1000, 0, 0),
        };
        var f = new List<string> { "sts", "3", N(rows.Length) };
        foreach (var r in rows)
        {
            f.AddRange(new[] { N(r.Id), N(r.Base), "0", N(r.Equip), N(r.Magic), "0", N(r.Base + r.Equip + r.Magic) });
        }

        return f.ToArray();
    }

    /// <summary><c>ms</c>: for each bearer among <paramref name="persIds"/>, its affects with their remaining
    /// seconds in hex.</summary>
    public string[] EntityAffects(IEnumerable<int> persIds, int tick, int secondsPerTick)
    {
        var f = new List<string> { "ms" };
        foreach (var id in persIds)
        {
            if (Affects.TryGetValue(id, out var list) && list.Count > 0)
            {
                f.AddRange(new[] { N(id), N(list.Count) });
                foreach (var a in list)
                {
                    f.AddRange(new[] { N(a.MagicId), ((a.EndTick - tick) * secondsPerTick).ToString("X") });
                }
            }
        }

        return f.ToArray();
    }

    /// <summary>A bar of <c>pss</c> (0-73) for the entity's health and mana.</summary>
    partial void ShowCombat(string[] entity)
    {
        var persId = int.Parse(entity[1]);
        if (Accounts.Values.FirstOrDefault(c => c.Id == persId) is { } c)
        {
            entity[3] = N(c.Hp * 73 / MaxHp);
            entity[11] = N(c.Mp * 73 / MaxMp);
        }
        else if (NpcHp.TryGetValue(persId, out var hp))
        {
            var npc = Npcs.Values.SelectMany(n => n).First(n => n.PersId == persId);
            entity[3] = N(hp * 73 / NpcMaxHp(npc));
        }
    }
}
