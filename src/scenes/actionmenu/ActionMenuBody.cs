/*
 * Builds the body of an action menu as a vertical list of rows, one per menu item, and reports
 * clicks through ItemPressed as the item's index plus a flag for the secondary half of a dual row.
 * Items flagged as dual get a two-button row and all others a single list row, each sized to the
 * given content width. When the estimated list height exceeds the optional maximum, the list is
 * wrapped in a drag-pan scroll area of that height. MeasurePreferredSize rebuilds the body and
 * then fixes this control's size from the same height estimate.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Scenes.Radial;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes.ContextMenu
{
    public partial class ActionMenuBody : Control
    {
        /// <summary>
        /// Holds the rows created by the latest Build; ClearRows empties it before each rebuild.
        /// </summary>
        private readonly List<Control> _rows = new();

        /// <summary>
        /// The int is the item's position in the list given to Build; the bool is true only when
        /// the secondary half of a dual row was pressed.
        /// </summary>
        public event Action<int, bool> ItemPressed;

        public void Build(
            IReadOnlyList<RadialMenuItem> items,
            float contentWidth,
            float? maxBodyHeight = null)
        {
            // Each Build replaces any earlier content instead of appending to it, since every
            // existing child is queued for freeing first.
            ClearRows();

            VBoxContainer list = new()
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkBegin,
            };
            list.AddThemeConstantOverride("separation", ActionMenuTheme.ItemSeparation);

            for (int i = 0; i < items.Count; i++)
            {
                RadialMenuItem item = items[i];
                // Copied per iteration because a C# for-loop variable is shared by all closures,
                // so lambdas capturing i would all see the final count.
                int index = i;
                Control row;
                if (item.IsDualRow)
                {
                    ActionMenuDualButtonRow dual = new(item)
                    {
                        CustomMinimumSize = new Vector2(contentWidth, ActionMenuTheme.ListRowHeight),
                        SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    };
                    dual.Pressed += secondary => OnDualRowPressed(index, secondary);
                    row = dual;
                }
                else
                {
                    ActionMenuListRow listRow = new(item)
                    {
                        CustomMinimumSize = new Vector2(contentWidth, ActionMenuTheme.ListRowHeight),
                        SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    };
                    listRow.Pressed += () => OnRowPressed(index);
                    row = listRow;
                }

                list.AddChild(row);
                _rows.Add(row);
            }

            float listHeight = ActionMenuLayout.EstimateBodyHeight(items.Count);
            // The 0.5 tolerance ignores rounding: with a max of 300, an estimate of 300.3 stays
            // unscrolled while 300.6 scrolls.
            if (maxBodyHeight.HasValue && listHeight > maxBodyHeight.Value + 0.5f)
            {
                DragPanScroll scroll = new()
                {
                    Name = "BodyScroll",
                    CustomMinimumSize = new Vector2(contentWidth, maxBodyHeight.Value),
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    PanOverChildContent = true,
                    ShowScrollbar = true,
                    FitParentWidth = true,
                };
                scroll.AddChild(list);
                AddChild(scroll);
            }
            else
            {
                AddChild(list);
            }
        }

        /// <summary>Size this control to its fixed-width list rows and return it for the shell.</summary>
        public Vector2 MeasurePreferredSize(
            IReadOnlyList<RadialMenuItem> items,
            float contentWidth,
            float? maxBodyHeight = null)
        {
            Build(items, contentWidth, maxBodyHeight);
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            SizeFlagsVertical = SizeFlags.ShrinkBegin;
            // Height comes from the item count and the optional maximum rather than from measuring
            // the new rows, so it is known before the rows are laid out.
            float height = ActionMenuLayout.EstimateBodyHeight(items.Count, maxBodyHeight);
            Vector2 preferred = new(contentWidth, height);
            CustomMinimumSize = preferred;
            Size = preferred;
            return preferred;
        }

        private void OnRowPressed(int index) => ItemPressed?.Invoke(index, false);
        private void OnDualRowPressed(int index, bool secondary) => ItemPressed?.Invoke(index, secondary);

        private void ClearRows()
        {
            _rows.Clear();
            // Frees every child, including the scroll or list wrapper, not just the rows;
            // QueueFree removes them at the end of the frame.
            foreach (Node child in GetChildren())
                (child as Node)?.QueueFree();
        }
    }
}
