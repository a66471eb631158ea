using System.Globalization;

namespace BeldeVex.StandIn;

/// <summary>
/// The "Quests" feature: the quest journal (qi, qf, qc, qt, qs; packets sq, q, lq, cq, qft, im, qli), the bulletin
/// board (bm, bb; ml), the temple (acity, sp, wd, rbs, scity, rb, rbp; rcity, rbl, dw, tc), groups (gcreate, gjoin,
/// gquit, gkick, gleader, gclose, glvl, gset; gcr, glvl, trgt), the guild tree (ggain, gdown, gwreset, grreset, ginf;
/// gi, ci, lni, gni) and pets (swf, shf, chf, prn, \gpu, the summon and dismiss magics; fpi, swf, fee, shf, fex, pss).
/// The board, the temple and the guild hall answer "enter" at their location.
/// </summary>
public sealed partial class StandInServer
{
    partial void RegisterQuests()
    {
        _commands["qi"] = QuestInfo;
        _commands["qf"] = QuestFilter;
        _commands["qc"] = QuestCancel;
        _commands["qt"] = QuestTrack;
        _commands["qs"] = QuestStart;
        _commands["bm"] = AcceptMission;
        _commands["bb"] = BuyMission;
        _commands["acity"] = RegisterBornCity;
        _commands["sp"] = AskSearchParty;
        _commands["wd"] = SendSearchParty;
        _commands["rbs"] = PickBody;
        _commands["scity"] = SwitchBody;
        _commands["rb"] = (s, c, f) => Reborn(s, c, f, platinum: false);
        _commands["rbp"] = (s, c, f) => Reborn(s, c, f, platinum: true);
        _commands["gcreate"] = CreateGroup;
        _commands["gjoin"] = JoinGroup;
        _commands["gquit"] = QuitGroup;
        _commands["gkick"] = KickFromGroup;
        _commands["gleader"] = HandGroupLead;
        _commands["gclose"] = CloseGroup;
        _commands["glvl"] = (s, c, _) => { if (c.GroupLeaderId != 0) s.Send(GroupLevels(LeaderOf(c))); };
        _commands["gset"] = SetGroupLevels;
        _commands["ggain"] = GainGuildLevel;
        _commands["gdown"] = DropGuildLevel;
        _commands["gwreset"] = (s, c, _) => ResetGuilds(s, c, religion: false);
        _commands["grreset"] = (s, c, _) => ResetGuilds(s, c, religion: true);
        _commands["ginf"] = GuildDetails;
        _commands["swf"] = ActivatePet;
        _commands["shf"] = OfferPetKinds;
        _commands["chf"] = ChangePetKind;
        _commands["prn"] = RenamePet;
        _commands["\\gpu"] = (s, c, _) => SendPets(s, c);

        // Combat answers the other magics.
        var magic = _commands.GetValueOrDefault("mag");
        _commands["mag"] = (s, c, f) =>
        {
            if (!CallPet(s, c, f))
            {
                magic?.Invoke(s, c, f);
            }
        };

        // Other features answer "enter" at their own buildings (shops, inn, bank): keep theirs for the rest.
        var other = _commands.GetValueOrDefault("enter");
        _commands["enter"] = (s, c, f) =>
        {
            if (EnterQuestBuilding(s, c, f))
            {
                return;
            }

            if (other != null)
            {
                other(s, c, f);
            }
            else
            {
                Refuse(s, "There is nothing to enter here.");
            }
        };
    }

    partial void LoggedInQuests(Session s, StandInWorld.Character c)
    {
        SendJournal(s, c);
        if (c.Pets.Count > 0)
        {
            SendPets(s, c);
        }

        if (c.GroupLeaderId != 0)
        {
            s.Send(GroupCreated(c));
        }
    }

    partial void ArrivedQuests(Session s, StandInWorld.Character c, StandInWorld.Location to)
    {
        foreach (var (id, state) in c.QuestLog)
        {
            if (state.Status == StandInWorld.QuestRunning && KindOf(c, id) is { VisitLocationId: > 0 } kind &&
                kind.VisitLocationId == to.Id)
            {
                FinishQuest(s, c, kind, state);
            }
        }

        if (World.QuestGivers.TryGetValue(to.Id, out var offered))
        {
            var open = offered.Where(id => !c.QuestLog.ContainsKey(id)).ToList();
            if (open.Count > 0)
            {
                var f = new List<string> { "qli" };
                open.ForEach(id => f.AddRange(new[] { N(id), World.Quests[id].Name }));
                s.Send(f.ToArray());
            }
        }
    }

    private static string Flag(bool value) => value ? "1" : "0";

