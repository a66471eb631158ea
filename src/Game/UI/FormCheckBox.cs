/*
 * A Godot control that draws a checkbox from a TextureRect icon and a Label, both built in code in
 * _Ready. It toggles on a left click or touch that starts and ends inside its bounds. In the
 * default look, the box and text are sized by PortraitUi.PopupScale and use FormTextures.
 * UseLoginChrome switches to a fixed 32-pixel icon, a 48-pixel height, and LoginDesign textures
 * and fonts. The Text and FontSize setters can run before _Ready, so they check that the label
 * exists. _Ready then applies the stored values and defers sizing and layout.
 */
using System;
using Godot;

namespace BeldeVex.UI;

public partial class FormCheckBox : Control
{
    /// <summary>
    /// Alpha 0.45 fades the whole control, icon and label together, when it is disabled in the
    /// default look.
    /// </summary>
    private static readonly Color DisabledModulate = new(1f, 1f, 1f, 0.45f);

    private TextureRect _icon = null!;
    private Label _label = null!;
    private bool _pressed;
    /// <summary>
    /// Set on press and read on release, so a release counts as a click only if the press also
    /// landed on this control.
    /// </summary>
    private bool _pressedInside;
    private string _text = string.Empty;
    private bool _enabled = true;
    /// <summary>
    /// Tick time in milliseconds of the last accepted toggle. Two qualifying releases 50 ms apart
    /// toggle only once.
    /// </summary>
    private ulong _lastToggleMsec;
    private int _fontSize = 20;
    private bool _loginChrome;

    /// <summary>
    /// Both events fire only on a user click, with UserToggled raised first. Setting ButtonPressed
    /// or calling SetPressedNoNotify raises neither.
    /// </summary>
    public event Action<bool>? Toggled;
    public event Action<bool>? UserToggled;

