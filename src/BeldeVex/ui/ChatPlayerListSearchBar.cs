/*
 * A player-list search field built in code: _Ready fills a horizontal row with an expanding
 * ChatTextInput, a square clear button sized to the field height, and a trailing spacer. Setters
 * store values in fields first, so values set before _Ready are used when the children are
 * created, and later calls also update the live children. Typing refreshes the clear button's
 * opacity, then raises TextChanged. Clearing raises TextChanged with an empty string, then
 * Cleared.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>玩家列表的搜索栏，右侧带清空按钮。</summary>
public partial class ChatPlayerListSearchBar : Control
{
    /// <summary>
    /// Used as the row's separation constant, cast to whole pixels.
    /// </summary>
    private const float ClearGap = 4f;
    private const int SearchFontSize = 13;

    /// <summary>
    /// Kept so a size chosen before BindInput runs is still applied there.
    /// </summary>
    private int _searchFontSize = 13;
    private HBoxContainer _row = null!;
    private ChatTextInput _input = null!;
    private TextureButton _clearButton = null!;
    private Control _trailingSpacer = null!;
    /// <summary>
    /// Also the side length of the square clear button.
    /// </summary>
    private float _fieldHeight = 24f;
    /// <summary>
    /// Width of the spacer after the clear button, which leaves room on the right edge.
    /// </summary>
    private float _trailingGap;

    public event System.Action<string>? TextChanged;
    public event System.Action? Cleared;

    public string Text
    {
        // Returns an empty string instead of touching a child that was never created or has been
        // freed.
        get => IsInstanceValid(_input) ? _input.Text : string.Empty;
        set
        {
            if (!IsInstanceValid(_input)) return;
            _input.Text = value;
            // Only the button's opacity is refreshed here; this setter raises no event itself.
            UpdateClearButton();
        }
    }

    public float FieldHeight
    {
        get => _fieldHeight;
        set
        {
            // Clamped so that, for example, 0 or a negative value becomes 1.
            _fieldHeight = Mathf.Max(1f, value);
            // Keeps the current minimum width and changes only the height.
            CustomMinimumSize = new Vector2(CustomMinimumSize.X, _fieldHeight);
            if (IsInstanceValid(_input))
                _input.FieldHeight = _fieldHeight;

            if (IsInstanceValid(_clearButton))
                _clearButton.CustomMinimumSize = new Vector2(_fieldHeight, _fieldHeight);
        }
    }

    public override void _Ready()
    {
        ClipContents = false;
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(0f, _fieldHeight);

        _row = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _row.AddThemeConstantOverride("separation", (int)ClearGap);
        _row.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_row);

        _input = new ChatTextInput
        {
            FieldHeight = _fieldHeight,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Stop,
        };
        _row.AddChild(_input);

        _clearButton = new TextureButton
        {
            FocusMode = FocusModeEnum.None,
            IgnoreTextureSize = true,
            StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            TextureNormal = InventoryIconTextures.SearchClear,
            MouseFilter = MouseFilterEnum.Stop,
            CustomMinimumSize = new Vector2(_fieldHeight, _fieldHeight),
        };
        _clearButton.Pressed += OnClearPressed;
        _row.AddChild(_clearButton);

        _trailingSpacer = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(_trailingGap, 0f),
        };
        _row.AddChild(_trailingSpacer);

        // Deferred; BindInput hooks nothing if the inner Input is not valid by then.
        CallDeferred(MethodName.BindInput);
    }

    private void BindInput()
    {
        if (!IsInstanceValid(_input) || !IsInstanceValid(_input.Input))
            return;

        _input.Input.AddThemeFontSizeOverride("font_size", _searchFontSize);
        _input.Input.TextChanged += OnInputTextChanged;
    }

    public void SetLayoutWidth(float width, float trailingGap)
    {
        _trailingGap = Mathf.Max(0f, trailingGap);
        // The width is clamped to at least 1. The height always follows _fieldHeight.
        float w = Mathf.Max(1f, width);
        CustomMinimumSize = new Vector2(w, _fieldHeight);
        if (IsInstanceValid(_trailingSpacer))
            _trailingSpacer.CustomMinimumSize = new Vector2(_trailingGap, 0f);
    }

    public void SetSearchFontSize(int fontSize)
    {
        // Never below 11, so a request for 9 gives 11.
        _searchFontSize = Mathf.Max(11, fontSize);
        if (IsInstanceValid(_input) && IsInstanceValid(_input.Input))
            _input.Input.AddThemeFontSizeOverride("font_size", _searchFontSize);
    }

    public void SetPlaceholder(string text)
    {
        if (IsInstanceValid(_input))
            _input.PlaceholderText = text;
    }

    public void SetClearTooltip(string text)
    {
        if (IsInstanceValid(_clearButton))
            _clearButton.TooltipText = text;
    }

    public void RefreshLayout()
    {
        if (IsInstanceValid(_row))
            _row.QueueSort();
    }

    private void OnInputTextChanged(string text)
    {
        UpdateClearButton();
        TextChanged?.Invoke(text);
    }

    private void OnClearPressed()
    {
        // When the field is already empty, nothing happens, so no duplicate events are raised.
        if (string.IsNullOrEmpty(_input.Text)) return;
        _input.Text = string.Empty;
        UpdateClearButton();
        // TextChanged is raised before Cleared, so listeners see the empty filter first.
        TextChanged?.Invoke(string.Empty);
        Cleared?.Invoke();
        if (IsInstanceValid(_input.Input))
            _input.Input.GrabFocus();
    }

    private void UpdateClearButton()
    {
        if (!IsInstanceValid(_clearButton)) return;
        bool hasText = !string.IsNullOrEmpty(_input.Text);
        // When the field is empty, the button dims to 35% alpha but stays clickable;
        // OnClearPressed then does nothing.
        _clearButton.Modulate = hasText
            ? Colors.White
            : new Color(1f, 1f, 1f, 0.35f);
    }
}
