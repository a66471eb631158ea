using System.Collections.Generic;

namespace BeldeVex.UI;

/// <summary>One entry of the action launch menu: what it opens and its caption.</summary>
public sealed record ActionButtonDescriptor(string PanelId, string MenuLocaleKey);

/// <summary>
/// What a bottom action slot can hold and what the launch menu lists: the slide panels that have a
/// round button, and exit game. The chat window is desktop-only.
/// </summary>
public static class ActionButtonCatalog
{
    private static readonly ActionButtonDescriptor[] Items =
    {
        new(SlidePanelIds.Inventory, "INVENTORY_TITLE"),
        new(SlidePanelIds.Skills, "SKILLS_TITLE"),
        new(SlidePanelIds.Quests, "QUESTS_TITLE"),
        new(SlidePanelIds.Group, "GROUP_TITLE"),
        new(SlidePanelIds.WorldMap, "MAP_TITLE"),
        new(SlidePanelIds.Bank, "BANK_TITLE"),
        new(SlidePanelIds.Stats, "STATS_TITLE"),
        new(SlidePanelIds.Pets, "PETS_TITLE"),
        new(SlidePanelIds.Chat, "CHAT_WINDOW_TITLE"),
        new(ActionButtonIds.ExitGame, "ACTION_EXIT_GAME"),
    };

    public static bool IsKnown(string panelId)
    {
        foreach (var item in Items)
        {
            if (item.PanelId == panelId)
                return true;
        }

        return false;
    }

    /// <summary>Known and usable on this platform.</summary>
    public static bool IsAvailable(string panelId) =>
        IsKnown(panelId) && (panelId != SlidePanelIds.Chat || UiMetrics.IsDesktopPcPlatform());

    public static bool IsExitGame(string panelId) => panelId == ActionButtonIds.ExitGame;

    /// <summary>The launch menu entries available here, in menu order.</summary>
    public static IEnumerable<ActionButtonDescriptor> EnumerateMenuItems()
    {
        foreach (var item in Items)
        {
            if (IsAvailable(item.PanelId))
                yield return item;
        }
    }
}
