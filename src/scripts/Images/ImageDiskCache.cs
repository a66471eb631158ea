/*
 * Stores downloaded image bytes in one directory per category on disk, with a sibling .time file
 * that holds the server update time each image was saved for. Reads and writes go through one
 * lock, so within an instance an image and its .time file are handled together. Callers compare
 * the stored time with the time they need through IsCacheValid to decide whether a file is fresh,
 * or they take the last file whatever its age.
 */
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.Images;

/// <summary>
/// Дисковый кэш. В Godot <c>user://</c> — виртуальный путь; для записи файлов используем
/// <see cref="ClientDataPaths"/>.
/// </summary>
public sealed class ImageDiskCache
{
    private const string DiskRoot = "user://client/cache/images";

    private readonly string _rootPath;
    /// <summary>
    /// Guards all file access on this instance; ReadServerTime and WriteServerTime are only called
    /// while it is held.
    /// </summary>
    private readonly object _ioGate = new();

    public ImageDiskCache(string? rootPath = null)
    {
        ClientDataMigration.EnsureMigrated();
        _rootPath = rootPath ?? ClientDataPaths.Globalize(DiskRoot);

        System.IO.Directory.CreateDirectory(_rootPath);
    }

    /// <summary>Файл существует на диске (любая версия времени). Для баннеров локации без сетевых фоллбэков.</summary>
    public bool HasLocalImage(ImageCategory category, uint imageId)
    {
        lock (_ioGate)
            return System.IO.File.Exists(GetImagePath(category, imageId));
    }

    /// <summary>
    /// Reuses TryLoadExisting and then clears the bytes when the stored time is too old, so a false
    /// result never carries data.
    /// </summary>
    public bool TryLoadIfFresh(
        ImageCategory category,
        uint imageId,
        uint serverUpdateTime,
        out byte[] fileBytes)
    {
        fileBytes = System.Array.Empty<byte>();

        uint cachedServerTime;
        if (!TryLoadExisting(category, imageId, out fileBytes, out cachedServerTime))
        {
            return false;
        }

        if (IsCacheValid(cachedServerTime, serverUpdateTime))
        {
            return true;
        }

        fileBytes = System.Array.Empty<byte>();
        return false;
    }

    /// <summary>Последний файл с диска без проверки версии — на очень медленном канале лучше показать, чем ждать сеть.</summary>
    public bool TryLoadExisting(ImageCategory category, uint imageId, out byte[] fileBytes, out uint cachedServerTime)
    {
        fileBytes = System.Array.Empty<byte>();
        cachedServerTime = 0;

        lock (_ioGate)
        {
            var imagePath = GetImagePath(category, imageId);
            if (!System.IO.File.Exists(imagePath)) return false;

            // A missing or unparsable .time file reads as 0, so that image passes IsCacheValid
            // only for a request with time 0.
            cachedServerTime = ReadServerTime(category, imageId);
            try
            {
                fileBytes = System.IO.File.ReadAllBytes(imagePath);
            }
            catch (System.Exception ex)
            {
                var failedPath = imagePath;
                var failedMessage = ex.Message;
                // The warning is deferred to the main loop because this can run on a loader
                // thread-pool thread.
                Callable.From(() =>
                        GD.PushWarning($"ImageDiskCache: не удалось прочитать {failedPath}: {failedMessage}"))
                    .CallDeferred();
                fileBytes = System.Array.Empty<byte>();
                return false;
            }

            // An empty file counts as a miss, the same as a missing one.
            if (fileBytes.Length == 0) return false;
        }

        return true;
    }

    public void Save(ImageCategory category, uint imageId, uint serverUpdateTime, byte[] fileBytes)
    {
        lock (_ioGate)
        {
            System.IO.Directory.CreateDirectory(GetCategoryDirectory(category));
            System.IO.File.WriteAllBytes(GetImagePath(category, imageId), fileBytes);
            // The stored time is the one the caller passed, which is what IsCacheValid later
            // compares.
            WriteServerTime(category, imageId, serverUpdateTime);
        }
    }

    public static bool IsCacheValid(uint cachedServerTime, uint requestedServerTime)
    {
        // Time 0 means the caller knows no version, so any cached file is accepted; otherwise the
        // file must be at least as new, e.g. cached 500 serves a request for 500 but not 501.
        if (requestedServerTime == 0)
            return true;

        return cachedServerTime >= requestedServerTime;
    }

    private string GetCategoryDirectory(ImageCategory category)
    {
        // The lowercased category name is the folder, e.g. Items goes to items/ under the root.
        return System.IO.Path.Combine(_rootPath, category.ToString().ToLowerInvariant());
    }

    private string GetImagePath(ImageCategory category, uint imageId)
    {
        // The file uses the server extension, so Items are stored as .gif even though the loader
        // decodes them as JPEG.
        return System.IO.Path.Combine(GetCategoryDirectory(category),
            imageId + ImageCatalog.GetExtension(category));
    }

    /// <summary>Путь к файлу кэша в виде <c>user://</c>.</summary>
    public static string GetResourcePath(ImageCategory category, uint imageId)
        => $"{DiskRoot}/{category.ToString().ToLowerInvariant()}/{imageId}{ImageCatalog.GetExtension(category)}";

    private string GetTimeMetaPath(ImageCategory category, uint imageId)
    {
        return System.IO.Path.Combine(GetCategoryDirectory(category), imageId + ".time");
    }

    private uint ReadServerTime(ImageCategory category, uint imageId)
    {
        var timePath = GetTimeMetaPath(category, imageId);
        if (!System.IO.File.Exists(timePath)) return 0;

        var text = System.IO.File.ReadAllText(timePath).Trim();
        // Invariant culture matches WriteServerTime, so the number reads back the same under any
        // client locale.
        if (!uint.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var time))
            return 0;

        return time;
    }

    private void WriteServerTime(ImageCategory category, uint imageId, uint serverUpdateTime)
    {
        System.IO.File.WriteAllText(
            GetTimeMetaPath(category, imageId),
            serverUpdateTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
