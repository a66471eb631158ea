/*
 * Single-line text control that shows a label and, when the text is wider than the control,
 * scrolls it left and back in an endless loop with pauses at both ends. Configure and ApplyContent
 * each stop any running scroll, reset the label, and defer UpdateMarquee, so the measurement runs
 * after the layout has settled. UpdateMarquee sizes the label to the wider of the text and the
 * control, and it starts the looping tween only when the text overflows by more than one pixel.
 * Resizing reruns the same deferred measurement, and leaving the tree kills the tween.
 */
using System.Runtime.CompilerServices;
using Godot;
using Godot.Bridge;

namespace BeldeVex.UI;

/// <summary>
/// 位置信息栏单行：超宽时循环往返滚动（匀速 + 首尾停顿）。
/// </summary>
public partial class LocationInfoMarqueeLine : Control
{
	/// <summary>
	/// One-way scroll time equals the overflow divided by 5. For example, a 50 px overflow takes 10
	/// s each way.
	/// </summary>
	private const float ScrollPixelsPerSecond = 5f;
	private const float PauseAtStartSeconds = 1.4f;
	private const float PauseAtEndSeconds = 1.1f;

	private Label? _label;
	private Tween? _marqueeTween;
	/// <summary>
	/// Overflow distance in pixels, set by UpdateMarquee just before StartMarqueeLoop reads it.
	/// </summary>
	private float _scrollRange;
	/// <summary>
	/// Kept across stops and restarts so every label reset reapplies the same vertical offset.
	/// </summary>
	private float _contentOffsetY;

	public string CurrentText => _label?.Text ?? "";

