/*
 * Resolves icon textures for map cells and marker textures, and makes near-black pixels
 * transparent on load. Cell icons go through ResolveIconFileBase to a file base name, then
 * LoadIcon, which tries .png then .bmp through LoadBlackKeyTexture. Each marker getter keeps its
 * own texture plus a missing flag, and LoadIcon remembers failed names. A file that failed is
 * never probed again, because none of these caches is cleared. GetIconRect scales the icon inset
 * with the cell width.
 */
using BeldeVex.Domain;
using BeldeVex.Protocol;
using Godot;
using System;
using System.Collections.Generic;

namespace BeldeVex.Map;

/// <summary>
/// Иконки локаций из <c>assets/map/loc_icons</c>.
/// При загрузке почти чёрные пиксели становятся прозрачными.
/// </summary>
public static class MapLocIcons
{
    /// <summary>Опорный размер ячейки 30×30, как у окна карты.</summary>
    private const float ReferenceCellSize = 30f;

    /// <summary>Отступ иконки от края ячейки при опорном размере.</summary>
    private const float IconInsetPx = 5f;

    private const string IconsDirectory = "res://assets/map/loc_icons/";
    private const string PlayerPointerPath = "res://assets/map/loc_icons/player_pointer.png";
    private const string RouteMarkerPath = "res://assets/map/loc_icons/Dot.png";
    private const string CorpseMarkerPath = "res://assets/map/loc_icons/Skull.png";
    private const string KeyMarkerPath = "res://assets/map/loc_icons/Key.png";
    /// <summary>
    /// Location types treated as shops in ResolveIconFileBase.
    /// </summary>
    private const int ShopLocTypeAlt1 = 11;
    private const int ShopLocTypeAlt2 = 34;
    private const int ShopLocTypeById = 35;

    /// <summary>
    /// Shared empty exit list for the throwaway cell built in GetBuildingIcon.
    /// </summary>
    private static readonly int[] NoExits = Array.Empty<int>();
    /// <summary>
    /// Positive and negative caches keyed by file base name; a name sits in at most one of them.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _icons = new();
    private static readonly HashSet<string> _missingFiles = new();
    /// <summary>
    /// Each marker has a texture field and a flag; the flag stops repeated loads once the file is
    /// known to be missing.
    /// </summary>
    private static Texture2D _playerPointer;
    private static bool _playerPointerMissing;
    private static Texture2D _routeMarker;
    private static bool _routeMarkerMissing;
    private static Texture2D _corpseMarker;
    private static bool _corpseMarkerMissing;
    private static Texture2D _keyMarker;
    private static bool _keyMarkerMissing;

    /// <summary>stair_*, loc_XX или иконка магазина.</summary>
    public static Texture2D GetCT(TDSCell cell)
    {
        // A CellType of 0 or less means no icon at all, whatever LocType says.
        if (cell.CellType <= 0)
            return null;

        string fileBase = ResolveIconFileBase(cell);
        return fileBase != null ? LoadIcon(fileBase) : null;
    }

    /// <summary>Лестницы по <c>CellType</c>; локации по <c>LocType</c>, магазины 11/34/35 — по ID → loc_XX.</summary>
    private static string ResolveIconFileBase(TDSCell cell)
    {
        // Stair cell types 1..3 take precedence and map to stair_1..stair_3.
        if (cell.CellType is >= 1 and <= 3)
            return $"stair_{cell.CellType}";

        bool isShop = cell.LocType is ShopLocTypeAlt1 or ShopLocTypeAlt2 or ShopLocTypeById;
        if (isShop)
        {
            // A per-location override from MapLocShopIconOverrides beats the generic shop icon.
            if (cell.ID > 0 && MapLocShopIconOverrides.ByLocationId.TryGetValue(cell.ID, out string specificIcon))
                return specificIcon;
            // Without an override, type 35 uses its own loc_35, while types 11 and 34 share
            // loc_11.
            if (cell.LocType == ShopLocTypeById)
                return $"loc_{cell.LocType:D2}";
            return "loc_11";
        }

        // D2 pads to two digits: LocType 7 gives loc_07.
        return $"loc_{cell.LocType:D2}";
    }

    /// <summary>Иконка здания на окне карты; как у ячейки, но без стен и маршрута.</summary>
    public static Texture2D GetBuildingIcon(int locType, int locId)
    {
        // Only types 1..60 get an icon; the rest reuse GetCT's resolution on a throwaway cell.
        if (locType < 1 || locType > 60)
            return null;

        bool isShop = locType is ShopLocTypeAlt1 or ShopLocTypeById;
        return GetCT(new TDSCell(isShop ? locId : 0, 0, 0, 0, locType, false, NoExits, true, false, false, false));
    }

    public static Texture2D GetQuestMarker(bool onMob) =>
        LoadIcon(onMob ? "quest_mob" : "quest_loc");

    public static Texture2D GetPlayer30() => GetPlayerPointer();

