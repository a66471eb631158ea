namespace BeldeVex.UI;

/// <summary>
/// Makes macro-slot icon labels match a square script icon: one centered line if it fits,
/// otherwise as many centered lines as the box height allows — shrink the font until the
/// caption fits, then truncate to a single line.
/// </summary>
public static class MacroIconTextFit
{
    private const string Ellipsis = "…";

    /// <summary>Pick font size + line count so <paramref name="caption"/> fits in an icon box.</summary>
    public static Result Fit(Godot.Font font, string caption, float boxSizePx, float paddingPx, int maxFontSize,
        int minFontSize)
    {
        var text = string.IsNullOrWhiteSpace(caption) ? "?" : caption.Trim();
        var f = font ?? Godot.ThemeDB.FallbackFont;
        var innerW = Godot.Mathf.Max(1f, boxSizePx - paddingPx * 2f);
        var innerH = Godot.Mathf.Max(1f, boxSizePx - paddingPx * 2f);

        for (var size = maxFontSize; size >= minFontSize; size--)
        {
            if (FitsSingleLine(f, text, innerW, innerH, size))
                return new Result { FontSize = size, Text = text, Multiline = false, MaxLines = 1 };

            var maxLines = MaxLinesForHeight(f, innerH, size);
            if (maxLines > 1 && FitsMultiline(f, text, innerW, innerH, size, maxLines))
                return new Result { FontSize = size, Text = text, Multiline = true, MaxLines = maxLines };
        }

        var fallback = minFontSize;
        return new Result
        {
            FontSize = fallback,
            Text = TruncateSingleLine(f, text, innerW, fallback),
            Multiline = false,
            MaxLines = 1,
        };
    }

    /// <summary>Icon-slot label: centered, no shadow offset, clipped.</summary>
    public static void Prepare(Godot.Label label)
    {
        label.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        label.HorizontalAlignment = Godot.HorizontalAlignment.Center;
        label.VerticalAlignment = Godot.VerticalAlignment.Center;
        label.AddThemeFontOverride("font", LoginDesign.SansBold);
        label.AddThemeColorOverride("font_color", new Godot.Color(1f, 0.965f, 0.89f, 1f));
        label.AddThemeColorOverride("font_outline_color", new Godot.Color(0.05f, 0.02f, 0.01f, 0.95f));
        label.AddThemeConstantOverride("shadow_offset_x", 0);
        label.AddThemeConstantOverride("shadow_offset_y", 0);
        label.ClipText = true;
    }

    /// <summary>Lock a label to the top-left square and fill it (after anchors exist).</summary>
    public static void Pin(Godot.Control label, Godot.Vector2 size)
    {
        label.SetAnchorsPreset(Godot.Control.LayoutPreset.TopLeft);
        label.Position = Godot.Vector2.Zero;
        label.Size = size;
    }

    /// <summary>
    /// Fit a macro slot caption to its configured box: font starts at ≈0.34× box size
    /// (16–32 px, floor 12) with an inset of ≈0.14× box size, hard-clipped at the edges.
    /// Hides the label when the box is too small or the caption is blank.
    /// </summary>
    public static void ApplyCaption(Godot.Label label, string caption, float boxSizePx)
    {
        if (boxSizePx < 8f || string.IsNullOrWhiteSpace(caption))
        {
            label.Text = "";
            label.Visible = false;
            return;
        }

        label.Visible = true;
        label.AddThemeFontOverride("font", LoginDesign.SansBold);
        var maxSize = Godot.Mathf.Clamp(Godot.Mathf.RoundToInt(boxSizePx * 0.34f), 16, 32);
        var minSize = Godot.Mathf.Max(12, maxSize / 2);
        var inset = Godot.Mathf.Max(4f, boxSizePx * 0.14f);
        var captionFit = MacroIconTextFit.Fit(LoginDesign.SansBold, caption.Trim(), boxSizePx, inset, maxSize, minSize);
        MacroIconTextFit.Apply(label, in captionFit);
        label.AddThemeConstantOverride("outline_size", Godot.Mathf.Clamp(captionFit.FontSize / 6, 2, 5));
        label.ClipText = true;
    }

    public static void Apply(Godot.Label label, in Result result)
    {
        label.AddThemeFontSizeOverride("font_size", result.FontSize);
        label.Text = result.Text;
        label.TextOverrunBehavior = Godot.TextServer.OverrunBehavior.TrimEllipsis;
        label.ClipText = true;
        if (result.Multiline)
        {
            label.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart;
            label.MaxLinesVisible = result.MaxLines;
        }
        else
        {
            label.AutowrapMode = Godot.TextServer.AutowrapMode.Off;
            label.MaxLinesVisible = 1;
        }
    }

    private static bool FitsSingleLine(Godot.Font font, string text, float maxWidth, float maxHeight, int fontSize)
    {
        var size = MeasureSingleLine(font, text, fontSize);
        return size.X <= maxWidth && size.Y <= maxHeight;
    }

    private static bool FitsMultiline(Godot.Font font, string text, float maxWidth, float maxHeight, int fontSize,
        int maxLines)
    {
        var size = font.GetMultilineStringSize(text, Godot.HorizontalAlignment.Center, maxWidth, fontSize, maxLines,
            Godot.TextServer.LineBreakFlag.Mandatory | Godot.TextServer.LineBreakFlag.WordBound);
        return size.X <= maxWidth && size.Y <= maxHeight;
    }

    private static Godot.Vector2 MeasureSingleLine(Godot.Font font, string text, int fontSize)
        => font.GetStringSize(text, Godot.HorizontalAlignment.Left, -1f, fontSize);

    private static int MaxLinesForHeight(Godot.Font font, float maxHeight, int fontSize)
    {
        var lineH = font.GetHeight(fontSize);
        if (lineH <= 0f)
            return 1;
        return Godot.Mathf.Max(1, Godot.Mathf.FloorToInt(maxHeight / lineH));
    }

    private static string TruncateSingleLine(Godot.Font font, string text, float maxWidth, int fontSize)
    {
        if (MeasureSingleLine(font, text, fontSize).X <= maxWidth)
            return text;
        for (var len = text.Length - 1; len >= 1; len--)
        {
            var candidate = text[..len].TrimEnd() + Ellipsis;
            if (MeasureSingleLine(font, candidate, fontSize).X <= maxWidth)
                return candidate;
        }

        return Ellipsis;
    }

    public readonly struct Result
    {
        public int FontSize { get; init; }
        public string Text { get; init; }
        public bool Multiline { get; init; }
        public int MaxLines { get; init; }
    }
}
