/*
 * Draws one floor of a tile map onto a Godot Control: wall sprites cut from a 4×18 atlas, then
 * location icons and markers on top. It offers two layouts. DrawMapCentered places an anchor cell
 * at a screen point. DrawMap walks a window grid from an origin cell and a pixel phase. Either one
 * can first draw a faded, offset preview of another floor near the player, picked by the caller or
 * by stair detection. The grid path draws every wall first and records each painted cell in
 * _floorPaint, then region labels, then foreground from that list, so labels sit between walls and
 * icons. The scratch collections are reused and cleared at the start of each pass.
 */
using BeldeVex.Domain;
using BeldeVex.Protocol;
using BeldeVex.UI;
using Godot;
using System.Collections.Generic;

namespace BeldeVex.Map;

/// <summary>
/// Параметры рисования стен иконкой.
/// Walls.GRF::map_tile_atlas.png: колонки walltype 0..3, строки wallnum 00..17, ячейка 20×20.
/// </summary>
public sealed class MapGraphPainter
{
    /// <summary>Радиус превью соседнего этажа по ячейкам.</summary>
    private const int AdjacentFloorCellRadius = 10;

    public static readonly Color BackColor = new(0.50980395f, 0.57254905f, 0.61960787f, 1f);

    /// <summary>
    /// The current floor is drawn at alpha 0.92 over the background.
    /// </summary>
    private static readonly Color MapDrawModulate = new(1f, 1f, 1f, 0.92f);
    /// <summary>
    /// Base alpha for the adjacent-floor preview, multiplied by adjacentFloorFade: a fade of 0.5
    /// gives 0.16.
    /// </summary>
    private static readonly Color AdjacentFloorModulate = new(1f, 1f, 1f, 0.32f);
    /// <summary>
    /// The preview is shifted 5 px right and down, so it does not line up exactly under the current
    /// floor's cells.
    /// </summary>
    private static readonly Vector2 AdjacentFloorPixelOffset = new(5f, 5f);

    private static readonly StringName WallsAtlasPath = "res://assets/map/map_tile_atlas.png";
    /// <summary>
    /// Loaded only when the primary atlas fails to load and this resource exists.
    /// </summary>
    private static readonly StringName WallsAtlasFallback = "res://assets/map/mapglobalimage_shade2.png";

    /// <summary>
    /// Shared by DrawMapCenteredFloor and DrawMapFloorWalls, which each clear it first; keys come
    /// from PositionKey, so a position yielded twice is drawn once.
    /// </summary>
    private readonly HashSet<long> _drawnScratch = new(); // для дедупликации ячеек
    /// <summary>
    /// Filled by DrawMapFloorWalls and read by DrawMapFloorForeground, so the two must run in that
    /// order within one DrawMap call.
    /// </summary>
    private readonly List<PaintedMapCell> _floorPaint = new(); // ячейки этажа для отрисовки передней части
    /// <summary>
    /// Its hit areas are cleared at the start of DrawMap and refilled by its Draw call, so the two
    /// hit-test methods above answer for the last DrawMap.
    /// </summary>
    private readonly MapRegionLabelPainter _regionLabels = new();

    public bool TryHitRegionLabel(Vector2 localPoint, out int regionId) =>
        _regionLabels.TryHit(localPoint, out regionId);

    public bool TryGetRegionLabelRect(int regionId, out Rect2 rect) =>
        _regionLabels.TryGetRect(regionId, out rect);

    /// <summary>
    /// Stays null until a load succeeds; every draw path returns early while it is null.
    /// </summary>
    private Texture2D _walls;      // единый атлас Walls (map_tile_atlas.png)
    private int _wallW;           // WWidth: ширина ячейки в цельной картинке
    private int _wallH;           // WHeight: высота ячейки в цельной картинке

