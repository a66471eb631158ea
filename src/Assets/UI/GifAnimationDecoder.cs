/*
 * Decodes GIF bytes with ImageSharp into one Godot Image per frame plus each frame's delay in
 * seconds, and packs them into a GifAnimation. TryDecode copies each frame's RGBA pixels through
 * ToGodotImage, reads its delay through GetFrameDelaySeconds, makes the display texture from frame
 * 0, and calls CreateSpriteFrames only when there are two or more frames. Any exception while
 * decoding is logged as a warning and gives null, as does an image with no frames.
 * TryCreateSpriteFrames wraps TryDecode and so also returns null for single-frame GIFs.
 */
using System;
using System.IO;
using Godot;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Image = Godot.Image;

namespace BeldeVex.UI;

public static class GifAnimationDecoder
{
    public const string DefaultAnimationName = "default";
    /// <summary>
    /// Ten hundredths, or 0.1 s, is used for frames whose stored delay is zero or negative.
    /// </summary>
    private const int DefaultFrameDelayHundredths = 10;

    public static GifAnimation TryDecode(byte[] fileBytes)
    {
        try
        {
            using MemoryStream stream = new(fileBytes, writable: false);
            using Image<Rgba32> image = SixLabors.ImageSharp.Image.Load<Rgba32>(stream, new GifDecoder());
            if (image.Frames.Count == 0)
            {
                return null;
            }

            Image[] frameImages = new Image[image.Frames.Count];
            float[] frameDurations = new float[image.Frames.Count];
            for (int i = 0; i < image.Frames.Count; i++)
            {
                using Image<Rgba32> source = image.Frames.CloneFrame(i);
                frameImages[i] = ToGodotImage(source);
                frameDurations[i] = GetFrameDelaySeconds(image.Frames[i]);
            }

            ImageTexture displayTexture = ImageTexture.CreateFromImage(frameImages[0]);
            Vector2 size = displayTexture.GetSize();

            // A single frame keeps SpriteFrames null and IsAnimated false, so callers show
            // DisplayTexture on its own.
            if (frameImages.Length == 1)
            {
                return new GifAnimation
                {
                    DisplayTexture = displayTexture,
                    FrameImages = frameImages,
                    FrameDurations = frameDurations,
                    Size = size,
                    IsAnimated = false,
                };
            }

            return new GifAnimation
            {
                DisplayTexture = displayTexture,
                SpriteFrames = CreateSpriteFrames(frameImages, frameDurations),
                FrameImages = frameImages,
                FrameDurations = frameDurations,
                Size = size,
                IsAnimated = true,
            };
        }
        catch (Exception error)
        {
            GD.PushWarning($"GifAnimationDecoder: {error.Message}");
            return null;
        }
    }

    public static SpriteFrames TryCreateSpriteFrames(byte[] fileBytes)
    {
        return TryDecode(fileBytes)?.SpriteFrames;
    }

    private static SpriteFrames CreateSpriteFrames(Image[] frameImages, float[] durations)
    {
        SpriteFrames spriteFrames = new();
        // A new SpriteFrames in Godot already has an animation named default, so the Clear branch
        // usually runs and empties it before frames are added.
        if (!spriteFrames.HasAnimation(DefaultAnimationName))
        {
            spriteFrames.AddAnimation(DefaultAnimationName);
        }
        else
        {
            spriteFrames.Clear(DefaultAnimationName);
        }

        // At 1 frame per second, each frame's relative duration equals its delay in seconds; a 0.1
        // duration shows for 100 ms.
        spriteFrames.SetAnimationSpeed(DefaultAnimationName, 1.0);
        spriteFrames.SetAnimationLoopMode(DefaultAnimationName, SpriteFrames.LoopMode.Linear);

        for (int i = 0; i < frameImages.Length; i++)
        {
            ImageTexture texture = ImageTexture.CreateFromImage(frameImages[i]);
            // Index -1 appends, so frames keep their GIF order.
            spriteFrames.AddFrame(DefaultAnimationName, texture, durations[i], -1);
        }

        return spriteFrames;
    }

    private static float GetFrameDelaySeconds(ImageFrame<Rgba32> frame)
    {
        int hundredths = frame.Metadata.GetGifMetadata().FrameDelay;
        if (hundredths <= 0)
        {
            hundredths = DefaultFrameDelayHundredths;
        }

        // Example: a FrameDelay of 7 gives 0.07 s; a FrameDelay of 0 becomes 10 and gives 0.1 s.
        return hundredths / 100f;
    }

    private static Image ToGodotImage(Image<Rgba32> frame)
    {
        int width = frame.Width;
        int height = frame.Height;
        // Four bytes per pixel in R, G, B, A order, matching Format.Rgba8: a 32×32 frame needs
        // 4096 bytes.
        byte[] rgba = new byte[width * height * 4];
        frame.CopyPixelDataTo(rgba);

        // Created without mipmaps, with the same size and format as the data written into it.
        Image image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        image.SetData(width, height, false, Image.Format.Rgba8, rgba);
        return image;
    }
}
