/*
 * Turns image ids into Godot textures for the UI. RequestTexture answers from an in-memory texture
 * cache or queues a fetch job, and _Process moves finished background work back to the main thread
 * each frame. Fetch jobs are picked by lowest priority, then oldest sequence. Each one downloads
 * bytes through ImageLoader and decodes pixels on a thread-pool task, then hands a ReadyFetch back
 * through a locked queue. The main thread uploads pixels to the GPU under a per-frame budget,
 * caches the texture and calls every waiter for that key, while a separate decode queue shares the
 * same background-slot limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using BeldeVex.Domain;
using BeldeVex.Images;

namespace BeldeVex.Autoload
{
    /// <summary>
    /// Unified image service: all network/cache logic lives in <see cref="ImageLoader"/>;
    /// this class is the UI-facing wrapper that converts bytes to Godot textures.
    ///
    /// PERFORMANCE DESIGN:
    /// - Download runs in the background with disk caching
    /// - Image DECODING is async on a background thread (Task.Run)
    /// - The main thread only uploads a pre-decoded Image to GPU
    /// - Texture cache: each imageId is uploaded to GPU memory ONCE, shared everywhere
    /// - Neighbor location prefetch: when player is on a location, neighbors
    ///   are already downloaded for instant movement
    /// </summary>
    public partial class ImageService : Node
    {
        private const string DefaultDollResource = "res://assets/ui/equipment/default_doll.jpg";
        /// <summary>
        /// Keys that failed without being permanently missing are blocked for 30000 ms through
        /// _failedUntilMs; requests in that window get null and start no fetch.
        /// </summary>
        private const long FailedImageCooldownMs = 30000;
        /// <summary>
        /// Only location textures are bounded: RememberLocationTexture keeps the 20 most recently
        /// used location ids and drops older ones from the cache, while other categories stay until
        /// ClearRuntimeCaches.
        /// </summary>
        private const int MaxRecentLocationTextures = 20;
        private readonly ImageLoader _loader = new();
        /// <summary>
        /// Per-frame upload budget, applied by CanUploadThisFrame: the first upload of a frame is
        /// always allowed, and after it at most 8 uploads and 70000 pixels in total.
        /// </summary>
        private const int MaxTextureUploadsPerFrame = 8;
        private const int MaxUploadPixelsPerFrame = 70_000;
        /// <summary>
        /// Images of 48000 pixels or more (for example 240x200) are only uploaded as the first
        /// upload of a frame.
        /// </summary>
        private const int LargeImagePixels = 48_000;
        /// <summary>
        /// Keyed by TextureCacheKey, for example "Items:42"; shared by every caller asking for the
        /// same category and id.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _textureCache = new();
        /// <summary>
        /// Server time of the payload behind each cached texture, compared with a request's
        /// serverUpdateTime to decide whether a refresh fetch is needed.
        /// </summary>
        private readonly Dictionary<string, uint> _textureTimes = new();
        private readonly Dictionary<string, long> _failedUntilMs = new();
        /// <summary>
        /// Doll ids whose request returned null; RequestDoll serves the default doll for them
        /// without asking again, and the second set limits the warning to one per id.
        /// </summary>
        private readonly HashSet<uint> _missingDollIds = new();
        private readonly HashSet<uint> _warnedMissingDollIds = new();
        private readonly List<uint> _recentLocationIds = new();
        /// <summary>
        /// Decode jobs waiting, running or awaiting upload; _decodeByKey lets payloads with the
        /// same coalesce key merge into one job.
        /// </summary>
        private readonly List<DecodeJob> _decodeQueue = new();
        private readonly Dictionary<string, DecodeJob> _decodeByKey = new();
        /// <summary>
        /// One counter feeds the Sequence of both fetch and decode jobs, so equal priorities are
        /// served oldest first.
        /// </summary>
        private long _decodeSequence;
        private const int MaxBackgroundLoads = 2;
        /// <summary>
        /// Fetch tasks started and not yet drained by DrainOneReadyFetch; together with running
        /// decodes it is capped at MaxBackgroundLoads.
        /// </summary>
        private int _backgroundLoads;
        /// <summary>
        /// Captured by each fetch task and bumped by ClearRuntimeCaches, so results from before a
        /// clear are discarded.
        /// </summary>
        private int _fetchEpoch;
        /// <summary>
        /// A key present here means a fetch for it is queued or running; the list holds the
        /// callbacks to run when it completes.
        /// </summary>
        private readonly Dictionary<string, List<Action<Texture2D>>> _fetchWaiters = new();
        private readonly List<FetchJob> _fetchQueue = new();
        /// <summary>
        /// _readyFetches is filled from thread-pool tasks and guarded by _readyGate;
        /// _pendingUploads is touched only on the main thread.
        /// </summary>
        private readonly Queue<ReadyFetch> _readyFetches = new();
        private readonly object _readyGate = new();
        private readonly Queue<ReadyFetch> _pendingUploads = new();

        /// <summary>
        /// Singleton reference for non-autoload scripts that have no direct node reference.
        /// Prefer the injected `ImageService` member when a script is constructed with one.
        /// </summary>
        public static ImageService? Instance { get; private set; }

        /// <summary>Raised when a texture is cached and ready to display (from any source).</summary>
        public event System.Action<ImageCategory, uint>? TextureAvailable;

        // ── Default doll fallback ──
        private Texture2D? _defaultDollTexture;

        /// <summary>
        /// Sets the singleton first, then fills the default doll and the bundled gold icon before
        /// any request can arrive.
        /// </summary>
        public override void _Ready()
        {
            Instance = this;
            LoadDefaultDoll();
            LoadBundledCurrencyIcons();
        }

        private Texture2D? _bundledGoldCurrencyTexture;

        private void LoadBundledCurrencyIcons()
        {
            _bundledGoldCurrencyTexture = BundledCurrencyIcons.GetGold();
            if (_bundledGoldCurrencyTexture == null)
            {
                GD.PushWarning("ImageService: встроенная иконка золота не найдена (res://assets/ui/currency/currency_0.png).");
                return;
            }
            // Кэшируем под id=0 — `RequestCurrency(0)` тогда отдаст этот же ImageTexture без сети и диска.
            _textureCache[TextureCacheKey(ImageCategory.Currency, 0)] = _bundledGoldCurrencyTexture;
        }

        private void LoadDefaultDoll()
        {
            // If the resource is absent, _defaultDollTexture stays null, so doll fallbacks deliver
            // null unless SetDefaultDoll is called.
            if (!ResourceLoader.Exists(DefaultDollResource))
            {
                GD.PushWarning($"ImageService: кукла по умолчанию не найдена ({DefaultDollResource}).");
                return;
            }
            var tex = ResourceLoader.Load<Texture2D>(DefaultDollResource, cacheMode: ResourceLoader.CacheMode.Reuse);
            if (tex == null)
            {
                GD.PushWarning("ImageService: не удалось загрузить куклу по умолчанию.");
                return;
            }
            _defaultDollTexture = tex;
        }

        public override void _ExitTree()
        {
            _loader.Dispose();
            // Clears the singleton only while it still points at this node, so a newer instance is
            // left in place.
            if (Instance == this) Instance = null;
        }

        public override void _Process(double delta)
        {
            // Draining first releases background slots for finished fetches, so PumpFetchQueue can
            // start new ones in the same frame.
            DrainOneReadyFetch();
            PumpFetchQueue();
            PumpDecodeQueue();   // pick up background decodes and upload finished textures
        }

        /// <summary>
        /// Главный entrypoint. Скачивает байты в фоне, декодирует в фоне, наверх отдаёт готовую ImageTexture.
        /// Кэш текстур по imageId: если уже показывали этот id — отдаёт мгновенно из памяти.
        /// </summary>
        public void RequestTexture(
            ImageCategory category,
            uint imageId,
            uint serverUpdateTime,
            Action<Texture2D?> onReady,
            int? priority = null)
        {
            // Id 0 means no image; this path calls back synchronously, while the other early exits
            // below defer the callback.
            if (imageId == 0)
            {
                onReady?.Invoke(null);
                return;
            }

            // An explicit priority overrides the category default; lower values are served first.
            var resolvedPriority = priority ?? ImageLoadPriority.For(category);

            var cacheKey = TextureCacheKey(category, imageId);
            // IsInstanceValid skips cache entries whose texture object has been freed, and those
            // fall through to a new fetch.
            if (_textureCache.TryGetValue(cacheKey, out var cachedTex)
                && GodotObject.IsInstanceValid(cachedTex))
            {
                _textureTimes.TryGetValue(cacheKey, out var cachedTime);
                RememberLocationTexture(category, imageId);
                if (onReady != null)
                {
                    var callback = onReady;
                    // Deferred so the callback always runs after RequestTexture returns, even on a
                    // cache hit.
                    Callable.From(() => callback(cachedTex)).CallDeferred();
                }
                // The cached texture is served at once; if the disk cache rules its time stale for
                // serverUpdateTime, a callback-less fetch refreshes the entry and raises
                // TextureAvailable when done.
                if (!ImageDiskCache.IsCacheValid(cachedTime, serverUpdateTime))
                    EnqueueFetch(category, imageId, serverUpdateTime, cacheKey, resolvedPriority, null);
                return;
            }

            if (_loader.IsPermanentlyMissing(category, imageId))
            {
                if (onReady != null) Callable.From(() => onReady(null)).CallDeferred();
                return;
            }

            // Inside the cooldown window the request answers null without touching the network.
            if (_failedUntilMs.TryGetValue(cacheKey, out var failedUntil)
                && Environment.TickCount64 < failedUntil)
            {
                if (onReady != null) Callable.From(() => onReady(null)).CallDeferred();
                return;
            }

            EnqueueFetch(category, imageId, serverUpdateTime, cacheKey, resolvedPriority, onReady);
        }

        private void PrefetchTexture(
            ImageCategory category,
            uint imageId,
            uint serverUpdateTime,
            int priority)
        {
            // A prefetch is a request with no callback: the result only lands in the cache and
            // raises TextureAvailable.
            RequestTexture(category, imageId, serverUpdateTime, null, priority);
        }

        private void EnqueueFetch(
            ImageCategory category,
            uint imageId,
            uint serverUpdateTime,
            string cacheKey,
            int priority,
            Action<Texture2D?>? onReady)
        {
            // A fetch for this key is already queued or running, so only the callback is added.
            if (_fetchWaiters.TryGetValue(cacheKey, out var existingWaiters))
            {
                if (onReady != null) existingWaiters.Add(onReady);
                // If the job is still queued and the new priority is lower, the job adopts it; a
                // job already running is not in the list, so nothing changes.
                for (var i = 0; i < _fetchQueue.Count; i++)
                {
                    if (_fetchQueue[i].CacheKey != cacheKey) continue;
                    if (priority >= _fetchQueue[i].Priority) break;
                    _fetchQueue[i].Priority = priority;
                    return;
                }
                return;
            }

            // The list is created even with no callback, so the key marks the fetch as in flight
            // for later requests.
            _fetchWaiters[cacheKey] = onReady == null ? new() : new() { onReady };
            _fetchQueue.Add(new FetchJob
            {
                Category = category,
                ImageId = imageId,
                ServerUpdateTime = serverUpdateTime,
                CacheKey = cacheKey,
                Priority = priority,
                Sequence = ++_decodeSequence,
            });
            // Starts the job at once when a background slot is free, rather than waiting for the
            // next frame.
            PumpFetchQueue();
        }

        private void PumpFetchQueue()
        {
            while (BackgroundBusy() < MaxBackgroundLoads && _fetchQueue.Count > 0)
            {
                // Linear scan for the lowest Priority, then the lowest Sequence: with jobs (30,
                // seq 5) and (0, seq 9), seq 9 starts first.
                var job = 0;
                for (var i = 1; i < _fetchQueue.Count; i++)
                {
                    var candidate = _fetchQueue[i];
                    var current = _fetchQueue[job];
                    if (candidate.Priority < current.Priority ||
                        (candidate.Priority == current.Priority && candidate.Sequence < current.Sequence))
                        job = i;
                }
                var fetch = _fetchQueue[job];
                _fetchQueue.RemoveAt(job);
                // Counted until DrainOneReadyFetch dequeues this job's result.
                _backgroundLoads++;

                var category = fetch.Category;
                var imageId = fetch.ImageId;
                var serverUpdateTime = fetch.ServerUpdateTime;
                var cacheKey = fetch.CacheKey;
                var priority = fetch.Priority;
                // Snapshot of the epoch, so a result that arrives after ClearRuntimeCaches can be
                // recognised and dropped.
                var epoch = _fetchEpoch;
                _ = Task.Run(async () =>
                {
                    CachedImagePayload? payload = null;
                    ImagePixelDecoder.RgbaImage? pixels = null;
                    try
                    {
                        // RunContinuationsAsynchronously keeps the awaiting code from running
                        // inline on whatever thread invokes the loader callback.
                        var done = new TaskCompletionSource<CachedImagePayload?>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        _loader.RequestImageBytes(category, imageId, serverUpdateTime,
                            result => done.TrySetResult(result), priority);
                        // After 45 seconds WaitAsync throws a TimeoutException, which the catch
                        // turns into a null result that CompleteFetch treats as a failure; a later
                        // loader callback is ignored by TrySetResult.
                        payload = await done.Task
                            .WaitAsync(TimeSpan.FromSeconds(45))
                            .ConfigureAwait(false);

                        // Decoding also happens on the pool thread, so the main thread only builds
                        // the GPU texture.
                        if (payload != null)
                            pixels = ImagePixelDecoder.TryDecode(payload);
                    }
                    catch (Exception)
                    {
                        // Any failure leaves both null; CompleteFetch then chooses between a
                        // permanent miss and the cooldown.
                        payload = null;
                        pixels = null;
                    }

                    var ready = new ReadyFetch
                    {
                        Category = category,
                        ImageId = imageId,
                        CacheKey = cacheKey,
                        Pixels = pixels,
                        Payload = payload,
                        Epoch = epoch,
                    };
                    // Locked because the main thread drains this queue in DrainOneReadyFetch.
                    lock (_readyGate) _readyFetches.Enqueue(ready);
                });
            }
        }

        private void DrainOneReadyFetch()
        {
            lock (_readyGate)
            {
                while (_readyFetches.Count > 0)
                {
                    var ready = _readyFetches.Dequeue();
                    // Results from an earlier epoch are skipped without decrementing, because
                    // ClearRuntimeCaches already reset the counter to zero.
                    if (ready.Epoch != _fetchEpoch) continue;
                    if (_backgroundLoads > 0) _backgroundLoads--;
                    _pendingUploads.Enqueue(ready);
                }
            }

            var uploaded = 0;
            var uploadedPixels = 0;
            while (_pendingUploads.Count > 0)
            {
                var ready = _pendingUploads.Peek();
                var cost = PixelCount(ready.Pixels);
                // Peek, then check, so an item over budget stays at the head for the next frame
                // and upload order is kept.
                if (!CanUploadThisFrame(cost, uploaded, uploadedPixels)) break;

                _pendingUploads.Dequeue();
                CompleteFetch(ready.Category, ready.ImageId, ready.CacheKey,
                    ready.Pixels, ready.Payload, ready.Epoch);
                uploaded++;
                uploadedPixels += cost;
            }
        }

        private static bool CanUploadThisFrame(int cost, int uploads, int pixels)
        {
            // The first upload is always allowed, so one large image can never wait forever.
            if (uploads == 0) return true;
            if (uploads >= MaxTextureUploadsPerFrame ||
                pixels >= MaxUploadPixelsPerFrame) return false;
            // For example, after one 30000-pixel upload a second 30000 passes (60000 ≤ 70000) but
            // a third waits, since 90000 exceeds the budget.
            return cost < LargeImagePixels &&
                   pixels + cost <= MaxUploadPixelsPerFrame;
        }

        private static int PixelCount(ImagePixelDecoder.RgbaImage? pixels)
        {
            // Missing or empty pixels cost 0, so failed results never hold up the queue.
            if (pixels == null || pixels.Width <= 0 || pixels.Height <= 0) return 0;
            return pixels.Width * pixels.Height;
        }

        private int BackgroundBusy()
        {
            // Counts running fetch tasks plus decode jobs still working; a decode that has
            // finished but is not yet uploaded does not take a slot.
            var busy = _backgroundLoads;
            foreach (var job in _decodeQueue)
                if (job.Decoding && System.Threading.Volatile.Read(ref job.DecodeFinished) == 0)
                    busy++;
            return busy;
        }

        private void CompleteFetch(
            ImageCategory category,
            uint imageId,
            string cacheKey,
            ImagePixelDecoder.RgbaImage? pixels,
            CachedImagePayload? payload,
            int epoch)
        {
            // Drops results for a freed node or from before a ClearRuntimeCaches.
            if (!GodotObject.IsInstanceValid(this) || epoch != _fetchEpoch) return;

            var tex = UploadTexture(pixels);
            var serverTime = payload?.ServerTime ?? 0u;

            List<Action<Texture2D?>>? waiters = null;
            if (tex != null)
            {
                _textureCache[cacheKey] = tex;
                // The stored time only moves forward, so an older payload cannot make a newer
                // entry look stale.
                if (!_textureTimes.TryGetValue(cacheKey, out var cachedTime) || serverTime >= cachedTime)
                    _textureTimes[cacheKey] = serverTime;
                _failedUntilMs.Remove(cacheKey);
                RememberLocationTexture(category, imageId);
            }
            else if (_loader.IsPermanentlyMissing(category, imageId))
            {
                // A permanent miss needs no cooldown, because RequestTexture already answers null
                // from IsPermanentlyMissing.
                _failedUntilMs.Remove(cacheKey);
            }
            else
            {
                _failedUntilMs[cacheKey] = Environment.TickCount64 + FailedImageCooldownMs;
            }

            // Waiters are removed after the cache is updated, so callbacks that check
            // TryGetCachedTexture see the new texture; a request made after this point starts a
            // new fetch.
            _fetchWaiters.Remove(cacheKey, out waiters);
            if (tex != null)
                NotifyTextureAvailable(category, imageId);
            if (waiters != null)
                for (var i = 0; i < waiters.Count; i++)
                    waiters[i](tex);
            // This job's slot is free now, so the next queued fetch can start.
            PumpFetchQueue();
        }

        private static Texture2D? UploadTexture(ImagePixelDecoder.RgbaImage? pixels)
        {
            if (pixels == null || pixels.Width <= 0 || pixels.Height <= 0)
                return null;

            // RGBA8 uses 4 bytes per pixel: 100x50 needs 20000 bytes, and a shorter buffer yields
            // null instead of a texture.
            var expected = pixels.Width * pixels.Height * 4;
            if (pixels.Rgba.Length < expected) return null;
            var img = Image.CreateEmpty(pixels.Width, pixels.Height, false, Image.Format.Rgba8);
            img.SetData(pixels.Width, pixels.Height, false, Image.Format.Rgba8, pixels.Rgba);
            return ImageTexture.CreateFromImage(img);
        }

        /// <summary>
        /// Decodes through the decode queue with cacheKey as the coalesce key, so concurrent
        /// payloads for one image share a decode; a null payload answers null on a later idle call.
        /// </summary>
        private void DeliverDownloadedTexture(ImageCategory category, uint imageId, string cacheKey,
            CachedImagePayload? payload, Action<Texture2D?> onReady, int priority)
        {
            if (payload == null)
            {
                Callable.From(() => onReady(null)).CallDeferred();
                return;
            }
            DispatchTexture(payload, tex =>
            {
                FinishTextureRequest(category, imageId, cacheKey, tex, onReady, payload.ServerTime);
            }, priority, cacheKey);
        }

        /// <summary>
        /// Keeps the same cache, time and cooldown bookkeeping as CompleteFetch, but calls back
        /// only one caller and does not pump the fetch queue.
        /// </summary>
        private void FinishTextureRequest(ImageCategory category, uint imageId, string cacheKey,
            Texture2D? tex, Action<Texture2D?> onReady, uint serverTime)
        {
            if (tex != null)
            {
                _textureCache[cacheKey] = tex;
                if (!_textureTimes.TryGetValue(cacheKey, out var cachedTime) || serverTime >= cachedTime)
                    _textureTimes[cacheKey] = serverTime;
                _failedUntilMs.Remove(cacheKey);
                RememberLocationTexture(category, imageId);
                NotifyTextureAvailable(category, imageId);
            }
            else if (_loader.IsPermanentlyMissing(category, imageId))
            {
                _failedUntilMs.Remove(cacheKey);
            }
            else
            {
                _failedUntilMs[cacheKey] = Environment.TickCount64 + FailedImageCooldownMs;
            }
            onReady(tex);
        }

        /// <summary>True when downloads for this image are suppressed.</summary>
        public bool IsPermanentlyMissing(ImageCategory category, uint imageId) =>
            _loader.IsPermanentlyMissing(category, imageId);

        private void NotifyTextureAvailable(ImageCategory category, uint imageId)
        {
            // Id 0 never raises the event, including the bundled gold icon.
            if (imageId == 0) return;
            TextureAvailable?.Invoke(category, imageId);
        }

        // ────────────────── Convenience category accessors ──────────────────

        public void RequestAvatar(uint avatarId, uint avatarUpdateTime, Action<Texture2D?> onReady) =>
            RequestTexture(ImageCategory.Avatars, avatarId, avatarUpdateTime, onReady);

        public void RequestItem(uint imageId, uint lastTime, Action<Texture2D?> onReady, int? priority = null) =>
            RequestTexture(ImageCategory.Items, imageId, lastTime, onReady, priority);

        public void RequestFlower(uint imageId, uint lastTime, Action<Texture2D?> onReady) =>
            RequestTexture(ImageCategory.Flowers, imageId, lastTime, onReady);

        public void RequestMagic(uint imageId, Action<Texture2D?> onReady) =>
            RequestTexture(ImageCategory.Magic, imageId, 0, onReady);

        public void RequestClan(uint clanId, uint imageUpdateTime, Action<Texture2D?> onReady) =>
            RequestTexture(ImageCategory.Clans, clanId, imageUpdateTime, onReady);

        /// <summary>
        /// Currency 0 bypasses RequestTexture and delivers the bundled icon, which is null if it
        /// failed to load.
        /// </summary>
        public void RequestCurrency(uint currencyId, uint imageUpdateTime, Action<Texture2D?> onReady)
        {
            // currency_0 — встроенная иконка золота: отдаём её без сетевого запроса.
            if (currencyId == 0)
            {
                Callable.From(() => onReady(_bundledGoldCurrencyTexture)).CallDeferred();
                return;
            }
            RequestTexture(ImageCategory.Currency, currencyId, imageUpdateTime, onReady);
        }

        public void RequestAffect(uint affectId, Action<Texture2D?> onReady) =>
            RequestTexture(ImageCategory.Affects, affectId, 0, onReady);

        /// <summary>Если картинка уже закэширована в памяти — отдаёт её без ожидания сервера.</summary>
        public bool TryGetCachedTexture(ImageCategory category, uint imageId, out Texture2D? texture)
        {
            texture = null;
            // The bundled gold icon is answered even though RequestTexture treats id 0 as no
            // image.
            if (category == ImageCategory.Currency && imageId == 0L &&
                _bundledGoldCurrencyTexture != null && GodotObject.IsInstanceValid(_bundledGoldCurrencyTexture))
            {
                texture = _bundledGoldCurrencyTexture;
                return true;
            }
            if (imageId == 0) return false;
            var cacheKey = TextureCacheKey(category, imageId);
            if (!_textureCache.TryGetValue(cacheKey, out var cached) || !GodotObject.IsInstanceValid(cached))
                return false;
            texture = cached;
            return true;
        }

        /// <summary>Задать текстуру куклы по умолчанию.</summary>
        public void SetDefaultDoll(Texture2D texture) => _defaultDollTexture = texture;

        /// <summary>
        /// Resolves a doll with the default doll as the fallback, so callers get a texture whenever
        /// one is available.
        /// </summary>
        public void RequestDoll(uint dollId, Action<Texture2D?> onReady)
        {
            if (dollId == 0)
            {
                Callable.From(() => onReady(_defaultDollTexture)).CallDeferred();
                return;
            }
            // Ids that returned null before go straight to the fallback until ClearRuntimeCaches
            // empties the set.
            if (_missingDollIds.Contains(dollId))
            {
                Callable.From(() => onReady(_defaultDollTexture)).CallDeferred();
                return;
            }

            var cacheKey = TextureCacheKey(ImageCategory.Dolls, dollId);
            if (_textureCache.TryGetValue(cacheKey, out var cached) && GodotObject.IsInstanceValid(cached))
            {
                Callable.From(() => onReady(cached)).CallDeferred();
                return;
            }
            // Passes 0 as the server time; any null result, including a timeout or cooldown, marks
            // the id missing.
            RequestTexture(ImageCategory.Dolls, dollId, 0, tex =>
            {
                if (tex != null)
                {
                    onReady(tex);
                    return;
                }
                _missingDollIds.Add(dollId);
                if (_warnedMissingDollIds.Add(dollId))
                    GD.PushWarning($"ImageService: dolls/{dollId}.jpg не найдена, используется кукла по умолчанию.");
                onReady(_defaultDollTexture);
            });
        }

        /// <summary>Lets legacy callers (model actors, location visuals) access the singleton.</summary>
        public static bool TryGetInstance(out ImageService? service)
        {
            if (Instance != null && GodotObject.IsInstanceValid(Instance))
            {
                service = Instance;
                return true;
            }
            service = null;
            return false;
        }

        /// <summary>
        /// Load a full location image with the same disk-cache, background decode and GPU-upload
        /// path as entities.
        /// </summary>
        public void LoadPlayerLocation(TDSLoc loc, Action<Texture2D?> onReady)
        {
            // A non-positive id calls back synchronously with null and prefetches no neighbours.
            if (loc.ID <= 0)
            {
                onReady(null);
                return;
            }
            var locId = (uint)loc.ID;
            // Priority 0 puts the current location ahead of neighbour prefetches, which use 30.
            RequestTexture(ImageCategory.Locations, locId, loc.ImageTime, onReady, 0);
            PrefetchNeighborLocations(loc);
        }

        public void PriorityPrefetchMoveTarget(uint locationId)
        {
            if (locationId == 0) return;
            // Uses priority 0, the same as the current location, so a chosen move target is
            // fetched before ordinary neighbour prefetches.
            PrefetchTexture(ImageCategory.Locations, locationId, 0, 0);
        }

        private void PrefetchNeighborLocations(TDSLoc loc)
        {
            foreach (var nid in loc.GetNeighborLocationIds())
                if (nid > 0 && nid != loc.ID)
                    PrefetchTexture(ImageCategory.Locations, (uint)nid, 0, 30);
        }

        private void RememberLocationTexture(ImageCategory category, uint imageId)
        {
            if (category != ImageCategory.Locations || imageId == 0) return;
            // Moving the id to the end keeps the list in least-recently-used order, so index 0 is
            // evicted first; the 21st distinct id evicts the oldest.
            _recentLocationIds.Remove(imageId);
            _recentLocationIds.Add(imageId);
            while (_recentLocationIds.Count > MaxRecentLocationTextures)
            {
                var evicted = _recentLocationIds[0];
                _recentLocationIds.RemoveAt(0);
                var key = TextureCacheKey(ImageCategory.Locations, evicted);
                _textureCache.Remove(key);
                _textureTimes.Remove(key);
            }
        }

        // ── Private helpers ──

        private void DispatchTexture(CachedImagePayload payload, Action<Texture2D?> onReady,
            int priority = 100, string? coalesceKey = null)
        {
            // The queue changes on a later main-thread idle call, after checking the node still
            // exists.
            Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(this)) return;
                EnqueueDecode(priority, payload, onReady, coalesceKey);
            }).CallDeferred();
        }

        private void EnqueueDecode(int priority, CachedImagePayload? payload,
            Action<Texture2D?> onReady, string? coalesceKey)
        {
            // A null payload answers null at once and creates no job.
            if (payload == null) { onReady(null); return; }
            if (coalesceKey != null &&
                _decodeByKey.TryGetValue(coalesceKey, out var existing))
            {
                // Merging keeps the lower priority and takes a payload at least as new as the
                // current one, bumping Generation so a decode of the older payload is not
                // uploaded.
                if (priority < existing.Priority)
                    existing.Priority = priority;
                if (existing.Payload == null ||
                    payload.ServerTime >= existing.Payload.ServerTime)
                {
                    existing.Payload = payload;
                    existing.Generation++;
                }
                // Every merged caller gets the single texture the job produces.
                existing.Callbacks.Add(onReady);
                return;
            }
            var job = new DecodeJob
            {
                Priority = priority,
                Sequence = ++_decodeSequence,
                CoalesceKey = coalesceKey,
                Payload = payload,
            };
            job.Callbacks.Add(onReady);
            _decodeQueue.Add(job);
            if (coalesceKey != null)
                _decodeByKey[coalesceKey] = job;
        }

        /// <summary>Called every frame from _Process: advance async decode + GPU upload.</summary>
        private void PumpDecodeQueue()
        {
            StartBackgroundDecodes();
            UploadFinishedDecode();
        }

        /// <summary>Kick off background decodes for pending payloads (up to MaxBackgroundLoads).</summary>
        private void StartBackgroundDecodes()
        {
            for (var i = 0; i < _decodeQueue.Count; i++)
            {
                // Checked on each step, because each decode started here takes one of the shared
                // slots.
                if (BackgroundBusy() >= MaxBackgroundLoads) return;
                var job = _decodeQueue[i];
                // A finished decode whose payload was replaced is reset so it runs again with the
                // newer payload.
                if (job.Decoding
                    && System.Threading.Volatile.Read(ref job.DecodeFinished) != 0
                    && job.ResultGeneration != job.Generation)
                {
                    job.Decoding = false;
                    System.Threading.Volatile.Write(ref job.DecodeFinished, 0);
                }
                if (job.Decoding) continue;
                job.Decoding = true;
                // Generation and payload are captured; the task writes Pixels and ResultGeneration
                // before the volatile DecodeFinished flag, which the main thread reads first.
                var generation = job.Generation;
                var payload = job.Payload;
                _ = Task.Run(() =>
                {
                    ImagePixelDecoder.RgbaImage? pixels = null;
                    try
                    {
                        if (payload != null) pixels = ImagePixelDecoder.TryDecode(payload);
                    }
                    catch (Exception)
                    {
                        pixels = null;
                    }
                    job.Pixels = pixels;
                    job.ResultGeneration = generation;
                    System.Threading.Volatile.Write(ref job.DecodeFinished, 1);
                });
            }
        }

        /// <summary>
        /// Upload finished decodes to the GPU, staying within the per-frame upload budget
        /// to keep the main thread responsive.
        /// </summary>
        private void UploadFinishedDecode()
        {
            var uploaded = 0;
            var uploadedPixels = 0;
            while (true)
            {
                // Large images qualify only before anything else has been uploaded this frame.
                var finishedIdx = FindFinishedDecode(allowLarge: uploaded == 0);
                if (finishedIdx < 0) return;
                var cost = PixelCount(_decodeQueue[finishedIdx].Pixels);
                if (!CanUploadThisFrame(cost, uploaded, uploadedPixels)) return;

                var job = _decodeQueue[finishedIdx];
                _decodeQueue.RemoveAt(finishedIdx);
                // Removing the coalesce key lets a later payload for the same image start a new
                // job.
                if (job.CoalesceKey != null)
                    _decodeByKey.Remove(job.CoalesceKey);

                // Build the GPU Texture on the main thread from the pre-decoded RGBA array.
                var tex = UploadTexture(job.Pixels);

                // Callbacks run on the main thread; a failed decode gives each of them null.
                for (var i = 0; i < job.Callbacks.Count; i++)
                    job.Callbacks[i](tex);

                uploaded++;
                uploadedPixels += cost;
            }
        }

        private int FindFinishedDecode(bool allowLarge)
        {
            // Choose only a small image when a budget remains; otherwise leave the
            // large image for an empty frame.
            var finishedIdx = -1;
            for (var i = 0; i < _decodeQueue.Count; i++)
            {
                var job = _decodeQueue[i];
                if (System.Threading.Volatile.Read(ref job.DecodeFinished) == 0) continue;
                // Skips results decoded from a payload that has since been replaced.
                if (job.ResultGeneration != job.Generation) continue;
                if (!allowLarge && PixelCount(job.Pixels) >= LargeImagePixels) continue;
                if (finishedIdx < 0)
                {
                    finishedIdx = i;
                    continue;
                }
                var candidate = _decodeQueue[i];
                var current = _decodeQueue[finishedIdx];
                if (candidate.Priority < current.Priority ||
                    (candidate.Priority == current.Priority &&
                     candidate.Sequence < current.Sequence))
                    finishedIdx = i;
            }
            return finishedIdx;
        }

        /// <summary>
        /// Drops every in-memory texture cache together with all pending fetches and decodes,
        /// so textures are requested again afterwards.
        /// </summary>
        public void ClearRuntimeCaches()
        {
            // Drops caches, failure records and the loader's download state, so every image is
            // requested again afterwards.
            _textureCache.Clear();
            _textureTimes.Clear();
            _recentLocationIds.Clear();
            _failedUntilMs.Clear();
            _missingDollIds.Clear();
            _warnedMissingDollIds.Clear();
            _loader.ClearDownloadState();
            // Pending decodes hold references to old callback state; drop them.
            _decodeQueue.Clear();
            _decodeByKey.Clear();
            // Bumping the epoch makes CompleteFetch and DrainOneReadyFetch ignore fetch tasks
            // still running.
            _fetchEpoch++;
            // Reset to zero because results of the old epoch never decrement it.
            _backgroundLoads = 0;
            _fetchQueue.Clear();
            _fetchWaiters.Clear();
            _pendingUploads.Clear();
            lock (_readyGate) _readyFetches.Clear();
        }

        private static string TextureCacheKey(ImageCategory category, uint imageId)
        {
            // Category name and id, for example "Locations:17"; every cache, waiter and coalesce
            // lookup uses this form.
            return $"{category}:{imageId}";
        }

        /// <summary>
        /// DecodeFinished is an int, not a bool, so it can be read and written with Volatile across
        /// threads.
        /// </summary>
        private sealed class DecodeJob
        {
            public int Priority;
            public long Sequence;
            public string? CoalesceKey;
            public CachedImagePayload? Payload;
            public int Generation;
            public bool Decoding;
            public int DecodeFinished;
            public int ResultGeneration;
            public ImagePixelDecoder.RgbaImage? Pixels;
            public List<Action<Texture2D?>> Callbacks { get; } = new();
        }

        /// <summary>
        /// One queued network fetch, ordered by Priority and then Sequence.
        /// </summary>
        private sealed class FetchJob
        {
            public ImageCategory Category;
            public uint ImageId;
            public uint ServerUpdateTime;
            public int Priority;
            public long Sequence;
            public string CacheKey = "";
        }

        /// <summary>
        /// A background fetch result handed from the pool thread to the main thread, tagged with
        /// its epoch.
        /// </summary>
        private sealed class ReadyFetch
        {
            public ImageCategory Category;
            public uint ImageId;
            public ImagePixelDecoder.RgbaImage? Pixels;
            public CachedImagePayload? Payload;
            public int Epoch;
            public string CacheKey = "";
        }
    }
}