    /// <summary>
    /// Does nothing once the atlas is loaded. After a failure _walls stays null, so each later call
    /// tries again and warns again.
    /// </summary>
    public void EnsureWallsLoaded()
    {
        if (_walls != null)
            return;
        _walls = GD.Load<Texture2D>(WallsAtlasPath);
        if (_walls == null && ResourceLoader.Exists(WallsAtlasFallback))
            _walls = GD.Load<Texture2D>(WallsAtlasFallback);
        if (_walls == null)
        {
            GD.PushWarning($"{nameof(MapGraphPainter)}: не найден атлас Walls {WallsAtlasPath}");
            return;
        }

        // 4 колонки (walltype) × 18 строк (wallnum).
        _wallW = Mathf.Max(1, _walls.GetWidth() / 4);
        _wallH = Mathf.Max(1, _walls.GetHeight() / 18);
    }

    /// <summary>Сплошной фон карты.</summary>
    public void DrawBackground(Control canvas, Rect2 rect)
    {
        canvas.DrawRect(rect, BackColor);
    }

    /// <summary>
    /// Тайловая отрисовка без камеры: ячейка (anchorX, anchorY) в центре mapCenter,
    /// каждая ячейка этажа — спрайт из атласа по wallType/wallNum.
    /// </summary>
    public void DrawMapCentered(
        Control canvas,
        DSMap map,
        Rect2 viewRect,
        int mapZ,
        float anchorX,
        float anchorY,
        float cellW,
        float cellH,
        Vector2 mapCenter,
        MapRouteOverlay route = null,
        int playerLocationId = 0,
        int corpseLocationId = 0,
        TDSLoc playerLoc = null,
        int? adjacentFloorZ = null,
        float adjacentFloorFade = 1f)
    {
        EnsureWallsLoaded();
        if (_walls == null || _wallW <= 0 || _wallH <= 0)
            return;

        // Принудительный соседний этаж или авто-лестница (этаж под игроком).
        int floor = mapZ;
        // An explicit adjacentFloorZ wins; otherwise stair detection decides. On failure floor is
        // reset to mapZ, so the out value is ignored and no preview is drawn.
        if (adjacentFloorZ.HasValue)
            floor = adjacentFloorZ.Value;
        else if (!TryResolveAdjacentFloorZ(map, mapZ, playerLocationId, playerLoc, out floor))
            floor = mapZ;

        // A fade at or below 0.001 skips an invisible extra pass.
        bool drawAdjacent = floor != mapZ && adjacentFloorFade > 0.001f;

        // The preview radius is centred on the player's cell if known, else on the rounded anchor:
        // anchorX 12.6 gives 13.
        int previewCenterX = playerLoc?.X ?? (int)Mathf.Round(anchorX);
        int previewCenterY = playerLoc?.Y ?? (int)Mathf.Round(anchorY);

        // Drawn before the current floor so that floor paints over it; a null route and zero ids
        // keep player, corpse and route markers off the preview.
        if (drawAdjacent)
        {
            var adjacentModulate = AdjacentFloorModulate;
            // Color is a struct, so changing A alters only this local copy, not the static field.
            adjacentModulate.A = AdjacentFloorModulate.A * adjacentFloorFade;
            DrawMapCenteredFloor(canvas, map, viewRect, floor, anchorX, anchorY,
                cellW, cellH, mapCenter, route: null, 0, 0, adjacentModulate, previewCenterX, previewCenterY, adjacentPreview: true);
        }

        DrawMapCenteredFloor(canvas, map, viewRect, mapZ, anchorX, anchorY,
            cellW, cellH, mapCenter, route, playerLocationId, corpseLocationId, MapDrawModulate);
    }

