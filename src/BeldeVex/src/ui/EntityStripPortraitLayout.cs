/*
 * Works out how tall the top entity strip should be in portrait so that cards draw at the same
 * on-screen size as in landscape. The window size is read first; on mobile it is checked against
 * the root viewport's visible rect. The stretch scale is then computed twice, once for the window
 * as it is and once with its width and height swapped, and their ratio becomes the match scale.
 * The strip height is the larger of a card's layout height at that scale and the landscape strip
 * height scaled up by it. Every call reads the display server and project settings again, and
 * nothing is cached.
 */
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI
{
    /// <summary>
    /// Top play-strip height on phones. Matches card artwork to the viewport scale used in
    /// landscape so cards keep the same drawn size in portrait.
    /// </summary>
    public static class EntityStripPortraitLayout
    {
        public const float TopContentSeparation = 8f;

        /// <summary>Landscape stretch scale divided by portrait stretch scale; 1 when not portrait.</summary>
        public static float ComputeLandscapeMatchScale()
        {
            Vector2I window = DisplayServer.WindowGetSize();
            if (UiMetrics.IsMobilePlatform())
                window = ResolveMobileLayoutSize(window);

            if (window.X <= 0 || window.Y <= 0)
                return 1f;
            // A landscape or square window needs no correction, so it gets scale 1.
            if (window.X >= window.Y)
                return 1f;

            Vector2 baseSize = ReadBaseViewportSize();
            float portraitStretch = StretchScale(window.X, window.Y, baseSize);
            // Swapping the axes gives the scale the same screen would get in landscape, e.g. with
            // base 1280x720 and window 720x1280, portrait = min(0.5625, 1.78) = 0.5625 and
            // landscape = min(1, 1) = 1, so the ratio is about 1.78.
            float landscapeStretch = StretchScale(window.Y, window.X, baseSize);
            if (portraitStretch < 0.0001f)
                return 1f;
            return landscapeStretch / portraitStretch;
        }

        public static float ComputeStripHeight()
        {
            float sizedScale = ComputeLandscapeMatchScale();
            float landStrip = ComputeLandscapeStripHeight();
            return Mathf.Max(
                (float)NearbyEntityCard.LayoutHeight(sizedScale),
                landStrip * sizedScale);
        }

        public static float ComputeLandscapeStripHeight()
        {
            // The landscape strip is 40% of the base height, floored, minus 8, then halved, e.g.
            // 720 gives floor(288) = 288 and (288 - 8) * 0.5 = 140.
            float landView = Mathf.Floor(ReadBaseViewportSize().Y * 0.4f);
            return Mathf.Max((float)NearbyEntityCard.LayoutHeight(1f), (landView - 8f) * 0.5f);
        }

        private static Vector2I ResolveMobileLayoutSize(Vector2I window)
        {
            if (Engine.GetMainLoop() is not SceneTree tree)
                return window;

            Vector2 viewport = tree.Root.GetVisibleRect().Size;
            if (viewport.X <= 1f || viewport.Y <= 1f)
                return window;

            // When the window size is invalid or its orientation disagrees with the
            // visible rect, use the visible rect for layout.
            bool windowValid = window.X > 0 && window.Y > 0;
            bool windowPortrait = windowValid && window.X < window.Y;
            bool viewportPortrait = viewport.X < viewport.Y;
            if (!windowValid || windowPortrait != viewportPortrait)
            {
                return new Vector2I(
                    Mathf.RoundToInt(viewport.X),
                    Mathf.RoundToInt(viewport.Y));
            }

            return window;
        }

        private static Vector2 ReadBaseViewportSize()
        {
            // Clamping to at least 1 keeps StretchScale from dividing by zero when the setting is
            // absent or 0.
            int w = Mathf.Max(1, (int)ProjectSettings.GetSetting(
                "display/window/size/viewport_width", 0));
            int h = Mathf.Max(1, (int)ProjectSettings.GetSetting(
                "display/window/size/viewport_height", 0));
            return new Vector2(w, h);
        }

        private static float StretchScale(float windowWidth, float windowHeight, Vector2 baseSize)
        {
            // Taking the smaller axis ratio gives the uniform scale that fits the base size inside
            // the window.
            return Mathf.Min(windowWidth / baseSize.X, windowHeight / baseSize.Y);
        }
    }
}
