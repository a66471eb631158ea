using System.Globalization;
using static BeldeVex.StandIn.StandInWorld;

namespace BeldeVex.StandIn;

/// <summary>Combat: attack, examine, protect, magic on a target, run away; each tick affects run out and every
/// fight goes a round (the character's blow, the NPC's answer). <c>war</c> tells a character when he enters or
/// leaves combat; <c>hp</c>, <c>exp</c>, <c>sts</c>, <c>a</c>/<c>d</c>, <c>cm</c> and <c>ms</c> follow the changes.</summary>
public sealed partial class StandInServer
{
    private const int SecondsPerTick = TickMilliseconds / 1000;

    /// <summary>Runs a server tick now, as the timer does every <see cref="TickMilliseconds"/>.</summary>
    public void TickNow() => Tick();

    partial void RegisterCombat()
    {
        _commands["atk"] = Attack;
        _commands["exm"] = Examine;
        _commands["prt"] = Protect;
        _commands["mag"] = UseMagic;
        _commands["run"] = RunAway;
    }

    partial void LoggedInCombat(Session s, Character c)
    {
        s.Send(World.MagicList(c));
        s.Send("mb", N(c.AutoMagicId));
        s.Send(World.CharacterStats(c));
        s.Send(World.CharacterHpMp(c));
        s.Send(World.CharacterExperience(c));
        foreach (var a in World.Affects.GetValueOrDefault(c.Id) ?? new List<Affect>())
        {
            s.Send("a", N(a.MagicId), N(a.Level), N((a.EndTick - _tick) * SecondsPerTick));
        }

        s.Send("war", c.CombatTargetId != 0 ? "1" : "0");
        SendAffects(c.LocationId);
    }

    /// <summary>Leaving a location leaves its fight.</summary>
    partial void ArrivedCombat(Session s, Character c, Location to)
    {
        EndCombat(s, c);
        SendAffects(c.PreviousLocationId);
        SendAffects(to.Id);
    }

    private void Attack(Session s, Character c, string[] f)
    {
        var id = Arg(f, 1);
        if (!TryFindTarget(c, id, out var name, out var other) || id == c.Id)
        {
            Error(s, "There is no one here to attack.");
            return;
        }

        if (World.Locations[c.LocationId].Safe)
        {
            Error(s, "Fighting is not allowed here.");
            return;
        }

        StartCombat(s, c, id, other);
        Info(s, $"You attack {name}.");
    }

    private void Examine(Session s, Character c, string[] f)
    {
        var id = Arg(f, 1);
        if (!TryFindTarget(c, id, out var name, out var other))
        {
            Error(s, "There is no one here to examine.");
            return;
        }

        var npc = World.FindNpc(c.LocationId, id);
        var (level, hp, max) = other != null
            ? (other.Level, other.Hp, MaxHp)
            : (npc!.Level, World.NpcHp[id], NpcMaxHp(npc));
        Info(s, $"{name}: level {level}, health {hp}/{max}.");
    }

    private void Protect(Session s, Character c, string[] f)
    {
        var id = Arg(f, 1);
        if (!TryFindTarget(c, id, out var name, out var other) || other == null || other == c)
        {
            Error(s, "You can only protect another player here.");
            return;
        }

        c.ProtectTargetId = id;
        s.Send("prot1", N(id));
        SessionOf(other)?.Send("prot2", N(c.Id));
        Info(s, $"You protect {name}.");
    }

