using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Bundles the three textures of one panel look with the design widths of its caps; these widths
/// drive the scaled cap sizes in UserPanelLayout.
/// </summary>
public readonly struct UserPanelStyle
{
    public Texture2D LeftCap { get; init; }
    public Texture2D Tile { get; init; }
    public Texture2D RightCap { get; init; }
    public float LeftCapDesignWidth { get; init; }
    public float RightCapDesignWidth { get; init; }
}

public static class UserPanelStyles
{
    /// <summary>
    /// Enemy gets its own textures and mirrored widths: a wide 367 left cap and a narrow 45 right
    /// cap. Every other value, Player included, falls to the player set. Reading the texture
    /// properties here triggers their lazy load on the first call.
    /// </summary>
    public static UserPanelStyle Get(UserPanelVariant variant)
    {
        return variant switch
        {
            UserPanelVariant.Enemy => new UserPanelStyle
            {
                LeftCap = UserPanelTextures.EnemyLeftCap,
                Tile = UserPanelTextures.EnemyTile,
                RightCap = UserPanelTextures.EnemyRightCap,
                LeftCapDesignWidth = UserPanelLayout.EnemyLeftCapDesignWidth,
                RightCapDesignWidth = UserPanelLayout.EnemyRightCapDesignWidth,
            },
            _ => new UserPanelStyle
            {
                LeftCap = UserPanelTextures.PlayerLeftCap,
                Tile = UserPanelTextures.PlayerTile,
                RightCap = UserPanelTextures.PlayerRightCap,
                LeftCapDesignWidth = UserPanelLayout.PlayerLeftCapDesignWidth,
                RightCapDesignWidth = UserPanelLayout.PlayerRightCapDesignWidth,
            },
        };
    }
}
