/*
 * Keeps one client per Windows session through a named mutex that is created owned at startup. A
 * second process finds the name taken, drops its handle and quits, and Release frees the first
 * process's ownership on shutdown.
 */
using Godot;

namespace BeldeVex.Mobile;

/// <summary>One running client per Windows session: a second start quits at once. Nothing elsewhere.</summary>
public static class WindowsAppInstanceGuard
{
	private const string MutexName = @"Local\net.beldevex.client";
	private static System.Threading.Mutex? _mutex;

	public static void EnsureSingleInstance()
	{
		if (_mutex != null || !OS.HasFeature("windows"))
		{
			return;
		}

		var mutex = new System.Threading.Mutex(true, MutexName, out bool createdNew);
		if (createdNew)
		{
			_mutex = mutex;
			return;
		}

		mutex.Dispose();
		GD.PrintErr("BeldeVex is already running.");
		(Engine.GetMainLoop() as SceneTree)?.Quit();
	}

	public static void Release()
	{
		if (_mutex == null)
		{
			return;
		}

		// Only the thread that created the mutex owns it, so Release must run on that thread.
		_mutex.ReleaseMutex();
		_mutex.Dispose();
		_mutex = null;
	}
}
