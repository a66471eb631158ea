/*
 * Holds the context menu's sizes, timings, colours and style-box builders, with most sizes
 * multiplied by PortraitUi.ContentScale or passed through PortraitUi helpers, and a typography
 * helper for its labels. Label styling sets fonts, and the measuring methods lay text out at a
 * fixed width to find the height that shows every wrapped line. The measured height is then
 * written back as both minimum size and size, so labels grow to fit their text and are never
 * clipped. Measuring changes the label's size while it runs.
 */
using Godot;
using BeldeVex.UI;

namespace BeldeVex.Scenes.ContextMenu;

public static class ActionMenuTheme
{
    public const int MaxItemCount = 16;
    public const float OpenAnimDuration = 0.2f;
    public const float CloseAnimDuration = 0.16f;
    public const float ItemHighlightDuration = 0.1f;

    /// <summary>
    /// Read on every access, so each scaled property follows the current ContentScale rather than a
    /// cached value.
    /// </summary>
    private static float S => PortraitUi.ContentScale;

    public static float ScreenEdgeMargin => 12f * S;
    public static float AnchorGap => 10f * S;
    public static float PointerSize => 8f * S;
    public static float PanelMinWidth => 248f * S;
    public static float PanelMaxWidth => 320f * S;
    public static int PanelCornerRadius => PortraitUi.PxI(10);
    public static int PanelPaddingH => PortraitUi.PxI(6);
    public static int PanelPaddingV => PortraitUi.PxI(6);
    public static int ItemSeparation => PortraitUi.PxI(4);
    public static float ListRowHeight => 52f * S;
    public static float DualHalfIconSize => ListIconSize;
    public static int DualHalfPaddingH => PortraitUi.PxI(6);
    public static int DualHalfPaddingV => PortraitUi.PxI(4);
    public static float ListIconSize => 36f * S;
    public static int ListLabelFontSize => PortraitUi.Font(MaxItemCount);
    public static int ListIconPaddingH => PortraitUi.PxI(12);
    public static int HeaderTitleFontSize => PortraitUi.Font(17);
    public static int HeaderSubtitleFontSize => PortraitUi.Font(15);
    public static float HeaderMinScrollHeight => 56f * S;
    public static int HeaderPaddingH => PortraitUi.PxI(12);
    public static int HeaderPaddingV => PortraitUi.PxI(8);
    public static int HeaderLineSeparation => PortraitUi.PxI(2);

    /// <summary>字級寬度與 CJK 抗鋸齒漸層的補償。</summary>
    public static float TextMeasureSlack => 2f * S;

    /// <summary>依縮放比為每行加上的測高留白。</summary>
    public static float TextMeasureLineSlack => 2f * S;

    /// <summary>
    /// Colours are fixed and do not scale. Alpha below 1 on the backdrop, panel fill, shadow, row
    /// border and separator lets what lies behind show through.
    /// </summary>
    public static readonly Color BackdropColor = new(0f, 0f, 0f, 0.42f);
    public static readonly Color PanelFill = new(0.10f, 0.11f, 0.14f, 0.96f);
    public static readonly Color PanelBorder = new(0.42f, 0.45f, 0.52f, 1f);
    public static readonly Color PanelShadow = new(0f, 0f, 0f, 0.35f);

    public static readonly Color RowFill = new(0.16f, 0.17f, 0.21f, 1f);
    public static readonly Color RowFillHover = new(0.22f, 0.24f, 0.30f, 1f);
    public static readonly Color RowFillPressed = new(0.28f, 0.32f, 0.40f, 1f);
    public static readonly Color RowBorder = new(0.32f, 0.35f, 0.42f, 0.65f);

    public static readonly Color LabelColor = new(0.94f, 0.92f, 0.88f, 1f);
    public static readonly Color SubLabelColor = new(0.72f, 0.76f, 0.84f, 1f);
    public static readonly Color IconModulate = Colors.White;
    public static readonly Color SeparatorColor = new(0.35f, 0.38f, 0.44f, 0.55f);

    /// <summary>
    /// Each call returns a new StyleBoxFlat, so callers can change one without affecting other
    /// panels. The shadow offset is scaled by S directly, while the shadow size goes through PxI.
    /// </summary>
    public static StyleBoxFlat CreatePanelStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = PanelFill,
            BorderColor = PanelBorder,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            CornerRadiusTopLeft = PanelCornerRadius,
            CornerRadiusTopRight = PanelCornerRadius,
            CornerRadiusBottomLeft = PanelCornerRadius,
            CornerRadiusBottomRight = PanelCornerRadius,
            ShadowColor = PanelShadow,
            ShadowSize = PortraitUi.PxI(6),
            ShadowOffset = new Vector2(0, 3 * S),
            ContentMarginLeft = PanelPaddingH,
            ContentMarginRight = PanelPaddingH,
            ContentMarginTop = PanelPaddingV,
            ContentMarginBottom = PanelPaddingV,
        };
    }

    /// <summary>
    /// Rows use ListIconPaddingH as their side margins and a fixed 8 and 6 (through PxI) for corner
    /// radius and vertical padding. The fill is a parameter so the same builder serves the normal,
    /// hover and pressed states.
    /// </summary>
    public static StyleBoxFlat CreateRowStyle(Color fill)
    {
        int radius = PortraitUi.PxI(8);
        int vPad = PortraitUi.PxI(6);
        return new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = RowBorder,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
            ContentMarginLeft = ListIconPaddingH,
            ContentMarginRight = ListIconPaddingH,
            ContentMarginTop = vPad,
            ContentMarginBottom = vPad,
        };
    }

    /// <summary>
    /// Same as CreateRowStyle apart from its smaller DualHalf padding on all four sides.
    /// </summary>
    public static StyleBoxFlat CreateDualHalfRowStyle(Color fill)
    {
        int radius = PortraitUi.PxI(8);
        return new StyleBoxFlat
        {
            BgColor = fill,
            BorderColor = RowBorder,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
            ContentMarginLeft = DualHalfPaddingH,
            ContentMarginRight = DualHalfPaddingH,
            ContentMarginTop = DualHalfPaddingV,
            ContentMarginBottom = DualHalfPaddingV,
        };
    }
}