    /// <summary><c>mag id target</c>: target 0 (or the caster) is the caster himself. Costs mana; war magic hits
    /// and starts a fight; every <see cref="StandInWorld.SpellUsesPerLevel"/> casts raise the spell's level.</summary>
    private void UseMagic(Session s, Character c, string[] f)
    {
        var magicId = Arg(f, 1);
        var targetId = Arg(f, 2) is var t && t != 0 ? t : c.Id;
        if (!World.Magics.TryGetValue(magicId, out var magic) || c.MagicLevels.GetValueOrDefault(magicId) <= 0)
        {
            Error(s, "You do not know this magic.");
            return;
        }

        if (!TryFindTarget(c, targetId, out var name, out var other))
        {
            Error(s, "Your target is not here.");
            return;
        }

        if (magic.WarKind == 0 && (targetId == c.Id || World.Locations[c.LocationId].Safe))
        {
            Error(s, "You cannot use this magic here.");
            return;
        }

        if (c.Mp < magic.ManaCost)
        {
            Error(s, "Not enough mana.");
            return;
        }

        c.Mp -= magic.ManaCost;
        s.Send(World.CharacterHpMp(c));
        Info(s, $"You cast {magic.Caption} on {name}.");
        var level = c.MagicLevels[magicId];
        if (magic.Damage > 0)
        {
            StartCombat(s, c, targetId, other);
            Hit(s, c, targetId, other, magic.Damage);
        }

        if (magic.Heal > 0 && other != null)
        {
            other.Hp = Math.Min(MaxHp, other.Hp + magic.Heal);
            SessionOf(other)?.Send(World.CharacterHpMp(other));
        }

        if (magic.AffectSeconds > 0)
        {
            AddAffect(targetId, other, new Affect(magicId, level, _tick + magic.AffectSeconds / SecondsPerTick));
        }

        c.MagicUses[magicId] = c.MagicUses.GetValueOrDefault(magicId) + 1;
        if (c.MagicUses[magicId] % SpellUsesPerLevel == 0 && level < MaxSpellLevel)
        {
            c.MagicLevels[magicId] = level + 1;
            s.Send("cm", N(magicId), N(level + 1));
        }
    }

    private void RunAway(Session s, Character c, string[] f)
    {
        if (c.CombatTargetId == 0)
        {
            Error(s, "You are not in a fight.");
            return;
        }

        Info(s, "You run away.");
        var exit = Array.FindIndex(World.Locations[c.LocationId].Exits, e => e > 0);
        if (exit >= 0)
        {
            Move(s, c, exit);
        }
        else
        {
            EndCombat(s, c);
        }
    }

    partial void TickCombat()
    {
        foreach (var (persId, list) in World.Affects)
        {
            var ended = list.Where(a => a.EndTick <= _tick).ToList();
            if (ended.Count == 0)
            {
                continue;
            }

            list.RemoveAll(ended.Contains);
            if (OnlineCharacters().FirstOrDefault(o => o.Id == persId) is { } bearer)
            {
                var session = SessionOf(bearer)!;
                ended.ForEach(a => session.Send("d", N(a.MagicId)));
                session.Send(World.CharacterStats(bearer));
            }

            SendAffects(LocationOf(persId));
        }

        foreach (var s in _sessions.Where(o => o.Character is { CombatTargetId: not 0 }).ToList())
        {
            var c = s.Character!;
            if (c.CombatTargetId == 0 || !TryFindTarget(c, c.CombatTargetId, out _, out var other))
            {
                EndCombat(s, c);
                continue;
            }

            var targetId = c.CombatTargetId;
            Hit(s, c, targetId, other, World.Damage(c));
            if (c.CombatTargetId != 0 && World.FindNpc(c.LocationId, targetId) is { } npc)
            {
                c.Hp = Math.Max(1, c.Hp - Math.Max(1, npc.Level * 4 - World.ArmorClass(c)));
                s.Send(World.CharacterHpMp(c));
                if (c.Hp == 1)
                {
                    Error(s, $"You are too weak to fight {npc.Caption}.");
                    EndCombat(s, c);
                }
            }
        }
    }

