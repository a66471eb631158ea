/*
 * A Godot control that pairs a text field with a dropdown button and popup menu, working as an
 * editable combo box. _Ready builds the children in order (background texture, transparent
 * LineEdit, dropdown button), adopts the popup and forwards its item ids through
 * DropdownItemSelected. Sizes and fonts come from stored unscaled values multiplied by
 * PortraitUi.PopupScale, and ApplyLayout re-places the children on every resize. Property setters
 * check IsInstanceValid, so most can be called before _Ready without effect on the children. Login
 * chrome mode swaps the background for a drawn frame whose texture tracks focus, popup visibility
 * and enabled state.
 */
using Godot;

namespace BeldeVex.UI;

public partial class FormComboInput : Control
{
    /// <summary>
    /// Applied as Modulate to dim the whole control when disabled, but only outside login chrome
    /// mode.
    /// </summary>
    private static readonly Color DisabledModulate = new(1f, 1f, 1f, 0.45f);
    /// <summary>
    /// One shared empty style for the normal, focus and read_only states, so the LineEdit draws no
    /// box and the background or chrome shows through.
    /// </summary>
    private static readonly StyleBoxEmpty TransparentStyle = new();

    private TextureRect _background;
    private LoginChromeFrame _chrome;
    private LineEdit _input;
    private FormDropdownButton _dropdownButton;
    private PopupMenu _popup;

    /// <summary>
    /// Unscaled design values; EffectiveFieldHeight and EffectiveFontSize apply the portrait scale
    /// on each read.
    /// </summary>
    private float _fieldHeight = 46f;
    private int _fontSize = 18;
    private bool _enabled = true;
    /// <summary>
    /// Set by UseLoginChrome. If that call comes before _Ready, only this flag changes and _Ready
    /// builds the chrome.
    /// </summary>
    private bool _loginChrome;

    public event System.Action<long> DropdownItemSelected;

    public LineEdit Input => _input;
    public PopupMenu Popup => _popup;

    [Export]
    public float FieldHeight
    {
        get => _fieldHeight;
        set
        {
            // Clamped to at least 1, so 0 or a negative value becomes 1 before scaling.
            _fieldHeight = Mathf.Max(1f, value);
            CustomMinimumSize = new Vector2(0f, EffectiveFieldHeight);
            if (GodotObject.IsInstanceValid(_dropdownButton))
            {
                _dropdownButton.ButtonSize = FormMetrics.ComputeDropdownButtonSize(EffectiveFieldHeight);
            }
            ApplyLayout();
        }
    }

    [Export]
    public int FontSize
    {
        get => _fontSize;
        set
        {
            _fontSize = value;
            if (GodotObject.IsInstanceValid(_input))
            {
                _input.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
            }
        }
    }

    /// <summary>
    /// Reads as empty before _Ready, and a value set before then is dropped.
    /// </summary>
    public string Text
    {
        get => GodotObject.IsInstanceValid(_input) ? _input.Text : string.Empty;
        set
        {
            if (GodotObject.IsInstanceValid(_input))
            {
                _input.Text = value;
            }
        }
    }

    public bool Editable
    {
        get => GodotObject.IsInstanceValid(_input) && _input.Editable;
        set
        {
            if (GodotObject.IsInstanceValid(_input))
            {
                _input.Editable = value;
            }
        }
    }

    public string DropdownTooltipText
    {
        set
        {
            if (GodotObject.IsInstanceValid(_dropdownButton))
            {
                _dropdownButton.TooltipText = value;
            }
        }
    }

    public bool DropdownDisabled
    {
        get => GodotObject.IsInstanceValid(_dropdownButton) && _dropdownButton.Disabled;
        set
        {
            if (GodotObject.IsInstanceValid(_dropdownButton))
            {
                _dropdownButton.Disabled = value;
            }
        }
    }

    public bool Disabled
    {
        get => !_enabled;
        set => SetDisabled(value);
    }

    /// <summary>
    /// Switches the field to the login screen chrome: a drawn frame instead of the background
    /// texture and a 40px dropdown button at the right with a 4px gap.
    /// </summary>
    public void UseLoginChrome()
    {
        _loginChrome = true;
        // Before the node is ready the children are null, so the chrome is built later in _Ready.
        if (IsNodeReady())
        {
            EnsureLoginChrome();
        }
    }

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(0f, EffectiveFieldHeight);
        MouseFilter = MouseFilterEnum.Ignore;

