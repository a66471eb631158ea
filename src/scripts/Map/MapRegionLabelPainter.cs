/*
 * Draws region name labels above map regions onto a Godot Control, picking for each label a spot
 * that keeps clear of other regions' cells, markers and labels already placed. Draw copies the
 * view transform and highlight IDs into fields. CollectRegions then gathers each region's labelled
 * cells into reusable drafts, and BuildPaintOrder keeps the named regions in view, lowest first.
 * TryPlaceAndDraw scores shifted candidate rects and draws the cheapest one. Each placed rect goes
 * into _placed, so later regions pay a clash penalty for touching it. TryHit and TryGetRect read
 * the rects recorded by the latest Draw.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Domain;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Map;

public sealed class MapRegionLabelPainter
{
    private const int DesignFontSizePx = 11;
    /// <summary>
    /// Portrait layout scales the design size by PortraitUi.ContentScale and never goes below 11; a
    /// scale of 1.4 gives 15.4, rounded to 15.
    /// </summary>
    private int FontSizePx
    {
        get
        {
            if (!PortraitUi.IsPortraitLayout(_canvas))
            {
                return DesignFontSizePx;
            }
            return Mathf.Max(DesignFontSizePx, Mathf.RoundToInt(DesignFontSizePx * PortraitUi.ContentScale));
        }
    }
    /// <summary>
    /// Keyed by region ID and kept across Draw calls; drafts are cleared in place, so a region seen
    /// earlier keeps an empty draft.
    /// </summary>
    private readonly Dictionary<int, RegionDraft> _drafts = new();
    private readonly List<int> _paintOrder = new();
    /// <summary>
    /// Rects placed during the current Draw, which LabelClash checks each new candidate against.
    /// </summary>
    private readonly List<Rect2> _placed = new();
    /// <summary>
    /// Region and rect pairs from the latest Draw, read by TryHit and TryGetRect.
    /// </summary>
    private readonly List<PlacedLabel> _hits = new();
    private Control _canvas;
    private const float GapAboveRowPx = 4f;
    private const float ForeignPaddingPx = 2f;
    private const float HitPaddingPx = 2f;
    private const float LabelClearancePx = 3f;
    /// <summary>
    /// Caps the sideways search; with 4 px steps that is at most 80 steps to each side.
    /// </summary>
    private const float MaxShiftXPx = 320f;
    private const float ShiftStepXPx = 4f;
    /// <summary>
    /// Vertical offsets tried in this order; negative values lift the label further above its row.
    /// </summary>
    private static readonly float[] ShiftYPx =
    {
        0f, -8f, -16f, -28f,
    };
    /// <summary>
    /// One pixel of vertical shift costs as much as ten pixels of horizontal shift, so sideways
    /// moves are preferred.
    /// </summary>
    private const float ShiftYWeight = 10f;
    private const float ShiftXWeight = 1f;
    private const float OwnOverlapWeight = 2f;
    private const float IconOverlapWeight = 2f;
    private const float LabelClashPenalty = 10000f;
    /// <summary>
    /// A hundred times the clash penalty, so leaving the view partly costs more than crowding
    /// another label.
    /// </summary>
    private const float PartialOffscreenPenalty = 1000000f;

    /// <summary>
    /// Eight one-pixel offsets around the text; drawing the string at each one in OutlineColor
    /// forms a one-pixel outline.
    /// </summary>
    private static readonly Vector2[] OutlineOffsets =
    {
        new Vector2(-1, -1), new Vector2(0, -1), new Vector2(1, -1),
        new Vector2(-1, 0), new Vector2(1, 0),
        new Vector2(-1, 1), new Vector2(0, 1), new Vector2(1, 1),
    };
    private static readonly Color NormalFill = new Color(28f / 255f, 36f / 255f, 44f / 255f);
    private static readonly Color PlayerFill = new Color(122f / 255f, 78f / 255f, 28f / 255f);
    private static readonly Color QuestFill = new Color(24f / 255f, 78f / 255f, 48f / 255f);
    private static readonly Color OutlineColor = new Color(244f / 255f, 247f / 255f, 250f / 255f);
    /// <summary>
    /// Shared by all instances and built on first use by BoldFont.
    /// </summary>
    private static SystemFont _boldFont;
    private DSMap _map;
    private Rect2 _viewRect;
    private float _offsetX;
    private float _offsetY;
    private float _cellW;
    private float _cellH;
    private int _originX;
    private int _originY;
    private int _mapZ;
    private int _playerRegionId;
    private int _questRegionId;
    private int _playerLocationId;
    private int _corpseLocationId;
    private MapRouteOverlay _route;

    /// <summary>
    /// A negative TrackId is read as a negated location ID, so -42 looks up location 42 and returns
    /// that cell's region. A null quest, a non-negative TrackId, an unknown location or a
    /// non-positive region all give 0.
    /// </summary>
    public static int ResolveQuestRegionId(DSMap map, PlayerQuest quest)
    {
        if (quest == null || quest.TrackId >= 0)
        {
            return 0;
        }
        int locationId = -quest.TrackId;
        if (locationId <= 0 || !map.TryGetCellByLocationId(locationId, out TDSCell cell))
        {
            return 0;
        }
        return cell.RegionID > 0 ? cell.RegionID : 0;
    }

    public void Draw(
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
        int playerRegionId,
        int questRegionId,
        int playerLocationId,
        int corpseLocationId,
        MapRouteOverlay route)
    {
        _canvas = canvas;
        // Hits are cleared before the early return, so hit tests after a skipped draw find no
        // rects from older frames.
        _hits.Clear();
        // Zero cell sizes would break the divisions in TryCellRange, and a view of a pixel or less
        // has no room for labels.
        if (cellW <= 0f || cellH <= 0f || viewRect.Size.X <= 1f || viewRect.Size.Y <= 1f)
        {
            return;
        }

        _map = map;
        _viewRect = viewRect;
        _mapZ = mapZ;
        _originX = mapOriginX;
        _originY = mapOriginY;
        _offsetX = offsetX;
        _offsetY = offsetY;
        _cellW = cellW;
        _cellH = cellH;
        _playerRegionId = playerRegionId;
        _questRegionId = questRegionId;
        _playerLocationId = playerLocationId;
        _corpseLocationId = corpseLocationId;
        _route = route;
        _placed.Clear();
        SystemFont font = BoldFont();

        CollectRegions();
        BuildPaintOrder();
        for (int index = 0; index < _paintOrder.Count; index++)
        {
            TryPlaceAndDraw(canvas, font, _drafts[_paintOrder[index]], _paintOrder[index]);
        }
    }

    /// <summary>現在のフロアのセルを領域ごとに集め、横幅と視界内のセルを記録する。</summary>
    private void CollectRegions()
    {
        // Drafts are reused rather than rebuilt, so every stale entry must be reset before this
        // floor's cells are added.
        foreach (RegionDraft draft in _drafts.Values)
        {
            draft.Clear();
        }

        foreach (TDSCell cell in _map.CellsAtFloor(_mapZ))
        {
            if (!CountsForLabel(cell))
            {
                continue;
            }

            // The extent takes every labelled cell on the floor, even off-screen ones, so the wrap
            // width reflects the region's full width.
            RegionDraft draft = DraftOf(cell.RegionID);
            draft.AddExtent(cell.X);
            // Only cells whose screen rect touches the view count toward the label's position.
            if (!CellScreenRect(cell.X, cell.Y).Intersects(_viewRect))
            {
                continue;
            }
            draft.AddViewCell(cell.X, cell.Y);
        }
    }

    /// <summary>視界に入っている名前付きの領域を、下から順（Y が大きい順）に並べる。</summary>
    private void BuildPaintOrder()
    {
        _paintOrder.Clear();
        foreach (KeyValuePair<int, RegionDraft> pair in _drafts)
        {
            RegionDraft draft = pair.Value;
            if (draft.ViewCells.Count == 0 || !draft.HasExtent)
            {
                continue;
            }
            // Regions with no name, or with a name MapRegionLabelRules hides, get no label.
            if (!_map.TryGetRegionName(pair.Key, out string name) || MapRegionLabelRules.IsHiddenRegionName(name)) continue;
            draft.LabelName = name;
            _paintOrder.Add(pair.Key);
        }

        _paintOrder.Sort(ComparePaintOrder);
    }

    /// <summary>
    /// Larger ViewTopY comes first, so with tops 7 and 3, region 7 is placed first. Ties fall back
    /// to ascending ID, so the order stays the same from frame to frame.
    /// </summary>
    private int ComparePaintOrder(int leftId, int rightId)
    {
        RegionDraft left = _drafts[leftId];
        RegionDraft right = _drafts[rightId];
        int byTop = right.ViewTopY.CompareTo(left.ViewTopY);
        if (byTop != 0)
        {
            return byTop;
        }
        return leftId.CompareTo(rightId);
    }

    /// <summary>
    /// 基準位置は視界内の最上段セルの中心、領域上端の GapAboveRowPx 上。
    /// 左右と上へずらした候補を評価し、スコアが最小の位置に描く。置ける候補がなければ描かない。
    /// </summary>
    private void TryPlaceAndDraw(Control canvas, Font font, RegionDraft draft, int regionId)
    {
        float lineHeight = font.GetHeight(FontSizePx);
        if (lineHeight <= 0f)
        {
            return;
        }

        // Width of the region's full column span; MinX 2, MaxX 6 and a 20 px cell give 100 px.
        float columnSpanWidth = (draft.MaxX - draft.MinX + 1) * _cellW;
        bool canWrap = MapRegionLabelRules.TryWrap(
            font, draft.LabelName, columnSpanWidth, FontSizePx,
            out string line1, out string line2, out float blockWidth);
        if (blockWidth <= 0f)
        {
            return;
        }

        // Two lines when TryWrap split the name, otherwise one.
        float blockHeight = canWrap ? lineHeight * 2f : lineHeight;
        float rowTop = CellTop(draft.ViewTopY);
        // Mean of the centres of the region's top visible row.
        float idealCenterX = TopRowCenterX(draft);
        // Label centres must stay between the centres of the region's leftmost and rightmost
        // columns.
        float leftCenter = CellCenterX(draft.MinX);
        float rightCenter = CellCenterX(draft.MaxX);
        // A span of 100 px with a 60 px block gives a 60 px range, which is 15 steps of 4 px.
        float shiftRange = Mathf.Min(columnSpanWidth, blockWidth);
        if (shiftRange > MaxShiftXPx)
        {
            shiftRange = MaxShiftXPx;
        }

        bool found = false;
        bool stop = false;
        float bestScore = float.MaxValue;
        Rect2 bestRect = default;

        // Keeps the lowest-scoring accepted candidate. An unshifted candidate with a zero score
        // ends the search, since nothing can beat it.
        void Consider(float dx, float dy)
        {
            float centerX = idealCenterX + dx;
            if (centerX < leftCenter - 0.01f || centerX > rightCenter + 0.01f)
            {
                return;
            }
            if (!TryCandidate(centerX, idealCenterX, rowTop + dy, blockWidth, blockHeight, rowTop,
                              regionId, out Rect2 rect, out float score))
            {
                return;
            }
            if (score >= bestScore)
            {
                return;
            }
            bestScore = score;
            bestRect = rect;
            found = true;
            if (Math.Abs(dx) <= 0.01f && Math.Abs(dy) <= 0.01f && score <= 0.01f)
            {
                stop = true;
            }
        }

        // Tries each vertical offset in turn, and within it dx 0, +4, -4, +8, -8 and so on.
        // Because a new best needs a strictly lower score, ties keep the candidate found first.
        int xSteps = Mathf.FloorToInt(shiftRange / ShiftStepXPx);
        for (int row = 0; row < ShiftYPx.Length && !stop; row++)
        {
            float dy = ShiftYPx[row];
            for (int step = 0; step <= xSteps && !stop; step++)
            {
                float dx = step * ShiftStepXPx;
                Consider(dx, dy);
                if (step > 0 && !stop)
                {
                    Consider(-dx, dy);
                }
            }
        }

        // When no candidate passes the hard checks, the region is neither drawn nor hittable.
        if (!found)
        {
            return;
        }

        // Recorded before the next region is placed, so its LabelClash sees this label.
        _placed.Add(bestRect);
        _hits.Add(new PlacedLabel(regionId, bestRect));
        DrawLabel(canvas, font, bestRect, line1, line2, canWrap, lineHeight, FillColor(regionId));
    }

    /// <summary>帯に収まり、視界と交わり、他領域と重ならなければ配置可能。ずれ・重なり・ラベル衝突・画面外をスコアに加える。</summary>
    private bool TryCandidate(
        float centerX,
        float idealCenterX,
        float shiftedRowTop,
        float blockWidth,
        float blockHeight,
        float rowTop,
        int regionId,
        out Rect2 rect,
        out float score)
    {
        // The block is centred on centerX and its bottom sits GapAboveRowPx above the shifted row
        // top.
        rect = new Rect2(centerX - blockWidth * 0.5f, shiftedRowTop - GapAboveRowPx - blockHeight, blockWidth, blockHeight);
        score = 0f;
        if (rect.End.Y > rowTop + 0.01f)
        {
            return false;
        }
        // A candidate must touch the view at least partly; being fully inside only affects the
        // score.
        if (!rect.Intersects(_viewRect))
        {
            return false;
        }
        // Overlapping another region's cells is a hard rejection, not a cost.
        if (HitsForeignRegion(rect, regionId))
        {
            return false;
        }

        MeasureSoftOverlap(rect, regionId, out float ownArea, out float iconArea);
        float dy = shiftedRowTop - rowTop;
        float dx = centerX - idealCenterX;
        // With dy -8, dx 12 and no overlaps, the score is 8×10 + 12 = 92.
        score = Math.Abs(dy) * ShiftYWeight + Math.Abs(dx) * ShiftXWeight;
        score += ownArea * OwnOverlapWeight;
        score += iconArea * IconOverlapWeight;
        score += LabelClash(rect);
        if (!IsFullyInside(_viewRect, rect))
        {
            score += PartialOffscreenPenalty;
        }

        return true;
    }

    /// <summary>
    /// Pads the rect by 2 px and scans the cells under it. It returns true at the first labelled
    /// cell of another positive region whose rect meets it; cells without a region never block.
    /// </summary>
    private bool HitsForeignRegion(Rect2 textRect, int regionId)
    {
        Rect2 padded = Inflate(textRect, ForeignPaddingPx);
        if (!TryCellRange(padded, out int x0, out int y0, out int x1, out int y1))
        {
            return false;
        }
        for (int cellY = y0; cellY <= y1; cellY++)
        {
            for (int cellX = x0; cellX <= x1; cellX++)
            {
                if (!_map.FindCell(cellX, cellY, _mapZ, out TDSCell cell) || !CountsForLabel(cell))
                {
                    continue;
                }
                if (cell.RegionID == regionId || cell.RegionID <= 0)
                {
                    continue;
                }
                if (padded.Intersects(CellScreenRect(cellX, cellY)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// ラベルと自領域のセルとの重なり面積、およびマーカーとの重なり面積を測る。
    /// </summary>
    private void MeasureSoftOverlap(Rect2 textRect, int regionId, out float ownArea, out float iconArea)
    {
        ownArea = 0f;
        iconArea = 0f;
        if (!TryCellRange(textRect, out int x0, out int y0, out int x1, out int y1))
        {
            return;
        }

        for (int cellY = y0; cellY <= y1; cellY++)
        {
            for (int cellX = x0; cellX <= x1; cellX++)
            {
                // Hidden cells are skipped, as are cells that are neither tubes nor real
                // locations.
                if (!_map.FindCell(cellX, cellY, _mapZ, out TDSCell cell) || !cell.Visible)
                {
                    continue;
                }
                if (!cell.IsTube && cell.ID <= 0)
                {
                    continue;
                }

                Rect2 cellRect = CellScreenRect(cellX, cellY);
                if (cell.RegionID == regionId && textRect.Intersects(cellRect))
                {
                    ownArea += OverlapArea(textRect, cellRect);
                }
                // Marker overlap counts whether the cell belongs to this region or another one.
                if (!CellHasMarker(cell))
                {
                    continue;
                }

                Rect2 markerRect = MarkerRect(cell, cellRect);
                if (!textRect.Intersects(markerRect))
                {
                    continue;
                }
                iconArea += OverlapArea(textRect, markerRect);
            }
        }
    }

    /// <summary>
    /// Each earlier label closer than 3 px adds 10000 plus the overlap area, so a 20 px² overlap
    /// costs 10020.
    /// </summary>
    private float LabelClash(Rect2 textRect)
    {
        float clash = 0f;
        for (int index = 0; index < _placed.Count; index++)
        {
            Rect2 other = _placed[index];
            if (EdgeGap(textRect, other) >= LabelClearancePx)
            {
                continue;
            }
            clash += LabelClashPenalty + OverlapArea(textRect, other);
        }
        return clash;
    }

    /// <summary>
    /// A cell with a positive ID has a marker if it holds the player, a key, the corpse, a route
    /// stop, or a MapLocIcons icon. Cells with ID 0 or below never have one.
    /// </summary>
    private bool CellHasMarker(TDSCell cell)
    {
        if (cell.ID <= 0)
        {
            return false;
        }
        if (_playerLocationId > 0 && cell.ID == _playerLocationId)
        {
            return true;
        }
        if (cell.KeyID > 0)
        {
            return true;
        }
        if (_corpseLocationId > 0 && cell.ID == _corpseLocationId)
        {
            return true;
        }
        if (_route != null && _route.ContainsLocation(cell.ID))
        {
            return true;
        }
        return MapLocIcons.GetCT(cell) != null;
    }

    /// <summary>
    /// Key and player markers claim the whole cell. Other markers use the icon rect, falling back
    /// to the whole cell when that rect is empty.
    /// </summary>
    private Rect2 MarkerRect(TDSCell cell, Rect2 cellRect)
    {
        if (cell.KeyID > 0 || (_playerLocationId > 0 && cell.ID == _playerLocationId))
        {
            return cellRect;
        }
        Rect2 iconRect = MapLocIcons.GetIconRect(cellRect);
        if (iconRect.Size.X <= 0f || iconRect.Size.Y <= 0f)
        {
            return cellRect;
        }
        return iconRect;
    }

    private void DrawLabel(
        Control canvas,
        Font font,
        Rect2 rect,
        string line1,
        string line2,
        bool twoLines,
        float lineHeight,
        Color fill)
    {
        // Baselines sit one ascent below each line's top; the second line starts one line height
        // lower.
        float ascent = font.GetAscent(FontSizePx);
        DrawOutlinedLine(canvas, font, rect, line1, rect.Position.Y + ascent, fill, FontSizePx);
        if (twoLines)
        {
            DrawOutlinedLine(canvas, font, rect, line2, rect.Position.Y + lineHeight + ascent, fill, FontSizePx);
        }
    }

    private static void DrawOutlinedLine(
        Control canvas,
        Font font,
        Rect2 rect,
        string text,
        float baseline,
        Color fill,
        int fontSize)
    {
        // Each line is centred within the block width on its own, so a shorter second line is
        // still centred.
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize).X;
        float x = rect.Position.X + (rect.Size.X - width) * 0.5f;
        // Outline copies are drawn first so the fill colour ends up on top.
        for (int index = 0; index < OutlineOffsets.Length; index++)
        {
            Vector2 offset = OutlineOffsets[index];
            canvas.DrawString(font, new Vector2(x + offset.X, baseline + offset.Y), text,
                HorizontalAlignment.Left, -1f, fontSize, OutlineColor);
        }
        canvas.DrawString(font, new Vector2(x, baseline), text, HorizontalAlignment.Left, -1f, fontSize, fill);
    }

    /// <summary>入力の当たり判定を空ける。</summary>
    public void ClearHits()
    {
        _hits.Clear();
    }

    /// <summary>画面上の点から領域 ID を返す。領域ラベルでなければ false。</summary>
    public bool TryHit(Vector2 localPoint, out int regionId)
    {
        // Searched newest first, so where padded rects overlap, the label drawn later, and so on
        // top, wins.
        for (int index = _hits.Count - 1; index >= 0; index--)
        {
            PlacedLabel label = _hits[index];
            if (Inflate(label.Rect, HitPaddingPx).HasPoint(localPoint))
            {
                regionId = label.RegionId;
                return true;
            }
        }
        regionId = 0;
        return false;
    }

    /// <summary>領域に付いている文字のボックス（マップ画面のローカル座標）。まだ描いていなければ false。</summary>
    public bool TryGetRect(int regionId, out Rect2 rect)
    {
        for (int index = _hits.Count - 1; index >= 0; index--)
        {
            PlacedLabel label = _hits[index];
            if (label.RegionId != regionId)
            {
                continue;
            }
            rect = label.Rect;
            return true;
        }
        rect = default;
        return false;
    }

    /// <summary>
    /// The player's region takes priority over the quest region when both IDs match.
    /// </summary>
    private Color FillColor(int regionId)
    {
        if (_playerRegionId > 0 && regionId == _playerRegionId)
        {
            return PlayerFill;
        }
        if (_questRegionId > 0 && regionId == _questRegionId)
        {
            return QuestFill;
        }
        return NormalFill;
    }

    /// <summary>
    /// Needs a positive region and a visible cell. Tubes, cells with a location ID, and any cell of
    /// the player or quest region count.
    /// </summary>
    private bool CountsForLabel(TDSCell cell)
    {
        if (cell.RegionID <= 0 || !cell.Visible)
        {
            return false;
        }
        return cell.IsTube || cell.ID > 0 || cell.RegionID == _playerRegionId || cell.RegionID == _questRegionId;
    }

    private RegionDraft DraftOf(int regionId)
    {
        if (_drafts.TryGetValue(regionId, out RegionDraft draft))
        {
            return draft;
        }
        draft = new RegionDraft();
        _drafts[regionId] = draft;
        return draft;
    }

    /// <summary>
    /// Top-row cells at X 3 and 5 average to the centre of column 4.
    /// </summary>
    private float TopRowCenterX(RegionDraft draft)
    {
        float sumX = 0f;
        int count = 0;
        for (int index = 0; index < draft.ViewCells.Count; index++)
        {
            Vector2I cell = draft.ViewCells[index];
            if (cell.Y != draft.ViewTopY)
            {
                continue;
            }
            sumX += CellCenterX(cell.X);
            count++;
        }
        if (count == 0)
        {
            return CellCenterX(draft.MinX);
        }
        return sumX / count;
    }

    /// <summary>
    /// With offsetX 10, origin 0, cellW 20 and X 2, the centre is 10 + 40 + 10 = 60.
    /// </summary>
    private float CellCenterX(int cellX)
    {
        return _offsetX + (cellX - _originX) * _cellW + _cellW * 0.5f;
    }

    private float CellTop(int cellY)
    {
        return _offsetY + (cellY - _originY) * _cellH;
    }

    private Rect2 CellScreenRect(int cellX, int cellY)
    {
        return new Rect2(
            CellCenterX(cellX) - _cellW * 0.5f,
            CellTop(cellY),
            _cellW,
            _cellH);
    }

    /// <summary>
    /// Inverse of the cell-to-screen mapping. 0.01 is taken off End so that a rect ending exactly
    /// on a cell edge excludes the next cell. A rect from X 10 to 50 with offset 10 and cellW 20
    /// covers columns 0 and 1.
    /// </summary>
    private bool TryCellRange(Rect2 screen, out int x0, out int y0, out int x1, out int y1)
    {
        x0 = Mathf.FloorToInt((screen.Position.X - _offsetX) / _cellW) + _originX;
        y0 = Mathf.FloorToInt((screen.Position.Y - _offsetY) / _cellH) + _originY;
        x1 = Mathf.FloorToInt((screen.End.X - 0.01f - _offsetX) / _cellW) + _originX;
        y1 = Mathf.FloorToInt((screen.End.Y - 0.01f - _offsetY) / _cellH) + _originY;
        if (x1 < x0 || y1 < y0)
        {
            x0 = y0 = x1 = y1 = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Bold Tahoma with grey antialiasing, built once and cached in _boldFont.
    /// </summary>
    private static SystemFont BoldFont()
    {
        if (_boldFont != null)
        {
            return _boldFont;
        }
        _boldFont = new SystemFont
        {
            FontNames = new[] { "Tahoma" },
            FontWeight = 700,
            Antialiasing = TextServer.FontAntialiasing.Gray,
        };
        return _boldFont;
    }

    /// <summary>
    /// Shared edges count as inside.
    /// </summary>
    private static bool IsFullyInside(Rect2 outer, Rect2 inner)
    {
        return inner.Position.X >= outer.Position.X
            && inner.Position.Y >= outer.Position.Y
            && inner.End.X <= outer.End.X
            && inner.End.Y <= outer.End.Y;
    }

    private static Rect2 Inflate(Rect2 rect, float amount)
    {
        return new Rect2(
            rect.Position.X - amount,
            rect.Position.Y - amount,
            rect.Size.X + amount * 2f,
            rect.Size.Y + amount * 2f);
    }

    /// <summary>
    /// Intersection area of the two rects; rects that only touch give 0.
    /// </summary>
    private static float OverlapArea(Rect2 left, Rect2 right)
    {
        float right0 = Mathf.Max(left.Position.X, right.Position.X);
        float top0 = Mathf.Max(left.Position.Y, right.Position.Y);
        float right1 = Mathf.Min(left.End.X, right.End.X);
        float bottom1 = Mathf.Min(left.End.Y, right.End.Y);
        if (right1 <= right0 || bottom1 <= top0)
        {
            return 0f;
        }
        return (right1 - right0) * (bottom1 - top0);
    }

    /// <summary>
    /// Returns a negative value when the rects overlap, giving the shallower of the two
    /// penetrations. It returns the gap along one axis when their spans overlap on the other, and
    /// the corner distance otherwise: gaps of 3 and 4 give 5.
    /// </summary>
    private static float EdgeGap(Rect2 left, Rect2 right)
    {
        float dx = Mathf.Max(right.Position.X - left.End.X, left.Position.X - right.End.X);
        float dy = Mathf.Max(right.Position.Y - left.End.Y, left.Position.Y - right.End.Y);
        if (dx < 0f && dy < 0f)
        {
            return Mathf.Max(dx, dy);
        }
        if (dx < 0f)
        {
            return dy;
        }
        if (dy < 0f)
        {
            return dx;
        }
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    private readonly struct PlacedLabel
    {
        public PlacedLabel(int regionId, Rect2 rect)
        {
            RegionId = regionId;
            Rect = rect;
        }

        public int RegionId { get; }

        public Rect2 Rect { get; }
    }

    /// <summary>
    /// Scratch data for one region in one Draw, cleared and refilled each frame.
    /// </summary>
    private sealed class RegionDraft
    {
        /// <summary>視界外も含めた領域の横幅。</summary>
        public int MinX;
        public int MaxX;
        public bool HasExtent;

        /// <summary>視界に入っているセルだけ。</summary>
        public readonly List<Vector2I> ViewCells = new();
        /// <summary>
        /// Smallest Y among the visible cells, meaning the topmost row on screen; HasViewTop marks
        /// whether it has been set yet.
        /// </summary>
        public int ViewTopY;
        public bool HasViewTop;
        /// <summary>
        /// Set only by BuildPaintOrder for regions that get a label.
        /// </summary>
        public string LabelName = "";

        /// <summary>
        /// Clearing rather than replacing the list keeps its capacity for the next frame.
        /// </summary>
        public void Clear()
        {
            ViewCells.Clear();
            LabelName = "";
            HasExtent = false;
            HasViewTop = false;
            MinX = MaxX = ViewTopY = 0;
        }

        /// <summary>
        /// The first call seeds both ends; later calls only widen the range.
        /// </summary>
        public void AddExtent(int x)
        {
            if (!HasExtent)
            {
                MinX = x;
                MaxX = x;
                HasExtent = true;
                return;
            }
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
        }

        public void AddViewCell(int x, int y)
        {
            ViewCells.Add(new Vector2I(x, y));
            if (!HasViewTop || y < ViewTopY)
            {
                ViewTopY = y;
                HasViewTop = true;
            }
        }
    }
}