    /// <summary>
    /// Centred pass: each cell is drawn whole, wall then foreground, in enumeration order. There is
    /// no separate foreground pass and no region labels.
    /// </summary>
    private void DrawMapCenteredFloor(
        Control canvas,
        DSMap map,
        Rect2 viewRect,
        int mapZ,
        float anchorX,
        float anchorY,
        float cellW,
        float cellH,
        Vector2 mapCenter,
        MapRouteOverlay route,
        int playerLocationId,
        int corpseLocationId,
        Color modulate,
        int centerX = 0,
        int centerY = 0,
        bool adjacentPreview = false)
    {
        _drawnScratch.Clear();
        HashSet<long> seen = _drawnScratch;
        // The preview is limited to a square around the player; the main pass takes the whole
        // floor and relies on the viewRect cull below.
        IEnumerable<TDSCell> floorCells = adjacentPreview
            ? CellsAtFloorNear(map, mapZ, centerX, centerY, AdjacentFloorCellRadius)
            : map.CellsAtFloor(mapZ);

        foreach (TDSCell cell in floorCells)
        {
            Rect2 rect = CellRect(mapCenter, cell.X, cell.Y, cellW, cellH, anchorX, anchorY);
            if (adjacentPreview)
                rect.Position += AdjacentFloorPixelOffset;
            // Culling happens before the position key is recorded, so an off-screen cell does not
            // reserve its key.
            if (!rect.Intersects(viewRect))
                continue;
            if (!seen.Add(cell.PositionKey()))
                continue;
            DrawCell(canvas, cell, rect, playerLocationId, corpseLocationId, route, modulate);
        }
    }

    /// <summary>
    /// Square (not circular) filter: radius 10 keeps at most 21×21 cells. It is evaluated lazily
    /// while the caller iterates.
    /// </summary>
    private static IEnumerable<TDSCell> CellsAtFloorNear(DSMap map, int mapZ, int centerX, int centerY, int radius)
    {
        foreach (TDSCell cell in map.CellsAtFloor(mapZ))
        {
            if (System.Math.Abs(cell.X - centerX) <= radius && System.Math.Abs(cell.Y - centerY) <= radius)
                yield return cell;
        }
    }

    /// <summary>
    /// Places the anchor cell's centre on mapCenter, and fractional anchors scroll smoothly.
    /// Example: anchor (10,5), cell (12,5), cell 30×30, centre (200,150) gives fx=2 and a rect at
    /// (245,135) of size 30×30.
    /// </summary>
    private static Rect2 CellRect(Vector2 mapCenter, int curX, int curY, float cellW, float cellH, float anchorX, float anchorY)
    {
        float fx = curX - anchorX;
        float fy = curY - anchorY;
        return new Rect2(
            mapCenter + new Vector2(fx * cellW, fy * cellH) - new Vector2(cellW, cellH) * 0.5f,
            new Vector2(cellW, cellH));
    }

    /// <summary>
    /// Тайловая отрисовка по сетке окна, после сдвига мира.
    /// viewRect — видимая область; mapOriginX/Y — координата ячейки под левым верхним углом области;
    /// offsetX/Y — фаза, с которой рисуется первая ячейка (x = offsetX + (cellX — mapOriginX) * cellW, y — аналогично).
    /// </summary>
    public void DrawMap(
        Control canvas,
        DSMap map,
        Rect2 viewRect,
        int mapZ,
        int mapOriginX,
        int mapOriginY,
        float offsetX,
        float offsetY,
        float cellW,
        float cellH,
        int playerLocationId = 0,
        int corpseLocationId = 0,
        MapRouteOverlay route = null,
        TDSLoc playerLoc = null,
        int? adjacentFloorZ = null,
        float adjacentFloorFade = 1f,
        int playerRegionId = 0,
        int questRegionId = 0)
    {
        // Runs before the atlas check, so a frame that returns early leaves no stale label hits.
        _regionLabels.ClearHits();
        EnsureWallsLoaded();
        if (_walls == null || _wallW <= 0 || _wallH <= 0)
            return;

        // Принудительный соседний этаж или авто-лестница (этаж под игроком).
        int floor = mapZ;
        if (adjacentFloorZ.HasValue)
            floor = adjacentFloorZ.Value;
        else if (!TryResolveAdjacentFloorZ(map, mapZ, playerLocationId, playerLoc, out floor))
            floor = mapZ;

        // The grid preview needs playerLoc to centre its radius; unlike the centred layout it has
        // no anchor fallback.
        if (floor != mapZ && playerLoc != null && adjacentFloorFade > 0.001f)
        {
            var adjacentModulate = AdjacentFloorModulate;
            adjacentModulate.A = AdjacentFloorModulate.A * adjacentFloorFade;
            DrawMapFloorFromCells(canvas, viewRect, mapOriginX, mapOriginY, offsetX, offsetY, cellW, cellH,
                CellsAtFloorNear(map, floor, playerLoc.X, playerLoc.Y, AdjacentFloorCellRadius), 0, 0, null, adjacentModulate, adjacentPreview: true);
        }

        // Walls, then region labels, then foreground from the recorded cells: icons and markers
        // stay above labels.
        DrawMapFloorWalls(canvas, map, viewRect, mapZ, mapOriginX, mapOriginY, offsetX, offsetY, cellW, cellH, MapDrawModulate);

        _regionLabels.Draw(canvas, map, viewRect, mapZ, mapOriginX, mapOriginY, offsetX, offsetY, cellW, cellH,
            playerRegionId, questRegionId, playerLocationId, corpseLocationId, route);

        DrawMapFloorForeground(canvas, playerLocationId, corpseLocationId, route, MapDrawModulate);
    }

