/*
 * Draws a shadowed red circle with a white diagonal cross, scaled to the control's size, while
 * letting clicks pass through.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Красный круг с белым крестом для панели быстрого доступа.
/// </summary>
public partial class QuickAccessClearBadge : Control
{
    public override void _Ready()
    {
        // Клик должен попадать в кнопку под бейджем
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;
    }

    public override void _Draw()
    {
        // A control with zero size draws nothing.
        if (Size.X <= 0f || Size.Y <= 0f)
            return;
        Vector2 center = Size * 0.5f;
        // On a 40×40 control, r is 16.8. The shadow circle of 17.8 is drawn first, so it shows as
        // a 1px rim beneath the fill.
        float r = Mathf.Min(Size.X, Size.Y) * 0.42f;
        Color fill = new Color(0.86f, 0.2f, 0.22f);
        Color shadow = new Color(0f, 0f, 0f, 0.35f);
        DrawCircle(center, r + 1f, shadow);
        DrawCircle(center, r, fill);
        float arm = r * 0.42f;
        Color white = new Color(1f, 1f, 1f, 0.95f);
        // With r 16.8, arms span 7.056 and the stroke is 4.7px thick. Small badges keep a 2px
        // minimum.
        float thick = Mathf.Max(2f, r * 0.28f);
        DrawLine(
            center + new Vector2(-arm, -arm),
            center + new Vector2(arm, arm),
            white,
            thick,
            true
        );
        DrawLine(
            center + new Vector2(arm, -arm),
            center + new Vector2(-arm, arm),
            white,
            thick,
            true
        );
    }
}
