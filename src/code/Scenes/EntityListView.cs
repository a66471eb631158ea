/*
 * Which entity list to show: nearby, group or both.
 */
namespace BeldeVex.Scenes;

public enum EntityListView
{
	Nearby,
	Group,
	Both,
}
