/*
 * Pads its content by a fixed padding plus the display safe-area insets, and recomputes those
 * margins when the viewport size, the window size or, on mobile, app focus changes. Every trigger
 * goes through a deferred call to ApplySafeAreaMarginsNow, so the work runs after the current
 * frame's layout instead of inside the signal or notification. _Ready joins a group and subscribes
 * to the viewport's SizeChanged event. _ExitTree unsubscribes, guided by a flag that records
 * whether that subscription happened. Applying margins also asks the game screen, when one exists,
 * to refresh its layout.
 */
using Godot;
using BeldeVex.Scenes;

namespace BeldeVex.UI;

/// <summary>
/// Content inset that respects device display safe area (cutouts / gesture bars).
/// Content padding adds on top of <see cref="SafeAreaHelper.GetInsets"/>.
/// </summary>
public partial class SafeAreaMarginContainer : MarginContainer
{
    public const string GroupName = "safe_area_margin";

    [Export]
    public int ContentPadding { get; set; }

    /// <summary>
    /// Records whether _Ready subscribed, so _ExitTree only removes a handler it actually added.
    /// </summary>
    private bool _viewportSizeChangedHooked;

    public override void _Ready()
    {
        AddToGroup(GroupName);

        var viewport = GetViewport();

        if (viewport != null)
        {
            viewport.SizeChanged += OnViewportSizeChanged;
            _viewportSizeChangedHooked = true;
        }

        // CallDeferred: first-frame viewport/window_inset values can be stale (especially mobile).
        CallDeferred(nameof(ApplySafeAreaMarginsNow));
    }

    public override void _ExitTree()
    {
        if (_viewportSizeChangedHooked)
        {
            var viewport = GetViewport();

            if (viewport != null)
            {
                viewport.SizeChanged -= OnViewportSizeChanged;
            }

            _viewportSizeChangedHooked = false;
        }

        base._ExitTree();
    }

    /// <summary>Re-apply safe-area margins after layout settles (e.g. web notch).</summary>
    public void RefreshSafeAreaMargins()
    {
        CallDeferred(nameof(ApplySafeAreaMarginsNow));
    }

    /// <summary>Public for CallDeferred (private methods are not always invokable via Callable).</summary>
    public void ApplySafeAreaMarginsNow()
    {
        ApplySafeAreaMargins();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMSizeChanged)
        {
            CallDeferred(nameof(ApplySafeAreaMarginsNow));
            return;
        }

        if (UiMetrics.IsMobilePlatform() && what == NotificationApplicationFocusIn)
        {
            CallDeferred(nameof(ApplySafeAreaMarginsNow));
        }
    }

    private void OnViewportSizeChanged()
    {
        CallDeferred(nameof(ApplySafeAreaMarginsNow));
    }

    private int ResolveContentPadding()
    {
        if (ContentPadding > 0)
        {
            return ContentPadding;
        }

        // A zero or negative ContentPadding falls back to 12 on every platform.
        return UiMetrics.IsMobilePlatform() ? 12 : 12;
    }

    private void ApplySafeAreaMargins()
    {
        if (!IsInsideTree())
        {
            return;
        }

        var vp = GetViewportRect().Size;

        // A viewport with no size would give meaningless margins, so this pass is skipped and a
        // later trigger retries.
        if (vp.X < 1f || vp.Y < 1f)
        {
            return;
        }

        int pad = ResolveContentPadding();
        var safeArea = SafeAreaHelper.GetInsets(this);

        // Each side is padding plus that side's inset: with pad 12 and a top inset of 30, the top
        // margin becomes 42.
        AddThemeConstantOverride("margin_left", pad + safeArea.Left);
        AddThemeConstantOverride("margin_top", pad + safeArea.Top);
        AddThemeConstantOverride("margin_right", pad + safeArea.Right);
        AddThemeConstantOverride("margin_bottom", pad + safeArea.Bottom);

        // Once the overrides are set, the minimum size is recomputed and the children are
        // re-sorted so the new margins take effect.
        UpdateMinimumSize();
        QueueSort();

        GameScreen.Instance?.QueueRefreshMainScreenLayout();
    }
}
