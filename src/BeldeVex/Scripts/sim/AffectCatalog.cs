/*
 * Keeps an in-memory table of affect records by id and gets their icon textures through the
 * ImageService cache. RequestImage answers at once from the cache when it can. Otherwise it queues
 * the caller's callback and starts at most one download per id, tracked in _inFlight. When the
 * download ends, CompleteRequest clears that flag, raises TextureReady on success and runs every
 * queued callback with the result. Id 0 means no affect.
 */
using BeldeVex.Autoload;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.Domain;

/// <summary>
/// Magic/affect registry from <c>0magiclst.csv</c> plus CDN icon cache (<c>imggif.pas</c> affect requests).
/// </summary>
public sealed class AffectCatalog
{
    private readonly Dictionary<uint, AffectInfo> _affects = new();
    /// <summary>
    /// Callbacks waiting on an id's download. The whole list is removed and run once when that
    /// download completes.
    /// </summary>
    private readonly Dictionary<uint, List<Action<Texture2D?>>> _pendingCallbacks = new();
    private readonly HashSet<uint> _inFlight = new();

    /// <summary>
    /// Raised only for a non-null texture. Queued callbacks still run, with null, on failure.
    /// </summary>
    public event Action<uint>? TextureReady;

    public AffectInfo GetOrCreate(uint id)
    {
        if (!_affects.TryGetValue(id, out var info))
        {
            info = new AffectInfo { Id = id };
            _affects[id] = info;
        }
        return info;
    }

    public AffectInfo? Find(uint id) => _affects.TryGetValue(id, out var a) ? a : null;

    /// <summary>
    /// A download started before Reset can still complete afterward. Its queued callbacks are
    /// already gone, so only TextureReady can fire.
    /// </summary>
    public void Reset()
    {
        _affects.Clear();
        _pendingCallbacks.Clear();
        _inFlight.Clear();
    }

    public void BindMagicName(uint id, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;
        var info = GetOrCreate(id);
        info.Name = name;
    }

    public void Prefetch(uint affectId) => RequestImage(affectId);

    public void PrefetchMany(IEnumerable<uint> affectIds)
    {
        foreach (var id in affectIds)
        {
            if (id != 0)
                Prefetch(id);
        }
    }

    public void RequestImage(uint affectId, Action<Texture2D?>? onReady = null)
    {
        if (affectId == 0)
        {
            onReady?.Invoke(null);
            return;
        }

        // Registers the id so Find returns a record even before a name is bound.
        GetOrCreate(affectId);

        // Without the image service, the caller gets null immediately and nothing is queued.
        if (!ImageService.TryGetInstance(out var images))
        {
            onReady?.Invoke(null);
            return;
        }

        if (images.TryGetCachedTexture(ImageCategory.Affects, affectId, out var cached) && cached is not null)
        {
            onReady?.Invoke(cached);
            return;
        }

        // The callback is queued before the in-flight check, so a second caller for the same id is
        // answered by the first download.
        if (onReady is not null)
            EnqueueCallback(affectId, onReady);

        if (_inFlight.Contains(affectId))
            return;

        _inFlight.Add(affectId);
        images.RequestAffect(affectId, tex => CompleteRequest(affectId, tex));
    }

    public bool TryGetCachedTexture(uint affectId, out Texture2D? texture)
    {
        texture = null;
        if (affectId == 0 || !ImageService.TryGetInstance(out var images))
            return false;
        return images.TryGetCachedTexture(ImageCategory.Affects, affectId, out texture) && texture is not null;
    }

    private void EnqueueCallback(uint affectId, Action<Texture2D?> callback)
    {
        if (!_pendingCallbacks.TryGetValue(affectId, out var list))
        {
            list = new List<Action<Texture2D?>>();
            _pendingCallbacks[affectId] = list;
        }
        list.Add(callback);
    }

    private void CompleteRequest(uint affectId, Texture2D? texture)
    {
        _inFlight.Remove(affectId);

        if (texture is not null)
            TextureReady?.Invoke(affectId);

        if (!_pendingCallbacks.TryGetValue(affectId, out var callbacks))
            return;

        _pendingCallbacks.Remove(affectId);
        foreach (var callback in callbacks)
            callback(texture);
    }
}
