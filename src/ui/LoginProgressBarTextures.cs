/*
 * Loads the progress bar's frame and orange fill textures from fixed resource paths on first
 * access and caches each in a static field.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 登录页进度条素材加载。
///
/// frame 与 fill 是两张独立贴图，按路径懒加载并缓存。
/// </summary>
public static class LoginProgressBarTextures
{
	private const string BasePath = "res://assets/ui/login/";

	private static Texture2D _frame;
	private static Texture2D _fillOrange;

	public static Texture2D Frame
	{
		// ??= loads only while the field is null, so a failed load that returns null is retried on
		// the next access.
		get => _frame ??= GD.Load<Texture2D>(BasePath + "lb_frame.png");
	}

	public static Texture2D FillOrange
	{
		get => _fillOrange ??= GD.Load<Texture2D>(BasePath + "lb_fill_orange.png");
	}
}
