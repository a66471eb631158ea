using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Reads the OS display safe area and converts it into canvas-space insets for
/// root-level Control containers. Returns zeros on desktop so headless runs stay
/// pixel-identical.
/// </summary>
public static class SafeAreaHelper
{
	private const float MaxInsetFraction = 0.18f;

	/// <summary>Top/Left/Right/Bottom insets in canvas-space pixels.</summary>
	public readonly struct Insets
	{
		public int Left { get; init; }
		public int Top { get; init; }
		public int Right { get; init; }
		public int Bottom { get; init; }

		public int Horizontal => Left + Right;
		public int Vertical => Top + Bottom;
	}

	public static Rect2I GetDisplaySafeArea()
	{
		return DisplayServer.GetDisplaySafeArea();
	}

	/// <summary>Returns insets in canvas space for the given anchor; zero outside mobile.</summary>
	public static Insets GetInsets(Control anchor)
	{
		if (!UiMetrics.UseDisplaySafeAreaInsets())
			return default;

		Viewport viewport = anchor.GetViewport();
		if (viewport == null)
			return default;

		Vector2 canvasSize = viewport.GetVisibleRect().Size;
		if (canvasSize.X < 1f || canvasSize.Y < 1f)
			return default;

		Insets mapped = ComputeMobileInsets(viewport, canvasSize);
		if (!IsPlausible(mapped, canvasSize))
			return default;

		return Clamp(mapped, canvasSize);
	}

	/// <summary>Horizontal overlap of the control's global rect past the right safe-area edge.</summary>
	public static float RightOverlap(Control control)
	{
		if (!UiMetrics.UseDisplaySafeAreaInsets() || !GodotObject.IsInstanceValid(control) || !control.IsInsideTree())
			return 0f;
		int right = GetInsets(control).Right;
		if (right <= 0)
			return 0f;
		Viewport viewport = control.GetViewport();
		if (viewport == null)
			return 0f;
		float safeEnd = viewport.GetVisibleRect().End.X - right;
		return Mathf.Max(0f, control.GetGlobalRect().End.X - safeEnd);
	}

	private static Insets ComputeMobileInsets(Viewport viewport, Vector2 canvasSize)
	{
		int windowId = viewport.GetWindow().GetWindowId();
		Vector2I windowPos = DisplayServer.WindowGetPosition(windowId);
		Vector2I windowSize = DisplayServer.WindowGetSize(windowId);
		if (windowSize.X <= 0 || windowSize.Y <= 0)
			return default;

		Rect2I safeArea = DisplayServer.GetDisplaySafeArea();
		Insets raw = InsetsFromSafeArea(safeArea, windowPos, windowSize);
		if (!IsPlausibleScreen(raw, windowSize))
			raw = default;

		// Cutouts are the only signal left when safe_area is an area-sized stale portrait rect (wm_swap).
		Insets cut = InsetsFromCutouts(windowPos, windowSize, safeArea);
		raw = Max(raw, cut);

		if (raw.Left == 0 && raw.Top == 0 && raw.Right == 0 && raw.Bottom == 0)
			return default;

		return new Insets
		{
			Left = ScreenOffsetToCanvas(viewport, raw.Left, horizontal: true),
			Top = ScreenOffsetToCanvas(viewport, raw.Top, horizontal: false),
			Right = ScreenOffsetToCanvas(viewport, raw.Right, horizontal: true),
			Bottom = ScreenOffsetToCanvas(viewport, raw.Bottom, horizontal: false)
		};
	}

	private static Insets InsetsFromSafeArea(Rect2I safeArea, Vector2I windowPos, Vector2I windowSize)
	{
		if (safeArea.Size.X <= 0 || safeArea.Size.Y <= 0)
			return default;

		bool windowIsLandscape = windowSize.X > windowSize.Y;
		bool safeIsLandscape = safeArea.Size.X > safeArea.Size.Y;

		// Stale portrait safe-area on a landscape window (Android wm_swap or wrong screen density).
		if (windowIsLandscape != safeIsLandscape)
			return RotateStalePortraitInsets(safeArea, windowSize);

		return new Insets
		{
			Left = Mathf.Max(0, safeArea.Position.X - windowPos.X),
			Top = Mathf.Max(0, safeArea.Position.Y - windowPos.Y),
			Right = Mathf.Max(0, (windowPos.X + windowSize.X) - safeArea.End.X),
			Bottom = Mathf.Max(0, (windowPos.Y + windowSize.Y) - safeArea.End.Y)
		};
	}

	/// <summary>Rotate portrait-space insets into `window_height x window_width` landscape space.</summary>
	private static Insets RotateStalePortraitInsets(Rect2I safeArea, Vector2I windowSize)
	{
		// Treat the stale rect as window_height x window_width and map it into window space.
		int portraitW = windowSize.Y;
		int portraitH = windowSize.X;
		int pl = Mathf.Max(0, safeArea.Position.X);
		int pt = Mathf.Max(0, safeArea.Position.Y);
		int pr = Mathf.Max(0, portraitW - safeArea.End.X);
		int pb = Mathf.Max(0, portraitH - safeArea.End.Y);

		// wm_swap: rotating the stale portrait insets maps them to landscape window-space.
		DisplayServer.ScreenOrientation orientation = DisplayServer.ScreenGetOrientation();
		if (orientation == DisplayServer.ScreenOrientation.ReverseLandscape)
			return new Insets { Left = pb, Top = pl, Right = pt, Bottom = pr };
		if (orientation == DisplayServer.ScreenOrientation.Landscape)
			return new Insets { Left = pt, Top = pr, Right = pb, Bottom = pl };

		return default;
	}

