/*
 * Clears downloaded content from disk, by deleting the three cache roots, and then from memory:
 * image caches if an image service exists, clan tags, and the session's world items and map when a
 * session is present.
 */
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Autoload;

/// <summary>
/// Удаляет только скачанные файлы и сетевой кэш (<c>user://client/cache/…</c>), без сессии и конфигов.
/// </summary>
public static class ClientCacheCleaner
{
	private static readonly string[] CacheRoots =
	{
		"user://client/cache/images",
		"user://client/cache/items",
		"user://client/cache/world_map"
	};

	public static void ClearAllDownloadedData()
	{
		foreach (var root in CacheRoots)
		{
			DeleteDirectoryRecursive(root);
		}

		if (ImageService.TryGetInstance(out var images))
		{
			images.ClearRuntimeCaches();
		}

		ChatClanTagCache.Clear();

		var session = GameSession.Instance;
		if (session != null)
		{
			session.World.Items.Reset();
			session.World.Map.Clear();
		}
	}

	private static void DeleteDirectoryRecursive(string userPath)
	{
		var os = ProjectSettings.GlobalizePath(userPath);
		if (!System.IO.Directory.Exists(os))
		{
			return;
		}

		// A failed delete only logs a warning, so the other roots and the in-memory clearing still
		// run.
		try
		{
			System.IO.Directory.Delete(os, true);
		}
		catch (System.Exception ex)
		{
			GD.PushWarning($"ClientCacheCleaner: не удалось удалить {os}: {ex.Message}");
		}
	}
}
