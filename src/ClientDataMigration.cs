#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BeldeVex.Map;
using Godot;

namespace BeldeVex.Storage;

/// <summary>One-time move of files from legacy <c>user://</c> layout into <see cref="ClientDataPaths"/>.</summary>
public static class ClientDataMigration
{
    /// <summary>
    /// Set before any work starts, so if a step throws, later calls in the same process do not
    /// retry the migration.
    /// </summary>
    private static bool _done;

    public static void EnsureMigrated()
    {
        if (_done)
        {
            return;
        }

        _done = true;
        // The item cache copy and the world map write below do not create folders themselves, so
        // these directories must exist before those steps run.
        ClientDataPaths.EnsureDirectory(ClientDataPaths.LoginRoot);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CacheRoot);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.ItemCacheDir);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.WorldMapCacheDir);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharactersRoot);

        MigrateFile("user://login_credentials.cfg", ClientDataPaths.CredentialsConfig);
        MigrateFile("user://login_credentials.key", ClientDataPaths.CredentialsKey);
        MigrateFile("user://login_history.cfg", ClientDataPaths.LoginHistoryConfig);
        MigrateLoginSettings();
        MigrateDirectory("user://image_cache", ClientDataPaths.ImageCache);
        MigrateDirectory("user://login_news_cache", ClientDataPaths.LoginNewsCache);
        MigrateItemCache();
        MigrateWorldMapCache();
    }

    /// <summary>
    /// Builds login/settings.cfg only when it is absent. It starts from the whole old locale.cfg,
    /// then adds graphics/server from client_options.cfg and ui/save_password from the old
    /// credentials file.
    /// </summary>
    private static void MigrateLoginSettings()
    {
        if (File.Exists(ClientDataPaths.Globalize(ClientDataPaths.LoginSettingsConfig)))
        {
            return;
        }

        var merged = new ConfigFile();
        if (File.Exists(ClientDataPaths.Globalize("user://locale.cfg"))
            && merged.Load("user://locale.cfg") != Error.Ok)
        {
            // If locale.cfg exists but fails to load, the merge restarts from a fresh empty config
            // rather than the one the failed load touched.
            merged = new ConfigFile();
        }

        if (File.Exists(ClientDataPaths.Globalize("user://client_options.cfg")))
        {
            var opt = new ConfigFile();
            if (opt.Load("user://client_options.cfg") == Error.Ok && opt.HasSectionKey("graphics", "server"))
            {
                merged.SetValue("graphics", "server", opt.GetValue("graphics", "server"));
            }
        }

        if (File.Exists(ClientDataPaths.Globalize("user://login_credentials.cfg")))
        {
            var cred = new ConfigFile();
            if (cred.Load("user://login_credentials.cfg") == Error.Ok
                && cred.HasSectionKey("ui", "save_password"))
            {
                merged.SetValue("ui", "save_password", cred.GetValue("ui", "save_password"));
            }
        }

        // The file is written only when at least one of the two sections is present. For example,
        // a locale.cfg holding only other sections, with no server or save_password found,
        // produces no file, and the next process start tries again.
        if (merged.HasSection("ui") || merged.HasSection("graphics"))
        {
            merged.Save(ClientDataPaths.LoginSettingsConfig);
        }
    }

    /// <summary>
    /// For each locale, old item cache files end in _i plus a one-letter suffix (r, e or u), and
    /// the one with the highest LastInfoTime is copied to the new per-locale file.
    /// </summary>
    private static void MigrateItemCache()
    {
        string sourceDir = ClientDataPaths.Globalize("user://item_cache");
        if (!Directory.Exists(sourceDir))
        {
            return;
        }

        foreach ((string prefix, string locale) in new[] { ("r", "ru"), ("e", "en"), ("u", "uk") })
        {
            string outPath = ClientDataPaths.Globalize(ClientDataPaths.ItemCacheFile(locale));
            if (File.Exists(outPath))
            {
                continue;
            }

            string[] matches = Directory.GetFiles(sourceDir, $"*_i{prefix}.json");
            if (matches.Length == 0)
            {
                continue;
            }

            // Files that fail to read or parse count as time 0, so they lose to any readable file;
            // on a tie, OrderByDescending keeps the GetFiles order, so First takes the earliest of
            // the tied files.
            string best = matches
                .Select(path => (Path: path, Time: ReadItemCacheTime(path)))
                .OrderByDescending(x => x.Time)
                .First().Path;

            try
            {
                File.Copy(best, outPath, overwrite: false);
            }
            catch (Exception ex)
            {
                GD.PushWarning($"ClientDataMigration: item cache {locale}: {ex.Message}");
            }
        }
    }

    private static void MigrateWorldMapCache()
    {
        string outPath = ClientDataPaths.Globalize(ClientDataPaths.WorldMapCacheFile("ru"));
        if (File.Exists(outPath))
        {
            return;
        }

        var merged = new Dictionary<long, PlayerMapCache.MiniMapCellDto>();
        var regions = new Dictionary<int, string>();

        string globalDir = ClientDataPaths.Globalize("user://player_maps");
        // Sources are merged in this order and PreferLegacyCell lets the later cell win ties, so
        // character map files override the global and cache ones when two cells are equally
        // complete.
        CollectLegacyMapCells(globalDir, merged, regions);

        string partialDir = ClientDataPaths.Globalize("user://client/cache/world_map");
        CollectLegacyMapCells(partialDir, merged, regions);

        string charactersDir = ClientDataPaths.Globalize(ClientDataPaths.CharactersRoot);
        if (Directory.Exists(charactersDir))
        {
            foreach (string dir in Directory.GetDirectories(charactersDir))
            {
                string mapPath = Path.Combine(dir, "map.json");
                if (File.Exists(mapPath))
                {
                    MergeMapFile(mapPath, merged, regions);
                }
            }
        }

        // With no cells, nothing is written even if region names were collected, and a later run
        // scans again.
        if (merged.Count == 0)
        {
            return;
        }

        try
        {
            var snapshot = new LegacyMapSnapshot
            {
                Version = 3,
                Cells = merged.Values.ToList(),
                Regions = ToRegionList(regions),
            };
            string json = JsonSerializer.Serialize(snapshot);
            File.WriteAllText(outPath, json);
        }
        catch (Exception ex)
        {
            GD.PushWarning($"ClientDataMigration: world map: {ex.Message}");
        }
    }

    private static void CollectLegacyMapCells(
        string directory,
        Dictionary<long, PlayerMapCache.MiniMapCellDto> merged,
        Dictionary<int, string> regions)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (string file in Directory.GetFiles(directory, "*.json", SearchOption.AllDirectories))
        {
            MergeMapFile(file, merged, regions);
        }
    }

    /// <summary>
    /// Cells are keyed by their packed x, y, z position, so the same tile seen in several files
    /// collapses to one entry chosen by PreferLegacyCell. A file that fails to read or parse is
    /// logged and skipped; cells merged before a failure stay in the dictionary.
    /// </summary>
    private static void MergeMapFile(
        string path,
        Dictionary<long, PlayerMapCache.MiniMapCellDto> merged,
        Dictionary<int, string> regions)
    {
        try
        {
            string json = File.ReadAllText(path);
            var snapshot = JsonSerializer.Deserialize<LegacyMapSnapshot>(json);
            if (snapshot == null)
            {
                return;
            }

            // Region names are merged before the null-cells check, so a file with names but no
            // cells still contributes its names.
            MergeLegacyRegionNames(snapshot.Regions, regions);

            if (snapshot.Cells == null)
            {
                return;
            }

            foreach (PlayerMapCache.MiniMapCellDto cell in snapshot.Cells)
            {
                long key = Domain.TDSCell.PackPositionKey(cell.X, cell.Y, cell.Z);
                if (!merged.TryGetValue(key, out PlayerMapCache.MiniMapCellDto? existing))
                {
                    merged[key] = cell;
                    continue;
                }

                merged[key] = PreferLegacyCell(existing, cell);
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"ClientDataMigration: map {path}: {ex.Message}");
        }
    }

    private static void MergeLegacyRegionNames(
        List<PlayerMapCache.RegionNameDto>? source,
        Dictionary<int, string> regions)
    {
        if (source == null)
        {
            return;
        }

        foreach (PlayerMapCache.RegionNameDto row in source)
        {
            // Rows with a non-positive id or a blank name are dropped; for a repeated id, the last
            // file read wins.
            if (row.Id <= 0 || string.IsNullOrWhiteSpace(row.Name))
            {
                continue;
            }

            regions[row.Id] = row.Name;
        }
    }

    private static List<PlayerMapCache.RegionNameDto> ToRegionList(Dictionary<int, string> regions)
    {
        var rows = new List<PlayerMapCache.RegionNameDto>(regions.Count);
        foreach (KeyValuePair<int, string> pair in regions)
        {
            rows.Add(new PlayerMapCache.RegionNameDto { Id = pair.Key, Name = pair.Value });
        }

        // Sorting by id gives the written list a fixed order that does not depend on dictionary
        // enumeration.
        rows.Sort((left, right) => left.Id.CompareTo(right.Id));
        return rows;
    }

    /// <summary>
    /// Chooses between two cells at one position. A cell that exists beats one that does not, then
    /// a named cell beats an unnamed one, and otherwise the later (right) cell wins. Example: left
    /// exists with a name and right exists without one, so left is kept.
    /// </summary>
    private static PlayerMapCache.MiniMapCellDto PreferLegacyCell(
        PlayerMapCache.MiniMapCellDto left,
        PlayerMapCache.MiniMapCellDto right)
    {
        if (right.Exists && !left.Exists)
        {
            return right;
        }

        if (left.Exists && !right.Exists)
        {
            return left;
        }

        if (!string.IsNullOrWhiteSpace(right.Name) && string.IsNullOrWhiteSpace(left.Name))
        {
            return right;
        }

        if (!string.IsNullOrWhiteSpace(left.Name) && string.IsNullOrWhiteSpace(right.Name))
        {
            return left;
        }

        return right;
    }

    private static uint ReadItemCacheTime(string path)
    {
        try
        {
            string json = File.ReadAllText(path);
            var snapshot = JsonSerializer.Deserialize<ItemCacheSnapshot>(json);
            // A JSON null yields 0, the same as an unreadable or unparsable file, so such files
            // rank last.
            return snapshot?.LastInfoTime ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    private static void MigrateFile(string fromUserPath, string toUserPath)
    {
        string from = ClientDataPaths.Globalize(fromUserPath);
        string to = ClientDataPaths.Globalize(toUserPath);
        // A file is copied only when the source exists and the target does not; the target's
        // folder is created first.
        if (!File.Exists(from) || File.Exists(to))
        {
            return;
        }

        try
        {
            string? dir = Path.GetDirectoryName(to);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.Copy(from, to, overwrite: false);
        }
        catch (Exception ex)
        {
            GD.PushWarning($"ClientDataMigration: {fromUserPath}: {ex.Message}");
        }
    }

    private static void MigrateDirectory(string fromUserPath, string toUserPath)
    {
        string from = ClientDataPaths.Globalize(fromUserPath);
        string to = ClientDataPaths.Globalize(toUserPath);
        if (!Directory.Exists(from))
        {
            return;
        }

        try
        {
            // An exception stops the tree copy at that point. Files already copied stay, and
            // because existing targets are skipped, a later process only fills in the missing
            // ones.
            CopyDirectory(from, to);
        }
        catch (Exception ex)
        {
            GD.PushWarning($"ClientDataMigration: {fromUserPath}: {ex.Message}");
        }
    }

    /// <summary>Copies files that do not already exist in <paramref name="targetDir"/>.</summary>
    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string name = Path.GetFileName(file);
            string dest = Path.Combine(targetDir, name);
            if (!File.Exists(dest))
            {
                File.Copy(file, dest, overwrite: false);
            }
        }

        // Subfolders are walked recursively, so nested cache files keep their relative paths under
        // the target.
        foreach (string subDir in Directory.GetDirectories(sourceDir))
        {
            string name = Path.GetFileName(subDir);
            CopyDirectory(subDir, Path.Combine(targetDir, name));
        }
    }

    /// <summary>
    /// Only LastInfoTime is read from an item cache file; other JSON properties are ignored by the
    /// deserializer.
    /// </summary>
    private sealed class ItemCacheSnapshot
    {
        public uint LastInfoTime { get; set; }
    }

    /// <summary>
    /// Shape of the old world map JSON; the merged file is written in the same shape.
    /// </summary>
    private sealed class LegacyMapSnapshot
    {
        public int Version { get; set; }

        public List<PlayerMapCache.MiniMapCellDto>? Cells { get; set; }

        public List<PlayerMapCache.RegionNameDto>? Regions { get; set; }
    }
}
