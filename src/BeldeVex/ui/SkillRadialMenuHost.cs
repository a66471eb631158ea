/*
 * Shows one radial menu at a time as a full-screen overlay on the game screen. Open loads and
 * instantiates the menu scene, subscribes to its Closed event, and positions it. When the menu
 * closes itself, OnMenuClosed frees it, clears the reference and hides the overlay.
 */
using System.Collections.Generic;
using BeldeVex.Scenes;
using BeldeVex.Scenes.Radial;
using Godot;

namespace BeldeVex.UI;

/// <summary>Полноэкранное радиальное меню в <see cref="GameScreen"/>.</summary>
internal sealed class SkillRadialMenuHost
{
    private const string RadialMenuScenePath = "res://scenes/radial/radial_menu.tscn";

    private RadialMenu? _menu;

    public bool IsOpen => _menu != null && GodotObject.IsInstanceValid(_menu) && _menu.IsOpen;

    public void Open(
        Vector2 canvasGlobalCenter,
        IReadOnlyList<RadialMenuItem> items,
        RadialMenuHeader? header = null
    )
    {
        // Any previous menu is asked to close first, so only one instance is tracked.
        Close();

        if (!ResourceLoader.Exists(RadialMenuScenePath))
        {
            GD.PushWarning("SkillRadialMenuHost: сцена не найдена (res://scenes/radial/radial_menu.tscn).");
            return;
        }

        var gameScreen = GameScreen.Instance;
        if (gameScreen == null)
        {
            GD.PushWarning("SkillRadialMenuHost: GameScreen недоступен.");
            return;
        }

        _menu = ResourceLoader.Load<PackedScene>(RadialMenuScenePath).Instantiate<RadialMenu>();
        // Subscribing before showing means a close started by the menu itself still frees it and
        // hides the overlay.
        _menu.Closed += OnMenuClosed;
        gameScreen.MainLayout.ShowOverlay(OverlayRegion.FullScreen, _menu);
        _menu.OpenAt(canvasGlobalCenter, items, header);
    }

    public void Close()
    {
        if (_menu == null || !GodotObject.IsInstanceValid(_menu))
        {
            _menu = null;
            return;
        }

        // Detaching first keeps this menu's later Closed event from reaching OnMenuClosed.
        _menu.Closed -= OnMenuClosed;
        _menu.RequestClose();
    }

    private void OnMenuClosed()
    {
        if (_menu != null && GodotObject.IsInstanceValid(_menu))
        {
            _menu.QueueFree();
        }

        _menu = null;
        // GameScreen may already be gone at this point, so the overlay is hidden only if it still
        // exists.
        GameScreen.Instance?.MainLayout.HideOverlay(OverlayRegion.FullScreen);
    }
}
