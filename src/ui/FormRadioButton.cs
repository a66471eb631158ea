/*
 * A radio-button control drawn as an icon and a label beside it, plus a group that leaves only the
 * selected member pressed. A left click on an enabled, unpressed button sets ButtonPressed. With a
 * group, that goes through the group's Select, which silently clears the other members before
 * Toggled fires. Size comes from the fallback font and is re-laid out on resize. Text and FontSize
 * may be set before _Ready builds the children, so those setters only store values until then.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

public sealed class FormRadioGroup
{
    /// <summary>
    /// Add skips buttons already listed, so assigning the same group twice does not register a
    /// button twice.
    /// </summary>
    private readonly List<FormRadioButton> _buttons = new();

    public void Add(FormRadioButton button)
    {
        if (!_buttons.Contains(button))
        {
            _buttons.Add(button);
        }
    }

    /// <summary>
    /// SetPressedNoNotify changes state and icon without raising Toggled on any member, including
    /// ones being cleared.
    /// </summary>
    public void Select(FormRadioButton selected)
    {
        foreach (FormRadioButton button in _buttons)
        {
            if (button != selected)
            {
                button.SetPressedNoNotify(false);
            }
        }

        selected.SetPressedNoNotify(true);
    }
}

public partial class FormRadioButton : Control
{
    private static readonly Color DisabledModulate = new(1f, 1f, 1f, 0.45f);

    private TextureRect _icon = null!;
    private Label _label = null!;
    private FormRadioGroup? _group;
    private string _text = string.Empty;
    private bool _pressed;
    private bool _enabled = true;
    private int _fontSize = 20;

    public event Action<bool>? Toggled;

    /// <summary>
    /// The setter adds this button to the new group's list.
    /// </summary>
    public FormRadioGroup? Group
    {
        get => _group;
        set
        {
            _group = value;
            _group?.Add(this);
        }
    }

    [Export]
    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            // Before _Ready the label does not exist yet; _text is kept and copied into the label
            // when it is created.
            if (GodotObject.IsInstanceValid(_label))
            {
                _label.Text = value;
            }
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
            if (GodotObject.IsInstanceValid(_label))
            {
                _label.AddThemeFontSizeOverride("font_size", value);
            }
            RefreshMinimumSize();
        }
    }

    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            // An unchanged value returns early, so setting true on an already pressed button
            // raises no event.
            if (_pressed == value)
            {
                return;
            }

            // Only this path raises Toggled; unpressing, or pressing without a group, just updates
            // state and icon silently.
            if (value && _group is not null)
            {
                _group.Select(this);
                Toggled?.Invoke(true);
            }
            else
            {
                _pressed = value;
                UpdateIcon();
            }
        }
    }

    public bool Disabled
    {
        get => !_enabled;
        set
        {
            _enabled = !value;
            Modulate = _enabled ? Colors.White : DisabledModulate;
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        _icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        AddChild(_icon);

        _label = new Label
        {
            Text = _text,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _label.AddThemeFontSizeOverride("font_size", _fontSize);
        _label.AddThemeColorOverride("font_color", new Color(0.95f, 0.95f, 0.98f, 1f));
        AddChild(_label);

        UpdateIcon();
        Resized += ApplyLayout;
        // These are deferred so the sizes are computed after the new children are in the tree.
        CallDeferred(MethodName.RefreshMinimumSize);
        CallDeferred(MethodName.ApplyLayout);

        GuiInput += OnGuiInput;
    }

    internal void SetPressedNoNotify(bool pressed)
    {
        _pressed = pressed;
        UpdateIcon();
    }

    private void OnGuiInput(InputEvent @event)
    {
        // A pressed button ignores clicks, so clicking the selected option cannot clear it.
        if (!_enabled || _pressed)
        {
            return;
        }

        if (@event is InputEventMouseButton mouse
            && mouse.Pressed
            && mouse.ButtonIndex == MouseButton.Left)
        {
            ButtonPressed = true;
            // Marks the click as handled so it goes no further.
            AcceptEvent();
        }
    }

    private void UpdateIcon()
    {
        if (!GodotObject.IsInstanceValid(_icon))
        {
            return;
        }

        _icon.Texture = _pressed ? FormTextures.RadioSelected : FormTextures.RadioEmpty;
    }

    private void RefreshMinimumSize()
    {
        float indicatorSize = 29f;
        // For example, at font size 20 the height is max(29, 28) = 29, and the width is 39 plus
        // the text width.
        float textWidth = string.IsNullOrEmpty(_text)
            ? 0
            : ThemeDB.FallbackFont.GetStringSize(_text, HorizontalAlignment.Left, -1, _fontSize).X;
        CustomMinimumSize = new Vector2(
            indicatorSize + 10f + textWidth,
            Mathf.Max(indicatorSize, _fontSize + 8f));
        ApplyLayout();
    }

    private void ApplyLayout()
    {
        if (!GodotObject.IsInstanceValid(_icon) || !GodotObject.IsInstanceValid(_label))
        {
            return;
        }

        Vector2 size = Size;
        // Before the first layout Size can be zero, so the minimum height is used instead.
        if (size.Y <= 0)
        {
            size.Y = CustomMinimumSize.Y;
        }

        float indicatorSize = 29f;
        // Centers the icon vertically: at height 40 it sits at y = (40 - 29) / 2 = 5.5.
        _icon.Position = new Vector2(0, (size.Y - indicatorSize) * 0.5f);
        _icon.Size = new Vector2(indicatorSize, indicatorSize);
        _label.Position = new Vector2(indicatorSize + 10f, 0);
        // The label takes the width left after the icon and gap, clamped at zero when the control
        // is narrower than 39.
        _label.Size = new Vector2(Mathf.Max(0, size.X - _label.Position.X), size.Y);
    }
}
