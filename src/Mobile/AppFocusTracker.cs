namespace BeldeVex.Mobile;

/// <summary>
/// Whether the app window is in the background (focus lost or paused by the OS). Set by the keep-alive
/// daemon from engine notifications; read from the main thread and the background poll thread.
/// </summary>
public static class AppFocusTracker
{
	private static volatile bool _inBackground;

	public static bool IsInBackground => _inBackground;

	public static void SetInBackground(bool inBackground)
	{
		_inBackground = inBackground;
	}
}
