/*
 * Enums for the state of a guild level row and for the kind of guild.
 */
namespace BeldeVex.Domain;

public enum GuildLevelRowState
{
	Learned,
	Available,
	NotEnoughLevels,
	ParentLocked,
	NotEnoughGold,
}

public enum GuildType
{
	Warrior,
	Religion,
	Pet,
	Clones,
}
