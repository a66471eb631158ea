using Godot;

namespace BeldeVex.UI;

/// Virtual keyboard height in canvas units when Godot reports it in screen pixels.
public static class VirtualKeyboardInsets
{
	public static int GetScreenKeyboardHeight()
	{
		if (!UiMetrics.IsMobilePlatform())
			return 0;
		var native = AndroidKeyboardHeight.TryGetPixels();
		int reported = DisplayServer.VirtualKeyboardGetHeight();
		int raw = native > 0 ? native : reported;
		// Only the part of the keyboard that overlaps this window counts.
		return HeightOverlappingWindow(raw);
	}

	/// Physical keyboard height mapped through the viewport screen transform (handles stretch / DPI).
	public static float GetBottomCanvasInset(Control anchor)
	{
		if (!UiMetrics.IsMobilePlatform())
			return 0f;

		int px = GetScreenKeyboardHeight();
		if (px <= 0)
			return 0f;

		Viewport? viewport = anchor.GetViewport();
		if (viewport is null)
			return 0f;

		Vector2 visible = viewport.GetVisibleRect().Size;
		if (visible.Y < 1f)
			return 0f;

		float inset = ScreenLengthToCanvas(viewport, px, horizontal: false);
		return Mathf.Min(inset, visible.Y * 0.85f);
	}

	/// Vertical extent of `keyboardPx` that actually intersects this window.
	private static int HeightOverlappingWindow(int keyboardPx)
	{
		if (keyboardPx <= 0)
			return 0;
		var screen = DisplayServer.ScreenGetSize();
		var window = DisplayServer.WindowGetSize();
		if (screen.Y <= 0 || window.Y <= 0)
			return keyboardPx;

		var windowPos = DisplayServer.WindowGetPosition();
		int bottomGap = screen.Y - (windowPos.Y + window.Y);
		if (bottomGap < screen.Y * 0.15f)
			return keyboardPx;

		return Mathf.Max(0, keyboardPx - bottomGap);
	}

	private static float ScreenLengthToCanvas(Viewport viewport, float screenLength, bool horizontal)
	{
		if (screenLength <= 0f)
			return 0f;
		Transform2D inv = viewport.GetScreenTransform().AffineInverse();
		Vector2 origin = inv * Vector2.Zero;
		Vector2 basis = horizontal
			? new Vector2(screenLength, 0f)
			: new Vector2(0f, screenLength);
		float mapped = (inv * basis - origin)[horizontal ? 0 : 1];
		return Mathf.Max(0f, Mathf.Abs(mapped));
	}
}
