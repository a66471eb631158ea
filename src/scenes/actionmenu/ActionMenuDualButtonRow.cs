/*
 * Lays out one menu item as two equal-width inline buttons side by side, for the primary and
 * secondary actions. Pressing either half raises Pressed with false for the primary button or true
 * for the secondary button.
 */
using System;
using BeldeVex.Scenes.Radial;
using Godot;

namespace BeldeVex.Scenes.ContextMenu
{
    public partial class ActionMenuDualButtonRow : HBoxContainer
    {
        public ActionMenuDualButtonRow(RadialMenuItem item)
        {
            // The container itself takes no mouse input; clicks are handled by the two buttons.
            MouseFilter = MouseFilterEnum.Ignore;
            CustomMinimumSize = new Vector2(0f, ActionMenuTheme.ListRowHeight);
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            SizeFlagsVertical = SizeFlags.ShrinkBegin;
            AddThemeConstantOverride("separation", ActionMenuTheme.ItemSeparation);

            // The primary caption falls back to the icon id when the item has no hint.
            AddHalf(item.IconId, item.Hint ?? item.IconId, secondary: false);
            // The secondary half reuses the primary icon when it has none of its own and shows an
            // empty caption when it has no hint.
            AddHalf(
                item.SecondaryIconId ?? item.IconId,
                item.SecondaryHint ?? "",
                secondary: true);
        }

        public event Action<bool> Pressed;

        private void AddHalf(string iconId, string caption, bool secondary)
        {
            // Both halves expand with stretch ratio 1, so they split the row width evenly.
            ActionMenuInlineButton button = new(iconId, caption, () => Pressed?.Invoke(secondary))
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
                SizeFlagsStretchRatio = 1f,
            };
            AddChild(button);
        }
    }
}
