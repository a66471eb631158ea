/*
 * Adjusts a proposed window position and size in place so the window lands on a real monitor.
 * Apply leaves them unchanged if the size is not positive, no usable screen exists, or both the
 * top-left and bottom-right pixels are already on screens. Otherwise it picks one screen, shrinks
 * the size to fit it and clamps the position inside it. For example, take one 1920x1080 screen at
 * the origin and a 400x300 window at (1800,100). Its last pixel (2199,399) is off-screen, so X is
 * clamped to 1920-400=1520.
 */
using System;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Keeps DisplayServer-owned windows inside the monitor that will receive them.
/// </summary>
public static class WindowScreenFit
{
	public static void Apply(ref Vector2I position, ref Vector2I size)
	{
		if (size.X <= 0 || size.Y <= 0) return;

		var screens = ReadScreens();
		if (screens.Length == 0) return;

		// The two corners may lie on different screens, so a window spanning adjacent monitors is
		// left alone.
		if (CornersOnScreens(screens, position, size)) return;

		var screen = screens[ChooseScreen(screens, position, size)];
		if (size.X > screen.Size.X) size.X = screen.Size.X;
		if (size.Y > screen.Size.Y) size.Y = screen.Size.Y;

		int maxX = screen.Position.X + screen.Size.X - size.X;
		int maxY = screen.Position.Y + screen.Size.Y - size.Y;
		position = new Vector2I(
			Mathf.Clamp(position.X, screen.Position.X, maxX),
			Mathf.Clamp(position.Y, screen.Position.Y, maxY));
	}

	private static ScreenRect[] ReadScreens()
	{
		int count = DisplayServer.GetScreenCount();
		if (count <= 0) return Array.Empty<ScreenRect>();

		var screens = new ScreenRect[count];
		int valid = 0;
		for (int i = 0; i < count; i++)
		{
			var size = DisplayServer.ScreenGetSize(i);
			// Screens with a zero or negative size are skipped and the array is compacted, so
			// indexes here do not match DisplayServer screen indexes.
			if (size.X <= 0 || size.Y <= 0) continue;
			screens[valid++] = new ScreenRect(
				DisplayServer.ScreenGetPosition(i), size);
		}

		if (valid == count) return screens;
		if (valid == 0) return Array.Empty<ScreenRect>();
		var trimmed = new ScreenRect[valid];
		Array.Copy(screens, trimmed, valid);
		return trimmed;
	}

	private static bool CornersOnScreens(
		ScreenRect[] screens, Vector2I position, Vector2I size)
	{
		// last is the inclusive bottom-right pixel, hence the minus one.
		var last = new Vector2I(position.X + size.X - 1, position.Y + size.Y - 1);
		return ContainsPoint(screens, position) && ContainsPoint(screens, last);
	}

	private static bool ContainsPoint(ScreenRect[] screens, Vector2I point)
	{
		for (int i = 0; i < screens.Length; i++)
			if (screens[i].Contains(point)) return true;
		return false;
	}

	/// <summary>
	/// Screens are tried in this order: the one holding the top-left pixel, then the one holding
	/// the bottom-right pixel, then the largest overlap area, then the one nearest the window
	/// center.
	/// </summary>
	private static int ChooseScreen(ScreenRect[] screens, Vector2I position, Vector2I size)
	{
		var center = new Vector2I(
			position.X + size.X / 2,
			position.Y + size.Y / 2);

		for (int i = 0; i < screens.Length; i++)
		{
			if (screens[i].Contains(position)) return i;
		}

		var last = new Vector2I(position.X + size.X - 1, position.Y + size.Y - 1);
		for (int i = 0; i < screens.Length; i++)
		{
			if (screens[i].Contains(last)) return i;
		}

		long bestOverlap = 0;
		int bestByOverlap = -1;
		for (int i = 0; i < screens.Length; i++)
		{
			long overlap = OverlapArea(screens[i], position, size);
			// The strict comparison keeps the earlier screen on a tie. A window that overlaps no
			// screen leaves bestByOverlap at -1 and falls through to the distance pass.
			if (overlap > bestOverlap)
			{
				bestOverlap = overlap;
				bestByOverlap = i;
			}
		}
		if (bestByOverlap >= 0) return bestByOverlap;

		long bestDistance = long.MaxValue;
		int bestByDistance = 0;
		for (int i = 0; i < screens.Length; i++)
		{
			long distance = DistanceSquared(screens[i], center);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				bestByDistance = i;
			}
		}
		return bestByDistance;
	}

	private static long OverlapArea(
		ScreenRect screen, Vector2I position, Vector2I size)
	{
		int left = Math.Max(position.X, screen.Position.X);
		int top = Math.Max(position.Y, screen.Position.Y);
		int right = Math.Min(position.X + size.X, screen.Right);
		int bottom = Math.Min(position.Y + size.Y, screen.Bottom);
		int width = right - left;
		int height = bottom - top;
		// The product is taken as long so that a large area cannot overflow int.
		return width <= 0 || height <= 0 ? 0 : (long)width * height;
	}

	private static long DistanceSquared(ScreenRect screen, Vector2I point)
	{
		// Clamping to the screen's last pixel gives the nearest point on it, so a center inside
		// the screen has distance zero.
		int x = Mathf.Clamp(point.X, screen.Position.X, Math.Max(
			screen.Position.X, screen.Right - 1));
		int y = Mathf.Clamp(point.Y, screen.Position.Y, Math.Max(
			screen.Position.Y, screen.Bottom - 1));
		long dx = (long)point.X - x;
		long dy = (long)point.Y - y;
		return dx * dx + dy * dy;
	}

	private readonly struct ScreenRect
	{
		public ScreenRect(Vector2I position, Vector2I size)
		{
			Position = position;
			Size = size;
		}

		public Vector2I Position { get; }
		public Vector2I Size { get; }
		/// <summary>
		/// Right and Bottom are exclusive edges, which Contains relies on.
		/// </summary>
		public int Right => Position.X + Size.X;
		public int Bottom => Position.Y + Size.Y;

		public bool Contains(Vector2I point)
		{
			return point.X >= Position.X && point.Y >= Position.Y
				&& point.X < Right && point.Y < Bottom;
		}
	}
}
