/*
 * Shows one action menu scene at a time over the game screen and removes it when it closes. Open
 * first closes any earlier menu, then loads the scene and subscribes to its Closed event. It
 * attaches the menu through the viewport overlay, or falls back to a top-most popup, and then
 * opens it at the given point. OnMenuClosed hides the popup, frees the node and clears the field.
 */
using BeldeVex.Scenes;
using BeldeVex.Scenes.ContextMenu;
using BeldeVex.Scenes.Radial;
using Godot;
using System.Collections.Generic;

namespace BeldeVex.UI;

/// <summary>
/// Поверх <see cref="GameScreen"/>: через <c>ViewportOverlayHost</c> или как popup в <c>MainLayout</c>.
/// </summary>
internal sealed class SkillActionMenuHost
{
    private const string ActionMenuScenePath = "res://scenes/actionmenu/action_menu.tscn";

    private readonly Control _owner;
    private ActionMenu? _menu;

    public SkillActionMenuHost(Control owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// A freed node counts as closed, so this checks validity before asking the menu itself.
    /// </summary>
    public bool IsOpen => _menu is not null && GodotObject.IsInstanceValid(_menu) && _menu.IsOpen;

    public void Open(Vector2 canvasGlobalCenter, IReadOnlyList<RadialMenuItem> items, RadialMenuHeader? header = null)
    {
        // Keeps at most one menu from this host open.
        Close();
        if (!ResourceLoader.Exists(ActionMenuScenePath))
        {
            GD.PushWarning($"{nameof(SkillActionMenuHost)}: сцена не найдена ({ActionMenuScenePath}).");
            return;
        }

        GameScreen? screen = GameScreen.Instance;
        if (screen is null)
        {
            GD.PushWarning($"{nameof(SkillActionMenuHost)}: {nameof(GameScreen)} недоступен.");
            return;
        }

        PackedScene scenePacked = ResourceLoader.Load<PackedScene>(ActionMenuScenePath, null, ResourceLoader.CacheMode.Reuse);
        _menu = scenePacked.Instantiate<ActionMenu>();
        _menu.Closed += OnMenuClosed;

        // If the overlay attach fails, the menu is shown as a top-most popup in the main layout.
        if (!ViewportOverlayHost.TryAttach(_owner, _menu))
        {
            screen.MainLayout.ShowTopmostPopup(_menu!);
        }

        _menu!.OpenAt(canvasGlobalCenter, items, header, false);
    }

    public void Close()
    {
        if (_menu is null || !GodotObject.IsInstanceValid(_menu))
        {
            _menu = null;
            return;
        }

        // The handler is detached first, so OnMenuClosed does not run for this menu.
        _menu.Closed -= OnMenuClosed;
        _menu.RequestClose();
    }

    private void OnMenuClosed()
    {
        if (_menu is not null && GodotObject.IsInstanceValid(_menu))
        {
            ActionMenu closing = _menu;
            GameScreen.Instance?.MainLayout.HideTopmostPopup(closing);
            // Validity is checked again after hiding, before the node is queued for deletion.
            if (GodotObject.IsInstanceValid(closing))
            {
                closing.QueueFree();
            }
        }

        _menu = null;
    }
}