    private static int IntArg(string[] f, int index) =>
        f.Length > index && int.TryParse(f[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;

    private static void Inform(Session s, string text) => s.Send("msg", "\u00020" + text);


    private bool EnterQuestBuilding(Session s, StandInWorld.Character c, string[] f)
    {
        var loc = World.Locations[c.LocationId];
        if (IntArg(f, 1) != loc.LocType)
        {
            return false;
        }

        switch (loc.LocType)
        {
            case StandInWorld.BulletinLocType:
                World.EnsureMissions(c);
                s.Send(Board(c));
                return true;
            case StandInWorld.TempleLocType:
                s.Send(BornCity(c));
                s.Send(BodyHints(c));
                return true;
            case StandInWorld.GuildHallLocType:
                s.Send(GuildList(c, religion: false));
                s.Send(Lessons(c, religion: false));
                return true;
            default:
                return false;
        }
    }

    // ---- Quests -------------------------------------------------------------------------------------------------

    /// <summary>A quest of the world, or the one a bulletin-board mission stands for.</summary>
    private StandInWorld.QuestKind? KindOf(StandInWorld.Character c, uint id)
    {
        if (World.Quests.TryGetValue(id, out var kind))
        {
            return kind;
        }

        var m = c.Missions.FirstOrDefault(m => m.Id == id);
        return m == null
            ? null
            : new StandInWorld.QuestKind(m.Id, m.Name, m.Goal, m.Short + ": " + m.Target, m.Target, 1, m.Target, "",
                m.Prize, 0, 0, StandInWorld.TavernId, "The mission is done.");
    }

    private static string TrackId(StandInWorld.QuestKind k, StandInWorld.QuestState? state) =>
        state is { Tracking: true } ? N(-k.TrackLocationId) : "0";

    /// <summary><c>q</c> / <c>sq</c>: id, name, type, info, needName, needCount, text1, text2, prize, prize2, time,
    /// locFlag, tracking, trackId.</summary>
    private static string[] QuestFull(string packet, StandInWorld.QuestKind k, StandInWorld.QuestState? state) => new[]
    {
        packet, N(k.Id), k.Name, N(k.Type), k.Info, k.NeedName, N(k.NeedCount), k.Text1, k.Text2, k.Prize, "",
        "", "0", Flag(state?.Tracking == true), TrackId(k, state),
    };

    /// <summary><c>lq</c>: id, type, name, current, need, time, status, tracking, trackId.</summary>
    private static string[] QuestShort(StandInWorld.QuestKind k, StandInWorld.QuestState state) => new[]
    {
        "lq", N(k.Id), N(k.Type), k.Name, N(state.Current), N(k.NeedCount), "", N(state.Status),
        Flag(state.Tracking), TrackId(k, state), "0",
    };

    /// <summary><c>cq</c>: id, current, time, status, tracking, trackId.</summary>
    private static string[] QuestChange(StandInWorld.QuestKind k, StandInWorld.QuestState state) => new[]
    {
        "cq", N(k.Id), N(state.Current), "", N(state.Status), Flag(state.Tracking), TrackId(k, state),
    };

    private void SendJournal(Session s, StandInWorld.Character c)
    {
        foreach (var (id, state) in c.QuestLog)
        {
            if ((!c.HideDoneQuests || state.Status == StandInWorld.QuestRunning) && KindOf(c, id) is { } kind)
            {
                s.Send(QuestShort(kind, state));
            }
        }
    }

    private bool TryRunning(Session s, StandInWorld.Character c, string[] f, out StandInWorld.QuestKind kind,
        out StandInWorld.QuestState state)
    {
        var id = (uint)Math.Max(0, IntArg(f, 1));
        kind = KindOf(c, id)!;
        if (kind != null && c.QuestLog.TryGetValue(id, out state!) && state.Status == StandInWorld.QuestRunning)
        {
            return true;
        }

        state = null!;
        Refuse(s, "You are not on that quest.");
        return false;
    }

    private void QuestInfo(Session s, StandInWorld.Character c, string[] f)
    {
        var id = (uint)Math.Max(0, IntArg(f, 1));
        if (KindOf(c, id) is { } kind)
        {
            s.Send(QuestFull("q", kind, c.QuestLog.GetValueOrDefault(id)));
        }
    }

    private void QuestFilter(Session s, StandInWorld.Character c, string[] f)
    {
        c.HideDoneQuests = IntArg(f, 1) == 1;
        SendJournal(s, c);
    }

    private void QuestCancel(Session s, StandInWorld.Character c, string[] f)
    {
        if (!TryRunning(s, c, f, out var kind, out var state))
        {
            return;
        }

        state.Status = StandInWorld.QuestFailed;
        state.Tracking = false;
        s.Send(QuestChange(kind, state));
        if (c.Missions.FirstOrDefault(m => m.Id == kind.Id) is { } mission)
        {
            mission.Status = StandInWorld.QuestFailed;
            if (World.Locations[c.LocationId].LocType == StandInWorld.BulletinLocType)
            {
                s.Send(Board(c));
            }
        }
    }

    private void QuestTrack(Session s, StandInWorld.Character c, string[] f)
    {
        if (!TryRunning(s, c, f, out var kind, out var state))
        {
            return;
        }

        state.Tracking = !state.Tracking;
        if (state.Tracking)
        {
            foreach (var (otherId, other) in c.QuestLog.Where(q => q.Value != state && q.Value.Tracking))
            {
                other.Tracking = false;
                s.Send(QuestChange(KindOf(c, otherId)!, other));
            }
        }

        s.Send(QuestChange(kind, state));
    }

    /// <summary>A choice from the quest giver's list (<c>qli</c>): the offer (<c>sq</c>), then the journal entry.</summary>
    private void QuestStart(Session s, StandInWorld.Character c, string[] f)
    {
        var id = (uint)Math.Max(0, IntArg(f, 1));
        if (!World.QuestGivers.TryGetValue(c.LocationId, out var offered) || !offered.Contains(id) ||
            c.QuestLog.ContainsKey(id))
        {
            Refuse(s, "Nobody here offers you that quest.");
            return;
        }

        var state = new StandInWorld.QuestState();
        c.QuestLog[id] = state;
        s.Send(QuestFull("sq", World.Quests[id], state));
        s.Send(QuestShort(World.Quests[id], state));
    }

    private void FinishQuest(Session s, StandInWorld.Character c, StandInWorld.QuestKind kind, StandInWorld.QuestState state)
    {
        state.Status = StandInWorld.QuestDone;
        state.Current = kind.NeedCount;
        state.Tracking = false;
        c.Gold += kind.RewardGold;
        s.Send(QuestChange(kind, state));
        s.Send("qft", kind.Name, kind.FinishText);
        s.Send(World.CurrencyValues(c));
    }

    // ---- Bulletin board -----------------------------------------------------------------------------------------

    /// <summary><c>ml</c>: missions still to buy, their price, then 9 fields per mission.</summary>
    private static string[] Board(StandInWorld.Character c)
    {
        var f = new List<string> { "ml", N(c.MissionsToBuy), N(StandInWorld.BarMissionCost) };
        foreach (var m in c.Missions)
        {
            f.AddRange(new[]
            {
                N(m.Id), m.Name, m.Short, N(m.Goal), N(m.Complexity), m.Short + ": " + m.Target, m.Target,
                m.Prize, N(m.Status),
            });
        }

        return f.ToArray();
    }

    private bool AtBoard(Session s, StandInWorld.Character c)
    {
        if (World.Locations[c.LocationId].LocType == StandInWorld.BulletinLocType)
        {
            return true;
        }

        Refuse(s, "There is no bulletin board here.");
        return false;
    }

    private void AcceptMission(Session s, StandInWorld.Character c, string[] f)
    {
        var mission = c.Missions.FirstOrDefault(m => m.Id == IntArg(f, 1));
        if (!AtBoard(s, c))
        {
            return;
        }

        if (mission == null || mission.Status != 0)
        {
            Refuse(s, "That mission is not on offer.");
            return;
        }

        if (c.Missions.Any(m => m.Status == StandInWorld.QuestRunning))
        {
            Refuse(s, "Finish the mission you have taken first.");
            return;
        }

        mission.Status = StandInWorld.QuestRunning;
        var state = new StandInWorld.QuestState();
        c.QuestLog[mission.Id] = state;
        s.Send(QuestShort(KindOf(c, mission.Id)!, state));
        s.Send("im", "Mission taken: " + mission.Name);
        s.Send(Board(c));
    }

    /// <summary>Buys one more mission; its reward is gold (1), experience (2) or either (0).</summary>
    private void BuyMission(Session s, StandInWorld.Character c, string[] f)
    {
        var rewardType = IntArg(f, 1);
        if (!AtBoard(s, c))
        {
            return;
        }

        if (rewardType is < 0 or > 2 || c.MissionsToBuy <= 0)
        {
            Refuse(s, "No more missions today.");
            return;
        }

        if (c.Gold < StandInWorld.BarMissionCost)
        {
            Refuse(s, "You cannot pay for a mission.");
            return;
        }

        c.Gold -= StandInWorld.BarMissionCost;
        c.MissionsToBuy--;
        var id = (uint)(901 + c.Missions.Count);
        var gold = rewardType == 1 || (rewardType == 0 && id % 2 == 1);
        c.Missions.Add(new StandInWorld.BarMission
        {
            Id = id, Name = "Mission: Patrol the road", Short = "Patrol", Goal = 1, Complexity = 1,
            Target = "Bandits", Prize = gold ? "300 gold" : "300 experience",
        });
        s.Send(Board(c));
        s.Send(World.CurrencyValues(c));
    }

    // ---- Temple: born city, rebirth, death search ---------------------------------------------------------------

    /// <summary><c>rcity</c>: born location, three death locations and their regions, reborn cost, the other bodies,
    /// the active one, then avatar, level and guild level per body.</summary>
    private string[] BornCity(StandInWorld.Character c)
    {
        var f = new List<string> { "rcity", N(c.BornLocationId) };
        var deaths = Enumerable.Range(0, 3).Select(i => i < c.DeathLocationIds.Count ? c.DeathLocationIds[i] : 0).ToList();
        f.AddRange(deaths.Select(id => N(id)));
        f.AddRange(deaths.Select(id => id > 0 ? StandInWorld.RegionName : ""));
        f.Add(N(StandInWorld.RebornCostPerBody * c.Bodies.Count));
        f.Add(N(c.Bodies.Count - 1));
        f.Add(N(c.ActiveBody));
        foreach (var b in World.BodiesOf(c))
        {
            f.AddRange(new[] { "0", N(b.Level), N(b.GuildLevel) });
        }

        return f.ToArray();
    }

    /// <summary><c>rbl</c>: count, then 9 fields per body: avatar, level, guild level, race, five unused.</summary>
    private string[] BodyHints(StandInWorld.Character c)
    {
        var f = new List<string> { "rbl", N(c.Bodies.Count) };
        foreach (var b in World.BodiesOf(c))
        {
            f.AddRange(new[] { "0", N(b.Level), N(b.GuildLevel), N(b.Race), "0", "0", "0", "0", "0" });
        }

        return f.ToArray();
    }

    private bool AtTemple(Session s, StandInWorld.Character c)
    {
        if (World.Locations[c.LocationId].LocType == StandInWorld.TempleLocType)
        {
            return true;
        }

        Refuse(s, "Only a temple can do that.");
        return false;
    }

    private void RegisterBornCity(Session s, StandInWorld.Character c, string[] f)
    {
        if (!AtTemple(s, c))
        {
            return;
        }

        c.BornLocationId = c.LocationId;
        Inform(s, "You will be reborn at " + World.Locations[c.LocationId].Name + ".");
        s.Send(BornCity(c));
    }

    private static long SearchPrice(StandInWorld.Character c) =>
        c.FreeSearches > 0 ? 0 : (long)StandInWorld.SearchCost * (c.PaidSearches + 1);

    private void AskSearchParty(Session s, StandInWorld.Character c, string[] f)
    {
        if (c.DeathLocationIds.Count == 0)
        {
            Refuse(s, "You have no body to search for.");
            return;
        }

        s.Send("dw", N(c.FreeSearches), N(StandInWorld.SearchCost * (c.PaidSearches + 1)));
    }

    /// <summary>The search party: free while free searches last, then for gold; it finds the latest body.</summary>
    private void SendSearchParty(Session s, StandInWorld.Character c, string[] f)
    {
        if (c.DeathLocationIds.Count == 0)
        {
            Refuse(s, "You have no body to search for.");
            return;
        }

        var price = SearchPrice(c);
        if (c.Gold < price)
        {
            Refuse(s, "You cannot pay the search party.");
            return;
        }

        if (price == 0)
        {
            c.FreeSearches--;
        }
        else
        {
            c.Gold -= price;
            c.PaidSearches++;
            s.Send(World.CurrencyValues(c));
        }

        var corpse = c.DeathLocationIds[0];
        s.Send("tc", N(corpse));
        Inform(s, "The search party found your body at " + World.Locations[corpse].Name + ".");
    }

    private static void StoreBody(StandInWorld.Character c)
    {
        var body = c.Bodies[c.ActiveBody];
        body.Level = c.Level;
        body.Race = c.Race;
        body.GuildKnows.Clear();
        foreach (var (id, knows) in c.GuildKnows)
        {
            body.GuildKnows[id] = knows;
        }
    }

    private static void LoadBody(StandInWorld.Character c, int index)
    {
        var body = c.Bodies[index];
        c.ActiveBody = index;
        c.Level = body.Level;
        c.Race = body.Race;
        c.GuildKnows.Clear();
        foreach (var (id, knows) in body.GuildKnows)
        {
            c.GuildKnows[id] = knows;
        }
    }

    private void SendBodyChanged(Session s, StandInWorld.Character c)
    {
        s.Send(World.PlayerInfo(c));
        s.Send(World.Experience(c));
        s.Send(World.CurrencyValues(c));
        s.Send(BornCity(c));
        s.Send(BodyHints(c));
    }

    private void PickBody(Session s, StandInWorld.Character c, string[] f)
    {
        var index = IntArg(f, 1);
        c.PendingBody = index >= 0 && index < c.Bodies.Count ? index : -1;
    }

    private void SwitchBody(Session s, StandInWorld.Character c, string[] f)
    {
        var index = c.PendingBody;
        c.PendingBody = -1;
        if (!AtTemple(s, c) || index < 0 || index == c.ActiveBody)
        {
            return;
        }

        StoreBody(c);
        LoadBody(c, index);
        SendBodyChanged(s, c);
    }

    /// <summary><c>rb</c>: a new body of the given race beside the old ones, when every body has reached guild
    /// level 360 (at most five), for gold. <c>rbp</c>: the live body is reborn in place, for platinum.</summary>
    private void Reborn(Session s, StandInWorld.Character c, string[] f, bool platinum)
    {
        var race = IntArg(f, 1);
        if (!AtTemple(s, c))
        {
            return;
        }

        var bodies = World.BodiesOf(c).ToList();
        var ready = platinum ? c.GuildLevel >= 360 && bodies.Count <= 5 : bodies.All(b => b.GuildLevel >= 360) && bodies.Count < 5;
        if (race is < 0 or > 4 || !ready)
        {
            Refuse(s, "You are not ready to be reborn.");
            return;
        }

        var cost = platinum ? StandInWorld.PrebornPlatinum : StandInWorld.RebornCostPerBody * (long)c.Bodies.Count;
        if ((platinum ? c.Platinum : c.Gold) < cost)
        {
            Refuse(s, "You cannot pay for the rebirth.");
            return;
        }

        if (platinum)
        {
            c.Platinum -= cost;
        }
        else
        {
            c.Gold -= cost;
            StoreBody(c);
            c.Bodies.Add(new StandInWorld.Body());
            c.ActiveBody = c.Bodies.Count - 1;
        }

        c.Level = 1;
        c.Race = race;
        c.GuildKnows.Clear();
        Inform(s, "You are reborn.");
        SendBodyChanged(s, c);
    }

    // ---- Groups -------------------------------------------------------------------------------------------------

    private StandInWorld.Character LeaderOf(StandInWorld.Character c) =>
        World.Accounts.Values.FirstOrDefault(o => o.Id == c.GroupLeaderId) ?? c;

    private IEnumerable<StandInWorld.Character> MembersOf(StandInWorld.Character leader) =>
        World.Accounts.Values.Where(o => o.GroupLeaderId == leader.Id);

    private static string[] GroupCreated(StandInWorld.Character c) =>
        new[] { "gcr", Flag(c.GroupLeaderId == c.Id), N(c.GroupLeaderId) };

    /// <summary><c>glvl</c>: leader, min and max level, the five religions, clan type, open.</summary>
    private static string[] GroupLevels(StandInWorld.Character leader)
    {
        var g = leader.Group;
        return new[]
        {
            "glvl", N(leader.Id), N(g.MinLevel), N(g.MaxLevel), Flag(g.Neutral), Flag(g.Sun), Flag(g.Moon),
            Flag(g.Order), Flag(g.Chaos), N(g.ClanType), Flag(g.Open),
        };
    }

    /// <summary>Tells each affected character its group and refreshes who stands where.</summary>
    private void GroupChanged(IEnumerable<StandInWorld.Character> affected)
    {
        var list = affected.Distinct().ToList();
        foreach (var c in list)
        {
            if (SessionOf(c) is not { } session)
            {
                continue;
            }

            session.Send(GroupCreated(c));
            if (c.GroupLeaderId == 0)
            {
                session.Send("trgt", "0");
            }
            else if (c.GroupLeaderId == c.Id)
            {
                session.Send(GroupLevels(c));
            }
        }

        foreach (var locationId in list.Select(c => c.LocationId).Distinct())
        {
            SendEntities(locationId);
        }
    }

    private void TellGroup(StandInWorld.Character leader, string text)
    {
        foreach (var member in MembersOf(leader))
        {
            if (SessionOf(member) is { } session)
            {
                Inform(session, text);
            }
        }
    }

    private bool IsLeader(Session s, StandInWorld.Character c)
    {
        if (c.GroupLeaderId != 0 && c.GroupLeaderId == c.Id)
        {
            return true;
        }

        Refuse(s, "Only the group leader can do that.");
        return false;
    }

    private StandInWorld.Character? MemberArg(Session s, StandInWorld.Character leader, string[] f)
    {
        var id = IntArg(f, 1);
        var member = MembersOf(leader).FirstOrDefault(m => m.Id == id && m != leader);
        if (member == null)
        {
            Refuse(s, "That player is not in your group.");
        }

        return member;
    }

    private void CreateGroup(Session s, StandInWorld.Character c, string[] f)
    {
        if (c.GroupLeaderId != 0)
        {
            Refuse(s, "You are already in a group.");
            return;
        }

        c.GroupLeaderId = c.Id;
        c.Group = new StandInWorld.GroupRules();
        GroupChanged(new[] { c });
    }

    /// <summary>Joins an open group whose rules admit the character (level range; clan type 1 the leader's clan, 2 it
    /// and its allies; the stand-in's characters are neutral).</summary>
    private void JoinGroup(Session s, StandInWorld.Character c, string[] f)
    {
        var leader = World.Accounts.Values.FirstOrDefault(o => o.Id == IntArg(f, 1) && o.GroupLeaderId == o.Id);
        if (c.GroupLeaderId != 0)
        {
            Refuse(s, "You are already in a group.");
            return;
        }

        if (leader == null || SessionOf(leader) == null)
        {
            Refuse(s, "There is no such group.");
            return;
        }

        var g = leader.Group;
        var clan = g.ClanType switch
        {
            0 => true,
            1 => c.ClanId != 0 && c.ClanId == leader.ClanId,
            _ => World.Allied(leader.ClanId, c.ClanId),
        };
        if (!g.Open || c.Level < g.MinLevel || c.Level > g.MaxLevel || !g.Neutral || !clan)
        {
            Refuse(s, "The group does not take you.");
            return;
        }

        c.GroupLeaderId = leader.Id;
        TellGroup(leader, c.Name + " joined the group.");
        GroupChanged(new[] { c, leader });
    }

    private void Disband(StandInWorld.Character leader)
    {
        var members = MembersOf(leader).ToList();
        TellGroup(leader, "The group is closed.");
        members.ForEach(m => m.GroupLeaderId = 0);
        GroupChanged(members);
    }

    private void QuitGroup(Session s, StandInWorld.Character c, string[] f)
    {
        if (c.GroupLeaderId == 0)
        {
            Refuse(s, "You are not in a group.");
            return;
        }

        if (c.GroupLeaderId == c.Id)
        {
            Disband(c);
            return;
        }

        var leader = LeaderOf(c);
        c.GroupLeaderId = 0;
        TellGroup(leader, c.Name + " left the group.");
        GroupChanged(new[] { c, leader });
    }

    private void KickFromGroup(Session s, StandInWorld.Character c, string[] f)
    {
        if (!IsLeader(s, c) || MemberArg(s, c, f) is not { } member)
        {
            return;
        }

        member.GroupLeaderId = 0;
        if (SessionOf(member) is { } session)
        {
            Inform(session, "You were removed from the group.");
        }

        TellGroup(c, member.Name + " was removed from the group.");
        GroupChanged(new[] { member, c });
    }

    private void HandGroupLead(Session s, StandInWorld.Character c, string[] f)
    {
        if (!IsLeader(s, c) || MemberArg(s, c, f) is not { } member)
        {
            return;
        }

        var members = MembersOf(c).ToList();
        members.ForEach(m => m.GroupLeaderId = member.Id);
        member.Group = c.Group;
        TellGroup(member, member.Name + " leads the group now.");
        GroupChanged(members);
    }

    private void CloseGroup(Session s, StandInWorld.Character c, string[] f)
    {
        if (IsLeader(s, c))
        {
            Disband(c);
        }
    }

    /// <summary><c>gset</c>: the fields of <c>glvl</c> after the leader.</summary>
    private void SetGroupLevels(Session s, StandInWorld.Character c, string[] f)
    {
        if (!IsLeader(s, c))
        {
            return;
        }

        var min = IntArg(f, 1);
        var max = IntArg(f, 2);
        if (f.Length < 10 || min < 0 || max < min)
        {
            Refuse(s, "Those group settings are not valid.");
            s.Send(GroupLevels(c));
            return;
        }

        c.Group = new StandInWorld.GroupRules
        {
            MinLevel = min, MaxLevel = max, Neutral = f[3] == "1", Sun = f[4] == "1", Moon = f[5] == "1",
            Order = f[6] == "1", Chaos = f[7] == "1", ClanType = IntArg(f, 8), Open = f[9] == "1",
        };
        s.Send(GroupLevels(c));
    }

    // ---- Guild tree ---------------------------------------------------------------------------------------------

    /// <summary><c>gi</c> (warrior) / <c>ci</c> (religion): count, then id, name, parent, known levels.</summary>
    private string[] GuildList(StandInWorld.Character c, bool religion)
    {
        var guilds = World.GuildsOf(religion).ToList();
        var f = new List<string> { religion ? "ci" : "gi", N(guilds.Count) };
        foreach (var g in guilds)
        {
            f.AddRange(new[] { N(g.Id), g.Name, N(g.ParentId), N(c.GuildKnows.GetValueOrDefault(g.Id)) });
        }

        return f.ToArray();
    }

    private int LessonsLeft(StandInWorld.Character c) =>
        Math.Max(0, c.Level - World.GuildsOf(false).Sum(g => c.GuildKnows.GetValueOrDefault(g.Id)));

    private static long ResetCost(StandInWorld.Character c, int ahead = 0) =>
        (long)StandInWorld.GuildResetCost * (c.GuildResets + 1 + ahead);

    /// <summary><c>lni</c>: religion flag, lessons left (one per level not yet learned; the stand-in's lessons are
    /// free), free lessons, unused, gold per lesson, gold for all, reset cost, the next reset's cost.</summary>
    private string[] Lessons(StandInWorld.Character c, bool religion)
    {
        var left = religion ? 0 : LessonsLeft(c);
        return new[] { "lni", Flag(religion), N(left), N(left), "0", "0", "0", N(ResetCost(c)), N(ResetCost(c, 1)) };
    }

    private StandInWorld.Guild? GuildArg(Session s, string[] f)
    {
        var guild = World.Guilds.FirstOrDefault(g => g.Id == IntArg(f, 1));
        if (guild == null)
        {
            Refuse(s, "There is no such guild here.");
        }

        return guild;
    }

    private void SendGuilds(Session s, StandInWorld.Character c, bool religion)
    {
        s.Send(GuildList(c, religion));
        s.Send(Lessons(c, religion));
    }

    private void GainGuildLevel(Session s, StandInWorld.Character c, string[] f)
    {
        if (GuildArg(s, f) is not { } guild)
        {
            return;
        }

        var count = IntArg(f, 2);
        var knows = c.GuildKnows.GetValueOrDefault(guild.Id);
        var parentKnows = guild.ParentId == 0 ? 15 : c.GuildKnows.GetValueOrDefault(guild.ParentId);
        if (guild.Religion || count < 1 || count > LessonsLeft(c) || parentKnows < 15 || knows + count > 15)
        {
            Refuse(s, "You cannot learn that.");
            SendGuilds(s, c, guild.Religion);
            return;
        }

        c.GuildKnows[guild.Id] = knows + count;
        SendGuilds(s, c, false);
    }

    /// <summary>Gives back a level, unless a learned guild below needs the guild complete.</summary>
    private void DropGuildLevel(Session s, StandInWorld.Character c, string[] f)
    {
        if (GuildArg(s, f) is not { } guild)
        {
            return;
        }

        var knows = c.GuildKnows.GetValueOrDefault(guild.Id);
        var needed = World.Guilds.Any(g => g.ParentId == guild.Id && c.GuildKnows.GetValueOrDefault(g.Id) > 0);
        if (knows == 0 || (knows == 15 && needed))
        {
            Refuse(s, "You cannot give that level back.");
            SendGuilds(s, c, guild.Religion);
            return;
        }

        c.GuildKnows[guild.Id] = knows - 1;
        SendGuilds(s, c, guild.Religion);
    }

    private void ResetGuilds(Session s, StandInWorld.Character c, bool religion)
    {
        var guilds = World.GuildsOf(religion).Where(g => c.GuildKnows.GetValueOrDefault(g.Id) > 0).ToList();
        var cost = ResetCost(c);
        if (guilds.Count == 0 || c.Gold < cost)
        {
            Refuse(s, guilds.Count == 0 ? "There is nothing to reset." : "You cannot pay for the reset.");
            return;
        }

        c.Gold -= cost;
        c.GuildResets++;
        guilds.ForEach(g => c.GuildKnows.Remove(g.Id));
        SendGuilds(s, c, religion);
        s.Send(World.CurrencyValues(c));
    }

    /// <summary>A guild's details, answered in the newer form <c>gni</c>: id, name, the fifteen level texts.</summary>
    private void GuildDetails(Session s, StandInWorld.Character c, string[] f)
    {
        if (GuildArg(s, f) is not { } guild)
        {
            return;
        }

        var lessons = Enumerable.Range(1, 15).Select(level => $"{guild.Name}, level {level}");
        s.Send(new[] { "gni", N(guild.Id), guild.Name }.Concat(lessons).ToArray());
    }

    // ---- Pets ---------------------------------------------------------------------------------------------------

    /// <summary><c>fpi</c>: count, then 15 fields per pet: id, kind, image, image time, name, renamed, combat level,
    /// guild level, experience, energy, expiry, aging (0), gains experience, description, family.</summary>
    private static string[] PetList(StandInWorld.Character c)
    {
        var f = new List<string> { "fpi", N(c.Pets.Count) };
        foreach (var p in c.Pets)
        {
            f.AddRange(new[]
            {
                N(p.Id), p.TypeName, N(p.Id), "0", p.Renamed ? p.Name : p.TypeName, Flag(p.Renamed),
                N(p.CombatLevel), N(p.GuildLevel), N(p.Exp), p.Energy + "%", "0", "1", "1", p.Description,
                N(p.FamilyId),
            });
        }

        return f.ToArray();
    }

    private void SendPets(Session s, StandInWorld.Character c)
    {
        s.Send(PetList(c));
        s.Send("swf", N(c.ActivePetId));
    }

    private StandInWorld.Pet? PetArg(Session s, StandInWorld.Character c, string[] f)
    {
        var pet = c.Pets.FirstOrDefault(p => p.Id == IntArg(f, 1));
        if (pet == null)
        {
            Refuse(s, "You have no such pet.");
        }

        return pet;
    }

    private void ActivatePet(Session s, StandInWorld.Character c, string[] f)
    {
        if (PetArg(s, c, f) is not { } pet || pet.Id == c.ActivePetId)
        {
            return;
        }

        c.ActivePetId = pet.Id;
        s.Send("swf", N(pet.Id));
        s.Send("fee", N(pet.Id), pet.Energy + "%");
        s.Send("fex", N(pet.CombatLevel), N(pet.Exp));
    }

    /// <summary><c>mag 39</c> / <c>mag 40</c>: the active pet summoned beside the character or dismissed, the location
    /// told; false for the other magics.</summary>
    private bool CallPet(Session s, StandInWorld.Character c, string[] f)
    {
        var magicId = IntArg(f, 1);
        if (magicId != StandInWorld.SummonPetMagic && magicId != StandInWorld.DismissPetMagic)
        {
            return false;
        }

        var summon = magicId == StandInWorld.SummonPetMagic;
        if (c.Pets.All(p => p.Id != c.ActivePetId))
        {
            Refuse(s, "You have no active pet.");
        }
        else if (c.PetSummoned == summon)
        {
            Refuse(s, summon ? "Your pet is already beside you." : "Your pet is not beside you.");
        }
        else
        {
            c.PetSummoned = summon;
            SendEntities(c.LocationId);
        }

        return true;
    }

    /// <summary><c>shf</c>: the other kinds of the pet's family: id, kind, image, description, price.</summary>
    private void OfferPetKinds(Session s, StandInWorld.Character c, string[] f)
    {
        if (PetArg(s, c, f) is not { } pet)
        {
            return;
        }

        var kinds = World.PetKinds.Where(k => pet.FamilyId > 0 && k.FamilyId == pet.FamilyId && k.TypeName != pet.TypeName).ToList();
        if (kinds.Count == 0)
        {
            Refuse(s, "This pet cannot change.");
            return;
        }

        var packet = new List<string> { "shf", N(kinds.Count) };
        kinds.ForEach(k => packet.AddRange(new[] { N(k.Id), k.TypeName, N(k.Id), k.Description, k.Cost + " gold" }));
        s.Send(packet.ToArray());
    }

    private void ChangePetKind(Session s, StandInWorld.Character c, string[] f)
    {
        var kind = World.PetKinds.FirstOrDefault(k => k.Id == IntArg(f, 2));
        if (PetArg(s, c, f) is not { } pet)
        {
            return;
        }

        if (kind == null || pet.FamilyId == 0 || kind.FamilyId != pet.FamilyId || c.Gold < kind.Cost)
        {
            Refuse(s, "The pet cannot become that.");
            return;
        }

        c.Gold -= kind.Cost;
        pet.TypeName = kind.TypeName;
        pet.Description = kind.Description;
        s.Send(PetList(c));
        s.Send(World.CurrencyValues(c));
    }

    /// <summary>The server's own check of a pet name: 3 to 24 letters with at most one inner space.</summary>
    private static bool IsPetName(string name) =>
        name.Length is >= 3 and <= 24 && name[0] != ' ' && name[^1] != ' ' && name.Count(ch => ch == ' ') <= 1 &&
        name.All(ch => ch == ' ' || char.IsLetter(ch));

    /// <summary>The first name is free; renaming again costs gold.</summary>
    private void RenamePet(Session s, StandInWorld.Character c, string[] f)
    {
        if (PetArg(s, c, f) is not { } pet)
        {
            return;
        }

        var name = f.Length > 2 ? f[2] : "";
        var cost = pet.Renamed ? StandInWorld.PetRenameCost : 0;
        if (!IsPetName(name) || c.Gold < cost)
        {
            Refuse(s, "The pet cannot be called that.");
            return;
        }

        c.Gold -= cost;
        pet.Name = name;
        pet.Renamed = true;
        s.Send(PetList(c));
        if (cost > 0)
        {
            s.Send(World.CurrencyValues(c));
        }
    }
}
