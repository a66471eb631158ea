/*
 * Draws a nine-patch border over its parent Control, picking the texture by an EntityCardHighlight
 * state. Apply stores the state, sizes the frame to the parent and queues a redraw. _Draw then
 * chooses the texture and passes it to V6NinePatch.Draw.
 */
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI
{
    public partial class EntityCardHighlightFrame : Control
    {
        /// <summary>
        /// Starts at the enum's default value, so a first Apply with that value returns early and
        /// does not size the frame.
        /// </summary>
        private EntityCardHighlight _highlight;

        public override void _Ready()
        {
            // Ignoring the mouse lets clicks pass through to the card beneath.
            MouseFilter  = MouseFilterEnum.Ignore;
            TextureFilter = TextureFilterEnum.Linear;
            Visible = true;
            Resized += OnResized;
        }

        private void OnResized()
        {
            QueueRedraw();
        }

        public void Apply(EntityCardHighlight highlight)
        {
            if (_highlight == highlight) return;
            _highlight = highlight;
            Visible = true;
            SyncToParent();
            QueueRedraw();
        }

        public void SyncToParent()
        {
            if (GetParent() is not Control parent) return;
            Position = Vector2.Zero;
            Size = ResolveParentSize(parent);
        }

        public override void _Draw()
        {
            Vector2 size = Size;
            // Before layout gives this control a size, the parent's size is used instead.
            if (size.X < 1f || size.Y < 1f)
                size = ResolveParentSize(GetParent() as Control);
            if (size.X < 1f || size.Y < 1f) return;

            // Selected and AttackTarget share one texture; any unlisted state gets CardNormal.
            Texture2D border = _highlight switch {
                EntityCardHighlight.Selected       => V6Ui.CardTarget,
                EntityCardHighlight.AttackTarget   => V6Ui.CardTarget,
                EntityCardHighlight.AttackingPlayer => V6Ui.CardAlly,
                _                                  => V6Ui.CardNormal,
            };
            V6NinePatch.Draw(this, border, V6Ui.CardFrameDest(new Rect2(Vector2.Zero, size)),
                14, 14, 14, 14, false);
        }

        private static Vector2 ResolveParentSize(Control? parent)
        {
            if (parent == null) return Vector2.Zero;
            // The parent's custom minimum size wins over its current size, and a size counts only
            // when both axes are at least 1.
            if (parent.CustomMinimumSize.X >= 1f && parent.CustomMinimumSize.Y >= 1f)
                return parent.CustomMinimumSize;
            if (parent.Size.X >= 1f && parent.Size.Y >= 1f)
                return parent.Size;
            return Vector2.Zero;
        }
    }
}
