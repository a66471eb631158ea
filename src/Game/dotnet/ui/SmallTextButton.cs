/*
 * A clickable control that builds a panel plate and a centered label as children in _Ready. It
 * restyles both from its hover, press and enabled state, and raises Pressed only when a left mouse
 * or touch press that began on it is released inside its global rectangle. Property setters that
 * run before _Ready only store values. _Ready then runs ApplyLabel, RefreshMinimumSize and
 * UpdateVisualState so the stored values take effect. The minimum size follows the measured text
 * width at the clamped font size.
 */
using System;
using Godot;

namespace BeldeVex.UI;

/// <summary>Compact text button drawn with the iron game button face.</summary>
public partial class SmallTextButton : Control
{
    /// <summary>
    /// Space added on each side of the measured text when the minimum width is computed.
    /// </summary>
    private const float HorizontalPadding = 16f;

    private Panel _plate = null!;
    private Label _label = null!;

    private string _text = string.Empty;
    private bool _hovered;
    /// <summary>
    /// Set from a press on this control until its release or until the pointer leaves; it picks the
    /// pressed face and decides whether a release fires.
    /// </summary>
    private bool _pressedInside;
    private bool _enabled = true;
    private int _fontSize = 20;
    private float _buttonHeight = 48f;

    public event Action? Pressed;

    [Export]
    public string Text
    {
        // Until _Ready creates the label, the stored backing value is returned.
        get => GodotObject.IsInstanceValid(_label) ? _label.Text : _text;
        set
        {
            _text = value;
            if (GodotObject.IsInstanceValid(_label))
            {
                _label.Text = value;
            }

            // Text width drives the minimum width, so it is recomputed on every change.
            RefreshMinimumSize();
        }
    }

    [Export]
    public int FontSize
    {
        get => _fontSize;
        set
        {
            _fontSize = value;
            ApplyLabel();
            // A new font size changes the measured text width, so the minimum size follows.
            RefreshMinimumSize();
        }
    }

    [Export]
    public float ButtonHeight
    {
        get => _buttonHeight;
        set
        {
            // Clamped to at least 1, though FaceHeight raises it further: a value of 30 still
            // gives a 48-tall button.
            _buttonHeight = Mathf.Max(1f, value);
            RefreshMinimumSize();
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Skips restyling when the state is unchanged.
            if (_enabled == value)
            {
                return;
            }

            _enabled = value;
            if (!_enabled)
            {
                // Dropping hover and press on disable means the control starts from the normal
                // face when it is enabled again.
                _hovered = false;
                _pressedInside = false;
            }
            UpdateVisualState();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        ClipContents = false;

        // Ignoring the mouse lets clicks reach this control's _GuiInput instead of stopping at the
        // child.
        _plate = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        _plate.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_plate);

        // ZIndex 1 draws the label above the plate.
        _label = new Label
        {
            Text = _text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 1,
        };
        _label.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_label);

        // The children exist only from here, so earlier setter calls returned early; these calls
        // apply the stored values.
        ApplyLabel();
        RefreshMinimumSize();
        UpdateVisualState();
        MouseEntered += () => { _hovered = true; UpdateVisualState(); };
        // Leaving the control cancels a press in progress, so a release outside never fires.
        MouseExited += () => { _hovered = false; _pressedInside = false; UpdateVisualState(); };
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!_enabled)
        {
            return;
        }
        // Only the left button is handled and accepted; other buttons pass through.
        if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            HandlePointer(mouse.Pressed, mouse.GlobalPosition);
            AcceptEvent();
        }
        else if (@event is InputEventScreenTouch touch)
        {
            HandlePointer(touch.Pressed, touch.Position);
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

        // For example, pressing, dragging out and releasing does not fire, because MouseExited
        // already cleared _pressedInside.
        bool fire = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
        _pressedInside = false;
        UpdateVisualState();
        if (fire)
        {
            Pressed?.Invoke();
        }
    }

    private void UpdateVisualState()
    {
        if (!GodotObject.IsInstanceValid(_plate))
        {
            return;
        }

        // Priority is disabled, then pressed, then hover, then normal.
        var face = !_enabled ? GameButtonFace.Disabled
            : _pressedInside ? GameButtonFace.Pressed
            : _hovered ? GameButtonFace.Hover
            : GameButtonFace.Normal;
        _plate.AddThemeStyleboxOverride("panel", GameButtonTheme.FaceStyle("BtnIron", face));
        ApplyLabel();

        if (GodotObject.IsInstanceValid(_label))
        {
            // With full-rect anchors, equal top and bottom offsets of 1 shift the label down one
            // pixel while pressed.
            float press = _enabled && _pressedInside ? 1f : 0f;
            _label.OffsetTop = press;
            _label.OffsetBottom = press;
        }
    }

    private void ApplyLabel()
    {
        if (!GodotObject.IsInstanceValid(_label))
        {
            return;
        }

        _label.AddThemeFontOverride("font", LoginDesign.ScBold);
        _label.AddThemeFontSizeOverride("font_size", FaceFontSize);
        _label.AddThemeColorOverride("font_color", !_enabled ? GameButtonTheme.DisabledText
            : _pressedInside ? GameButtonTheme.PressedText : GameButtonTheme.IronText);
        _label.AddThemeColorOverride("font_shadow_color", Colors.Black);
        _label.AddThemeConstantOverride("shadow_offset_x", 0);
        _label.AddThemeConstantOverride("shadow_offset_y", 1);
    }

    /// <summary>
    /// Floor of 20, so a FontSize of 14 still renders at 20.
    /// </summary>
    private int FaceFontSize => Mathf.Max(_fontSize, 20);

    private float FaceHeight => Mathf.Max(_buttonHeight, 48f);

    private void RefreshMinimumSize()
    {
        if (!GodotObject.IsInstanceValid(_label))
        {
            return;
        }

        ApplyLabel();
        const HorizontalAlignment start = HorizontalAlignment.Left;
        float height = FaceHeight;
        // Measured with the same bold font and clamped size used for drawing, so 50 pixels of text
        // gives 50 + 32 = 82, which is raised to 96.
        float textWidth = string.IsNullOrEmpty(_text)
            ? 0f
            : LoginDesign.ScBold.GetStringSize(_text, start, -1f, FaceFontSize).X;
        float buttonWidth = Mathf.Max(96f, textWidth + HorizontalPadding * 2f);
        CustomMinimumSize = new Vector2(buttonWidth, height);
    }
}
