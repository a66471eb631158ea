/*
 * Square button for touch and mouse, built from child controls. _Ready sizes the control and
 * creates a plate panel, a rotatable icon slot holding a TextureRect and a hidden selection frame,
 * then hooks up hover events. Pointer input passes from _GuiInput to HandlePointer, which tracks a
 * press that began on the button and fires on a release over the hit area. Every change of hover,
 * press, enabled or toggle state goes through UpdateVisualState, which restyles the plate, tints
 * the icon and shows or hides the frame. Setters and SetIcon may run before _Ready; they only
 * store state, and _Ready applies it once the children exist.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Mobile-first square command button: real child widgets, not composited texture chrome.
/// Positive modifier z-index orders the icon above the plate; selection frame above both.
/// Icon scales with button (ButtonSize / 2); toggle selection: button tones off, outline frame.
/// </summary>
public partial class SmallStateButton : Control
{
    /// <summary>
    /// Default edge length, used by _Ready when no custom minimum size was configured.
    /// </summary>
    public const float ButtonSize = 48f;
    private const float IconAtNormal = 24f;

    private Panel? _plate;
    private Control? _iconSlot;
    private TextureRect? _icon;
    /// <summary>
    /// Icon and rotation are kept here so SetIcon can be called before the child TextureRect
    /// exists; ApplyPendingIcon copies them once it does.
    /// </summary>
    private Texture2D? _pendingIcon;
    private float _pendingIconRotation;
    private bool _hovered;
    /// <summary>
    /// True from a press that landed on the button until the matching release or a mouse exit; it
    /// drives the pressed face and activation.
    /// </summary>
    private bool _pressedInside;
    /// <summary>
    /// Set by a touch event so that mouse events emulated from that touch are dropped instead of
    /// handled a second time.
    /// </summary>
    private bool _swallowEmulatedMouse;
    private bool _enabled = true;
    private bool _toggleMode;
    private bool _buttonPressed;
    private bool _showToggleSelection;
    private Panel? _toggleSelectionFrame;

    public event System.Action? Pressed;
    public event System.Action<bool>? Toggled;

    [Export]
    public bool ShowToggleSelection
    {
        get => _showToggleSelection;
        set
        {
            _showToggleSelection = value;
            UpdateVisualState();
        }
    }

    [Export]
    public bool ToggleMode
    {
        get => _toggleMode;
        set
        {
            if (_toggleMode == value) return;
            _toggleMode = value;
            UpdateVisualState();
        }
    }

    public bool ButtonPressed
    {
        get => _buttonPressed;
        set
        {
            if (_buttonPressed == value) return;
            // Setting this from code only updates visuals; Toggled and Pressed fire only on
            // pointer activation in HandlePointer.
            _buttonPressed = value;
            UpdateVisualState();
        }
    }

    /// <summary>Shadows Control tooltip so stock controls' TooltipText assignment still works.</summary>
    public new string TooltipText
    {
        get => base.TooltipText;
        set => base.TooltipText = value;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            // Clearing the pointer flags means re-enabling starts idle, not in a stale pressed or
            // swallowing state.
            if (!_enabled)
            {
                _hovered = false;
                _pressedInside = false;
                _swallowEmulatedMouse = false;
            }
            UpdateVisualState();
        }
    }

    public bool Disabled
    {
        get => !_enabled;
        set => Enabled = !value;
    }

    public override void _Ready()
    {
        // The larger configured axis wins so the button stays square; a minimum of 40x32 becomes
        // 40x40, and 0x0 falls back to ButtonSize.
        float configured = Mathf.Max(CustomMinimumSize.X, CustomMinimumSize.Y);
        float edge = configured > 0f ? configured : ButtonSize;
        CustomMinimumSize = new Vector2(edge, edge);
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        _plate = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        _plate.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_plate);

        // With the default 48 edge: glyph 24, half 12, pad 12, which centers the slot and puts its
        // pivot at its middle.
        float glyph = IconSide(edge);
        float half = glyph * 0.5f;
        float pad = (edge - glyph) * 0.5f;
        _iconSlot = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 1,
            Position = new Vector2(pad, pad),
            Size = new Vector2(glyph, glyph),
            PivotOffset = new Vector2(half, half),
        };
        _iconSlot.SetAnchorsPreset(LayoutPreset.TopLeft);
        AddChild(_iconSlot);

        // The icon fills the slot; KeepAspectCentered replaces the helper's Scale mode so
        // non-square textures keep their proportions.
        _icon = CreateFullRectLayer(null, 0);
        _icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _iconSlot.AddChild(_icon);

        _toggleSelectionFrame = new Panel
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
            ZIndex = 2,
        };
        _toggleSelectionFrame.SetAnchorsPreset(LayoutPreset.FullRect);
        var selectionFrame = new StyleBoxFlat
        {
            BgColor = Colors.Transparent,
            BorderColor = new Color(0.72f, 0.42f, 0.2f, 0.75f),
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
        };
        _toggleSelectionFrame.AddThemeStyleboxOverride("panel", selectionFrame);
        AddChild(_toggleSelectionFrame);

        // The children must exist before the pending icon and visual state are applied, and
        // LayoutIcon then recomputes the slot from the actual Size.
        ApplyPendingIcon();
        UpdateVisualState();
        LayoutIcon();
        MouseEntered += () => { _hovered = true; UpdateVisualState(); };
        // Leaving cancels a press in progress, so dragging off and releasing outside does not
        // activate.
        MouseExited += () => { _hovered = false; _pressedInside = false; UpdateVisualState(); };
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
            LayoutIcon();
    }

    public void ApplyButtonSize(float size)
    {
        float edge = Mathf.Max(1f, size);
        CustomMinimumSize = new Vector2(edge, edge);
        Size = new Vector2(edge, edge);
        LayoutIcon();
    }

    private void LayoutIcon()
    {
        // Resize notifications can arrive before _Ready creates the slot.
        if (!GodotObject.IsInstanceValid(_iconSlot))
            return;
        // Uses the shorter side so the icon fits; with 60x48 the glyph is 24 and the pad is 12 on
        // both axes, so the slot is centered vertically but sits toward the left.
        float edge = Mathf.Min(Size.X, Size.Y);
        if (edge < 1f)
            return;
        float glyph = IconSide(edge);
        float pad = (edge - glyph) * 0.5f;
        float half = glyph * 0.5f;
        _iconSlot.Position = new Vector2(pad, pad);
        _iconSlot.Size = new Vector2(glyph, glyph);
        _iconSlot.PivotOffset = new Vector2(half, half);
    }

    public void SetIcon(Texture2D icon, float rotationDegrees = 0f)
    {
        _pendingIcon = icon;
        _pendingIconRotation = rotationDegrees;
        ApplyPendingIcon();
    }

    private void ApplyPendingIcon()
    {
        // A null icon is ignored and the current texture stays in place.
        if (_pendingIcon == null || !GodotObject.IsInstanceValid(_icon) || !GodotObject.IsInstanceValid(_iconSlot))
            return;
        _icon.Texture = _pendingIcon;
        // Rotation is set on the slot, whose pivot is its center, so the texture turns about its
        // own middle.
        _iconSlot.Rotation = Mathf.DegToRad(_pendingIconRotation);
    }

    public override bool _HasPoint(Vector2 point)
    {
        // Buttons of 34 px or less on their larger side get an 8 px margin on every side; a 32x32
        // button accepts points from -8 to 40, while a 48 px button accepts only its own rect.
        float expand = ExpandTouch ? 8f : 0f;
        var rect = new Rect2(-expand, -expand, Size.X + expand * 2f, Size.Y + expand * 2f);
        return rect.HasPoint(point);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!_enabled)
            return;

        // Emulated mouse (emulate_mouse_from_touch) arrives after touch; swallow it so
        // a single tap does not activate the button twice.
        if (@event is InputEventScreenTouch touch)
        {
            _swallowEmulatedMouse = true;
            // Touch positions are local, so they are moved into canvas coordinates to match the
            // global rectangle HitRect compares against.
            HandlePointer(touch.Pressed, GetGlobalTransformWithCanvas() * touch.Position);
            AcceptEvent();
        }
        else if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            // While swallowing, every left-button event is consumed; the release clears the flag
            // so later real clicks are handled normally.
            if (_swallowEmulatedMouse)
            {
                if (!mouse.Pressed)
                    _swallowEmulatedMouse = false;
                AcceptEvent();
                return;
            }
            HandlePointer(mouse.Pressed, mouse.GlobalPosition);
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
        // Activation needs both a press that started here and a release inside the hit rectangle.
        bool activate = _pressedInside && HitRect().HasPoint(globalPosition);
        _pressedInside = false;
        UpdateVisualState();
        if (activate)
        {
            // A toggle flips first, which restyles through the setter; Toggled then reports the
            // new value, and Pressed fires on every activation.
            if (_toggleMode)
            {
                ButtonPressed = !_buttonPressed;
                Toggled?.Invoke(_buttonPressed);
            }
            Pressed?.Invoke();
        }
    }

    private void UpdateVisualState()
    {
        if (!GodotObject.IsInstanceValid(_plate))
            return;
        // Resets the control's own tint; dimming is done through the icon tint and the face style
        // instead.
        Modulate = Colors.White;
        // Face priority is disabled, then pressed (a live press, or a checked toggle with no frame
        // to show it), then hover, then normal; with ShowToggleSelection a checked toggle keeps
        // its normal or hover face and shows the frame instead.
        bool toggleChecked = _enabled && _toggleMode && _buttonPressed;
        bool showFrame = _showToggleSelection && toggleChecked;
        GameButtonFace face;
        if (!_enabled)
            face = GameButtonFace.Disabled;
        else if (_pressedInside || (toggleChecked && !showFrame))
            face = GameButtonFace.Pressed;
        else
            face = _hovered ? GameButtonFace.Hover : GameButtonFace.Normal;
        _plate.AddThemeStyleboxOverride("panel", GameButtonTheme.FaceStyle("BtnSquare", face));
        if (GodotObject.IsInstanceValid(_icon))
        {
            // A disabled icon is greyed to 40% alpha; a held press fades it slightly to 85%.
            _icon.Modulate = !_enabled
                ? new Color(0.7f, 0.7f, 0.7f, 0.4f)
                : _pressedInside ? new Color(1f, 1f, 1f, 0.85f) : Colors.White;
        }
        if (GodotObject.IsInstanceValid(_toggleSelectionFrame))
            _toggleSelectionFrame.Visible = showFrame;
    }

    private bool ExpandTouch => Mathf.Max(Size.X, Size.Y) <= 34f;

    private Rect2 HitRect()
    {
        Rect2 rect = GetGlobalRect();
        if (!ExpandTouch)
            return rect;
        // The same 8 px margin as _HasPoint, here in global coordinates for the release test.
        int expand = 8;
        return new Rect2(
            rect.Position - new Vector2(expand, expand),
            rect.Size + new Vector2(expand * 2f, expand * 2f));
    }

    private static float IconSide(float buttonSize) => buttonSize * 0.5f;

    private static TextureRect CreateFullRectLayer(Texture2D? texture, int zIndex)
    {
        var layer = new TextureRect
        {
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = zIndex,
        };
        layer.SetAnchorsPreset(LayoutPreset.FullRect);
        return layer;
    }
}
