/*
 * Movement direction codes, as int constants and as an enum. Both run from Up 0 to Right 5, so
 * casts between them match while that order holds.
 */
namespace BeldeVex.Protocol;

public static class LocConsts
{
	public const int LOC_UP = 0;
	public const int LOC_DOWN = 1;
	public const int LOC_FORWARD = 2;
	public const int LOC_BACK = 3;
	public const int LOC_LEFT = 4;
	public const int LOC_RIGHT = 5;
}

public enum MoveDirection
{
	Up,
	Down,
	Forward,
	Back,
	Left,
	Right,
}
