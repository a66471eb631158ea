/*
 * Shows a bottom-anchored panel with a label and a single-line text field placed just above the
 * on-screen keyboard, and forwards the field's edits and submits as events. _Ready builds the
 * nodes, so it must run before Open or IsOpen is used. Open fills the field, resets the
 * keyboard-tracking state, turns on per-frame processing and focuses the field in a deferred call.
 * Each frame, _Process re-lays out the panel against the current keyboard inset and counts frames
 * where the keyboard reports no height. Close runs either from a caller or from that count; it
 * hides the panel, stops processing, drops focus and raises Closed.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Dedicated text entry overlay: label + native <see cref="LineEdit"/> IME above the on-screen keyboard.
/// </summary>
public partial class LoginKeyboardInputOverlay : CanvasLayer
{
    /// <summary>
    /// Base sizes in unscaled pixels; UpdateLayout multiplies them by the portrait scale on every
    /// frame.
    /// </summary>
    private const float HorizontalPadding = 16f;
    private const float VerticalPadding = 12f;
    private const float FieldHeight = 52f;
    private const float LabelFieldGap = 8f;

    /// <summary>Frames to ignore phantom InputView=0 right after open.</summary>
    private const int OpenGraceFrames = 60;

    /// <summary>Consecutive frames off-screen keyboard before closing.</summary>
    private const int KeyboardHiddenCloseFrames = 20;

    /// <summary>
    /// One shared empty style lets the field draw without a box of its own, so only the panel
    /// background shows behind the text.
    /// </summary>
    private static readonly StyleBoxEmpty TransparentInputStyle = new();

    private PanelContainer _panel = null!;
    private StyleBoxFlat _panelStyle = null!;
    private VBoxContainer _column = null!;
    private Label _label = null!;
    private LineEdit _input = null!;
    /// <summary>
    /// Open resets all three tracking fields, so each opening starts its grace period and hide
    /// count from zero.
    /// </summary>
    private int _openFrameCounter;
    private int _keyboardHiddenFrames;
    private bool _keyboardWasVisible;

    public bool IsOpen => _panel.Visible;

    public event System.Action<string>? TextChanged;
    public event System.Action<string>? TextSubmitted;
    public event System.Action? Closed;

    public override void _Ready()
    {
        Layer = 50;

        _panel = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.1f, 0.1f, 0.12f, 0.96f),
            ContentMarginLeft = HorizontalPadding,
            ContentMarginRight = HorizontalPadding,
            ContentMarginTop = VerticalPadding,
            ContentMarginBottom = VerticalPadding,
        };
        // The style object is kept in a field so UpdateLayout can change its margins in place
        // later.
        _panel.AddThemeStyleboxOverride("panel", _panelStyle);
        AddChild(_panel);

        _column = new VBoxContainer();
        _column.AddThemeConstantOverride("separation", 8);
        _panel.AddChild(_column);

        _label = new Label { HorizontalAlignment = HorizontalAlignment.Left };
        _label.AddThemeFontSizeOverride("font_size", 17);
        _label.AddThemeColorOverride("font_color", new Color(0.82f, 0.82f, 0.86f));
        _column.AddChild(_label);

        _input = new LineEdit
        {
            FocusMode = Control.FocusModeEnum.All,
            CaretBlink = true,
            CustomMinimumSize = new Vector2(0, FieldHeight),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _input.AddThemeStyleboxOverride("normal", TransparentInputStyle);
        _input.AddThemeStyleboxOverride("focus", TransparentInputStyle);
        _input.AddThemeStyleboxOverride("read_only", TransparentInputStyle);
        _input.AddThemeFontSizeOverride("font_size", 18);
        _input.AddThemeColorOverride("font_color", new Color(0.95f, 0.95f, 0.98f));
        _column.AddChild(_input);

        _input.TextChanged += _ => OnInputTextChanged();
        _input.TextSubmitted += OnInputTextSubmitted;

        // Processing stays off until Open, so layout and keyboard tracking do not run while the
        // panel is hidden.
        SetProcess(false);
    }

    public void Open(string label, string text, bool secret)
    {
        _label.Text = label;
        _input.Text = text;
        _input.Secret = secret;
        _input.SecretCharacter = "*";
        _input.CaretColumn = text.Length;
        _openFrameCounter = 0;
        _keyboardHiddenFrames = 0;
        _keyboardWasVisible = false;
        _panel.Visible = true;
        SetProcess(true);
        // Laying out here positions the panel before its first visible frame instead of waiting
        // for the next _Process.
        UpdateLayout();
        CallDeferred(MethodName.FocusInputField);
    }

    public void Close()
    {
        // This guard keeps Closed to one event per opening, even when the auto-close and a caller
        // both call Close.
        if (!_panel.Visible) return;

        _panel.Visible = false;
        SetProcess(false);
        _input.ReleaseFocus();
        Closed?.Invoke();
    }

    public override void _Process(double delta)
    {
        _openFrameCounter++;
        UpdateLayout();
        TrackKeyboardVisibility();
    }

    private void FocusInputField()
    {
        // Releasing before grabbing makes the focus request go through again even if the field
        // already holds focus.
        _input.ReleaseFocus();
        _input.GrabFocus();
        _input.CaretColumn = _input.Text.Length;
    }

    private void OnInputTextChanged()
    {
        TextChanged?.Invoke(_input.Text);
    }

    private void OnInputTextSubmitted(string text)
    {
        TextSubmitted?.Invoke(text);
    }

    private void TrackKeyboardVisibility()
    {
        // During the first 60 processed frames after Open, keyboard readings are ignored entirely.
        if (!_panel.Visible || _openFrameCounter < OpenGraceFrames) return;

        if (VirtualKeyboardInsets.GetScreenKeyboardHeight() > 0)
        {
            _keyboardWasVisible = true;
            _keyboardHiddenFrames = 0;
            return;
        }

        // The overlay auto-closes only after the keyboard has been seen and then gone; if it never
        // appears, the panel stays open.
        if (!_keyboardWasVisible) return;

        // Any frame with a positive height resets this count, so closing needs 20 zero-height
        // frames in a row.
        _keyboardHiddenFrames++;
        if (_keyboardHiddenFrames >= KeyboardHiddenCloseFrames)
            Close();
    }

    private void UpdateLayout()
    {
        if (!_panel.Visible) return;

        var viewSize = GetViewport().GetVisibleRect().Size;
        var keyboardHeight = VirtualKeyboardInsets.GetBottomCanvasInset(_input);
        var scale = viewSize.Y > viewSize.X ? PortraitUi.ContentScale : 1f;

        var horizontalPadding = HorizontalPadding * scale;
        var verticalPadding = VerticalPadding * scale;
        var labelFieldGap = LabelFieldGap * scale;
        var fieldHeight = FieldHeight * scale;
        // Max stops fonts shrinking below the base size when the scale is below 1; at scale 1.5
        // the sizes become 26 and 27.
        var labelFont = Mathf.Max(17, Mathf.RoundToInt(17f * scale));
        var inputFont = Mathf.Max(18, Mathf.RoundToInt(18f * scale));

        _label.AddThemeFontSizeOverride("font_size", labelFont);
        _input.AddThemeFontSizeOverride("font_size", inputFont);
        _panelStyle.ContentMarginLeft = Mathf.RoundToInt(horizontalPadding);
        _panelStyle.ContentMarginRight = Mathf.RoundToInt(horizontalPadding);
        _panelStyle.ContentMarginTop = Mathf.RoundToInt(verticalPadding);
        _panelStyle.ContentMarginBottom = Mathf.RoundToInt(verticalPadding);
        _column.AddThemeConstantOverride("separation", Mathf.Max(1, Mathf.RoundToInt(labelFieldGap)));

        // Label height is estimated as its font size plus 4 scaled pixels; at scale 1,
        // contentHeight = 24 + 21 + 8 + 52 = 105.
        var labelHeight = labelFont + 4f * scale;
        var contentHeight = verticalPadding * 2f + labelHeight + labelFieldGap + fieldHeight;

        // The panel is anchored full-width to the bottom edge, and the offsets lift it by the
        // keyboard height and make it contentHeight tall.
        _panel.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        _panel.OffsetLeft = horizontalPadding;
        _panel.OffsetRight = -horizontalPadding;
        _panel.OffsetBottom = -keyboardHeight;
        _panel.OffsetTop = -(keyboardHeight + contentHeight);

        // The minimum field width removes four paddings, two for the panel's side offsets and two
        // for its content margins; for example, 720 wide at scale 1 gives 656.
        if (viewSize.X > 0f)
            _input.CustomMinimumSize = new Vector2(
                Mathf.Max(0f, viewSize.X - horizontalPadding * 4f),
                fieldHeight);
    }
}
