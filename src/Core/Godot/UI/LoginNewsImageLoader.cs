/*
 * Maps each URL to a cache base name taken from its SHA-256 hash and returns an existing non-empty
 * file with any known image extension. Otherwise it downloads the bytes, picks the extension from
 * their signature and writes them through a temporary part file. Disposing cancels downloads in
 * flight, and DiscardCacheFile removes a file that later fails to decode.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using BeldeVex.Storage;

namespace BeldeVex.UI;

/// <summary>A news image saved in the news cache folder.</summary>
public sealed record LoginNewsImageCacheRef(string GlobalPath, string Extension);

/// <summary>
/// Downloads login news images into <c>user://client/login/news_cache</c>, one file per URL
/// (named by the URL's hash, extension from the image bytes); a cached image is not fetched again.
/// </summary>
public sealed class LoginNewsImageLoader : IDisposable
{
	/// <summary>
	/// Lookup order for cached files; the first non-empty match wins.
	/// </summary>
	private static readonly string[] CachedExtensions = [".png", ".jpg", ".gif", ".webp", ".bmp"];

	private readonly HttpClient _http;
	private readonly CancellationTokenSource _disposed = new();

	public LoginNewsImageLoader(HttpClient http)
	{
		_http = http;
	}

	public static void EnsureCacheDirectory()
	{
		ClientDataPaths.EnsureDirectory(ClientDataPaths.LoginNewsCache);
	}

	public async Task<LoginNewsImageCacheRef?> EnsureCachedAsync(
		string url,
		string cacheDir,
		CancellationToken cancellationToken
	)
	{
		string baseName = Path.Combine(cacheDir, CacheFileName(url));
		foreach (string extension in CachedExtensions)
		{
			string cached = baseName + extension;
			// Zero-length files are treated as absent and downloaded again.
			if (File.Exists(cached) && new FileInfo(cached).Length > 0)
			{
				return new LoginNewsImageCacheRef(cached, extension);
			}
		}

		using CancellationTokenSource linked =
			CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
		using HttpResponseMessage response = await _http.GetAsync(url, linked.Token).ConfigureAwait(false);
		// A non-success status throws instead of returning null.
		response.EnsureSuccessStatusCode();
		byte[] bytes = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);

		string? detected = DetectExtension(bytes);
		// Unrecognised bytes are not written to the cache.
		if (detected == null)
		{
			return null;
		}

		string path = baseName + detected;
		// The random suffix keeps parallel downloads of one URL apart, and a partly written file
		// never carries the final name; the move overwrites an existing file.
		string partPath = path + "." + Guid.NewGuid().ToString("N") + ".part";
		await File.WriteAllBytesAsync(partPath, bytes, linked.Token).ConfigureAwait(false);
		File.Move(partPath, path, true);
		return new LoginNewsImageCacheRef(path, detected);
	}

	/// <summary>Deletes a cached file that failed to decode; only files inside <paramref name="cacheDir"/>.</summary>
	public static void DiscardCacheFile(string globalPath, string cacheDir)
	{
		if (string.IsNullOrEmpty(globalPath) || string.IsNullOrEmpty(cacheDir))
		{
			return;
		}

		string file = Path.GetFullPath(globalPath);
		// The trailing separator stops a sibling folder matching by prefix: with cacheDir /c/news,
		// the path /c/news2/a.png is refused.
		string root = Path.GetFullPath(cacheDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		if (!file.StartsWith(root, StringComparison.Ordinal))
		{
			return;
		}

		try
		{
			File.Delete(file);
		}
		catch (IOException)
		{
		}
	}

	public void Dispose()
	{
		// A second call returns here; cancelling before disposing lets awaiting downloads stop.
		if (_disposed.IsCancellationRequested)
		{
			return;
		}

		_disposed.Cancel();
		_disposed.Dispose();
	}

	private static string CacheFileName(string url)
	{
		// The 64 hex digits are cut to the first 32 and lowercased, so every URL gives a
		// 32-character name.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32].ToLowerInvariant();
	}

	private static string? DetectExtension(byte[] bytes)
	{
		ReadOnlySpan<byte> head = bytes;
		if (head.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G']))
		{
			return ".png";
		}

		if (head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]))
		{
			return ".jpg";
		}

		if (head.StartsWith("GIF8"u8))
		{
			return ".gif";
		}

		if (head.Length >= 12 && head.StartsWith("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8))
		{
			return ".webp";
		}

		return head.StartsWith("BM"u8) ? ".bmp" : null;
	}
}
