/*
 * Gives the size metrics for the portrait combat flanks on each side of the map image. They all
 * scale by the shared icon scale from EntityStripPortraitLayout. The minimum flank width limits
 * how wide the location image may be, and FitEffectsGrid sizes the effects grid inside a flank.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Metrics for the portrait combat flanks beside the map image.
/// </summary>
public static class PortraitMapHudLayout
{
    public const float AvatarNameGap = 6f;
    public const float FlankPad = 4f;
    public const float NameMinWidth = 64f;

    /// <summary>
    /// Unified strip icon scale.
    /// </summary>
    public static float Scale =>
        EntityStripPortraitLayout.ComputeLandscapeMatchScale();

    /// <summary>
    /// At scale 1 the avatar is 75 by 100, a 3:4 ratio.
    /// </summary>
    public static float AvatarWidth =>
        75f * Scale;

    public static float AvatarHeight =>
        100f * Scale;

    /// <summary>
    /// Center 3×5 area grid: fill the flank height, then expand horizontally until either the height
    /// or row-width budget is reached.
    /// </summary>
    public static (int columns, float cellSize) FitEffectsGrid(float availableWidth, float availableHeight)
    {
        // The column count is fixed at 5. The cell is the smaller of the width fit and the height
        // fit, floored, then clamped to 12–72. For example, width 200 and height 90 give 39.2 and
        // about 29.3, so the cell is 29.
        const int cols = 5;
        const int rows = 3;
        const float gap = 1f;
        float byWidth = (availableWidth - gap * (cols - 1)) / cols;
        float byHeight = rows > 0 ? (availableHeight - (rows - 1) * gap) / rows : availableHeight;
        float cell = Godot.Mathf.Floor(Godot.Mathf.Min(byWidth, byHeight));
        cell = Godot.Mathf.Clamp(cell, 12f, 72f);
        return (cols, cell);
    }

    public static float ComputeMinFlankWidth(float iconScale)
    {
        // The name and the grid cap the icon scale separately, at 1.4 and 1.2. The flank takes the
        // wider of the two blocks plus 8.
        float nameBlockMin = AvatarWidth + AvatarNameGap
            + NameMinWidth * Godot.Mathf.Min(iconScale, 1.4f);
        float gridCore = AffectLayout.TargetGridSizePx.X * Godot.Mathf.Min(iconScale, 1.2f);
        return Godot.Mathf.Max(nameBlockMin, gridCore) + 8f;
    }

    public static Vector2 ComputeLocationImageSize(float viewportWidth)
    {
        float scale = Scale;
        float baseWidth = 300f * scale;
        float baseHeight = 200f * scale;
        float flankWidth = ComputeMinFlankWidth(scale);
        // At least 1 is always left for the image, even when two flanks are wider than the
        // viewport.
        float available = Godot.Mathf.Max(1f, viewportWidth - flankWidth * 2f);
        if (baseWidth <= available)
            return new Vector2(baseWidth, baseHeight);
        // The image shrinks uniformly so it keeps a 3:2 ratio. For example, at scale 1 with 240
        // available: shrink is 0.8, giving 240 by 160.
        float shrink = available / baseWidth;
        return new Vector2(available, baseHeight * shrink);
    }
}
