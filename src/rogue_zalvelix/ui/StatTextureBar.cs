/*
 * Draws a horizontal bar as a stretched frame image, with a fill image clipped to a width
 * proportional to Value over MaxValue and a centred caption on top. _Ready builds the child nodes.
 * The property setters, SetFillTexture and the Resized signal all lead into ApplyLayout, which
 * does nothing until those children exist. The caption runs apart from the fill: SetStatText and
 * SetPercentText store numbers that UpdateStatLabel turns into text.
 */
using System;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

/// <summary>HP/MP bars — frame + fill PNGs, stat text.</summary>
public partial class StatTextureBar : Control
{
	[Export] public Texture2D FillTexture { get; set; }
	private double _maxValue = 74;

	[Export]
	public double MaxValue
	{
		get => _maxValue;
		set
		{
			// Floored at 0.0001 so the division in ApplyLayout stays defined. A new max below the
			// current value re-clamps through the Value setter, which lays out itself, so layout
			// runs once on either branch.
			_maxValue = Mathf.Max(value, 0.0001);
			if (_value > _maxValue)
				Value = _maxValue;
			else
				ApplyLayout();
		}
	}

	private double _value;

	[Export]
	public double Value
	{
		get => _value;
		set
		{
			// Keeps the ratio in ApplyLayout within 0..1; e.g. 90 with max 74 stores 74 and the
			// fill spans the full width.
			_value = Mathf.Clamp(value, 0, _maxValue);
			ApplyLayout();
		}
	}

	private NinePatchRect _frame;
	private Control _fillClip;
	private NinePatchRect _fill;
	private Label _valueLabel;
	private long _statCurrent;
	private long _statMax;
	private bool _showStatText = true;
	private int _statFontSize = StatFontSize;
	/// <summary>
	/// Lower bound on fill width, applied only when the value is above zero, so tiny values still
	/// show a sliver.
	/// </summary>
	private float _minFillWidth;
	private bool _percentCaption;

	private static readonly Color StatTextColor = Colors.White;
	private const int StatFontSize = 16;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.Linear;

		_frame = CreatePatch(V6Ui.BarFrame, 8);
		AddChild(_frame);

		_fillClip = new Control
		{
			ClipContents = true,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		AddChild(_fillClip);

		// Without an exported texture the default BarHp fill is used; otherwise the export passes
		// through MapBarFill, as in SetFillTexture.
		Texture2D fillTex = FillTexture == null ? V6Ui.BarHp : V6Ui.MapBarFill(FillTexture);
		_fill = CreatePatch(fillTex, 8);
		_fillClip.AddChild(_fill);

		_valueLabel = new Label
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			ClipText = true,
			TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_valueLabel.AddThemeFontOverride("font", LoginDesign.SansBold);
		_valueLabel.AddThemeFontSizeOverride("font_size", _statFontSize);
		// Runs after the initializer, so ClipText ends up false despite the true set above.
		ApplyValueChrome();
		AddChild(_valueLabel);

		// Deferred so the first layout sees the size assigned after this frame's setup rather than
		// the size during _Ready.
		CallDeferred(MethodName.OnLayoutChanged);
	}

