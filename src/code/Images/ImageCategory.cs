/*
 * Categories of game images, from avatars and locations to items and magic.
 */
namespace BeldeVex.Images;

public enum ImageCategory
{
	Avatars,
	Locations,
	Clans,
	Flowers,
	Achievements,
	Quests,
	Currency,
	Dolls,
	Affects,
	Items,
	Magic,
}
