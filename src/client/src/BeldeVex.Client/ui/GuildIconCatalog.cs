/*
 * Maps guild ids to PNG textures in one folder, with a static cache per id plus single slots for
 * the placeholder and the Orders icon. Id 0, a missing file or a failed load all return the
 * placeholder, and GetIcon caches that result under the requested id. A cached texture is reused
 * only while Godot still reports it as a valid instance, otherwise it is loaded again.
 */
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Resolves guild ids to artwork under res://assets/ui/guilds/.
/// </summary>
public static class GuildIconCatalog
{
    private const string BasePath = "res://assets/ui/guilds/";
    private const uint PlaceholderId = 0;
    private const string OrdersFile = "orders.png";

    public const int DefaultIconSize = 56;

    private static readonly Dictionary<uint, Texture2D> _cache = new();
    private static Texture2D? _placeholder;
    private static Texture2D? _ordersIcon;

    public static Texture2D GetIcon(uint guildId)
    {
        if (guildId == PlaceholderId)
        {
            return Placeholder;
        }

        // A freed texture fails IsInstanceValid, so the id is loaded again and its cache entry is
        // replaced.
        if (_cache.TryGetValue(guildId, out Texture2D? cached) && GodotObject.IsInstanceValid(cached))
        {
            return cached;
        }

        Texture2D texture = LoadGuildTexture(guildId);
        _cache[guildId] = texture;
        return texture;
    }

    public static Texture2D GetOrdersIcon()
    {
        if (_ordersIcon != null && GodotObject.IsInstanceValid(_ordersIcon))
        {
            return _ordersIcon;
        }

        string path = BasePath + OrdersFile;
        // When orders.png is missing or fails to load, the placeholder is stored in _ordersIcon,
        // so later calls return it without another lookup.
        _ordersIcon = ResourceLoader.Exists(path)
            ? ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse) ?? Placeholder
            : Placeholder;
        return _ordersIcon;
    }

    private static Texture2D Placeholder
    {
        get
        {
            if (_placeholder != null && GodotObject.IsInstanceValid(_placeholder))
            {
                return _placeholder;
            }

            // Not through LoadGuildTexture: a missing placeholder would fall back to itself without end.
            string path = $"{BasePath}{PlaceholderId}.png";
            _placeholder = ResourceLoader.Exists(path)
                ? ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse)
                : null;
            return _placeholder!;
        }
    }

    private static Texture2D LoadGuildTexture(uint guildId)
    {
        string path = $"{BasePath}{guildId}.png";
        // Checking Exists first sends a missing file straight to the placeholder instead of
        // attempting a load.
        if (!ResourceLoader.Exists(path))
        {
            return Placeholder;
        }

        return ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse)
            ?? Placeholder;
    }
}
