/*
 * Holds the authored pixel sizes of the pan_* frame slices and turns a panel size or a reference
 * size into one uniform scale factor. PanelFrameMetrics.Build multiplies the slice sizes by that
 * scale to get the border widths. The ContentMargin helpers then derive content insets from the
 * resulting metrics. Desktop uses the fixed DesktopFrameScale, while other platforms derive the
 * scale from the panel size or, for popups, from PopupDecorReferenceSize.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Authored slice sizes of the pan_* frame art and the scale / content-margin helpers built on them.
/// </summary>
public static class PanelFrameLayout
{
    public const float LeftWidth = 136f;
    public const float RightWidth = 146f;
    public const float TopHeight = 182f;
    public const float BottomHeight = 65f;
    public const float ContentMarginTop = 36f;
    public const float SeamOverlapPx = 1f;
    public const float ContentInsetFactor = 0.68f;
    public const float PopupDecorScaleFactor = 0.85f;
    public const float PopupContentTopFactor = 0.8021978f;

    /// <summary>
    /// Panel size at which the slices draw at their authored size: GetScale returns 1 for a panel
    /// exactly this large.
    /// </summary>
    public static readonly Vector2 DesignPanelSize = new Vector2(2300f, 1480f);
    public static readonly Vector2 DesktopFrameReferenceSize = new Vector2(870f, 635f);
    public static readonly Vector2 PopupDecorReferenceSize = new Vector2(UiMetrics.DesignSize.X - 324f - 4f, UiMetrics.DesignSize.Y);

    /// <summary>Fixed desktop frame scale, independent of the window size.</summary>
    public static float DesktopFrameScale => GetScale(DesktopFrameReferenceSize, DesktopFrameReferenceSize);

    /// <summary>
    /// A size with a non-positive dimension falls back to fallbackSize, then to
    /// UiMetrics.DesignSize. The smaller axis ratio is then taken, so the frame keeps its
    /// proportions and never outgrows the tighter axis. Example: 1150x1480 gives min(0.5, 1.0) =
    /// 0.5, and DesktopFrameReferenceSize gives min(870/2300, 635/1480) ≈ 0.378.
    /// </summary>
    public static float GetScale(Vector2 panelSize, Vector2 fallbackSize)
    {
        if (panelSize.X <= 0f || panelSize.Y <= 0f)
            panelSize = fallbackSize;
        if (panelSize.X <= 0f || panelSize.Y <= 0f)
            panelSize = UiMetrics.DesignSize;

        float scaleX = panelSize.X / DesignPanelSize.X;
        float scaleY = panelSize.Y / DesignPanelSize.Y;
        return Mathf.Min(scaleX, scaleY);
    }

    /// <summary>
    /// The scale comes from the fixed reference size rather than the popup's own size, so popups
    /// share one border thickness. That thickness is reduced by PopupDecorScaleFactor and, in
    /// portrait layouts, multiplied by the portrait content scale.
    /// </summary>
    public static float GetPopupFrameScale(Vector2 fallbackSize, Node host = null)
    {
        var referenceSize = PopupDecorReferenceSize;
        if (referenceSize.X <= 0f || referenceSize.Y <= 0f)
            referenceSize = fallbackSize;
        if (referenceSize.X <= 0f || referenceSize.Y <= 0f)
            referenceSize = UiMetrics.DesignSize;

        float scale = GetScale(referenceSize, fallbackSize) * PopupDecorScaleFactor;
        if (PortraitUi.IsPortraitLayout(host))
            scale *= PortraitUi.ContentScaleFor(host);
        return scale;
    }

    public static float LeftWidthAt(float scale) => SnapSize(LeftWidth * scale);
    public static float RightWidthAt(float scale) => SnapSize(RightWidth * scale);
    public static float TopHeightAt(float scale) => SnapSize(TopHeight * scale);
    public static float BottomHeightAt(float scale) => SnapSize(BottomHeight * scale);

    /// <summary>
    /// Side and bottom insets take 68% of the border width, so content starts inside the border
    /// band. Example: a Left of 51 gives RoundToInt(34.68) = 35.
    /// </summary>
    public static int ContentMarginLeftAt(PanelFrameMetrics metrics)
        => Mathf.RoundToInt(metrics.Left * ContentInsetFactor);

    public static int ContentMarginRightAt(PanelFrameMetrics metrics)
        => Mathf.RoundToInt(metrics.Right * ContentInsetFactor);

    public static int ContentMarginTopAt(PanelFrameMetrics metrics)
        => metrics.Top;

    public static int ContentMarginTopForPopup(PanelFrameMetrics metrics)
        => Mathf.RoundToInt(metrics.Top * PopupContentTopFactor);

    public static int ContentMarginBottomAt(PanelFrameMetrics metrics)
        => Mathf.RoundToInt(metrics.Bottom * ContentInsetFactor);

    public static float SnapCoord(float value) => Mathf.Round(value);

    public static float SnapSize(float value) => Mathf.Max(0f, Mathf.Round(value));
}
