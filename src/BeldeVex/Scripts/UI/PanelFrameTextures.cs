/*
 * Loads the nine pan_*.jpg frame slices from one assets folder, each on first access to its
 * property. The textures are kept in static fields, so PanelFramePainter reuses one texture per
 * slice across all paints.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 3x3 perimeter tiles for ornate panel chrome (pan_*.jpg).
/// Corners, edges, and center are used as border-image slices with seam overlap.
/// </summary>
public static class PanelFrameTextures
{
    /// <summary>
    /// Each slice file name is appended to this folder path.
    /// </summary>
    private const string BasePath = "res://assets/ui/panels/";

    private static Texture2D _topLeft;
    private static Texture2D _topTile;
    private static Texture2D _topRight;
    private static Texture2D _leftTile;
    private static Texture2D _center;
    private static Texture2D _rightTile;
    private static Texture2D _bottomLeft;
    private static Texture2D _bottomTile;
    private static Texture2D _bottomRight;

    /// <summary>
    /// Each getter loads only when its field is null. If GD.Load yields null, the field stays null
    /// and the next access tries again.
    /// </summary>
    public static Texture2D TopLeft => _topLeft ?? (_topLeft = Load("pan_top_left.jpg"));
    public static Texture2D TopTile => _topTile ?? (_topTile = Load("pan_top_tile.jpg"));
    public static Texture2D TopRight => _topRight ?? (_topRight = Load("pan_top_right.jpg"));
    public static Texture2D LeftTile => _leftTile ?? (_leftTile = Load("pan_left_tile.jpg"));
    public static Texture2D Center => _center ?? (_center = Load("pan_center.jpg"));
    public static Texture2D RightTile => _rightTile ?? (_rightTile = Load("pan_right_tile.jpg"));
    public static Texture2D BottomLeft => _bottomLeft ?? (_bottomLeft = Load("pan_bottom_left.jpg"));
    public static Texture2D BottomTile => _bottomTile ?? (_bottomTile = Load("pan_bottom_tile.jpg"));
    public static Texture2D BottomRight => _bottomRight ?? (_bottomRight = Load("pan_bottom_right.jpg"));

    private static Texture2D Load(string fileName)
        => GD.Load<Texture2D>(BasePath + fileName);
}
