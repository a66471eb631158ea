/*
 * Draws a three-part plate (a left cap, a tiled middle strip and a right cap), each a TextureRect
 * child that ignores the mouse. _Ready creates the children and assigns their textures from
 * InventoryBagFooterTextures. The owner then calls LayoutPlate with the full size, which pins the
 * caps to both ends and stretches the middle between them. LayoutPlate does nothing before the
 * node is ready, so it has to be called after _Ready.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Серая плашка под мешком (левая | центр | правая).
/// </summary>
public partial class InventoryBagFooterBackdrop : Control
{
    private TextureRect _leftCap;
    private TextureRect _centerTile;
    private TextureRect _rightCap;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;

        _leftCap = CreateCapRect();
        _centerTile = CreateCenterRect();
        _rightCap = CreateCapRect();

        AddChild(_leftCap);
        AddChild(_centerTile);
        AddChild(_rightCap);

        _leftCap.Texture = InventoryBagFooterTextures.Left;
        _centerTile.Texture = InventoryBagFooterTextures.Center;
        _rightCap.Texture = InventoryBagFooterTextures.Right;
        _centerTile.TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled;
    }

    /// <summary>Полная ширина и высота плашки на экране.</summary>
    public void LayoutPlate(float width, float height)
    {
        // If the size is 1 or less, the method returns early and the previous layout stays in
        // place.
        if (!IsNodeReady() || width <= 1f || height <= 1f)
            return;

        // Ширина торцевой дуги.
        const int plateCap = 10;

        Size = new Vector2(width, height);
        Position = Vector2.Zero;

        _leftCap.Position = Vector2.Zero;
        _leftCap.Size = new Vector2(plateCap, height);

        _rightCap.Position = new Vector2(width - plateCap, 0f);
        _rightCap.Size = new Vector2(plateCap, height);

        // For example, a width of 100 puts 10-wide caps at 0 and 90 and an 80-wide strip at 10. A
        // width of 15 gives -5, which is clamped to 0, and the strip is hidden.
        float centerWidth = width - plateCap * 2f;
        _centerTile.Position = new Vector2(plateCap, 0f);
        _centerTile.Size = new Vector2(Mathf.Max(0f, centerWidth), height);
        _centerTile.Visible = centerWidth > 0.5f;
    }

    private static TextureRect CreateCapRect()
    {
        return new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale
        };
    }

    /// <summary>Серая полоса — текстура повторяется по ширине.</summary>
    private static TextureRect CreateCenterRect()
    {
        return new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Tile
        };
    }
}
