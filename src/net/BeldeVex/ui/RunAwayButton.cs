/*
 * A texture-backed Control that works as a tap or click button. _Ready builds a background
 * TextureRect and a centered Label. UpdateVisualState picks one of three lazily loaded textures
 * from the hover and press flags. Pressed fires when a press that began on the button is released
 * inside its global rect. FitTo scales the button uniformly into a box at the design aspect ratio,
 * and ApplyTextLayout rescales the label inset and font size to match. The resize and hover
 * signals are connected on entering the tree and disconnected on exit.
 */
using Godot;
using System;

namespace BeldeVex.UI;

/// <summary>
/// Opaque full-width Run Away button with only the label inset.
/// </summary>
public partial class RunAwayButton : Control
{
	/// <summary>
	/// Design-space size; the label insets below are multiplied by Size.X / DesignWidth.
	/// </summary>
	public const float DesignWidth = 449f;
	public const float DesignHeight = 119f;
	private const float DesignTextLeft = 118f;
	private const float DesignTextRight = 22f;
	private const float DesignTextTop = 16f;
	private const float DesignTextBottom = 26f;
	private const string TexturePath = "res://assets/ui/buttons/run/";

	/// <summary>
	/// Holds text assigned before _Ready creates the label, which is then seeded from it.
	/// </summary>
	private string _text = string.Empty;
	private TextureRect _background;
	private Label _label;
	private bool _hovered;
	private bool _pressedInside;

	/// <summary>
	/// Static, so all instances share one loaded texture of each kind, loaded on first access.
	/// </summary>
	private static Texture2D _normal;
	private static Texture2D _hover;
	private static Texture2D _pressed;

	public event Action Pressed;

	public string Text
	{
		get => IsInstanceValid(_label) ? _label.Text : _text;
		set
		{
			_text = value;
			if (IsInstanceValid(_label)) _label.Text = value;
		}
	}

	private static Texture2D NormalTexture => _normal ??= GD.Load<Texture2D>(TexturePath + "run_normal.png");
	private static Texture2D HoverTexture => _hover ??= GD.Load<Texture2D>(TexturePath + "run_hover.png");
	private static Texture2D PressedTexture => _pressed ??= GD.Load<Texture2D>(TexturePath + "run_pressed.png");

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Stop;
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		ClipContents = true;

		_background = new TextureRect
		{
			Texture = NormalTexture,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = MouseFilterEnum.Ignore
		};
		_background.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_background);

		_label = new Label
		{
			Text = _text,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.Off,
			ClipText = true,
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 1
		};
		ApplyLabelTheme();
		AddChild(_label);
		ApplyTextLayout();
		UpdateVisualState();
	}

	public override void _EnterTree()
	{
		GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.Resized, Callable.From(ApplyTextLayout));
		GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.MouseEntered, Callable.From(OnMouseEntered));
		GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.MouseExited, Callable.From(OnMouseExited));
	}

	public override void _ExitTree()
	{
		GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.Resized, Callable.From(ApplyTextLayout));
		GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.MouseEntered, Callable.From(OnMouseEntered));
		GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.MouseExited, Callable.From(OnMouseExited));
	}

	public void FitTo(float availableWidth, float availableHeight)
	{
		// Example: 300x200 available gives min(0.668, 1.681) = 0.668, so the size is about
		// 300x79.5. The 0.01 floor keeps the size positive for zero or negative input.
		float scale = Mathf.Min(availableWidth / DesignWidth, availableHeight / DesignHeight);
		scale = Mathf.Max(0.01f, scale);
		Vector2 size = new Vector2(DesignWidth * scale, DesignHeight * scale);
		CustomMinimumSize = size;
		Size = size;
		ApplyTextLayout();
	}

	private void OnMouseEntered()
	{
		_hovered = true;
		UpdateVisualState();
	}

	private void OnMouseExited()
	{
		_hovered = false;
		// Leaving clears the pending press, so a later release cannot activate the button.
		_pressedInside = false;
		UpdateVisualState();
	}

	public override void _GuiInput(InputEvent @event)
	{
		switch (@event)
		{
			case InputEventMouseButton mouse when mouse.ButtonIndex == MouseButton.Left:
				HandlePointer(mouse.Pressed, mouse.GlobalPosition);
				AcceptEvent();
				break;
			case InputEventScreenTouch touch:
				HandlePointer(touch.Pressed, touch.Position);
				AcceptEvent();
				break;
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

		// The flag is cleared and the visuals reset before Pressed runs, so a handler sees the
		// idle state.
		bool shouldActivate = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
		_pressedInside = false;
		UpdateVisualState();
		if (shouldActivate) Pressed?.Invoke();
	}

	private void UpdateVisualState()
	{
		if (!IsInstanceValid(_background)) return;
		// Pressed outranks hover, so the pressed texture stays while the pointer is down even if
		// hover is also set.
		_background.Texture = _pressedInside
			? PressedTexture
			: _hovered
				? HoverTexture
				: NormalTexture;
	}

	private void ApplyTextLayout()
	{
		// Does nothing until the control has width; FitTo and the Resized signal call it again
		// later.
		if (!IsInstanceValid(_label) || Size.X < 1f) return;
		// At scale 0.668 the label sits at about (78.8, 10.7) and measures 300 - 140*0.668 ≈ 206.5
		// by 79.5 - 42*0.668 ≈ 51.4.
		float scale = Size.X / DesignWidth;
		_label.Position = new Vector2(DesignTextLeft * scale, DesignTextTop * scale);
		_label.Size = new Vector2(
			Mathf.Max(1f, Size.X - (DesignTextLeft + DesignTextRight) * scale),
			Mathf.Max(1f, Size.Y - (DesignTextTop + DesignTextBottom) * scale));
		_label.AddThemeFontSizeOverride("font_size", ResolveFontSize(Size.Y));
	}

	private void ApplyLabelTheme()
	{
		_label.AddThemeColorOverride("font_color", Colors.White);
		_label.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.7f));
		_label.AddThemeConstantOverride("shadow_offset_x", 1);
		_label.AddThemeConstantOverride("shadow_offset_y", 1);
		// Starting font size from the design height: 119 * 0.28 = 33.32, rounded to 33.
		_label.AddThemeFontSizeOverride("font_size", ResolveFontSize(DesignHeight));
	}

	private static int ResolveFontSize(float buttonHeight)
	{
		// Uses 28% of the height, clamped to 9..36; for example, 79.5 gives 22.26, rounded to 22.
		return Mathf.Clamp(Mathf.RoundToInt(buttonHeight * 0.28f), 9, 36);
	}
}
