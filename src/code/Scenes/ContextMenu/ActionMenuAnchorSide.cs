/*
 * Which side of its anchor an action menu sits on: below or above.
 */
namespace BeldeVex.Scenes.ContextMenu;

public enum ActionMenuAnchorSide
{
	Below,
	Above,
}
