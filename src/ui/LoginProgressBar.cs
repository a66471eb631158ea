/*
 * Shows a login progress bar with a centered status label on top, drawn either as two stacked
 * texture layers or, after UseDesignChrome, as nine-patch shapes painted in _Draw. _Ready builds
 * the frame texture, a clipping wrapper that holds the full-size fill texture, and the label, then
 * hooks Resized and queues a deferred ApplyLayout. Setting Value or MaxValue clamps the number and
 * reruns ApplyLayout. In texture mode ApplyLayout narrows the clip wrapper to the progress ratio;
 * in design chrome it hides the textures and queues a redraw. Setters called before _Ready only
 * store their values, which _Ready and ApplyLayout apply later.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 登录页进度条。
///
/// 底层 frame 和顶层 fill 是两张贴图，都按设计尺寸（967x60，fill 924x26）缩放到当前尺寸；
/// 值变化时只通过 ClipContents 让 fill 从左向右铺开/收回。
/// </summary>
public partial class LoginProgressBar : Control
{
	/// <summary>设计稿中整条进度条的宽度。</summary>
	public const float DesignWidth = 967f;

	/// <summary>设计稿中整条进度条的高度。</summary>
	public const float DesignHeight = 60f;

	/// <summary>设计稿中 fill 的宽度。</summary>
	public const float FillDesignWidth = 924f;

	/// <summary>设计稿中 fill 的高度。</summary>
	public const float FillDesignHeight = 26f;

	/// <summary>默认外观高度。</summary>
	public const float DefaultHeight = 52f;

	/// <summary>默认最小宽度。</summary>
	public const float DefaultMinWidth = 380f;

	/// <summary>默认状态文字字号。</summary>
	private const int DefaultStatusFontSize = 17;

	/// <summary>左右文字预留的最小留白，避免在过窄布局下被两侧框体遮住。</summary>
	private const float StatusHorizontalPadding = 16f;

	/// <summary>设计稿中 fill 相对 frame 的左侧偏移。</summary>
	private const float FillInsetLeft = 21.5f;

	/// <summary>设计稿中 fill 相对 frame 的顶部偏移。</summary>
	private const float FillInsetTop = 17f;

	// ── Value / MaxValue：进度数值；改变后的视觉位置由 _fill 的 Size/Position 表达 ──

	private string _statusText = string.Empty;

	// ── StatusText / StatusFontSize：可挂编辑器、可序列化保留 ──
	private double _maxValue = 1;
	private int _statusFontSize = DefaultStatusFontSize;
	private Godot.TextureRect _frame;
	// 用一个 Control 包 fill，通过它的 ClipContents 实现「按比例铺开/收回」。
	// fill 自身的 Texture 仍是满尺寸贴图，但被 cliper 截掉那一段就等于缩放了。
	private Control _fillClip;
	private Godot.TextureRect _fill;
	private Godot.Label _statusLabel;
	private double _value;
	private bool _designChrome;

	[Export]
	public double MaxValue
	{
		get => _maxValue;
		set
		{
			// The 0.0001 floor keeps the ratio in ApplyLayout and _Draw from dividing by zero;
			// setting 0 or -5 stores 0.0001.
			_maxValue = Mathf.Max(value, 0.0001);
			if (_value > _maxValue)
			{
				// The Value setter clamps to the new maximum and calls ApplyLayout itself, so each
				// branch relayouts exactly once.
				Value = _maxValue;
			}
			else
			{
				ApplyLayout();
			}
		}
	}

	[Export]
	public double Value
	{
		get => _value;
		set
		{
			// The value is clamped against the current maximum, so set MaxValue first: with the
			// default maximum of 1, setting Value to 50 stores 1, and raising MaxValue afterwards
			// does not bring back 50.
			_value = Mathf.Clamp(value, 0, _maxValue);
			ApplyLayout();
		}
	}

	/// <summary>对外只暴露基础类型，避免直接挂载成 Label 子节点。</summary>
	[Export]
	public string StatusText
	{
		get => _statusText;
		set
		{
			_statusText = value;
			// deferred add 时 setter 可能在 _Ready 之前被调；这里若 _statusLabel 还没建好就先记下，
			// _Ready 会再走一次文字初始化。
			if (GodotObject.IsInstanceValid(_statusLabel))
			{
				_statusLabel.Text = value;
			}
		}
	}

	[Export]
	public int StatusFontSize
	{
		get => _statusFontSize;
		set
		{
			// Sizes below 8 are raised to 8, so 4 becomes 8.
			_statusFontSize = Mathf.Max(8, value);
			if (GodotObject.IsInstanceValid(_statusLabel))
			{
				_statusLabel.AddThemeFontSizeOverride("font_size", _statusFontSize);
			}
		}
	}

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		// 越宽越利于阅读文案，min 设下限即可。
		CustomMinimumSize = new Vector2(DefaultMinWidth, DefaultHeight);

		// ── 背景：frame 贴图 ──
		_frame = CreateTextureLayer(LoginProgressBarTextures.Frame);
		AddChild(_frame);

		// ── 填充：ClipContents 让里面的贴图只在宽度内显示，从而模拟缩放 ──
		_fillClip = new Control
		{
			ClipContents = true,
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 1,
		};
		AddChild(_fillClip);

		// The fill is parented to the clip wrapper so ApplyLayout can shrink the wrapper while the
		// fill keeps its full width.
		_fill = CreateTextureLayer(LoginProgressBarTextures.FillOrange);
		_fillClip.AddChild(_fill);

		// ── 文字：盖在上面，让user 看得到具体数值/状态 ──
		_statusLabel = new Godot.Label
		{
			Text = _statusText,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			ClipText = true,
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 2,
		};
		_statusLabel.AddThemeFontSizeOverride("font_size", _statusFontSize);
		// 显式写入 override，而不是依赖主题默认色。
		_statusLabel.AddThemeColorOverride("font_color", DefaultStatusColor);
		AddChild(_statusLabel);

		// Resized keeps the layers in step with later size changes; the deferred call runs once
		// more after setup, when a parent container may have assigned the real Size.
		Resized += ApplyLayout;
		CallDeferred(MethodName.ApplyLayout);
	}

	/// <summary>
	/// 切换到设计稿外观：隐藏贴图层，由 _Draw 绘制槽与填充；状态文字改为白色粗体加黑影。
	/// </summary>
	public void UseDesignChrome()
	{
		_designChrome = true;
		// Before the node is ready only the flag is stored; ApplyLayout later hides the texture
		// layers, but the label styling below is applied only when this is called after ready.
		if (!IsNodeReady())
		{
			return;
		}

		_frame.Visible = false;
		_fillClip.Visible = false;
		// 白字加一像素黑影做对比度底。
		_statusLabel.AddThemeFontOverride("font", LoginDesign.SansBold);
		_statusLabel.AddThemeFontSizeOverride("font_size", 20);
		_statusLabel.AddThemeColorOverride("font_color", Colors.White);
		_statusLabel.AddThemeColorOverride("font_shadow_color", Colors.Black);
		_statusLabel.AddThemeConstantOverride("shadow_offset_x", 0);
		_statusLabel.AddThemeConstantOverride("shadow_offset_y", 1);
		QueueRedraw();
	}

	public void ClearStatusColor()
	{
		// Restores the colour that matches the current mode; it uses _statusLabel directly, so it
		// needs _Ready to have run.
		_statusLabel.AddThemeColorOverride("font_color", _designChrome ? Colors.White : DefaultStatusColor);
	}

	public void SetStatusColor(Color color)
	{
		_statusLabel.AddThemeColorOverride("font_color", color);
	}

	/// <summary>design chrome：先画整条槽，再按进度比例从左画填充；填充过窄时不画。</summary>
	public override void _Draw()
	{
		if (!_designChrome)
		{
			return;
		}
		LoginDesign.DrawPatch(this, V6Ui.BarFrame, Size, 8, 8, 8, 8, 2f);
		// Example: Size.X 400 at half progress gives fillW 200. At 3 percent fillW is 12, which is
		// under the 16 threshold, so only the track is drawn.
		double ratio = _maxValue <= 0 ? 0 : _value / _maxValue;
		float fillW = Size.X * (float)ratio;
		if (fillW < StatusHorizontalPadding)
		{
			return;
		}
		LoginDesign.DrawPatch(this, LoginDesign.ProgressFill, new Vector2(fillW, Size.Y), 8, 8, 8, 8, 2f);
	}

	private void ApplyLayout()
	{
		// Before _Ready these are null, so early Value or MaxValue sets return here.
		if (!GodotObject.IsInstanceValid(_frame) || !GodotObject.IsInstanceValid(_fillClip) || !GodotObject.IsInstanceValid(_fill))
		{
			return;
		}

		Vector2 size = Size;
		// An unsized control falls back to CustomMinimumSize, which is 380x52 once _Ready has run.
		if (size.X <= 0f || size.Y <= 0f)
		{
			size = CustomMinimumSize;
		}
		if (size.X <= 0f || size.Y <= 0f)
		{
			return;
		}

		if (_designChrome)
		{
			_frame.Visible = false;
			_fillClip.Visible = false;
			// In design chrome the label spans the whole bar with no side padding.
			_statusLabel.Position = Vector2.Zero;
			_statusLabel.Size = size;
			QueueRedraw();
			return;
		}

		_frame.Position = Vector2.Zero;
		_frame.Size = size;

		// Example: at 483.5x30 both scales are 0.5, so the fill origin is (10.75, 8.5) and the
		// fill size is 462x13.
		float scaleX = size.X / DesignWidth;
		float scaleY = size.Y / DesignHeight;
		// fill 的偏移和尺寸按"设计尺寸 -> 当前尺寸"同步缩放，保证与 frame 的图边对齐。
		Vector2 fillOrigin = new Vector2(FillInsetLeft * scaleX, FillInsetTop * scaleY);
		Vector2 fillSize = new Vector2(FillDesignWidth * scaleX, FillDesignHeight * scaleY);

		// 进度条是「空 → 满」单向铺开，不需要保留中心点。
		double ratio = _maxValue <= 0 ? 0 : _value / _maxValue;
		// At value 0.25 of 1 and that size, the clip wrapper is 115.5 wide while _fill stays 462,
		// so only the left quarter of the texture shows.
		float fillWidth = Mathf.Max(0f, (float)(fillSize.X * ratio));
		_fillClip.Position = fillOrigin;
		_fillClip.Size = new Vector2(fillWidth, fillSize.Y);
		_fill.Position = Vector2.Zero;
		_fill.Size = fillSize;

		// 文字始终铺满进度条内侧，通过左右留白避免压到图边。
		_statusLabel.Position = new Vector2(StatusHorizontalPadding, 0f);
		// At the 380 minimum width the label is 348 wide; the Max stops the width going negative
		// on very narrow bars.
		_statusLabel.Size = new Vector2(Mathf.Max(0f, size.X - StatusHorizontalPadding * 2f), size.Y);
	}

	private static Godot.TextureRect CreateTextureLayer(Texture2D texture)
	{
		// IgnoreSize with Scale lets the texture stretch to whatever Size ApplyLayout assigns,
		// whatever the texture's own pixel size.
		return new Godot.TextureRect
		{
			Texture = texture,
			ExpandMode = Godot.TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = Godot.TextureRect.StretchModeEnum.Scale,
			MouseFilter = MouseFilterEnum.Ignore,
		};
	}

	private static readonly Color DefaultStatusColor = new Color(0.98f, 0.98f, 1.0f, 1.0f);
}
