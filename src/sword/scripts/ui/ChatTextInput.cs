/*
 * A Godot chat text field built in code from a nine-patch background, an optional "×" button that
 * strips a leading recipient prefix, and a borderless LineEdit drawn on top. Typed text passes
 * through smile-shortcut replacement and recipient-prefix detection, then raises TextEdited. Enter
 * raises MessageSubmitted unless the same key already matched a chat shortcut, in which case a tab
 * or send event is raised instead. Layout is recomputed on resize, on height changes and whenever
 * the clear button appears or hides, while FocusForTyping uses _Process to open the virtual
 * keyboard two frames later.
 */
using Godot;
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>Hard chat field (LineEdit + texture backing).</summary>
public partial class ChatTextInput : Control
{
    /// <summary>
    /// Side of the square clear button; when the button is visible, the button size plus the gap
    /// shifts the input right.
    /// </summary>
    private const float ClearRecipientButtonSize = 28f;
    private const float ClearRecipientButtonGap = 4f;

    private NinePatchRect _background = null!;
    private Control _clearRecipientHost = null!;
    private LineEdit _input = null!;
    /// <summary>
    /// True while this class writes _input.Text itself, so OnInputTextChanged skips shortcut
    /// replacement for that write.
    /// </summary>
    private bool _replacingSmileShortcut;
    /// <summary>
    /// Set when a key matched a chat shortcut so that a TextSubmitted from the same key is
    /// swallowed; it is cleared by that submit or by a deferred reset.
    /// </summary>
    private bool _suppressLineSubmit;
    /// <summary>
    /// Frames left before ActivateTyping runs; zero means nothing is pending.
    /// </summary>
    private int _typingFocusDelayFrames;

    public event System.Action? TextEdited;
    public event System.Action<string>? MessageSubmitted;
    public event System.Action<int>? TabShortcutPressed;
    public event System.Action<ChatSendRoute>? SendShortcutPressed;

    [Export] public float FieldHeight
    {
        get => _fieldHeight;
        set
        {
            // Clamped so the height never drops below 1, e.g. setting 0 stores 1. Before _Ready,
            // ApplyLayout returns early because the children do not exist yet.
            _fieldHeight = Mathf.Max(1f, value);
            CustomMinimumSize = new Vector2(0f, _fieldHeight);
            ApplyLayout();
        }
    }

    public LineEdit Input => _input;

    public string Text
    {
        get => IsInstanceValid(_input) ? _input.Text : string.Empty;
        // Assigning Text updates the clear button but does not raise TextEdited.
        set
        {
            if (!IsInstanceValid(_input))
            {
                return;
            }

            _input.Text = value;
            UpdateClearRecipientButton();
        }
    }

    public void SetTypingColor(Color color)
    {
        if (IsInstanceValid(_input))
        {
            _input.AddThemeColorOverride("font_color", color);
        }
    }

    public string PlaceholderText
    {
        get => IsInstanceValid(_input) ? _input.PlaceholderText : string.Empty;
        set { if (IsInstanceValid(_input)) _input.PlaceholderText = value; }
    }

    public bool Editable
    {
        get => IsInstanceValid(_input) && _input.Editable;
        set { if (IsInstanceValid(_input)) _input.Editable = value; }
    }

    public int CaretColumn
    {
        get => IsInstanceValid(_input) ? _input.CaretColumn : 0;
        set { if (IsInstanceValid(_input)) _input.CaretColumn = value; }
    }