    /// <summary>Маркер трупа (чёрный фон прозрачный); null, если файла нет.</summary>
    public static Texture2D GetCorpseMarker()
    {
        // Cache hit, then known-missing, otherwise a single load attempt whose failure is
        // remembered.
        if (_corpseMarker != null)
            return _corpseMarker;
        if (_corpseMarkerMissing)
            return null;

        _corpseMarker = LoadBlackKeyTexture(CorpseMarkerPath);
        if (_corpseMarker == null)
            _corpseMarkerMissing = true;
        return _corpseMarker;
    }

    public static Texture2D GetKeyMarker()
    {
        if (_keyMarker != null)
            return _keyMarker;
        if (_keyMarkerMissing)
            return null;

        _keyMarker = LoadBlackKeyTexture(KeyMarkerPath);
        if (_keyMarker == null)
            _keyMarkerMissing = true;
        return _keyMarker;
    }

    public static Texture2D GetRouteMarker()
    {
        if (_routeMarker != null)
            return _routeMarker;
        if (_routeMarkerMissing)
            return null;

        _routeMarker = LoadBlackKeyTexture(RouteMarkerPath);
        if (_routeMarker == null)
            _routeMarkerMissing = true;
        return _routeMarker;
    }

    public static Texture2D GetPlayerPointer()
    {
        if (_playerPointer != null)
            return _playerPointer;
        if (_playerPointerMissing)
            return null;

        _playerPointer = LoadBlackKeyTexture(PlayerPointerPath);
        if (_playerPointer == null)
            _playerPointerMissing = true;
        return _playerPointer;
    }

    private static Texture2D LoadIcon(string fileBase)
    {
        if (_icons.TryGetValue(fileBase, out Texture2D cached))
            return cached;
        if (_missingFiles.Contains(fileBase))
            return null;

        Texture2D tex = TryLoadIconFile(fileBase);
        if (tex == null)
        {
            _missingFiles.Add(fileBase);
            return null;
        }

        _icons[fileBase] = tex;
        return tex;
    }

    private static Texture2D TryLoadIconFile(string fileBase)
    {
        // .png is tried before .bmp, and the first file found wins.
        string[] extensions = [".png", ".bmp"];
        foreach (string ext in extensions)
        {
            Texture2D tex = LoadBlackKeyTexture(IconsDirectory + fileBase + ext);
            if (tex != null)
                return tex;
        }

        return null;
    }

    /// <summary>
    /// Returns a new ImageTexture built from the keyed image. It returns null when the resource is
    /// absent, fails to load or has an empty image, and any exception is logged and also yields
    /// null.
    /// </summary>
    private static Texture2D LoadBlackKeyTexture(string resourcePath)
    {
        try
        {
            if (!ResourceLoader.Exists(resourcePath))
                return null;

            if (GD.Load<Texture2D>(resourcePath) is not { } texture)
                return null;
            if (texture.GetImage() is not { } image || image.IsEmpty())
                return null;

            ApplyBlackKey(image);
            return ImageTexture.CreateFromImage(image);
        }
        catch (Exception ex)
        {
            GD.PushWarning($"{nameof(MapLocIcons)}: не удалось загрузить {resourcePath}: {ex.Message}");
            return null;
        }
    }

    private static void ApplyBlackKey(Image image)
    {
        // Converting to RGBA8 gives the image an alpha channel, so the transparent pixels written
        // below are kept.
        image.Convert(Image.Format.Rgba8);
        for (int y = 0; y < image.GetHeight(); y++)
        {
            for (int x = 0; x < image.GetWidth(); x++)
            {
                Color color = image.GetPixel(x, y);
                // All three channels must be at most 0.05: (0.04, 0.02, 0) becomes transparent,
                // while (0.06, 0, 0) is kept.
                if (color.R <= 0.05f && color.G <= 0.05f && color.B <= 0.05f)
                    image.SetPixel(x, y, Colors.Transparent);
            }
        }
    }

    /// <summary>
    /// Returns LocType when it is set; otherwise derives a code from the vertical exits: up and
    /// down gives 3, up gives 1, down gives 2, none gives 0.
    /// </summary>
    public static int ResolveIconLocType(TDSCell cell)
    {
        if (cell.LocType > 0)
            return cell.LocType;

        bool up = cell.HasExit(MoveDirection.Up);
        bool down = cell.HasExit(MoveDirection.Down);
        if (up && down)
            return 3;
        if (up)
            return 1;
        if (down)
            return 2;
        return 0;
    }

    public static Rect2 GetIconRect(Rect2 cellRect)
    {
        // The inset is 5/30 of the cell width on every side: a 30 px cell gives a 20×20 icon and a
        // 60 px cell a 40×40 icon. Only the width is used, so tall cells get the same inset
        // vertically.
        float inset = cellRect.Size.X * (IconInsetPx / ReferenceCellSize);
        Vector2 tl = cellRect.Position + Vector2.One * inset;
        Vector2 size = cellRect.Size - Vector2.One * inset * 2f;
        return new Rect2(tl, size);
    }
}
