/*
 * Turns chat item tags into cached 32-pixel item icons with a level overlay. Tags are parsed from
 * text or meta URLs into an item id, modif and durability. EnsureLoaded looks up the item's image
 * id in the ItemCatalog and hands off to TryFinishTag, which takes the item picture from the
 * ImageService cache or requests it, and then composites it. Keys still waiting on catalog data or
 * an image stay in a pending set, and RetryForItem and RetryForImage re-run EnsureLoaded for
 * matching pending keys. All state is static and shared, and each finished icon raises TagReady
 * through a deferred call.
 */
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Items;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Resolves chat item tags (<c>{itemId;modif;durability}</c>) to cached item textures with
/// level overlays.
/// </summary>
public static class ChatItemTagCache
{
    public const int IconSize = 32;
    public const string UrlPrefix = "chatItem:";

    /// <summary>
    /// Carries no key, so listeners have to query again with TryGetTexture to find which icons are
    /// now ready.
    /// </summary>
    public static event Action? TagReady;

    /// <summary>
    /// Keyed by all three tag fields, so the same item and modif at two durabilities get separate,
    /// identical composites.
    /// </summary>
    private static readonly Dictionary<TagKey, Texture2D> _readyTextures = new();
    /// <summary>
    /// Holds keys with an image request in flight, so repeated EnsureLoaded calls send RequestItem
    /// only once per key.
    /// </summary>
    private static readonly HashSet<TagKey> _loading = new();
    /// <summary>
    /// Entries leave this set only in StoreComposite, so a null image or failed composite keeps the
    /// key here for later retries.
    /// </summary>
    private static readonly HashSet<TagKey> _pendingTags = new();

    /// <summary>
    /// Value equality over all three fields lets the struct serve as a dictionary and hash set key.
    /// </summary>
    private readonly struct TagKey(uint itemId, int modif, uint durability) : IEquatable<TagKey>
    {
        public uint ItemId { get; init; } = itemId;
        public int Modif { get; init; } = modif;
        public uint Durability { get; init; } = durability;

        public bool Equals(TagKey other) =>
            ItemId == other.ItemId && Modif == other.Modif && Durability == other.Durability;
        public override bool Equals(object? obj) => obj is TagKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(ItemId, Modif, Durability);
    }

    /// <summary>
    /// FormatTag(1200, 3, 50) yields "{1200;3;50}", the form TryParseTag reads back.
    /// </summary>
    public static string FormatTag(uint itemId, int modif, uint durability) =>
        $"{{{itemId};{modif};{durability}}}";

    /// <summary>
    /// ToMetaUrl(1200, 3, 50) yields "chatItem:1200:3:50".
    /// </summary>
    public static string ToMetaUrl(uint itemId, int modif, uint durability) =>
        $"{UrlPrefix}{itemId}:{modif}:{durability}";

    public static bool TryParseMetaUrl(string url, out uint itemId, out int modif, out uint durability)
    {
        itemId = 0;
        modif = 0;
        durability = 0;
        if (!url.StartsWith(UrlPrefix, StringComparison.Ordinal))
            return false;

        // Id and modif are required, while durability is optional; "chatItem:7:2" gives 7, 2, 0,
        // and an unparseable third part also leaves durability at 0.
        var parts = url[UrlPrefix.Length..].Split(':');
        if (parts.Length < 2)
            return false;
        if (!uint.TryParse(parts[0], out itemId))
            return false;
        if (!int.TryParse(parts[1], out modif))
            return false;
        if (parts.Length >= 3)
            uint.TryParse(parts[2], out durability);
        // An id of 0 is rejected even when it parses.
        return itemId != 0;
    }

    public static bool TryParseTag(ReadOnlySpan<char> text, out uint itemId, out int modif, out uint durability)
    {
        itemId = 0;
        modif = 0;
        durability = 0;
        // Five characters is the shortest valid form, such as "{1;2}".
        if (text.Length < 5 || text[0] != '{' || text[^1] != '}')
            return false;

        var inner = text[1..^1];
        var firstSemi = inner.IndexOf(';');
        // A semicolon at index 0 means an empty id, as in "{;2}", which is rejected.
        if (firstSemi <= 0)
            return false;
        if (!uint.TryParse(inner[..firstSemi], out itemId))
            return false;

        var rest = inner[(firstSemi + 1)..];
        var secondSemi = rest.IndexOf(';');
        // With no second semicolon, the result rests on the modif alone and durability stays 0.
        if (secondSemi < 0)
            return int.TryParse(rest, out modif);
        if (!int.TryParse(rest[..secondSemi], out modif))
            return false;
        // A bad durability is ignored: "{5;1;x}" returns true with durability 0.
        uint.TryParse(rest[(secondSemi + 1)..], out durability);
        return true;
    }

    /// <summary>Only digits and semicolons — avoids <c>{name:5;...}</c>.</summary>
    private static bool IsItemTagChar(char ch) =>
        char.IsAsciiDigit(ch) || ch == ';';

    /// <summary>
    /// "12;3" passes, while "12" (no semicolon) and "-1;2" (a sign) fail, even though TryParseTag
    /// alone would accept a negative modif.
    /// </summary>
    public static bool LooksLikeItemTagContent(ReadOnlySpan<char> inner)
    {
        if (inner.IsEmpty)
            return false;
        foreach (var ch in inner)
        {
            if (!IsItemTagChar(ch))
                return false;
        }
        return inner.Contains(';');
    }

    public static bool TryGetTexture(uint itemId, int modif, uint durability, out Texture2D? texture)
    {
        texture = null;
        var key = new TagKey(itemId, modif, durability);
        // A cached texture whose Godot object has been freed counts as a miss.
        if (!_readyTextures.TryGetValue(key, out var cached) || !GodotObject.IsInstanceValid(cached))
            return false;

        texture = cached;
        return true;
    }

