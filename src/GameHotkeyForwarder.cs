#nullable enable
using Godot;

namespace BeldeVex.UI.Hotkeys;

/// <summary>
/// Пересылает необработанные нажатия клавиш (кроме Escape) через <see cref="GameHotkeyRouter"/>
/// вместе с окном этого узла; при успешной обработке помечает ввод как обработанный.
/// </summary>
public partial class GameHotkeyForwarder : Node
{
    public const string NodeName = "GameHotkeyForwarder";

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is not InputEventKey key || !key.Pressed)
        {
            return;
        }

        if (key.Keycode == Key.Escape || key.PhysicalKeycode == Key.Escape)
        {
            return;
        }

        Window? window = GetWindow();
        if (window == null)
        {
            return;
        }

        if (!GameHotkeyRouter.TryForward(key, window))
        {
            return;
        }

        GetViewport().SetInputAsHandled();
    }
}
