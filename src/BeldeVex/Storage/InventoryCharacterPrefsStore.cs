/*
 * Keeps per-character favorite item ids and known recipe ids in the character's settings
 * ConfigFile, each stored as a key named by the item id. Favorites are also cached in a static set
 * that is tied to one character key and rebuilt when another key is asked for. Recipes are read
 * from the file on each call. Every write loads the whole file, changes one key and saves it back,
 * so other sections are kept.
 */
using BeldeVex.Domain;

namespace BeldeVex.Storage;

public static class InventoryCharacterPrefsStore
{
    private const string FavoriteSection = "FavotiteItems";
    private const string RecipeSection = "RecipeBook";
    /// <summary>
    /// Together with _favoritesKey, this marks which character _favoriteIds currently describes.
    /// Once loaded, the set is reused for that key without rereading the file.
    /// </summary>
    private static bool _favoritesLoaded;
    private static string _favoritesKey = "";
    private static readonly HashSet<uint> _favoriteIds = new();

    public static event Action FavoritesChanged;

    public static bool IsFavorite(string characterKey, uint itemId)
    {
        if (string.IsNullOrWhiteSpace(characterKey) || itemId == 0)
        {
            return false;
        }

        EnsureFavoriteCache(characterKey);
        return _favoriteIds.Contains(itemId);
    }

    public static void SetFavorite(string characterKey, uint itemId, bool favorite)
    {
        if (string.IsNullOrWhiteSpace(characterKey) || itemId == 0)
        {
            return;
        }

        var config = LoadConfig(characterKey);
        if (favorite)
        {
            // Stored as 1; the cache loader accepts any integer above 0 as a favorite.
            config.SetValue(FavoriteSection, itemId.ToString(), 1);
        }
        else
        {
            config.EraseSectionKey(FavoriteSection, itemId.ToString());
        }

        SaveConfig(characterKey, config);
        // The file is saved first, so if the cache belonged to another character it is rebuilt
        // here with this change already in it. The Add or Remove below keeps an already loaded
        // cache in step.
        EnsureFavoriteCache(characterKey);
        if (favorite)
        {
            _favoriteIds.Add(itemId);
        }
        else
        {
            _favoriteIds.Remove(itemId);
        }

        // Raised after every call that passes the guard, even when the item's state did not
        // change.
        FavoritesChanged?.Invoke();
    }

    public static bool HasRecipe(string characterKey, uint itemId)
    {
        if (string.IsNullOrWhiteSpace(characterKey) || itemId == 0)
        {
            return false;
        }

        var config = LoadConfig(characterKey);
        return config.GetValue(RecipeSection, itemId.ToString(), false).AsBool();
    }

    public static void AddRecipe(string characterKey, uint itemId)
    {
        if (string.IsNullOrWhiteSpace(characterKey) || itemId == 0)
        {
            return;
        }

        var config = LoadConfig(characterKey);
        config.SetValue(RecipeSection, itemId.ToString(), true);
        SaveConfig(characterKey, config);
    }

    private static void EnsureFavoriteCache(string characterKey)
    {
        if (_favoritesLoaded && _favoritesKey == characterKey)
        {
            return;
        }

        _favoritesKey = characterKey;
        _favoriteIds.Clear();
        var config = LoadConfig(characterKey);
        if (config.HasSection(FavoriteSection))
        {
            foreach (var keyName in config.GetSectionKeys(FavoriteSection))
            {
                if (!uint.TryParse(keyName, out var itemId) || itemId == 0)
                {
                    continue;
                }

                if (config.GetValue(FavoriteSection, keyName, 0).AsInt32() > 0)
                {
                    _favoriteIds.Add(itemId);
                }
            }
        }

        _favoritesLoaded = true;
    }

    private static Godot.ConfigFile LoadConfig(string characterKey)
    {
        ClientDataMigration.EnsureMigrated();
        var config = new Godot.ConfigFile();
        var path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        // The Load result is ignored, so a missing or unreadable file gives an empty config, and
        // the next save writes a new file.
        config.Load(path);
        return config;
    }

    private static void SaveConfig(string characterKey, Godot.ConfigFile config)
    {
        var path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        config.Save(path);
    }
}
