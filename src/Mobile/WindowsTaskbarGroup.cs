/*
 * Start records the scene root and sets the process's explicit taskbar identity once. Tick, called
 * repeatedly, then polls every 500 ms and makes each visible, unowned top-level window of this
 * process other than the main window owned by the main window, so that window groups under the
 * same taskbar button. Tick does nothing until Start has run on Windows.
 */
using System.Runtime.InteropServices;
using Godot;

namespace BeldeVex.Mobile;

/// <summary>
/// Windows: the client's native child windows share the main window's taskbar button (the process's
/// AppUserModelID, and each new top-level window owned by the main one). Nothing elsewhere.
/// </summary>
public static class WindowsTaskbarGroup
{
	private const string AppUserModelId = "net.beldevex.client";
	private const int GwlpHwndParent = -8;
	private const uint GwOwner = 4;
	private const ulong ScanIntervalMsec = 500;

	private static Window? _root;
	private static nint _mainWindow;
	private static ulong _nextScanMsec;

	private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

	public static void Start(SceneTree tree)
	{
		if (_root != null || !OS.HasFeature("windows"))
		{
			return;
		}

		_root = tree.Root;
		SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
	}

	public static void Tick()
	{
		// With embedded subwindows the engine opens no separate native windows, so there is
		// nothing to regroup.
		if (_root == null || _root.GuiEmbedSubwindows)
		{
			return;
		}

		ulong now = Time.GetTicksMsec();
		if (now < _nextScanMsec)
		{
			return;
		}

		_nextScanMsec = now + ScanIntervalMsec;
		// The main window handle is looked up lazily, and the scan is skipped until the process
		// reports one.
		if (_mainWindow == 0)
		{
			using var process = System.Diagnostics.Process.GetCurrentProcess();
			_mainWindow = process.MainWindowHandle;
			if (_mainWindow == 0)
			{
				return;
			}
		}

		uint ownProcess = (uint)System.Environment.ProcessId;
		EnumWindows((hWnd, _) =>
		{
			GetWindowThreadProcessId(hWnd, out uint processId);
			// Windows that already have an owner are skipped, so each window is re-owned only
			// once.
			if (processId == ownProcess && hWnd != _mainWindow && IsWindowVisible(hWnd) && GetWindow(hWnd, GwOwner) == 0)
			{
				SetWindowLongPtr(hWnd, GwlpHwndParent, _mainWindow);
			}

			return true;
		}, 0);
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(nint hWnd);

	[DllImport("user32.dll")]
	private static extern nint GetWindow(nint hWnd, uint cmd);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
	private static extern nint SetWindowLongPtr(nint hWnd, int index, nint value);
}
