// Part of the Godot engine stand-in (see Godot.cs): global enums.
namespace Godot
{
	public enum ClockDirection
	{
		Clockwise = 0,
	}
	public enum HorizontalAlignment
	{
		Center = 1,
		Left = 0,
		Right = 2,
	}
	public enum InlineAlignment
	{
		Center = 5,
	}
	public enum PropertyHint
	{
		None = 0,
	}
	public enum Side
	{
		Left = 0,
		Right = 2,
	}
	public enum VerticalAlignment
	{
		Bottom = 2,
		Center = 1,
		Top = 0,
	}
}
