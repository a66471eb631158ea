/*
 * Control that fills its whole area with the dark V6Ui panel.
 */
using Godot;

namespace BeldeVex.UI;

public partial class V6DarkBand : Control
{
    public override void _Draw()
    {
        V6Ui.DrawPanel(this, V6Ui.PanelDark, Size, tileCenter: true);
    }
}
