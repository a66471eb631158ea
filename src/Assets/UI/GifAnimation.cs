/*
 * Holds one decoded GIF: first-frame texture, per-frame images and durations in seconds, pixel
 * size, and SpriteFrames only when animated.
 */
using Godot;

namespace BeldeVex.UI;

public sealed class GifAnimation
{
    public ImageTexture DisplayTexture { get; init; }

    public SpriteFrames SpriteFrames { get; init; }

    public Image[] FrameImages { get; init; } = System.Array.Empty<Image>();

    public float[] FrameDurations { get; init; } = System.Array.Empty<float>();

    public Vector2 Size { get; init; }

    public bool IsAnimated { get; init; }
}
