/*
 * Keeps at most one radial ActionMenu open for a catalog row. Open closes any previous menu and
 * checks that the scene and main layout exist and that there are items or a header. It then
 * instantiates the menu, mounts it in the owner's SubViewport or, failing that, in the layout's
 * topmost popup layer, and opens it at the given point. When the menu reports Closed, OnMenuClosed
 * removes it from the popup layer, frees it and drops the reference.
 */
using System.Collections.Generic;
using BeldeVex.Scenes;
using BeldeVex.Scenes.ContextMenu;
using BeldeVex.Scenes.Radial;
using Godot;

namespace BeldeVex.UI;

/// <summary>Открывает то же радиальное ActionMenu, что в инвентаре, для строки каталога.</summary>
internal sealed class ShopItemActionMenuHost
{
    private const string ActionMenuScenePath = "res://scenes/actionmenu/action_menu.tscn";

    private readonly Control _owner;
    private ActionMenu? _menu;

    public ShopItemActionMenuHost(Control owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// True only while a live menu reports itself open, so a freed or closed menu reads as false.
    /// </summary>
    public bool IsOpen => _menu is not null && GodotObject.IsInstanceValid(_menu) && _menu.IsOpen;

    /// <summary>Открывает меню действий для предмета в точке <paramref name="canvasGlobalCenter"/>.</summary>
    public void Open(Vector2 canvasGlobalCenter, IReadOnlyList<RadialMenuItem> items,
        RadialMenuHeader? header = null, bool preferAbove = false)
    {
        // Any previous menu is closed first, so calling Open again replaces it.
        Close();

        if (!ResourceLoader.Exists(ActionMenuScenePath))
        {
            GD.PushWarning("ShopItemActionMenuHost: сцена не найдена (res://scenes/actionmenu/action_menu.tscn).");
            return;
        }

        MainScreenLayout? layout = GameScreen.Instance?.MainLayout;
        if (layout is null)
        {
            GD.PushWarning("ShopItemActionMenuHost: MainScreenLayout недоступен.");
            return;
        }

        bool hasHeader = header.HasValue && !header!.Value.IsEmpty;
        // Nothing opens when there are no items and the header is missing or empty.
        if (items.Count == 0 && !hasHeader)
        {
            return;
        }

        PackedScene scene = (PackedScene)ResourceLoader.Load(ActionMenuScenePath);
        _menu = scene.Instantiate<ActionMenu>();
        // A ZIndex of 100 draws the menu above sibling content.
        _menu.ZIndex = 100;
        _menu.Closed += OnMenuClosed;
        // меню монтируется в SubViewport владельца
        if (!ViewportOverlayHost.TryAttach(_owner, _menu))
        {
            // вне SubViewport — общий слой
            layout.ShowTopmostPopup(_menu);
        }

        _menu.OpenAt(canvasGlobalCenter, items, header, preferAbove);
    }

    public void Close()
    {
        if (_menu is null || !GodotObject.IsInstanceValid(_menu))
        {
            _menu = null;
            return;
        }

        // The Closed handler is removed before the close request, so OnMenuClosed does not run for
        // a menu closed through this method.
        _menu.Closed -= OnMenuClosed;
        _menu.RequestClose();
    }

    private void OnMenuClosed()
    {
        if (_menu is not null && GodotObject.IsInstanceValid(_menu))
        {
            ActionMenu menu = _menu;
            MainScreenLayout? menuLayout = GameScreen.Instance?.MainLayout;
            menuLayout?.HideTopmostPopup(menu);
            // The menu's validity is checked again after HideTopmostPopup, before its free is
            // queued.
            if (GodotObject.IsInstanceValid(menu))
            {
                menu.QueueFree();
            }
        }

        _menu = null;
    }
}
