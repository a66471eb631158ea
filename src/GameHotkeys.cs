/*
 * Describes one key-to-action binding and the default binding list, none of which uses modifiers
 * or arguments.
 */
using Godot;

namespace BeldeVex.UI.Hotkeys;

/// <summary>Одно игровое действие на горячей клавише.</summary>
public readonly struct GameHotkeyBinding
{
    public GameHotkeyId Id { get; init; }

    public Key PhysicalKey { get; init; }

    public KeyModifierMask Modifiers { get; init; }

    /// <summary>Аргумент для обработчика (например слот 1…).</summary>
    public int Argument { get; init; }

    /// <summary>Не срабатывать на <see cref="InputEventKey.Echo"/>.</summary>
    public bool IgnoreEcho { get; init; }

    public bool Matches(InputEventKey keyEvent)
    {
        // Modifiers must match exactly, so a binding with no modifiers does not fire while Shift
        // or Ctrl is held.
        if (keyEvent.GetModifiersMask() != Modifiers)
        {
            return false;
        }

        // A match needs either the layout-dependent keycode or the physical keycode to equal the
        // stored key.
        return keyEvent.Keycode == PhysicalKey || keyEvent.PhysicalKeycode == PhysicalKey;
    }
}

/// <summary>Назначение клавиш по умолчанию.</summary>
public static class GameHotkeyDefaults
{
    /// <summary>
    /// These defaults leave Argument at 0 and IgnoreEcho false, so holding a key repeats its
    /// action.
    /// </summary>
    public static readonly GameHotkeyBinding[] Bindings =
    [
        new() { Id = GameHotkeyId.MoveForward, PhysicalKey = Key.Up },
        new() { Id = GameHotkeyId.MoveBack, PhysicalKey = Key.Down },
        new() { Id = GameHotkeyId.MoveLeft, PhysicalKey = Key.Left },
        new() { Id = GameHotkeyId.MoveRight, PhysicalKey = Key.Right },
        new() { Id = GameHotkeyId.MoveUp, PhysicalKey = Key.Pageup },
        new() { Id = GameHotkeyId.MoveDown, PhysicalKey = Key.Pagedown },
        new() { Id = GameHotkeyId.NextTarget, PhysicalKey = Key.Quoteleft },
    ];
}
