/*
 * A fixed-size Godot control that works as a clickable confirm button. A full-rect Panel draws the
 * green face, and a centered Label draws the text on top of it. Both children ignore the mouse, so
 * the control itself receives the input. Hover, press and enabled state are kept in three flags,
 * and each change to them goes through RefreshFace, which picks the face style and the label
 * color. Pressed fires only on a release that follows a press on the control and lands inside its
 * global rectangle.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Custom 170x30 confirm control drawn with the green button faces.</summary>
public partial class FishCaptchaConfirmButton : Control
{
    public const float ButtonWidth = 170f;
    public const float ButtonHeight = 30f;

    public event System.Action? Pressed;

    private readonly Label _label;
    private readonly Panel _background;
    private bool _hovered;
    private bool _pressedInside;
    private bool _enabled = true;

    public string Text
    {
        get => _label.Text;
        set => _label.Text = value;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            // Ignore stops this control from receiving mouse input while it is disabled, and
            // OnGuiInput also returns early in that state.
            MouseFilter = _enabled ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            RefreshFace();
        }
    }

    public FishCaptchaConfirmButton()
    {
        CustomMinimumSize = new Vector2(ButtonWidth, ButtonHeight);
        // Size is set along with the minimum so the control is 170x30 before any container lays it
        // out.
        Size = CustomMinimumSize;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        _background = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_background);
        _background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_label);
        _label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _label.AddThemeFontOverride("font", LoginDesign.ScBold);
        _label.AddThemeFontSizeOverride("font_size", 15);
        _label.AddThemeColorOverride("font_color", GameButtonTheme.GreenText);
        _label.AddThemeColorOverride("font_shadow_color", Colors.Black);
        _label.AddThemeConstantOverride("shadow_offset_x", 0);
        _label.AddThemeConstantOverride("shadow_offset_y", 1);

        MouseEntered += () => { _hovered = true; RefreshFace(); };
        // Leaving the control clears _pressedInside, so a press that is dragged out and released
        // elsewhere does not fire Pressed.
        MouseExited += () => { _hovered = false; _pressedInside = false; RefreshFace(); };
        GuiInput += OnGuiInput;
    }

    private void OnGuiInput(InputEvent @event)
    {
        if (!_enabled)
            return;

        switch (@event)
        {
            // Only the left mouse button is handled here, and other buttons are not accepted.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mouseButton:
                HandlePointer(mouseButton.Pressed, mouseButton.GlobalPosition);
                AcceptEvent();
                return;
            case InputEventScreenTouch touch:
                HandlePointer(touch.Pressed, touch.Position);
                AcceptEvent();
                return;
        }
    }

    private void HandlePointer(bool pressed, Vector2 globalPosition)
    {
        if (pressed)
        {
            _pressedInside = true;
            RefreshFace();
            return;
        }

        // For example, a press on the button followed by a release at a point outside
        // GetGlobalRect gives false, so the face resets and no event fires.
        bool shouldInvoke = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
        // The state is cleared and the face refreshed before the handler runs, so a handler that
        // disables the button sees the released state.
        _pressedInside = false;
        RefreshFace();
        if (shouldInvoke)
            Pressed?.Invoke();
    }

    private void RefreshFace()
    {
        var face = !_enabled ? GameButtonFace.Disabled
            : _pressedInside ? GameButtonFace.Pressed
            : _hovered ? GameButtonFace.Hover
            : GameButtonFace.Normal;
        _background.AddThemeStyleboxOverride("panel", GameButtonTheme.FaceStyle("BtnGreen", face));
        _label.AddThemeColorOverride("font_color", !_enabled ? GameButtonTheme.DisabledText
            : _pressedInside ? GameButtonTheme.PressedText : GameButtonTheme.GreenText);
        // While pressed, both offsets move down by 1, which shifts the label 1 pixel without
        // changing its height.
        float yOffset = _enabled && _pressedInside ? 1f : 0f;
        _label.OffsetTop = yOffset;
        _label.OffsetBottom = yOffset;
    }
}
