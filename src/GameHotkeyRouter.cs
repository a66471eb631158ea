/*
 * Holds one replaceable handler; forwarding returns false when none is set or the handler declines
 * the key.
 */
using System;
using Godot;

namespace BeldeVex.UI.Hotkeys;

public static class GameHotkeyRouter
{
    public static Func<InputEventKey, Window, bool>? Handler { get; set; }

    public static bool TryForward(InputEventKey key, Window source)
    {
        return Handler?.Invoke(key, source) == true;
    }
}
