/*
 * Picks a random cached location JPEG and decodes it into a 300×200 RGBA8 byte buffer of 240000
 * bytes for the slide captcha. TryPickScene lists the JPEGs larger than 500 bytes, then makes up
 * to 12 random picks. A pick of a path already tried is used up without loading it, and decode
 * failures are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.UI;

internal static class SlideCaptchaImages
{
	public static bool TryPickScene(out byte[] rgba)
	{
		rgba = Array.Empty<byte>();
		string directory = Path.Combine(ClientDataPaths.Globalize("user://client/cache/images"), "locations");
		if (!Directory.Exists(directory)) return false;

		List<string> eligible = ListEligible(directory);
		if (eligible.Count == 0) return false;

		var attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Picks are drawn with replacement, so fewer than 12 distinct paths may be tried; with one
		// bad file, for example, it is loaded once and the other 11 draws are skipped.
		for (int i = 0; i < 12; i++)
		{
			string path = eligible[System.Random.Shared.Next(eligible.Count)];
			if (!attempted.Add(path)) continue;
			if (TryLoadStretched(path, out rgba)) return true;
		}
		rgba = Array.Empty<byte>();
		return false;
	}

	private static List<string> ListEligible(string directory)
	{
		var result = new List<string>();
		try
		{
			foreach (string path in Directory.EnumerateFiles(directory, "*.jpg"))
			{
				try
				{
					var info = new FileInfo(path);
					if ((info.Attributes & FileAttributes.Directory) != 0) continue;
					// Files of 500 bytes or less are dropped before any decoding.
					if (info.Length <= 500L) continue;
					result.Add(path);
				}
				catch (Exception ex)
				{
					GD.PushWarning($"Slide captcha: пропуск {path}: {ex.Message}");
				}
			}
		}
		catch (Exception ex)
		{
			GD.PushWarning($"Slide captcha: каталог локаций: {ex.Message}");
		}
		return result;
	}

	private static bool TryLoadStretched(string path, out byte[] rgba)
	{
		rgba = Array.Empty<byte>();
		Image image = null;
		try
		{
			byte[] bytes = File.ReadAllBytes(path);
			image = new Image();
			if (image.LoadJpgFromBuffer(bytes) != Error.Ok) return false;
			if (image.GetWidth() < 2 || image.GetHeight() < 2) return false;
			// The format is converted before Resize and checked again after it, so GetData yields
			// 4 bytes per pixel: 300×200×4 = 240000.
			if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
			if (image.GetWidth() != 300 || image.GetHeight() != 200)
				image.Resize(300, 200, Image.Interpolation.Bilinear);
			if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);

			byte[] data = image.GetData();
			if (data.Length < 240000) return false;
			rgba = new byte[240000];
			Buffer.BlockCopy(data, 0, rgba, 0, rgba.Length);
			return true;
		}
		catch (Exception ex)
		{
			GD.PushWarning($"Slide captcha: {path}: {ex.Message}");
			return false;
		}
		finally
		{
			image?.Dispose();
		}
	}
}
