namespace BeldeVex.StandIn;

/// <summary>
/// The world of the "Quests" feature: quests and their givers, the tavern's bulletin board, the temple (born city,
/// rebirth, death search), the warriors' hall (guild tree), groups and pets.
/// </summary>
public sealed partial class StandInWorld
{
    /// <summary>The temple: "enter" shows the born-city screen (the code fixes no locType for it; 12 is free).</summary>
    public const int TempleId = 120;
    public const int TempleLocType = 12;
    /// <summary>The tavern with its bulletin board (BulletinBoardState.LocationType).</summary>
    public const int TavernId = 121;
    public const int BulletinLocType = 37;
    /// <summary>The warriors' hall: its guild tree (GuildTreeState shows warrior guilds at locType 2 and 3).</summary>
    public const int GuildHallId = 122;
    public const int GuildHallLocType = 2;

    public const int QuestRunning = 1;
    public const int QuestDone = 2;
    public const int QuestFailed = 4;

    /// <summary>A quest: goal type (0 deliver, 1 kill, 2 collect, 9 visit), goal texts, reward; a visit quest ends on
    /// arriving at <paramref name="VisitLocationId"/>; <paramref name="TrackLocationId"/> is where tracking leads.</summary>
    public sealed record QuestKind(uint Id, string Name, int Type, string Info, string NeedName, int NeedCount,
        string Text1, string Text2, string Prize, int RewardGold, int VisitLocationId, int TrackLocationId,
        string FinishText);

    public sealed class QuestState
    {
        public int Current { get; set; }
        public int Status { get; set; } = QuestRunning;
        public bool Tracking { get; set; }
    }

    /// <summary>A bulletin-board mission; taking it starts the quest of the same id.</summary>
    public sealed class BarMission
    {
        public required uint Id { get; init; }
        public required string Name { get; init; }
        public required string Short { get; init; }
        public int Goal { get; init; }
        public int Complexity { get; init; }
        public required string Target { get; init; }
        public required string Prize { get; init; }
        public int Status { get; set; }
    }

    public sealed record Guild(uint Id, string Name, uint ParentId, bool Religion);

    /// <summary>A character's body: the live one is the character itself, the others wait in the temple.</summary>
    public sealed class Body
    {
        public int Level { get; set; } = 1;
        public int Race { get; set; } = 1;
        public Dictionary<uint, int> GuildKnows { get; } = new();
    }

    public sealed class GroupRules
    {
        public int MinLevel { get; set; } = 1;
        public int MaxLevel { get; set; } = 1000;
        public bool Neutral { get; set; } = true;
        public bool Sun { get; set; } = true;
        public bool Moon { get; set; } = true;
        public bool Order { get; set; } = true;
        public bool Chaos { get; set; } = true;
        public int ClanType { get; set; }
        public bool Open { get; set; } = true;
    }

    public sealed class Pet
    {
        public required int Id { get; init; }
        public required string TypeName { get; set; }
        public string Name { get; set; } = "";
        public bool Renamed { get; set; }
        public int CombatLevel { get; set; } = 1;
        public int GuildLevel { get; set; }
        public int Exp { get; set; }
        public int Energy { get; set; } = 100;
        public int FamilyId { get; set; }
        public string Description { get; set; } = "";
    }

    /// <summary>A kind a pet of a family can be changed into, at a price in gold.</summary>
    public sealed record PetKind(int Id, int FamilyId, string TypeName, string Description, int Cost);

