/*
 * Turns a chat key press into a ChatInputShortcut. Enter with Ctrl, Shift or Alt maps to a send
 * route, and Ctrl with a digit from 1 to 6 maps to a tab index.
 */
using Godot;
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>
/// Result of TryMatch: SwitchTab goes with TabIndex and Send goes with Route. The default value
/// means no shortcut.
/// </summary>
public readonly struct ChatInputShortcut
{
    public bool SwitchTab { get; init; }
    public int TabIndex { get; init; }
    public bool Send { get; init; }
    public ChatSendRoute Route { get; init; }
    public bool Swallow { get; init; }
}

// Atajos de teclado del chat: ctrl+N cambia de pestaña; Enter con
// modificadores elige la ruta de envio.
public static class ChatInputShortcuts
{
    public static bool TryMatch(InputEventKey key, out ChatInputShortcut shortcut)
    {
        shortcut = default;
        // Key releases and auto-repeat never match, so holding a key down triggers a shortcut only
        // once.
        if (!key.Pressed || key.Echo)
        {
            return false;
        }

        // Falls back to the physical key when no logical keycode is set.
        Key code = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
        // Enter is checked before the modifier filter below, so it accepts any mix of Ctrl, Shift
        // and Alt. Meta plays no part in the Enter mapping.
        if (code is Key.Enter or Key.KpEnter)
        {
            return TryMatchEnter(key, out shortcut);
        }

        // Tab switching needs Ctrl alone. Ctrl+Shift+2, for instance, returns false.
        if (!key.CtrlPressed || key.ShiftPressed || key.AltPressed || key.MetaPressed)
        {
            return false;
        }

        if (!TryTabIndex(code, out int tabIndex))
        {
            return false;
        }

        shortcut = new ChatInputShortcut { SwitchTab = true, TabIndex = tabIndex };
        return true;
    }

    static bool TryMatchEnter(InputEventKey key, out ChatInputShortcut shortcut)
    {
        shortcut = default;

        int route = ResolveEnterRoute(key.CtrlPressed, key.ShiftPressed, key.AltPressed);
        if (route == 0)
        {
            return false;
        }

        if (route < 0)
        {
            shortcut = new ChatInputShortcut { Swallow = true };
            return true;
        }

        shortcut = new ChatInputShortcut { Send = true, Route = (ChatSendRoute)route };
        return true;
    }

    // 0 = no hay atajo (Enter pelado, que envia el LineEdit solo).
    static int ResolveEnterRoute(bool ctrl, bool shift, bool alt)
    {
        // Each of the seven non-empty Ctrl/Shift/Alt combinations gets its own value from 1 to 7,
        // which TryMatchEnter casts to ChatSendRoute.
        if (ctrl)
        {
            if (shift)
            {
                if (!alt)
                {
                    return 6; // ctrl+shift
                }

                return 7; // ctrl+shift+alt
            }
            if (alt)
            {
                return 3; // ctrl+alt
            }

            return 1; // ctrl
        }
        if (shift)
        {
            if (!alt)
            {
                return 2; // shift
            }

            return 5; // shift+alt
        }
        if (alt)
        {
            return 4; // alt
        }

        return 0;
    }

    static bool TryTabIndex(Key code, out int tabIndex)
    {
        // Top-row and keypad digits map the same way, with 1 to 6 giving tabs 0 to 5.
        tabIndex = code switch
        {
            Key.Key1 or Key.Kp1 => 0,
            Key.Key2 or Key.Kp2 => 1,
            Key.Key3 or Key.Kp3 => 2,
            Key.Key4 or Key.Kp4 => 3,
            Key.Key5 or Key.Kp5 => 4,
            Key.Key6 or Key.Kp6 => 5,
            _ => -1,
        };
        return tabIndex >= 0;
    }
}
