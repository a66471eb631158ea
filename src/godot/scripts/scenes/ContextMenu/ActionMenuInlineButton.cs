/*
 * Builds a fixed-height panel that shows an icon and caption in the dual-half style and runs a
 * callback on click or tap. The constructor applies the resting style and adds the content row.
 * GuiInput then switches to the pressed style on a left-button or touch press and restores the
 * resting style on release. The callback runs only if the release lands inside the button's
 * rectangle.
 */
using System;
using Godot;
using Radial = BeldeVex.Scenes.Radial;

namespace BeldeVex.Scenes.ContextMenu;

/// <summary>
/// Dual-half icon + caption button (same visual chrome as paired editor share halves).
/// </summary>
internal partial class ActionMenuInlineButton : PanelContainer
{
    private readonly Action _onPressed;

    public ActionMenuInlineButton(string iconId, string caption, Action onPressed)
    {
        _onPressed = onPressed;
        // Stop makes this panel receive and consume pointer events. The child row ignores them, so
        // clicks over the icon or caption still land here.
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(0f, ActionMenuTheme.ListRowHeight);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        ActionMenuRowLayout.ApplyDualHalfRowStyle(this, hovered: false, pressed: false);

        HBoxContainer stack = ActionMenuRowLayout.BuildDualHalfRow(iconId, caption);
        stack.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        stack.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        stack.SizeFlagsVertical = SizeFlags.ExpandFill;
        AddChild(stack);

        GuiInput += OnGuiInput;
    }

    private void OnGuiInput(InputEvent @event)
    {
        // Press and release are handled independently: no press position is stored, so a release
        // inside the rectangle fires the callback even after the pointer has moved. AcceptEvent
        // keeps the event from reaching controls behind the button.
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
        {
            ActionMenuRowLayout.ApplyDualHalfRowStyle(this, hovered: false, pressed: true);
            AcceptEvent();
        }
        else if (@event is InputEventMouseButton mbUp && mbUp.ButtonIndex == MouseButton.Left && !mbUp.Pressed)
        {
            ActionMenuRowLayout.ApplyDualHalfRowStyle(this, hovered: false, pressed: false);
            if (GetGlobalRect().HasPoint(mbUp.GlobalPosition))
                _onPressed();
            AcceptEvent();
        }
        else if (@event is InputEventScreenTouch st)
        {
            if (st.Pressed)
            {
                ActionMenuRowLayout.ApplyDualHalfRowStyle(this, hovered: false, pressed: true);
                AcceptEvent();
            }
            else
            {
                ActionMenuRowLayout.ApplyDualHalfRowStyle(this, hovered: false, pressed: false);
                if (GetGlobalRect().HasPoint(st.Position))
                    _onPressed();
                AcceptEvent();
            }
        }
    }
}
