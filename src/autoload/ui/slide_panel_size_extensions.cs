namespace BeldeVex.UI;

public static class SlidePanelSizeExtensions
{
	/// <summary>True for bottom sheet and left column (both start at screen bottom).</summary>
	public static bool CoversTopBlock(this SlidePanelSize size)
	{
		return size is SlidePanelSize.Bottom or SlidePanelSize.LeftColumn;
	}

	public static OverlayRegion ToOverlayRegion(this SlidePanelSize size)
	{
		return size switch
		{
			SlidePanelSize.Bottom => OverlayRegion.Bottom,
			SlidePanelSize.LeftColumn => OverlayRegion.LeftColumn,
			SlidePanelSize.FullScreen => OverlayRegion.FullScreen,
			_ => OverlayRegion.FullScreen
		};
	}
}