    public static void EnsureLoaded(uint itemId, int modif, uint durability, ItemCatalog items)
    {
        var key = new TagKey(itemId, modif, durability);
        if (_readyTextures.ContainsKey(key))
            return;

        // Marked pending before the catalog lookup, so the retry methods can find it whichever way
        // loading ends.
        _pendingTags.Add(key);

        var info = items.GetOrRequest(itemId, modif);
        // With no catalog info or no image id yet, the key stays pending until a retry finds data.
        if (info.IsEmpty || info.ImageId == 0)
        {
            items.RequestInfo(itemId, modif);
            return;
        }

        TryFinishTag(key, modif, info.ImageId, info.LastTime);
    }

    public static void RetryForItem(uint itemId, int modif, ItemCatalog items)
    {
        // Iterates a copy because EnsureLoaded can remove keys from the set when the icon finishes
        // at once.
        foreach (var key in _pendingTags.ToArray())
        {
            if (key.ItemId == itemId && key.Modif == modif)
                EnsureLoaded(key.ItemId, key.Modif, key.Durability, items);
        }
    }

    public static void RetryForImage(uint imageId, ItemCatalog items)
    {
        // Image id 0 means no image, matching how EnsureLoaded treats it.
        if (imageId == 0)
            return;

        foreach (var key in _pendingTags.ToArray())
        {
            // Only keys whose catalog entry already points at this image are retried.
            if (items.TryGet(key.ItemId, key.Modif, out var info)
                && !info.IsEmpty
                && info.ImageId == imageId)
            {
                EnsureLoaded(key.ItemId, key.Modif, key.Durability, items);
            }
        }
    }

    public static void PrefetchFromText(string? text, ItemCatalog items)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // Each '{' pairs with the next '}', and scanning resumes after it; in "{a{1;2}" the first
        // brace pairs with that '}', the content "a{1;2" fails the character check, and the tag is
        // skipped.
        var start = 0;
        while (start < text.Length)
        {
            var open = text.IndexOf('{', start);
            if (open < 0)
                break;
            var close = text.IndexOf('}', open + 1);
            if (close < 0)
                break;

            if (LooksLikeItemTagContent(text.AsSpan(open + 1, close - open - 1))
                && TryParseTag(text.AsSpan(open, close - open + 1), out var itemId, out var modif, out var durability))
            {
                EnsureLoaded(itemId, modif, durability, items);
            }

            start = close + 1;
        }
    }

    private static void TryFinishTag(TagKey key, int modif, uint imageId, uint lastTime)
    {
        if (_readyTextures.ContainsKey(key))
            return;

        // With no image service, this returns quietly and the key stays pending.
        if (!ImageService.TryGetInstance(out var images))
            return;

        if (images.TryGetCachedTexture(ImageCategory.Items, imageId, out var itemTexture)
            && itemTexture != null)
        {
            StoreComposite(key, modif, itemTexture);
            return;
        }

        // Synchronous cache hits are handled above, and the async request below is guarded so a
        // key has one request in flight.
        if (_loading.Contains(key))
            return;

        _loading.Add(key);
        images.RequestItem(imageId, lastTime, tex =>
        {
            // The loading flag is cleared before the null check, so a failed load can be requested
            // again by a later retry.
            _loading.Remove(key);
            if (tex == null)
                return;
            StoreComposite(key, modif, tex);
        });
    }

    private static void StoreComposite(TagKey key, int modif, Texture2D itemTexture)
    {
        var composite = BuildComposite(itemTexture, modif);
        if (composite == null)
            return;

        _readyTextures[key] = composite;
        _pendingTags.Remove(key);
        RaiseTagReadyDeferred();
    }

    private static void RaiseTagReadyDeferred()
    {
        // Deferring keeps listeners from running inside the image callback or the caller's
        // EnsureLoaded.
        Callable.From(() => TagReady?.Invoke()).CallDeferred();
    }

    /// <summary>
    /// Returns null only when the base texture yields no image data, and a missing overlay leaves
    /// the plain icon.
    /// </summary>
    private static Texture2D? BuildComposite(Texture2D itemTexture, int modif)
    {
        var size = IconSize;
        var baseImg = ExtractRasterImage(itemTexture, size);
        if (baseImg == null)
            return null;

        var output = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        // BlitRect copies pixels outright onto the empty canvas, while the overlay below is
        // alpha-blended with BlendRect.
        output.BlitRect(baseImg, new Rect2I(0, 0, size, size), Vector2I.Zero);

        var level = ItemMagLevel.Calculate(modif);
        var overlayTex = ItemMagOverlayTextures.Get(level);
        var overlayImg = overlayTex != null ? ExtractRasterImage(overlayTex, size) : null;
        if (overlayImg != null)
            output.BlendRect(overlayImg, new Rect2I(0, 0, size, size), Vector2I.Zero);

        return ImageTexture.CreateFromImage(output);
    }

    private static Image? ExtractRasterImage(Texture2D texture, int size)
    {
        var source = texture.GetImage();
        if (source == null || source.IsEmpty())
            return null;

        // Works on a duplicate, so Convert and Resize leave the image object returned by GetImage
        // unchanged.
        source = (Image)source.Duplicate();
        if (source.GetFormat() != Image.Format.Rgba8)
            source.Convert(Image.Format.Rgba8);

        // Any other size is scaled to exactly 32 by 32, so a non-square source is stretched.
        if (source.GetWidth() != size || source.GetHeight() != size)
            source.Resize(size, size, Image.Interpolation.Lanczos);
        return source;
    }
}
