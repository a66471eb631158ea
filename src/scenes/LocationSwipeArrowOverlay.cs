/*
 * Draws a direction arrow over its panel, green when a move is allowed and red when it is not, and
 * animates its arrival and departure with Godot tweens. Show must come first: it sets the
 * direction and colour, marks the overlay active and tweens it in. After that,
 * PlayExitWithTransition, PlayDismissBlocked or PlayFailedAttempt plays an ending, or
 * DismissImmediately hides it at once, and each of them ends in HideArrow. Each animation goes
 * through _activeTween, and a new animation kills the one still running first. The tween setters
 * update the alpha, scale and offset fields and request a redraw, and _Draw reads those fields.
 */
using Godot;
using BeldeVex.Protocol;

namespace BeldeVex.Scenes;

public partial class LocationSwipeArrowOverlay : Control
{
	private static readonly Color GreenCore = new(0.32f, 0.96f, 0.48f, 0.78f);
	private static readonly Color GreenGlow = new(0.18f, 0.72f, 0.34f, 0.28f);
	private static readonly Color RedCore = new(0.98f, 0.30f, 0.28f, 0.78f);
	private static readonly Color RedGlow = new(0.82f, 0.12f, 0.10f, 0.26f);
	/// <summary>
	/// All durations are in seconds. Exit offset and neck inset are fractions of the panel's
	/// shorter side.
	/// </summary>
	private const float AppearDurationSeconds = 0.22f;
	private const float BlockedHoldSeconds = 0.42f;
	private const float BlockedFadeSeconds = 0.38f;
	private const float FailedHoldSeconds = 1.0f;
	private const float FailedFadeSeconds = 0.25f;
	private const float ExitScaleEnd = 1.28f;
	private const float ExitOffsetFactor = 0.14f;

	private MoveDirection _direction;
	private bool _canMove;
	/// <summary>
	/// Set by Show and cleared by HideArrow. While it is false, drawing and the three Play methods
	/// do nothing.
	/// </summary>
	private bool _active;
	private float _drawAlpha;
	private float _drawScale = 1f;
	private Vector2 _drawOffset = Vector2.Zero;
	private Tween? _activeTween;

