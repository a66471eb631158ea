using Godot;

namespace BeldeVex.UI;

/// <summary>
/// The design size the layouts are drawn for and the platform answers the UI branches on
/// (desktop mouse and windows vs. phone touch, safe area, debug log), all from the engine.
/// </summary>
public static class UiMetrics
{
    /// <summary>The project's base viewport size (display/window/size/viewport_*), the size the UI art is laid out for.</summary>
    public static Vector2I DesignSize => new(
        Mathf.Max(1, ProjectSettings.GetSetting("display/window/size/viewport_width", 1152).AsInt32()),
        Mathf.Max(1, ProjectSettings.GetSetting("display/window/size/viewport_height", 648).AsInt32()));

    /// <summary>Android / iOS: touch input, one full-screen window, the OS may pause the app.</summary>
    public static bool IsMobilePlatform() => OS.HasFeature("mobile");

    /// <summary>Windows / macOS / Linux desktop: mouse, hover hints, separate native windows.</summary>
    public static bool IsDesktopPcPlatform() => OS.HasFeature("pc") && !IsMobilePlatform();

    /// <summary>Notches and rounded corners only cut into the screen on phones.</summary>
    public static bool UseDisplaySafeAreaInsets() => IsMobilePlatform();

    /// <summary>The in-game debug log toggle is for debug builds only.</summary>
    public static bool ShouldShowDebugLogButton() => OS.HasFeature("debug");
}
