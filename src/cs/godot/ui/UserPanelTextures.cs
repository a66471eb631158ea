/*
 * Loads and caches the user panel textures from one resource folder. Each property loads its file
 * on first read and keeps the result, so later reads reuse the same texture.
 */
using Godot;

namespace BeldeVex.UI;

public static class UserPanelTextures
{
    private const string BasePath = "res://assets/ui/user_panel/";

    private static Texture2D _playerLeftCap;
    private static Texture2D _playerTile;
    private static Texture2D _playerRightCap;
    private static Texture2D _enemyLeftCap;
    private static Texture2D _enemyTile;
    private static Texture2D _enemyRightCap;
    private static Texture2D _avatarFrame;

    /// <summary>
    /// Because ??= runs again whenever the cached field is still null, a file that fails to load is
    /// tried again on each read.
    /// </summary>
    public static Texture2D PlayerLeftCap => _playerLeftCap ??= Load("user_panel_07.png");
    public static Texture2D PlayerTile => _playerTile ??= Load("user_panel_08.png");
    public static Texture2D PlayerRightCap => _playerRightCap ??= Load("user_panel_09.png");
    public static Texture2D EnemyLeftCap => _enemyLeftCap ??= Load("user_panel_09e.png");
    public static Texture2D EnemyTile => _enemyTile ??= Load("user_panel_08e.png");
    public static Texture2D EnemyRightCap => _enemyRightCap ??= Load("user_panel_07e.png");
    public static Texture2D AvatarFrame => _avatarFrame ??= Load("avatar.png");

    /// <summary>
    /// The file name is appended straight to BasePath, so names must be relative to that folder.
    /// </summary>
    private static Texture2D Load(string fileName) => GD.Load<Texture2D>(BasePath + fileName);
}
