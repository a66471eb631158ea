/*
 * Draws a round button with three white horizontal lines and raises Pressed when a left click or
 * touch that was pressed on the control is released inside its global rectangle. Hover, an active
 * press and the MenuOpen flag set from outside choose the background texture. Every state change
 * only queues a redraw, so _Draw reads the current fields on the next frame.
 */
using System;
using Godot;

namespace BeldeVex.UI;

public partial class HamburgerMenuButton: Control
{
    private const float LineWidth = 3.0f;
    /// <summary>
    /// Line length and gap scale with the control's size; at 72 by 72 the lines are 30.24 long and
    /// 10.08 apart.
    /// </summary>
    private const float LineLengthRatio = 0.42f;
    private const float LineGapRatio = 0.14f;

    private readonly Color _lineColor = Colors.White;
    private bool _hovered;
    private bool _pressedInside;
    private bool _menuOpen;

    public event Action? Pressed;

    public bool MenuOpen
    {
        get => _menuOpen;
        set
        {
            // Setting the same value again returns early, so no redraw is queued.
            if (_menuOpen == value) return;
            _menuOpen = value;
            UpdateVisualState();
        }
    }

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(72.0f, 72.0f);
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        MouseEntered += () => { _hovered = true; UpdateVisualState(); };
        // Leaving the control cancels any pending press, which also drops the pressed texture.
        MouseExited += () => { _hovered = false; _pressedInside = false; UpdateVisualState(); };
    }

    public void SetButtonSize(float diameter)
    {
        // The size never goes below the 72 set in _Ready; a diameter of 48 gives 72 by 72.
        float value = Godot.Mathf.Max(72.0f, diameter);
        CustomMinimumSize = new Vector2(value, value);
        Size = CustomMinimumSize;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        // Nothing is drawn until layout has given the control a positive width and height.
        if (size.X <= 0.0f || size.Y <= 0.0f) return;

        DrawTextureRect(ResolveTexture(), new Rect2(Vector2.Zero, size), false);

        var center = size * 0.5f;
        float lineLength = size.X * LineLengthRatio;
        float lineGap = size.Y * LineGapRatio;
        float x0 = center.X - lineLength * 0.5f;
        float x1 = center.X + lineLength * 0.5f;
        // The three lines sit at center minus gap, center and center plus gap; at 72 that is y
        // 25.92, 36 and 46.08.
        float top = center.Y - lineGap;
        for (int index = 0; index < 3; ++index)
        {
            float y = top + index * lineGap;
            DrawLine(new Vector2(x0, y), new Vector2(x1, y), _lineColor, LineWidth, true);
        }
    }

    /// <summary>
    /// A press or an open menu takes priority over hover, so an open menu keeps the pressed look
    /// even without the pointer over it.
    /// </summary>
    private Texture2D ResolveTexture()
        => _pressedInside || _menuOpen ? RoundActionButtonTextures.Pressed
            : _hovered ? RoundActionButtonTextures.Hover : RoundActionButtonTextures.Normal;

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse)
        {
            // Other mouse buttons return before AcceptEvent, so the event is not consumed here.
            if (mouse.ButtonIndex != MouseButton.Left) return;
            HandlePointer(mouse.Pressed, mouse.GlobalPosition);
            AcceptEvent();
        }
        else if (@event is InputEventScreenTouch touch)
        {
            // The touch position is mapped through the control's global canvas transform, so both
            // pointer kinds are tested against GetGlobalRect in the same space.
            HandlePointer(touch.Pressed, GetGlobalTransformWithCanvas() * touch.Position);
            AcceptEvent();
        }
    }

    private void HandlePointer(bool pressed, Vector2 globalPosition)
    {
        if (pressed)
        {
            _pressedInside = true;
            UpdateVisualState();
            return;
        }

        // Pressed fires only after a press on the control and a release inside its rectangle;
        // pressing inside and releasing outside just clears the flag.
        bool released = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
        _pressedInside = false;
        UpdateVisualState();
        if (released) Pressed?.Invoke();
    }

    private void UpdateVisualState() => QueueRedraw();
}