    public sealed partial class Character
    {
        public Dictionary<uint, QuestState> QuestLog { get; } = new();
        public bool HideDoneQuests { get; set; }
        public List<BarMission> Missions { get; } = new();
        public bool MissionsPosted { get; set; }
        public int MissionsToBuy { get; set; } = 3;
        public int BornLocationId { get; set; } = 100;
        /// <summary>Where the character died, the latest first (at most three are shown).</summary>
        public List<int> DeathLocationIds { get; } = new();
        public int FreeSearches { get; set; } = 1;
        public int PaidSearches { get; set; }
        public Dictionary<uint, int> GuildKnows { get; } = new();
        public int GuildResets { get; set; }
        /// <summary>Every body; the one at <see cref="ActiveBody"/> is stored back when the character switches.</summary>
        public List<Body> Bodies { get; } = new() { new Body() };
        public int ActiveBody { get; set; }
        public int PendingBody { get; set; } = -1;
        public long Platinum { get; set; }
        public GroupRules Group { get; set; } = new();
        public List<Pet> Pets { get; } = new();
        public int ActivePetId { get; set; }
        /// <summary>The active pet stands beside the character as his familiar.</summary>
        public bool PetSummoned { get; set; }
        public int PetRenames { get; set; }

        public int GuildLevel => GuildKnows.Values.Sum();
    }

    public const int BarMissionCost = 100;
    public const int SearchCost = 250;
    public const int RebornCostPerBody = 5000;
    public const int PrebornPlatinum = 10;
    public const int GuildResetCost = 500;
    public const int PetRenameCost = 100;
    /// <summary>The magics that summon and dismiss the active pet (the pets panel's).</summary>
    public const int SummonPetMagic = 39;
    public const int DismissPetMagic = 40;

    public Dictionary<uint, QuestKind> Quests { get; } = new();
    /// <summary>Quests offered at a location (its quest giver).</summary>
    public Dictionary<int, uint[]> QuestGivers { get; } = new();
    public List<Guild> Guilds { get; } = new();
    public List<PetKind> PetKinds { get; } = new();

    partial void SeedQuests()
    {
        Add(new Location(TempleId, "Temple", new[] { 0, 0, 0, 100, 0, 0 }, 11, 10, TempleLocType, true, true));
        Add(new Location(TavernId, "Tavern", new[] { 0, 0, 0, 100, 0, 0 }, 10, 9, BulletinLocType, true, true));
        Add(new Location(GuildHallId, "Warriors' Hall", new[] { 0, 0, 0, 100, 0, 0 }, 12, 10, GuildHallLocType, true, true));

        foreach (var q in new[]
                 {
                     new QuestKind(201, "Rats in the cellar", 1, "The cellar is full of rats, $name. Drive them out.",
                         "Rat", 5, "Rat", "", "200 gold", 200, 0, 102, "The cellar is quiet again."),
                     new QuestKind(202, "A letter for the smith", 0, "Take this letter to the smith.", "", 1,
                         "Letter", "Smith", "50 gold", 50, 0, 101, "The smith thanks you."),
                     new QuestKind(203, "The lost ring", 2, "I lost my silver ring on the old road.", "Silver ring", 1,
                         "Silver ring", "", "100 gold", 100, 0, 102, "My ring! Thank you."),
                     new QuestKind(301, "To the market", 9, "Go and see the market, $name.", "", 1,
                         "Market", "Capital", "30 gold", 30, 101, 101, "You found the market."),
                     new QuestKind(302, "Rat hunt", 1, "Kill three rats on the old road.", "Rat", 3,
                         "Rat", "", "60 gold", 60, 0, 102, "Well hunted."),
                 })
        {
            Quests[q.Id] = q;
        }

        QuestGivers[102] = new uint[] { 301, 302 };

        // Warrior guilds as GuildCatalog numbers them (id, parent), then two religion guilds.
        foreach (var (id, name, parent) in new (uint, string, uint)[]
                 {
                     (1, "Fighters", 0), (10, "Swordsmen", 1), (28, "Blademasters", 10), (49, "Duelists", 28),
                     (65, "Champions", 49), (66, "Warlords", 49), (60, "Axemen", 10), (61, "Berserkers", 60),
                     (79, "Ravagers", 61), (54, "Spearmen", 10), (55, "Lancers", 54), (57, "Dragoons", 55),
                     (75, "Shieldbearers", 10), (3, "Hunters", 0), (9, "Archers", 3), (29, "Marksmen", 9),
                     (51, "Sharpshooters", 29), (67, "Snipers", 51), (68, "Stalkers", 51), (6, "Trappers", 9),
                     (13, "Scouts", 6), (64, "Pathfinders", 13), (80, "Rangers", 9), (81, "Wardens", 80),
                     (82, "Sentinels", 81),
                 })
        {
            Guilds.Add(new Guild(id, name, parent, false));
        }

        Guilds.Add(new Guild(17, "Temple of the Sun", 0, true));
        Guilds.Add(new Guild(91, "Temple of the Moon", 0, true));

        PetKinds.Add(new PetKind(1, 1, "Wolf", "A grey wolf.", 0));
        PetKinds.Add(new PetKind(2, 1, "Warg", "A wolf of the north.", 300));
        PetKinds.Add(new PetKind(3, 1, "Dire wolf", "The largest of wolves.", 800));

        // Alice keeps a quest journal and pets.
        var alice = Accounts["alice"];
        alice.QuestLog[201] = new QuestState { Current = 2 };
        alice.QuestLog[202] = new QuestState { Current = 1, Status = QuestDone };
        alice.QuestLog[203] = new QuestState();
        alice.Pets.Add(new Pet { Id = 11, TypeName = "Wolf", FamilyId = 1, CombatLevel = 4, Exp = 3, Description = "A grey wolf." });
        alice.Pets.Add(new Pet { Id = 12, TypeName = "Owl", CombatLevel = 2, Energy = 60, Description = "It sees at night." });
        alice.ActivePetId = 11;

        // The veteran: a full guild tree (every warrior guild learned), a death on the old road, rich; at the temple;
        // in the tester's clan.
        AddCharacter(1003, "veteran", "secret", "Veteran");
        var veteran = Accounts["veteran"];
        veteran.ClanId = Accounts["tester"].ClanId;
        veteran.Level = 380;
        veteran.Gold = 100_000;
        veteran.LocationId = veteran.PreviousLocationId = TempleId;
        foreach (var g in Guilds.Where(g => !g.Religion))
        {
            veteran.GuildKnows[g.Id] = 15;
        }

        veteran.DeathLocationIds.Add(102);
    }