        _background = CreateScaledTexture(FormTextures.TextInput);
        AddChild(_background);

        _input = new LineEdit
        {
            FocusMode = FocusModeEnum.All,
            CaretBlink = true
        };
        _input.AddThemeStyleboxOverride("normal", TransparentStyle);
        _input.AddThemeStyleboxOverride("focus", TransparentStyle);
        _input.AddThemeStyleboxOverride("read_only", TransparentStyle);
        _input.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
        AddChild(_input);

        // AutoOpenPopup is off so a press goes through OpenDropdown, which checks the enabled
        // state and re-themes the popup first.
        _dropdownButton = new FormDropdownButton
        {
            Name = "DropdownButton",
            ButtonSize = FormMetrics.ComputeDropdownButtonSize(EffectiveFieldHeight),
            AutoOpenPopup = false
        };
        AddChild(_dropdownButton);

        // A PopupMenu child named "PopupMenu" takes precedence; otherwise the button's own popup
        // is used.
        _popup = GetNodeOrNull<PopupMenu>("PopupMenu") ?? _dropdownButton.Popup;
        // Initial theme only; OpenDropdown re-applies the theme with the current font size each
        // time the popup opens.
        FormPopupTheme.Apply(_popup, 20);
        _popup.IdPressed += id => DropdownItemSelected?.Invoke(id);

        _dropdownButton.Pressed += OpenDropdown;

        if (_loginChrome)
        {
            EnsureLoginChrome();
        }

