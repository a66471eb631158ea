/*
 * Keeps a map of visited locations in two indexes, one by floor and packed position and one by
 * location id, plus region names. Location packets go through StoreLoc, which places the cell,
 * lays tube cells toward known neighbours on the same row or column, marks the map dirty and
 * raises OnChangeInfo. LoadFromCache fills gaps from the locale's cache file without overriding
 * cells from this session, and Flush writes back only after a change. Bounds track visible cells
 * as they are added.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Domain;

namespace BeldeVex.Map;

/// <summary>
/// Карта посещённых мест: ячейки по координатам (X, Y, этаж Z) и по ID локации, названия регионов.
/// Наполняется пакетами <c>loc</c>/<c>li</c>; между удалёнными соседями на одной линии кладутся трубы.
/// Хранится в <see cref="PlayerMapCache"/> (<c>user://client/cache/world_map/&lt;locale&gt;.json</c>).
/// </summary>
public sealed class DSMap
{
    /// <summary>
    /// Both indexes refer to the same cell objects, and PutCell keeps them in step. Tube cells have
    /// id 0, so they live only in the floor index.
    /// </summary>
    private readonly Dictionary<int, Dictionary<long, TDSCell>> _floors = new();
    private readonly Dictionary<int, TDSCell> _byLocationId = new();
    private readonly Dictionary<int, string> _regionNames = new();
    private string _locale = "";
    /// <summary>
    /// Set by new cells and region names, cleared by Flush and Clear; loading from the cache leaves
    /// it unchanged.
    /// </summary>
    private bool _dirty;

    /// <summary>Карта изменилась: новые ячейки, названия регионов, загрузка или очистка.</summary>
    public event Action OnChangeInfo;

    /// <summary>
    /// Bounds count only visible cells; they grow in PutCell and are recomputed from scratch only
    /// in Clear.
    /// </summary>
    public bool HasBounds { get; private set; }
    public int MinX { get; private set; }
    public int MaxX { get; private set; }
    public int MinY { get; private set; }
    public int MaxY { get; private set; }
    public int MinZ { get; private set; }
    public int MaxZ { get; private set; }

    /// <summary>Текущая локация игрока (полный пакет <c>loc</c>).</summary>
    public void ReadLocation(TDSLoc loc) => StoreLoc(loc);

    /// <summary>Описание локации для карты (<c>li</c> или ответ на запрос info).</summary>
    public void ReadShortLoc(TDSLoc loc) => StoreLoc(loc);

    public bool LocExists(int locationId) =>
        TryGetCellByLocationId(locationId, out TDSCell cell) && cell.Exists;

    public bool TryGetCellByLocationId(int locationId, out TDSCell cell)
    {
        cell = null;
        // Ids of 0 and below are never looked up, so tubes are never found by id.
        return locationId > 0 && _byLocationId.TryGetValue(locationId, out cell);
    }

    public bool FindCell(int x, int y, int z, out TDSCell cell)
    {
        cell = null;
        return _floors.TryGetValue(z, out Dictionary<long, TDSCell> floor)
               && floor.TryGetValue(TDSCell.PackPositionKey(x, y, z), out cell);
    }

    /// <summary>
    /// Returns the live floor collection, so it must not be enumerated while the map changes.
    /// </summary>
    public IEnumerable<TDSCell> CellsAtFloor(int z) =>
        _floors.TryGetValue(z, out Dictionary<long, TDSCell> floor) ? floor.Values : Array.Empty<TDSCell>();

    public bool TryGetRegionName(int regionId, out string name)
    {
        name = "";
        if (regionId <= 0 || !_regionNames.TryGetValue(regionId, out string stored))
            return false;
        name = stored;
        return true;
    }

    public void StoreRegion(TDSRegionInfo region)
    {
        if (region == null || region.ID <= 0 || string.IsNullOrWhiteSpace(region.Name))
            return;
        // An unchanged name neither dirties the map nor raises the event.
        if (_regionNames.TryGetValue(region.ID, out string known) && known == region.Name)
            return;
        _regionNames[region.ID] = region.Name;
        _dirty = true;
        OnChangeInfo?.Invoke();
    }

    public void Clear()
    {
        _floors.Clear();
        _byLocationId.Clear();
        _regionNames.Clear();
        // The map is not dirty after clearing, so Flush writes nothing and the cache file stays as
        // it was.
        _dirty = false;
        RecalculateBounds();
        OnChangeInfo?.Invoke();
    }

    /// <summary>Загрузить кэш локали; ячейки, уже полученные в этой сессии, не перезаписываются.</summary>
    public void LoadFromCache(string locale)
    {
        _locale = locale ?? "";
        PlayerMapCache.LoadedMap loaded = new PlayerMapCache().Load(_locale);
        foreach (PlayerMapCache.MiniMapCellDto dto in loaded.Cells)
        {
            // A cached cell is skipped if its position or its id is already taken, so session data
            // wins; regions likewise use TryAdd.
            if (FindCell(dto.X, dto.Y, dto.Z, out _) || (dto.Id > 0 && _byLocationId.ContainsKey(dto.Id)))
                continue;
            PutCell(dto.ToCell());
        }

        foreach (PlayerMapCache.RegionNameDto region in loaded.Regions)
            _regionNames.TryAdd(region.Id, region.Name);

        OnChangeInfo?.Invoke();
    }

    /// <summary>Сохранить карту под прежней локалью и перечитать названия для новой.</summary>
    public void OnLocaleChanged(string locale)
    {
        // Flush must come first: it saves under the old _locale, which LoadFromCache then
        // replaces.
        Flush();
        _floors.Clear();
        _byLocationId.Clear();
        _regionNames.Clear();
        LoadFromCache(locale);
    }

    /// <summary>Записать изменения в кэш текущей локали.</summary>
    public void Flush()
    {
        // Nothing is written before LoadFromCache has set a locale.
        if (!_dirty || string.IsNullOrEmpty(_locale))
            return;
        new PlayerMapCache().Save(this, _locale);
        _dirty = false;
    }

    public List<PlayerMapCache.MiniMapCellDto> ExportVisibleCells()
    {
        var result = new List<PlayerMapCache.MiniMapCellDto>();
        foreach (Dictionary<long, TDSCell> floor in _floors.Values)
        {
            foreach (TDSCell cell in floor.Values)
            {
                if (cell.Visible)
                    result.Add(PlayerMapCache.MiniMapCellDto.FromCell(cell));
            }
        }
        return result;
    }

    public List<PlayerMapCache.RegionNameDto> ExportRegionNames()
    {
        var result = new List<PlayerMapCache.RegionNameDto>(_regionNames.Count);
        foreach (KeyValuePair<int, string> pair in _regionNames)
            result.Add(new PlayerMapCache.RegionNameDto { Id = pair.Key, Name = pair.Value });
        return result;
    }

    private void StoreLoc(TDSLoc loc)
    {
        if (loc == null || loc.ID <= 0)
            return;

        TDSCell cell = MapTileIndex.CellFromLoc(loc);
        PutCell(cell);
        LayTubes(cell);
        _dirty = true;
        OnChangeInfo?.Invoke();
    }

    private void PutCell(TDSCell cell)
    {
        // When a location has moved, its old position entry is removed. For example, id 7 arriving
        // at (3,2,0) while stored at (1,2,0) clears (1,2,0).
        if (cell.ID > 0 && _byLocationId.TryGetValue(cell.ID, out TDSCell moved) && moved.PositionKey() != cell.PositionKey())
            RemoveAt(moved.X, moved.Y, moved.Z);

        // Whatever stood at the new position loses its id entry, so the id index never points at a
        // replaced cell. A tube there (id 0) is simply overwritten.
        if (FindCell(cell.X, cell.Y, cell.Z, out TDSCell previous) && previous.ID > 0 && previous.ID != cell.ID)
            _byLocationId.Remove(previous.ID);

        if (!_floors.TryGetValue(cell.Z, out Dictionary<long, TDSCell> floor))
        {
            floor = new Dictionary<long, TDSCell>();
            _floors[cell.Z] = floor;
        }
        floor[cell.PositionKey()] = cell;
        if (cell.ID > 0)
            _byLocationId[cell.ID] = cell;
        IncludeInBounds(cell);
    }

    private void RemoveAt(int x, int y, int z)
    {
        if (_floors.TryGetValue(z, out Dictionary<long, TDSCell> floor))
            floor.Remove(TDSCell.PackPositionKey(x, y, z));
    }

    /// <summary>Трубы в пустых клетках между ячейкой и известным соседом по выходу вперёд/назад/влево/вправо.</summary>
    private void LayTubes(TDSCell cell)
    {
        // Exit slots 0 and 1 are not considered. Only neighbours already known by id and on the
        // same floor get tubes.
        for (int exit = 2; exit < cell.Exits.Length; exit++)
        {
            if (!TryGetCellByLocationId(cell.Exits[exit], out TDSCell other) || other.Z != cell.Z)
                continue;

            bool vertical = other.X == cell.X;
            // Neighbours off the cell's row and column are skipped.
            if (!vertical && other.Y != cell.Y)
                continue;

            int from = vertical ? Math.Min(cell.Y, other.Y) : Math.Min(cell.X, other.X);
            int to = vertical ? Math.Max(cell.Y, other.Y) : Math.Max(cell.X, other.X);
            // Only the cells strictly between the two get tubes. For example, cell (2,5) with
            // neighbour (2,9) fills (2,6), (2,7) and (2,8), and adjacent cells get none.
            for (int step = from + 1; step < to; step++)
            {
                int x = vertical ? cell.X : step;
                int y = vertical ? step : cell.Y;
                // Existing cells, real or tube, are never overwritten by a tube.
                if (FindCell(x, y, cell.Z, out _))
                    continue;
                PutCell(new TDSCell(0, x, y, cell.Z, 0, false, new int[6], visible: true, exists: false, isTube: true, vertical: vertical)
                {
                    RegionID = cell.RegionID,
                });
            }
        }
    }

    private void RecalculateBounds()
    {
        HasBounds = false;
        MinX = MaxX = MinY = MaxY = MinZ = MaxZ = 0;
        foreach (Dictionary<long, TDSCell> floor in _floors.Values)
        {
            foreach (TDSCell cell in floor.Values)
                IncludeInBounds(cell);
        }
    }

    private void IncludeInBounds(TDSCell cell)
    {
        if (!cell.Visible)
            return;
        // The first visible cell seeds all six bounds.
        if (!HasBounds)
        {
            MinX = MaxX = cell.X;
            MinY = MaxY = cell.Y;
            MinZ = MaxZ = cell.Z;
            HasBounds = true;
            return;
        }
        MinX = Math.Min(MinX, cell.X);
        MaxX = Math.Max(MaxX, cell.X);
        MinY = Math.Min(MinY, cell.Y);
        MaxY = Math.Max(MaxY, cell.Y);
        MinZ = Math.Min(MinZ, cell.Z);
        MaxZ = Math.Max(MaxZ, cell.Z);
    }
}
