/*
 * Shared pixel sizes and slot counts for affect icon strips and grids. Both grid footprints are
 * computed from one cell size and gap.
 */
using Godot;

namespace BeldeVex.UI;

public static class AffectLayout
{
    public const float MainIconSizePx = 42f;
    public const float CompactIconSizePx = 30f;   // avatar brief tiles
    public const float ListIconSizePx = 36f;      // person list
    public const int StripSeparationPx = 4;       // horizontal gap
    /// <summary>
    /// Equals MainGridColumns × MainGridRows (6 × 3) but is not derived from them, so change the
    /// three together.
    /// </summary>
    public const int MainGridSlots = 18;          // 6 cols × 3 rows
    public const int MainGridColumns = 6;
    public const int MainGridRows = 3;
    public const int MainGridGapPx = 2;           // per-cell spacing
    public const float MainGridIconSizePx = 32f;
    public const float DespawnGlowSeconds = 0.5f;
    public const float DespawnFadeSeconds = 0.32f;
    public const int DespawnGlowPadPx = 8;
    // target affects grid
    public const int TargetGridColumns = 4;
    public const int TargetGridRows = 3;
    public const int TargetGridSlots = 12;
    public const int TargetGridMinInsetPx = 16;
    public const int LandscapeTargetLeftInsetPx = 8;

    public static Vector2 MainGridSizePx => GridSizePx(MainGridColumns, MainGridRows);
    public static Vector2 TargetGridSizePx => GridSizePx(TargetGridColumns, TargetGridRows);

    /// <summary>
    /// Both grids use the main grid's 32px cell and 2px gap. For example, the 6×3 main grid is
    /// 6·32+5·2 = 202 by 3·32+2·2 = 100, and the 4×3 target grid is 134 by 100.
    /// </summary>
    static Vector2 GridSizePx(int columns, int rows) => new(
        columns * MainGridIconSizePx + (columns - 1) * MainGridGapPx,
        rows * MainGridIconSizePx + (rows - 1) * MainGridGapPx);
}
