using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BeldeVex.Update;

/// <summary>
/// Optional, non-blocking client package check. Never invokes platform launch code.
///
/// Startup should await <see cref="TryFindNewerAsync"/> with a connect/read timeout (default 4s).
/// Any failure (timeout, DNS, HTTP, bad JSON) returns null — treat as "check skipped" that session
/// and continue to the main menu immediately.
///
/// UI may show a passive banner when a newer package is returned, then optionally load
/// <see cref="ClientUpdatePackage.ChangesUrl"/> and
/// <see cref="ClientUpdateChangeList.TryParse"/>. Users update by downloading the new
/// build themselves. Never auto-extract, write paths, or execute game files from this path.
/// </summary>
public static class ClientUpdateChecker
{
	public const int ManifestTimeoutSeconds = 4;
	private const int MaxChangeListBytes = 64 * 1024;
	private static readonly HttpClient Http = CreateClient();

	/// <summary>
	/// Reads the configured manifest URL. Returns null on any failure or when already up to date.
	/// </summary>
	public static async Task<ClientUpdatePackage> TryFindNewerAsync(
		string manifestUrl,
		string platform,
		int localPackedVersion)
	{
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ManifestTimeoutSeconds));
		try
		{
			using HttpResponseMessage response = await Http.GetAsync(
				manifestUrl,
				HttpCompletionOption.ResponseHeadersRead,
				timeout.Token).ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
				return null;

			string json = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
			return ClientUpdateManifest.TryReadNewer(json, platform, localPackedVersion);
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Fetches <paramref name="url"/> for display only. Returns null on failure or oversize body.
	/// </summary>
	public static async Task<string> TryDownloadChangeListAsync(string url)
	{
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ManifestTimeoutSeconds));
		try
		{
			using HttpResponseMessage response = await Http.GetAsync(
				url,
				HttpCompletionOption.ResponseHeadersRead,
				timeout.Token).ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
				return null;

			long? declaredLength = response.Content.Headers.ContentLength;
			if (declaredLength.HasValue && declaredLength.Value > MaxChangeListBytes)
				return null;

			byte[] body = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
			if (body.Length == 0 || body.Length > MaxChangeListBytes)
				return null;

			return System.Text.Encoding.UTF8.GetString(body);
		}
		catch (Exception)
		{
			return null;
		}
	}

	private static HttpClient CreateClient()
	{
		var client = new HttpClient
		{
			Timeout = System.Threading.Timeout.InfiniteTimeSpan,
		};
		client.DefaultRequestHeaders.UserAgent.ParseAdd("BeldeVex-Updater");
		return client;
	}
}
