/*
 * Tracks which clan icons are ready to draw inline in chat text, where a clan appears as a
 * five-character tag of three digits in angle brackets. PrefetchTagsInText finds tags and calls
 * EnsureLoaded, which either marks an already cached texture as ready or requests it once from
 * ImageService. MarkReady raises TagReady the first time a clan becomes ready. TryGetClanTexture
 * answers only for ready clans whose texture is still in the image cache.
 */
using System;
using System.Collections.Generic;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;

namespace BeldeVex.UI;

// Icono "<123>" en el texto del chat (referencia JS chat.js 106-107,196-212):
// tamaño fijo por logica (20x20, sin rescale por zoom); patron de parseo estricto.
public static class ChatClanTagCache
{
    public const int IconSize = 20;

    /// <summary>
    /// Clans already announced through TagReady. _loading holds clans with a request in flight, so
    /// repeated calls don't send duplicates.
    /// </summary>
    static readonly HashSet<uint> _readyClans = new HashSet<uint>();
    static readonly HashSet<uint> _loading = new HashSet<uint>();

    /// <summary>
    /// Pads to three digits, so clan 7 becomes "&lt;007&gt;", the form TryParseTag accepts.
    /// </summary>
    public static string FormatTag(uint clanId) => $"<{clanId:D3}>";

    public static bool TryParseTag(ReadOnlySpan<char> text, out uint clanId)
    {
        clanId = 0;
        if (text.Length != 5 || text[0] != '<' || text[4] != '>')
        {
            return false;
        }

        if (!char.IsAsciiDigit(text[1]) || !char.IsAsciiDigit(text[2]) || !char.IsAsciiDigit(text[3]))
        {
            return false;
        }

        // "<042>" yields 42. "<000>" parses to zero and is rejected, because zero means no clan
        // throughout this class.
        clanId = (uint)((text[1] - '0') * 100 + (text[2] - '0') * 10 + (text[3] - '0'));
        return clanId != 0;
    }

    public static bool TryGetClanTexture(uint clanId, out Texture2D texture)
    {
        texture = null;
        if (clanId == 0 || !_readyClans.Contains(clanId))
        {
            return false;
        }

        if (ImageService.TryGetInstance(out ImageService images) &&
            images.TryGetCachedTexture(ImageCategory.Clans, clanId, out texture) &&
            texture != null)
        {
            return true;
        }

        return false;
    }

    public static void EnsureLoaded(uint clanId, ClanRegistry clans)
    {
        if (clanId == 0)
        {
            return;
        }

        if (ImageService.TryGetInstance(out ImageService warm) &&
            warm.TryGetCachedTexture(ImageCategory.Clans, clanId, out Texture2D hit) &&
            hit != null)
        {
            MarkReady(clanId);
            return;
        }

        if (_loading.Contains(clanId))
        {
            return;
        }

        if (!ImageService.TryGetInstance(out ImageService images))
        {
            return;
        }

        _loading.Add(clanId);
        uint updateTime = clans.GetImageUpdateTime(clanId);
        images.RequestClan(clanId, updateTime, (Texture2D texture) =>
        {
            // A null texture leaves the clan unmarked and removed from _loading, so a later
            // EnsureLoaded requests it again.
            _loading.Remove(clanId);
            if (texture != null)
            {
                MarkReady(clanId);
            }
        });
    }

    // Referencia chat.js 194-203: se piden las imagenes de todos los tags del
    // texto.
    public static void PrefetchTagsInText(string text, ClanRegistry clans)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The condition makes sure the five-character slice fits. In "hi <012>" the '<' at index 3
        // reaches index 7, the last character.
        for (int i = 0; i + 4 < text.Length; i++)
        {
            if (text[i] != '<')
            {
                continue;
            }

            ReadOnlySpan<char> slice = text.AsSpan(i, 5);
            if (TryParseTag(slice, out uint clanId))
            {
                EnsureLoaded(clanId, clans);
            }
        }
    }

    public static void NotifyClanImageReady(uint clanId)
    {
        if (clanId == 0)
        {
            return;
        }

        if (ImageService.TryGetInstance(out ImageService images) &&
            images.TryGetCachedTexture(ImageCategory.Clans, clanId, out Texture2D texture) &&
            texture != null)
        {
            MarkReady(clanId);
        }
    }

    static void MarkReady(uint clanId)
    {
        // HashSet.Add returns false for a clan already present, so TagReady fires once per clan
        // until Clear.
        if (clanId == 0 || !_readyClans.Add(clanId))
        {
            return;
        }

        TagReady?.Invoke(clanId);
    }

    public static event Action<uint> TagReady;

    public static void Clear()
    {
        // After this, the next EnsureLoaded can mark a cached clan ready again and raise TagReady
        // once more.
        _readyClans.Clear();
        _loading.Clear();
    }
}
