/*
 * Returns the soft-keyboard height in pixels by calling a method on an Android plugin singleton,
 * which is looked up once and cached. Off Android, or without the plugin or its method, it returns
 * 0.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Reads visible soft-keyboard height from the Android AAR plugin.</summary>
internal static class AndroidKeyboardHeight
{
    const string PluginName = "DsConnectionDaemon";
    const string MethodName = "getKeyboardHeight";

    static GodotObject _plugin;
    static bool _resolved;

    public static int TryGetPixels()
    {
        if (!OS.HasFeature("android"))
            return 0;
        var plugin = Resolve();
        if (plugin == null)
            return 0;
        return plugin.Call(MethodName).AsInt32();
    }

    static GodotObject Resolve()
    {
        if (_resolved)
            return _plugin;
        // Set before the lookup so a missing plugin is searched for only once; later calls return
        // the cached null.
        _resolved = true;
        if (!Engine.HasSingleton(PluginName))
            return null;
        var plugin = Engine.GetSingleton(PluginName);
        if (plugin == null || !plugin.HasMethod(MethodName))
            return null;
        _plugin = plugin;
        return _plugin;
    }
}
