/*
 * Lazily loads and caches the world map button textures from one folder, each property calling
 * GD.Load on its first read and returning the stored texture afterwards.
 */
using Godot;

namespace BeldeVex.UI;

public static class WorldMapButtonTextures
{
    private const string BasePath = "res://assets/ui/map/";

    private static Texture2D _plus;
    private static Texture2D _minus;
    private static Texture2D _up;
    private static Texture2D _down;
    private static Texture2D _removePath;
    private static Texture2D _go;
    private static Texture2D _stop;

    /// <summary>
    /// The ??= operator assigns only while the field is null, so a load that yields null is retried
    /// on the next read.
    /// </summary>
    public static Texture2D Plus => _plus ??= GD.Load<Texture2D>(BasePath + "plus.png");
    public static Texture2D Minus => _minus ??= GD.Load<Texture2D>(BasePath + "minus.png");
    public static Texture2D Up => _up ??= GD.Load<Texture2D>(BasePath + "up.png");
    public static Texture2D Down => _down ??= GD.Load<Texture2D>(BasePath + "down.png");
    public static Texture2D RemovePath => _removePath ??= GD.Load<Texture2D>(BasePath + "remove_path.png");
    public static Texture2D Go => _go ??= GD.Load<Texture2D>(BasePath + "go.png");
    public static Texture2D Stop => _stop ??= GD.Load<Texture2D>(BasePath + "stop.png");
}