	public override void _Ready()
	{
		EnsureLabel();
		// Clipping hides the part of the wider label that lies outside the control while it
		// scrolls.
		ClipContents = true;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _EnterTree()
	{
		// Paired with the disconnect in _ExitTree so the handler is connected only while the
		// control is in the tree.
		GodotSignalUtil.ConnectIfMissing(this, SignalName.Resized, Callable.From(OnViewportResized));
	}

	/// <summary>
	/// Handles this control's own Resized signal. A label with empty text has nothing to measure,
	/// so it is skipped.
	/// </summary>
	private void OnViewportResized()
	{
		if (_label == null || string.IsNullOrEmpty(_label.Text))
			return;
		Callable.From(UpdateMarquee).CallDeferred();
	}

	public override void _ExitTree()
	{
		GodotSignalUtil.DisconnectIfConnected(this, SignalName.Resized, Callable.From(OnViewportResized));
		StopMarquee();
	}

	private void EnsureLabel()
	{
		// A label that was never created or has been freed is rebuilt here.
		if (_label != null && GodotObject.IsInstanceValid(_label))
			return;

		_label = new Label
		{
			MouseFilter = MouseFilterEnum.Ignore,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
			ClipText = false,
			TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming,
		};
		AddChild(_label);
	}

	public void Configure(
		string text,
		int fontSize,
		Color fontColor,
		VerticalAlignment verticalAlignment,
		float left,
		float top,
		float width,
		float height,
		float contentOffsetY = 0f)
	{
		SetLineRect(this, left, top, width, height);
		ApplyContent(text, fontSize, fontColor, verticalAlignment, contentOffsetY);
	}

	public void ApplyContent(
		string text,
		int fontSize,
		Color fontColor,
		VerticalAlignment verticalAlignment = VerticalAlignment.Center,
		float contentOffsetY = 0f)
	{
		EnsureLabel();
		StopMarquee();

		_contentOffsetY = contentOffsetY;
		_label!.Text = text;
		_label.VerticalAlignment = verticalAlignment;
		_label.AddThemeFontSizeOverride("font_size", fontSize);
		_label.AddThemeColorOverride("font_color", fontColor);
		// Position resets to zero. The stored vertical offset is applied later by UpdateMarquee.
		_label.Position = Vector2.Zero;

		Callable.From(UpdateMarquee).CallDeferred();
	}

	private void UpdateMarquee()
	{
		// Bails out if the control was freed before the deferred call ran or has no real size yet.
		if (!GodotObject.IsInstanceValid(this) || _label == null || Size.X <= 1f || Size.Y <= 1f)
			return;

		StopMarquee();

		float viewportWidth = Size.X;
		float textWidth = MeasureTextWidth(_label.Text, _label);
		float contentWidth = Mathf.Max(viewportWidth, textWidth);

		_label.SetAnchorsPreset(LayoutPreset.TopLeft, keepOffsets: false);
		_label.OffsetLeft = 0f;
		_label.OffsetTop = 0f;
		_label.OffsetRight = contentWidth;
		_label.OffsetBottom = Size.Y;

		// The 1 px tolerance stops sub-pixel overflow from starting a scroll.
		if (textWidth <= viewportWidth + 1f)
		{
			ApplyLabelVerticalOffset();
			return;
		}

		// For example, a 200 px control with 260 px of text gives a range of 60 and 12 s per
		// direction.
		_scrollRange = textWidth - viewportWidth;
		StartMarqueeLoop();
	}

	/// <summary>仅调整竖直偏移，保留当前水平位置。</summary>
	private void ApplyLabelVerticalOffset()
	{
		if (!GodotObject.IsInstanceValid(_label))
			return;

		_label!.Position = new Vector2(_label.Position.X, _contentOffsetY);
	}

	private void StartMarqueeLoop()
	{
		ApplyLabelVerticalOffset();

		float scrollDuration = _scrollRange / ScrollPixelsPerSecond;
		// Loops 0 repeats the sequence forever: pause 1.4 s, slide to -range, pause 1.1 s, slide
		// back. With a 60 px range one cycle takes 26.5 s.
		_marqueeTween = CreateTween().SetLoops(0);
		_marqueeTween.TweenInterval(PauseAtStartSeconds);
		_marqueeTween
			.TweenProperty(_label!, "position:x", -_scrollRange, scrollDuration)
			.SetTrans(Tween.TransitionType.Linear)
			.SetEase(Tween.EaseType.InOut);
		_marqueeTween.TweenInterval(PauseAtEndSeconds);
		_marqueeTween
			.TweenProperty(_label!, "position:x", 0f, scrollDuration)
			.SetTrans(Tween.TransitionType.Linear)
			.SetEase(Tween.EaseType.InOut);
	}

	/// <summary>
	/// Without a tween the label position is left untouched. Otherwise the tween is killed and the
	/// label returns to x 0 at the stored vertical offset.
	/// </summary>
	private void StopMarquee()
	{
		if (_marqueeTween == null)
			return;

		if (_marqueeTween.IsValid())
			_marqueeTween.Kill();
		_marqueeTween = null;

		if (GodotObject.IsInstanceValid(_label))
			_label!.Position = new Vector2(0f, _contentOffsetY);
	}

	private static float MeasureTextWidth(string text, Label label)
	{
		if (string.IsNullOrEmpty(text))
			return 0f;

		var font = label.GetThemeFont("font");
		int fontSize = label.GetThemeFontSize("font_size");
		// Without a theme font the label's own minimum width is used as the measurement.
		if (font == null)
			return label.GetMinimumSize().X;

		// A width of -1 means the string is measured without a width limit.
		Vector2 size = font.GetStringSize(
			text,
			HorizontalAlignment.Left,
			-1f,
			fontSize,
			TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
			TextServer.Direction.Auto,
			TextServer.Orientation.Horizontal);
		return size.X;
	}

	private static void SetLineRect(Control control, float left, float top, float width, float height)
	{
		// Top-left anchors make the offsets absolute positions within the parent.
		control.SetAnchorsPreset(LayoutPreset.TopLeft, keepOffsets: false);
		control.OffsetLeft = left;
		control.OffsetTop = top;
		control.OffsetRight = left + width;
		control.OffsetBottom = top + height;
	}
}