	public override void _Ready()
	{
		// Lets clicks and swipes pass through to the controls underneath.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public void Show(MoveDirection direction, bool canMove)
	{
		// Killing the previous tween stops it from changing the fields reset below.
		StopTween();
		_direction = direction;
		_canMove = canMove;
		_active = true;
		_drawOffset = Vector2.Zero;
		_drawScale = 0.55f;
		_drawAlpha = 0f;
		Visible = true;
		QueueRedraw();

		_activeTween = CreateTween();
		_activeTween.SetEase(Tween.EaseType.Out);
		// Back easing overshoots a little, so the arrow briefly grows past full size before
		// settling at 1.
		_activeTween.SetTrans(Tween.TransitionType.Back);
		_activeTween.TweenMethod(Callable.From<float>(SetDrawAlpha), 0f, 1f, AppearDurationSeconds);
		_activeTween.Parallel().TweenMethod(Callable.From<float>(SetDrawScale), 0.55f, 1f, AppearDurationSeconds);
		_activeTween.Finished += () => _activeTween = null;
	}

	public void PlayExitWithTransition(MoveDirection? direction, float durationSeconds)
	{
		if (!_active)
			return;

		StopTween();
		// If no direction is given, the arrow leaves in the direction it already shows.
		var exitDirection = direction ?? _direction;
		// On a 400×300 panel the metric is 300, so the arrow drifts 300 × 0.14 = 42 px along the
		// direction.
		var exitOffset = GetDirectionUnitVector(exitDirection) * GetPanelMetric() * ExitOffsetFactor;
		_activeTween = CreateTween();
		_activeTween.SetParallel(true);
		_activeTween.SetEase(Tween.EaseType.In);
		_activeTween.SetTrans(Tween.TransitionType.Cubic);
		// Each tween starts from the current value, so an exit that interrupts the appear
		// animation carries on without a jump.
		_activeTween.TweenMethod(Callable.From<float>(SetDrawAlpha), _drawAlpha, 0f, durationSeconds);
		_activeTween.TweenMethod(Callable.From<float>(SetDrawScale), _drawScale, ExitScaleEnd, durationSeconds);
		_activeTween.TweenMethod(Callable.From<Vector2>(SetDrawOffset), _drawOffset, exitOffset, durationSeconds);
		_activeTween.Finished += HideArrow;
	}

	public void DismissImmediately()
	{
		StopTween();
		HideArrow();
	}

	public void PlayDismissBlocked()
	{
		if (!_active)
			return;

		StopTween();
		_activeTween = CreateTween();
		_activeTween.TweenInterval(BlockedHoldSeconds);
		_activeTween
			.TweenMethod(Callable.From<float>(SetDrawAlpha), _drawAlpha, 0f, BlockedFadeSeconds)
			.SetEase(Tween.EaseType.In)
			.SetTrans(Tween.TransitionType.Quad);
		// Parallel() joins this step to the fade above, so the shrink to 0.82 happens during the
		// fade, after the hold.
		_activeTween.Parallel()
			.TweenMethod(Callable.From<float>(SetDrawScale), _drawScale, 0.82f, BlockedFadeSeconds)
			.SetEase(Tween.EaseType.In)
			.SetTrans(Tween.TransitionType.Quad);
		_activeTween.Finished += HideArrow;
	}

	public void PlayFailedAttempt()
	{
		if (!_active)
			return;

		StopTween();
		// A failed attempt always turns the arrow red, whatever Show was given.
		_canMove = false;
		Visible = true;
		QueueRedraw();

		_activeTween = CreateTween();
		_activeTween.TweenInterval(FailedHoldSeconds);
		_activeTween
			.TweenMethod(Callable.From<float>(SetDrawAlpha), _drawAlpha, 0f, FailedFadeSeconds)
			.SetEase(Tween.EaseType.In)
			.SetTrans(Tween.TransitionType.Quad);
		_activeTween.Finished += HideArrow;
	}

	public override void _Draw()
	{
		if (!_active || _drawAlpha <= 0.001f)
			return;

		var metric = GetPanelMetric();
		// Nothing is drawn if the panel's shorter side is 1 px or less.
		if (metric <= 1f)
			return;

		var center = Size * 0.5f + _drawOffset;
		var rotation = GetDirectionRotation(_direction);
		var core = _canMove ? GreenCore : RedCore;
		var glow = _canMove ? GreenGlow : RedGlow;

		DrawArrowAt(center, rotation, _drawScale, metric, core, glow, _drawAlpha);
	}

	private void DrawArrowAt(Vector2 center, float rotation, float scale, float metric, Color core, Color glow, float alpha)
	{
		var basePoints = BuildArrowPoints(metric);
		// The outline width is 1.2% of the panel metric.
		var outline = metric * 0.012f;
		var glowColor = glow with { A = glow.A * alpha };
		var coreColor = core with { A = core.A * alpha };

		var transformed = TransformArrowPoints(basePoints, center, rotation, scale);
		// The glow is the same arrow scaled 14% larger around its local origin, drawn first so it
		// sits behind the core.
		var outerGlowPoints = TransformArrowPoints(ScalePolygon(basePoints, 1.14f), center, rotation, scale);
		DrawColoredPolygon(outerGlowPoints, glowColor);
		DrawColoredPolygon(transformed, coreColor);
		// The outline is drawn 0.15 more opaque than the fill, capped at 1.
		DrawPolyline(transformed, coreColor with { A = Mathf.Min(1f, coreColor.A + 0.15f) }, outline, true);
	}

	private static Vector2[] BuildArrowPoints(float metric)
	{
		// The arrow points along +X. With a metric of 300, the tip is at x=90, the head base at 48
		// with half-width 51, the shaft is 13.5 either side of the axis, and the tail ends at -36.
		var headLength = metric * 0.30f;
		var headHalf = metric * 0.17f;
		var neckInset = metric * ExitOffsetFactor;
		var neckHalf = metric * 0.045f;
		var tailLength = metric * 0.12f;

		return new[]
		{
			new Vector2(headLength, 0f),
			new Vector2(headLength - neckInset, -headHalf),
			new Vector2(headLength - neckInset, -neckHalf),
			new Vector2(-tailLength, -neckHalf),
			new Vector2(-tailLength, neckHalf),
			new Vector2(headLength - neckInset, neckHalf),
			new Vector2(headLength - neckInset, headHalf),
		};
	}

	private static Vector2[] TransformArrowPoints(Vector2[] points, Vector2 center, float rotation, float scale)
	{
		var transformed = new Vector2[points.Length];
		for (var i = 0; i < points.Length; i++)
			transformed[i] = points[i].Rotated(rotation) * scale + center;
		return transformed;
	}

	private static Vector2[] ScalePolygon(Vector2[] points, float scale)
	{
		var scaled = new Vector2[points.Length];
		for (var i = 0; i < points.Length; i++)
			scaled[i] = points[i] * scale;
		return scaled;
	}

	private float GetPanelMetric() => Mathf.Min(Size.X, Size.Y);

	private void SetDrawAlpha(float value)
	{
		_drawAlpha = value;
		QueueRedraw();
	}

	private void SetDrawScale(float value)
	{
		_drawScale = value;
		QueueRedraw();
	}

	private void SetDrawOffset(Vector2 value)
	{
		_drawOffset = value;
		QueueRedraw();
	}

	private void HideArrow()
	{
		// Puts every draw field back to its default, so the next Show starts from a known state.
		_active = false;
		_drawAlpha = 0f;
		_drawScale = 1f;
		_drawOffset = Vector2.Zero;
		Visible = false;
		_activeTween = null;
		QueueRedraw();
	}

	private void StopTween()
	{
		if (_activeTween == null)
			return;

		_activeTween.Kill();
		_activeTween = null;
	}

	/// <summary>
	/// Godot's y axis points down, so Forward (-π/2) points up the screen. Up points up-right and
	/// Down points down-left.
	/// </summary>
	private static float GetDirectionRotation(MoveDirection direction) => direction switch
	{
		MoveDirection.Right => 0f,
		MoveDirection.Forward => -Mathf.Pi * 0.5f,
		MoveDirection.Left => Mathf.Pi,
		MoveDirection.Back => Mathf.Pi * 0.5f,
		MoveDirection.Up => -Mathf.Pi * 0.25f,
		MoveDirection.Down => Mathf.Pi * 0.75f,
		_ => 0f
	};

	/// <summary>
	/// These vectors match the rotations above. Any other direction gets no rotation and a zero
	/// exit offset.
	/// </summary>
	private static Vector2 GetDirectionUnitVector(MoveDirection direction) => direction switch
	{
		MoveDirection.Right => Vector2.Right,
		MoveDirection.Forward => Vector2.Up,
		MoveDirection.Left => Vector2.Left,
		MoveDirection.Back => Vector2.Down,
		MoveDirection.Up => new Vector2(1f, -1f).Normalized(),
		MoveDirection.Down => new Vector2(-1f, 1f).Normalized(),
		_ => Vector2.Zero
	};
}
