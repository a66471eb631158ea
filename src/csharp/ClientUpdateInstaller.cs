using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.Update;

/// <summary>
/// Self-update of an exported desktop build: the package is a zip of the install folder, unpacked into a
/// staging folder; a helper process waits for the client to quit, copies the staging folder over the
/// install folder and starts the client again. Windows and Linux exports only (mobile builds and signed
/// macOS bundles are updated by their stores).
/// </summary>
public static class ClientUpdateInstaller
{
	private const string WorkRoot = ClientDataPaths.Root + "/update";

	/// <summary>True for an exported Windows or Linux build (never in the editor or a local host).</summary>
	public static bool ShouldCheck() => OS.HasFeature("template") && PlatformKey().Length > 0;

	/// <summary>The manifest's package key for this platform, or empty where the client does not self-update.</summary>
	public static string PlatformKey()
	{
		if (OS.HasFeature("windows"))
			return "windows";
		if (OS.HasFeature("linuxbsd") && !OS.HasFeature("android"))
			return "linux";
		return "";
	}

	public static bool CanWriteInstallDirectory()
	{
		string directory = InstallDirectory();
		if (string.IsNullOrEmpty(directory))
			return false;

		try
		{
			string probe = Path.Combine(directory, ".update_probe_" + Environment.ProcessId);
			using (new FileStream(probe, FileMode.Create, System.IO.FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
			{
			}

			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>An empty folder for the download and the staging copy.</summary>
	public static string PrepareWorkRoot()
	{
		string root = ClientDataPaths.Globalize(WorkRoot);
		if (Directory.Exists(root))
			Directory.Delete(root, true);
		Directory.CreateDirectory(root);
		return root;
	}

	/// <summary>Unpacks the package into an empty <paramref name="stagingDir"/> (entries that would land outside it throw).</summary>
	public static void ExtractArchive(string archive, string stagingDir)
	{
		if (Directory.Exists(stagingDir))
			Directory.Delete(stagingDir, true);
		Directory.CreateDirectory(stagingDir);
		ZipFile.ExtractToDirectory(archive, stagingDir);
	}

	/// <summary>Starts the helper that installs <paramref name="staging"/> once this process has exited.</summary>
	public static bool TryLaunchHelper(string workRoot, string staging)
	{
		string executable = Environment.ProcessPath;
		string directory = InstallDirectory();
		if (string.IsNullOrEmpty(executable) || string.IsNullOrEmpty(directory) || !Directory.Exists(staging))
			return false;

		var start = new ProcessStartInfo
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = workRoot,
		};

		switch (PlatformKey())
		{
			case "windows":
				start.FileName = "powershell.exe";
				start.ArgumentList.Add("-NoProfile");
				start.ArgumentList.Add("-WindowStyle");
				start.ArgumentList.Add("Hidden");
				start.ArgumentList.Add("-Command");
				start.ArgumentList.Add(
					$"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
					$"Copy-Item -Path {Quote(Path.Combine(staging, "*"))} -Destination {Quote(directory)} -Recurse -Force; " +
					$"Start-Process -FilePath {Quote(executable)}");
				break;
			case "linux":
				start.FileName = "/bin/sh";
				start.ArgumentList.Add("-c");
				start.ArgumentList.Add(
					$"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 1; done; " +
					"cp -R \"$1/.\" \"$2/\" && exec \"$3\"");
				start.ArgumentList.Add("sh");
				start.ArgumentList.Add(staging);
				start.ArgumentList.Add(directory);
				start.ArgumentList.Add(executable);
				break;
			default:
				return false;
		}

		try
		{
			return Process.Start(start) != null;
		}
		catch (Exception ex)
		{
			GD.PrintErr("Обновление: помощник не запустился: " + ex.Message);
			return false;
		}
	}

	private static string InstallDirectory() =>
		Environment.ProcessPath is { Length: > 0 } path ? Path.GetDirectoryName(path) : "";

	private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
