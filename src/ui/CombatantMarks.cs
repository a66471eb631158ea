namespace BeldeVex.UI;

/// <summary>Identity fields of a fight combatant used to build its avatar marks.</summary>
public readonly struct CombatantMarkSource
{
    public int PersId { get; init; }
    public string Name { get; init; }
    public uint AvatarId { get; init; }
    public int Religion { get; init; }
    public bool GroupLeader { get; init; }
    public int BossType { get; init; }
    public int DrawState { get; init; }
}
