/*
 * Maps avatar and player-row mark values to textures stored under one resource folder. Each getter
 * either picks a file name or returns null for an unknown code, and the overlay treats null as a
 * mark to hide. Load caches the result for each file name, including failures, so each file is
 * looked up at most once per process.
 */
using System;
using System.Collections.Generic;
using Godot;
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>
/// Icônes marques avatar / ligne joueur (JPG/PNG).
/// </summary>
public static class AvatarStatusIconCatalog
{
    private const string BasePath = "res://assets/ui/avatar/";

    /// <summary>
    /// Keyed by file name alone; it holds null for files that are missing or failed to load.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _cache = new();

    public static Texture2D GetWolfStatusIcon(int wolfStatus)
    {
        // Any status other than 1 or 2, including 0, yields no icon.
        return wolfStatus switch
        {
            1 => Load("wolf_status.jpg"),
            2 => Load("stalker_status.jpg"),
            _ => null
        };
    }

    public static Texture2D GetReligionIcon(int religion)
    {
        return religion switch
        {
            1 => Load("religion_sun.png"),
            2 => Load("religion_moon.png"),
            3 => Load("religion_order.png"),
            4 => Load("religion_chaos.png"),
            _ => null
        };
    }

    public static Texture2D GetBossTypeIcon(int bossType)
    {
        // Only types 1 to 9 have files: type 3 loads boss_3.png, while 0 or 10 give null.
        if (bossType < 1 || bossType > 9)
        {
            return null;
        }

        return Load($"boss_{bossType}.png");
    }

    public static Texture2D GetPetIcon()
    {
        return Load("pet_small_icon.png");
    }

    public static Texture2D GetOutlawIcon()
    {
        return Load("blood.png");
    }

    public static Texture2D GetShieldIcon()
    {
        return Load("shield.png");
    }

    public static Texture2D GetTrankedIcon()
    {
        return Load("tranked.png");
    }

    public static Texture2D GetSoloPrepareIcon(int soloPrepare)
    {
        return soloPrepare switch
        {
            1 => Load("solo_1.png"),
            2 => Load("solo_2.png"),
            _ => null
        };
    }

    public static Texture2D GetGroupTargetIcon()
    {
        return Load("group_target.png");
    }

    public static Texture2D GetUserModeIcon(OnlinePlayerUserMode mode)
    {
        return mode switch
        {
            OnlinePlayerUserMode.Friend => Load("mode_friend.png"),
            OnlinePlayerUserMode.Enemy => Load("mode_enemy.png"),
            OnlinePlayerUserMode.Ignored => Load("mode_ignore.png"),
            OnlinePlayerUserMode.Student => Load("mode_student.png"),
            _ => null
        };
    }

    private static Texture2D Load(string fileName)
    {
        // A cached null is returned as well, so a missing file is not checked again.
        if (_cache.TryGetValue(fileName, out var cached))
        {
            return cached;
        }

        string path = BasePath + fileName;
        Texture2D texture = null;

        try
        {
            // Checking existence first avoids a load error for absent files, which end up cached
            // as null.
            if (ResourceLoader.Exists(path))
            {
                // Reuse hands back the engine's own cached resource if this path was loaded
                // before.
                texture = ResourceLoader.Load<Texture2D>(path,
                    cacheMode: ResourceLoader.CacheMode.Reuse);
            }
        }
        catch (Exception ex)
        {
            // A load failure only raises a warning; the icon is then treated as absent.
            GD.PushWarning($"AvatarStatusIconCatalog: {path}: {ex.Message}");
        }

        _cache[fileName] = texture;
        return texture;
    }
}
