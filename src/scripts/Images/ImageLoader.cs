/*
 * Fetches image bytes by category and id, trying the disk cache first and saving each successful
 * download into it. RequestImageBytes hands off to a background task that can report a stale
 * cached preview and then the network result through the same callback. Network work goes through
 * a queue keyed by category and id: callers for the same key share one task, ScheduleDownloads
 * starts up to four jobs by priority then arrival, and each finished job removes itself and
 * schedules again. One lock guards the queue, cooldown and missing-image state; CreateTexture
 * turns delivered bytes into a texture.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace BeldeVex.Images;

/// <summary>
/// Загрузка картинок с графического сервера с дисковым кэшем. Декодирование идет из потока
/// загрузки (<see cref="CachedImagePayload"/>), текстура создается на главном потоке.
///
/// Параллельные запросы одного и того же id сливаются в одну загрузку; при 429 загрузка
/// повторяется после паузы, 404 помечает картинку отсутствующей до конца сессии, прочие
/// ошибки дают короткий кулдаун для последующих потребителей.
/// </summary>
public sealed class ImageLoader : IDisposable
{
    private readonly ImageDiskCache _diskCache = new();
    private readonly HttpClient _httpClient = new();
    private readonly object _queueGate = new();
    /// <summary>
    /// Queued and running jobs by ImageKey; a job stays here until RunDownload finishes, so later
    /// requests for that key join it instead of starting another.
    /// </summary>
    private readonly Dictionary<string, QueuedDownload> _downloads = new();
    /// <summary>
    /// TickCount64 deadlines set after a failed download; the key is skipped until its deadline
    /// passes or ClearDownloadState runs.
    /// </summary>
    private readonly Dictionary<string, long> _downloadCooldownUntilMs = new();

    /// <summary>
    /// Keys that answered 404 this session; checked before queuing.
    /// </summary>
    private readonly HashSet<string> _permanentlyMissing = new();

    private const int MaxConcurrentDownloads = 4;
    /// <summary>
    /// Jobs with priority 40 or more run at most one at a time.
    /// </summary>
    private const int MaxShopDownloads = 1;
    private int _runningDownloads;
    /// <summary>
    /// Arrival counter that keeps equal-priority jobs in first-come order.
    /// </summary>
    private long _queueSequence;

    private const long RateLimitRetryDelayMs = 3000;
    private const long DefaultFailureCooldownMs = 30000;

    /// <summary>
    /// Асинхронно загружает картинку; <paramref name="onReady"/> может быть вызван не на главном потоке.
    /// </summary>
    /// <param name="previewStale">
    /// <c>true</c> (default) — if the cached file is outdated by timestamp, show it immediately
    /// and overwrite it once the server sends a fresh file.
    /// <c>false</c> — do not show the outdated file; wait for the network result.
    /// </param>
    public void RequestImageBytes(ImageCategory category, uint imageId, uint serverUpdateTime, Action<CachedImagePayload?> onReady,
        int? priority = null, bool previewStale = true)
    {
        // Id 0 means no image, so the callback gets null at once without disk or network access.
        if (imageId == 0)
        {
            onReady(null);
            return;
        }

        // The task is not awaited; its errors are caught inside and reported through onReady.
        _ = RequestImageBytesAsync(category, imageId, serverUpdateTime, CancellationToken.None, onReady, priority, previewStale);
    }

    private async Task RequestImageBytesAsync(
        ImageCategory category,
        uint imageId,
        uint serverUpdateTime,
        CancellationToken cancellationToken,
        Action<CachedImagePayload?> onReady,
        int? priority,
        bool previewStale)
    {
        // Set once a stale preview is delivered, so a later null or failure does not cause a
        // second callback.
        var showedStale = false;
        try
        {
            // Не блокировать вызывающий поток на time/jpg I/O.
            if (SynchronizationContext.Current != null)
            {
                await Task.Run(() => { }).ConfigureAwait(false);
            }

            // A cache file at least as new as serverUpdateTime ends the request with a single
            // callback.
            if (TryLoadFromDisk(category, imageId, serverUpdateTime, out var freshOnDisk))
            {
                onReady(freshOnDisk);
                return;
            }

            // With previewStale, an outdated file goes out first with its own cached time, and a
            // non-null network result follows as a second callback.
            if (previewStale && _diskCache.TryLoadExisting(category, imageId, out var existingOnDisk, out var cachedServerTime)
                && existingOnDisk.Length != 0)
            {
                showedStale = true;
                onReady(new CachedImagePayload(
                    existingOnDisk,
                    ImageCatalog.GetDecodeExtension(category),
                    cachedServerTime));
            }

            // GetOrLoadBytes may join a download already queued for this key by another caller.
            var payload = await GetOrLoadBytes(category, imageId, serverUpdateTime, cancellationToken, priority)
                .ConfigureAwait(false);

            // Если превью уже показано, а сеть вернула null (429, сбой), повторный вызов не нужен.
            if (payload != null || !showedStale)
                onReady(payload);
        }
        catch (OperationCanceledException)
        {
            // Without a stale preview, the caller still gets exactly one null on cancellation or
            // error.
            if (!showedStale) onReady(null);
        }
        catch (Exception ex)
        {
            Warn($"ImageLoader: {category}/{imageId}: {ex.Message}");
            if (!showedStale) onReady(null);
        }
    }

    /// <summary>Только валидный дисковый кэш, без HTTP. Для превью локации на главном потоке.</summary>
    public bool TryLoadFromDisk(
        ImageCategory category,
        uint imageId,
        uint serverUpdateTime,
        out CachedImagePayload? payload)
    {
        // False for id 0, a missing or empty file, or a file older than serverUpdateTime; Items
        // payloads carry the .jpg decode extension.
        payload = null;
        if (imageId == 0)
            return false;

        if (!_diskCache.TryLoadExisting(category, imageId, out var bytes, out var cachedServerTime))
            return false;

        if (!ImageDiskCache.IsCacheValid(cachedServerTime, serverUpdateTime))
            return false;

        payload = new CachedImagePayload(
            bytes,
            ImageCatalog.GetDecodeExtension(category),
            cachedServerTime);
        return true;
    }

    /// <summary>Сброс кулдаунов и «отсутствует на сервере» на переподключение.</summary>
    public void ClearDownloadState()
    {
        lock (_queueGate)
        {
            // Only session state is cleared; queued and running downloads and disk files stay.
            _downloadCooldownUntilMs.Clear();
            _permanentlyMissing.Clear();
        }
    }

    /// <summary>404 с сервера в этой сессии — повторная загрузка бессмысленна (сущность без картинки).</summary>
    public bool IsPermanentlyMissing(ImageCategory category, uint imageId)
    {
        if (imageId == 0)
            return false;

        lock (_queueGate)
            return _permanentlyMissing.Contains(ImageKey(category, imageId));
    }

    private async Task<CachedImagePayload?> GetOrLoadBytes(
        ImageCategory category,
        uint imageId,
        uint serverUpdateTime,
        CancellationToken cancellationToken,
        int? priority = null)
    {
        /*
         * Prefer a valid local disk payload before checking cooldowns.
         */
        if (TryLoadFromDisk(category, imageId, serverUpdateTime, out var diskPayload))
            return diskPayload;

        cancellationToken.ThrowIfCancellationRequested();

        var key = ImageKey(category, imageId);
        // A key in cooldown or marked missing returns null without queuing anything.
        if (IsOnDownloadCooldown(key))
            return null;

        if (IsPermanentlyMissing(category, imageId))
            return null;

        // An explicit priority overrides the category default, e.g. LocationPrefetch 30 instead of
        // Locations 2.
        var latestPriority = priority ?? ImageLoadPriority.For(category);
        var responseTask = EnqueueDownload(category, imageId, serverUpdateTime, key, latestPriority);
        // Scheduling right after enqueue starts this job if a slot is free; otherwise it waits
        // until a running job's finally schedules again.
        ScheduleDownloads();

        return await responseTask.ConfigureAwait(false);
    }

    private Task<CachedImagePayload?> EnqueueDownload(
        ImageCategory category,
        uint imageId,
        uint serverUpdateTime,
        string key,
        int priority)
    {
        lock (_queueGate)
        {
            // A request for a key already queued or running joins its task; a nonzero time
            // replaces the stored one, but a job already running has read its time and is not
            // affected.
            if (_downloads.TryGetValue(key, out var existingDownload))
            {
                /*
                 * Запрос той же картинки в высоком приоритете повышает очередь. Например,
                 * avatar entity после стандартного locations может стать avatars, чтобы
                 * попасть в первый батч вместо предметов.
                 */
                if (serverUpdateTime != 0)
                    existingDownload.ServerUpdateTime = serverUpdateTime;

                if (priority < existingDownload.Priority)
                    existingDownload.Priority = priority;

                return existingDownload.Completion.Task;
            }

            // RunContinuationsAsynchronously keeps awaiting callers from continuing inline inside
            // TrySetResult on the download thread.
            var download = new QueuedDownload
            {
                Key = key,
                Category = category,
                ImageId = imageId,
                ServerUpdateTime = serverUpdateTime,
                Priority = priority,
                Sequence = ++_queueSequence,
                Completion = new TaskCompletionSource<CachedImagePayload?>(
                    TaskCreationOptions.RunContinuationsAsynchronously)
            };

            _downloads[key] = download;
            return download.Completion.Task;
        }
    }

    private void ScheduleDownloads()
    {
        // Jobs are picked under the lock but started after it is released, so the synchronous disk
        // read at the start of LoadInternal does not run while the queue lock is held.
        var toStart = new List<QueuedDownload>();

        lock (_queueGate)
        {
            // Each pass takes the best idle job, and the loop stops at the first job that cannot
            // start instead of trying jobs further down.
            while (_runningDownloads < MaxConcurrentDownloads)
            {
                var next = PickNextQueued();
                if (next == null)
                    break;

                // A job waits while any running job has a strictly smaller number, e.g. Items (3)
                // does not start while Avatars (1) runs, though several Avatars jobs can run
                // together.
                if (IsBlockedByHigherPriority(next.Priority))
                    break;

                // A second shop job waits while one is running, e.g. ShopBackground (90) while
                // ShopVisible (40) runs.
                if (next.Priority >= ImageLoadPriority.ShopVisible
                    && CountRunningShopDownloads() >= MaxShopDownloads)
                    break;

                // Running is set before the lock is released, so later passes skip this job.
                next.Running = true;
                _runningDownloads++;
                toStart.Add(next);
            }
        }

        foreach (var download in toStart)
            _ = RunDownload(download);
    }

    private QueuedDownload? PickNextQueued()
    {
        QueuedDownload? best = null;
        foreach (var candidate in _downloads.Values)
        {
            if (candidate.Running) continue;
            if (best == null || IsBefore(candidate, best))
                best = candidate;
        }

        return best;
    }

    /// <summary>
    /// The smaller priority number wins; a tie goes to the smaller Sequence, which is the earlier
    /// enqueue.
    /// </summary>
    private static bool IsBefore(QueuedDownload job, QueuedDownload other)
    {
        if (job.Priority != other.Priority)
            return job.Priority < other.Priority;

        return job.Sequence < other.Sequence;
    }

    private int CountRunningShopDownloads()
    {
        var count = 0;
        foreach (var download in _downloads.Values)
        {
            if (download.Running && download.Priority >= ImageLoadPriority.ShopVisible)
                count++;
        }

        return count;
    }

    private bool IsBlockedByHigherPriority(int priority)
    {
        foreach (var download in _downloads.Values)
        {
            if (download.Running && download.Priority < priority)
                return true;
        }

        return false;
    }

    private async Task RunDownload(QueuedDownload job)
    {
        try
        {
            // Read under the lock because EnqueueDownload may change it from another caller.
            uint requestedServerTime;
            lock (_queueGate)
                requestedServerTime = job.ServerUpdateTime;

            var result = await LoadInternal(
                    job.Category,
                    job.ImageId,
                    requestedServerTime,
                    CancellationToken.None);

            // Releases every caller that joined this key with the same payload.
            job.Completion.TrySetResult(result);
        }
        catch (Exception ex)
        {
            job.Completion.TrySetException(ex);
        }
        finally
        {
            lock (_queueGate)
            {
                // The entry is removed only if it is still this same job object.
                if (_downloads.TryGetValue(job.Key, out var current) && ReferenceEquals(current, job))
                    _downloads.Remove(job.Key);

                // The running count drops once per job and never below zero.
                if (job.Running)
                {
                    job.Running = false;
                    if (_runningDownloads > 0)
                        _runningDownloads--;
                }
            }

            // Scheduling again after each finish is what starts waiting jobs.
            ScheduleDownloads();
        }
    }

    private async Task<CachedImagePayload?> LoadInternal(
        ImageCategory category,
        uint imageId,
        uint serverUpdateTime,
        CancellationToken cancellationToken)
    {
        // Disk is checked again because a job for the same key that finished earlier may have
        // saved a fresh file after this one was queued.
        if (TryLoadFromDisk(category, imageId, serverUpdateTime, out var sharedPayload))
            return sharedPayload;

        cancellationToken.ThrowIfCancellationRequested();
        var key = ImageKey(category, imageId);

        var url = ImageCatalog.BuildUrl(category, imageId);

        HttpDownloadResult download;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            download = await DownloadBytes(url, cancellationToken).ConfigureAwait(false);

            // Only a success with a non-empty body is cached; both the file and the payload use
            // the requested time.
            if (download.Status == HttpDownloadStatus.Success && download.Bytes is { Length: > 0 })
            {
                _diskCache.Save(category, imageId, serverUpdateTime, download.Bytes);
                return new CachedImagePayload(
                    download.Bytes,
                    ImageCatalog.GetDecodeExtension(category),
                    serverUpdateTime);
            }

            // Only 429 loops, retrying the same URL every 3 s until another status returns, and
            // the job keeps its slot meanwhile.
            if (download.Status != HttpDownloadStatus.RateLimited)
                break;

            Warn($"ImageLoader: загрузка {url}: 429 (Too Many Requests), повтор через {RateLimitRetryDelayMs / 1000}с");
            await Task.Delay((int)RateLimitRetryDelayMs, cancellationToken).ConfigureAwait(false);
        }

        // 404 marks the key missing for the session; any other failure sets a 30 s cooldown, e.g.
        // a failure at tick 10000 ms blocks new requests until 40000 ms.
        if (download.Status == HttpDownloadStatus.NotFound)
        {
            Warn($"ImageLoader: загрузка {url}: 404 (Not Found)");
            lock (_queueGate)
                _permanentlyMissing.Add(key);
            return null;
        }

        SetDownloadCooldown(key, DefaultFailureCooldownMs);
        return null;
    }

    private enum HttpDownloadStatus
    {
        Success,
        RateLimited,
        NotFound,
        /// <summary>
        /// Covers network errors, non-success codes other than 429 and 404, and a success with an
        /// empty body.
        /// </summary>
        Failed
    }

    private readonly struct HttpDownloadResult
    {
        public byte[]? Bytes
        {
            get;
            init;
        }

        public HttpDownloadStatus Status
        {
            get;
            init;
        }
    }

    private sealed class QueuedDownload
    {
        public string Key = "";
        public ImageCategory Category;
        public uint ImageId;
        public uint ServerUpdateTime;
        /// <summary>
        /// Later requests can lower this in place, so each scheduling pass reads it again.
        /// </summary>
        public int Priority;
        public long Sequence;
        public TaskCompletionSource<CachedImagePayload?> Completion = null!;
        /// <summary>
        /// True from the moment ScheduleDownloads picks the job until RunDownload's finally.
        /// </summary>
        public bool Running;
    }

    /// <summary>
    /// Returns a status rather than throwing for HTTP and network failures, so LoadInternal can
    /// choose between retry, missing and cooldown; cancellation still propagates.
    /// </summary>
    private async Task<HttpDownloadResult> DownloadBytes(string url, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead lets 429 and 404 be decided from the status line without reading
            // a body.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new HttpDownloadResult { Status = HttpDownloadStatus.RateLimited };

            if (response.StatusCode == HttpStatusCode.NotFound)
                return new HttpDownloadResult { Status = HttpDownloadStatus.NotFound };

            // Other non-success codes throw here and end in the general catch as Failed.
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return new HttpDownloadResult { Bytes = bytes, Status = HttpDownloadStatus.Success };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Warn($"ImageLoader: загрузка {url}: {ex.Message}");
            return new HttpDownloadResult { Status = HttpDownloadStatus.Failed };
        }
    }

    private bool IsOnDownloadCooldown(string key)
    {
        lock (_queueGate)
        {
            // Expired entries are not removed; they stop matching once the tick passes the
            // deadline.
            return _downloadCooldownUntilMs.TryGetValue(key, out var until)
                   && Environment.TickCount64 < until;
        }
    }

    private void SetDownloadCooldown(string key, long cooldownMs)
    {
        lock (_queueGate)
        {
            _downloadCooldownUntilMs[key] = Environment.TickCount64 + cooldownMs;
        }
    }

    private static string ImageKey(ImageCategory category, uint imageId)
    {
        // Category name, colon, id, e.g. Items:42; the same id in two categories gives two keys.
        return $"{category}:{imageId}";
    }

    private static void Warn(string message)
    {
        // Deferred so warnings raised on worker threads are pushed from the main loop.
        Callable.From(() => GD.PushWarning(message)).CallDeferred();
    }

    /// <summary>Текстура из байтов — только на главном потоке.</summary>
    public static Texture2D? CreateTexture(CachedImagePayload payload)
    {
        // Returns null with a warning when decoding fails, e.g. bytes that are not valid for their
        // extension.
        var image = new Image();
        var error = LoadImageBytes(image, payload.Bytes, payload.Extension);
        if (error != Error.Ok)
        {
            GD.PushWarning($"ImageLoader: декодирование: {error}");
            return null;
        }

        return ImageTexture.CreateFromImage(image);
    }

    private static Error LoadImageBytes(Image image, byte[] bytes, string extension)
    {
        // PNG и JPEG декодируются из буфера; прочие форматы — через временный файл.
        if (extension == ".png") return image.LoadPngFromBuffer(bytes);
        if (extension == ".jpg" || extension == ".jpeg") return image.LoadJpgFromBuffer(bytes);

        // Each call gets a unique temp name, and the file is deleted in finally even when Load
        // fails.
        var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            $"ds_{System.Guid.NewGuid():N}{extension}");
        try
        {
            System.IO.File.WriteAllBytes(tempPath, bytes);
            return image.Load(tempPath);
        }
        finally
        {
            if (System.IO.File.Exists(tempPath))
                System.IO.File.Delete(tempPath);
        }
    }

    public void Dispose()
    {
        // Only the HTTP client is released; queue and cooldown state are left as they are.
        _httpClient.Dispose();
    }
}

/// <summary>
/// Raw file bytes cached by the loader. Converted to an engine-specific texture only on the UI thread.
/// </summary>
    public sealed class CachedImagePayload
    {
        public byte[] Bytes { get; }
        /// <summary>
        /// Chooses the decoder in CreateTexture; Items carry .jpg here while the disk file keeps
        /// .gif.
        /// </summary>
        public string Extension { get; }
        /// <summary>Server image update time (0 if unknown).</summary>
        public uint ServerTime { get; }

        public CachedImagePayload(byte[] bytes, string extension, uint serverTime = 0)
        {
            Bytes = bytes;
            Extension = extension;
            ServerTime = serverTime;
        }
    }
