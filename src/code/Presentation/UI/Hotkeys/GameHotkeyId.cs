/*
 * Ids for game hotkey actions. The six Move ids use the same order as MoveDirection and LocConsts.
 */
namespace BeldeVex.UI.Hotkeys;

public enum GameHotkeyId
{
	MoveUp,
	MoveDown,
	MoveForward,
	MoveBack,
	MoveLeft,
	MoveRight,
	NextTarget,
	ToggleChatFocus,
	ToggleStats,
	EnterBuilding,
	UseQuickSlot,
	SelectQuickPage,
	AttackSelected,
	OpenInventory,
	ToggleNearbyGroup,
	OpenSkills,
	OpenQuests,
	RunAway,
	ProtectSelected,
	OpenGroup,
	OpenWorldMap,
	OpenChat,
}
