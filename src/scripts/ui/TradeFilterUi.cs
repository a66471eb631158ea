/*
 * Builds trade-panel controls: a toggle button for filtering by favorites, and a radial menu entry
 * whose label depends on the item's current favorite state.
 */
using BeldeVex.Autoload;
using BeldeVex.Scenes.Radial;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 交易背包筛选图标按钮。
/// </summary>
public static class TradeFilterUi
{
    /// <summary>星标筛选按钮。</summary>
    public static SmallStateButton CreateFavoritesButton(System.Action onPressed)
    {
        SmallStateButton button = new()
        {
            ToggleMode = true,
            TooltipText = GameLocale.Tr("SHOP_FAVORITES")
        };
        button.Pressed += onPressed;
        // The icon is set in a deferred call, after the method has returned the button to its
        // caller.
        Callable.From(() =>
        {
            button.SetIcon(InventoryIconTextures.Favorite);
        }).CallDeferred();
        return button;
    }
}

/// <summary>交易面板物品右键菜单构建。</summary>
public static class TradeItemMenuBuilder
{
    /// <summary>收藏项：按物品 ID 切换收藏状态。</summary>
    public static RadialMenuItem CreateFavoriteItem(
        string characterKey,
        uint itemId,
        System.Action toggle)
    {
        // The label reflects the favorite state at the moment the item is built; pressing it runs
        // toggle and does not change this label.
        bool starred = InventoryCharacterPrefsStore.IsFavorite(characterKey, itemId);
        string label = starred
            ? GameLocale.Tr("INV_MENU_FAVORITE_REMOVE")
            : GameLocale.Tr("INV_MENU_FAVORITE_ADD");
        return new RadialMenuItem("info", label, toggle);
    }
}
