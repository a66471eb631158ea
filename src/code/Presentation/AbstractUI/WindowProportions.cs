/*
 * Layout modes, screen blocks and overlay regions for the main screen, with a strategy interface
 * that applies a layout and reports block and overlay rectangles.
 */
using BeldeVex.Mobile;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.UI;

public enum MainScreenLayoutMode
{
	Landscape,
	Portrait,
}

public enum MainScreenBlock
{
	Top,
	Bottom,
	Right,
}

public enum OverlayRegion
{
	FullScreen,
	Right,
	Bottom,
	LeftColumn
}

public interface IMainScreenLayoutStrategy
{
	MainScreenLayoutMode Mode { get; }

	void ApplyLayout();

	Rect2 GetBlockRect(MainScreenBlock block);

	Rect2 GetOverlayRect(OverlayRegion region);

	void OnModeActivated();

	void OnModeDeactivated();
}
