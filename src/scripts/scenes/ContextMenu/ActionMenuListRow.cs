/*
 * A list row control for a RadialMenuItem that raises Pressed on a click or tap. A mouse or touch
 * press records a global start point and switches to the pressed style. The release restores the
 * resting style and fires Pressed only if a press was recorded here, the release is within 8
 * pixels of it, and the release is inside the row. ApplyHover lets other code set the hover or
 * pressed look directly.
 */
using System;
using Godot;
using Radial = BeldeVex.Scenes.Radial;

namespace BeldeVex.Scenes.ContextMenu;

/// <summary>
/// Action menu list row: icon + caption with the same portrait inset chrome as
/// <see cref="ActionMenuInlineButton"/>, but click-safe when it lives inside a
/// ScrollContainer: a press only counts when the release stays close to where
/// the press started, so a scroll drag over the row does not trigger it.
/// </summary>
public partial class ActionMenuListRow : PanelContainer
{
    /// <summary>
    /// Subscribers are optional; with none, a qualifying release only restyles the row.
    /// </summary>
    public event Action? Pressed;

    private Vector2 _pressGlobal;
    /// <summary>
    /// Set on press and cleared on every release, so a release whose press did not start on this
    /// row cannot fire.
    /// </summary>
    private bool _pressed;

    public ActionMenuListRow(Radial.RadialMenuItem item)
    {
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(0, ActionMenuTheme.ListRowHeight);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        ActionMenuRowLayout.ApplyRowStyle(this, hovered: false, pressed: false);

        // Uses the item's Hint as the caption, falling back to its IconId when Hint is null.
        AddChild(ActionMenuRowLayout.BuildIconCaptionRow(item.IconId, item.Hint ?? item.IconId));
        GuiInput += OnGuiInput;
    }

    public void ApplyHover(bool hovered, bool pressed)
    {
        ActionMenuRowLayout.ApplyRowStyle(this, hovered, pressed);
    }

    private void OnGuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mb:
                _pressed = true;
                _pressGlobal = mb.GlobalPosition;
                ActionMenuRowLayout.ApplyRowStyle(this, hovered: false, pressed: true);
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mbUp:
                ActionMenuRowLayout.ApplyRowStyle(this, hovered: false, pressed: false);
                if (_pressed
                    && mbUp.GlobalPosition.DistanceTo(_pressGlobal) <= 8f
                    && GetGlobalRect().HasPoint(mbUp.GlobalPosition))
                {
                    Pressed?.Invoke();
                }
                _pressed = false;
                break;
            case InputEventScreenTouch st:
                if (st.Pressed)
                {
                    _pressed = true;
                    // Touch positions are converted with GetGlobalTransformWithCanvas, so the
                    // stored press point and the release point are compared in the same space.
                    _pressGlobal = GetGlobalTransformWithCanvas() * st.Position;
                    ActionMenuRowLayout.ApplyRowStyle(this, hovered: false, pressed: true);
                }
                else
                {
                    Vector2 releaseGlobal = GetGlobalTransformWithCanvas() * st.Position;
                    ActionMenuRowLayout.ApplyRowStyle(this, hovered: false, pressed: false);
                    if (_pressed
                        && releaseGlobal.DistanceTo(_pressGlobal) <= 8f
                        && GetGlobalRect().HasPoint(releaseGlobal))
                    {
                        Pressed?.Invoke();
                    }
                    _pressed = false;
                }
                break;
        }
    }
}
