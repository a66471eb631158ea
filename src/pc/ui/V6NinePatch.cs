/*
 * Draw clamps the margins to the texture and falls back to one stretched draw when the destination
 * can't hold them. Otherwise it draws four corners and then five bands, which Blit stretches or
 * Tile repeats. Both helpers drop rectangles smaller than half a pixel, and nothing keeps state
 * between calls.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Draws a sprite-box as a nine-patch (corners kept 1:1, edges stretched)
/// so the bevel frame survives any panel size instead of squashing into a tall slab.
/// </summary>
public static class V6NinePatch
{
    /// <summary>
    /// Margins are in texture pixels and are reused unscaled as destination pixels.
    /// </summary>
    public static void Draw(CanvasItem canvas, Texture2D texture, Rect2 dest,
        int marginLeft, int marginTop, int marginRight, int marginBottom,
        bool tileCenter)
    {
        if (texture == null || dest.Size.X < 1f || dest.Size.Y < 1f)
        {
            return;
        }

        int w = texture.GetWidth();
        int h = texture.GetHeight();

        // Clamp example: a 40px-wide texture with margins 30 and 30 gives ml 30 and mr 10, so the
        // left and right slices never overlap.
        int ml = Mathf.Clamp(marginLeft, 0, w);
        int mt = Mathf.Clamp(marginTop, 0, h);
        int mr = Mathf.Clamp(marginRight, 0, w - ml);
        int mb = Mathf.Clamp(marginBottom, 0, h - mt);

        // Example: a 36px-wide dest with 18px margins on both sides leaves no middle, so it
        // stretches.
        if (dest.Size.X <= ml + mr || dest.Size.Y <= mt + mb)
        {
            // Too small for a 9-slice — fall back to a plain stretch.
            canvas.DrawTextureRect(texture, dest, tile: false);
            return;
        }

        float x0 = dest.Position.X;
        float y0 = dest.Position.Y;
        float dw = dest.Size.X;
        float dh = dest.Size.Y;

        // This can be 0 when the margins cover the whole texture; Blit then skips those bands.
        int cw = w - ml - mr;   // stretchable source width
        int ch = h - mt - mb;
        float dcw = dw - ml - mr; // stretchable dest width
        float dch = dh - mt - mb;

        // Corners at natural size (1:1).
        Blit(canvas, texture, new Rect2(x0, y0, ml, mt), new Rect2(0, 0, ml, mt));
        // The right and bottom corners are anchored to the dest's far edges.
        Blit(canvas, texture, new Rect2(x0 + dw - mr, y0, mr, mt), new Rect2(w - mr, 0, mr, mt));
        Blit(canvas, texture, new Rect2(x0, y0 + dh - mb, ml, mb), new Rect2(0, h - mb, ml, mb));
        Blit(canvas, texture, new Rect2(x0 + dw - mr, y0 + dh - mb, mr, mb), new Rect2(w - mr, h - mb, mr, mb));

        Rect2 topDst = new Rect2(x0 + ml, y0, dcw, mt);
        Rect2 topSrc = new Rect2(ml, 0, cw, mt);
        Rect2 bottomDst = new Rect2(x0 + ml, y0 + dh - mb, dcw, mb);
        Rect2 bottomSrc = new Rect2(ml, h - mb, cw, mb);
        Rect2 leftDst = new Rect2(x0, y0 + mt, ml, dch);
        Rect2 leftSrc = new Rect2(0, mt, ml, ch);
        Rect2 rightDst = new Rect2(x0 + dw - mr, y0 + mt, mr, dch);
        Rect2 rightSrc = new Rect2(w - mr, mt, mr, ch);
        Rect2 centerDst = new Rect2(x0 + ml, y0 + mt, dcw, dch);
        Rect2 centerSrc = new Rect2(ml, mt, cw, ch);

        // The flag also tiles the four edge bands, not only the centre.
        if (tileCenter)
        {
            Tile(canvas, texture, topDst, topSrc);
            Tile(canvas, texture, bottomDst, bottomSrc);
            Tile(canvas, texture, leftDst, leftSrc);
            Tile(canvas, texture, rightDst, rightSrc);
            Tile(canvas, texture, centerDst, centerSrc);
        }
        else
        {
            Blit(canvas, texture, topDst, topSrc);
            Blit(canvas, texture, bottomDst, bottomSrc);
            Blit(canvas, texture, leftDst, leftSrc);
            Blit(canvas, texture, rightDst, rightSrc);
            Blit(canvas, texture, centerDst, centerSrc);
        }
    }

    private static void Tile(CanvasItem canvas, Texture2D texture, Rect2 dest, Rect2 source)
    {
        if (source.Size.X < 1f || source.Size.Y < 1f || dest.Size.X < 1f || dest.Size.Y < 1f)
        {
            return;
        }

        float tileW = source.Size.X;
        float tileH = source.Size.Y;
        float y = dest.Position.Y;
        // The half-pixel slack stops float error from adding a sliver row or column.
        while (y < dest.End.Y - 0.5f)
        {
            // The last tile is cropped, not scaled, taking the top-left part of the source. For
            // example, a 50px dest with 20px tiles gives widths 20, 20 and 10.
            float hh = Mathf.Min(tileH, dest.End.Y - y);
            float x = dest.Position.X;
            while (x < dest.End.X - 0.5f)
            {
                float ww = Mathf.Min(tileW, dest.End.X - x);
                Blit(canvas, texture, new Rect2(x, y, ww, hh),
                    new Rect2(source.Position.X, source.Position.Y, ww, hh));
                x += tileW;
            }

            y += tileH;
        }
    }

    private static void Blit(CanvasItem canvas, Texture2D texture, Rect2 dest, Rect2 source)
    {
        // DrawTextureRectRegion stretches the source region to fill dest.
        if (dest.Size.X < 0.5f || dest.Size.Y < 0.5f || source.Size.X < 0.5f || source.Size.Y < 0.5f)
        {
            return;
        }

        canvas.DrawTextureRectRegion(texture, dest, source);
    }
}
