using System.Collections.Generic;
using System.Text;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// One horizontal span of a mixed text run with its own color and weight.
/// </summary>
public sealed class HintSpan
{
    public string Text { get; init; } = "";
    public Color Color { get; init; } = HintPalette.Text;
    public bool Bold { get; init; }
}

/// <summary>
/// One block of hint content. A pair keeps its label left and value right
/// inside a single row.
/// </summary>
public sealed class HintPiece
{
    public string Text { get; init; } = "";
    public string Right { get; init; } = "";
    public Color Color { get; init; } = HintPalette.Text;
    public Color RightColor { get; init; } = HintPalette.Text;
    public int FontPx { get; init; } = 16;
    public bool Bold { get; init; }
    public bool Wrap { get; init; }
    public HintAlign Align { get; init; } = HintAlign.Left;
    /// <summary>Left indent in document points.</summary>
    public float Indent { get; init; }
    /// <summary>
    /// Pairs only: when label and value do not fit on one line, the value wraps to the next
    /// line, this many points in from the label. 0 keeps the pair on one line.
    /// </summary>
    public float Hanging { get; init; }
    /// <summary>Rank stars: filled count.</summary>
    public int StarFilled { get; init; }
    public Texture2D Icon { get; init; }
    public float IconWidth { get; init; }
    public float IconHeight { get; init; }
    public float IconGap { get; init; }
    /// <summary>
    /// Icons painted left to right in a row. Null for every other piece.
    /// </summary>
    public System.Collections.Generic.List<Texture2D> IconRow { get; init; }
    /// <summary>Vertical spacer size in document points.</summary>
    public float Gap { get; init; }
    public bool Rule { get; init; }
    /// <summary>
    /// Multi-color run: when present the piece paints these spans instead of
    /// its single Text/Color.
    /// </summary>
    public System.Collections.Generic.List<HintSpan> Spans { get; init; }
}

/// <summary>
/// A hint ready to be displayed: pieces plus a content signature, so the card
/// keeps its position while the same content is hovered.
/// </summary>
public sealed class HintDocument
{
    public List<HintPiece> Pieces { get; } = new();
    public string Signature { get; private set; } = "";
    /// <summary>
    /// When set, the card lays out to this exact outer width.
    /// 0 = unconstrained (natural size).
    /// </summary>
    public float FixedOuterWidth { get; set; }

    public HintDocument AddText(string text, Color? color = null, int fontPx = 16,
        bool bold = false, bool wrap = false, HintAlign align = HintAlign.Left,
        float indent = 0f)
    {
        if (string.IsNullOrEmpty(text))
            return this;
        Pieces.Add(new HintPiece
        {
            Text = text,
            Color = color ?? HintPalette.Text,
            FontPx = fontPx,
            Bold = bold,
            Wrap = wrap,
            Align = align,
            Indent = indent
        });
        return this;
    }

    /// <summary>
    /// A run of text fragments with individual colors and weights in one piece.
    /// Spans with empty text are dropped.
    /// </summary>
    public HintDocument AddSpans(System.Collections.Generic.IEnumerable<HintSpan> spans,
        HintAlign align = HintAlign.Left, int fontPx = 16)
    {
        var kept = new System.Collections.Generic.List<HintSpan>();
        foreach (var s in spans)
            if (!string.IsNullOrEmpty(s.Text))
                kept.Add(s);
        if (kept.Count == 0)
            return this;
        Pieces.Add(new HintPiece { Spans = kept, FontPx = fontPx, Align = align,
            Color = HintPalette.Text });
        return this;
    }

    public HintDocument AddPair(string left, string right, Color rightColor,
        float indent = 6f, bool bold = false, float hanging = 0f)
    {
        Pieces.Add(new HintPiece
        {
            Text = left,
            Right = right,
            Color = HintPalette.Text,
            RightColor = rightColor,
            FontPx = 16,
            Bold = bold,
            Indent = indent,
            Hanging = hanging
        });
        return this;
    }

    /// <summary>Label, star pips, gold right value.</summary>
    public HintDocument AddStars(string label, string percentText, int filled)
    {
        Pieces.Add(new HintPiece
        {
            Text = label,
            Right = percentText,
            Color = HintPalette.Text,
            RightColor = HintPalette.Gold,
            FontPx = 16,
            Indent = 6f,
            StarFilled = filled
        });
        return this;
    }

    public HintDocument AddIconText(Texture2D icon, float iconWidth, float iconHeight, float gap,
        string text, int fontPx, bool bold, Color? color = null,
        HintAlign align = HintAlign.Left, bool wrap = false)
    {
        Pieces.Add(new HintPiece
        {
            Text = text,
            Icon = icon,
            IconWidth = iconWidth,
            IconHeight = iconHeight,
            IconGap = gap,
            FontPx = fontPx,
            Bold = bold,
            Wrap = wrap,
            Color = color ?? HintPalette.Text,
            Align = align
        });
        return this;
    }

    /// <summary>
    /// A row of icons drawn side by side, <paramref name="gap"/> apart.
    /// Nulls are skipped; an empty row returns without adding a piece.
    /// </summary>
    public HintDocument AddIconRow(System.Collections.Generic.IReadOnlyList<Godot.Texture2D> icons,
        float size, float gap)
    {
        if (icons.Count == 0)
            return this;
        var row = new System.Collections.Generic.List<Godot.Texture2D>(icons.Count);
        foreach (var t in icons)
            if (t != null)
                row.Add(t);
        if (row.Count == 0)
            return this;
        Pieces.Add(new HintPiece { IconRow = row, IconWidth = size, IconHeight = size,
            IconGap = gap });
        return this;
    }

    public HintDocument AddRule()
    {
        Pieces.Add(new HintPiece { Rule = true, Gap = 7f });
        return this;
    }

    /// <summary>A blank vertical spacer of the given document height.</summary>
    public HintDocument AddGap(float height)
    {
        if (height > 0)
            Pieces.Add(new HintPiece { Gap = height });
        return this;
    }

    /// <summary>
    /// Computes <see cref="Signature"/> from the fixed width and each piece's
    /// text, right value, stars, weight, icon-row count and spans, so equality
    /// means "same hint" and the card keeps it in place.
    /// </summary>
    public void Seal()
    {
        var key = new StringBuilder();
        key.Append(FixedOuterWidth.ToString("0"));
        foreach (var piece in Pieces)
        {
            key.Append('|').Append(piece.Text).Append('/').Append(piece.Right)
               .Append('/').Append(piece.StarFilled).Append('/').Append(piece.Bold ? 'b' : 'n');
            if (piece.IconRow != null)
                key.Append("#icons").Append(piece.IconRow.Count);
            if (piece.Spans != null)
                foreach (var sp in piece.Spans)
                    key.Append(sp.Bold ? '*' : '-').Append(sp.Text);
        }
        Signature = key.ToString();
    }
}
