/*
 * Computes the vertical section heights for the portrait scroll deck. Every fixed section is a
 * design height multiplied by the portrait factor, and chat gets whatever the viewport has left.
 * SectionHeights holds the result as an immutable value for the layout strategy.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Vertical section heights for the portrait scroll deck.
/// </summary>
public static class PortraitScrollLayout
{
    public readonly struct SectionHeights
    {
        public SectionHeights(float mapHeight, float locInfoHeight, float entityHeight, float chatHeight,
            float quickAccessHeight, float imageWidth, float bandGap = 4f)
        {
            MapHeight = mapHeight;
            LocInfoHeight = locInfoHeight;
            EntityHeight = entityHeight;
            ChatHeight = chatHeight;
            QuickAccessHeight = quickAccessHeight;
            ImageWidth = imageWidth;
            BandGap = bandGap;
        }

        public float MapHeight { get; }
        public float LocInfoHeight { get; }
        public float EntityHeight { get; }
        public float ChatHeight { get; }
        public float QuickAccessHeight { get; }
        public float ImageWidth { get; }
        public float BandGap { get; }
        /// <summary>
        /// HudHeight is the span that the combat dock host covers, from the map top to the bottom
        /// of the loc-info band.
        /// </summary>
        public float HudHeight => MapHeight + BandGap + LocInfoHeight;

        public float TotalContentHeight =>
            ChatHeight + 4f + EntityHeight + 4f + QuickAccessHeight + 4f + MapHeight + 4f + LocInfoHeight;
    }

    public const float SectionGap = 4f;
    public const float MinChatHeight = 96f;

    /// <summary>
    /// Entity strip height for the current portrait factor.
    /// </summary>
    public static float EntityStripHeight => EntityStripPortraitLayout.ComputeStripHeight();

    public static Vector2 ComputeLocationImageSize(float viewportWidth)
    {
        // Scales linearly against a width of 720; widths of 1 or less use factor 1. For example,
        // 1080 gives 1.5, so the image is 498 by 328.5.
        float f = viewportWidth > 1f ? viewportWidth / 720f : 1f;
        return new Vector2(332f * f,
            219f * f);
    }

    public static float ComputeMapSectionHeight(float viewportWidth)
    {
        Vector2 img = ComputeLocationImageSize(viewportWidth);
        // For example, an image height of 219 gives 219 × 0.100000024 × 0.5 ≈ 10.95, so the
        // section is about 241.95.
        float bracketExtra = img.Y * 0.100000024f * 0.5f;
        return img.Y + 12f + bracketExtra;
    }

    public static SectionHeights ComputeSectionHeights(float viewportWidth, float scrollViewportHeight,
        float quickAccessNaturalHeight, bool portraitEntityStrip = false, bool bothRows = false,
        float fullHeight = 0f)
    {
        // A zero viewport width or height gives all-zero heights, with only the band gap set to 4.
        if (viewportWidth <= 0f || scrollViewportHeight <= 0f)
            return new SectionHeights(0f, 0f, 0f, 0f, 0f, 0f, 4f);

        // The factor uses the full screen height when one is given, so it matches the factor the
        // strategy uses for gaps and the dock.
        float designH = fullHeight > 1f ? fullHeight : scrollViewportHeight;
        float f = PortraitDesignLayout.FactorFor(viewportWidth, designH);
        float gap = 2f * f;
        float bandGap = 4f * f;
        float imageW = 332f * f;
        float mapH = 219f * f;
        float locInfoH = 50f * f;
        float entityH = (bothRows ? 306f : 152f) * f;
        // Any positive natural height gives the same fixed 124f section; the actual value does not
        // change its size.
        float quickH = quickAccessNaturalHeight <= 0f ? 0f : 124f * f;
        float fixedRegions = gap * 4f + entityH + quickH + mapH + bandGap + locInfoH;
        // For example, with f = 1, a viewport of 1206, one entity row and quick access on: fixed
        // regions are 8 + 152 + 124 + 219 + 4 + 50 = 557, so chat is 649. Showing both rows raises
        // the fixed total to 711, leaving 495 for chat; chat never goes below 0.
        float chatH = Mathf.Max(0f, scrollViewportHeight - fixedRegions);
        return new SectionHeights(mapH, locInfoH, entityH, chatH, quickH, imageW, bandGap);
    }
}
