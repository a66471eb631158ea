/*
 * On mobile platforms, this class watches the display through three channels: the viewport's
 * SizeChanged signal, the DisplayServer orientation signal, and a repeating poll timer. It stores
 * the last safe area, orientation, viewport size and screen size it saw, and reports the aspect it
 * infers to LoginScreenLayout as 1 (taller than wide) or 2. When something differs, it defers a
 * refresh that reapplies safe-area margins, queues a layout pass on the current scene, and
 * re-centers visible exclusive windows. Orientation or size changes also start a chain of short
 * follow-up refreshes that ends when the viewport has settled or the tries run out. On other
 * platforms it only forces the main window opaque.
 */
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Autoload;

/// <summary>
/// Refreshes layout when rotation or orientation changes.
/// </summary>
public partial class ScreenFlipController : Node
{
	/// <summary>
	/// Each follow-up fires this long after the previous one; a full chain is FollowupTries + 1
	/// runs, 9 × 0.12 = 1.08 seconds.
	/// </summary>
	private const double FollowupSeconds = 0.12;
	private const int FollowupTries = 8;
	private const double PollIntervalSeconds = 0.35;

	/// <summary>
	/// -1 is not one of Godot's ScreenOrientation values, so any real reading counts as a change.
	/// </summary>
	private DisplayServer.ScreenOrientation _lastOrientation = (DisplayServer.ScreenOrientation)(-1);
	private Rect2I _lastDisplaySafeArea;
	private Vector2 _lastViewportSize;
	private Vector2I _lastScreenSize;
	private bool _orientationHooked;
	/// <summary>
	/// The size seen at the previous settle check; zero means there is no candidate, so the next
	/// check cannot count as stable.
	/// </summary>
	private Vector2 _settledViewportSize;
	/// <summary>
	/// Lets re-centering run once per distinct viewport size rather than on every refresh.
	/// </summary>
	private Vector2 _lastRecenteredSize;
	private int _followupsLeft;
	/// <summary>
	/// Keeps at most one SceneTreeTimer pending; calling BeginFollowups while one is pending only
	/// refills the counter.
	/// </summary>
	private bool _followupArmed;
	private bool _viewportSizeChangedHooked;
	private Timer _pollTimer;

	public override void _Ready()
	{
		if (!IsMobilePlatform())
		{
			EnsureMainWindowOpaque();
			return;
		}

		var viewport = GetViewport();
		if (viewport != null)
		{
			_lastViewportSize = viewport.GetVisibleRect().Size;
			viewport.SizeChanged += OnViewportSizeChanged;
			_viewportSizeChangedHooked = true;
		}

		_pollTimer = new Timer
		{
			WaitTime = PollIntervalSeconds,
			Autostart = true,
			OneShot = false,
		};
		_pollTimer.Timeout += OnPollDisplayState;
		AddChild(_pollTimer);

		_lastDisplaySafeArea = SafeAreaHelper.GetDisplaySafeArea();
		_lastOrientation = DisplayServer.ScreenGetOrientation();
		_lastScreenSize = DisplayServer.ScreenGetSize();
		// Seeds LoginScreenLayout from the screen's aspect before any change event arrives.
		NoteScreenOrientation(_lastScreenSize);
		DisplayServer.OrientationChanged += OnDeviceOrientationChanged;
		_orientationHooked = true;
		// Starts the follow-up chain at launch, so the layout is refreshed repeatedly even without
		// a change event.
		BeginFollowups();
		CallDeferred(MethodName.RefreshUiAfterDisplayChange);
	}

	public override void _ExitTree()
	{
		// Unhooks only what _Ready hooked; on desktop these flags stay false and nothing is
		// removed.
		if (_viewportSizeChangedHooked)
		{
			var viewport = GetViewport();
			if (viewport != null)
				viewport.SizeChanged -= OnViewportSizeChanged;
			_viewportSizeChangedHooked = false;
		}

		if (_pollTimer != null)
			_pollTimer.Timeout -= OnPollDisplayState;

		if (!_orientationHooked)
			return;
		DisplayServer.OrientationChanged -= OnDeviceOrientationChanged;
		_orientationHooked = false;
	}

	public override void _Notification(int what)
	{
		if (!IsMobilePlatform())
			return;
		// Polling pauses while the app is in the background; on return it restarts and runs one
		// deferred poll to catch changes made meanwhile.
		if (what == NotificationApplicationFocusOut)
		{
			_pollTimer?.Stop();
			return;
		}

		if (what == NotificationApplicationFocusIn)
		{
			_pollTimer?.Start();
			CallDeferred(MethodName.OnPollDisplayState);
		}
	}

