using System.Text.Json;
using BeldeVex.Network;

namespace BeldeVex.Update;

/// <summary>A package offered by the update manifest.</summary>
public sealed record ClientUpdatePackage(string VersionText, string FileName, string Sha256Hex);

/// <summary>
/// Reads the update manifest:
/// <c>{"version":"a.b.c.d","packages":{"windows":{"file":"x.zip","sha256":"64 hex"},"linux":{...}}}</c>.
/// </summary>
public static class ClientUpdateManifest
{
	/// <summary>
	/// The package for <paramref name="platform"/> when the manifest's version is newer than
	/// <paramref name="localPackedVersion"/> (see <see cref="ClientVersionInfo"/>); null when not newer,
	/// not offered for the platform, or malformed.
	/// </summary>
	public static ClientUpdatePackage TryReadNewer(string json, string platform, int localPackedVersion)
	{
		if (string.IsNullOrWhiteSpace(json) || string.IsNullOrEmpty(platform))
			return null;

		try
		{
			using JsonDocument document = JsonDocument.Parse(json);
			JsonElement root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object ||
				!root.TryGetProperty("version", out JsonElement versionElement) ||
				versionElement.ValueKind != JsonValueKind.String ||
				!ClientVersionInfo.TryParse(versionElement.GetString(), out int packed) ||
				(uint)packed <= (uint)localPackedVersion)
				return null;

			if (!root.TryGetProperty("packages", out JsonElement packages) ||
				packages.ValueKind != JsonValueKind.Object ||
				!packages.TryGetProperty(platform, out JsonElement entry) ||
				entry.ValueKind != JsonValueKind.Object)
				return null;

			string fileName = ReadString(entry, "file");
			string sha256 = ReadString(entry, "sha256");
			if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(sha256))
				return null;

			return new ClientUpdatePackage(ClientVersionInfo.Format(packed), fileName, sha256);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	private static string ReadString(JsonElement entry, string name) =>
		entry.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;
}