/// <summary>選單字型：以 FallbackFont 加粗 + 字級設定；不套用 Theme 資源。</summary>
internal static class ActionMenuTypography
{
    public static void ApplyTitleLabel(Label label, int fontSize, Color color,
        HorizontalAlignment align = HorizontalAlignment.Center)
    {
        label.HorizontalAlignment = align;
        // A new embolden variation of the fallback font is built on every call instead of being
        // shared.
        var font = new FontVariation { BaseFont = ThemeDB.FallbackFont, VariationEmbolden = 1.35f };
        label.LabelSettings = new LabelSettings
        {
            Font = font,
            FontSize = fontSize,
            FontColor = color,
            OutlineSize = 1,
            OutlineColor = new Color(0f, 0f, 0f, 0.5f),
        };
    }

    public static void ApplyLabel(Label label, int fontSize, Color color,
        HorizontalAlignment align = HorizontalAlignment.Left)
    {
        label.HorizontalAlignment = align;
        label.LabelSettings = new LabelSettings
        {
            Font = ThemeDB.FallbackFont,
            FontSize = fontSize,
            FontColor = color,
            OutlineSize = 1,
            OutlineColor = new Color(0f, 0f, 0f, 0.45f),
        };
    }

    public static float MeasureWrappedHeight(Label label, float width)
    {
        // Empty text measures as 0 without touching the label's size.
        if (string.IsNullOrEmpty(label.Text))
        {
            return 0f;
        }

        // The label is only asked for its minimum size when it is inside the scene tree.
        return MeasureWrappedHeightInternal(label, width, label.IsInsideTree());
    }

    public static void ApplyWrappedSize(Label label, float width)
    {
        float height = MeasureWrappedHeight(label, width);
        // A zero result from empty text is replaced by one line height, so an empty label still
        // takes up a row.
        if (height < 1f)
        {
            height = label.GetLineHeight();
        }

        ApplyLabelSize(label, width, height);
    }

    public static void SyncLabelHeightFromLayout(Label label, float width)
    {
        if (string.IsNullOrEmpty(label.Text))
        {
            // Unlike ApplyWrappedSize, empty text here collapses the label to zero size.
            label.CustomMinimumSize = Vector2.Zero;
            return;
        }

        // Always asks the label for its own minimum size as well, so use this after layout when
        // the label is in the tree.
        float height = MeasureWrappedHeightInternal(label, width, probeLayout: true);
        ApplyLabelSize(label, width, height);
    }

    /// <summary>文字不裁切。</summary>
    private static void ApplyLabelSize(Label label, float width, float height)
    {
        // Width is clamped to at least 1 so a zero or negative width cannot give a degenerate
        // size.
        float safeWidth = Mathf.Max(1f, width);
        label.ClipText = false;
        label.CustomMinimumSize = new Vector2(safeWidth, height);
        label.Size = new Vector2(safeWidth, height);
    }

    private static float MeasureWrappedHeightInternal(Label label, float width, bool probeLayout)
    {
        float safeWidth = Mathf.Max(1f, width);
        // 必須把 Label 本身的高度上限放開；若直接用卡片較矮的高度量 autowrap 會算出一行。
        label.CustomMinimumSize = new Vector2(safeWidth, 0f);
        // The very tall height lets autowrap lay out every line before counting them.
        label.Size = new Vector2(safeWidth, 16384f);
        int lineCount = Mathf.Max(1, label.GetLineCount());
        // Explicit newlines set a floor on the count in case wrapping reports fewer lines.
        lineCount = Mathf.Max(lineCount, CountExplicitLines(label.Text));
        int lineHeight = label.GetLineHeight();
        int countedHeight = lineCount * lineHeight;

        Font? font = label.LabelSettings?.Font;
        if (font == null)
        {
            font = ThemeDB.FallbackFont;
        }

        // A label with no LabelSettings is measured at size 14.
        int fontSize = label.LabelSettings?.FontSize ?? 14;
        Vector2 stringSize = font.GetMultilineStringSize(
            label.Text,
            label.HorizontalAlignment,
            safeWidth,
            fontSize);

        // Takes the largest of three estimates, namely counted lines, font layout and, when
        // probing, the label's minimum size.
        float measured = Mathf.Max(countedHeight, stringSize.Y);
        if (probeLayout)
        {
            label.ResetSize();
            measured = Mathf.Max(measured, label.GetMinimumSize().Y);
        }

        int outline = label.LabelSettings?.OutlineSize ?? 0;
        // Example: 2 lines of height 20 give 40, and font layout of 38 keeps 40. Outline 1 adds 2.
        // At S = 1 the line slack adds 2 × 2 = 4 and the fixed slack adds 2, so the result is 48
        // after Ceil.
        measured += (outline * 2f)
            + (lineCount * ActionMenuTheme.TextMeasureLineSlack)
            + ActionMenuTheme.TextMeasureSlack;
        return Mathf.Ceil(measured);
    }

    /// <summary>
    /// Counts newline-separated lines, so "a\nb" gives 2, text with no newline gives 1, and null or
    /// empty text gives 0.
    /// </summary>
    private static int CountExplicitLines(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        int lines = 1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                lines++;
            }
        }

        return lines;
    }
}
