/*
 * Loads the footer and icon textures from one resource folder the first time each is read, then
 * keeps them in static fields for later reads. A missing file logs a warning and returns null. The
 * ??= operator does not store null, so every later read checks the file again and warns again.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Текстуры футера панели мешка (серая дуга + иконки ведро/корзина).</summary>
public static class InventoryBagFooterTextures
{
    private const string BasePath = "res://assets/ui/inventory/";

    private static Texture2D _left;
    private static Texture2D _center;
    private static Texture2D _right;
    private static Texture2D _weight;
    private static Texture2D _dropIcon;
    private static Texture2D _trashIcon;

    public static Texture2D Left => _left ??= Load("footer_left.jpg");
    public static Texture2D Center => _center ??= Load("footer_center.jpg");
    public static Texture2D Right => _right ??= Load("footer_right.jpg");
    public static Texture2D Weight => _weight ??= Load("weight.png");
    public static Texture2D DropIcon => _dropIcon ??= Load("drop_icon.png");
    public static Texture2D TrashIcon => _trashIcon ??= Load("trash_icon.png");

    private static Texture2D Load(string fileName)
    {
        var path = BasePath + fileName;
        // Because existence is checked first, a missing file produces a warning and a null result,
        // so callers must handle null.
        if (!ResourceLoader.Exists(path))
        {
            GD.PushWarning($"InventoryBagFooter: текстура не найдена ({path}).");
            return null;
        }

        return ResourceLoader.Load<Texture2D>(path);
    }
}
