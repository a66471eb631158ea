/*
 * Called every frame with the frame time, it counts down a two-second timer. When the timer
 * expires, it walks the visible top-level windows through the Win32 enumeration API and matches
 * their titles case-insensitively against a few auto-clicker names; a match makes the owner's
 * scene tree quit.
 */
using System.Runtime.InteropServices;
using System.Text;
using Godot;

namespace BeldeVex.Mobile;

/// <summary>
/// Windows: every few seconds looks for an open auto-clicker window and closes the client while one runs.
/// Nothing elsewhere.
/// </summary>
public static class WindowsClickerWindowGuard
{
	private const double ScanIntervalSeconds = 2.0;
	private static readonly string[] ClickerTitles = ["auto clicker", "autoclicker", "auto-clicker"];

	/// <summary>
	/// Starts at zero, so the first Tick scans at once.
	/// </summary>
	private static double _untilScan;

	private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

	public static void Tick(double delta, Node owner)
	{
		if (!OS.HasFeature("windows"))
		{
			return;
		}

		_untilScan -= delta;
		if (_untilScan > 0)
		{
			return;
		}

		_untilScan = ScanIntervalSeconds;
		string? clicker = FindClickerWindow();
		// A match is ignored while the owner node is outside the tree, since GetTree needs the
		// node inside it.
		if (clicker == null || !owner.IsInsideTree())
		{
			return;
		}

		GD.PrintErr($"Auto-clicker window open ({clicker}): closing the client.");
		owner.GetTree().Quit();
	}

	private static string? FindClickerWindow()
	{
		string? found = null;
		var title = new StringBuilder(256);
		EnumWindows((hWnd, _) =>
		{
			if (!IsWindowVisible(hWnd))
			{
				return true;
			}

			title.Clear();
			GetWindowText(hWnd, title, title.Capacity);
			string text = title.ToString();
			foreach (string clicker in ClickerTitles)
			{
				if (text.Contains(clicker, System.StringComparison.OrdinalIgnoreCase))
				{
					found = text;
					// Returning false stops the enumeration at the first match.
					return false;
				}
			}

			return true;
		}, 0);
		return found;
	}

	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(nint hWnd);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);
}
