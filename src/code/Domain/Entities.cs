/*
 * Ids, flags and enums that describe game entities: currency ids, card highlights, wolf status
 * codes, ground entry kinds, region icons, quest packet kinds and quick access entry kinds.
 */
namespace BeldeVex.Domain;

public static class CurrencyIds
{
	/// <summary>
	/// The ids are not contiguous: 0, 1, 4 and 19.
	/// </summary>
	public const uint Gold = 0u;
	public const uint Platinum = 1u;
	public const uint BankGold = 4u;
	public const uint Palladium = 19u;
}

public enum EntityCardHighlight
{
	None,
	Selected,
	AttackTarget,
	AttackingPlayer,
}

public static class EntityWolfStatus
{
	/// <summary>
	/// These are plain int constants, not an enum, running from 0 to 2.
	/// </summary>
	public const int None = 0;
	public const int Solo = 1;
	public const int Stalker = 2;
}

public enum GroundEntryKind
{
	Item,
	UserCorpse,
	NpcCorpse,
}

public enum LocationRegionIconKind
{
	None,
	Zone,
	LawfulRegion,
	Religion,
	Death,
	Siege,
	SuperChaos,
}

public enum QuestPacketKind
{
	Full,
	Short,
	Change,
}

public enum QuickAccessEntryKind
{
	None,
	Item,
	Skill,
	SkillMacro,
	ItemMacro,
}
