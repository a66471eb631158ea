/*
 * Lazily loads the gold currency icon from the project bundle, keeps it in a static field, and
 * reloads it if that texture was freed; returns null when the resource is absent.
 */
using Godot;

namespace BeldeVex.Images;

/// <summary>Иконки без сервера: нет в <c>user://client/cache/flash/dressing/badges</c>, но есть в bundle.</summary>
public static class BundledCurrencyIcons
{
    public const string GoldResource = "res://assets/ui/currency/currency_0.png";
    public const uint GoldId = 0;

    private static Texture2D? _gold;

    public static Texture2D? GetGold()
    {
        if (_gold != null && GodotObject.IsInstanceValid(_gold))
            return _gold;

        if (!ResourceLoader.Exists(GoldResource)) return null;
        _gold = ResourceLoader.Load<Texture2D>(GoldResource);
        return _gold;
    }
}
