/*
 * Lazily loads and caches the minimap textures from one resource folder, each kept in its own
 * static field. Most properties call GD.Load and store the result with `??=`, so the first read
 * loads the texture and later reads return the same instance. RegionTypeIcon instead goes through
 * LoadMinimapTexture and TryLoadMinimapTexture. Those try the imported resource first, then fall
 * back to decoding the raw PNG from disk, and return null with a warning if both fail. A null
 * result leaves its field null, so the next request tries again.
 */
#nullable enable

using System;
using BeldeVex.Domain;
using Godot;
using FileAccess = Godot.FileAccess;

namespace BeldeVex.UI;

/// <summary>
/// Текстуры миникарты из <c>assets/ui/minimap/</c> (PNG, распакованные из <c>.zip</c>/<c>.dds</c>):
/// <c>mp2_*</c> — рамка и <c>loc_info</c>; <c>mp1_button</c> — круглая кнопка (norm/hover/push).
/// </summary>
public static class LocationMinimapTextures
{
	/// <summary>
	/// Shared folder prefix for every texture here, whichever loader is used.
	/// </summary>
	private const string BasePath = "res://assets/ui/minimap/";

	/// <summary>
	/// Backing caches; null means "not loaded yet" or "last load failed".
	/// </summary>
	private static Texture2D? _frame;
	private static Texture2D? _overlay;
	private static Texture2D? _button;
	private static Texture2D? _buttonHover;
	private static Texture2D? _buttonPush;
	private static Texture2D? _iconMap;
	private static Texture2D? _iconLoot;
	private static Texture2D? _locInfo;
	private static Texture2D? _iconZone;
	private static Texture2D? _iconLawfulRegion;
	private static Texture2D? _iconReligion;
	private static Texture2D? _iconDeath;
	private static Texture2D? _iconSiege;
	private static Texture2D? _iconSuperChaos;

	public static Texture2D Frame =>
		_frame ??= GD.Load<Texture2D>(BasePath + "mp2_frame.png");

	/// <summary>
	/// Same lazy pattern as Frame. A resource that fails to load leaves the field null, so every
	/// read repeats the load.
	/// </summary>
	public static Texture2D LocInfo =>
		_locInfo ??= GD.Load<Texture2D>(BasePath + "loc_info.png");

	/// <summary>Легенда региона в панели информации (оригинальные ims*.dds → PNG).</summary>
	public static Texture2D? RegionTypeIcon(LocationRegionIconKind kind) =>
		kind switch
		{
			LocationRegionIconKind.Zone => LoadMinimapTexture("imsZone.png", ref _iconZone),
			LocationRegionIconKind.LawfulRegion => LoadMinimapTexture("imsRegion.png", ref _iconLawfulRegion),
			LocationRegionIconKind.Religion => LoadMinimapTexture("imsReligon.png", ref _iconReligion),
			LocationRegionIconKind.Death => LoadMinimapTexture("imsDeath.png", ref _iconDeath),
			LocationRegionIconKind.Siege => LoadMinimapTexture("imsSiege.png", ref _iconSiege),
			LocationRegionIconKind.SuperChaos => LoadMinimapTexture("imsSuperChaos.png", ref _iconSuperChaos),
			_ => null,
		};

	public static Texture2D Overlay =>
		_overlay ??= GD.Load<Texture2D>(BasePath + "mp2_map_overlay.png");

	/// <summary>Общая круглая фоновая текстура кнопки.</summary>
	public static Texture2D Button =>
		_button ??= GD.Load<Texture2D>(BasePath + "mp1_button.png");

	public static Texture2D ButtonHover =>
		_buttonHover ??= GD.Load<Texture2D>(BasePath + "mp1_button-HOVER.png");

	public static Texture2D ButtonPush =>
		_buttonPush ??= GD.Load<Texture2D>(BasePath + "mp1_button-PUSH.png");

	public static Texture2D IconMap =>
		_iconMap ??= GD.Load<Texture2D>(BasePath + "mp_icon_map.png");

	public static Texture2D IconLoot =>
		_iconLoot ??= GD.Load<Texture2D>(BasePath + "mp_icon_loot.png");

	/// <summary>
	/// Ленивая загрузка PNG из репозитория. При отсутствии файла в build-папке (импорт PNG ещё
	/// не завершён на текущей машине) — чтение «сырого» PNG с диска и загрузка через Image:
	/// колёсико миникарты не должно исчезнуть из-за не сгенерированного .ctex.
	/// </summary>
	private static Texture2D? LoadMinimapTexture(string fileName, ref Texture2D? cache)
	{
		if (cache is not null)
		{
			return cache;
		}

		// A failed load stores null here, which means the next call retries rather than
		// remembering the failure.
		cache = TryLoadMinimapTexture(BasePath + fileName);
		return cache;
	}

	/// <summary>
	/// Returns an imported texture when one is available, otherwise one built from the PNG bytes on
	/// disk, otherwise null.
	/// </summary>
	private static Texture2D? TryLoadMinimapTexture(string resourcePath)
	{
		// Exists only reports whether the resource is known to the loader; a null or throwing load
		// below still falls through to the disk path.
		if (ResourceLoader.Exists(resourcePath))
		{
			try
			{
				var loaded = GD.Load<Texture2D>(resourcePath);
				if (loaded is not null)
				{
					return loaded;
				}
			}
			catch (Exception ex)
			{
				// Only logs; control continues to the raw-file fallback instead of giving up.
				GD.PushWarning($"LocationMinimapTextures: импорт недоступен ({resourcePath}): {ex.Message}");
			}
		}

		var fullPath = ProjectSettings.GlobalizePath(resourcePath);
		if (!FileAccess.FileExists(fullPath))
		{
			GD.PushWarning($"LocationMinimapTextures: файл не найден ({resourcePath}).");
			return null;
		}

		var image = Image.LoadFromFile(fullPath);
		// An image that loaded but has no pixel data is treated the same as an unreadable file.
		if (image is null || image.IsEmpty())
		{
			GD.PushWarning($"LocationMinimapTextures: не удалось прочитать PNG ({resourcePath}).");
			return null;
		}

		// Builds a texture straight from the decoded image; the caller's cache field keeps it for
		// later requests.
		return ImageTexture.CreateFromImage(image);
	}
}
