/*
 * Draws the outer edge of a radial menu from a stored center and layout: an arc over the layout's
 * sweep at its outer boundary radius, and, for layouts that are not a full circle, a straight
 * vertical line closing the half. Nothing is drawn until SetLayout has been called, and each call
 * queues a redraw.
 */
using BeldeVex.Autoload;
using Godot;

using Godot.Collections;
using BeldeVex.Domain;
namespace BeldeVex.Scenes.Radial
{
    /// <summary>Outer boundary ring of a radial menu (arc plus diameter for semicircles).</summary>
    public partial class RadialBoundaryRing : Control
    {
        private Vector2 _center;
        private RadialLayout _layout;
        /// <summary>
        /// Set only by SetLayout; until then _Draw returns at once.
        /// </summary>
        private bool _hasLayout;

        public void SetLayout(Vector2 centerLocal, RadialLayout layout)
        {
            _center = centerLocal;
            _layout = layout;
            _hasLayout = true;
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (!_hasLayout)
            {
                return;
            }

            RadialLayout layout = _layout;
            float outerR = layout.OuterBoundaryRadius;
            float a0 = layout.StartAngle;
            float a1 = layout.StartAngle + layout.SweepAngle;

            // The arc uses 96 points and is antialiased, spanning StartAngle to StartAngle plus
            // SweepAngle.
            DrawArc(
                _center,
                outerR,
                a0,
                a1,
                96,
                RadialMenuTheme.BoundaryRing,
                RadialMenuTheme.BoundaryRingWidth,
                true);

            if (layout.Kind != RadialLayoutKind.FullCircle)
            {
                float diameterR = RadialMenuTheme.SectorInnerRadius;
                // For SemiCircleRight the line runs from −π/2 (up, as Godot's y grows downward) to
                // +π/2; other half layouts swap the ends. Its length is twice SectorInnerRadius,
                // not the outer radius.
                float angle0 = layout.Kind == RadialLayoutKind.SemiCircleRight
                    ? -Mathf.Pi * 0.5f
                    : Mathf.Pi * 0.5f;
                float angle1 = layout.Kind == RadialLayoutKind.SemiCircleRight
                    ? Mathf.Pi * 0.5f
                    : -Mathf.Pi * 0.5f;
                Vector2 top = _center + new Vector2(Mathf.Cos(angle0), Mathf.Sin(angle0)) * diameterR;
                Vector2 bottom = _center + new Vector2(Mathf.Cos(angle1), Mathf.Sin(angle1)) * diameterR;
                DrawLine(top, bottom, RadialMenuTheme.BoundaryRing, RadialMenuTheme.BoundaryRingWidth, true);
            }
        }
    }
}
