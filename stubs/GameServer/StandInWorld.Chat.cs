namespace BeldeVex.StandIn;

/// <summary>The chat's part of the world: clans and their alliances, membership of each character, reports received.</summary>
public sealed partial class StandInWorld
{
    /// <summary>A clan and the clans allied to it (the ally channel reaches them).</summary>
    public sealed record Clan(int Id, string Name, int[] Allies);

    /// <summary>A report about a chat line (<c>rep</c>), numbered in the order received.</summary>
    public sealed record Report(int Number, string From, string Payload);

    public sealed partial class Character
    {
        /// <summary>0 = no clan.</summary>
        public int ClanId { get; set; }

        /// <summary>The rank in the clan (ClanRange): 0 a member, 1 to 3 the ranks, 4 a recruit.</summary>
        public int ClanRange { get; set; }

        /// <summary>The leader of the character's group, 0 = none; a leader has his own id.</summary>
        public int GroupLeaderId { get; set; }

        /// <summary>Staff bits (gm_type); <see cref="StaffChat"/> bits read the moder channel.</summary>
        public int Special { get; set; }

        /// <summary>The online-list entry the others last got for this character (la, lu).</summary>
        public string ListedEntry { get; set; } = "";
    }

    /// <summary>The staff bits that read the moder channel (the client's Players.StaffChat).</summary>
    public const int StaffChat = 2087;

    public Dictionary<int, Clan> Clans { get; } = new();

    public List<Report> Reports { get; } = new();

    partial void SeedChat()
    {
        Clans[7] = new Clan(7, "Wardens", new[] { 8 });
        Clans[8] = new Clan(8, "River Folk", new[] { 7 });
        Clans[9] = new Clan(9, "Night Owls", Array.Empty<int>());
        Accounts["tester"].ClanId = 7;
        Accounts["alice"].ClanId = 8;
    }

    /// <summary>Same clan, or clans allied to each other.</summary>
    public bool Allied(int clanId, int otherClanId) =>
        clanId != 0 && otherClanId != 0 &&
        (clanId == otherClanId || (Clans.TryGetValue(clanId, out var clan) && clan.Allies.Contains(otherClanId)));

    /// <summary>One online-list entry: with the name 13 fields (lf, la): id, name, level, religion, religion level,
    /// state bits (1 group leader), special, clan, clan range, religion status, language, title, title colour;
    /// without it 11 (lu): the same less name and special.</summary>
    public string[] OnlineEntry(Character c, bool withName)
    {
        var state = c.GroupLeaderId != 0 && c.GroupLeaderId == c.Id ? 1 : 0;
        return withName
            ? new[] { N(c.Id), c.Name, N(c.Level), "0", "0", N(state), N(c.Special), N(c.ClanId), N(c.ClanRange), "0", "0", "", "FFFFFF" }
            : new[] { N(c.Id), N(c.Level), "0", "0", N(state), N(c.ClanId), N(c.ClanRange), "0", "0", "", "FFFFFF" };
    }
}
