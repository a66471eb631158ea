/*
 * A Godot Control that draws a themed button from child nodes it builds in _Ready: a Panel plate,
 * a label, an optional full-size icon and an optional leading icon. Pointer presses set
 * _pressedInside, and a release over the button fires Toggled and then Pressed. Property setters
 * and input lead to UpdateVisualState, which picks the plate style and reapplies label theme and
 * offsets, and to RefreshContentMinimumSize, which sets CustomMinimumSize from logical sizes
 * multiplied by PortraitUi.PopupScale. Setters called before _Ready only store their fields,
 * because the IsInstanceValid guards skip work until the children exist, and _Ready then applies
 * the stored values.
 */
using Godot;

namespace BeldeVex.UI;

public partial class StandardButton : Control
{
	public const float DefaultHeight = 48f;
	public const float HorizontalPadding = 16f;

	private Panel _plate;
	private Label _label;
	private TextureRect _icon;
	private string _text = string.Empty;
	private bool _hovered;
	private bool _pressedInside;
	private bool _enabled = true;
	/// <summary>
	/// Time of the last activation in milliseconds, starting at 0; HandlePointer ignores a second
	/// activation that comes less than 120 ms after it.
	/// </summary>
	private ulong _lastActivateMsec;
	private bool _buttonPressed;
	private int _fontSize = 20;
	private float _buttonHeight = DefaultHeight;
	private bool _autowrap;
	private float _fixedWidth;
	private bool _small;
	private bool _list;
	private bool _fitHeight;
	private bool _selectedUsesActive;
	/// <summary>
	/// Kept so an icon set before _Ready is applied once _icon exists; a set icon hides the label.
	/// </summary>
	private Texture2D _pendingIcon;
	/// <summary>
	/// A non-null value also left-aligns the label, reserves width for the icon and selects the
	/// leading-icon style variation.
	/// </summary>
	private Texture2D _pendingLeadingIcon;
	private TextureRect _leadingIcon;
	private float _leadingIconSize = 28f;

	public event System.Action Pressed;
	public event System.Action<bool> Toggled;

	[Export] public StandardButtonVariant Variant { get; set; }
	[Export] public bool ToggleMode { get; set; }
	public bool Small
	{
		get => _small;
		set
		{
			_small = value;
			RefreshContentMinimumSize();
			UpdateVisualState();
		}
	}
	public bool List
	{
		get => _list;
		set
		{
			_list = value;
			RefreshContentMinimumSize();
			UpdateVisualState();
		}
	}
	public bool FitHeight
	{
		get => _fitHeight;
		set
		{
			_fitHeight = value;
			RefreshContentMinimumSize();
		}
	}
	public bool SelectedUsesActive
	{
		get => _selectedUsesActive;
		set
		{
			_selectedUsesActive = value;
			UpdateVisualState();
		}
	}
	[Export] public string Text
	{
		// Reads the live label once it exists, otherwise the stored text.
		get => IsInstanceValid(_label) ? _label.Text : _text;
		set
		{
			_text = value;
			if (IsInstanceValid(_label))
			{
				_label.Text = value;
			}

			// Width is measured from the text, so a text change recomputes the minimum size.
			RefreshContentMinimumSize();
		}
	}
	/// <summary>
	/// Logical point size of the visible face text. Godot keeps the exported value unchanged on
	/// every desktop, phone, or mobile resolution; <see cref="StandardButton"/> maps that
	/// logical value through its shared portrait multiplier.
	/// </summary>
	[Export] public int FontSize
	{
		get => _fontSize;
		set
		{
			_fontSize = value;
			ApplyLabelTheme();
			RefreshContentMinimumSize();
		}
	}
	/// <summary>
	/// Logical height of the visible face. Scene layout owns the logical base value and screen
	/// mapping.
	/// </summary>
	[Export] public float ButtonHeight
	{
		get => _buttonHeight;
		set
		{
			// Clamped to at least 1 logical unit.
			_buttonHeight = Mathf.Max(1f, value);
			RefreshContentMinimumSize();
		}
	}
	/// <summary>
	/// Keeps the minimum width at the default floor instead of growing it with the label.
	/// </summary>
	[Export] public bool LockWidth { get; set; }
	/// <summary>
	/// Optional exact design-space width. Positive values make the scene's logical width the one
	/// source of truth and replace the button's default word-width floor.
	/// </summary>
	public float FixedWidth
	{
		get => _fixedWidth;
		set
		{
			// Negative values become 0, which RefreshContentMinimumSize treats as no fixed width.
			_fixedWidth = Mathf.Max(0f, value);
			RefreshContentMinimumSize();
		}
	}
	[Export] public bool Autowrap
	{
		get => _autowrap;
		set
		{
			_autowrap = value;
			if (IsInstanceValid(_label))
			{
				_label.AutowrapMode = value ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
			}
		}
	}
	public bool ButtonPressed
	{
		get => _buttonPressed;
		set
		{
			// Setting the same value returns early, so nothing is restyled.
			if (_buttonPressed == value)
			{
				return;
			}

			_buttonPressed = value;
			UpdateVisualState();
		}
	}
	public bool Enabled
	{
		get => _enabled;
		set
		{
			if (_enabled == value)
			{
				return;
			}

			_enabled = value;
			// Disabling clears hover and press because _GuiInput ignores input while disabled, so
			// a release after re-enabling would otherwise find a stale press.
			if (!_enabled)
			{
				_hovered = false;
				_pressedInside = false;
			}

			UpdateVisualState();
		}
	}
	/// <summary>
	/// Inverse view of Enabled, so both names share one state and one early return.
	/// </summary>
	public bool Disabled { get => !Enabled; set => Enabled = !value; }
	public new string TooltipText
	{
		get => base.TooltipText;
		set => base.TooltipText = value;
	}

