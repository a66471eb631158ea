/*
 * Loads the five group religion icons from one resource folder and keeps each texture in a static
 * dictionary keyed by file name, so later calls return the stored texture. A file that does not
 * exist returns null and is not stored, so every later call checks for it again.
 */
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>团体宗教图标（Sun/Moon/Order/Chaos），缓存加载。</summary>
public static class GroupReligionIconCatalog
{
    private const string BasePath = "res://assets/ui/group/";
    private static readonly Dictionary<string, Texture2D> _cache = new();

    public static Texture2D GetNeutral() => Load("rel_neutral.png");

    public static Texture2D GetSun() => Load("rel_sun.png");

    public static Texture2D GetMoon() => Load("rel_moon.png");

    public static Texture2D GetOrder() => Load("rel_order.png");

    public static Texture2D GetChaos() => Load("rel_chaos.png");

    private static Texture2D Load(string fileName)
    {
        if (_cache.TryGetValue(fileName, out Texture2D cached))
        {
            return cached;
        }

        string path = BasePath + fileName;
        if (!ResourceLoader.Exists(path))
        {
            return null;
        }

        Texture2D texture = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        // Stored only after a load attempt; the dictionary is static, so entries last for the
        // whole process.
        _cache[fileName] = texture;
        return texture;
    }
}
