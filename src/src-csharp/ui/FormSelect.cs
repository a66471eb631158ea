/*
 * A dropdown field that keeps its own list of text and id entries, mirrored index for index in the
 * PopupMenu owned by a FormDropdownButton child. _Ready creates the background, the value label
 * and the button. A press on the field or on the button goes through OpenPopup. A chosen id is
 * mapped back to a list index, which updates the label and the radio icons and raises
 * ItemSelected. Layout is recomputed on every resize and once deferred after setup, with sizes
 * scaled by PortraitUi.PopupScale. Clear, AddItem and SetItemText dereference the popup, so they
 * need _Ready to have run first.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Dropdown field: <see cref="FormDropdownButton"/> with built-in popup.
/// </summary>
public partial class FormSelect : Control
{
    /// <summary>
    /// Entry i matches popup item i; the stored Id lets OnPopupItemSelected turn the popup's
    /// IdPressed id back into an index.
    /// </summary>
    private readonly List<ItemEntry> _items = new();
    private TextureRect? _background;
    private LoginChromeFrame? _chrome;
    private Label? _selectedLabel;
    private FormDropdownButton? _dropdownButton;
    private PopupMenu? _popup;
    private bool _loginChrome;

    private float _fieldHeight = 46f;
    private int _fontSize = 18;
    /// <summary>
    /// -1 means nothing is selected; once an item exists, AddItem makes this at least 0.
    /// </summary>
    private int _selectedIndex = -1;
    private bool _enabled = true;
    /// <summary>
    /// Time of the last open from _GuiInput, used for the 120 ms debounce.
    /// </summary>
    private ulong _lastOpenMsec;

    [Export(PropertyHint.None)]
    public float FieldHeight
    {
        get => _fieldHeight;
        set
        {
            // Kept at least 1, and min size and button size use the scaled value, e.g. 46 at scale
            // 1.5 gives 69.
            _fieldHeight = Mathf.Max(1f, value);
            CustomMinimumSize = new Vector2(0f, EffectiveFieldHeight);
            if (IsInstanceValid(_dropdownButton))
                _dropdownButton!.ButtonSize = FormMetrics.ComputeDropdownButtonSize(EffectiveFieldHeight);
            ApplyLayout();
        }
    }

    [Export(PropertyHint.None)]
    public int FontSize
    {
        get => _fontSize;
        set
        {
            _fontSize = value;
            if (IsInstanceValid(_selectedLabel))
                _selectedLabel!.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
        }
    }

    public int Selected
    {
        get => _selectedIndex;
        set
        {
            // With no items the index becomes -1; otherwise it is clamped, so 7 with three items
            // gives 2 and -5 gives 0. Setting this never raises ItemSelected.
            if (_items.Count == 0)
            {
                _selectedIndex = -1;
                UpdateSelectedLabel();
                return;
            }

            _selectedIndex = Mathf.Clamp(value, 0, _items.Count - 1);
            UpdateSelectedLabel();
            RefreshRadioIndicators();
        }
    }

    public int ItemCount => _items.Count;

    public bool Disabled
    {
        get => !_enabled;
        set
        {
            // Login chrome shows the disabled state through textures and colours; the plain field
            // fades to 45% alpha instead.
            _enabled = !value;
            if (IsInstanceValid(_dropdownButton))
                _dropdownButton!.Disabled = value;
            if (_loginChrome)
                ApplyLoginChromeState();
            else
                Modulate = _enabled ? Colors.White : DisabledModulate;
        }
    }

    public event Action<long>? ItemSelected;

    /// <summary>
    /// Use the login card chrome for the field and its arrow button.
    /// </summary>
    public void UseLoginChrome()
    {
        _loginChrome = true;
        // Before the node is ready only the flag is set, and _Ready builds the chrome once the
        // children exist.
        if (IsNodeReady())
            EnsureLoginChrome();
    }

    public PopupMenu? Popup => _popup;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(0f, EffectiveFieldHeight);
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        _background = CreateScaledTexture(FormTextures.TextInput);
        AddChild(_background);

        _selectedLabel = new Label
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _selectedLabel.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
        _selectedLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.95f, 0.98f, 1f));
        AddChild(_selectedLabel);

        _dropdownButton = new FormDropdownButton
        {
            Name = "DropdownButton",
            ButtonSize = FormMetrics.ComputeDropdownButtonSize(EffectiveFieldHeight),
            AutoOpenPopup = false,
        };
        AddChild(_dropdownButton);

        _popup = _dropdownButton.Popup;
        _popup.IdPressed += OnPopupItemSelected;
        // Initial theme only; OpenPopup reapplies the theme with the current font size every time.
        FormPopupTheme.Apply(_popup, 20);

        _dropdownButton.Pressed += OpenPopup;

        if (_loginChrome)
            EnsureLoginChrome();

        Resized += ApplyLayout;
        // Deferred because Size may not be laid out yet during _Ready.
        CallDeferred(MethodName.ApplyLayout);
        UpdateSelectedLabel();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!_enabled || _items.Count == 0)
            return;

        bool activate = false;
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            activate = true;
        else if (@event is InputEventScreenTouch touch && touch.Pressed)
            activate = true;

        if (!activate)
            return;

        ulong now = Time.GetTicksMsec();
        // A press within 120 ms of the last open is still accepted, so it does not reach other
        // controls, but it does not reopen the popup.
        if (now - _lastOpenMsec < 120)
        {
            AcceptEvent();
            return;
        }

        _lastOpenMsec = now;
        OpenPopup();
        AcceptEvent();
    }

    public void Clear()
    {
        _items.Clear();
        _popup!.Clear();
        _selectedIndex = -1;
        UpdateSelectedLabel();
    }

    public void AddItem(string text, int id = -1)
    {
        // The default id is the current count, e.g. 0, 1, 2 for three calls. Explicit ids may
        // repeat, and then the first entry with that id wins on selection.
        if (id < 0)
            id = _items.Count;

        _items.Add(new ItemEntry(text, id));
        _popup!.AddIconItem(FormTextures.RadioEmpty, text, id);
        // The first item added is selected through the Selected setter, which also updates the
        // label and icons.
        if (_selectedIndex < 0)
            Selected = 0;
        else
            RefreshRadioIndicators();
    }

    public void SetItemText(int index, string text)
    {
        if (index < 0 || index >= _items.Count)
            return;
        _items[index] = new ItemEntry(text, _items[index].Id);
        // The popup index equals the list index because both lists are appended in the same order.
        _popup!.SetItemText(index, text);
        if (index == _selectedIndex)
            UpdateSelectedLabel();
    }

    public void OpenPopup()
    {
        if (!_enabled || _items.Count == 0)
            return;

        RefreshRadioIndicators();
        if (_loginChrome)
            FormPopupTheme.ApplyLogin(_popup!, EffectiveFontSize);
        else
            FormPopupTheme.Apply(_popup!, FormPopupTheme.ListFontSize(this, EffectiveFontSize));
        // In login chrome the popup's VisibilityChanged handler resets this pressed look when the
        // popup hides.
        _dropdownButton!.SetChromePressed(true);
        FormPopupTheme.PopupBelow(this, _popup!);
    }

    private void OnPopupItemSelected(long id)
    {
        // Linear search; an id with no matching entry is ignored and raises nothing.
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id != id)
                continue;

            _selectedIndex = i;
            UpdateSelectedLabel();
            RefreshRadioIndicators();
            ItemSelected?.Invoke(id);
            return;
        }
    }

    private void RefreshRadioIndicators()
    {
        if (!IsInstanceValid(_popup))
            return;

        for (int i = 0; i < _popup!.ItemCount; i++)
        {
            // Only the row at _selectedIndex gets the filled radio; with -1 every row shows empty.
            Texture2D indicator = i == _selectedIndex
                ? FormTextures.RadioSelected
                : FormTextures.RadioEmpty;
            _popup.SetItemIcon(i, indicator);
        }
    }

    private void UpdateSelectedLabel()
    {
        if (!IsInstanceValid(_selectedLabel))
            return;

        _selectedLabel!.Text = _selectedIndex >= 0 && _selectedIndex < _items.Count
            ? _items[_selectedIndex].Text
            : string.Empty;
    }

    private void ApplyLayout()
    {
        if (!IsInstanceValid(_background) || !IsInstanceValid(_selectedLabel) || !IsInstanceValid(_dropdownButton))
            return;

        CustomMinimumSize = new Vector2(0f, EffectiveFieldHeight);
        _selectedLabel!.AddThemeFontSizeOverride("font_size", EffectiveFontSize);

        Vector2 size = Size;
        // CustomMinimumSize has width 0, so this fallback still fails the check below, and layout
        // waits until the control has a real width.
        if (size.X <= 0f || size.Y <= 0f)
            size = CustomMinimumSize;
        if (size.X <= 0f || size.Y <= 0f)
            return;

        _background!.Position = Vector2.Zero;
        _background.Size = size;

        if (_loginChrome && _chrome != null)
        {
            _chrome.Position = Vector2.Zero;
            _chrome.Size = size;
            _dropdownButton!.CustomMinimumSize = new Vector2(40f, 40f);
            _dropdownButton.Size = new Vector2(40f, 40f);
            // Fixed login geometry: a 40 px button 4 px in from the right and top. The label
            // starts at 16 and stops 52 from the right, so width 300 gives button x 256 and label
            // width 232. The font is fixed at 22, overriding the scaled size.
            _dropdownButton.Position = new Vector2(Mathf.Max(0f, size.X - 40f - 4f), 4f);
            _selectedLabel.Position = new Vector2(16f, 0f);
            _selectedLabel.Size = new Vector2(
                Mathf.Max(0f, size.X - 16f - 52f),
                size.Y);
            _selectedLabel.AddThemeFontSizeOverride("font_size", 22);
            return;
        }

        float buttonSize = FormMetrics.ComputeDropdownButtonSize(size.Y);
        _dropdownButton!.CustomMinimumSize = new Vector2(buttonSize, buttonSize);
        _dropdownButton.Size = new Vector2(buttonSize, buttonSize);
        _dropdownButton.Position = FormMetrics.ComputeDropdownButtonPosition(size, buttonSize);

        // The label runs from the scaled padding up to the button's left edge and is clipped
        // there.
        float padX = 12f * PortraitUi.PopupScale(this);
        _selectedLabel.Position = new Vector2(padX, 0f);
        _selectedLabel.Size = new Vector2(
            Mathf.Max(0f, _dropdownButton.Position.X - padX),
            size.Y);
    }

    /// <summary>
    /// e.g. 18 at scale 1.5 gives 27; the result is never below 1.
    /// </summary>
    private int EffectiveFontSize =>
        Mathf.Max(1, Mathf.RoundToInt(_fontSize * PortraitUi.PopupScale(this)));

    private float EffectiveFieldHeight => _fieldHeight * PortraitUi.PopupScale(this);

    private void EnsureLoginChrome()
    {
        if (_chrome == null)
        {
            _chrome = new LoginChromeFrame
            {
                Name = "LoginChrome",
                MouseFilter = MouseFilterEnum.Ignore,
            };
            AddChild(_chrome);
            // Index 0 makes the frame draw behind the label and the button.
            MoveChild(_chrome, 0);
            // The null check means this handler is attached once, however often UseLoginChrome is
            // called.
            _popup!.VisibilityChanged += ApplyLoginChromeState;
        }

        _background!.Visible = false;
        _dropdownButton!.UseLoginChrome();
        LoginDesign.StyleValueLabel(_selectedLabel!, LoginDesign.SansMedium, 22, ValueColor());
        ApplyLoginChromeState();
    }

    private void ApplyLoginChromeState()
    {
        if (_chrome == null)
            return;

        bool popupOpen = IsInstanceValid(_popup) && _popup!.Visible;
        // Disabled takes priority over open; the focus texture shows only while the popup is
        // visible.
        _chrome.Texture = !_enabled
            ? LoginDesign.FieldDisabled
            : popupOpen
            ? LoginDesign.FieldFocus
            : LoginDesign.FieldNormal;
        _chrome.QueueRedraw();
        _dropdownButton!.SetChromePressed(popupOpen);
        LoginDesign.StyleValueLabel(_selectedLabel!, LoginDesign.SansMedium, 22, ValueColor());
        // Resets any alpha fade left by the plain disabled path, since login chrome signals
        // disabled through textures instead.
        Modulate = Colors.White;
    }

    private Color ValueColor()
    {
        if (!_enabled)
            return LoginDesign.ValueDisabledColor;
        return LoginDesign.ValueColor;
    }

    private static readonly Color DisabledModulate = new(1f, 1f, 1f, 0.45f);

    private static TextureRect CreateScaledTexture(Texture2D texture) => new()
    {
        Texture = texture,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.Scale,
        MouseFilter = MouseFilterEnum.Ignore,
    };

    /// <summary>
    /// Immutable entry; SetItemText replaces the whole entry and keeps its Id.
    /// </summary>
    private readonly struct ItemEntry
    {
        public readonly string Text;
        public readonly int Id;

        public ItemEntry(string text, int id)
        {
            Text = text;
            Id = id;
        }
    }
}
