/*
 * Paints a user panel as a stretched left cap, a horizontally tiled body and an optional stretched
 * right cap, all scaled from the panel height. Widths are whole pixels. The body reaches one seam
 * pixel under each neighbouring cap so no gap shows at the joins. The right cap is painted last
 * and covers the body's extra pixel.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// User panel: left cap + tiled body + right cap.
/// </summary>
public static class UserPanelPainter
{
    public static void Paint(CanvasItem canvas, Vector2 panelSize, UserPanelStyle style, bool showRightCap)
    {
        int w = Mathf.RoundToInt(panelSize.X);
        int h = Mathf.RoundToInt(panelSize.Y);
        if (w <= 0 || h <= 0)
        {
            return;
        }

        float scale = UserPanelLayout.GetScale(h);
        int leftCapW = UserPanelLayout.LeftCapWidthAt(style, scale);
        int rightCapW = showRightCap ? UserPanelLayout.RightCapWidthAt(style, scale) : 0;
        // If the caps together are wider than the panel, innerW is 0, no body is drawn and the
        // caps overlap.
        int innerW = Mathf.Max(0, w - leftCapW - rightCapW);
        int overlap = (int)UserPanelLayout.SeamOverlapPx;

        if (leftCapW > 0)
        {
            DrawStretched(canvas, style.LeftCap, new Rect2I(0, 0, leftCapW, h));
        }

        if (innerW > 0)
        {
            int rightExtend = showRightCap ? overlap : 0;
            // Example: w 500, h 331 (scale 1), player caps 45 and 367: innerW 88, and the body
            // spans x 44 to 134 while the right cap starts at 133.
            DrawTiledHorizontal(canvas, style.Tile, new Rect2I(leftCapW - overlap, 0, innerW + overlap + rightExtend, h), scale);
        }

        if (rightCapW > 0)
        {
            DrawStretched(canvas, style.RightCap, new Rect2I(w - rightCapW, 0, rightCapW, h));
        }
    }

    private static void DrawStretched(CanvasItem canvas, Texture2D texture, Rect2I dest)
    {
        if (dest.Size.X <= 0 || dest.Size.Y <= 0)
        {
            return;
        }

        canvas.DrawTextureRect(texture, new Rect2(dest.Position, dest.Size), tile: false);
    }

    private static void DrawTiledHorizontal(CanvasItem canvas, Texture2D texture, Rect2I dest, float scale)
    {
        if (dest.Size.X <= 0 || dest.Size.Y <= 0)
        {
            return;
        }

        int sw = texture.GetWidth();
        int sh = texture.GetHeight();
        if (sw <= 0 || sh <= 0)
        {
            return;
        }

        // A tile's on-screen width is the texture width times the scale, never less than 1, so the
        // loop always advances.
        int tileW = Mathf.Max(1, Mathf.RoundToInt(sw * scale));
        int x = dest.Position.X;
        int endX = dest.Position.X + dest.Size.X;
        while (x < endX)
        {
            // The last tile is cut to the remaining width. Its source width is drawW / scale, so
            // the texture is cropped, not squeezed; for example, tileW 50 at scale 0.5 with 20
            // pixels left reads 40 source pixels.
            int drawW = Mathf.Min(tileW, endX - x);
            var destTile = new Rect2(x, dest.Position.Y, drawW, dest.Size.Y);
            // The full texture height is stretched to the destination height, so vertical scaling
            // follows the panel height.
            var source = new Rect2(0f, 0f, drawW / scale, sh);
            DrawSlice(canvas, texture, destTile, source);
            x += tileW;
        }
    }

    private static void DrawSlice(CanvasItem canvas, Texture2D texture, Rect2 dest, Rect2 source)
    {
        if (dest.Size.X <= 0 || dest.Size.Y <= 0)
        {
            return;
        }

        // Rounding tileW can make drawW / scale slightly wider than the texture, so the region is
        // clamped to the texture size.
        var region = new Rect2(
            source.Position,
            new Vector2(
                Mathf.Clamp(source.Size.X, 0f, texture.GetWidth()),
                Mathf.Clamp(source.Size.Y, 0f, texture.GetHeight())));
        if (region.Size.X <= 0 || region.Size.Y <= 0)
        {
            return;
        }

        canvas.DrawTextureRectRegion(texture, dest, region);
    }
}
