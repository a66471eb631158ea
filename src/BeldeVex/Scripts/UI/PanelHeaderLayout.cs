using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Reference header chrome: UFO button in a band at the top of the panel,
/// "Character Info" title on the dark inset band tiles (TONE_12) below it.
/// </summary>
public static class PanelHeaderLayout
{
    /// <summary>Close button box at design scale.</summary>
    public const float CloseWidth = 93f;
    public const float CloseHeight = 85f;
    /// <summary>Icon art ~1134×1040 inside the 1300×1185 art box @4K.</summary>
    public const float CloseScale = 1.22f;
    public const float CloseMarginTop = 22f;
    public const float CloseMarginRight = 14f;

    /// <summary>Title padding from the reference header, left-aligned.</summary>
    public const float TitlePaddingLeft = 42f;
    public const float TitlePaddingTop = 32f;
    public const int TitleFontSizeAtDesign = 52;

    /// <summary>Portrait/mobile: boost header chrome (close button + rune-script title).</summary>
    public const float PortraitChromeBoost = 1.4f;

    public static void Apply(Control headerBand, Label title, TextureButton close, PanelFrameMetrics metrics)
    {
        if (metrics.Width <= 0 || metrics.Top <= 0)
            return;

        float scale = metrics.Scale;
        bool portrait = PortraitUi.IsPortraitLayout(headerBand);
        float chromeScale = portrait ? scale * PortraitChromeBoost : scale;
        float offsetScale = portrait ? scale * 0.45f : scale;
        int endY = metrics.Top;

        int closeW = Mathf.Max(1, Mathf.RoundToInt(CloseWidth * chromeScale * CloseScale));
        int closeH = Mathf.Max(1, Mathf.RoundToInt(CloseHeight * chromeScale * CloseScale));
        int closeTop = Mathf.RoundToInt(CloseMarginTop * offsetScale);
        int closeRight = Mathf.RoundToInt(CloseMarginRight * scale);
        int titlePadL = Mathf.RoundToInt(TitlePaddingLeft * scale);
        int titlePadT = Mathf.RoundToInt(TitlePaddingTop * scale);
        int closeTitleGap = 8;

        headerBand.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        headerBand.OffsetLeft = 0f;
        headerBand.OffsetTop = 0f;
        headerBand.OffsetRight = metrics.Width;
        headerBand.OffsetBottom = endY;

        close.IgnoreTextureSize = true;
        close.StretchMode = TextureButton.StretchModeEnum.Scale;
        close.CustomMinimumSize = new Vector2(closeW, closeH);
        close.Size = new Vector2(closeW, closeH);
        close.Position = new Vector2(metrics.Width - closeRight - closeW, closeTop);

        // Scale font directly so it renders sharp (avoid oversampling via Label.scale).
        int fontSize = Mathf.Max(16, Mathf.RoundToInt(TitleFontSizeAtDesign * chromeScale));
        int titleLineH = fontSize + Mathf.Max(4, Mathf.RoundToInt(6f * scale));
        title.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        title.OffsetLeft = titlePadL;
        title.OffsetTop = titlePadT;
        title.OffsetRight = metrics.Width - closeRight - closeW - closeTitleGap;
        title.OffsetBottom = titlePadT + titleLineH;
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.VerticalAlignment = VerticalAlignment.Top;
        title.AddThemeFontSizeOverride("font_size", fontSize);
        // Primary title color — bumped from TextDim (0.5,0.5,0.48) which read nearly
        // invisible on the dim stone band. Matches the sibling section labels in
        // PopupMenu.tscn (EQUIPPED / BACKPACK / STATS / QUESTS etc.): readable warm grey.
        title.AddThemeColorOverride("font_color", new Color(0.82f, 0.80f, 0.74f));
    }
}
