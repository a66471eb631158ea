/*
 * Persists visited map cells to one JSON file per locale and merges them back into one map on
 * load. Load reads every supported locale's snapshot and merges cell geometry by packed position.
 * It names each cell from the active locale, falling back to another locale's name, while region
 * names come only from the active locale's file. Save writes the map's visible cells to the active
 * locale's file and merges region names with those already stored there. Missing, unreadable or
 * wrong-version files count as absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using BeldeVex.Domain;
using BeldeVex.Storage;

namespace BeldeVex.Map;

/// <summary>
/// Глобальный кэш посещённых мест по языкам (<c>user://client/cache/world_map/</c>).
/// Геометрия общая для всех локалей; названия комнат и регионов хранятся отдельно для каждой локали.
/// Персонажа и текущего remote в карту не кладём.
/// </summary>
public sealed class PlayerMapCache
{
    /// <summary>
    /// Load reads one file per entry, and geometry from all of them is merged whatever the active
    /// locale is.
    /// </summary>
    private static readonly string[] SupportedLocales = ["ru", "en", "uk"];
    private static readonly JsonSerializerOptions JsonWriteOptions = new()
    {
        WriteIndented = false,
    };
    /// <summary>
    /// Files with any other Version are ignored on read, so changing this value makes existing
    /// files unread until they are overwritten.
    /// </summary>
    private const int CacheVersion = 3;

    public sealed class LoadedMap
    {
        public List<MiniMapCellDto> Cells { get; init; } = new();
        public List<RegionNameDto> Regions { get; init; } = new();
    }

    public sealed class RegionNameDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    public PlayerMapCache()
    {
        // Runs the data migration before this instance reads or writes any cache path.
        ClientDataMigration.EnsureMigrated();
    }

    public LoadedMap Load(string locale)
    {
        string activeLocale = ClientDataPaths.NormalizeLocale(locale);
        // Null entries stand for missing or rejected files; the merge and name steps skip them.
        var byLocale = new Dictionary<string, PlayerMapSnapshot?>(SupportedLocales.Length);
        foreach (string candidate in SupportedLocales)
            byLocale[candidate] = TryReadSnapshot(candidate);

        List<MiniMapCellDto> cells = MergeGeometry(byLocale.Values);
        Dictionary<string, Dictionary<int, string>> namesByLocale = BuildNamesByLocationId(byLocale);
        var loadedCells = new List<MiniMapCellDto>(cells.Count);
        foreach (MiniMapCellDto cell in cells)
        {
            // Cells without a positive ID, or not marked as existing, get no name.
            if (cell.Id <= 0 || !cell.Exists)
            {
                cell.Name = "";
                loadedCells.Add(cell);
                continue;
            }

            // Name lookup order: active locale, then the first other locale that has a non-blank
            // name, then empty.
            if (TryGetName(namesByLocale, activeLocale, cell.Id, out string localized))
                cell.Name = localized;
            else if (TryGetFallbackName(namesByLocale, activeLocale, cell.Id, out string fallback))
                cell.Name = fallback;
            else
                cell.Name = "";
            loadedCells.Add(cell);
        }

        var loadedRegions = new List<RegionNameDto>();
        // Region names are not merged across locales; with no valid file for the active locale,
        // the list is empty.
        if (byLocale.TryGetValue(activeLocale, out PlayerMapSnapshot? active))
            CopyRegionNames(active?.Regions, loadedRegions);

        return new LoadedMap
        {
            Cells = loadedCells,
            Regions = loadedRegions,
        };
    }

    public void Save(DSMap map, string locale)
    {
        string activeLocale = ClientDataPaths.NormalizeLocale(locale);
        // Only the active locale's file is written, while geometry stored under other locales
        // still joins in on the next Load.
        var snapshot = new PlayerMapSnapshot
        {
            Version = CacheVersion,
            Cells = map.ExportVisibleCells(),
            Regions = MergeRegionNames(
                TryReadSnapshot(activeLocale)?.Regions,
                map.ExportRegionNames()),
        };

        // Directory, serialization or write failures are only reported as a Godot warning, and
        // Save returns normally.
        try
        {
            ClientDataPaths.EnsureDirectory("user://client/cache/world_map");
            string path = GetCachePath(activeLocale);
            string json = JsonSerializer.Serialize(snapshot, JsonWriteOptions);
            File.WriteAllText(path, json);
        }
        catch (Exception e)
        {
            GD.PushWarning("PlayerMapCache: не удалось сохранить карту: " + e.Message);
        }
    }

    private static List<MiniMapCellDto> MergeGeometry(IEnumerable<PlayerMapSnapshot?> snapshots)
    {
        // The packed X, Y, Z key turns the same position from several locale files into one cell;
        // IDs are not compared.
        var byPosition = new Dictionary<long, MiniMapCellDto>();
        foreach (PlayerMapSnapshot? snapshot in snapshots)
        {
            if (snapshot?.Cells == null)
                continue;
            foreach (MiniMapCellDto dto in snapshot.Cells)
            {
                long key = TDSCell.PackPositionKey(dto.X, dto.Y, dto.Z);
                if (!byPosition.TryGetValue(key, out MiniMapCellDto? existing))
                {
                    byPosition[key] = dto;
                    continue;
                }

                // The snapshot read later is passed as right, so it wins ties.
                byPosition[key] = PreferCell(existing, dto);
            }
        }
        return byPosition.Values.ToList();
    }

    private static MiniMapCellDto PreferCell(MiniMapCellDto left, MiniMapCellDto right)
    {
        MiniMapCellDto result = ChoosePreferredCell(left, right);
        // The chosen DTO is changed in place. If left has RegionID 7 but does not exist, and right
        // exists with RegionID 0, right is kept and its RegionID becomes 7.
        if (result.KeyID <= 0)
            result.KeyID = left.KeyID > 0 ? left.KeyID : right.KeyID;
        if (result.RegionID <= 0)
            result.RegionID = left.RegionID > 0 ? left.RegionID : right.RegionID;
        return result;
    }

    /// <summary>
    /// Preference: an existing cell over a missing one, then a positive ID over a non-positive one,
    /// otherwise right.
    /// </summary>
    private static MiniMapCellDto ChoosePreferredCell(MiniMapCellDto left, MiniMapCellDto right)
    {
        if (right.Exists && !left.Exists)
            return right;
        if (left.Exists && !right.Exists)
            return left;
        if (right.Id > 0 && left.Id <= 0)
            return right;
        if (left.Id > 0 && right.Id <= 0)
            return left;
        return right;
    }

    private static Dictionary<string, Dictionary<int, string>> BuildNamesByLocationId(
        IReadOnlyDictionary<string, PlayerMapSnapshot?> snapshots)
    {
        var result = new Dictionary<string, Dictionary<int, string>>();
        foreach ((string locale, PlayerMapSnapshot? snapshot) in snapshots)
        {
            if (snapshot?.Cells == null)
                continue;
            var byId = new Dictionary<int, string>();
            foreach (MiniMapCellDto cell in snapshot.Cells)
            {
                // Blank names are skipped, and a locale with no names at all is left out of the
                // result.
                if (cell.Id <= 0 || string.IsNullOrWhiteSpace(cell.Name))
                    continue;
                byId[cell.Id] = cell.Name;
            }
            if (byId.Count > 0)
                result[locale] = byId;
        }
        return result;
    }

    private static bool TryGetName(
        Dictionary<string, Dictionary<int, string>> namesByLocale,
        string locale,
        int locationId,
        out string name)
    {
        name = "";
        if (!namesByLocale.TryGetValue(locale, out Dictionary<int, string>? names))
            return false;
        if (!names.TryGetValue(locationId, out string? value) || string.IsNullOrWhiteSpace(value))
            return false;
        name = value;
        return true;
    }

    private static bool TryGetFallbackName(
        Dictionary<string, Dictionary<int, string>> namesByLocale,
        string activeLocale,
        int locationId,
        out string name)
    {
        foreach ((string candidate, Dictionary<int, string> names) in namesByLocale)
        {
            // The active locale is skipped because TryGetName has already looked there.
            if (candidate != activeLocale && names.TryGetValue(locationId, out string? value) && !string.IsNullOrWhiteSpace(value))
            {
                name = value;
                return true;
            }
        }

        name = "";
        return false;
    }

    private PlayerMapSnapshot? TryReadSnapshot(string locale)
    {
        string path = GetCachePath(locale);
        if (!File.Exists(path))
            return null;
        try
        {
            string json = File.ReadAllText(path);
            PlayerMapSnapshot? snapshot = JsonSerializer.Deserialize<PlayerMapSnapshot>(json);
            // A version mismatch or null Cells is treated like a missing file; parse errors are
            // caught below and also give null.
            if (snapshot?.Version != CacheVersion || snapshot.Cells == null)
                return null;
            return snapshot;
        }
        catch (Exception e)
        {
            GD.PushWarning($"PlayerMapCache: не удалось прочитать {path}: {e.Message}");
            return null;
        }
    }

    private string GetCachePath(string locale)
        => ClientDataPaths.Globalize(ClientDataPaths.WorldMapCacheFile(locale));

    private static void CopyRegionNames(List<RegionNameDto>? source, List<RegionNameDto> target)
    {
        if (source == null)
            return;
        foreach (RegionNameDto row in source)
        {
            if (row.Id <= 0 || string.IsNullOrWhiteSpace(row.Name))
                continue;
            target.Add(new RegionNameDto { Id = row.Id, Name = row.Name });
        }
    }

    private static List<RegionNameDto> MergeRegionNames(
        IReadOnlyList<RegionNameDto>? alreadyOnDisk,
        IReadOnlyList<RegionNameDto>? knownInMemory)
    {
        var byId = new Dictionary<int, string>();
        AddRegionNames(byId, alreadyOnDisk);
        AddRegionNames(byId, knownInMemory);

        var result = new List<RegionNameDto>(byId.Count);
        foreach (KeyValuePair<int, string> pair in byId)
            result.Add(new RegionNameDto { Id = pair.Key, Name = pair.Value });
        // Sorting by ID gives a stable file order independent of dictionary order.
        result.Sort((left, right) => left.Id.CompareTo(right.Id));
        return result;
    }

    private static void AddRegionNames(Dictionary<int, string> byId, IReadOnlyList<RegionNameDto>? regions)
    {
        if (regions == null)
            return;
        foreach (RegionNameDto row in regions)
        {
            if (row.Id > 0 && !string.IsNullOrWhiteSpace(row.Name))
                byId[row.Id] = row.Name;
        }
    }

    /// <summary>Снимок v3: геометрия общая, названия локализованы по ID комнаты, регионы локализованы по RegionID.</summary>
    private sealed class PlayerMapSnapshot
    {
        public int Version { get; set; }
        public List<RegionNameDto>? Regions { get; set; }
        public List<MiniMapCellDto> Cells { get; set; } = new();
    }

    public sealed class MiniMapCellDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int LocType { get; set; }
        public int RegionID { get; set; }
        public int KeyID { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a file without exits deserializes without a null.
        /// </summary>
        public int[] Exits { get; set; } = Array.Empty<int>();
        public bool Rectangle { get; set; }
        public bool Visible { get; set; }
        public bool Exists { get; set; }
        public bool IsTube { get; set; }
        public bool FVertical { get; set; }

        /// <summary>
        /// Exits is cloned, so the DTO and the cell do not share one array.
        /// </summary>
        public static MiniMapCellDto FromCell(TDSCell cell) => new()
        {
            Id = cell.ID,
            Name = cell.Name,
            X = cell.X,
            Y = cell.Y,
            Z = cell.Z,
            LocType = cell.LocType,
            RegionID = cell.RegionID,
            KeyID = cell.KeyID,
            Rectangle = cell.Rectangle,
            Visible = cell.Visible,
            Exists = cell.Exists,
            IsTube = cell.IsTube,
            FVertical = cell.FVertical,
            Exits = (int[])cell.Exits.Clone(),
        };

        /// <summary>
        /// Unlike CellFromLoc, this keeps the stored Visible and Exists flags rather than forcing
        /// them true.
        /// </summary>
        public TDSCell ToCell() => new(
            id: Id,
            x: X,
            y: Y,
            z: Z,
            locType: LocType,
            rectangle: Rectangle,
            exits: (int[])Exits.Clone(),
            visible: Visible,
            exists: Exists,
            isTube: IsTube,
            vertical: FVertical)
        {
            Name = Name,
            RegionID = RegionID,
            KeyID = KeyID,
        };
    }
}
