/*
 * Maps a slide-panel id, or the exit-game action id, to the icon texture for its round button,
 * loading each PNG from one folder on first request and caching it in a static field so later
 * lookups reuse the same texture. TryGet returns null for any id it does not recognize.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Иконки 72pt round-кнопок (неанимированные): inventory, skills, map, bank, stats, quests, group, pets, chat, exit.</summary>
public static class RoundActionButtonIcons
{
    /// <summary>
    /// Each icon's file name is appended to this folder path.
    /// </summary>
    private const string BasePath = "res://assets/ui/buttons/round/icons/";
    private static Texture2D? _inventory;
    private static Texture2D? _skills;
    private static Texture2D? _map;
    private static Texture2D? _bank;
    private static Texture2D? _stats;
    private static Texture2D? _quests;
    private static Texture2D? _exit;
    private static Texture2D? _group;
    private static Texture2D? _pets;
    private static Texture2D? _chat;

    /// <summary>
    /// Callers get null for unknown ids and can leave the button without an icon; known ids go
    /// through the lazy properties below.
    /// </summary>
    public static Texture2D? TryGet(string panelId)
    {
        return panelId switch
        {
            SlidePanelIds.Inventory => Inventory,
            SlidePanelIds.Skills => Skills,
            SlidePanelIds.WorldMap => Map,
            SlidePanelIds.Bank => Bank,
            SlidePanelIds.Stats => Stats,
            SlidePanelIds.Quests => Quests,
            SlidePanelIds.Group => Group,
            SlidePanelIds.Pets => Pets,
            SlidePanelIds.Chat => Chat,
            ActionButtonIds.ExitGame => Exit,
            _ => null
        };
    }

    /// <summary>
    /// The ??= loads only while the field is null, so if a load yields null the next access tries
    /// again.
    /// </summary>
    private static Texture2D Inventory => _inventory ??= GD.Load<Texture2D>(BasePath + "inventory.png");
    private static Texture2D Skills => _skills ??= GD.Load<Texture2D>(BasePath + "skills.png");
    private static Texture2D Map => _map ??= GD.Load<Texture2D>(BasePath + "map.png");
    private static Texture2D Bank => _bank ??= GD.Load<Texture2D>(BasePath + "bank.png");
    private static Texture2D Stats => _stats ??= GD.Load<Texture2D>(BasePath + "stats.png");
    private static Texture2D Quests => _quests ??= GD.Load<Texture2D>(BasePath + "quests.png");
    private static Texture2D Exit => _exit ??= GD.Load<Texture2D>(BasePath + "exit.png");
    private static Texture2D Group => _group ??= GD.Load<Texture2D>(BasePath + "group.png");
    private static Texture2D Pets => _pets ??= GD.Load<Texture2D>(BasePath + "pets.png");
    private static Texture2D Chat => _chat ??= GD.Load<Texture2D>(BasePath + "chat.png");
}
