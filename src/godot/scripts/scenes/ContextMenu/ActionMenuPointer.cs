/*
 * Draws the small triangular pointer that links the action menu panel to its anchor. Configure
 * stores the side and horizontal anchor, sets the size and requests a redraw; _Draw builds the
 * triangle from that stored state.
 */
using Godot;

namespace BeldeVex.Scenes.ContextMenu;

public partial class ActionMenuPointer : Control
{
    private ActionMenuAnchorSide _side;
    private float _anchorX;

    public void Configure(ActionMenuAnchorSide side, float anchorXLocal, float panelWidth)
    {
        _side = side;
        // The 12-pixel inset keeps the triangle's tip away from the panel's corners. For example,
        // panelWidth 300 with an anchor of 5 draws the tip at 12.
        _anchorX = Mathf.Clamp(anchorXLocal, 12f, panelWidth - 12f);
        CustomMinimumSize = new Vector2(panelWidth, ActionMenuTheme.PointerSize + 2f);
        Size = CustomMinimumSize;
        QueueRedraw();
    }

    public override void _Draw()
    {
        float size = ActionMenuTheme.PointerSize;
        float half = size * 0.5f;
        float x = _anchorX;

        // Below puts the base on the top edge and the apex at the bottom; the other side flips the
        // shape. The 1-pixel offsets fit inside the extra 2 pixels of height set in Configure.
        Vector2[] tri = _side == ActionMenuAnchorSide.Below
            ? new[]
            {
                new Vector2(x - half, 1f),
                new Vector2(x + half, 1f),
                new Vector2(x, size + 1f),
            }
            : new[]
            {
                new Vector2(x - half, size + 1f),
                new Vector2(x + half, size + 1f),
                new Vector2(x, 1f),
            };

        DrawColoredPolygon(tri, ActionMenuTheme.PanelFill);
        // The three points form an open polyline, so only the two slanted sides get the border
        // line.
        DrawPolyline(tri, ActionMenuTheme.PanelBorder, 1f, antialiased: true);
    }

}
