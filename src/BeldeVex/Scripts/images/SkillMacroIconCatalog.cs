/*
 * Loads the macro editor's icon textures from project resources: one shared all-spells image and
 * numbered macro icons. Any index a caller passes is clamped to 1..16 before a path such as m5.jpg
 * under the skills folder is built. Loaded textures are kept in static fields and reused while
 * Godot still reports the instance as valid.
 */
using Godot;
using System.Collections.Generic;

namespace BeldeVex.Images;

/// <summary>Local <c>skills/All.jpg</c> and <c>m1</c>–<c>m16</c> icons for the new-action macro editor.</summary>
public static class SkillMacroIconCatalog
{
    public const int MinIconIndex = 1;
    public const int MaxIconIndex = 16;

    private const string ResourceRoot = "res://assets/ui/skills/";
    private const string AllSpellsFileName = "All.jpg";

    private static Texture2D? _allSpellsIcon;
    /// <summary>
    /// Only non-null textures are stored here. A missing icon file is therefore looked up, and
    /// warned about, again on every call.
    /// </summary>
    private static readonly Dictionary<int, Texture2D?> _macroIconCache = new();

    /// <summary>Stored icon_index uses 1–16 (<c>m1</c>–<c>m16</c>).</summary>
    public static int NormalizeIconIndex(int iconIndex)
        => Mathf.Clamp(iconIndex, MinIconIndex, MaxIconIndex);

    /// <summary>Advance to the next macro icon, wrapping from m16 to m1.</summary>
    public static int CycleIconIndex(int iconIndex)
        => iconIndex < MaxIconIndex ? iconIndex + 1 : MinIconIndex;

    public static Texture2D? GetAllSpellsIcon()
    {
        // The validity check makes a freed texture load again instead of being returned.
        if (_allSpellsIcon is not null && GodotObject.IsInstanceValid(_allSpellsIcon))
            return _allSpellsIcon;

        _allSpellsIcon = LoadTexture(ResourceRoot + AllSpellsFileName);
        return _allSpellsIcon;
    }

    public static Texture2D? GetMacroIcon(int iconIndex)
    {
        // Out-of-range indices show an edge icon instead of failing. For example, 0 becomes m1 and
        // 20 becomes m16.
        var normalized = NormalizeIconIndex(iconIndex);
        if (_macroIconCache.TryGetValue(normalized, out var cached)
            && cached is not null
            && GodotObject.IsInstanceValid(cached))
        {
            return cached;
        }

        var texture = LoadTexture($"{ResourceRoot}m{normalized}.jpg");
        if (texture is not null)
            _macroIconCache[normalized] = texture;
        return texture;
    }

    private static Texture2D? LoadTexture(string resourcePath)
    {
        // A path that does not exist gives a warning and null rather than an attempted load.
        if (!ResourceLoader.Exists(resourcePath))
        {
            GD.PushWarning($"SkillMacroIconCatalog: missing {resourcePath}");
            return null;
        }

        // Reuse mode lets Godot hand back an instance already in its resource cache.
        return ResourceLoader.Load<Texture2D>(resourcePath, cacheMode: ResourceLoader.CacheMode.Reuse);
    }
}
