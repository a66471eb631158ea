/*
 * Holds portrait layout sizes measured on a 720×1280 reference screen, plus the factor that scales
 * them to the real viewport.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Final portrait arithmetic given as measurements on a 720×1280.
/// The map is intentionally 332×219: a fractional render scale,
/// not a second authored proportion.
/// </summary>
public static class PortraitDesignLayout
{
    public const float ReferenceWidth = 720f;
    public const float ReferenceHeight = 1280f;
    public const float Gap = 2f;
    public const float ColumnGap = 4f;
    public const float Nearby = 152f;
    public const float NearbyBoth = 306f;
    public const float Quick = 124f;
    public const float MapWidth = 332f;
    public const float MapHeight = 219f;
    public const float ActionHeight = 50f;
    public const float WindowBar = 74f;
    public const float Battle = 274f;
    public const float WindowButton = 62f;
    public const float WindowStep = 100f;
    public const float BattleAvatarWidth = 74f;
    public const float BattleAvatarHeight = 100f;
    public const float EffectIcon = 35f;
    public const float EffectStep = 36f;
    public const float PageButtonWidth = 112f;
    public const float PageButtonHeight = 36f;
    public const float QuickSlot = 74f;

    /// <summary>
    /// Uses the smaller of the two axis ratios so scaled content fits both dimensions. For example,
    /// 1080×1920 gives 1.5, and 1080×2400 gives min(1.5, 1.875) = 1.5.
    /// </summary>
    public static float FactorFor(float viewportWidth, float viewportHeight)
    {
        // A viewport of 1 pixel or less on either side returns a neutral factor of 1 rather than a
        // near-zero scale.
        if (viewportWidth <= 1f || viewportHeight <= 1f)
        {
            return 1f;
        }

        return Mathf.Min(
            viewportWidth / ReferenceWidth,
            viewportHeight / ReferenceHeight);
    }
}