	public override void _Ready()
	{
		// Stop makes this control receive pointer events; FocusMode None keeps it out of keyboard
		// focus.
		MouseFilter = MouseFilterEnum.Stop;
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		ClipContents = false;

		// The plate, label and icons ignore the mouse so clicks reach this control's _GuiInput.
		_plate = new Panel { MouseFilter = MouseFilterEnum.Ignore };
		_plate.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_plate);

		_label = new Label
		{
			Text = _text,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = _autowrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off,
			ClipText = false,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_label.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_label);
		ApplyLabelTheme();

		_icon = new TextureRect
		{
			Visible = false,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_icon.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_icon);
		// A pending icon is applied before the size refresh and the leading icon after it, so both
		// see the label and icon nodes in place.
		ApplyPendingIcon();
		RefreshContentMinimumSize();
		ApplyLeadingIcon();

		UpdateVisualState();

		MouseEntered += () => { _hovered = true; UpdateVisualState(); };
		MouseExited += () => { _hovered = false; UpdateVisualState(); };
		// Offsets and minimum size depend on Size and on the scale, so both are recomputed on
		// every resize.
		Resized += () =>
		{
			RefreshContentMinimumSize();
			LayoutLeadingIcon();
			LayoutLabelShift();
		};
	}

	public void SetIcon(Texture2D icon)
	{
		_pendingIcon = icon;
		ApplyPendingIcon();
	}

	/// <summary>
	/// Pixel-art row icon displayed to the left of the label.
	/// </summary>
	public void SetLeadingIcon(Texture2D icon, float size)
	{
		_pendingLeadingIcon = icon;
		// Size is a logical value clamped to at least 1; LayoutLeadingIcon multiplies it by the
		// popup scale.
		_leadingIconSize = Mathf.Max(1f, size);
		ApplyLeadingIcon();
	}

	public override bool _HasPoint(Vector2 point)
	{
		// Small buttons accept hits 8 units beyond each edge: a 64x32 button hit-tests the rect
		// (-8, -8, 80, 48).
		float padding = _small ? 8f : 0f;
		return new Rect2(
			-padding,
			-padding,
			Size.X + padding * 2f,
			Size.Y + padding * 2f).HasPoint(point);
	}

	private void ApplyPendingIcon()
	{
		if (_pendingIcon is null || !IsInstanceValid(_icon))
		{
			return;
		}

		_icon.Texture = _pendingIcon;
		_icon.Visible = true;
		// A full icon replaces the text, so the label is hidden.
		_label.Visible = false;
		RefreshContentMinimumSize();
	}

	private void ApplyLeadingIcon()
	{
		if (_pendingLeadingIcon is null || !IsInstanceValid(_label))
		{
			return;
		}

		if (_leadingIcon is null || !IsInstanceValid(_leadingIcon))
		{
			_leadingIcon = new TextureRect
			{
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = MouseFilterEnum.Ignore,
				ZIndex = 2,
			};
			AddChild(_leadingIcon);
		}

		_leadingIcon.Texture = _pendingLeadingIcon;
		// The leading icon sits beside the text, so the label is shown again even if a full icon
		// had hidden it.
		_label.Visible = true;
		_label.HorizontalAlignment = HorizontalAlignment.Left;
		RefreshContentMinimumSize();
		LayoutLeadingIcon();
	}

	private void LayoutLeadingIcon()
	{
		if (_leadingIcon is null || !IsInstanceValid(_leadingIcon) || !IsInstanceValid(_label))
		{
			return;
		}

		float scale = PortraitUi.PopupScale(this);
		float size = _leadingIconSize * scale;
		float pad = ContentPadX * scale;
		float gap = 10f * scale;
		float shift = PressedShift;
		// Vertically centered and moved down by the pressed shift: with Size.Y 48, icon size 28
		// and scale 1, y is 10, or 11 while held.
		_leadingIcon.Position = new Vector2(pad, (Size.Y - size) * 0.5f + shift);
		_leadingIcon.Size = new Vector2(size, size);
		_leadingIcon.Modulate = IconModulate;
		// Label starts after padding, icon and gap: 16 + 28 + 10 = 54 at scale 1 for a normal
		// button.
		_label.OffsetLeft = pad + size + gap;
		_label.OffsetRight = -pad;
		LayoutLabelShift();
	}

	private void LayoutLabelShift()
	{
		if (!IsInstanceValid(_label))
		{
			return;
		}

		float shift = PressedShift;
		_label.OffsetTop = shift;
		_label.OffsetBottom = shift;
		// With a leading icon, LayoutLeadingIcon owns the horizontal offsets, so only the vertical
		// shift is applied here.
		if (_pendingLeadingIcon is not null)
		{
			return;
		}

		float pad = ContentPadX * PortraitUi.PopupScale(this);
		_label.OffsetLeft = pad;
		_label.OffsetRight = -pad;
	}

	private void ApplyLabelTheme()
	{
		if (!IsInstanceValid(_label))
		{
			return;
		}

		_label.AddThemeFontOverride("font", FaceFont);
		_label.AddThemeFontSizeOverride("font_size", EffectiveFontSize);
		_label.AddThemeColorOverride("font_color", FaceTextColor);
		_label.AddThemeColorOverride("font_shadow_color", Colors.Black);
		_label.AddThemeConstantOverride("shadow_offset_x", 0);
		_label.AddThemeConstantOverride("shadow_offset_y", 1);
		// List rows and leading-icon rows align text left; other buttons center it.
		_label.HorizontalAlignment = _list || _pendingLeadingIcon is not null
			? HorizontalAlignment.Left
			: HorizontalAlignment.Center;
		if (IsInstanceValid(_icon))
		{
			_icon.Modulate = IconModulate;
		}
	}

	private int EffectiveFontSize
	{
		get
		{
			float scale = PortraitUi.PopupScale(this);
			// Floors are 19 for list rows, 15 for small buttons and 20 otherwise: a small button
			// with FontSize 12 at scale 1.2 uses max(15, 12) = 15, giving 18.
			int designFloor = _list ? 19 : _small ? 15 : 20;
			// FitHeight cards retain their logical authored text; the floor only applies to
			// button-height rows and ordinary compact buttons.
			int designSize = _fitHeight ? _fontSize : Mathf.Max(designFloor, _fontSize);
			return Mathf.Max(1, Mathf.RoundToInt(designSize * scale));
		}
	}

	private Font FaceFont => _list ? LoginDesign.SansBold : LoginDesign.ScBold;
	private float EffectiveButtonHeight
	{
		get
		{
			float scale = PortraitUi.PopupScale(this);
			// FitHeight uses the authored height as is; otherwise the floor is 32 for small and 48
			// for normal buttons, so ButtonHeight 40 on a normal button gives 48 times the scale.
			return (_fitHeight
				? _buttonHeight
				: _small ? Mathf.Max(_buttonHeight, 32f) : Mathf.Max(_buttonHeight, DefaultHeight))
				* scale;
		}
	}
	private float ContentPadX => _small ? 12f : 16f;
	/// <summary>
	/// While held, the label and leading icon move down by one scaled unit.
	/// </summary>
	private float PressedShift => _enabled && _pressedInside ? PortraitUi.PopupScale(this) : 0f;

	private Color FaceTextColor
	{
		get
		{
			if (!_enabled)
			{
				return GameButtonTheme.DisabledText;
			}

			if (_pressedInside)
			{
				return GameButtonTheme.PressedText;
			}

			// Enabled and not held, the color comes from the variant and whether this is a list
			// row.
			return GameButtonTheme.TextColor(Variant, _list);
		}
	}

	private Color IconModulate
	{
		get
		{
			if (!_enabled)
			{
				return new Color(0.7f, 0.7f, 0.7f, 0.4f);
			}

			return _pressedInside ? new Color(1f, 1f, 1f, 0.85f) : Colors.White;
		}
	}

	/// <summary>
	/// The leading-icon flag is passed only for non-list rows.
	/// </summary>
	private string CurrentVariation => GameButtonTheme.VariationName(
		Variant,
		_small,
		_list,
		_pendingLeadingIcon is not null && !_list);

	public override void _GuiInput(InputEvent @event)
	{
		if (!_enabled)
		{
			return;
		}

		// Only the left mouse button is handled and accepted; a screen touch of any index is
		// handled.
		if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
		{
			HandlePointer(mouse.Pressed, mouse.Position);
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
			UpdateVisualState();
			return;
		}

		// Computed before _pressedInside is cleared, since clearing it would make every release
		// fail.
		bool shouldActivate = _pressedInside && IsLocalOrCanvasHit(localPosition);

		_pressedInside = false;
		UpdateVisualState();

		if (!shouldActivate)
		{
			return;
		}

		ulong now = Time.GetTicksMsec();
		// Unsigned millisecond difference; a release less than 120 ms after the last activation
		// does nothing.
		if (now - _lastActivateMsec < 120)
		{
			return;
		}
		_lastActivateMsec = now;

		if (ToggleMode)
		{
			// The toggle flips and restyles before Toggled receives the new value, and Pressed
			// fires afterwards in toggle mode as well.
			ButtonPressed = !_buttonPressed;
			Toggled?.Invoke(_buttonPressed);
		}

		Pressed?.Invoke();
	}

	private bool IsLocalOrCanvasHit(Vector2 localPosition)
	{
		float padding = _small ? 8f : 0f;
		var local = new Rect2(
			-padding,
			-padding,
			Size.X + padding * 2f,
			Size.Y + padding * 2f);
		// The local rect test is tried first; otherwise the position is mapped to canvas space and
		// tested against the global rect, padded the same way for small buttons.
		if (local.HasPoint(localPosition))
		{
			return true;
		}

		Vector2 canvasPosition = GetGlobalTransformWithCanvas() * localPosition;
		var globalRect = GetGlobalRect();
		if (padding > 0f)
		{
			globalRect = new Rect2(
				globalRect.Position - new Vector2(padding, padding),
				globalRect.Size + new Vector2(padding * 2f, padding * 2f));
		}

		return globalRect.HasPoint(canvasPosition);
	}

	private void UpdateVisualState()
	{
		if (!IsInstanceValid(_plate))
		{
			return;
		}

		// Modulate is reset to white on every update, so disabled and pressed looks come from
		// styles and colors alone.
		Modulate = Colors.White;
		StyleBox style;
		if (!_enabled)
		{
			style = GameButtonTheme.FaceStyle(CurrentVariation, GameButtonFace.Disabled);
		}
		else if (_pressedInside || (ToggleMode && _buttonPressed && !_selectedUsesActive))
		{
			style = GameButtonTheme.FaceStyle(CurrentVariation, GameButtonFace.Pressed);
		}
		else if (ToggleMode && _buttonPressed && _selectedUsesActive)
		{
			style = GameButtonTheme.ActiveStyle();
		}
		else if (_hovered)
		{
			style = GameButtonTheme.FaceStyle(CurrentVariation, GameButtonFace.Hover);
		}
		else
		{
			style = GameButtonTheme.FaceStyle(CurrentVariation, GameButtonFace.Normal);
		}

		_plate.AddThemeStyleboxOverride("panel", style);
		// Text color, icon tint and pressed shift depend on the state just chosen, so theme and
		// layout are reapplied after the style.
		ApplyLabelTheme();
		LayoutLeadingIcon();
		LayoutLabelShift();
	}

	private void RefreshContentMinimumSize()
	{
		if (!IsInstanceValid(_label))
		{
			return;
		}

		// The theme is reapplied first so the label's font size override matches the size used in
		// the measurement below.
		ApplyLabelTheme();
		float scale = PortraitUi.PopupScale(this);
		float measuredFaceHeight = EffectiveButtonHeight;
		// FixedWidth takes precedence over LockWidth and over the text measurement.
		if (_fixedWidth > 0f)
		{
			CustomMinimumSize = new Vector2(
				_fixedWidth * scale,
				measuredFaceHeight);
			return;
		}

		if (LockWidth)
		{
			// With FitHeight a locked width has no floor at all (0).
			float lockedWidth = _fitHeight ? 0f : (_small ? 64f : 96f) * scale;
			CustomMinimumSize = new Vector2(lockedWidth, measuredFaceHeight);
			return;
		}
		float minWidth = (_small ? 64f : 96f) * scale;
		int fontSize = EffectiveFontSize;
		float textWidth = string.IsNullOrEmpty(_text)
			? 0f
			: FaceFont.GetStringSize(_text, HorizontalAlignment.Left, -1, fontSize).X;
		float iconReserve = _pendingLeadingIcon is not null
			? (_leadingIconSize + 10f) * scale
			: 0f;
		// Example at scale 1 on a normal button with 80-unit-wide text and no leading icon: 80 +
		// 32 = 112, which exceeds the 96 floor, so the width is 112.
		float desiredWidth = textWidth + ContentPadX * 2f * scale + iconReserve;
		// Icon-only buttons stay square.
		float width = IsInstanceValid(_icon) && _icon.Visible && string.IsNullOrEmpty(_text)
			? measuredFaceHeight
			: Mathf.Max(minWidth, desiredWidth);
		CustomMinimumSize = new Vector2(width, measuredFaceHeight);
	}
}