    /// <summary>A blow of <paramref name="damage"/>: a beaten NPC gives experience and rises again, a beaten
    /// character is left with 1 health; either ends the fight.</summary>
    private void Hit(Session s, Character c, int targetId, Character? other, int damage)
    {
        if (other != null)
        {
            other.Hp = Math.Max(1, other.Hp - damage);
            SessionOf(other)?.Send(World.CharacterHpMp(other));
            if (other.Hp == 1)
            {
                Info(s, $"{other.Name} is beaten.");
                EndCombat(s, c);
            }
        }
        else
        {
            var npc = World.FindNpc(c.LocationId, targetId)!;
            World.NpcHp[targetId] -= damage;
            Info(s, $"You hit {npc.Caption} for {damage}.");
            if (World.NpcHp[targetId] <= 0)
            {
                World.NpcHp[targetId] = NpcMaxHp(npc);
                World.Affects.Remove(targetId);
                c.Experience += npc.Level * 10;
                s.Send(World.CharacterExperience(c));
                Info(s, $"{npc.Caption} is beaten. You gain {npc.Level * 10} experience.");
                foreach (var fighter in SessionsAt(c.LocationId).Where(o => o.Character!.CombatTargetId == targetId).ToList())
                {
                    EndCombat(fighter, fighter.Character!);
                }

                SendAffects(c.LocationId);
            }
        }

        SendEntities(c.LocationId);
    }

    private void StartCombat(Session s, Character c, int targetId, Character? other)
    {
        if (c.CombatTargetId == 0)
        {
            s.Send("war", "1");
        }

        c.CombatTargetId = targetId;
        if (other is { CombatTargetId: 0 })
        {
            other.CombatTargetId = c.Id;
            SessionOf(other)?.Send("war", "1");
        }
    }

    private void EndCombat(Session s, Character c)
    {
        if (c.CombatTargetId == 0)
        {
            return;
        }

        var opponent = OnlineCharacters().FirstOrDefault(o => o.Id == c.CombatTargetId && o.CombatTargetId == c.Id);
        c.CombatTargetId = 0;
        s.Send("war", "0");
        if (opponent != null)
        {
            EndCombat(SessionOf(opponent)!, opponent);
        }
    }

    private void AddAffect(int persId, Character? bearer, Affect affect)
    {
        var list = World.Affects.TryGetValue(persId, out var existing) ? existing : World.Affects[persId] = new List<Affect>();
        list.RemoveAll(a => a.MagicId == affect.MagicId);
        list.Add(affect);
        if (bearer != null && SessionOf(bearer) is { } session)
        {
            session.Send("a", N(affect.MagicId), N(affect.Level), N((affect.EndTick - _tick) * SecondsPerTick));
            session.Send(World.CharacterStats(bearer));
        }

        SendAffects(LocationOf(persId));
    }

    /// <summary>Sends everyone at the location the affects on the characters and NPCs there.</summary>
    private void SendAffects(int locationId)
    {
        var here = SessionsAt(locationId).Select(o => o.Character!.Id)
            .Concat((World.Npcs.GetValueOrDefault(locationId) ?? new List<Npc>()).Select(n => n.PersId)).ToList();
        var packet = World.EntityAffects(here, _tick, SecondsPerTick);
        foreach (var viewer in SessionsAt(locationId))
        {
            viewer.Send(packet);
        }
    }

    /// <summary>An NPC or an online character at the character's location.</summary>
    private bool TryFindTarget(Character c, int persId, out string name, out Character? other)
    {
        other = SessionsAt(c.LocationId).Select(o => o.Character!).FirstOrDefault(o => o.Id == persId);
        name = other?.Name ?? World.FindNpc(c.LocationId, persId)?.Caption ?? "";
        return name.Length > 0;
    }

    private int LocationOf(int persId) =>
        OnlineCharacters().FirstOrDefault(o => o.Id == persId)?.LocationId
        ?? World.Npcs.FirstOrDefault(n => n.Value.Any(npc => npc.PersId == persId)).Key;

    private Session? SessionOf(Character c) => _sessions.FirstOrDefault(o => o.Character == c);

    private static int Arg(string[] f, int index) => f.Length > index && int.TryParse(f[index], out var v) ? v : 0;

    private static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static void Info(Session s, string text) => s.Send("msg", "\u00020" + text);

    private static void Error(Session s, string text) => s.Send("msg", "\u0002B" + text);
}
