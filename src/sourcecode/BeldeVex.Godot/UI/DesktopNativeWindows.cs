/*
 * Enables native OS child windows only on desktop PC platforms and starts taskbar grouping there;
 * every other platform embeds subwindows instead.
 */
using BeldeVex.Mobile;
using Godot;

namespace BeldeVex.UI;

/// <summary>Desktop-only native child windows.</summary>
public static class DesktopNativeWindows
{
    public static bool Enabled { get; private set; }

    public static void Enable()
    {
        // Without a SceneTree main loop, nothing changes and Enabled stays false.
        if (Engine.GetMainLoop() is not SceneTree tree)
            return;

        if (UiMetrics.IsMobilePlatform() || !UiMetrics.IsDesktopPcPlatform())
        {
            tree.Root.GuiEmbedSubwindows = true;
            return;
        }

        tree.Root.GuiEmbedSubwindows = false;
        Enabled = true;
        WindowsTaskbarGroup.Start(tree);
    }
}
