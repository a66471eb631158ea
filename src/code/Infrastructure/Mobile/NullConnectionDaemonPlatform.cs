/*
 * A do-nothing IConnectionDaemonPlatform that reports itself unavailable and ignores every
 * keep-alive, status and notification call, so callers need no null checks.
 */
namespace BeldeVex.Mobile;

/// <summary>No background service: platforms without the Android plugin.</summary>
public sealed class NullConnectionDaemonPlatform : IConnectionDaemonPlatform
{
	public static NullConnectionDaemonPlatform Instance { get; } = new();

	/// <summary>
	/// Private, so Instance is the only object of this type.
	/// </summary>
	private NullConnectionDaemonPlatform()
	{
	}

	public bool IsAvailable => false;

	public void StartBackgroundKeepAlive(string title, string statusText)
	{
	}

	public void StopBackgroundKeepAlive()
	{
	}

	public void UpdateStatus(string title, string statusText)
	{
	}

	public void ShowMessageNotification(string title, string body)
	{
	}
}
