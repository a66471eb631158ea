/*
 * Reads and writes a character's player list sort mode, stored as an integer under ChatForm/fSort
 * in the character settings file. Save writes the enum's integer value, and Load maps the raw
 * integer back through Normalize.
 */
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.Storage;

public static class PlayerListSortStore
{
    private const string Section = "ChatForm";
    private const string SortKey = "fSort";

    public static PlayerListSortMode Load(string characterKey)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return PlayerListSortMode.Level;
        }

        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        config.Load(ClientDataPaths.CharacterSettingsConfig(characterKey));
        var raw = config.GetValue(Section, SortKey, 0).AsInt32();
        return Normalize(raw);
    }

    public static void Save(string characterKey, PlayerListSortMode mode)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        var path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        config.Load(path);
        config.SetValue(Section, SortKey, (int)mode);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        config.Save(path);
    }

    /// <summary>
    /// Maps 1 to Name, 2 to Religion, both 3 and 5 to Clans, and 4 to ReligionLevel. A missing key
    /// (read as 0) or any other number, such as 7, falls back to Level.
    /// </summary>
    private static PlayerListSortMode Normalize(int raw)
    {
        switch (raw)
        {
            case 1:
                return PlayerListSortMode.Name;
            case 2:
                return PlayerListSortMode.Religion;
            case 3:
            case 5:
                return PlayerListSortMode.Clans;
            case 4:
                return PlayerListSortMode.ReligionLevel;
            default:
                return PlayerListSortMode.Level;
        }
    }
}
