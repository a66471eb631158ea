/*
 * Looks up player-list icon textures by file name in one resource folder and keeps found textures
 * in a static cache. The public getters turn game values such as religion, clan rank or a bit mask
 * of special roles into file names and go through Load. A missing or zero-size file yields null
 * and is not cached, so it is looked up again on every request. Warmup can be called early to fill
 * the cache for the fixed icons.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Ikonki do okienka listy graczy, ładowane z zasobów projektu.
/// </summary>
public static class PlayerListIconCatalog
{
    private const string BasePath = "res://assets/ui/player-list/";

    /// <summary>Mapa flagi specjalne → plik (priorytet Hero jak w Delphi).</summary>
    private static readonly (int Mask, string File)[] SpecialIconFiles =
    {
        (1, "dsHero.png"),
        (2, "dsDealer.png"),
        (4, "dsAdmin.png"),
        (16, "dsTrader.png"),
        (32, "dsHelper.png"),
        (64, "dsJuctice.png"),
        (128, "dsMJuctice.png"),
        (256, "dsPastor.png"),
        (512, "dsSilent.png"),
        (1024, "dsKatorga.png"),
        (2048, "dsMModer.png"),
        (4096, "dsReferee.png"),
    };

    /// <summary>
    /// Only non-null textures are stored, even though the value type allows null.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> _cache = new();

    public static void Warmup()
    {
        Load("UserSun.png");
        Load("UserMoon.png");
        Load("UserOrder.png");
        Load("UserChaos.png");
        Load("UserLeader.png");
        Load("ClanStudent.png");
        Load("ClanConsule.png");
        Load("ClanLeader.png");
        Load("ClanConsule2.png");
        Load("ClanWarsV.png");
        // Twenty-four slots cover four religions with six statuses each, matching the slot
        // arithmetic in GetReligionIcon.
        for (var slot = 1; slot <= 24; slot++)
        {
            Load($"pogon{slot}.png");
        }
    }

    /// <summary>Ikona religii z Delphi ini: Sun1..Moon6 (brak — fallback frakcji).</summary>
    public static Texture2D? GetReligionIcon(int religion, int religionStatus)
    {
        if (religion is < 1 or > 4)
        {
            return null;
        }

        // Any status outside 1..6 becomes 0, which skips the status icon and goes straight to the
        // plain religion icon.
        var status = religionStatus is >= 1 and <= 6 ? religionStatus : 0;
        if (status > 0)
        {
            // Each religion owns a block of six slots. For example, religion 3 with status 2 gives
            // slot 2 + 12 = 14, which loads pogon14.png.
            var pogonSlot = religion switch
            {
                1 => status,
                2 => status + 6,
                3 => status + 12,
                4 => status + 18,
                _ => 0,
            };
            if (pogonSlot > 0)
            {
                var tex = Load($"pogon{pogonSlot}.png");
                if (tex != null)
                {
                    return tex;
                }
            }
        }

        // Reached when the status is 0 or the status icon could not be loaded.
        return religion switch
        {
            1 => Load("UserSun.png"),
            2 => Load("UserMoon.png"),
            3 => Load("UserOrder.png"),
            4 => Load("UserChaos.png"),
            _ => null,
        };
    }

    /// <summary>Korona lidera grupy (<c>UserLeader</c>).</summary>
    public static Texture2D? GetGroupLeaderIcon()
    {
        return Load("UserLeader.png");
    }

    /// <summary>Rama rekruta (<c>ClanStudent</c>).</summary>
    public static Texture2D? GetRecruitFrameIcon()
    {
        return Load("ClanStudent.png");
    }

    /// <summary>Ramka stażu klanowego (<c>ClanConsule</c>, <c>ClanLeader</c>, <c>ClanConsule2</c>).</summary>
    public static Texture2D? GetClanRankOverlay(int clanRange)
    {
        // Any rank other than 1, 2 or 3 has no overlay.
        return clanRange switch
        {
            1 => Load("ClanConsule.png"),
            2 => Load("ClanLeader.png"),
            3 => Load("ClanConsule2.png"),
            _ => null,
        };
    }

    public static Texture2D? GetClanWarOverlay()
    {
        return Load("ClanWarsV.png");
    }

    /// <summary>
    /// Lazy enumeration: textures load only as the caller iterates. Results come in table order,
    /// one for each table mask set in specialMask. For example, a mask of 5 yields (1, dsHero.png)
    /// and then (4, dsAdmin.png). An icon may be null if its file is missing.
    /// </summary>
    public static IEnumerable<(int Mask, Texture2D? Icon)> GetSpecialIcons(int specialMask)
    {
        foreach (var (mask, fileName) in SpecialIconFiles)
        {
            if ((specialMask & mask) == 0)
            {
                continue;
            }

            yield return (mask, Load(fileName));
        }
    }

    private static Texture2D? Load(string fileName)
    {
        if (_cache.TryGetValue(fileName, out var cached))
        {
            return cached;
        }

        var tex = LoadIconTexture(BasePath + fileName);
        if (tex != null)
        {
            _cache[fileName] = tex;
        }

        return tex;
    }

    private static Texture2D? LoadIconTexture(string resourcePath)
    {
        try
        {
            if (!ResourceLoader.Exists(resourcePath))
            {
                return null;
            }

            // Reuse mode returns the engine's already-loaded resource for this path instead of
            // loading it again.
            var tex = ResourceLoader.Load<Texture2D>(
                resourcePath,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            // A texture with zero width or height is treated as missing.
            return tex != null && tex.GetWidth() > 0 && tex.GetHeight() > 0 ? tex : null;
        }
        catch (Exception ex)
        {
            // A load exception is logged as a warning and reported as a missing icon.
            GD.PushWarning($"PlayerListIconCatalog: {resourcePath}: {ex.Message}");
            return null;
        }
    }
}