	public override void _EnterTree()
	{
		// Paired with the disconnect in _ExitTree, so resizes trigger layout only while the bar is
		// in the tree.
		GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.Resized, Callable.From(OnLayoutChanged));
	}

	public override void _ExitTree()
	{
		GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.Resized, Callable.From(OnLayoutChanged));
	}

	public void SetStatFontSize(int fontSize)
	{
		// Stored even before _Ready, so the label picks up the size when it is created.
		_statFontSize = Mathf.Max(8, fontSize);
		if (IsInstanceValid(_valueLabel))
			_valueLabel.AddThemeFontSizeOverride("font_size", _statFontSize);
	}

	public void SetValueFont(Font font)
	{
		if (IsInstanceValid(_valueLabel))
			_valueLabel.AddThemeFontOverride("font", font);
	}

	public void SetMinFillWidth(float width)
	{
		// Only stored; it takes effect at the next ApplyLayout, such as a resize or Value change.
		_minFillWidth = Mathf.Max(0f, width);
	}

	public void SetShowStatText(bool show)
	{
		_showStatText = show;
		if (IsInstanceValid(_valueLabel))
			_valueLabel.Visible = show;
		UpdateStatLabel();
	}

	public void SetStatText(long current, long max)
	{
		// Unlike SetPercentText, this leaves _showStatText as it was.
		_percentCaption = false;
		_statCurrent = Math.Max(0, current);
		_statMax = Math.Max(0, max);
		UpdateStatLabel();
	}

	private void UpdateStatLabel()
	{
		if (!IsInstanceValid(_valueLabel))
			return;

		_valueLabel.Visible = _showStatText;
		if (!_showStatText)
		{
			_valueLabel.Text = string.Empty;
			return;
		}

		if (_percentCaption)
		{
			// Only the current value feeds the percent caption; _statMax is ignored here.
			int pct = EntityBrief.PercentFromDisplayStat((int)_statCurrent);
			_valueLabel.Text = $"{pct}%";
		}
		else
		{
			// With no max, the current value stands in, at least 1; e.g. current 30 and max 0
			// gives a denominator of 30, and 0 and 0 gives 1.
			long den = _statMax > 0 ? _statMax : Math.Max(_statCurrent, 1L);
			_valueLabel.Text = ShopMoneyFormat.FormatAmount(_statCurrent) + " / "
				+ ShopMoneyFormat.FormatAmount(den);
		}
	}

	public void SetPercentText(int value, int max)
	{
		_percentCaption = true;
		// Forces the caption on; UpdateStatLabel then sets the label's Visible from this flag.
		_showStatText = true;
		_statCurrent = Math.Max(0, value);
		_statMax = Math.Max(0, max);
		UpdateStatLabel();
	}

	private void ApplyValueChrome()
	{
		_valueLabel.AddThemeColorOverride("font_color", StatTextColor);
		_valueLabel.AddThemeConstantOverride("outline_size", 0);
		_valueLabel.AddThemeColorOverride("font_shadow_color", Colors.Black);
		_valueLabel.AddThemeConstantOverride("shadow_offset_x", 0);
		_valueLabel.AddThemeConstantOverride("shadow_offset_y", 1);
		_valueLabel.AddThemeConstantOverride("shadow_outline_size", 3);
		_valueLabel.ClipText = false;
	}

	public void SetFillTexture(Texture2D texture)
	{
		FillTexture = texture;
		if (!IsInstanceValid(_fill))
			return;
		_fill.Texture = V6Ui.MapBarFill(texture);
		// Same margin CreatePatch uses, so a swapped texture slices like the original.
		int m = 8;
		_fill.PatchMarginLeft = m;
		_fill.PatchMarginTop = m;
		_fill.PatchMarginRight = m;
		_fill.PatchMarginBottom = m;
		ApplyLayout();
	}

	private void OnLayoutChanged()
	{
		ApplyLayout();
	}

	private void ApplyLayout()
	{
		if (!IsInstanceValid(_frame) || !IsInstanceValid(_fillClip) || !IsInstanceValid(_fill))
			return;

		var size = Size;
		// Size may still be zero before the first resize; CustomMinimumSize is the fallback, and
		// if both are empty layout waits for a later call.
		if (size.X <= 0 || size.Y <= 0)
			size = CustomMinimumSize;
		if (size.X <= 0 || size.Y <= 0)
			return;

		_frame.Position = Vector2.Zero;
		_frame.Size = size;

		double pct = _maxValue <= 0 ? 0 : _value / _maxValue;

		// E.g. width 200, value 37, max 74 gives ratio 0.5 and fill 100. With a minimum of 6,
		// value 0.5 gives 1.35, raised to 6. Value 0 stays 0.
		float fillW = Mathf.Max(0f, size.X * (float)pct);
		if (pct > 0 && _minFillWidth > 0f)
			fillW = Mathf.Max(_minFillWidth, fillW);
		Vector2 innerSize = new(size.X, size.Y);
		_fillClip.Position = Vector2.Zero;
		// Only the clip container shrinks. The fill keeps the full bar size, so its image is
		// cropped rather than squeezed as the value drops.
		_fillClip.Size = new Vector2(fillW, innerSize.Y);
		_fill.Position = Vector2.Zero;
		_fill.Size = innerSize;
		_valueLabel.Position = Vector2.Zero;
		_valueLabel.Size = size;
	}

	private static NinePatchRect CreatePatch(Texture2D texture, int margin)
	{
		// Both axes stretch, and the mouse is ignored so input passes through the bar.
		return new NinePatchRect
		{
			Texture = texture,
			PatchMarginLeft = margin,
			PatchMarginTop = margin,
			PatchMarginRight = margin,
			PatchMarginBottom = margin,
			AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
			AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
			MouseFilter = MouseFilterEnum.Ignore,
		};
	}
}
