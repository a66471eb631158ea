/*
 * Persists a character's relation modes for other players in the Players section of the character
 * settings file, as numbered pairs. n<i> holds a nickname, m<i> holds the mode's storage name, and
 * count holds the number of pairs. Save rewrites the section from a PlayerRelationBook, and Load
 * fills a caller's dictionary from it, parsing names back through the same book's helpers.
 */
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.Storage;

public static class PlayerRelationStore
{
    private const string Section = "Players";

    public static void Load(string characterKey, Dictionary<string, OnlinePlayerUserMode> modes)
    {
        modes.Clear();
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        if (config.Load(ClientDataPaths.CharacterSettingsConfig(characterKey)) != Error.Ok)
        {
            return;
        }

        LoadModes(config, modes);
    }

    public static void Save(string characterKey, PlayerRelationBook book)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        var path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        config.Load(path);

        if (config.HasSection(Section))
        {
            config.EraseSection(Section);
        }

        // n advances only for written entries, so indexes stay contiguous from 0, which LoadModes
        // relies on. For example, three entries whose second has a blank nickname are written as
        // n0/m0 and n1/m1 with count 2.
        var n = 0;
        foreach (var pair in book.Modes)
        {
            var mode = PlayerRelationBook.ToStorageName(pair.Value);
            if (mode.Length == 0 || string.IsNullOrWhiteSpace(pair.Key))
            {
                continue;
            }

            config.SetValue(Section, "n" + n, pair.Key.Trim());
            config.SetValue(Section, "m" + n, mode);
            n++;
        }

        config.SetValue(Section, "count", n);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        config.Save(path);
    }

    private static void LoadModes(ConfigFile config, Dictionary<string, OnlinePlayerUserMode> modes)
    {
        if (!config.HasSection(Section))
        {
            return;
        }

        var count = config.GetValue(Section, "count", 0).AsInt32();
        for (var i = 0; i < count; i++)
        {
            var nick = config.GetValue(Section, "n" + i, "").AsString().Trim();
            var modeName = config.GetValue(Section, "m" + i, "").AsString();
            if (nick.Length == 0)
            {
                continue;
            }

            if (PlayerRelationBook.TryParseStorageName(modeName, out var mode))
            {
                // Nicknames are trimmed, so two stored entries that match after trimming end up
                // with the later one's mode; mode names that fail to parse are dropped.
                modes[nick] = mode;
            }
        }
    }
}
