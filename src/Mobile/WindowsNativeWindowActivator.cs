/*
 * Remembers the process's main window handle once it exists. Later it restores that window if
 * minimized and asks Windows to bring it to the foreground, returning whether that request
 * succeeded.
 */
using System.Runtime.InteropServices;
using Godot;

namespace BeldeVex.Mobile;

/// <summary>Brings the client's main window to the front on Windows (e.g. from a notification). Nothing elsewhere.</summary>
public static class WindowsNativeWindowActivator
{
	private const int SwRestore = 9;
	private static nint _mainWindow;

	public static void CacheMainWindowHandle()
	{
		if (!OS.HasFeature("windows"))
		{
			return;
		}

		using var process = System.Diagnostics.Process.GetCurrentProcess();
		nint handle = process.MainWindowHandle;
		// A zero handle means there is no main window yet; an earlier cached handle is kept.
		if (handle != 0)
		{
			_mainWindow = handle;
		}
	}

	public static bool TryActivateMainWindow()
	{
		// Without a cached handle nothing is attempted.
		if (_mainWindow == 0 || !OS.HasFeature("windows"))
		{
			return false;
		}

		if (IsIconic(_mainWindow))
		{
			ShowWindow(_mainWindow, SwRestore);
		}

		return SetForegroundWindow(_mainWindow);
	}

	[DllImport("user32.dll")]
	private static extern bool IsIconic(nint hWnd);

	[DllImport("user32.dll")]
	private static extern bool ShowWindow(nint hWnd, int nCmdShow);

	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(nint hWnd);
}
