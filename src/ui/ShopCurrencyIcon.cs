using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// The ẞ (or item) icon every shop card stamps beside its price, baked onto the cell
/// backdrop and shared by all cards; null until the image arrives.
/// </summary>
public static class ShopCurrencyIcon
{
    private const ulong ItemsSourceTag = 9UL << 32;
    private const ulong CurrencySourceTag = 6UL << 32;

    private static Texture2D? _texture;
    private static ulong _sourceId;
    private static int _bakedSize;

    /// <summary>
    /// The icon, requesting it the first time. <paramref name="host"/> sizes the bake to its viewport.
    /// </summary>
    public static Texture2D? Get(WorldState world, uint currencyId, Node? host = null)
    {
        // Id 4 is looked up as id 0.
        if (currencyId == 4)
        {
            currencyId = 0;
        }
        if (!ImageService.TryGetInstance(out ImageService? images))
        {
            return _texture;
        }
        CurrencyInfo? info = world.CurrencyCatalog.Find(currencyId);
        if (info == null)
        {
            return null;
        }
        
        if (!TrySource(world, images, info, out Texture2D? raw, out ulong sourceId))
        {
            return null;
        }
        int size = ShopLayout.CurrencyIconSize(host);
        // Rebake on a new source *or* size (settings change).
        if (_texture != null && _sourceId == sourceId && _bakedSize == size)
        {
            return _texture;
        }
        var image = raw?.GetImage();
        if (image == null)
        {
            return null;
        }
        
        _texture = ImageTexture.CreateFromImage(ScaleOntoBackdrop(image, size));
        _sourceId = sourceId;
        _bakedSize = size;
        return _texture;
    }

    /// <summary>Drop the baked icon so the next call rebakes it.</summary>
    public static void Invalidate()
    {
        _texture = null;
        _sourceId = 0;
        _bakedSize = 0;
    }

    private static bool TrySource(
        WorldState world,
        ImageService images,
        CurrencyInfo info,
        out Texture2D? texture,
        out ulong sourceId)
    {
        texture = null;
        sourceId = 0;
        if (info.UsesItemImage)
        {
            // The currency prices in an item: use that item's image, requesting the
            // item if it isn't known yet.
            if (!world.Items.TryGet(info.ItemId, 0, out ItemInfo item)
                || item.IsEmpty || item.ImageId == 0)
            {
                world.Items.GetOrRequest(info.ItemId, 0);
                return false;
            }
            sourceId = ItemsSourceTag | item.ImageId;
            return images.TryGetCachedTexture(ImageCategory.Items, item.ImageId, out texture)
                && texture != null;
        }
        uint resolvedId = info.ResolveImageId();
        sourceId = CurrencySourceTag | resolvedId;
        if (images.TryGetCachedTexture(ImageCategory.Currency, resolvedId, out texture)
            && texture != null)
        {
            return true;
        }
        // Not cached yet: request it; the completion invalidates so open cards pick it up.
        images.RequestCurrency(resolvedId, info.ImageTime, _ => Invalidate());
        return false;
    }

    /// <summary>
    /// Aspect-preserving area average onto the cell backdrop.
    /// </summary>
    private static Image ScaleOntoBackdrop(Image source, int box)
    {
        var baked = source.Duplicate() as Image ?? source;
        if (baked.GetFormat() != Image.Format.Rgba8)
        {
            baked.Convert(Image.Format.Rgba8);
        }
        // Blend onto the cell colour so the icon's transparency shows the cell.
        var onBackdrop = Image.CreateEmpty(baked.GetWidth(), baked.GetHeight(), false, Image.Format.Rgba8);
        onBackdrop.Fill(ShopLayout.CellBack);
        onBackdrop.BlendRect(baked, new Rect2I(0, 0, baked.GetWidth(), baked.GetHeight()), Vector2I.Zero);
        int dw = box;
        int dh = box;
        if (onBackdrop.GetWidth() > onBackdrop.GetHeight())
        {
            dh = Math.Max(1, onBackdrop.GetHeight() * box / onBackdrop.GetWidth());
        }
        else if (onBackdrop.GetHeight() > onBackdrop.GetWidth())
        {
            dw = Math.Max(1, onBackdrop.GetWidth() * box / onBackdrop.GetHeight());
        }
        if (onBackdrop.GetWidth() == dw && onBackdrop.GetHeight() == dh)
        {
            return onBackdrop;
        }
        return AreaAverage(onBackdrop, dw, dh);
    }

    /// <summary>
    /// Box-filter downscale: each target pixel averages the source pixels it covers.
    /// </summary>
    private static Image AreaAverage(Image src, int dw, int dh)
    {
        int sw = src.GetWidth();
        int sh = src.GetHeight();
        var dst = Image.CreateEmpty(dw, dh, false, Image.Format.Rgba8);
        for (int y = 0; y < dh; y++)
        {
            int y0 = y * sh / dh;
            int y1 = (y + 1) * sh / dh;
            if (y1 <= y0)
            {
                y1 = y0 + 1;
            }
            if (y1 > sh)
            {
                y1 = sh;
            }
            for (int x = 0; x < dw; x++)
            {
                int x0 = x * sw / dw;
                int x1 = (x + 1) * sw / dw;
                if (x1 <= x0)
                {
                    x1 = x0 + 1;
                }
                if (x1 > sw)
                {
                    x1 = sw;
                }
                float r = 0, g = 0, b = 0, a = 0;
                int n = 0;
                for (int py = y0; py < y1; py++)
                {
                    for (int px = x0; px < x1; px++)
                    {
                        Color c = src.GetPixel(px, py);
                        r += c.R;
                        g += c.G;
                        b += c.B;
                        a += c.A;
                        n++;
                    }
                }
                if (n < 1)
                {
                    n = 1;
                }
                dst.SetPixel(x, y, new Color(r / n, g / n, b / n, a / n));
            }
        }
        return dst;
    }
}
