/*
 * A Godot control that places a LineEdit over a stretched background texture, creating both
 * children in _Ready and laying them out again on every resize and once deferred. Exported height
 * and font size are multiplied by PortraitUi.PopupScale before use. Optional modes sit on top:
 * masking when Secret is set, a digit filter that rolls back rejected edits, and a login chrome
 * frame that hides the background and swaps textures and colors by focus and disabled state. Most
 * wrappers around the inner LineEdit return early or give defaults before _Ready, but GrabFocus
 * has no such check.
 */
using Godot;

namespace BeldeVex.UI;

public partial class FormTextInput : Control
{
    /// <summary>
    /// Used as Modulate by SetDisabled only when login chrome is off; the chrome path signals
    /// disabled state with its own textures instead.
    /// </summary>
    private static readonly Color DisabledModulate = new(1, 1, 1, 0.45f);
    private static readonly StyleBoxEmpty TransparentStyle = new();

    private TextureRect _background;
    private LoginChromeFrame _chrome;
    private LineEdit _input;
    private float _fieldHeight = 46f;
    private int _fontSize = 18;
    private bool _loginChrome;
    private bool _loginDisabled;
    /// <summary>
    /// Last text that passed the digit check, restored whenever an edit introduces any other
    /// character.
    /// </summary>
    private string _lastValidDigitsText = "";

    [Export]
    public bool Secret { get; set; }

    [Export]
    public bool DigitsOnly { get; set; }

    [Export]
    public float FieldHeight
    {
        get => _fieldHeight;
        set
        {
            _fieldHeight = Mathf.Max(1, value);
            // Width is set to 0 here, so any minimum width set earlier is dropped; ApplyLayout
            // does nothing until _Ready has built the children.
            CustomMinimumSize = new Vector2(0, EffectiveFieldHeight);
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
            // Before _Ready the value is only stored; _Ready applies it when it creates the
            // LineEdit.
            if (GodotObject.IsInstanceValid(_input))
                _input.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
        }
    }

    public LineEdit Input => _input;

    /// <summary>
    /// Can be called before or after the node is ready; if it is early, _Ready sees the flag and
    /// builds the chrome.
    /// </summary>
    public void UseLoginChrome()
    {
        _loginChrome = true;
        if (IsNodeReady())
            EnsureLoginChrome();
    }

    public string Text
    {
        get => GodotObject.IsInstanceValid(_input) ? _input.Text : string.Empty;
        set
        {
            if (!GodotObject.IsInstanceValid(_input))
                return;

            _input.Text = value;
            EnsureSecretMode();
            // Text set from code is not run through the digit filter, so the baseline becomes
            // whatever was assigned.
            if (DigitsOnly)
                _lastValidDigitsText = _input.Text;
        }
    }

    public bool Editable
    {
        get => GodotObject.IsInstanceValid(_input) && _input.Editable;
        set
        {
            if (GodotObject.IsInstanceValid(_input))
                _input.Editable = value;
        }
    }

    public override void _Ready()
    {
        // Keeps any designer-set minimum width but replaces the height with the scaled field
        // height.
        var size = CustomMinimumSize;
        size.Y = EffectiveFieldHeight;
        CustomMinimumSize = size;
        if (CustomMinimumSize.X <= 0)
        {
            size = CustomMinimumSize;
            size.X = 0;
            CustomMinimumSize = size;
        }
        // The wrapper ignores the mouse; the child LineEdit, left at its default filter, still
        // takes clicks and focus.
        MouseFilter = MouseFilterEnum.Ignore;

        _background = CreateScaledTexture(FormTextures.TextInput);
        AddChild(_background);

        _input = new LineEdit
        {
            FocusMode = FocusModeEnum.All,
            CaretBlink = true,
        };
        // Transparent styleboxes stop the LineEdit from drawing its own frame over the background
        // or chrome.
        _input.AddThemeStyleboxOverride("normal", TransparentStyle);
        _input.AddThemeStyleboxOverride("focus", TransparentStyle);
        _input.AddThemeStyleboxOverride("read_only", TransparentStyle);
        _input.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
        AddChild(_input);
        EnsureSecretMode();
        if (DigitsOnly)
            ApplyDigitsOnlyMode();
        if (_loginChrome)
            EnsureLoginChrome();

        Resized += ApplyLayout;
        // Deferred because Size may still be zero during _Ready; ApplyLayout then falls back to
        // the minimum size.
        CallDeferred(MethodName.ApplyLayout);
        CallDeferred(MethodName.EnsureSecretMode);
    }

    /// <summary>
    /// Only turns masking on; a false Secret leaves whatever mask the LineEdit already has.
    /// </summary>
    protected void EnsureSecretMode()
    {
        if (!GodotObject.IsInstanceValid(_input) || !Secret)
            return;
        _input.Secret = true;
        _input.SecretCharacter = _loginChrome ? "●" : "*";
    }

    private void ApplyDigitsOnlyMode()
    {
        _input.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number;
        _lastValidDigitsText = _input.Text;
        _input.TextChanged += OnDigitsOnlyTextChanged;
    }

