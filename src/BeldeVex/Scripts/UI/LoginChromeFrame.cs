/*
 * Control that draws a nine-sliced Texture over its own Size, extended by Pad on every side,
 * through LoginDesign.DrawPatch.
 */
#nullable enable

using Godot;

namespace BeldeVex.UI;

public partial class LoginChromeFrame : Control
{
	public Texture2D? Texture { get; set; }

	public int MarginLeft { get; set; } = 12;

	public int MarginTop { get; set; } = 12;

	public int MarginRight { get; set; } = 12;

	public int MarginBottom { get; set; } = 12;

	/// <summary>
	/// Distance the drawing spills outside the control's rectangle on each side.
	/// </summary>
	public float Pad { get; set; } = 4;

	/// <summary>
	/// Values are read only when Godot redraws; these are plain auto-properties, so call
	/// QueueRedraw after changing them.
	/// </summary>
	public override void _Draw()
	{
		LoginDesign.DrawPatch(
			this,
			Texture,
			Size,
			MarginLeft,
			MarginTop,
			MarginRight,
			MarginBottom,
			Pad);
	}
}
