/*
 * Resolves a smile code or index to a texture by reading the GIF at its resource path, falling
 * back to embedded bytes, and decoding it. Each index is loaded once, and the result is cached
 * even when it is null. Animated GIFs register an AnimatedSmile that rewrites the shared display
 * texture in place. A SmileAnimationDriver node, added deferred to the scene root, calls Advance
 * every frame, so every user of a texture sees the same frame.
 */
using System.Collections.Generic;
using BeldeVex.Domain;
using Godot;
using FileAccess = Godot.FileAccess;

namespace BeldeVex.UI;

/// <summary>Loads and caches smile GIFs, advancing animated frames in lockstep.</summary>
public static class SmileTextureCache
{
    /// <summary>
    /// Null values record failed loads so they are not retried.
    /// </summary>
    private static readonly Dictionary<int, Texture2D?> ByIndex = new();
    private static readonly Dictionary<int, SpriteFrames?> FramesByIndex = new();
    private static readonly List<AnimatedSmile> Animated = new();
    private static SmileAnimationDriver? _driver;

    public static bool TryGet(string code, out Texture2D? texture)
    {
        texture = null;
        return SmileCatalog.TryGetIndex(code, out int index) && TryGet(index, out texture);
    }

    public static bool TryGet(int index, out Texture2D? texture)
    {
        texture = null;
        // Indices outside 0 to 214 are rejected before any lookup or load.
        if (index is < 0 or >= 215)
        {
            return false;
        }

        // A cached entry answers directly, including a cached failure.
        if (ByIndex.TryGetValue(index, out texture))
        {
            return texture != null;
        }

        GifAnimation? animation = Load(index);
        texture = animation?.DisplayTexture;
        ByIndex[index] = texture;
        FramesByIndex[index] = animation?.SpriteFrames;

        // Only decoded animations that have a display texture are advanced each frame.
        if (animation is { IsAnimated: true, DisplayTexture: not null })
        {
            Animated.Add(new AnimatedSmile(animation));
            EnsureDriver();
        }

        return texture != null;
    }

    public static SpriteFrames? GetSpriteFrames(int index)
    {
        if (FramesByIndex.TryGetValue(index, out var frames))
        {
            return frames;
        }

        // Loads on a miss; an out-of-range index stores nothing, so the lookup below yields null.
        TryGet(index, out _);
        return FramesByIndex.GetValueOrDefault(index);
    }

    public static void Advance(double delta)
    {
        foreach (var smile in Animated)
        {
            smile.Advance(delta);
        }
    }

    private static void EnsureDriver()
    {
        // A driver that has been freed is replaced by a new one.
        if (_driver != null && GodotObject.IsInstanceValid(_driver))
        {
            return;
        }

        // Without a SceneTree no driver is made, and animations stay on their current frame until
        // a later animated load creates one.
        if (Engine.GetMainLoop() is not SceneTree tree)
        {
            return;
        }

        _driver = new SmileAnimationDriver();
        // CallDeferred queues the AddChild until the engine is idle, rather than modifying the
        // tree immediately.
        tree.Root.CallDeferred(Node.MethodName.AddChild, _driver);
    }

    private static GifAnimation? Load(int index)
    {
        string path = SmileCatalog.GetResourcePath(index);
        byte[]? bytes = ReadGifBytes(path);
        if (bytes == null || bytes.Length == 0)
        {
            GD.PushWarning($"SmileTextureCache: missing {path}");
            return null;
        }

        return GifAnimationDecoder.TryDecode(bytes);
    }

    private static byte[]? ReadGifBytes(string path)
    {
        // The resource path is tried first; embedded bytes are used when it returns nothing.
        var bytes = FileAccess.GetFileAsBytes(path);
        if (bytes is { Length: > 0 })
        {
            return bytes;
        }

        return EmbeddedSmileFiles.TryReadBytes(path);
    }

    private sealed class AnimatedSmile
    {
        private readonly ImageTexture _display;
        private readonly Image[] _frames;
        private readonly float[] _durations;
        private float _elapsed;
        private int _frame;

        public AnimatedSmile(GifAnimation animation)
        {
            _display = animation.DisplayTexture;
            _frames = animation.FrameImages;
            _durations = animation.FrameDurations;
        }

        public void Advance(double delta)
        {
            if (_frames.Length <= 1)
            {
                return;
            }

            _elapsed += (float)delta;
            bool changed = false;
            // Several frames can be consumed in one tick: with 0.1 s durations and 0.25 s elapsed,
            // it advances two frames and keeps 0.05 s.
            while (_elapsed >= _durations[_frame] && _durations[_frame] > 0f)
            {
                _elapsed -= _durations[_frame];
                _frame = (_frame + 1) % _frames.Length;
                changed = true;
            }

            if (changed)
            {
                // The shared texture is re-uploaded only when the frame actually changed.
                _display.Update(_frames[_frame]);
            }
        }
    }
}

/// <summary>Scene node that drives animated smile frames every process tick.</summary>
public partial class SmileAnimationDriver : Node
{
    public override void _Ready()
    {
        Name = nameof(SmileAnimationDriver);
        // Always keeps smiles animating while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Process(double delta)
    {
        SmileTextureCache.Advance(delta);
    }
}