	private static Insets InsetsFromCutouts(Vector2I windowPos, Vector2I windowSize, Rect2I safeArea)
	{
		Godot.Collections.Array<Rect2> cutouts = DisplayServer.GetDisplayCutouts();
		if (cutouts == null || cutouts.Count == 0)
			return default;

		Rect2 window = new Rect2(windowPos, windowSize);
		// wm_swap: OS cutout data is portrait-space while the window is landscape.
		bool cutoutSpaceIsPortrait = windowSize.X > windowSize.Y && safeArea.Size.X > 0 && safeArea.Size.X < safeArea.Size.Y;
		Vector2 portraitSpaceSize = new Vector2(windowSize.Y, windowSize.X);
		Rect2 portraitWindow = new Rect2(Vector2.Zero, portraitSpaceSize);
		DisplayServer.ScreenOrientation orientation = DisplayServer.ScreenGetOrientation();

		int cl = 0, ct = 0, cr = 0, cb = 0;
		foreach (Rect2 cutout in cutouts)
		{
			if (window.Intersects(cutout))
			{
				AccumulateEdge(window, cutout, ref cl, ref ct, ref cr, ref cb);
				continue;
			}

			if (!cutoutSpaceIsPortrait || !portraitWindow.Intersects(cutout))
				continue;
			if (orientation != DisplayServer.ScreenOrientation.Landscape
				&& orientation != DisplayServer.ScreenOrientation.ReverseLandscape)
				continue;

			AccumulateEdge(window, MapPortraitCutout(cutout, portraitSpaceSize, orientation), ref cl, ref ct, ref cr, ref cb);
		}

		return new Insets { Left = cl, Top = ct, Right = cr, Bottom = cb };
	}

	private static void AccumulateEdge(Rect2 window, Rect2 cutout, ref int left, ref int top, ref int right, ref int bottom)
	{
		if (cutout.Position.X <= window.Position.X + 2f)
			left = Mathf.Max(left, Mathf.CeilToInt(cutout.End.X - window.Position.X));
		if (cutout.End.X >= window.End.X - 2f)
			right = Mathf.Max(right, Mathf.CeilToInt(window.End.X - cutout.Position.X));
		if (cutout.Position.Y <= window.Position.Y + 2f)
			top = Mathf.Max(top, Mathf.CeilToInt(cutout.End.Y - window.Position.Y));
		if (cutout.End.Y >= window.End.Y - 2f)
			bottom = Mathf.Max(bottom, Mathf.CeilToInt(window.End.Y - cutout.Position.Y));
	}

	/// <summary>Rotate a cutout expressed in portrait-space into the landscape window-space.</summary>
	private static Rect2 MapPortraitCutout(Rect2 cutout, Vector2 portraitSize, DisplayServer.ScreenOrientation orientation)
	{
		if (orientation == DisplayServer.ScreenOrientation.ReverseLandscape)
		{
			// Portrait x becomes landscape y, so a cutout at the portrait end.x pads the bottom.
			return new Rect2(
				portraitSize.Y - cutout.End.Y,
				cutout.Position.X,
				cutout.Size.Y,
				cutout.Size.X);
		}

		// Landscape: portrait x becomes mirrored landscape y, so a cutout at the portrait end.x pads the top.
		return new Rect2(
			cutout.Position.Y,
			portraitSize.X - cutout.End.X,
			cutout.Size.Y,
			cutout.Size.X);
	}

	private static Insets Max(Insets a, Insets b)
	{
		return new Insets
		{
			Left = Mathf.Max(a.Left, b.Left),
			Top = Mathf.Max(a.Top, b.Top),
			Right = Mathf.Max(a.Right, b.Right),
			Bottom = Mathf.Max(a.Bottom, b.Bottom)
		};
	}

	/// <summary>Screen insets must not cover a large share of the window (Samsung bogus values).</summary>
	private static bool IsPlausibleScreen(Insets insets, Vector2I windowSize)
	{
		if (windowSize.X <= 0 || windowSize.Y <= 0)
			return false;
		if (insets.Horizontal >= windowSize.X * 0.22f)
			return false;
		if (insets.Vertical >= windowSize.Y * 0.22f)
			return false;
		return true;
	}

	/// <summary>Convert a screen-space edge length into canvas-space pixels via inverse linear transform.</summary>
	private static int ScreenOffsetToCanvas(Viewport viewport, float screenOffset, bool horizontal)
	{
		if (screenOffset <= 0f)
			return 0;
		Transform2D invScreen = viewport.GetScreenTransform().AffineInverse();
		Vector2 originCanvas = invScreen * Vector2.Zero;
		Vector2 probe = horizontal ? new Vector2(screenOffset, 0f) : new Vector2(0f, screenOffset);
		Vector2 probeCanvas = invScreen * probe;
		float delta = (horizontal ? probeCanvas.X : probeCanvas.Y) - originCanvas[horizontal ? 0 : 1];
		return Mathf.Max(0, Mathf.CeilToInt(Mathf.Abs(delta)));
	}

	private static bool IsPlausible(Insets insets, Vector2 canvasSize)
	{
		if (insets.Horizontal >= canvasSize.X * 0.22f)
			return false;
		if (insets.Vertical >= canvasSize.Y * 0.22f)
			return false;
		return true;
	}

	private static Insets Clamp(Insets value, Vector2 canvasSize)
	{
		int Cap(int inset, float maxDim)
		{
			return Mathf.Clamp(inset, 0, Mathf.CeilToInt(maxDim * MaxInsetFraction));
		}

		return new Insets
		{
			Left = Cap(value.Left, canvasSize.X),
			Top = Cap(value.Top, canvasSize.Y),
			Right = Cap(value.Right, canvasSize.X),
			Bottom = Cap(value.Bottom, canvasSize.Y)
		};
	}
}
