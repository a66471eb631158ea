/*
 * Platform hook that keeps the connection alive in the background, updates its shown status and
 * posts message notifications.
 */
namespace BeldeVex.Mobile;

public interface IConnectionDaemonPlatform
{
	bool IsAvailable { get; }

	void StartBackgroundKeepAlive(string title, string statusText);

	void StopBackgroundKeepAlive();

	void UpdateStatus(string title, string statusText);

	void ShowMessageNotification(string title, string body);
}
