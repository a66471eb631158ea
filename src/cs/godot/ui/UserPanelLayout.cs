/*
 * Holds the design measurements of the user panel art and turns a panel height into a scale factor
 * and pixel widths for its caps. Every width comes from the design width times height /
 * DesignHeight.
 */
using Godot;

namespace BeldeVex.UI;

public static class UserPanelLayout
{
    public const float DesignHeight = 331f;
    public const float PlayerLeftCapDesignWidth = 45f;
    public const float PlayerRightCapDesignWidth = 367f;
    public const float EnemyLeftCapDesignWidth = 367f;
    public const float EnemyRightCapDesignWidth = 45f;
    public const float TileDesignWidth = 814f;
    /// <summary>Overlap at cap/tile seams.</summary>
    public const float SeamOverlapPx = 1f;

    public static float GetScale(float panelHeight)
    {
        // A height of zero, a negative height or NaN fails the comparison and gives scale 1; for
        // example, height 198.6 gives 0.6.
        return !(panelHeight > 0) ? 1f : panelHeight / DesignHeight;
    }

    public static int LeftCapWidthAt(UserPanelStyle style, float scale)
    {
        // For example, at scale 0.6 a 45-wide cap becomes 27 pixels; the result is never negative.
        return Mathf.Max(0, Mathf.RoundToInt(style.LeftCapDesignWidth * scale));
    }

    public static int RightCapWidthAt(UserPanelStyle style, float scale)
    {
        return Mathf.Max(0, Mathf.RoundToInt(style.RightCapDesignWidth * scale));
    }
}
