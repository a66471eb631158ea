/*
 * Canvas layer that starts hidden and draws above lower-numbered layers.
 */
using Godot;


namespace BeldeVex.Autoload
{
    public partial class GlobalImageLoadProgressBar : CanvasLayer
    {
        public override void _Ready()
        {
            this.Layer = 100;
            this.Visible = false;
        }
    }
}
