/*
 * Ids and enums for game buttons: an action id, button faces, color variants, user panel variants,
 * a patch kind and a guild branch id.
 */
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

public static class ActionButtonIds
{
	public const string ExitGame = "action.exit_game";
}

public enum GameButtonFace
{
	Normal,
	Hover,
	Pressed,
	Disabled,
}

public enum StandardButtonVariant
{
	Gray,
	Green,
	Orange,
	Red,
}

public enum UserPanelVariant
{
	Player,
	Enemy,
}

public enum V6PatchKind
{
	ChatBody,
}

public static class GuildBranchIds
{
	/// <summary>
	/// Set to uint.MaxValue, the largest uint.
	/// </summary>
	public const uint Orders = uint.MaxValue;
}