	private void OnPollDisplayState()
	{
		var changed = false;
		var deviceOrientationChanged = false;

		var safeArea = SafeAreaHelper.GetDisplaySafeArea();
		if (safeArea != _lastDisplaySafeArea)
		{
			_lastDisplaySafeArea = safeArea;
			changed = true;
		}

		var orientation = DisplayServer.ScreenGetOrientation();
		if (orientation != _lastOrientation)
		{
			_lastOrientation = orientation;
			_settledViewportSize = Vector2.Zero;
			changed = true;
			deviceOrientationChanged = true;
		}

		var viewport = GetViewport();
		var viewportSize = viewport?.GetVisibleRect().Size ?? Vector2.Zero;
		// Sizes of 1 or less are ignored, including the zero used when there is no viewport.
		if (viewportSize.X > 1f && !viewportSize.IsEqualApprox(_lastViewportSize))
		{
			_lastViewportSize = viewportSize;
			NoteViewportOrientation(viewportSize);
			_settledViewportSize = Vector2.Zero;
			changed = true;
			deviceOrientationChanged = true;
		}

		var screenSize = DisplayServer.ScreenGetSize();
		if (screenSize.X > 1 && screenSize != _lastScreenSize)
		{
			_lastScreenSize = screenSize;
			NoteScreenOrientation(screenSize);
			_settledViewportSize = Vector2.Zero;
			changed = true;
			deviceOrientationChanged = true;
		}

		if (!changed)
			return;

		// A change to the safe area alone refreshes once but starts no follow-ups.
		CallDeferred(MethodName.RefreshUiAfterDisplayChange);
		if (deviceOrientationChanged)
			BeginFollowups();
	}

	private void OnViewportSizeChanged()
	{
		var viewport = GetViewport();
		if (viewport == null)
			return;
		var current = viewport.GetVisibleRect().Size;
		if (current.IsEqualApprox(_lastViewportSize))
			return;
		_lastViewportSize = current;
		NoteViewportOrientation(current);
		// The safe area is resampled here so the next poll does not report it as a second change.
		_lastDisplaySafeArea = SafeAreaHelper.GetDisplaySafeArea();
		_settledViewportSize = Vector2.Zero;
		CallDeferred(MethodName.RefreshUiAfterDisplayChange);
		BeginFollowups();
	}

	private void BeginFollowups()
	{
		_followupsLeft = FollowupTries;
		_settledViewportSize = Vector2.Zero;
		ArmFollowup();
	}

	private void ArmFollowup()
	{
		if (_followupArmed)
			return;
		var tree = GetTree();
		if (tree == null)
			return;
		_followupArmed = true;
		tree.CreateTimer(FollowupSeconds).Timeout += OnFollowup;
	}

	private void OnFollowup()
	{
		_followupArmed = false;
		// The tree timer can outlive this node, so a freed instance does nothing.
		if (!IsInstanceValid(this))
			return;

		// Resyncing every stored value keeps the next poll from treating the settled state as a
		// new change and restarting the chain.
		_lastDisplaySafeArea = SafeAreaHelper.GetDisplaySafeArea();
		_lastOrientation = DisplayServer.ScreenGetOrientation();
		_lastScreenSize = DisplayServer.ScreenGetSize();
		NoteScreenOrientation(_lastScreenSize);
		var viewport = GetViewport();
		NoteViewportOrientation(viewport?.GetVisibleRect().Size ?? Vector2.Zero);
		RefreshUiAfterDisplayChange();

		// Runs continue while tries remain and the viewport has not settled; with 8 tries the last
		// run happens at count 0.
		if (_followupsLeft <= 0 || ViewportSettled())
			return;
		_followupsLeft--;
		ArmFollowup();
	}

	/// <summary>
	/// Returns true only on the second consecutive check that sees the same size matching the
	/// device; e.g. 720×1600 with device 1 stores on the first call, then returns true on the next.
	/// </summary>
	private bool ViewportSettled()
	{
		var viewport = GetViewport();
		if (viewport == null)
			return false;
		var size = viewport.GetVisibleRect().Size;
		if (size.X < 2f || size.Y < 2f)
			return false;
		if (!ViewportMatchesDevice(size))
		{
			_settledViewportSize = Vector2.Zero;
			return false;
		}

		var stable = size.IsEqualApprox(_settledViewportSize);
		_settledViewportSize = size;
		return stable;
	}

