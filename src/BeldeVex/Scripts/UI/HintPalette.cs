/*
 * Fixed hint-card colors, built from 0–255 channel values with Color8 and held in static readonly
 * fields, so each is created once and cannot be reassigned.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Colors used on hint cards; <see cref="Background"/> is the paper tone.
/// </summary>
public static class HintPalette
{
    public static readonly Color Background = Color.Color8(223, 222, 201);
    /// <summary>
    /// Default color for HintSpan and HintPiece, and for AddText and AddIconText when no color is
    /// given.
    /// </summary>
    public static readonly Color Text = Colors.Black;
    public static readonly Color Description = Color.Color8(32, 32, 32);
    public static readonly Color Secondary = Color.Color8(80, 80, 80);
    public static readonly Color Navy = Color.Color8(0, 0, 128);
    /// <summary>
    /// AddStars paints the right-hand value of a star row in this color.
    /// </summary>
    public static readonly Color Gold = Color.Color8(112, 64, 0);
    public static readonly Color Physical = Color.Color8(80, 24, 0);
    public static readonly Color Magic = Color.Color8(0, 0, 255);
    public static readonly Color Bad = Color.Color8(255, 0, 0);
    public static readonly Color Olive = Color.Color8(128, 128, 0);
    public static readonly Color Requirement = Color.Color8(128, 0, 0);
    public static readonly Color Good = Color.Color8(0, 128, 0);
    public static readonly Color QualityPurple = Color.Color8(128, 0, 128);
    public static readonly Color QualityFour = Color.Color8(160, 112, 0);
    public static readonly Color Separator = Color.Color8(128, 128, 128);
    public static readonly Color ShopSell = Color.Color8(96, 0, 96);
    public static readonly Color ShopBuy = Color.Color8(0, 80, 0);
    public static readonly Color ShopLimit = Color.Color8(0, 88, 128);
}
