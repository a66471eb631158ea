/*
 * Stores each character's quick-access layout (ten pages of nine slots plus the current page) in
 * one section of a Godot ConfigFile. Load reads the character's settings file. If that file fails
 * to load, Load falls back to a shared legacy file, and on success saves the parsed state into the
 * character file at once. ReadState parses every slot and normalizes item and item-macro entries.
 * If normalization changed any entry, it writes the state back through Save. Both Load and Save
 * run client data migration before touching any path.
 */
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

public static class QuickAccessStore
{
    private const string LegacySettingsPath = "user://quick_access.cfg";
    private const string Section = "quick_access";
    private const string CurrentPageKey = "current_page";

    public static BeldeVex.Domain.QuickAccessState Load(string characterKey)
    {
        var state = new BeldeVex.Domain.QuickAccessState();
        // A null or blank key gets an empty default state, and nothing on disk is read or created.
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return state;
        }

        BeldeVex.Storage.ClientDataMigration.EnsureMigrated();
        var path = Storage.ClientDataPaths.CharacterSettingsConfig(characterKey);
        var config = new ConfigFile();
        // Any load failure, not only a missing file, leads to the legacy fallback.
        if (config.Load(path) != Error.Ok)
        {
            if (!TryLoadLegacy(config))
            {
                return state;
            }

            state = ReadState(config);
            // This copies the legacy layout into the character-specific file, so the next Load
            // finds that file and skips the legacy path.
            Save(characterKey, state);
            return state;
        }

        return ReadState(config);
    }

    public static void Save(string characterKey, BeldeVex.Domain.QuickAccessState state)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        BeldeVex.Storage.ClientDataMigration.EnsureMigrated();
        BeldeVex.Storage.ClientDataPaths.EnsureDirectory(Storage.ClientDataPaths.CharacterDir(characterKey));
        var config = new ConfigFile();
        // The load result is ignored. On a missing file the config stays empty, and the whole
        // section is then written fresh. On success, keys outside this section are kept when the
        // file is saved again.
        config.Load(Storage.ClientDataPaths.CharacterSettingsConfig(characterKey));
        WriteState(config, state);
        config.Save(Storage.ClientDataPaths.CharacterSettingsConfig(characterKey));
    }

    private static BeldeVex.Domain.QuickAccessState ReadState(ConfigFile config)
    {
        // The stored page is clamped to 0..9, so 12 becomes 9 and -1 becomes 0.
        var state = new BeldeVex.Domain.QuickAccessState
        {
            CurrentPage = Mathf.Clamp(
                config.GetValue(Section, CurrentPageKey, 0).AsInt32(),
                0,
                9)
        };

        var normalizedLegacyItem = false;
        for (var page = 0; page < 10; page++)
        {
            for (var i = 0; i < 9; i++)
            {
                var kindKey = SlotKindKey(page, i);
                var dataKey = SlotDataKey(page, i);
                // A missing or unrecognised kind string parses as None, and that slot's data is
                // then cleared.
                var kindRaw = config.GetValue(Section, kindKey, "none").AsString();
                var data = config.GetValue(Section, dataKey, "").AsString();
                var kind = ParseKind(kindRaw);
                if (kind == BeldeVex.Domain.QuickAccessEntryKind.None)
                {
                    data = "";
                }

                var entry = new BeldeVex.Domain.QuickAccessEntry { Kind = kind, Data = data };
                if (kind == BeldeVex.Domain.QuickAccessEntryKind.Item)
                {
                    // Item normalization is given the current session's world.
                    var normalized = BeldeVex.Domain.QuickAccessItemRef.NormalizeEntry(
                        entry,
                        BeldeVex.Autoload.GameSession.Instance.World);
                    // A change in either kind or data marks the state for write-back once all
                    // slots are read.
                    if (normalized.Data != entry.Data || normalized.Kind != entry.Kind)
                    {
                        normalizedLegacyItem = true;
                    }

                    entry = normalized;
                }
                else if (kind == BeldeVex.Domain.QuickAccessEntryKind.ItemMacro)
                {
                    var normalized = BeldeVex.Domain.QuickAccessItemMacro.NormalizeEntry(entry);
                    if (normalized.Data != entry.Data || normalized.Kind != entry.Kind)
                    {
                        normalizedLegacyItem = true;
                    }

                    entry = normalized;
                }

                state.SetSlot(page, i, entry);
            }
        }

        // The write-back key is built from the session's current account login and player ID, not
        // from a key passed by the caller.
        if (normalizedLegacyItem && BeldeVex.Autoload.GameSession.Instance != null)
        {
            var characterKey = Storage.ClientDataPaths.BuildCharacterKey(
                BeldeVex.Autoload.GameSession.Instance.World.AccountLogin,
                BeldeVex.Autoload.GameSession.Instance.World.Player.ID);
            if (!string.IsNullOrEmpty(characterKey))
            {
                Save(characterKey, state);
            }
        }

        return state;
    }

    private static void WriteState(ConfigFile config, BeldeVex.Domain.QuickAccessState state)
    {
        // The page is clamped again on write, so an out-of-range in-memory value never reaches the
        // file.
        config.SetValue(
            Section,
            CurrentPageKey,
            Mathf.Clamp(state.CurrentPage, 0, 9));
        for (var page = 0; page < 10; page++)
        {
            for (var i = 0; i < 9; i++)
            {
                var entry = state.GetSlot(page, i);
                config.SetValue(Section, SlotKindKey(page, i), FormatKind(entry.Kind));
                // Empty entries always write blank data, whatever their Data field holds.
                config.SetValue(Section, SlotDataKey(page, i), entry.IsEmpty ? "" : entry.Data);
            }
        }
    }

    /// <summary>
    /// This reuses the caller's config object, so on success it holds the legacy file's contents
    /// for ReadState.
    /// </summary>
    private static bool TryLoadLegacy(ConfigFile config) =>
        config.Load(LegacySettingsPath) == Error.Ok;

    /// <summary>
    /// For example, page 2, slot 4 gives "p2_s4_kind".
    /// </summary>
    private static string SlotKindKey(int page, int slot) => $"p{page}_s{slot}_kind";

    private static string SlotDataKey(int page, int slot) => $"p{page}_s{slot}_data";

    /// <summary>
    /// This is the inverse of FormatKind for the four named kinds. Any other string, including
    /// "none", maps to None.
    /// </summary>
    private static BeldeVex.Domain.QuickAccessEntryKind ParseKind(string raw) => raw switch
    {
        "item" => BeldeVex.Domain.QuickAccessEntryKind.Item,
        "skill" => BeldeVex.Domain.QuickAccessEntryKind.Skill,
        "skill_macro" => BeldeVex.Domain.QuickAccessEntryKind.SkillMacro,
        "item_macro" => BeldeVex.Domain.QuickAccessEntryKind.ItemMacro,
        _ => BeldeVex.Domain.QuickAccessEntryKind.None
    };

    private static string FormatKind(BeldeVex.Domain.QuickAccessEntryKind kind) => kind switch
    {
        BeldeVex.Domain.QuickAccessEntryKind.Item => "item",
        BeldeVex.Domain.QuickAccessEntryKind.Skill => "skill",
        BeldeVex.Domain.QuickAccessEntryKind.SkillMacro => "skill_macro",
        BeldeVex.Domain.QuickAccessEntryKind.ItemMacro => "item_macro",
        _ => "none"
    };
}
