/*
 * A square dropdown trigger that draws either a textured background or, after UseLoginChrome, a
 * nine-patch login style with a centred icon. _Ready builds the background child, adopts a child
 * named PopupMenu if there is one, and wires the hover and input handlers. The hover, disabled and
 * pressed flags all feed UpdateVisualState. A left click or touch press raises Pressed and, when
 * AutoOpenPopup is set, opens the popup below the button, creating it lazily through Popup.
 */
using System;
using Godot;

namespace BeldeVex.UI;

public partial class FormDropdownButton : Control
{
	[Export] public float ButtonSize
	{
		get => CustomMinimumSize.X;
		set
		{
			// Clamps the value to at least 1, so an input of 0 or less still gives a 1x1 square.
			var s = Mathf.Max(1f, value);
			CustomMinimumSize = new Vector2(s, s);
			ApplyLayout();
		}
	}

	[Export] public bool AutoOpenPopup { get; set; } = true;

	public bool Disabled
	{
		get => !_enabled;
		set
		{
			_enabled = !value;
			// Hover is cleared on disable, so after re-enabling the normal texture shows until the
			// mouse enters again.
			if (!_enabled)
				_hovered = false;
			UpdateVisualState();
		}
	}

	private bool _enabled = true;
	private static readonly Godot.Color DisabledModulate = new(1f, 1f, 1f, 0.45f);
	private TextureRect _background;
	private TextureRect _loginIcon;
	private PopupMenu _popup;
	private bool _hovered;
	private bool _pressedVisual;
	private bool _loginChrome;
	private ulong _lastPressMsec;

	public event Action Pressed;

	public PopupMenu Popup => _popup ??= FindOrCreatePopup();

	public void UseLoginChrome()
	{
		_loginChrome = true;
		// Before the node is ready this is skipped, and _Ready adds the icon because it checks
		// _loginChrome.
		if (IsNodeReady())
			EnsureLoginIcon();
		UpdateVisualState();
	}

	public void SetChromePressed(bool pressed)
	{
		if (_pressedVisual == pressed)
			return;
		_pressedVisual = pressed;
		UpdateVisualState();
	}

	public override void _Ready()
	{
		if (CustomMinimumSize.X <= 0f)
			CustomMinimumSize = new Vector2(30, 30);

		MouseFilter = MouseFilterEnum.Stop;
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;

		_background = new TextureRect
		{
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = MouseFilterEnum.Ignore
		};
		AddChild(_background);

		_popup = GetNodeOrNull<PopupMenu>("PopupMenu");
		if (_popup != null)
			FormPopupTheme.Apply(_popup, 20);

		if (_loginChrome)
			EnsureLoginIcon();

		UpdateVisualState();

		Resized += ApplyLayout;
		// The deferred call also lays out once after _Ready, and ApplyLayout falls back to
		// CustomMinimumSize while Size is still zero.
		CallDeferred(MethodName.ApplyLayout);

		MouseEntered += () =>
		{
			_hovered = true;
			UpdateVisualState();
		};
		MouseExited += () =>
		{
			_hovered = false;
			UpdateVisualState();
		};
		GuiInput += OnGuiInput;
	}

	private PopupMenu FindOrCreatePopup()
	{
		var existing = GetNodeOrNull<PopupMenu>("PopupMenu");
		if (existing != null)
		{
			FormPopupTheme.Apply(existing, 20);
			return existing;
		}
		var p = new PopupMenu { Name = "PopupMenu" };
		AddChild(p);
		FormPopupTheme.Apply(p, 20);
		return p;
	}

	private void OnGuiInput(InputEvent @event)
	{
		if (!_enabled)
			return;

		var press = @event is InputEventScreenTouch touch
			? touch.Pressed
			: @event is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left;
		if (!press)
			return;

		var now = Time.GetTicksMsec();
		// Presses within 120 ms of the last accepted one are consumed without effect. For example,
		// a press at 1000 ms is accepted and one at 1080 ms is swallowed.
		if (now - _lastPressMsec < 120)
		{
			AcceptEvent();
			return;
		}
		_lastPressMsec = now;

		Pressed?.Invoke();
		if (AutoOpenPopup)
		{
			_popup ??= Popup;
			FormPopupTheme.PopupBelow(this, _popup);
		}
		AcceptEvent();
	}

	public override void _Draw()
	{
		if (!_loginChrome)
			return;

		var base_ = !_enabled
			? LoginDesign.ComboDisabled
			: _pressedVisual
				? LoginDesign.ComboPressed
				: LoginDesign.ComboNormal;
		LoginDesign.DrawPatch(this, base_, Size, 10, 10, 10, 10, 2f);
	}

	private void EnsureLoginIcon()
	{
		if (_loginIcon != null)
			return;

		_loginIcon = new TextureRect
		{
			Texture = LoginDesign.DropdownIcon,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore
		};
		AddChild(_loginIcon);
	}

	private void UpdateVisualState()
	{
		// Calls made before _Ready has created the background, such as setting Disabled early,
		// only store their flags.
		if (!GodotObject.IsInstanceValid(_background))
			return;

		if (_loginChrome)
		{
			// Login chrome is painted in _Draw, so the texture is hidden and QueueRedraw picks up
			// the new state.
			_background.Visible = false;
			Modulate = Colors.White;
			QueueRedraw();
			return;
		}

		_background.Texture = _enabled && _hovered ? FormTextures.DropdownButtonHover : FormTextures.DropdownButton;
		Modulate = _enabled ? Colors.White : DisabledModulate;
	}

	private void ApplyLayout()
	{
		if (!GodotObject.IsInstanceValid(_background))
			return;

		var size = Size;
		if (size.X <= 0f || size.Y <= 0f)
			size = CustomMinimumSize;
		if (size.X <= 0f || size.Y <= 0f)
			return;

		_background.Position = Vector2.Zero;
		_background.Size = size;

		if (_loginIcon == null)
			return;

		const float iconSize = 22f;
		// For a 30x30 button, the 22x22 icon sits at (4, 4).
		_loginIcon.Position = new Vector2((size.X - iconSize) * 0.5f, (size.Y - iconSize) * 0.5f);
		_loginIcon.Size = new Vector2(iconSize, iconSize);
	}
}
