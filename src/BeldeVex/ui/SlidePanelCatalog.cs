/*
 * Keeps a process-wide table that maps slide panel id strings to descriptors, each holding a
 * layout size, a title locale key and a content factory. The static constructor fills the table
 * the first time the class is touched, so Get and TryGet need no setup call. Register writes
 * entries and replaces any earlier one with the same id. Each built-in factory is a static lambda
 * that returns a new control every time it runs; the demo factories return word-wrapped labels.
 */
using System.Collections.Generic;

namespace BeldeVex.UI;

/// <summary>
/// Declarative registration of slide panels.
/// <para>
/// Minimal registration:
/// <code>
/// Register(new SlidePanelDescriptor
/// {
///     Id = "panel.my",
///     Size = SlidePanelSize.LeftColumn,
///     TitleLocaleKey = "MY_TITLE",
///     CreateContent = () =&gt; new MyPanelContent(),
/// });
/// </code>
/// </para>
/// </summary>
public static class SlidePanelCatalog
{
    /// <summary>
    /// Keys use ordinal comparison, so lookups are exact and case-sensitive: "panel.Shop" does not
    /// find "panel.shop".
    /// </summary>
    private static readonly Dictionary<string, SlidePanelDescriptor> Entries =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// The call order only matters when two registrations share an id, because the later one wins;
    /// the ids below are all distinct, so the order has no effect on the final table.
    /// </summary>
    static SlidePanelCatalog()
    {
        RegisterInventoryPanel();
        RegisterWorldMapPanel();
        RegisterQuestsPanel();
        RegisterSkillsPanel();
        RegisterShopPanel();
        RegisterInnPanel();
        RegisterGroupPanel();
        RegisterBankPanel();
        RegisterGuildTreePanel();
        RegisterStatsPanel();
        RegisterChatPanel();
        RegisterPetsPanel();
        RegisterBulletinPanel();
        // Runs last and adds three placeholder panels, one for each of the three sizes: Bottom,
        // LeftColumn and FullScreen.
        RegisterDemoPanels();
    }

    public static void Register(SlidePanelDescriptor descriptor)
    {
        // Null, empty or whitespace-only ids are rejected here, so no such key can ever enter the
        // table.
        if (string.IsNullOrWhiteSpace(descriptor.Id))
            throw new System.ArgumentException("Slide panel id is required.", nameof(descriptor));
        // The indexer overwrites an existing key without raising an error. Calling one of the
        // public Register methods again swaps in a new but equivalent descriptor.
        Entries[descriptor.Id] = descriptor;
    }

    public static SlidePanelDescriptor Get(string panelId)
    {
        // A null panelId makes the dictionary throw ArgumentNullException before the
        // not-registered check is reached.
        if (!Entries.TryGetValue(panelId, out var descriptor))
        {
            throw new KeyNotFoundException($"Slide panel '{panelId}' is not registered.");
        }

        return descriptor;
    }

    /// <summary>
    /// Non-throwing form of Get: it returns false and leaves descriptor null when the id is
    /// unknown.
    /// </summary>
    public static bool TryGet(string panelId, out SlidePanelDescriptor descriptor)
    {
        return Entries.TryGetValue(panelId, out descriptor);
    }

    public static void RegisterInventoryPanel()
    {
        // Content is not built here; CreateContent runs only when a panel is instantiated, so
        // registering every panel stays cheap.
        Register(new SlidePanelDescriptor
        {
            Id = "panel.inventory",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "INVENTORY_TITLE",
            CreateContent = static () => new InventoryPanel(),
        });
    }

