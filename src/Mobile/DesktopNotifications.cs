using Godot;

namespace BeldeVex.Mobile;

/// <summary>
/// A notice on a desktop (pc) while the client is in the background: a Windows toast where one can be
/// shown, else the window asks for attention (taskbar flash / urgency hint). Nothing on mobile.
/// May be called from the background poll thread.
/// </summary>
public static class DesktopNotifications
{
	public static void Show(string title, string body)
	{
		if (!OS.HasFeature("pc"))
		{
			return;
		}

		if (WindowsToastNotifications.TryShow(title, body))
		{
			return;
		}

		Callable.From(() => DisplayServer.WindowRequestAttention()).CallDeferred();
	}
}