    [Export]
    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            if (IsInstanceValid(_label))
                _label.Text = value;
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
            if (IsInstanceValid(_label))
                _label.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
            RefreshMinimumSize();
        }
    }

    /// <summary>
    /// Changing this from code updates the icon but raises no event.
    /// </summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (_pressed == value)
                return;
            _pressed = value;
            UpdateIcon();
        }
    }

    public bool Disabled
    {
        get => !_enabled;
        set
        {
            _enabled = !value;
            // Login chrome shows the disabled state through separate textures and a label colour,
            // so it keeps the modulate white instead of fading.
            if (_loginChrome)
            {
                Modulate = Colors.White;
                UpdateIcon();
                return;
            }
            Modulate = _enabled ? Colors.White : DisabledModulate;
        }
    }

    /// <summary>
    /// Can be called before or after _Ready. If called before, _Ready applies the chrome once the
    /// children exist.
    /// </summary>
    public void UseLoginChrome()
    {
        _loginChrome = true;
        if (IsNodeReady())
            ApplyLoginChrome();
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
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_icon);

        _label = new Label
        {
            Text = _text,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _label.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
        _label.AddThemeColorOverride("font_color", new Color(0.95f, 0.95f, 0.98f));
        AddChild(_label);

        if (_loginChrome)
            ApplyLoginChrome();

        UpdateIcon();
        // The deferred calls run after the node has settled in the tree, when sizes and the popup
        // scale are available.
        Resized += ApplyLayout;
        CallDeferred(MethodName.RefreshMinimumSize);
        CallDeferred(MethodName.ApplyLayout);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // A disabled control returns without accepting the event, so the event is not consumed
        // here.
        if (!_enabled)
            return;

        if (@event is InputEventMouseButton mouseButton)
        {
            // Other mouse buttons also return without accepting the event.
            if (mouseButton.ButtonIndex != MouseButton.Left)
                return;
            HandlePointer(mouseButton.Pressed, mouseButton.Position);
            AcceptEvent();
            return;
        }

        if (@event is InputEventScreenTouch touch)
        {
            HandlePointer(touch.Pressed, touch.Position);
            AcceptEvent();
        }
    }

    private void HandlePointer(bool pressed, Vector2 localPosition)
    {
        if (pressed)
        {
            _pressedInside = true;
            return;
        }

        // With Size (200, 40), a release at (150, 20) toggles. A release at (210, 20) only clears
        // the press.
        var releasedInside = _pressedInside && new Rect2(Vector2.Zero, Size).HasPoint(localPosition);
        _pressedInside = false;
        if (!releasedInside)
            return;

        var now = Time.GetTicksMsec();
        if (now - _lastToggleMsec < 120)
            return;

        _lastToggleMsec = now;
        // The setter refreshes the icon, so both events receive the new value.
        ButtonPressed = !_pressed;
        UserToggled?.Invoke(_pressed);
        Toggled?.Invoke(_pressed);
    }

    public void SetPressedNoNotify(bool pressed)
    {
        if (_pressed == pressed)
            return;
        _pressed = pressed;
        UpdateIcon();
    }

    private void UpdateIcon()
    {
        if (_loginChrome)
        {
            // Four textures cover every pressed and enabled combination.
            _icon.Texture = !_enabled
                ? (_pressed ? LoginDesign.CheckboxOnDisabled : LoginDesign.CheckboxOffDisabled)
                : (_pressed ? LoginDesign.CheckboxOn : LoginDesign.CheckboxOff);
            if (IsInstanceValid(_label))
            {
                LoginDesign.StyleValueLabel(
                    _label,
                    LoginDesign.SansMedium,
                    21,
                    _enabled ? LoginDesign.ValueColor : LoginDesign.ValueDisabledColor);
            }
            return;
        }

        _icon.Texture = _pressed ? FormTextures.CheckboxSelected : FormTextures.CheckboxEmpty;
    }

    private void ApplyLoginChrome()
    {
        // Keeps the current minimum width and forces the 48-pixel row height.
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, 48f);
        UpdateIcon();
        ApplyLayout();
    }

    private void RefreshMinimumSize()
    {
        if (_loginChrome)
        {
            var loginFont = LoginDesign.SansMedium;
            var loginWidth = string.IsNullOrEmpty(_text)
                ? 0f
                : loginFont.GetStringSize(_text, HorizontalAlignment.Left, -1, 21).X;
            // The 40 equals the 32-pixel icon plus the 8-pixel gap used in ApplyLayout. Text 100
            // pixels wide gives a minimum of (140, 48).
            CustomMinimumSize = new Vector2(40f + loginWidth, 48f);
            ApplyLayout();
            return;
        }

        var scale = PortraitUi.PopupScale(this);
        var fontSize = EffectiveFontSize;
        var box = 29f * scale;
        var width = string.IsNullOrEmpty(_text)
            ? 0f
            : ThemeDB.FallbackFont.GetStringSize(_text, HorizontalAlignment.Left, -1, fontSize).X;
        // At scale 1 with font size 20 and text 80 pixels wide: box = 29, width = 29 + 10 + 80 =
        // 119, height = max(29, 28) = 29.
        CustomMinimumSize = new Vector2(box + 10f * scale + width, Mathf.Max(box, fontSize + 8f * scale));
        ApplyLayout();
    }

    private void ApplyLayout()
    {
        if (!IsInstanceValid(_icon) || !IsInstanceValid(_label))
            return;
        if (IsInstanceValid(_label))
            _label.AddThemeFontSizeOverride("font_size", EffectiveFontSize);

        var size = Size;
        // Before the first layout pass Size can still be zero, so the minimum height stands in.
        if (size.Y <= 0f)
            size.Y = CustomMinimumSize.Y;

        if (_loginChrome)
        {
            _icon.Position = new Vector2(0f, 8f);
            _icon.Size = new Vector2(32f, 32f);
            _label.Position = new Vector2(40f, 0f);
            _label.Size = new Vector2(Mathf.Max(0f, size.X - 40f), Mathf.Max(size.Y, 48f));
            return;
        }

        var scale = PortraitUi.PopupScale(this);
        var box = 29f * scale;
        // Centres the icon vertically in the row.
        _icon.Position = new Vector2(0f, (size.Y - box) * 0.5f);
        _icon.Size = new Vector2(box, box);
        _label.Position = new Vector2(box + 10f * scale, 0f);
        _label.Size = new Vector2(Mathf.Max(0f, size.X - _label.Position.X), size.Y);
    }

    /// <summary>
    /// A font size of 20 at scale 0.75 gives 15. The result never goes below 1.
    /// </summary>
    private int EffectiveFontSize =>
        Mathf.Max(1, Mathf.RoundToInt(_fontSize * PortraitUi.PopupScale(this)));
}
