/*
 * Decides whether login screens use the portrait layout and sizes the portrait panel and form
 * scale. Callers record the device orientation through NoteDeviceOrientation. IsPortraitLayout
 * then checks, on mobile, the recorded orientation first, then the screen size, then the viewport
 * aspect.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 登录/注册横竖屏布局的共享常量与判据。
/// </summary>
public static class LoginScreenLayout
{
	/// <summary>设备朝向：竖屏。</summary>
	private const int OrientationPortrait = 1;

	/// <summary>设备朝向：横屏。</summary>
	private const int OrientationLandscape = 2;

	/// <summary>
	/// 竖屏登录面板高度相对视口高度的比例（三分之一）。
	/// </summary>
	public const float PortraitLoginPanelHeightRatio = 180f / 540f;

	/// <summary>
	/// 竖屏表单统一缩放的参考面板高度。
	///
	/// 面板高度除以该值即为表单缩放，结果限制在 0.75~1.35 之间。
	/// </summary>
	public const float PortraitFormReferenceHeight = 520f;

	/// <summary>判断当前 Godot 视口是否要用上下布局。View 按此选择横屏 Sidebar 抬升或竖屏 Stage。</summary>
	public static bool IsPortrait(Vector2 viewportSize) => viewportSize.X < viewportSize.Y;

	/// <summary>最近记录的设备朝向（0 未知 / 1 竖 / 2 横）。</summary>
	public static int DeviceOrientation { get; private set; }

	public static void NoteDeviceOrientation(int orientation)
	{
		// Any other value, such as 0, is ignored, so the last valid orientation is kept.
		if (orientation is OrientationPortrait or OrientationLandscape)
		{
			DeviceOrientation = orientation;
		}
	}

	/// <summary>
	/// 登录/版本 View 的上下 Stage 判据：移动平台优先使用记录的设备朝向，
	/// 其次按屏幕尺寸判断，最后退回到视口宽高比。
	/// </summary>
	public static bool IsPortraitLayout(Vector2 viewportSize)
	{
		if (UiMetrics.IsMobilePlatform())
		{
			if (DeviceOrientation == OrientationPortrait)
			{
				return true;
			}
			if (DeviceOrientation == OrientationLandscape)
			{
				return false;
			}
			Vector2I shape = DisplayServer.ScreenGetSize();
			// Sizes of 1 or less and square screens give no orientation, so control falls through
			// to the viewport check.
			if (shape.X > 1 && shape.Y > 1 && shape.X != shape.Y)
			{
				return shape.Y > shape.X;
			}
		}
		// A square viewport counts as landscape because X < Y is false.
		return IsPortrait(viewportSize);
	}

	public static float ComputePortraitLoginPanelHeight(float viewportHeight)
	{
		// Example: a viewport height of 1080 gives 360.
		return Mathf.Max(0f, viewportHeight * PortraitLoginPanelHeightRatio);
	}

	public static float ComputePortraitFormScale(float panelHeight)
	{
		// Example: 360 / 520 is about 0.69 and is raised to 0.75; 800 / 520 is about 1.54 and is
		// capped at 1.35.
		return Mathf.Clamp(panelHeight / PortraitFormReferenceHeight, 0.75f, 1.35f);
	}
}
