/*
 * Turns a cached image payload into a flat RGBA byte buffer plus its width and height. TryDecode
 * wraps the bytes in a read-only stream and lets Decode choose an ImageSharp decoder from the
 * payload's extension. It then copies the pixels out. Empty bytes, a zero-sized image or any
 * decoding exception all yield null instead of throwing.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace BeldeVex.Images;

public static class ImagePixelDecoder
{
    public sealed class RgbaImage
    {
        public int Width;
        public int Height;
        public byte[] Rgba = Array.Empty<byte>();
    }

    public static RgbaImage? TryDecode(CachedImagePayload payload)
    {
        if (payload.Bytes.Length == 0)
            return null;

        try
        {
            using var stream = new MemoryStream(payload.Bytes, writable: false);
            using var image = Decode(stream, payload.Extension);
            if (image.Width <= 0 || image.Height <= 0)
                return null;

            // Four bytes per pixel, row by row. For example, a 3×2 image needs 3 * 2 * 4 = 24
            // bytes.
            var rgba = new byte[image.Width * image.Height * 4];
            image.CopyPixelDataTo(rgba);
            return new RgbaImage
            {
                Width = image.Width,
                Height = image.Height,
                Rgba = rgba,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The extension match is exact, so an extension that is not ".png" or ".gif" goes to the JPEG
    /// decoder. Failures outside the .jpg/.jpeg filter reach TryDecode's catch.
    /// </summary>
    private static Image<Rgba32> Decode(Stream stream, string extension)
    {
        try
        {
            stream.Position = 0;
            return extension switch
            {
                ".png" => Image.Load<Rgba32>(stream, new PngDecoder()),
                ".gif" => Image.Load<Rgba32>(stream, new GifDecoder()),
                _ => Image.Load<Rgba32>(stream, new JpegDecoder()),
            };
        }
        catch (Exception) when (extension is ".jpg" or ".jpeg")
        {
            // The failed JPEG attempt has moved the stream, so it is rewound before the GIF
            // decoder retries the same bytes.
            stream.Position = 0;
            return Image.Load<Rgba32>(stream, new GifDecoder());
        }
    }
}