        Resized += ApplyLayout;
        // Deferred so it runs after a parent container assigns Size; if Size is still zero,
        // ApplyLayout falls back to CustomMinimumSize.
        CallDeferred(MethodName.ApplyLayout);
    }

    public bool HasInputFocus() => GodotObject.IsInstanceValid(_input) && _input.HasFocus();

    /// <summary>
    /// Sends focus to the inner LineEdit. It must be called after _Ready, because _input is used
    /// without a check.
    /// </summary>
    public void GrabFocus()
    {
        _input.GrabFocus();
    }

    public void SetDisabled(bool disabled)
    {
        _enabled = !disabled;
        if (GodotObject.IsInstanceValid(_dropdownButton))
        {
            _dropdownButton.Disabled = disabled;
        }
        // In login mode the disabled look comes from chrome textures and colors and Modulate stays
        // white; otherwise the whole control is dimmed.
        if (_loginChrome)
        {
            ApplyLoginChromeState();
        }
        else
        {
            Modulate = disabled ? DisabledModulate : Colors.White;
        }
    }

    public void OpenDropdown()
    {
        if (!_enabled || _dropdownButton.Disabled)
        {
            return;
        }
        if (_loginChrome)
        {
            FormPopupTheme.ApplyLogin(_popup, EffectiveFontSize);
        }
        else
        {
            FormPopupTheme.Apply(_popup, FormPopupTheme.ListFontSize(this, EffectiveFontSize));
        }
        // In login mode the pressed look is reset when the popup closes, through the
        // VisibilityChanged handler added in EnsureLoginChrome.
        _dropdownButton.SetChromePressed(true);
        FormPopupTheme.PopupBelow(_dropdownButton, _popup);
    }

    private void ApplyLayout()
    {
        if (!GodotObject.IsInstanceValid(_background) || !GodotObject.IsInstanceValid(_input) || !GodotObject.IsInstanceValid(_dropdownButton))
        {
            return;
        }

        // Only the height is updated, which keeps any minimum width set from outside.
        Vector2 minimumSize = CustomMinimumSize;
        minimumSize.Y = EffectiveFieldHeight;
        CustomMinimumSize = minimumSize;

        _input.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
        Vector2 size = Size;
        if (size.X <= 0f || size.Y <= 0f)
        {
            size = CustomMinimumSize;
        }
        if (size.X <= 0f || size.Y <= 0f)
        {
            return;
        }

        _background.Position = Vector2.Zero;
        _background.Size = size;

        // Login layout uses fixed pixels that are not scaled. For a width of 300 the button sits
        // at (256, 4), and the input starts at x 16 with width 232, leaving 52 px at the right for
        // the 40 px button, the 4 px gap and a margin.
        if (_loginChrome && _chrome != null)
        {
            _chrome.Position = Vector2.Zero;
            _chrome.Size = size;

            _dropdownButton.CustomMinimumSize = new Vector2(40f, 40f);
            _dropdownButton.Size = new Vector2(40f, 40f);
            _dropdownButton.Position = new Vector2(Mathf.Max(0f, size.X - 40f - 4f), 4f);

            _input.Position = new Vector2(16f, 0f);
            _input.Size = new Vector2(Mathf.Max(0f, size.X - 16f - 52f), size.Y);
            // Overrides the scaled font size applied earlier in this method.
            _input.AddThemeFontSizeOverride("font_size", 22);
            return;
        }

        // Default layout: FormMetrics sizes and places the button from the height, and the input
        // runs from the inset to the button's left edge.
        float buttonSize = FormMetrics.ComputeDropdownButtonSize(size.Y);
        _dropdownButton.CustomMinimumSize = new Vector2(buttonSize, buttonSize);
        _dropdownButton.Size = new Vector2(buttonSize, buttonSize);
        _dropdownButton.Position = FormMetrics.ComputeDropdownButtonPosition(size, buttonSize);

        // The inset grows with the scale, for example 12 at scale 1 and 18 at scale 1.5.
        float inset = 12f * PortraitUi.PopupScale(this);
        _input.Position = new Vector2(inset, 0f);
        _input.Size = new Vector2(Mathf.Max(0f, _dropdownButton.Position.X - inset), size.Y);
    }

    /// <summary>
    /// For example 18 at scale 1.2 gives 21.6, which rounds to 22; the result is never below 1.
    /// </summary>
    private int EffectiveFontSize => Mathf.Max(1, Mathf.RoundToInt(_fontSize * PortraitUi.PopupScale(this)));

    private float EffectiveFieldHeight => _fieldHeight * PortraitUi.PopupScale(this);

    private void EnsureLoginChrome()
    {
        // The handlers are added only when the frame is first created, so repeated UseLoginChrome
        // calls do not subscribe them twice.
        if (_chrome == null)
        {
            _chrome = new LoginChromeFrame { Name = "LoginChrome", MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_chrome);
            // Index 0 makes the frame draw behind the input and button.
            MoveChild(_chrome, 0);
            _input.FocusEntered += ApplyLoginChromeState;
            _input.FocusExited += ApplyLoginChromeState;
            _popup.VisibilityChanged += ApplyLoginChromeState;
        }

        _background.Visible = false;
        _dropdownButton.UseLoginChrome();
        _input.AddThemeFontOverride("font", LoginDesign.SansMedium);
        ApplyLoginChromeState();
    }

    private void ApplyLoginChromeState()
    {
        if (_chrome == null || !GodotObject.IsInstanceValid(_input))
        {
            return;
        }
        bool popupOpen = GodotObject.IsInstanceValid(_popup) && _popup.Visible;
        // Priority is disabled first, then focused or popup open, then normal.
        _chrome.Texture = !_enabled
            ? LoginDesign.FieldDisabled
            : (_input.HasFocus() || popupOpen ? LoginDesign.FieldFocus : LoginDesign.FieldNormal);
        _chrome.QueueRedraw();
        // Keeps the button's disabled state in line with _enabled, overwriting any value set
        // through DropdownDisabled.
        _dropdownButton.Disabled = !_enabled;
        _dropdownButton.SetChromePressed(popupOpen);
        var valueColor = _enabled ? LoginDesign.ValueColor : LoginDesign.ValueDisabledColor;
        _input.AddThemeColorOverride("font_color", valueColor);
        _input.AddThemeColorOverride("font_placeholder_color", valueColor);
        _input.AddThemeColorOverride("caret_color", LoginDesign.ValueColor);
        // Clears any dimming left over from the non-login disabled state.
        Modulate = Colors.White;
    }

    /// <summary>
    /// IgnoreSize with Scale stretches the texture to whatever Size ApplyLayout assigns instead of
    /// using the texture size as a minimum.
    /// </summary>
    private static TextureRect CreateScaledTexture(Texture2D texture)
    {
        return new TextureRect
        {
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
    }
}
