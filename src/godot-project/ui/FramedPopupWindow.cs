using System;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.UI;

/// <summary>Shared policy for floating popup windows: modal flags, borderless
/// chrome, viewport-clamped centering and the shared frame shell.</summary>
public static class FramedPopupWindow
{
	/// <summary>Always exclusive. With native desktop windows the window is
	/// always transient; otherwise it is kept on top and made transient when
	/// requested. Safe to call before the window is mounted.</summary>
	public static void ApplyModal(Window window, bool transient = true)
	{
		window.Exclusive = true;
		if (DesktopNativeWindows.Enabled)
		{
			window.Transient = true;
			return;
		}
		window.AlwaysOnTop = true;
		if (transient)
		{
			window.Transient = true;
		}
	}

	public static void ApplyChrome(Window window)
	{
		window.Borderless = true;
		window.Transparent = false;
		window.TransparentBg = false;
		window.Title = "";
		window.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
		window.ContentScaleSize = Vector2I.Zero;
		window.ContentScaleFactor = 1f;
	}

	public static Vector2I ClampToViewport(int width, int height, Viewport viewport)
	{
		var screenSize = viewport != null
			? viewport.GetVisibleRect().Size
			: (Vector2)UiMetrics.DesignSize;
		if (screenSize.X <= 1f || screenSize.Y <= 1f)
		{
			return new Vector2I(Math.Max(1, width), Math.Max(1, height));
		}
		var maxWidth = Math.Max(1, Mathf.FloorToInt(screenSize.X * 0.96f));
		var maxHeight = Math.Max(1, Mathf.FloorToInt(screenSize.Y * 0.96f));
		return new Vector2I(
			Mathf.Clamp(width, 1, maxWidth),
			Mathf.Clamp(height, 1, maxHeight));
	}

	public static Vector2I FitToViewportKeepingAspect(int width, int height, Viewport viewport)
	{
		var fitted = ClampToViewport(width, height, viewport);
		if (width < 1 || height < 1)
		{
			return fitted;
		}
		var aspect = (float)width / height;
		var fittedAspect = (float)fitted.X / Math.Max(1, fitted.Y);
		if (fittedAspect > aspect)
		{
			fitted.X = Math.Max(1, Mathf.RoundToInt(fitted.Y * aspect));
		}
		else if (fittedAspect < aspect)
		{
			fitted.Y = Math.Max(1, Mathf.RoundToInt(fitted.X / aspect));
		}
		return fitted;
	}

	public static void PopupCenteredClamped(Window window, int width, int height)
	{
		ApplyChrome(window);
		var scale = PortraitUi.WindowContentScale;
		var scaledWidth = Math.Max(1, Mathf.RoundToInt(width * scale));
		var scaledHeight = Math.Max(1, Mathf.RoundToInt(height * scale));
		var size = FitToViewportKeepingAspect(scaledWidth, scaledHeight, window.GetTree()?.Root);
		window.MinSize = size;
		window.Size = size;
		window.PopupCentered(size);
	}

	/// <summary>Makes the window chromeless and fills it with the shared frame
	/// shell. The caller adds content through the returned shell.</summary>
	public static PopupFrameShell Mount(Window window, string title)
	{
		ApplyChrome(window);
		var shell = new PopupFrameShell();
		shell.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		// Install the shared control skins before the shell enters the tree
		// so every dialog button receives the same styles.
		GameButtonTheme.Install(shell);
		window.AddChild(shell);
		shell.SetTitle(title);
		shell.CallDeferred(SlidePanelShell.MethodName.RefreshLayout);
		window.VisibilityChanged += () => OnWindowVisibilityChanged(window, shell);
		Callable.From(() =>
		{
			ApplyChrome(window);
		}).CallDeferred();
		return shell;
	}

	private static void OnWindowVisibilityChanged(Window window, PopupFrameShell shell)
	{
		if (!GodotObject.IsInstanceValid(window) || !window.Visible)
		{
			return;
		}
		ApplyChrome(window);
		if (GodotObject.IsInstanceValid(shell))
		{
			shell.CallDeferred(SlidePanelShell.MethodName.RefreshLayout);
		}
	}
}