    private void OnDigitsOnlyTextChanged(string newText)
    {
        // An empty string counts as valid. char.IsDigit also accepts non-ASCII decimal digits, not
        // just 0-9.
        if (newText.Length == 0 || IsDigitsOnly(newText))
        {
            _lastValidDigitsText = newText;
            return;
        }

        int caret = _input.CaretColumn;
        _input.Text = _lastValidDigitsText;
        // Example: "12" plus typed "a" gives "12a" with caret 3; text reverts to "12" and caret
        // becomes Clamp(2, 0, 2) = 2.
        _input.CaretColumn = Mathf.Clamp(caret - 1, 0, _lastValidDigitsText.Length);
    }

    private static bool IsDigitsOnly(string text)
    {
        foreach (char c in text)
        {
            if (!char.IsDigit(c))
                return false;
        }
        return true;
    }

    public bool HasInputFocus()
    {
        return GodotObject.IsInstanceValid(_input) && _input.HasFocus();
    }

    public void GrabFocus()
    {
        _input.GrabFocus();
    }

    /// <summary>
    /// Only visuals change here; Editable is not touched.
    /// </summary>
    public void SetDisabled(bool disabled)
    {
        _loginDisabled = disabled;
        if (_loginChrome)
        {
            ApplyLoginChromeState();
            return;
        }
        Modulate = disabled ? DisabledModulate : Colors.White;
    }

    private void ApplyLayout()
    {
        if (!GodotObject.IsInstanceValid(_background) || !GodotObject.IsInstanceValid(_input))
            return;

        var resolvedMin = CustomMinimumSize;
        resolvedMin.Y = EffectiveFieldHeight;
        CustomMinimumSize = resolvedMin;
        if (GodotObject.IsInstanceValid(_input))
            _input.AddThemeFontSizeOverride("font_size", EffectiveFontSize);

        var size = Size;
        if (size.X <= 0 || size.Y <= 0)
            size = CustomMinimumSize;
        if (size.X <= 0 || size.Y <= 0)
            return;

        _background.Position = Vector2.Zero;
        _background.Size = size;
        if (_loginChrome && _chrome != null)
        {
            _chrome.Position = Vector2.Zero;
            _chrome.Size = size;
            // Chrome layout uses fixed, unscaled insets of 16 left and 12 right and a fixed font
            // size of 22. A width of 300 gives an input 272 wide.
            _input.Position = new Vector2(16f, 0f);
            _input.Size = new Vector2(Mathf.Max(0f, size.X - 16f - 12f), size.Y);
            _input.AddThemeFontSizeOverride("font_size", 22);
            return;
        }
        // With a scale of 1.5, padding is 18, so a width of 300 gives an input 264 wide.
        float padding = 12f * PortraitUi.PopupScale(this);
        _input.Position = new Vector2(padding, 0f);
        _input.Size = new Vector2(Mathf.Max(0f, size.X - padding * 2f), size.Y);
    }

    private void EnsureLoginChrome()
    {
        // The frame and focus handlers are created once, so repeated calls do not stack
        // subscriptions; index 0 draws the frame behind the input.
        if (_chrome == null)
        {
            _chrome = new LoginChromeFrame
            {
                Name = "LoginChrome",
                MouseFilter = MouseFilterEnum.Ignore,
            };
            AddChild(_chrome);
            MoveChild(_chrome, 0);
            _input.FocusEntered += ApplyLoginChromeState;
            _input.FocusExited += ApplyLoginChromeState;
        }

        _background.Visible = false;
        _input.AddThemeFontOverride("font", LoginDesign.SansMedium);
        EnsureSecretMode();
        ApplyLoginChromeState();
    }

    private void ApplyLoginChromeState()
    {
        if (_chrome == null || !GodotObject.IsInstanceValid(_input))
            return;

        bool focused = _input.HasFocus();
        _chrome.Texture = _loginDisabled
            ? LoginDesign.FieldDisabled
            : focused ? LoginDesign.FieldFocus : LoginDesign.FieldNormal;
        _chrome.QueueRedraw();

        var color = _loginDisabled ? LoginDesign.ValueDisabledColor : LoginDesign.ValueColor;
        _input.AddThemeColorOverride("font_color", color);
        _input.AddThemeColorOverride("font_placeholder_color", color);
        _input.AddThemeColorOverride("caret_color", LoginDesign.ValueColor);
        // Resets any dimming from an earlier non-chrome SetDisabled, since disabled state now
        // comes from the textures.
        Modulate = Colors.White;
    }

    /// <summary>
    /// Example: font size 18 at scale 1.5 gives RoundToInt(27) = 27; the result is never below 1.
    /// </summary>
    private int EffectiveFontSize => Mathf.Max(1, Mathf.RoundToInt(_fontSize * PortraitUi.PopupScale(this)));
    private float EffectiveFieldHeight => _fieldHeight * PortraitUi.PopupScale(this);

    private static TextureRect CreateScaledTexture(Texture2D texture)
    {
        // IgnoreSize with Scale lets the texture stretch to whatever size ApplyLayout assigns.
        return new TextureRect
        {
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }
}
