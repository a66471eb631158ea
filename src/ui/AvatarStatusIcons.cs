/*
 * Builds the marks drawn on a battle portrait from three sources: a world entity, the player's
 * self portrait, and a fight combatant. Each entry point gathers religion, leader, shield, boss
 * type, outlaw and mode its own way. Build then adds flags read from an affect list and the group
 * target. The player's own affects come from ActiveAffects, while everyone else's come from
 * EntityAffects keyed by pers_id.
 */
using System;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

/// <summary>Marks shown on a battle portrait.</summary>
public readonly struct AvatarMarks
{
    public const uint TrankedMagicId = 1074;
    public const uint SoloMagicId = 1171;
    public const uint SoloMagicId2 = 1172;

    public int Religion { get; init; }
    public bool GroupLeader { get; init; }
    public bool Tranked { get; init; }
    public bool Shield { get; init; }
    public int BossType { get; init; }
    public bool Outlaw { get; init; }
    /// <summary>Player mode; default when unknown.</summary>
    public OnlinePlayerUserMode Mode { get; init; }
    /// <summary>True when the mode image is drawn.</summary>
    public bool ShowMode { get; init; }
    public int SoloPrepare { get; init; }
    public bool GroupTarget { get; init; }

    public const uint DoppelgangerAvatarId = 1570;

    /// <summary>Marks for a world entity, using the player's own affects when the entity is the player.</summary>
    public static AvatarMarks ForEntity(EntityBrief entity, WorldState world)
    {
        var player = world.Player;
        PlayerAffectList affects;
        // Both ids must be positive, so an entity and a player that both have id 0 are not taken
        // as the same.
        if (entity.PersId > 0 && player.ID > 0 && entity.PersId == player.ID)
            affects = world.ActiveAffects;
        else
            affects = world.EntityAffects.Find(entity.PersId);
        var mode = world.ResolveEntityMode(entity);
        // Shield here means the player is protecting this entity.
        bool target = entity.PersId > 0 && player.ProtectTargetId > 0
                      && player.ProtectTargetId == entity.PersId;
        // Bit 0 of DrawState marks an outlaw.
        bool outlaw = (entity.DrawState & 1) == 1;
        bool showMode = ShowsModeImage(entity.PersId, entity.AvatarId, mode);
        return Build(entity.Religion, entity.IsGroupLeader, target, entity.BossType, outlaw, mode, showMode,
            entity.PersId, affects, world);
    }

    /// <summary>Self portrait: the player's religion when positive, otherwise the own entity's; active buffs.</summary>
    public static AvatarMarks ForPlayer(WorldState world)
    {
        var player = world.Player;
        var entity = FindSelf(world);
        // For example, player religion 0 with own entity religion 3 gives 3; with no own entity it
        // gives 0.
        int religion = player.Religion > 0 ? player.Religion : entity?.Religion ?? 0;
        bool leader = player.IsGroupLeader || (entity?.IsGroupLeader ?? false);
        // On the self portrait the shield means someone protects the player, the reverse of the
        // other paths.
        bool target = player.ProtectedById > 0;
        int bossType = entity?.BossType ?? 0;
        int drawState = player.DrawState;
        // The player's and its entity's bits are merged, so either one marking outlaw makes the
        // self portrait outlaw.
        if (entity != null)
            drawState |= entity.DrawState;
        bool outlaw = (drawState & 1) == 1;
        // The self portrait never draws a mode image.
        return Build(religion, leader, target, bossType, outlaw, OnlinePlayerUserMode.Own, false,
            player.ID, world.ActiveAffects, world);
    }

    /// <summary>Fight combatant (same rules as the entity path, keyed by pers_id).</summary>
    public static AvatarMarks ForCombatant(CombatantMarkSource source, WorldState world)
    {
        var player = world.Player;
        bool isPlayer = source.PersId > 0 && player.ID > 0 && source.PersId == player.ID;
        PlayerAffectList affects = isPlayer ? world.ActiveAffects : world.EntityAffects.Find(source.PersId);
        OnlinePlayerUserMode mode = isPlayer ? OnlinePlayerUserMode.Own
            : source.PersId > 0 ? world.ResolveNickMode(source.Name) : default;
        bool target = source.PersId > 0 && player.ProtectTargetId > 0
                      && player.ProtectTargetId == source.PersId;
        bool outlaw = (source.DrawState & 1) == 1;
        bool showMode = ShowsModeImage(source.PersId, source.AvatarId, mode);
        return Build(source.Religion, source.GroupLeader, target, source.BossType, outlaw, mode, showMode,
            source.PersId, affects, world);
    }

    static AvatarMarks Build(int religion, bool leader, bool shield, int bossType,
        bool outlaw, OnlinePlayerUserMode mode, bool showMode, int persId,
        PlayerAffectList affects, WorldState world)
    {
        int solo = 0;
        bool tranked = false;
        // A null affect list leaves Tranked false and SoloPrepare 0.
        if (affects != null)
        {
            tranked = affects.Contains(TrankedMagicId);
            // Checked before SoloMagicId, so a list holding both gives 2.
            if (affects.Contains(SoloMagicId2))
                solo = 2;
            else if (affects.Contains(SoloMagicId))
                solo = 1;
        }
        // Counts only while the player's group leader id is set; a zero persId never matches.
        bool groupTarget = persId != 0 && persId == world.GroupTargetId
                           && world.Player.GroupLeaderId != 0;
        return new AvatarMarks
        {
            Religion = religion,
            GroupLeader = leader,
            Tranked = tranked,
            Shield = shield,
            BossType = bossType,
            Outlaw = outlaw,
            Mode = mode,
            ShowMode = showMode,
            SoloPrepare = solo,
            GroupTarget = groupTarget,
        };
    }

    /// <summary>Mode image draws for linked players with a real avatar; hidden for the doppelganger avatar, no avatar or no pers_id.</summary>
    static bool ShowsModeImage(int persId, uint avatarId, OnlinePlayerUserMode mode)
    {
        if (persId <= 0)
            return false;
        if (avatarId == 0 || avatarId == DoppelgangerAvatarId)
            return false;
        // Only these four modes draw; any other mode, Own included, does not.
        return mode is OnlinePlayerUserMode.Friend or OnlinePlayerUserMode.Enemy
            or OnlinePlayerUserMode.Ignored or OnlinePlayerUserMode.Student;
    }

    static EntityBrief FindSelf(WorldState world)
    {
        // Returns null when the player has no id yet or is not among the entities.
        int id = world.Player.ID;
        if (id <= 0)
            return null;
        foreach (var entity in world.Entities)
        {
            if (entity.PersId == id)
                return entity;
        }
        return null;
    }
}
