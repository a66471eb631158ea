using System.Collections.Generic;

using Godot;

namespace BeldeVex.Scenes.Radial;

/// <summary>
/// PNG icons for radial actions — copy named files to res://assets/ui/radial/.
/// Missing files are skipped (no fallback icon).
/// </summary>
public static class RadialMenuIconCatalog
{
    private const string BasePath = "res://assets/ui/radial/";

    /// <summary>Every icon id the game may draw in the radial wheel.</summary>
    private static readonly string[] IconIds =
    {
        "attack",
        "examine",
        "protect",
        "trade",
        "group",
        "chat",
        "report",
        "add_to_chat",
        "info",
        "friend",
        "enemy",
        "ignore",
        "student",
        "copy",
        "close",
        "replace",
        "add_macro",
        "magic",
        "list_add",
        "trash",
        "remove",
        "up",
        "down",
        "favorite",
    };

    private static readonly Dictionary<string, Texture2D?> Cache = new();

    /// <summary>Decode every icon synchronously so the first wheel opens smooth.</summary>
    public static void Warmup()
    {
        foreach (var id in IconIds)
            TryGet(id);
    }

    /// <summary>Null if the file is absent or failed to load; the result, null included, is cached.</summary>
    public static Texture2D? TryGet(string iconId)
    {
        if (Cache.TryGetValue(iconId, out var cached))
            return cached;

        var loaded = LoadTexture($"{BasePath}{iconId}.png");
        Cache[iconId] = loaded;
        return loaded;
    }

    private static Texture2D? LoadTexture(string resourcePath)
    {
        try
        {
            if (!ResourceLoader.Exists(resourcePath))
                return null;
            var tex = ResourceLoader.Load<Texture2D>(resourcePath, null, ResourceLoader.CacheMode.Reuse);
            if (tex is not null && tex.GetWidth() > 0 && tex.GetHeight() > 0)
                return tex;
        }
        catch (System.Exception ex)
        {
            Godot.GD.PushWarning($"RadialMenuIconCatalog: {resourcePath}: {ex.Message}");
        }

        return null;
    }
}