    public static void RegisterWorldMapPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.world_map",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "MAP_TITLE",
            CreateContent = static () => new WorldMapPanel(),
        });
    }

    public static void RegisterQuestsPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.quests",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "QUESTS_TITLE",
            CreateContent = static () => new QuestsPanel(),
        });
    }

    public static void RegisterSkillsPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.skills",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "SKILLS_TITLE",
            CreateContent = static () => new SkillsPanel(),
        });
    }

    /// <summary>
    /// Shop, Inn and GuildTree register as FullScreen, while Group and Bank use Bottom; every other
    /// built-in panel uses LeftColumn.
    /// </summary>
    public static void RegisterShopPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.shop",
            Size = SlidePanelSize.FullScreen,
            TitleLocaleKey = "SHOP_TITLE",
            CreateContent = static () => new ShopPanel(),
        });
    }

    public static void RegisterInnPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.inn",
            Size = SlidePanelSize.FullScreen,
            TitleLocaleKey = "INN_TITLE",
            CreateContent = static () => new InnPanel(),
        });
    }

    public static void RegisterGroupPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.group",
            Size = SlidePanelSize.Bottom,
            TitleLocaleKey = "GROUP_TITLE",
            CreateContent = static () => new GroupPanel(),
        });
    }

    public static void RegisterBankPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.bank",
            Size = SlidePanelSize.Bottom,
            TitleLocaleKey = "BANK_TITLE",
            CreateContent = static () => new BankPanel(),
        });
    }

    public static void RegisterGuildTreePanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.guild_tree",
            Size = SlidePanelSize.FullScreen,
            TitleLocaleKey = "GUILD_TITLE",
            CreateContent = static () => new GuildTreePanel(),
        });
    }

    public static void RegisterStatsPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.stats",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "STATS_TITLE",
            CreateContent = static () => new StatsPanel(),
        });
    }

    public static void RegisterChatPanel()
    {
        // The locale key CHAT_WINDOW_TITLE does not follow the id, unlike most entries, so the
        // title key cannot be derived from the panel id.
        Register(new SlidePanelDescriptor
        {
            Id = "panel.chat",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "CHAT_WINDOW_TITLE",
            CreateContent = static () => new ChatWindowPanel(),
        });
    }

    public static void RegisterPetsPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.pets",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "PETS_TITLE",
            CreateContent = static () => new PetsPanel(),
        });
    }

    public static void RegisterBulletinPanel()
    {
        Register(new SlidePanelDescriptor
        {
            Id = "panel.bulletin",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "BOARD_TITLE",
            CreateContent = static () => new BulletinBoardPanel(),
        });
    }

    public static void RegisterDemoPanels()
    {
        // These three panels have no dedicated control class and share CreateDemoBody, differing
        // only in id, size and locale keys.
        Register(new SlidePanelDescriptor
        {
            Id = "panel.demo.inventory",
            Size = SlidePanelSize.Bottom,
            TitleLocaleKey = "SLIDE_PANEL_DEMO_INV_TITLE",
            CreateContent = static () => CreateDemoBody("SLIDE_PANEL_DEMO_INV_BODY"),
        });
        Register(new SlidePanelDescriptor
        {
            Id = "panel.demo.skills",
            Size = SlidePanelSize.LeftColumn,
            TitleLocaleKey = "SLIDE_PANEL_DEMO_SKILLS_TITLE",
            CreateContent = static () => CreateDemoBody("SLIDE_PANEL_DEMO_SKILLS_BODY"),
        });
        Register(new SlidePanelDescriptor
        {
            Id = "panel.demo.quests",
            Size = SlidePanelSize.FullScreen,
            TitleLocaleKey = "SLIDE_PANEL_DEMO_QUESTS_TITLE",
            CreateContent = static () => CreateDemoBody("SLIDE_PANEL_DEMO_QUESTS_BODY"),
        });
    }

    /// <summary>
    /// The text is resolved through GameLocale.Tr each time a demo panel's content is created, not
    /// when the catalog is built.
    /// </summary>
    private static Godot.Control CreateDemoBody(string localeKey)
    {
        // WordSmart autowrap lets long body text wrap inside the panel width, and ExpandFill makes
        // the label take up the panel's spare vertical space.
        return new Godot.Label
        {
            Text = Autoload.GameLocale.Tr(localeKey),
            AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
            SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill,
        };
    }
}
