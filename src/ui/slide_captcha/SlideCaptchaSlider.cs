/*
 * Horizontal slider control for the captcha, made of a track and a handle TextureRect that scale
 * from design sizes by the control's height, with an integer value in 25..250. A mouse or touch
 * press starts dragging and jumps the value to the press point. Mouse motion is then tracked
 * through _Input, even outside the control, while touch drags arrive through _GuiInput. Every
 * value change goes through SetValue, which clamps the value, lays out the handle again and raises
 * ValueChanged only when asked to and when the value actually changed.
 */
using System;
using Godot;
using Godot.Collections;

namespace BeldeVex.UI;

public partial class SlideCaptchaSlider : Control
{
	private const float DesignTrackHeight = 18f;
	private const float DesignHandlerWidth = 39f;
	private const float DesignHandlerHeight = 51f;

	public event Action<int> ValueChanged;
	/// <summary>
	/// While set, _GuiInput ignores input and _Input cancels any drag in progress.
	/// </summary>
	public bool InputSuspended { get; set; }
	public bool Enabled
	{
		get => _enabled;
		set
		{
			_enabled = value;
			MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
			Modulate = value ? Colors.White : new Color(1f, 1f, 1f, 0.45f);
			if (!_enabled)
			{
				_dragging = false;
				_hovered = false;
				ApplyLayout();
			}
		}
	}

	private TextureRect _background;
	private TextureRect _handler;
	private int _min = 25;
	private int _max = 250;
	private int _value = 25;
	private bool _dragging;
	private bool _hovered;
	private bool _enabled = true;

	public override void _Ready()
	{
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		MouseFilter = _enabled ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		Modulate = _enabled ? Colors.White : new Color(1f, 1f, 1f, 0.45f);

		_background = CreateLayer(SliderTextures.Background);
		AddChild(_background);
		_handler = CreateLayer(SliderTextures.Handler);
		AddChild(_handler);

		Resized += ApplyLayout;
		// Deferred so the first layout runs once the control has a size; ApplyLayout also returns
		// early while either side of Size is 1 or less.
		CallDeferred(MethodName.ApplyLayout);
	}

	public void SetValue(int value, bool emit)
	{
		int clamped = Math.Clamp(value, _min, _max);
		bool changed = clamped != _value;
		_value = clamped;
		ApplyLayout();
		if (emit && changed) ValueChanged?.Invoke(_value);
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (!_enabled || InputSuspended) return;
		switch (@event)
		{
			case InputEventMouseButton mouse when mouse.ButtonIndex == MouseButton.Left:
				HandlePress(mouse.Pressed, mouse.Position.X);
				AcceptEvent();
				break;
			case InputEventScreenTouch touch:
				HandlePress(touch.Pressed, touch.Position.X);
				AcceptEvent();
				break;
			case InputEventScreenDrag drag when _dragging:
				UpdateFromLocalX(drag.Position.X);
				AcceptEvent();
				break;
		}
	}

	/// <summary>
	/// Mouse moves and the release are handled here so that a drag continues when the pointer
	/// leaves the control.
	/// </summary>
	public override void _Input(InputEvent @event)
	{
		if (InputSuspended)
		{
			_dragging = false;
			return;
		}
		if (!_dragging) return;
		switch (@event)
		{
			case InputEventMouseMotion motion:
				UpdateFromCanvasX(motion.GlobalPosition.X);
				GetViewport().SetInputAsHandled();
				break;
			case InputEventMouseButton mouse when !mouse.Pressed && mouse.ButtonIndex == MouseButton.Left:
				_dragging = false;
				ApplyLayout();
				GetViewport().SetInputAsHandled();
				break;
		}
	}

	public override void _Notification(int what)
	{
		// A mouse exit during a drag leaves _hovered set, so the handle keeps its hover texture
		// while it is dragged.
		if (what == NotificationMouseEnter)
		{
			_hovered = true;
			ApplyLayout();
		}
		else if (what == NotificationMouseExit && !_dragging)
		{
			_hovered = false;
			ApplyLayout();
		}
	}

	private void HandlePress(bool pressed, float localX)
	{
		if (pressed)
		{
			_dragging = true;
			UpdateFromLocalX(localX);
		}
		else
		{
			_dragging = false;
			ApplyLayout();
		}
	}

	private void UpdateFromCanvasX(float canvasX)
	{
		var transform = GetGlobalTransformWithCanvas();
		// Maps the canvas X back into local space; only X matters, so the transform's own origin Y
		// fills the other coordinate.
		Vector2 local = transform.AffineInverse() * new Vector2(canvasX, transform.Origin.Y);
		UpdateFromLocalX(local.X);
	}

	private void UpdateFromLocalX(float localX)
	{
		if (_max <= _min || Size.X <= 1f || Size.Y <= 1f) return;
		// Handle width scales with height as in ApplyLayout, and the value maps over the width
		// left after the handle. For example, Size 390×51 gives a handle of 39 and travel of 351,
		// so localX 175.5 → 0.5 → 25 + round(112.5) = 138.
		float handlerWidth = DesignHandlerWidth * (Size.Y / DesignHandlerHeight);
		float travel = Mathf.Max(1f, Size.X - handlerWidth);
		float normalized = Mathf.Clamp(localX, 0f, travel) / travel;
		int next = _min + (int)Math.Round(normalized * (_max - _min), MidpointRounding.AwayFromZero);
		SetValue(next, true);
	}

	private void ApplyLayout()
	{
		if (!GodotObject.IsInstanceValid(_background) || Size.X <= 1f || Size.Y <= 1f) return;

		float scale = Size.Y / DesignHandlerHeight;
		float trackHeight = DesignTrackHeight * scale;
		float handlerWidth = DesignHandlerWidth * scale;
		float handlerHeight = DesignHandlerHeight * scale;
		float trackY = (Size.Y - trackHeight) * 0.5f;
		float handlerY = (Size.Y - handlerHeight) * 0.5f;
		float travel = Mathf.Max(0f, Size.X - handlerWidth);
		// The handle's left edge sits at normalized × travel, the inverse of UpdateFromLocalX, so
		// a press puts the handle's left edge at the pointer.
		float normalized = _max <= _min ? 0f : (float)(_value - _min) / (_max - _min);

		_background.Position = new Vector2(0f, trackY);
		_background.Size = new Vector2(Size.X, trackHeight);
		_handler.Position = new Vector2(normalized * travel, handlerY);
		_handler.Size = new Vector2(handlerWidth, handlerHeight);
		_handler.Texture = _hovered || _dragging ? SliderTextures.HandlerHover : SliderTextures.Handler;
	}

	private static TextureRect CreateLayer(Texture2D texture) => new()
	{
		Texture = texture,
		ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
		StretchMode = TextureRect.StretchModeEnum.Scale,
		MouseFilter = MouseFilterEnum.Ignore,
	};
}
