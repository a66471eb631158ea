/*
 * Button that paints an icon glyph instead of text, centered and sized to 82% of its smaller side,
 * redrawn whenever it is resized. The static factory builds the close variant, styled with
 * circular flat style boxes that change fill only when pressed.
 */
using BeldeVex.Autoload;
using Godot;

using Godot.Collections;
using BeldeVex.Domain;
namespace BeldeVex.Scenes.Radial
{
    /// <summary>Button that draws a <see cref="RadialMenuIcons"/> glyph instead of text.</summary>
    public partial class RadialIconButton : Godot.Button
    {
        /// <summary>
        /// Read in _Draw; setting it does not queue a redraw by itself.
        /// </summary>
        public Color DrawColor { get; set; } = Colors.White;

        private readonly string _iconId;

        public RadialIconButton(string iconId)
        {
            _iconId = iconId;
            // Text is cleared so only the glyph shows.
            Text = "";
        }

        public override void _Notification(int what)
        {
            // Icon size and center depend on Size, so a resize must redraw.
            if ((long)what == NotificationResized)
            {
                this.QueueRedraw();
            }
        }

        public override void _Draw()
        {
            base._Draw();
            // Example: a 40×30 button gets a 24.6-pixel icon centered at (20, 15).
            float iconSize = Mathf.Min(this.Size.X, this.Size.Y) * 0.82f;
            RadialMenuIcons.Draw(this, this.Size * 0.5f, iconSize, _iconId, DrawColor);
        }

        /// <summary>Circular close button (no text).</summary>
        public static RadialIconButton CreateCloseButton()
        {
            // FocusMode None keeps the button from taking keyboard focus.
            var button = new RadialIconButton("close")
            {
                DrawColor = Colors.White,
                Flat = false,
                MouseFilter = MouseFilterEnum.Stop,
                FocusMode = FocusModeEnum.None
            };

            // Half the diameter rounds every corner into a circle for a button of that size; the
            // cast truncates, so 37 gives 18.
            int cornerRadius = (int)(RadialMenuTheme.CloseButtonDiameter * 0.5f);
            var normal = CreateCircleStyle(RadialMenuTheme.CloseFill, RadialMenuTheme.CloseBorder, cornerRadius);
            var pressed = CreateCircleStyle(RadialMenuTheme.ClosePressedFill, RadialMenuTheme.CloseBorder, cornerRadius);
            button.AddThemeStyleboxOverride("normal", normal);
            // Hover, focus and disabled reuse the normal box, so only pressing shows a different
            // fill.
            button.AddThemeStyleboxOverride("hover", normal);
            button.AddThemeStyleboxOverride("pressed", pressed);
            button.AddThemeStyleboxOverride("focus", normal);
            button.AddThemeStyleboxOverride("disabled", normal);
            return button;
        }

        private static StyleBoxFlat CreateCircleStyle(Color fill, Color border, int cornerRadius)
        {
            // Each side gets a 1-pixel border and each corner the same radius.
            return new StyleBoxFlat
            {
                BgColor = fill,
                BorderColor = border,
                BorderWidthTop = 1,
                BorderWidthBottom = 1,
                BorderWidthLeft = 1,
                BorderWidthRight = 1,
                CornerRadiusTopLeft = cornerRadius,
                CornerRadiusTopRight = cornerRadius,
                CornerRadiusBottomLeft = cornerRadius,
                CornerRadiusBottomRight = cornerRadius
            };
        }
    }
}