    public override void _Ready()
    {
        // Children are added in this order so the background draws below the clear button and the
        // LineEdit.
        CustomMinimumSize = new Vector2(0f, _fieldHeight);
        MouseFilter = MouseFilterEnum.Stop;
        _background = CreateInputPatch(LoginDesign.FieldNormal);
        AddChild(_background);

        _clearRecipientHost = new Control
        {
            Visible = false,
            FocusMode = FocusModeEnum.None,
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            TooltipText = BeldeVex.Autoload.GameLocale.Tr("CHAT_CLEAR_RECIPIENT"),
        };
        _clearRecipientHost.GuiInput += OnClearRecipientGuiInput;
        var clearCenter = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        clearCenter.SetAnchorsPreset(LayoutPreset.FullRect);
        _clearRecipientHost.AddChild(clearCenter);
        var clearIcon = new Label
        {
            Text = "\u00D7",
            MouseFilter = MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        clearIcon.AddThemeFontSizeOverride("font_size", 20);
        clearIcon.AddThemeColorOverride("font_color", new Color(0.75f, 0.75f, 0.78f));
        clearCenter.AddChild(clearIcon);
        AddChild(_clearRecipientHost);

        _input = new LineEdit
        {
            FocusMode = FocusModeEnum.All,
            CaretBlink = true,
            KeepEditingOnTextSubmit = true,
        };
        _input.AddThemeStyleboxOverride("normal", TransparentStyle);
        _input.AddThemeStyleboxOverride("focus", TransparentStyle);
        _input.AddThemeStyleboxOverride("read_only", TransparentStyle);
        _input.AddThemeColorOverride("font_placeholder_color", new Color("8a7c6c"));
        _input.AddThemeFontOverride("font", LoginDesign.SansMedium);
        _input.FocusEntered += ApplyFieldChrome;
        _input.FocusExited += ApplyFieldChrome;
        _input.TextChanged += OnInputTextChanged;
        _input.TextSubmitted += OnLineSubmitted;
        _input.GuiInput += OnLineGuiInput;
        AddChild(_input);

        Resized += ApplyLayout;
        // Deferred so layout also runs once after the control has been sized; ApplyLayout falls
        // back to CustomMinimumSize while Size is zero.
        CallDeferred(MethodName.ApplyLayout);
        // Processing stays off until FocusForTyping arms the frame counter.
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        // With a counter of 2, the first frame lowers it to 1 and returns, and the second frame
        // lowers it to 0 and activates typing.
        if (_typingFocusDelayFrames <= 0)
        {
            SetProcess(false);
            return;
        }

        _typingFocusDelayFrames--;
        if (_typingFocusDelayFrames > 0)
        {
            return;
        }

        ActivateTyping();
        SetProcess(false);
    }

    public bool HasInputFocus()
        => IsInstanceValid(_input) && _input.HasFocus();

    public void GrabFocus()
    {
        _input.GrabFocus();
    }

    /// <summary>
    /// Caret at end (no text selection). Virtual keyboard is deferred by two
    /// frames so it cannot compete with the click that set focus.
    /// </summary>
    public void FocusForTyping()
    {
        if (!IsInstanceValid(_input))
        {
            return;
        }

        PlaceCaretAtEnd();
        _typingFocusDelayFrames = 2;
        SetProcess(true);
    }

    public void ReleaseFocus()
    {
        _input.ReleaseFocus();
    }

    /// <summary>Send address marker stays visible; only clear selection highlight.</summary>
    public void Deselect()
        => _input.Deselect();

    private void PlaceCaretAtEnd()
    {
        _input.Deselect();
        _input.CaretColumn = _input.Text.Length;
    }

    private void ActivateTyping()
    {
        // Activation is skipped if the field was freed, made read-only or hidden during the delay.
        if (!IsInstanceValid(_input) || !_input.Editable || !IsVisibleInTree())
        {
            return;
        }

        _input.Edit();
        PlaceCaretAtEnd();
        // A maximum length of -1 places no limit, and equal selection start and end pass a bare
        // caret at the end of the text.
        DisplayServer.VirtualKeyboardShow(
            _input.Text,
            _input.GetGlobalRect(),
            DisplayServer.VirtualKeyboardType.Default,
            -1,
            _input.CaretColumn,
            _input.CaretColumn);
    }

    public void Clear()
    {
        _input.Clear();
        UpdateClearRecipientButton();
    }

    public void InsertTextAtCaret(string text)
    {
        if (!IsInstanceValid(_input) || string.IsNullOrEmpty(text))
        {
            return;
        }

        var current = _input.Text ?? string.Empty;
        // The caret is clamped, so inserting ":)" into "hello" at caret 2 gives "he:)llo" with the
        // caret at 4.
        var caret = Mathf.Clamp(_input.CaretColumn, 0, current.Length);
        // The guard keeps the inserted text from being rewritten as a smile shortcut, and
        // TextEdited is raised by hand below.
        _replacingSmileShortcut = true;
        _input.Text = current[..caret] + text + current[caret..];
        _input.CaretColumn = caret + text.Length;
        _replacingSmileShortcut = false;
        UpdateClearRecipientButton();
        TextEdited?.Invoke();
    }

    private void OnLineGuiInput(InputEvent @event)
    {
        // Non-key events and unmatched keys fall through to the LineEdit's normal editing.
        if (@event is not InputEventKey key
            || !ChatInputShortcuts.TryMatch(key, out var shortcut))
        {
            return;
        }

        // A tab switch takes precedence over send. A matched shortcut with neither flag is still
        // consumed and still suppresses submit.
        if (shortcut.SwitchTab)
        {
            TabShortcutPressed?.Invoke(shortcut.TabIndex);
        }
        else if (shortcut.Send)
        {
            SendShortcutPressed?.Invoke(shortcut.Route);
        }

        _suppressLineSubmit = true;
        // The deferred reset keeps the flag from lingering and eating a later Enter when no submit
        // followed this key.
        Callable.From(() => _suppressLineSubmit = false).CallDeferred();
        _input.AcceptEvent();
    }

    private void OnLineSubmitted(string text)
    {
        if (_suppressLineSubmit)
        {
            _suppressLineSubmit = false;
            return;
        }

        MessageSubmitted?.Invoke(text);
    }

    private void OnInputTextChanged(string text)
    {
        if (!_replacingSmileShortcut
            && SmileCatalog.TryApplyShortcut(text, _input.CaretColumn, out var replacement, out var nextCaret))
        {
            _replacingSmileShortcut = true;
            _input.Text = replacement;
            _input.CaretColumn = nextCaret;
            _replacingSmileShortcut = false;
        }

        // The button update and TextEdited run for every change, whether or not a replacement
        // happened.
        UpdateClearRecipientButton();
        TextEdited?.Invoke();
    }

    private void OnClearRecipientGuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            OnClearRecipientPressed();
        }
    }

    private void OnClearRecipientPressed()
    {
        _input.Text = ChatNickParser.RemoveLeadingRecipientPrefix(_input.Text);
        // Focus returns to the input so typing can continue after the click.
        _input.CaretColumn = 0;
        UpdateClearRecipientButton();
        _input.GrabFocus();
    }

    private void UpdateClearRecipientButton()
    {
        if (!IsInstanceValid(_clearRecipientHost))
        {
            return;
        }

        // Visibility follows whether the text starts with a recipient prefix, and layout is rerun
        // because the input shifts.
        _clearRecipientHost.Visible = ChatNickParser.TryGetLeadingRecipientPrefix(_input.Text, out _);
        ApplyLayout();
    }

    private void ApplyLayout()
    {
        if (!IsInstanceValid(_background) || !IsInstanceValid(_input))
        {
            return;
        }

        // Example at 300x38 with the button shown: clearWidth is 32, the input sits at x 46 with
        // width 300-28-32 = 240, and the button sits at x 14, y -4+(38-28)/2 = 1. Without the
        // button, the input is at x 14 with width 272.
        var size = Size;
        if (size.X <= 0f || size.Y <= 0f)
        {
            size = CustomMinimumSize;
        }

        if (size.X <= 0f || size.Y <= 0f)
        {
            return;
        }

        const float overlap = 4f;
        const float bgPad = 3f;
        // The background spans y -7 to 37 (height 44); clipping is off so these offsets are not
        // cut.
        _background.Position = new Vector2(0f, -bgPad - overlap);
        _background.Size = new Vector2(size.X, size.Y + bgPad * 2f);
        ClipContents = false;

        float clearWidth = 0f;
        if (_clearRecipientHost.Visible)
        {
            clearWidth = ClearRecipientButtonSize + ClearRecipientButtonGap;
        }

        _input.Position = new Vector2(14f + clearWidth, -overlap);
        _input.Size = new Vector2(Mathf.Max(0f, size.X - ClearRecipientButtonSize - clearWidth), size.Y);

        if (_clearRecipientHost.Visible)
        {
            _clearRecipientHost.Position = new Vector2(
                14f,
                _input.Position.Y + (_input.Size.Y - ClearRecipientButtonSize) * 0.5f);
            _clearRecipientHost.Size = new Vector2(ClearRecipientButtonSize, ClearRecipientButtonSize);
        }
    }

    private void ApplyFieldChrome()
    {
        if (!IsInstanceValid(_background) || !IsInstanceValid(_input))
        {
            return;
        }

        // The disabled texture wins over the focus texture, and the normal texture is used
        // otherwise.
        _background.Texture = !_input.Editable
            ? LoginDesign.FieldDisabled
            : _input.HasFocus()
                ? LoginDesign.FieldFocus
                : LoginDesign.FieldNormal;
    }

    /// <summary>
    /// 12-pixel margins keep the texture corners unstretched; the patch ignores the mouse so clicks
    /// reach the LineEdit.
    /// </summary>
    private static NinePatchRect CreateInputPatch(Texture2D texture)
        => new()
        {
            Texture = texture,
            PatchMarginLeft = 12,
            PatchMarginTop = 12,
            PatchMarginRight = 12,
            PatchMarginBottom = 12,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
            MouseFilter = MouseFilterEnum.Ignore,
        };

    /// <summary>
    /// A shared empty style lets the LineEdit draw no box of its own over the nine-patch.
    /// </summary>
    private static readonly StyleBoxEmpty TransparentStyle = new();
    private float _fieldHeight = 38f;
}
