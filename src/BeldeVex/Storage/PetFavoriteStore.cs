/*
 * Stores a character's pet list filter flag and favorite pet numbers in the character settings
 * ConfigFile. The flag goes under Pets/Favorite, and each favorite number is a key set to true in
 * the PetsFavorite section. Load fills outputs supplied by the caller, while the two save methods
 * each load the whole file, change it and write it back, so unrelated sections are kept.
 */
namespace BeldeVex.Storage;

public static class PetFavoriteStore
{
    private const string FilterSection = "Pets";
    private const string FilterKey = "Favorite";
    private const string IdsSection = "PetsFavorite";

    public static void Load(
        string characterKey,
        out bool favoritesOnly,
        HashSet<int> favoriteIds)
    {
        // Outputs are reset before any check, so on a blank key or an unreadable file the caller
        // gets false and an empty set rather than stale values.
        favoritesOnly = false;
        favoriteIds.Clear();
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        var config = new Godot.ConfigFile();
        if (config.Load(ClientDataPaths.CharacterSettingsConfig(characterKey)) != Godot.Error.Ok)
        {
            return;
        }

        favoritesOnly = config.GetValue(FilterSection, FilterKey, false).AsBool();
        if (!config.HasSection(IdsSection))
        {
            return;
        }

        foreach (var keyName in config.GetSectionKeys(IdsSection))
        {
            // Keys that are not positive integers are skipped, and so are entries set to false.
            if (!int.TryParse(keyName, out var sequence) || sequence <= 0)
            {
                continue;
            }

            if (config.GetValue(IdsSection, keyName, false).AsBool())
            {
                favoriteIds.Add(sequence);
            }
        }
    }

    public static void SaveFilter(string characterKey, bool favoritesOnly)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        var config = Open(characterKey);
        config.SetValue(FilterSection, FilterKey, favoritesOnly);
        Save(characterKey, config);
    }

    public static void SaveFavorites(string characterKey, IEnumerable<int> favoriteIds)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        var config = Open(characterKey);
        if (config.HasSection(IdsSection))
        {
            // The whole section is replaced, so ids missing from favoriteIds are dropped from the
            // file; duplicate ids land on the same key.
            config.EraseSection(IdsSection);
        }

        foreach (var id in favoriteIds)
        {
            if (id <= 0)
            {
                continue;
            }

            config.SetValue(IdsSection, id.ToString(), true);
        }

        Save(characterKey, config);
    }

    private static Godot.ConfigFile Open(string characterKey)
    {
        ClientDataMigration.EnsureMigrated();
        var config = new Godot.ConfigFile();
        config.Load(ClientDataPaths.CharacterSettingsConfig(characterKey));
        return config;
    }

    private static void Save(string characterKey, Godot.ConfigFile config)
    {
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        config.Save(ClientDataPaths.CharacterSettingsConfig(characterKey));
    }
}
