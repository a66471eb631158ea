using System;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Design-reference login/register button.
///   • Go: drawn with the Go frame textures and the extra-bold font.
///   • Iron / Register: drawn with the iron frame textures and the bold font.
/// Plain Control; draws its frame texture as a patch with fixed caps and corner radius.
/// GuiInput is filtered to touch/left-click. Event: Pressed.
/// Text drawn by a child Label.
/// </summary>
public partial class LoginDesignButton : Control
{
	public event Action Pressed;

	public enum Kind { Go, Iron, Register }

	[Export] public Kind Variant { get; set; } = Kind.Iron;

	[Export] public string Text
	{
		get => IsInstanceValid(_label) ? _label.Text : _text;
		set { _text = value; if (IsInstanceValid(_label)) _label.Text = value; }
	}

	/// <summary>Switches the variant and refreshes the label colors, hover modulate and drawing.</summary>
	public void Configure(Kind kind)
	{
		Variant = kind;
		ApplyLabelColors();
		ApplyHoverModulate();
		QueueRedraw();
	}

	private string _text = string.Empty;
	private bool _hovered, _pressedInside;
	private bool _enabled = true;
	private ulong _lastActivateMsec;
	private Label _label;

	public bool Disabled
	{
		get => !_enabled;
		set
		{
			if (_enabled == !value) return;
			_enabled = !value;
			if (!_enabled) { _hovered = false; _pressedInside = false; }
			ApplyHoverModulate();
			ApplyLabelColors();
			QueueRedraw();
		}
	}

	public override void _Ready()
	{
		// Click/touch handled in _GuiInput; the control stops mouse events itself.
		MouseFilter = MouseFilterEnum.Stop;
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;

		_label = new Label
		{
			Text = _text,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(_label);
		ApplyLabelColors();

		MouseEntered += () => { _hovered = true;  ApplyHoverModulate(); QueueRedraw(); };
		MouseExited  += () => { _hovered = false; ApplyHoverModulate(); QueueRedraw(); };
	}

	private void ApplyHoverModulate()
	{
		bool light = _enabled && _hovered && !_pressedInside && Variant != Kind.Iron;
		Modulate = light ? new Color(1.1f, 1.1f, 1.1f, 1.0f) : Colors.White;
	}

	public override void _Draw()
	{
		var (tex, cap, corner) = Visual();
		LoginDesign.DrawPatch(this, tex, Size, cap, cap, cap, cap, corner);
	}

	// Fonts/colors: Go uses the extra-bold font at 28 px; the other variants use the bold font at
	// 20 px with the game button text colors.
	private void ApplyLabelColors()
	{
		if (!IsInstanceValid(_label)) return;
		bool go = Variant == Kind.Go;
		_label.AddThemeFontOverride("font", go ? LoginDesign.ScExtraBold : LoginDesign.ScBold);
		_label.AddThemeFontSizeOverride("font_size", go ? 28 : 20);
		_label.AddThemeColorOverride("font_color",
			go ? (!_enabled ? LoginDesign.ButtonDisabledText : LoginDesign.GoTextColor)
				: (!_enabled ? GameButtonTheme.DisabledText
					: _pressedInside ? GameButtonTheme.PressedText
					: GameButtonTheme.IronText));
		_label.AddThemeColorOverride("font_shadow_color",
			!_enabled || !go
				? Colors.Black
				: LoginDesign.GoTextShadow);
		_label.AddThemeConstantOverride("shadow_offset_x", 0);
		_label.AddThemeConstantOverride("shadow_offset_y", !_enabled ? 1 : go ? 2 : 1);
	}

	private (Texture2D tex, int cap, float corner) Visual()
	{
		return Variant switch
		{
			Kind.Go => (!_enabled ? V6Ui.GoDisabled : _pressedInside ? V6Ui.GoPressed : _hovered ? V6Ui.GoHover : V6Ui.GoNormal, 32, 18f),
			_ => (!_enabled ? V6Ui.IronDisabled : _pressedInside ? V6Ui.IronPressed : _hovered ? V6Ui.IronHover : V6Ui.IronNormal, 18, 8f),
		};
	}
}