    /// <summary>
    /// Проверить, нужен ли полупрозрачный рендер соседнего этажа.
    /// </summary>
    public static bool ShouldShowAdjacentFloor(DSMap map, int mapZ, int playerLocationId, TDSLoc playerLoc, out int adjacentZ) =>
        TryResolveAdjacentFloorZ(map, mapZ, playerLocationId, playerLoc, out adjacentZ) && adjacentZ != mapZ;

    /// <summary>
    /// Определить этаж для полупрозрачного рендера (авто-лестница) по позиции игрока или его ячейке.
    /// </summary>
    public static bool TryResolveAdjacentFloorZ(DSMap map, int mapZ, int playerLocationId, TDSLoc playerLoc, out int adjacentZ)
    {
        adjacentZ = 0;
        map.TryGetCellByLocationId(playerLocationId, out TDSCell playerCell);

        if (playerLoc != null && playerLoc.ID > 0 && playerLoc.Z == mapZ)
            return MapStairFloorPreview.TryGetAdjacentFloorZ(playerLoc, playerCell, out adjacentZ);

        return playerCell != null && playerCell.Z == mapZ &&
               MapStairFloorPreview.TryGetAdjacentFloorZ(playerCell, mapZ, out adjacentZ);
    }

    /// <summary>
    /// Scans the window grid row by row from the origin cell, stepping one cell per column. It
    /// stops at the view's right or bottom edge or past the map's MaxX/MaxY. Example: offsetX -12,
    /// cellW 30, view ending at x=300 gives columns at -12, 18, … 288, which is 11 columns.
    /// </summary>
    private void DrawMapFloorWalls(
        Control canvas,
        DSMap map,
        Rect2 viewRect,
        int mapZ,
        int mapOriginX,
        int mapOriginY,
        float offsetX,
        float offsetY,
        float cellW,
        float cellH,
        Color modulate)
    {
        _floorPaint.Clear();
        _drawnScratch.Clear();
        HashSet<long> seen = _drawnScratch;

        // Screen rect of the cell being visited, moved by one cell per step.
        var gridVisible = new Rect2(offsetX, offsetY, cellW, cellH);
        int cell0Y = mapOriginY;
        while (gridVisible.Position.Y < viewRect.End.Y && cell0Y <= map.MaxY)
        {
            // Each row restarts at the horizontal phase offsetX.
            gridVisible.Position = new Vector2(offsetX, gridVisible.Position.Y);
            gridVisible.Size = new Vector2(cellW, cellH);

            int cell0X = mapOriginX;
            while (gridVisible.Position.X < viewRect.End.X && cell0X <= map.MaxX)
            {
                // Hidden or missing cells get no wall, no foreground and no entry in _floorPaint.
                if (map.FindCell(cell0X, cell0Y, mapZ, out TDSCell cell) && cell.Visible && seen.Add(cell.PositionKey()))
                {
                    DrawCellWall(canvas, cell, gridVisible, modulate);
                    // The rect is stored so that the foreground pass draws at exactly the same
                    // spot later.
                    _floorPaint.Add(new PaintedMapCell(cell, gridVisible));
                }

                gridVisible.Position += new Vector2(cellW, 0f);
                cell0X++;
            }

            gridVisible.Position = new Vector2(offsetX, gridVisible.Position.Y + cellH);
            cell0Y++;
        }
    }

