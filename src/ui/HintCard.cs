/*
 * Lays out and draws a hint card from a HintDocument of pieces, and loads the star textures used
 * by rating rows. Apply runs Measure, which sets the scale, fixes the inner width, and records
 * each piece's top and height in _placed; _Draw then paints those recorded slots, so measuring
 * must happen before drawing. Drawing is split by piece kind: rule, icon ribbon, spacer, star row,
 * label/value pair, or main line. Height helpers such as LineHeight, PairWraps and IconRowHeight
 * read _innerWidth, which is why width is settled before any height is computed.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// Panel for gameplay hints: a filled rectangle with a black border and corner
/// marks, laid out in native pixels and multiplied by the portrait content scale,
/// so the card, the icons and the text all scale by the same factor. Apply
/// re-lays the same node in place, so refreshes do not rebuild a tree.
///
/// Text uses the Tahoma system font at weight 400 / 700 with grayscale
/// antialiasing.
public partial class HintCard : Control
{
    private const float StarSize = 14f;
    private const float StarGap = 1f;
    private const int StarCount = 5;

    private static SystemFont _regular;
    private static SystemFont _bold;

    /// <summary>
    /// Slots from the last Measure in document order, read by DrawPieces; Apply clears it first
    /// because Measure only appends.
    /// </summary>
    private readonly List<PlacedPiece> _placed = new();
    /// <summary>
    /// Scaled content width between the two 16px side paddings; every right edge is S(16) +
    /// _innerWidth.
    /// </summary>
    private float _innerWidth;
    private float _scale = 1f;

    /// <summary>
    /// Font size in scaled pixels, floored at 1: a 12px piece at scale 1.5 gives 18.
    /// </summary>
    private int FontPx(HintPiece piece) => Mathf.Max(1, Mathf.RoundToInt(piece.FontPx * _scale));
    private float S(float value) => value * _scale;

    /// <summary>
    /// Ignoring the mouse lets clicks and hovers reach whatever lies under the card.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// Relays out in place: scale, slots and size change on this node, and QueueRedraw makes _Draw
    /// repaint from the new slots.
    /// </summary>
    public void Apply(HintDocument document)
    {
        _placed.Clear();
        var size = Measure(document);
        CustomMinimumSize = size;
        Size = size;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Painting order matters: the fill goes first, then content, then border and corner marks
        // on top so text cannot cover them.
        var plate = new Rect2(Vector2.Zero, Size);
        DrawRect(plate, HintPalette.Background);
        DrawPieces();
        // Border stroke follows the content scale, never thinner than 1px.
        DrawRect(plate, Colors.Black, false, Mathf.Max(1f, Mathf.Round(_scale)));
        DrawCorners();
    }

    private Vector2 Measure(HintDocument document)
    {
        // Outside portrait mode the scale is 1, so native pixels are drawn as-is.
        _scale = PortraitUi.IsPortrait ? PortraitUi.ContentScale : 1f;
        // At scale 2 with no fixed width the cap is 800 - 2*32 = 736; a fixed outer width of 300
        // gives 600 - 64 = 536.
        var maxInner = document.FixedOuterWidth > 0f
            ? S(document.FixedOuterWidth) - S(16f) * 2f
            : S(400f) - S(16f) * 2f;
        if (maxInner < 8f) maxInner = 8f;

        // First pass: widest natural piece, skipping rules and pure spacers, which have no width
        // of their own.
        var natural = 0f;
        foreach (var piece in document.Pieces)
        {
            if (piece.Rule) continue;
            if (piece.Gap > 0f && piece.Text.Length == 0 && piece.Spans == null
                && piece.Icon == null && piece.Right.Length == 0)
                continue; // pure spacer
            natural = Mathf.Max(natural, NaturalWidth(piece));
        }
        // A fixed width always uses the full cap; otherwise the card shrinks to its widest piece
        // but stays within 8..cap.
        _innerWidth = document.FixedOuterWidth > 0f ? maxInner : Mathf.Clamp(natural, 8f, maxInner);

        // Second pass stacks pieces from an 8px top padding; it needs _innerWidth already set
        // because wrapped and icon-row heights depend on it.
        var y = S(8f);
        foreach (var piece in document.Pieces)
        {
            var height = PieceHeight(piece);
            _placed.Add(new PlacedPiece(piece, y, height));
            y += height;
        }
        var outerWidth = document.FixedOuterWidth > 0f
            ? S(document.FixedOuterWidth)
            : _innerWidth + S(16f) * 2f;
        // Ceil keeps the control on whole pixels; e.g. scale 1, pieces summing to 50.4 give a
        // height of 8 + 50.4 + 8 = 66.4, rounded up to 67.
        return new Vector2(Mathf.Ceil(outerWidth), Mathf.Ceil(y + S(8f)));
    }

    private void DrawPieces()
    {
        foreach (var placed in _placed)
        {
            var piece = placed.Piece;
            if (piece.Rule)
            {
                // Rules are a 1px line across the inner width, centred vertically in their slot.
                var midY = placed.Y + placed.Height * 0.5f;
                DrawLine(new Vector2(S(16f), midY),
                         new Vector2(S(16f) + _innerWidth, midY),
                         HintPalette.Separator, 1f, false);
                continue;
            }

            if (piece.IconRow is { Count: > 0 })
            {
                DrawIconRow(piece, placed.Y);
                continue;
            }

            if (piece.Gap > 0f && piece.Text.Length == 0 && piece.Spans == null && piece.Icon == null)
                continue; // pure spacer
            // Star rows win over pairs, so a star piece's Right text is drawn by DrawStars, not
            // DrawPair.
            if (piece.StarFilled > 0)
                DrawStars(piece, placed.Y);
            else if (piece.Right.Length > 0)
                DrawPair(piece, placed.Y);
            else
                DrawMainLine(piece, placed.Y, placed.Height);
        }
    }

    private void DrawMainLine(HintPiece piece, float y, float height)
    {
        var font = FontOf(piece.Bold);
        var baselineOffset = font.GetAscent(FontPx(piece));
        var iconWidth = piece.Icon != null ? S(piece.IconWidth) : 0f;
        var iconGap = piece.Icon != null ? S(piece.IconGap) : 0f;
        var textWidth = TextWidth(piece);
        // Left edge of the icon-plus-text group; centring adds half the leftover, e.g. inner 300,
        // indent 0, group 100 at scale 1 gives 16 + 100 = 116.
        var indent = S(16f) + S(piece.Indent);
        var groupWidth = iconWidth + iconGap + textWidth;
        if (piece.Align == HintAlign.Center)
            indent += Mathf.Max(0f, (_innerWidth - S(piece.Indent) - groupWidth) * 0.5f);

        if (piece.Icon != null)
        {
            // Wrap pieces' icon sits beside the first line.
            var blockTop = piece.Wrap ? font.GetHeight(FontPx(piece)) : height;
            // Without wrap the icon is centred in the whole slot, which PieceHeight makes at least
            // as tall as the icon.
            var iconY = y + Mathf.Max(0f, (blockTop - S(piece.IconHeight)) * 0.5f);
            DrawTextureRect(piece.Icon,
                new Rect2(indent, iconY, S(piece.IconWidth), S(piece.IconHeight)), false);
            indent += iconWidth + iconGap;
        }

        // Centres the text block in the slot, so a short line beside a tall icon sits in the
        // middle of it.
        var blockTop2 = y + Mathf.Max(0f, (height - LineHeight(piece)) * 0.5f);
        if (piece.Spans != null)
        {
            DrawSpans(piece, indent, blockTop2 + baselineOffset);
            return;
        }

        // With an icon the group is already centred through indent, so the text is drawn
        // left-aligned after the icon.
        var align = piece.Align == HintAlign.Center && piece.Icon == null
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Left;
        // Wrapped text ignores the centring offset and uses the full width after its indent;
        // alignment then centres it within that width.
        var wrapWidth = piece.Wrap
            ? Mathf.Max(8f, _innerWidth - S(piece.Indent))
            : -1f;
        var wrapIndent = piece.Wrap
            ? S(16f) + S(piece.Indent)
            : indent;
        // The wrapped text column starts right of the icon, with the same width LineHeight used to
        // size the slot.
        if (piece.Wrap && piece.Icon != null)
        {
            wrapWidth = Mathf.Max(8f, wrapWidth - S(piece.IconWidth) - S(piece.IconGap));
            wrapIndent += S(piece.IconWidth) + S(piece.IconGap);
        }
        // Wrap pieces are always centred when flagged.
        if (piece.Wrap && piece.Align == HintAlign.Center && piece.Icon == null)
            align = HorizontalAlignment.Center;
        // Drawing functions take the baseline, so the ascent is added to the block top.
        var origin = new Vector2(wrapIndent, blockTop2 + baselineOffset);
        if (piece.Wrap)
            DrawMultilineString(font, origin, piece.Text, align, wrapWidth, FontPx(piece),
                modulate: piece.Color);
        else
            DrawString(font, origin, piece.Text, align, wrapWidth, FontPx(piece), piece.Color);
    }

    /// <summary>
    /// Spans share the piece's font size but each picks its own weight and colour; x advances by
    /// each span's measured width.
    /// </summary>
    private void DrawSpans(HintPiece piece, float x, float baseline)
    {
        if (piece.Spans == null) return;
        foreach (var span in piece.Spans)
        {
            var font = FontOf(span.Bold);
            DrawString(font, new Vector2(x, baseline), span.Text, HorizontalAlignment.Left, -1,
                FontPx(piece), span.Color);
            x += font.GetStringSize(span.Text, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        }
    }

    private void DrawPair(HintPiece piece, float y)
    {
        // Left text and right-aligned text on one line.
        var font = FontOf(piece.Bold);
        // Pairs are a single line tall at the slot top; a wrapped pair gets two lines from
        // PieceHeight.
        var baseline = y + font.GetAscent(FontPx(piece));
        var text = piece.Text;
        // An indent shifts the whole pair right.
        var left = S(16f) + S(piece.Indent);
        // Text without a "+ " is aligned as if it carried one.
        if (text.IndexOf("+ ", StringComparison.Ordinal) < 0)
            left += font.GetStringSize("+ ", HorizontalAlignment.Left, -1, FontPx(piece)).X;
        DrawString(font, new Vector2(left, baseline), text, HorizontalAlignment.Left, -1,
            FontPx(piece), piece.Color);
        var rightWidth = font.GetStringSize(piece.Right, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        // The value's right edge lines up with the inner right edge.
        var right = S(16f) + _innerWidth - rightWidth;
        if (PairWraps(piece))
        {
            // Hanging pair: the value goes on the next line, under its label.
            right = left + S(piece.Hanging);
            baseline += font.GetHeight(FontPx(piece));
        }
        DrawString(font, new Vector2(right, baseline), piece.Right, HorizontalAlignment.Left, -1,
            FontPx(piece), piece.RightColor);
    }

    /// A hanging pair wraps when its label, a 12pt gap and its value overrun the inner width.
    private bool PairWraps(HintPiece piece)
    {
        // Star rows and pairs without a value or a hanging offset never wrap.
        if (piece.Hanging <= 0f || piece.Right.Length == 0 || piece.StarFilled > 0)
            return false;
        var font = FontOf(piece.Bold);
        var left = S(16f) + S(piece.Indent);
        if (piece.Text.IndexOf("+ ", StringComparison.Ordinal) < 0)
            left += font.GetStringSize("+ ", HorizontalAlignment.Left, -1, FontPx(piece)).X;
        var labelEnd = left + font.GetStringSize(piece.Text, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        var rightWidth = font.GetStringSize(piece.Right, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        // Example at scale 1: inner 200, label ending at 136, value 70 wide gives 136 + 12 + 70 =
        // 218 > 216, so it wraps; a 60px value would not.
        return labelEnd + S(12f) + rightWidth > S(16f) + _innerWidth;
    }

    private void DrawStars(HintPiece piece, float y)
    {
        // Star rows always use the regular weight, whatever the piece's Bold flag.
        var font = FontOf(false);
        var baseline = y + font.GetAscent(FontPx(piece));
        var indent = S(16f) + S(piece.Indent);
        DrawString(font, new Vector2(indent, baseline), piece.Text, HorizontalAlignment.Left, -1,
            FontPx(piece), piece.Color);
        indent += font.GetStringSize(piece.Text, HorizontalAlignment.Left, -1, FontPx(piece)).X + S(6f);

        var full = HintStars.Full;
        var dim = HintStars.Dim;
        var size = S(StarSize);
        var gap = S(StarGap);
        // Stars are centred on the first text line's height.
        var starY = y + Mathf.Max(0f, (font.GetHeight(FontPx(piece)) - size) * 0.5f);
        for (var i = 1; i <= StarCount; i++)
        {
            // StarFilled 3 draws stars 1 to 3 full and 4 to 5 dim; a missing texture leaves its
            // place empty but still advances x.
            var star = i <= piece.StarFilled ? full : dim;
            if (star != null)
                DrawTextureRect(star, new Rect2(indent, starY, size, size), false);
            indent += size + gap;
        }

        var rightWidth = font.GetStringSize(piece.Right, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        var right = S(16f) + _innerWidth - rightWidth;
        DrawString(font, new Vector2(right, baseline), piece.Right, HorizontalAlignment.Left, -1,
            FontPx(piece), piece.RightColor);
    }

    /// Icon ribbon: square icons side by side, wrapping at the inner width,
    /// with the first row's top at y.
    private void DrawIconRow(HintPiece piece, float y)
    {
        if (piece.IconRow == null) return;
        var iconSize = S(piece.IconWidth);
        var gap = S(piece.IconGap);
        var x = S(16f);
        var top = y;
        var limit = S(16f) + _innerWidth;
        foreach (var icon in piece.IconRow)
        {
            // A new row starts only after at least one icon, so an icon wider than the inner width
            // still gets a row of its own.
            if (x > S(16f) && x + iconSize > limit)
            {
                x = S(16f);
                top += iconSize + gap;
            }
            DrawTextureRect(icon, new Rect2(x, top, iconSize, iconSize), false);
            x += iconSize + gap;
        }
    }

    /// <summary>
    /// Mirrors DrawIconRow's wrapping relative to x = 0; e.g. inner 100, icon 32, gap 4: the third
    /// icon would end at 104, so two rows, 2*32 + 4 = 68 high.
    /// </summary>
    private float IconRowHeight(HintPiece piece)
    {
        if (piece.IconRow == null || piece.IconRow.Count == 0) return 0f;
        var iconSize = S(piece.IconWidth);
        var gap = S(piece.IconGap);
        var rows = 1;
        var x = 0f;
        foreach (var _ in piece.IconRow)
        {
            if (x > 0f && x + iconSize > _innerWidth)
            {
                rows++;
                x = 0f;
            }
            x += iconSize + gap;
        }
        return rows * iconSize + (rows - 1) * gap;
    }

    private void DrawCorners()
    {
        var w = Size.X;
        var h = Size.Y;
        // Marks sit 4px in from the top and left edges and 5px in from the right and bottom, each
        // arm 8px long, all scaled.
        var edge = S(5f);
        var size = S(8f);
        var margin = S(4f);
        Corner(margin, margin, size, size);
        // Negative lengths make the right and bottom marks grow back toward the centre; at scale 1
        // and width 200 the top-right mark runs from x 195 to 187.
        Corner(w - edge, margin, -size, size);
        Corner(margin, h - edge, size, -size);
        Corner(w - edge, h - edge, -size, -size);
    }

    /// L of corner pixels growing inward from (x, y).
    private void Corner(float x, float y, float dx, float dy)
    {
        DrawLine(new Vector2(x, y + dy), new Vector2(x, y), Colors.Black, 1f);
        DrawLine(new Vector2(x, y), new Vector2(x + dx, y), Colors.Black, 1f);
    }

    private float PieceHeight(HintPiece piece)
    {
        if (piece.Rule)
            return piece.Gap > 0f ? S(piece.Gap) : S(7f);
        if (piece.IconRow is { Count: > 0 })
            return IconRowHeight(piece);
        // A pure spacer has a gap and no content at all; its height is just the scaled gap.
        if (piece.Gap > 0f && piece.Text.Length == 0 && piece.Spans == null
            && piece.Icon == null && piece.Right.Length == 0)
            return S(piece.Gap);
        var line = LineHeight(piece);
        if (PairWraps(piece))
            return line * 2f;
        if (piece.Icon != null)
            return Mathf.Max(line, S(piece.IconHeight));
        return line;
    }

    private float LineHeight(HintPiece piece)
    {
        // Span pieces are measured with the bold font.
        var font = FontOf(piece.Bold || piece.Spans != null);
        if (!piece.Wrap)
            return font.GetHeight(FontPx(piece));
        // Wrapped height comes from laying out the text at the same width DrawMainLine passes when
        // drawing.
        var width = Mathf.Max(8f, _innerWidth - S(piece.Indent));
        if (piece.Icon != null)
            width = Mathf.Max(8f, width - S(piece.IconWidth) - S(piece.IconGap));
        return font.GetMultilineStringSize(piece.Text, HorizontalAlignment.Left, width, FontPx(piece))
            .Y;
    }

    private float NaturalWidth(HintPiece piece)
    {
        float text;
        // For spans the width is the indent plus each span's width, and icon extras are not added.
        if (piece.Spans != null)
        {
            text = S(piece.Indent);
            foreach (var span in piece.Spans)
                text += FontOf(span.Bold).GetStringSize(span.Text, HorizontalAlignment.Left, -1, FontPx(piece)).X;
            return text;
        }

        var font = FontOf(piece.Bold);
        text = font.GetStringSize(piece.Text, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        if (piece.Right.Length > 0)
            text += S(12f) + font.GetStringSize(piece.Right, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        if (piece.StarFilled > 0)
            text += S(6f) + StarCount * S(StarSize) + (StarCount - 1) * S(StarGap)
                    + S(12f) + font.GetStringSize(piece.Right, HorizontalAlignment.Left, -1, FontPx(piece)).X;
        if (piece.Icon != null)
            text += S(piece.IconWidth) + S(piece.IconGap);
        // Icon ribbons count as one unwrapped row when finding the natural width.
        if (piece.IconRow is { Count: > 0 })
            text += piece.IconRow.Count * (S(piece.IconWidth) + S(piece.IconGap));
        return text + S(piece.Indent);
    }

    /// <summary>
    /// Width of the text alone, without indent or icon, used to centre an icon-plus-text group.
    /// </summary>
    private float TextWidth(HintPiece piece)
    {
        if (piece.Spans != null)
        {
            var w = 0f;
            foreach (var span in piece.Spans)
                w += FontOf(span.Bold).GetStringSize(span.Text, HorizontalAlignment.Left, -1, FontPx(piece)).X;
            return w;
        }
        return FontOf(piece.Bold).GetStringSize(piece.Text, HorizontalAlignment.Left, -1, FontPx(piece)).X;
    }

    /// <summary>
    /// Fonts are created on first use and then shared by every card through static fields.
    /// </summary>
    private static SystemFont FontOf(bool bold)
    {
        if (bold)
            return _bold ??= MakeFont(700);
        return _regular ??= MakeFont(400);
    }

    private static SystemFont MakeFont(int weight)
    {
        var font = new SystemFont();
        font.FontNames = new[] { "Tahoma" };
        font.FontWeight = weight;
        font.Antialiasing = TextServer.FontAntialiasing.Gray;
        return font;
    }

    /// <summary>
    /// Y is the slot top in card coordinates and Height is the value PieceHeight gave during
    /// Measure.
    /// </summary>
    private readonly record struct PlacedPiece(HintPiece Piece, float Y, float Height);
}

/// Star icons for star-rating rows, loaded from assets/ui/hint/; when a file
/// is not an imported resource it is read directly as an image.
internal static class HintStars
{
    private static Texture2D _full;
    private static Texture2D _dim;
    private static bool _ready;

    /// <summary>
    /// Both properties load lazily on first access.
    /// </summary>
    public static Texture2D Full { get { Ensure(); return _full; } }
    public static Texture2D Dim { get { Ensure(); return _dim; } }

    private static void Ensure()
    {
        if (_ready) return;
        // The flag is set before loading, so a failed load leaves null textures and is not
        // retried.
        _ready = true;
        _full = Load("res://assets/ui/hint/star.png");
        _dim = Load("res://assets/ui/hint/star_dim.png");
    }

    private static Texture2D Load(string path)
    {
        // Imported resources load through the resource system; otherwise the path is mapped to a
        // file on disk and decoded, and an empty or unreadable image yields null.
        if (ResourceLoader.Exists(path))
            return ResourceLoader.Load<Texture2D>(path);
        var image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
        return image != null && !image.IsEmpty() ? ImageTexture.CreateFromImage(image) : null;
    }
}
