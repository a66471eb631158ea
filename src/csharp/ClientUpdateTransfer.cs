using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BeldeVex.Update;

/// <summary>Bytes received so far and the declared length, if the server sent one.</summary>
public readonly record struct ClientUpdateProgress(long Received, long? Total);

/// <summary>Downloads the update package and checks it against the manifest's SHA-256.</summary>
public static class ClientUpdateTransfer
{
	private const int BufferSize = 81920;
	private static readonly HttpClient Http = CreateClient();

	/// <summary>
	/// Streams <paramref name="url"/> into <paramref name="path"/> (through a <c>.part</c> file, so a broken
	/// download never leaves a file under the final name). Throws on HTTP errors and cancellation.
	/// </summary>
	public static async Task DownloadAsync(
		string url,
		string path,
		IProgress<ClientUpdateProgress> progress,
		CancellationToken cancellationToken)
	{
		string partPath = path + ".part";
		try
		{
			using HttpResponseMessage response = await Http.GetAsync(
				url,
				HttpCompletionOption.ResponseHeadersRead,
				cancellationToken).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();

			long? total = response.Content.Headers.ContentLength;
			long received = 0;
			progress?.Report(new ClientUpdateProgress(received, total));

			await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
			await using (FileStream target = new(partPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
			{
				byte[] buffer = new byte[BufferSize];
				int read;
				while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
				{
					await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
					received += read;
					progress?.Report(new ClientUpdateProgress(received, total));
				}
			}

			File.Move(partPath, path, true);
		}
		finally
		{
			if (File.Exists(partPath))
				File.Delete(partPath);
		}
	}

	public static bool Sha256Matches(string path, string expectedHex)
	{
		if (string.IsNullOrWhiteSpace(expectedHex) || !File.Exists(path))
			return false;

		using FileStream stream = File.OpenRead(path);
		byte[] hash = SHA256.HashData(stream);
		return string.Equals(Convert.ToHexString(hash), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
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