    /// <summary>
    /// Draws icons and markers only for cells recorded by the last DrawMapFloorWalls, in the order
    /// they were painted.
    /// </summary>
    private void DrawMapFloorForeground(
        Control canvas,
        int playerLocationId,
        int corpseLocationId,
        MapRouteOverlay route,
        Color modulate)
    {
        for (int fi = 0; fi < _floorPaint.Count; fi++)
        {
            PaintedMapCell o = _floorPaint[fi];
            DrawCellForeground(canvas, o.Cell, o.Rect, playerLocationId, corpseLocationId, route, modulate);
        }
    }

    /// <summary>
    /// Grid-layout preview: uses the same position formula as the grid walk, x = offsetX + (cell.X
    /// - mapOriginX) * cellW, but iterates the given cells. Its own local set leaves _drawnScratch
    /// untouched.
    /// </summary>
    private void DrawMapFloorFromCells(
        Control canvas,
        Rect2 viewRect,
        int mapOriginX,
        int mapOriginY,
        float offsetX,
        float offsetY,
        float cellW,
        float cellH,
        IEnumerable<TDSCell> cells,
        int playerLocationId,
        int corpseLocationId,
        MapRouteOverlay route,
        Color modulate,
        bool adjacentPreview = false)
    {
        HashSet<long> drawnTile = new();
        foreach (TDSCell cell in cells)
        {
            var rect = new Rect2(
                offsetX + (cell.X - mapOriginX) * cellW,
                offsetY + (cell.Y - mapOriginY) * cellH,
                cellW,
                cellH);
            if (adjacentPreview)
                rect.Position += AdjacentFloorPixelOffset;
            if (!rect.Intersects(viewRect))
                continue;
            if (!drawnTile.Add(cell.PositionKey()))
                continue;
            DrawCell(canvas, cell, rect, playerLocationId, corpseLocationId, route, modulate);
        }
    }

    /// <summary>Ячейка: стена, затем иконка локации / маркеры (как один проход по сетке).</summary>
    private void DrawCell(
        Control canvas,
        TDSCell cell,
        Rect2 r,
        int playerLocationId,
        int corpseLocationId,
        MapRouteOverlay route,
        Color modulate)
    {
        // The wall goes first so the icon and markers land on top of it.
        DrawCellWall(canvas, cell, r, modulate);
        DrawCellForeground(canvas, cell, r, playerLocationId, corpseLocationId, route, modulate);
    }

    private void DrawCellWall(Control canvas, TDSCell cell, Rect2 r, Color modulate)
    {
        Rect2 src = SetWallSrc(cell.WallType, cell.WallNum);
        canvas.DrawTextureRectRegion(_walls, r, src, modulate);
    }

    /// <summary>Иконка локации, затем маркеры ключа, трупа, маршрута и игрока (поверх стен).</summary>
    private void DrawCellForeground(
        Control canvas,
        TDSCell cell,
        Rect2 r,
        int playerLocationId,
        int corpseLocationId,
        MapRouteOverlay route,
        Color modulate)
    {
        // Cells with ID 0 get a wall only: no icon and no markers.
        if (cell.ID == 0)
            return;

        Texture2D ct = MapLocIcons.GetCT(cell);
        if (ct != null)
        {
            Rect2 iconR = MapLocIcons.GetIconRect(r);
            if (iconR.Size.X > 0f && iconR.Size.Y > 0f)
                canvas.DrawTextureRect(ct, iconR, false, modulate);
        }

        // The key marker fills the whole cell, while the icon, corpse and route marker use the
        // inset rect.
        if (cell.KeyID > 0)
            DrawKeyMarker(canvas, r, modulate);

        if (corpseLocationId > 0 && cell.ID == corpseLocationId)
            DrawCorpseMarker(canvas, r, modulate);

        // The route marker and player pointer are drawn without modulate, so they stay fully
        // opaque even on the 0.92-alpha floor.
        if (route != null && route.ContainsLocation(cell.ID))
            DrawRouteMarker(canvas, r);

        if (playerLocationId > 0 && cell.ID == playerLocationId)
        {
            Texture2D pl = MapLocIcons.GetPlayer30();
            if (pl != null)
                canvas.DrawTextureRect(pl, r, false);
        }
    }

