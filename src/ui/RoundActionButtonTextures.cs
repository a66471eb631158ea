/*
 * Lazily loads the three round-button background images (normal, hover, pressed) from one folder;
 * each is loaded on first access and then reused.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Round-кнопки: база, наведение, нажата.</summary>
public static class RoundActionButtonTextures
{
    private const string BasePath = "res://assets/ui/buttons/round/";
    private static Texture2D? _normal;
    private static Texture2D? _hover;
    private static Texture2D? _pressed;

    public static Texture2D Normal => _normal ??= GD.Load<Texture2D>(BasePath + "normal.png");
    public static Texture2D Hover => _hover ??= GD.Load<Texture2D>(BasePath + "hover.png");
    public static Texture2D Pressed => _pressed ??= GD.Load<Texture2D>(BasePath + "pressed.png");
}
