/*
 * Draws an empty group slot: an empty card frame with a plus icon centred on it, sized from a
 * scale factor. ApplyScale stores the scale, sets the minimum and current size, and asks for a
 * redraw. _Ready applies the stored scale again, so a scale set before the node is ready still
 * takes effect.
 */
using Godot;
using BeldeVex.Scenes;

namespace BeldeVex.UI;

/// <summary>Empty group slot: empty card frame with a plus icon.</summary>
public partial class V6EmptyGroupSlot : Control
{
    private const int FrameMargin = 14;
    private const float PlusSize = 28f;

    private float _scale = 1f;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ApplyScale(_scale);
    }

    public void ApplyScale(float scale)
    {
        // Clamping to 0.01 keeps the slot size and plus size above zero for zero or negative
        // input.
        _scale = Mathf.Max(0.01f, scale);
        var size = new Vector2(
            Mathf.Round(75f * _scale),
            NearbyEntityCard.LayoutHeight(_scale));
        CustomMinimumSize = size;
        Size = size;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The 14-pixel frame margins stay the same at every scale; only the frame rectangle and
        // the plus icon scale.
        V6NinePatch.Draw(
            this,
            V6Ui.CardEmpty,
            V6Ui.CardFrameDest(new Rect2(Vector2.Zero, Size)),
            FrameMargin,
            FrameMargin,
            FrameMargin,
            FrameMargin,
            tileCenter: false);

        float plusSize = Mathf.Round(PlusSize * _scale);
        // For example, at scale 2 the plus is 56 pixels, and a slot 150 wide places it at x = 47.
        Vector2 plusPos = new((Size.X - plusSize) * 0.5f, (Size.Y - plusSize) * 0.5f);
        DrawTextureRect(V6Ui.IconPlus, new Rect2(plusPos, new Vector2(plusSize, plusSize)), tile: false);
    }
}