    private static void DrawRouteMarker(Control canvas, Rect2 cellRect)
    {
        Texture2D marker = MapLocIcons.GetRouteMarker();
        if (marker == null)
            return;
        Rect2 iconR = MapLocIcons.GetIconRect(cellRect);
        if (iconR.Size.X <= 0f || iconR.Size.Y <= 0f)
            return;
        canvas.DrawTextureRect(marker, iconR, false);
    }

    private static void DrawKeyMarker(Control canvas, Rect2 cellRect, Color modulate)
    {
        Texture2D marker = MapLocIcons.GetKeyMarker();
        if (marker == null)
            return;
        canvas.DrawTextureRect(marker, cellRect, false, modulate);
    }

    private static void DrawCorpseMarker(Control canvas, Rect2 cellRect, Color modulate)
    {
        Texture2D marker = MapLocIcons.GetCorpseMarker();
        if (marker == null)
            return;

        Rect2 iconR = MapLocIcons.GetIconRect(cellRect);
        if (iconR.Size.X <= 0f || iconR.Size.Y <= 0f)
            return;

        canvas.DrawTextureRect(marker, iconR, false, modulate);
    }

    /// <summary>
    /// Область атласа Walls под (wType/wNum).
    /// Колонки — walltype 0..3, строки — wallnum 00..17.
    /// </summary>
    private Rect2 SetWallSrc(int wType, int wNum)
    {
        // Only wNum is clamped, mapping out-of-range rows to row 0 or 17. Example: wType 2, wNum 5
        // with 20×20 cells gives the region (40,100,20,20).
        wNum = Mathf.Clamp(wNum, 0, 17);
        return new Rect2(wType * _wallW, wNum * _wallH, _wallW, _wallH);
    }

    /// <summary>Маркер игрока, центр на center.</summary>
    public void DrawPlayerMarker(Control canvas, Vector2 center, float cellW)
    {
        Texture2D pl = MapLocIcons.GetPlayer30();
        if (pl == null)
            return;
        // The square is sized from cellW alone and centred on center.
        Vector2 tl = center - new Vector2(cellW, cellW) * 0.5f;
        canvas.DrawTextureRect(pl, new Rect2(tl, new Vector2(cellW, cellW)), false);
    }

    /// <summary>Попадание в ячейку центровой раскладки (anchor — ячейка в центре, mapCenter — её экранный центр).</summary>
    public static bool TryHitCenteredCell(
        DSMap map,
        int mapZ,
        float anchorX,
        float anchorY,
        float cellW,
        float cellH,
        Vector2 mapCenter,
        Vector2 localPos,
        out TDSCell cell)
    {
        // Inverts CellRect: cell rects are centred on their coordinates, so rounding picks the
        // cell under the point. Example: anchor 10, centre x 200, cellW 30, point x 244 gives
        // 11.47, which rounds to 11; cell 11 spans 215..245.
        cell = null;
        if (cellW <= 0f || cellH <= 0f)
            return false;
        int cx = Mathf.RoundToInt(anchorX + (localPos.X - mapCenter.X) / cellW);
        int cy = Mathf.RoundToInt(anchorY + (localPos.Y - mapCenter.Y) / cellH);
        if (!map.FindCell(cx, cy, mapZ, out cell))
            return false;
        // A found cell still counts as a miss when hidden or when its ID is 0 or less.
        return cell.Visible && cell.ID > 0;
    }

    /// <summary>
    /// Pairs a cell with the screen rect its wall was drawn in, for the later foreground pass.
    /// </summary>
    private readonly struct PaintedMapCell
    {
        public readonly TDSCell Cell;
        public readonly Rect2 Rect;

        public PaintedMapCell(TDSCell cell, Rect2 rect)
        {
            Cell = cell;
            Rect = rect;
        }
    }
}