	private void OnDeviceOrientationChanged(long orientation)
	{
		var mode = (int)orientation;
		// Only modes 1 and 2 are accepted, and a mode equal to the one already recorded is
		// ignored.
		if (mode != 1 && mode != 2)
			return;
		if (mode == LoginScreenLayout.DeviceOrientation)
			return;
		LoginScreenLayout.NoteDeviceOrientation(mode);
		_settledViewportSize = Vector2.Zero;
		CallDeferred(MethodName.RefreshUiAfterDisplayChange);
		BeginFollowups();
	}

	private void NoteScreenOrientation(Vector2I screen)
	{
		// Degenerate or square screens imply no orientation; 1080×2400 records 1.
		if (screen.X <= 1 || screen.Y <= 1 || screen.X == screen.Y)
			return;
		LoginScreenLayout.NoteDeviceOrientation(
			screen.Y > screen.X ? 1 : 2);
	}

	private static void NoteViewportOrientation(Vector2 size)
	{
		if (size.X < 2f || size.Y < 2f || Mathf.Abs(size.X - size.Y) < 2f)
			return;
		// A viewport of about 1280 by 720 records nothing.
		if (Mathf.Abs(size.X - 1280f) < 2f
			&& Mathf.Abs(size.Y - 720f) < 2f)
		{
			return;
		}
		LoginScreenLayout.NoteDeviceOrientation(
			size.Y > size.X ? 1 : 2);
	}

	private bool ViewportMatchesDevice(Vector2 size)
	{
		// Portrait needs height to exceed width by more than one pixel.
		var portrait = size.Y > size.X + 1f;
		var device = LoginScreenLayout.DeviceOrientation;
		if (device == 1)
			return portrait;
		if (device == 2)
			return !portrait;
		// With no recorded device orientation, the last screen size decides; degenerate or square
		// screens accept any size.
		var screen = _lastScreenSize;
		if (screen.X <= 1 || screen.Y <= 1 || screen.X == screen.Y)
			return true;
		return (screen.Y > screen.X) == portrait;
	}

	private void RefreshUiAfterDisplayChange()
	{
		RefreshSafeAreaMargins();
		RefreshActiveScreenLayout();

		var viewport = GetViewport();
		var size = viewport?.GetVisibleRect().Size ?? Vector2.Zero;
		// Skips re-centering for degenerate sizes or a size already handled.
		if (size.X <= 1f || size.Y <= 1f || size.IsEqualApprox(_lastRecenteredSize))
			return;
		_lastRecenteredSize = size;
		RecenterEmbeddedWindows();
	}

	private static void RecenterEmbeddedWindows()
	{
		if (Engine.GetMainLoop() is not SceneTree tree || tree.CurrentScene == null)
			return;
		RecenterEmbeddedWindows(tree.CurrentScene, tree.Root);
	}

	private static void RecenterEmbeddedWindows(Node node, Window root)
	{
		foreach (var child in node.GetChildren())
		{
			// A PopupMenu is skipped together with its subtree, because continue comes before the
			// recursion.
			if (child is not { } control || !GodotObject.IsInstanceValid(control) || control is PopupMenu)
				continue;

			// PopupCentered at the window's current size moves it to the centre; the root window
			// is never moved.
			if (control is Window window && window.Exclusive && window.Visible && window != root)
			{
				var winSize = window.Size;
				if (winSize.X > 1 && winSize.Y > 1)
					window.PopupCentered(winSize);
			}
			RecenterEmbeddedWindows(control, root);
		}
	}

	private static bool IsMobilePlatform()
	{
		return BeldeVex.UI.UiMetrics.IsMobilePlatform();
	}

	private static void RefreshSafeAreaMargins()
	{
		if (Engine.GetMainLoop() is not SceneTree tree)
			return;
		foreach (var node in tree.GetNodesInGroup("safe_area_margin"))
		{
			// Only group members of this container type are refreshed.
			if (node is BeldeVex.UI.SafeAreaMarginContainer container)
				container.ApplySafeAreaMarginsNow();
		}
	}

	private static void RefreshActiveScreenLayout()
	{
		var scene = (Engine.GetMainLoop() as SceneTree)?.CurrentScene;
		// Only these two scene types get a layout pass; other scenes get margins and re-centering
		// only.
		switch (scene)
		{
			case BeldeVex.Scenes.GameScreen gameScreen:
				gameScreen.QueueRefreshMainScreenLayout();
				break;
			case BeldeVex.Scenes.LoginScreen loginScreen:
				loginScreen.QueueRefreshOrientationLayout();
				break;
		}
	}

	private static void EnsureMainWindowOpaque()
	{
		var root = (Engine.GetMainLoop() as SceneTree)?.Root;
		if (root == null)
			return;
		// Clears both window properties and the display server flag.
		root.Transparent = false;
		root.TransparentBg = false;
		DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Transparent, false);
	}
}
