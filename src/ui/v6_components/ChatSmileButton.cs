/*
 * Draws a round smile toggle: _Draw paints an iron chrome nine-patch and a fixed 32x32 smile icon
 * sits on top as a child. The press and release handling matches the send button, raising Pressed
 * only when a release inside the rect follows a press that started here. The chrome looks pressed
 * while the pointer is held or while Checked is true. State changes only queue a redraw, and the
 * icon texture never changes.
 */
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Круглая кнопка смайлов из хром-слоя карточки 10.
/// Сам желтый смайл остается текстурной иллюстрацией карточки, а не генерируется кодом.
/// </summary>
public partial class ChatSmileButton : Control
{
    private TextureRect _icon = null!;
    private bool _hovered;
    private bool _pressedInside;
    private bool _checked;
    private float _buttonHeight = 38f;

    [Export]
    public float ButtonHeight
    {
        get => _buttonHeight;
        set
        {
            _buttonHeight = Mathf.Max(1f, value);
            RefreshMinimumSize();
        }
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value is a no-op and triggers no redraw.
            if (_checked == value)
                return;
            _checked = value;
            UpdateVisualState();
        }
    }

    public event System.Action? Pressed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // The tooltip is resolved once from a locale key, so it does not follow later locale
        // changes.
        TooltipText = GameLocale.Tr("CHAT_SMILES_TOGGLE");

        _icon = new TextureRect
        {
            Texture = V6Ui.SmileIconNormal,
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            CustomMinimumSize = new Vector2(32f, 32f),
        };
        AddChild(_icon);

        Resized += LayoutIcon;
        RefreshMinimumSize();
        LayoutIcon();
        UpdateVisualState();

        MouseEntered += () =>
        {
            _hovered = true;
            UpdateVisualState();
        };
        MouseExited += () =>
        {
            _hovered = false;
            _pressedInside = false;
            UpdateVisualState();
        };
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse)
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

        // A release outside the rect cancels the press instead of raising Pressed.
        bool fire = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
        _pressedInside = false;
        UpdateVisualState();
        if (fire)
            Pressed?.Invoke();
    }

    public override void _Draw()
    {
        // Checked keeps the pressed chrome after release, so the toggle state is shown without
        // holding the button.
        var texture = _pressedInside || _checked
            ? V6Ui.IronPressed
            : V6Ui.IronNormal;
        const float chromeVerticalOffset = 4f;
        // Lifts the chrome 4 px to match the icon offset; the transform is reset afterwards so any
        // later drawing in this call is not shifted.
        DrawSetTransform(new Vector2(0f, -chromeVerticalOffset));

        LoginDesign.DrawPatch(this, texture, Size, 18, 18, 18, 18,
            pad: 8f);
        DrawSetTransform(Vector2.Zero);
    }

    private void UpdateVisualState()
    {
        // The icon always keeps the same texture, so state shows only through the chrome that
        // QueueRedraw repaints.
        if (GodotObject.IsInstanceValid(_icon))
            _icon.Texture = V6Ui.SmileIconNormal;
        QueueRedraw();
    }

    private void RefreshMinimumSize()
    {
        // The width equals the height, keeping the button square; the default is 38x38.
        float diameter = _buttonHeight;
        CustomMinimumSize = new Vector2(diameter, diameter);
    }

    private void LayoutIcon()
    {
        if (!GodotObject.IsInstanceValid(_icon))
            return;

        const float chromeVerticalOffset = 4f;
        _icon.Size = new Vector2(32f, 32f);
        // A 32x32 icon in a 38x38 control is centred at (3, 3) and then lifted to (3, -1).
        _icon.Position = (Size - _icon.Size) * 0.5f - new Vector2(0f, chromeVerticalOffset);
    }
}
