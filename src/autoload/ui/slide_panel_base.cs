using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Show and hide functions for slide panels; both reset the panel to its rest transform without animating.
/// </summary>
public static class SlidePanelTransitions
{
	private static Vector2 RestScale()
	{
		return PortraitUi.WindowContentScaleVec;
	}

	private static void ResetTransform(Control panel)
	{
		panel.Scale = RestScale();
		panel.Rotation = 0;
		panel.Modulate = Colors.White;
	}

	public static void PlayIn(Control panel)
	{
		ResetTransform(panel);
		RestoreRestTransform(panel);
	}

	public static Tween PlayOut(Control panel, System.Action onComplete)
	{
		ResetTransform(panel);
		onComplete();
		return null;
	}

	private static void RestoreRestTransform(Control panel)
	{
		if (!GodotObject.IsInstanceValid(panel)) return;
		panel.PivotOffset = Vector2.Zero;
		panel.Scale = RestScale();
		panel.Position = Vector2.Zero;
	}
}
