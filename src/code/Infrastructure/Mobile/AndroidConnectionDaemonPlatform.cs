using Godot;

namespace BeldeVex.Mobile;

/// <summary>
/// The Android foreground service and notifications, through the client's Android plugin
/// (engine singleton <c>DsConnectionDaemon</c>). Unavailable on other platforms.
/// </summary>
public sealed class AndroidConnectionDaemonPlatform : IConnectionDaemonPlatform
{
	private const string PluginName = "DsConnectionDaemon";

	private readonly GodotObject? _plugin;

	public AndroidConnectionDaemonPlatform()
	{
		if (OS.HasFeature("android") && Engine.HasSingleton(PluginName))
		{
			_plugin = Engine.GetSingleton(PluginName);
		}
	}

	public bool IsAvailable => _plugin != null;

	public void StartBackgroundKeepAlive(string title, string statusText)
	{
		_plugin?.Call("startKeepAlive", title, statusText);
	}

	public void StopBackgroundKeepAlive()
	{
		_plugin?.Call("stopKeepAlive");
	}

	public void UpdateStatus(string title, string statusText)
	{
		_plugin?.Call("updateStatus", title, statusText);
	}

	public void ShowMessageNotification(string title, string body)
	{
		_plugin?.Call("showMessageNotification", title, body);
	}
}
