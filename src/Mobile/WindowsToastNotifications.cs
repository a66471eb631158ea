/*
 * Sets a one-time initialization flag only on Windows; elsewhere the flag stays unset. TryShow
 * returns false on every platform as written.
 */
using Godot;

namespace BeldeVex.Mobile;

public static class WindowsToastNotifications
{
	private const string AppName = "BeldeVex";
	private const string AppUserModelId = "net.beldevex.client";
	private static bool _initialized;

	public static void EnsureInitialized()
	{
		if (_initialized || !OS.HasFeature("windows"))
		{
			return;
		}

		_initialized = true;
	}

	public static bool TryShow(string title, string body)
	{
		if (!OS.HasFeature("windows"))
		{
			return false;
		}

		return false;
	}
}
