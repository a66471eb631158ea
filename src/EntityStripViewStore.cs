/*
 * Stores one per-character flag, MainScreen/entity_both, in the character's shared settings file.
 * A blank key, a missing or unreadable file, or an absent key all read as false; saving reloads
 * the file first so other sections are kept.
 */
using Godot;

namespace BeldeVex.Storage;

/// <summary>Режим ленты сущностей (<c>settings.cfg</c> на персонажа).</summary>
public static class EntityStripViewStore
{
    private const string Section = "MainScreen";
    private const string BothKey = "entity_both";

    public static bool LoadBoth(string characterKey)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return false;
        }

        ClientDataMigration.EnsureMigrated();
        var cfg = new ConfigFile();
        if (cfg.Load(ClientDataPaths.CharacterSettingsConfig(characterKey)) != Error.Ok)
        {
            return false;
        }

        return cfg.GetValue(Section, BothKey, false).AsBool();
    }

    public static void SaveBoth(string characterKey, bool both)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        var cfg = new ConfigFile();
        string path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        cfg.Load(path);
        cfg.SetValue(Section, BothKey, both);
        // The folder is created just before saving because the load above may have found no file.
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        cfg.Save(path);
    }
}
