/*
 * Renders a nine-slice frame onto a CanvasItem from PanelFrameMetrics. The center texture tiles
 * across the inner rectangle, the edge textures repeat along their length at the frame scale, and
 * the corners are stretched into their slots. Paint draws the center, then the edges, then the
 * corners, so each later layer covers the 1-pixel overlaps of the earlier ones. The last tile in
 * each run is cut short and samples a matching fraction of the texture, and DrawSlice clamps that
 * source region to the texture bounds.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Paints a border-image frame using pan_* tiles:
/// edges tile along their length and the center tiles across the inner region at the frame scale,
/// corners stretch to fill their slots.
/// </summary>
public static class PanelFramePainter
{
    public static void Paint(CanvasItem canvas, PanelFrameMetrics m)
    {
        // A zero scale would divide by zero when the tilers convert destination pixels back to
        // texture pixels.
        if (m.Width <= 0 || m.Height <= 0 || m.Scale <= 0f)
            return;

        // Each fill is grown by one pixel toward its neighbour so rounding gaps between pieces do
        // not show as seams.
        int overlap = 1;

        int innerX = m.InnerX;
        int innerY = m.InnerY;
        int innerW = m.InnerWidth;
        int innerH = m.InnerHeight;

        int rightStart = m.Width - m.Right;
        int bottomStart = m.Height - m.Bottom;

        // The center is widened by one pixel on every side so it slides under the edges drawn
        // next.
        DrawTiledRegion(
            canvas,
            PanelFrameTextures.Center,
            new Rect2I(innerX - overlap, innerY - overlap, innerW + overlap * 2, innerH + overlap * 2),
            m.Scale);

        // Horizontal edges span only the inner width, between the corner slots, and reach one
        // pixel into the center.
        DrawTiledHorizontal(
            canvas,
            PanelFrameTextures.TopTile,
            new Rect2I(innerX, 0, innerW, m.Top + overlap),
            m.Scale);

        DrawTiledHorizontal(
            canvas,
            PanelFrameTextures.BottomTile,
            new Rect2I(innerX, bottomStart - overlap, innerW, m.Bottom + overlap),
            m.Scale);

        DrawTiledVertical(
            canvas,
            PanelFrameTextures.LeftTile,
            new Rect2I(0, innerY, m.Left + overlap, innerH),
            m.Scale);

        DrawTiledVertical(
            canvas,
            PanelFrameTextures.RightTile,
            new Rect2I(rightStart - overlap, innerY, m.Right + overlap, innerH),
            m.Scale);

        // Corners are drawn last and without overlap, so they cover the center's extra pixel where
        // it reaches into a corner slot.
        DrawCorner(canvas, PanelFrameTextures.TopLeft, new Rect2I(0, 0, m.Left, m.Top));
        DrawCorner(canvas, PanelFrameTextures.TopRight, new Rect2I(rightStart, 0, m.Right, m.Top));
        DrawCorner(canvas, PanelFrameTextures.BottomLeft, new Rect2I(0, bottomStart, m.Left, m.Bottom));
        DrawCorner(canvas, PanelFrameTextures.BottomRight, new Rect2I(rightStart, bottomStart, m.Right, m.Bottom));
    }

    private static void DrawCorner(CanvasItem canvas, Texture2D texture, Rect2I rect)
    {
        // The whole texture is scaled into the slot, so the corner art takes the aspect ratio of
        // the slot's rounded width and height.
        if (rect.Size.X <= 0 || rect.Size.Y <= 0)
            return;
        // Straight-alpha: jpg source has no meaningful alpha (fully opaque), so a normal
        // blend reproduces it exactly.
        canvas.DrawTextureRect(
            texture,
            new Rect2(rect.Position, rect.Size),
            tile: false);
    }

    private static void DrawTiledHorizontal(CanvasItem canvas, Texture2D texture, Rect2I dest, float scale)
    {
        if (dest.Size.X <= 0 || dest.Size.Y <= 0)
            return;

        int texW = texture.GetWidth();
        int texH = texture.GetHeight();
        if (texW <= 0 || texH <= 0)
            return;

        // Max(1, ...) keeps the step positive, so the loop ends even when texW * scale rounds to
        // zero. Example: texW 200 at scale 0.378 gives tileW 76. A 180-pixel span then draws tiles
        // of 76, 76 and 28 pixels. The last tile samples 28 / 0.378 ≈ 74 texture pixels, so the
        // art is cut rather than squeezed.
        int tileW = Mathf.Max(1, Mathf.RoundToInt(texW * scale));
        int x = dest.Position.X;
        int end = dest.Position.X + dest.Size.X;

        while (x < end)
        {
            int drawW = Mathf.Min(tileW, end - x);
            var drawDest = new Rect2(x, dest.Position.Y, drawW, dest.Size.Y);
            // Straight-alpha — see DrawCorner's comment.
            DrawSlice(canvas, texture, drawDest, new Rect2(0f, 0f, drawW / scale, texH));
            x += tileW;
        }
    }

    private static void DrawTiledVertical(CanvasItem canvas, Texture2D texture, Rect2I dest, float scale)
    {
        if (dest.Size.X <= 0 || dest.Size.Y <= 0)
            return;

        int texW = texture.GetWidth();
        int texH = texture.GetHeight();
        if (texW <= 0 || texH <= 0)
            return;

        // Same stepping as the horizontal tiler, on the Y axis; the full texture width is
        // stretched to the edge's thickness.
        int tileH = Mathf.Max(1, Mathf.RoundToInt(texH * scale));
        int y = dest.Position.Y;
        int end = dest.Position.Y + dest.Size.Y;

        while (y < end)
        {
            int drawH = Mathf.Min(tileH, end - y);
            var drawDest = new Rect2(dest.Position.X, y, dest.Size.X, drawH);
            // Straight-alpha — see DrawCorner's comment.
            DrawSlice(canvas, texture, drawDest, new Rect2(0f, 0f, texW, drawH / scale));
            y += tileH;
        }
    }

    /// <summary>Tiles the center art at the frame scale across the whole inner region.</summary>
    private static void DrawTiledRegion(CanvasItem canvas, Texture2D texture, Rect2I dest, float scale)
    {
        if (dest.Size.X <= 0 || dest.Size.Y <= 0)
            return;

        int texW = texture.GetWidth();
        int texH = texture.GetHeight();
        if (texW <= 0 || texH <= 0)
            return;

        int tileW = Mathf.Max(1, Mathf.RoundToInt(texW * scale));
        int tileH = Mathf.Max(1, Mathf.RoundToInt(texH * scale));
        int endX = dest.Position.X + dest.Size.X;
        int endY = dest.Position.Y + dest.Size.Y;

        for (int y = dest.Position.Y; y < endY; y += tileH)
        {
            int drawH = Mathf.Min(tileH, endY - y);
            for (int x = dest.Position.X; x < endX; x += tileW)
            {
                int drawW = Mathf.Min(tileW, endX - x);
                var drawDest = new Rect2(x, y, drawW, drawH);
                // Straight-alpha — see DrawCorner's comment.
                DrawSlice(canvas, texture, drawDest, new Rect2(0f, 0f, drawW / scale, drawH / scale));
            }
        }
    }

    private static void DrawSlice(CanvasItem canvas, Texture2D texture, Rect2 dest, Rect2 source)
    {
        if (dest.Size.X <= 0f || dest.Size.Y <= 0f)
            return;

        // Rounding tileW up can make drawW / scale exceed the texture, e.g. 76 / 0.378 ≈ 201 for a
        // 200-pixel texture, so the source size is clamped to the texture bounds before sampling.
        var src = new Rect2(
            source.Position,
            new Vector2(
                Mathf.Clamp(source.Size.X, 0f, texture.GetWidth()),
                Mathf.Clamp(source.Size.Y, 0f, texture.GetHeight())));
        if (src.Size.X <= 0f || src.Size.Y <= 0f)
            return;

        canvas.DrawTextureRectRegion(texture, dest, src);
    }
}
