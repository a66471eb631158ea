/*
 * Provides the normal, hover and pressed close-button textures. Each is loaded from the panels
 * folder on first access and cached in a static field for later calls.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Sprite-only UFO close button art from the reference UI (c_header_close*.png).</summary>
public static class PanelHeaderCloseTextures
{
    private const string BasePath = "res://assets/ui/panels/";

    private static Texture2D _normal;
    private static Texture2D _hover;
    private static Texture2D _pressed;

    /// <summary>
    /// A null load result is not cached, so it is retried next time.
    /// </summary>
    public static Texture2D Normal => _normal ?? (_normal = Load("c_header_close.png"));
    public static Texture2D Hover => _hover ?? (_hover = Load("c_header_close-HOVER.png"));
    public static Texture2D Pressed => _pressed ?? (_pressed = Load("c_header_close-PUSH.png"));

    private static Texture2D Load(string fileName)
        => GD.Load<Texture2D>(BasePath + fileName);
}