    /// <summary>The board's missions for a character, posted on his first visit.</summary>
    public void EnsureMissions(Character c)
    {
        if (c.MissionsPosted)
        {
            return;
        }

        c.MissionsPosted = true;
        c.Missions.Add(new BarMission
        {
            Id = 901, Name = "Mission: Ale for the guards", Short = "Deliver a barrel", Goal = 0, Complexity = 1,
            Target = "Guard captain", Prize = "150 gold",
        });
        c.Missions.Add(new BarMission
        {
            Id = 902, Name = "Mission: Wanted rat king", Short = "Bounty", Goal = 1, Complexity = 2,
            Target = "Rat king", Prize = "400 experience",
        });
    }

    public IEnumerable<Guild> GuildsOf(bool religion) => Guilds.Where(g => g.Religion == religion);

    /// <summary>The bodies as the temple shows them: the live one with the character's current state.</summary>
    public IEnumerable<(int Level, int GuildLevel, int Race)> BodiesOf(Character c) =>
        c.Bodies.Select((b, i) => i == c.ActiveBody
            ? (c.Level, c.GuildLevel, c.Race)
            : (b.Level, b.GuildKnows.Values.Sum(), b.Race));

    partial void DescribeEntity(Character c, string[] fields)
    {
        fields[7] = B(c.GroupLeaderId != 0 && c.GroupLeaderId == c.Id);
        fields[8] = N(c.GroupLeaderId);
    }

    /// <summary>A summoned pet: an entity with its owner's persId, marked as a familiar (field 18).</summary>
    partial void AddFamiliar(Character c, List<string[]> rows)
    {
        if (c.PetSummoned && c.Pets.FirstOrDefault(p => p.Id == c.ActivePetId) is { } pet)
        {
            var row = Entity(pet.Renamed ? pet.Name : pet.TypeName, c.Id, pet.CombatLevel, 0);
            row[18] = "1";
            rows.Add(row);
        }
    }
}
