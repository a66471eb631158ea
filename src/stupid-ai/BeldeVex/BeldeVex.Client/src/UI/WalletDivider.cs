using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Thin glowing bronze divider: one line per row, with an alpha that
/// fades in and out along its height.
/// </summary>
public partial class WalletDivider : Control
{
    private static readonly Color Bronze = new Color(0.72f, 0.52f, 0.28f, 1.0f);

    public override void _Draw()
    {
        float h = Size.Y;
        if (h < 2f) return;
        for (int y = 0; y < h; y++)
        {
            float t = (float)Mathf.Sin(y / h * Mathf.Pi);
            DrawLine(new Vector2(0, y), new Vector2(Size.X, y), new Color(Bronze, t));
        }
    }
}
