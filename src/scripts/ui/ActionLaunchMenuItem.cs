/*
 * Builds one row of a floating icon menu: a round icon button beside a scrolling caption. It turns
 * mouse and touch input on the row into either a click or a long-press reorder. A press arrives
 * through GuiInput and starts a gesture. While the gesture runs, _Input follows pointer movement
 * beyond the row's own events, and _Process advances the hold ring each frame. Holding for 0.5 s
 * near the press point raises LongPressDrag once and switches to dragging, while a short release
 * inside the row raises Pressed. ResetGesture is the only place the phase returns to None, and it
 * turns per-frame and input processing back off.
 */
using System;
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 浮动图标菜单中的一行：圆形图标按钮 + 跑马灯标题。<br />
/// 标题随自身尺寸变化重新排版；单击与长按重排通过事件通知外部。
/// </summary>
internal sealed partial class ActionLaunchMenuItem : HBoxContainer
{
	private const int CaptionFontSize = 14;

	/// <summary>
	/// The hold must last this many seconds before a reorder starts. It is also the full span of
	/// the ring, so 0.25 s of holding draws a half arc.
	/// </summary>
	private const double LongPressReorderSec = 0.5;
	/// <summary>
	/// This is the maximum distance, in pixels, between the press point and the pointer. It applies
	/// both to starting a reorder and to a release counting as a click: releasing 10 px away
	/// clicks, while releasing 20 px away does not.
	/// </summary>
	private const float LongPressReorderSlopPx = 14f;

	private static readonly Color CaptionColor = new(0.92f, 0.93f, 0.96f, 1f);

	/// <summary>小圆形+进度环的手势状机。</summary>
	private enum GesturePhase
	{
		None,
		Pressed,
		Dragging,
	}

	private readonly ActionLaunchMenuEntry _entry;
	private readonly Button _circleButton;
	private readonly LocationInfoMarqueeLine _captionMarquee;
	private readonly CompactHoldRing _holdRing;
	private bool _active;

	// —— 长按重排手势状态 ——
	private GesturePhase _phase;
	private double _pressStartSec;
	private Vector2 _pressGlobal;
	private Vector2 _lastMotionGlobal;
	/// <summary>
	/// This field holds -1 for a mouse gesture, or the finger index for a touch gesture, so that
	/// events from other fingers are ignored.
	/// </summary>
	private int _touchIndex = -1;
	/// <summary>
	/// This flag is set once LongPressDrag has been raised, so the event fires at most once per
	/// press and the following release is not treated as a click.
	/// </summary>
	private bool _longPressFiredFlag;

	/// <summary>单击：激活对应面板。</summary>
	public event Action? Pressed;

	/// <summary>长按拖动重排通知：第二个参数是指针当前全局坐标。</summary>
	public event Action<ActionLaunchMenuItem, Vector2>? LongPressDrag;

	/// <summary>本行对应的菜单条目。</summary>
	public ActionLaunchMenuEntry Entry => _entry;

	public ActionLaunchMenuItem(ActionLaunchMenuEntry entry)
	{
		_entry = entry;
		// The row itself stops input, and both of its children ignore it, so every press on the
		// row reaches OnGuiInput.
		MouseFilter = MouseFilterEnum.Stop;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		// 按住拖动排序：禁用 Godot 原生焦点。
		FocusMode = FocusModeEnum.None;
		CustomMinimumSize = new Vector2(0f, 64f);
		AddThemeConstantOverride("separation", 8);

		float size = 64f;

		// 包一层 Control 承载小圆形 Button 与 hold ring，保证两者中心重合。
		var circleSlot = new Control
		{
			CustomMinimumSize = new Vector2(size, size),
			SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		AddChild(circleSlot);

		// The ring is added to the slot before the button, so it draws underneath. It stays
		// visible because its radius reaches 3 px past the button's edge.
		_holdRing = new CompactHoldRing(size)
		{
			MouseFilter = MouseFilterEnum.Ignore,
			Visible = false,
		};
		circleSlot.AddChild(_holdRing);

		_circleButton = new Button
		{
			CustomMinimumSize = new Vector2(size, size),
			Size = new Vector2(size, size),
			FocusMode = FocusModeEnum.None,
			MouseFilter = MouseFilterEnum.Ignore,
			Text = "",
		};
		// Centre anchors plus offsets of ±size/2 keep the button centred in the slot at any size.
		// ApplyChrome recomputes these offsets.
		_circleButton.SetAnchorsPreset(LayoutPreset.Center);
		_circleButton.OffsetLeft = -size * 0.5f;
		_circleButton.OffsetTop = -size * 0.5f;
		_circleButton.OffsetRight = size * 0.5f;
		_circleButton.OffsetBottom = size * 0.5f;
		RoundActionButtonStyle.ApplyToButton(_circleButton);
		RoundActionButtonStyle.SetIcon(_circleButton, RoundActionButtonIcons.TryGet(entry.PanelId));
		circleSlot.AddChild(_circleButton);

		_captionMarquee = new LocationInfoMarqueeLine
		{
			CustomMinimumSize = new Vector2(0f, 64f),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		AddChild(_captionMarquee);

		GuiInput += OnGuiInput;
	}

	public override void _Ready()
	{
		ApplyCaptionMarquee();
	}

	public override void _EnterTree()
	{
		// Connecting only when missing keeps a row that leaves and re-enters the tree from running
		// the caption layout twice per resize.
		GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.Resized, Callable.From(OnCaptionViewportChanged));
		if (GodotObject.IsInstanceValid(_captionMarquee))
			GodotSignalUtil.ConnectIfMissing(_captionMarquee, Control.SignalName.Resized, Callable.From(OnCaptionViewportChanged));
	}

	public override void _ExitTree()
	{
		GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.Resized, Callable.From(OnCaptionViewportChanged));
		if (GodotObject.IsInstanceValid(_captionMarquee))
			GodotSignalUtil.DisconnectIfConnected(_captionMarquee, Control.SignalName.Resized, Callable.From(OnCaptionViewportChanged));
		// Removing the row in the middle of a press would otherwise leave _Process and _Input
		// enabled with stale gesture state.
		ResetGesture();
		base._ExitTree();
	}

	public override void _Process(double delta)
	{
		if (_phase != GesturePhase.Pressed)
			return;

		// Moving out of the row's global rect cancels the press instead of completing it.
		if (!HitTestGlobalPoint(_lastMotionGlobal))
		{
			ResetGesture();
			return;
		}

		// Elapsed seconds since BeginPress; the ring's Progress setter clamps the ratio to 0..1.
		double pressed = Time.GetTicksMsec() / 1000.0 - _pressStartSec;
		float dist = _lastMotionGlobal.DistanceTo(_pressGlobal);

		// 环进度与可见性只在 Pressed 态需要跟踪。
		_holdRing.Progress = (float)(pressed / LongPressReorderSec);
		_holdRing.Visible = true;

		// A pointer held farther than the slop distance does not cancel the press. The ring simply
		// stays full and firing waits until the pointer comes back within 14 px.
		if (pressed < LongPressReorderSec ||
		    dist > LongPressReorderSlopPx)
			return;

		FireLongPressDrag();
	}

	public override void _Input(InputEvent @event)
	{
		if (_phase == GesturePhase.None)
			return;

		switch (@event)
		{
			// _Input receives touch positions in viewport space, so they are mapped through the
			// canvas transform first.
			case InputEventScreenDrag drag when drag.Index == _touchIndex:
				TrackPressMove(ViewportTouchToCanvasGlobal(drag.Position));
				// Before dragging starts, the drag is consumed so that nothing else reacts to it.
				// Once dragging, it is left for other handlers.
				if (_phase != GesturePhase.Dragging)
					GetViewport()?.SetInputAsHandled();
				break;

			// A mouse is tracked only when no touch is active and the left button is still held.
			case InputEventMouseMotion motion
			when _touchIndex < 0 && motion.ButtonMask.HasFlag(MouseButtonMask.Left):
				TrackPressMove(motion.GlobalPosition);
				break;
		}
	}

	public void RefreshLocalizedText()
	{
		ApplyCaptionMarquee();
	}

	/// <summary>
	/// The caption font size starts at 14 and is replaced by ApplyChrome; ApplyCaptionMarquee reads
	/// it.
	/// </summary>
	private int _captionFontSize = CaptionFontSize;

	/// <summary>外形变化时同步圆形按钮尺寸、行高、标题字号与间距。</summary>
	public void ApplyChrome(float circleSize, float rowHeight, int captionFontSize, float itemGap)
	{
		_captionFontSize = captionFontSize;
		CustomMinimumSize = new Vector2(0f, rowHeight);
		AddThemeConstantOverride("separation", (int)itemGap);
		if (GodotObject.IsInstanceValid(_circleButton))
		{
			_circleButton.CustomMinimumSize = new Vector2(circleSize, circleSize);
			_circleButton.Size = new Vector2(circleSize, circleSize);
			_circleButton.OffsetLeft = -circleSize * 0.5f;
			_circleButton.OffsetTop = -circleSize * 0.5f;
			_circleButton.OffsetRight = circleSize * 0.5f;
			_circleButton.OffsetBottom = circleSize * 0.5f;
			RoundActionButtonStyle.ApplyToButton(_circleButton);
			RoundActionButtonStyle.SetIcon(_circleButton, RoundActionButtonIcons.TryGet(_entry.PanelId));
			// 同步 slot 尺寸，保证 hold ring 与小圆形中心重合。
			if (_circleButton.GetParent() is Control slot)
				slot.CustomMinimumSize = new Vector2(circleSize, circleSize);
			if (GodotObject.IsInstanceValid(_holdRing))
				_holdRing.SetSlotSize(circleSize);
		}

		if (GodotObject.IsInstanceValid(_captionMarquee))
			_captionMarquee.CustomMinimumSize = new Vector2(0f, rowHeight);
		ApplyCaptionMarquee();
	}

	private void ApplyCaptionMarquee()
	{
		// Before the row is ready, or while the caption has almost no width, layout is skipped.
		// The Resized handlers call it again once a real width exists.
		if (!IsNodeReady() || !GodotObject.IsInstanceValid(_captionMarquee))
			return;
		if (_captionMarquee.Size.X <= 1f)
			return;

		_captionMarquee.ApplyContent(
			GameLocale.Tr(_entry.LocaleKey),
			_captionFontSize,
			CaptionColor,
			VerticalAlignment.Center,
			0f);
	}

	private void OnCaptionViewportChanged()
	{
		ApplyCaptionMarquee();
	}

	/// <summary>本能面板当前显示中：小圆形保持高亮；标题与占位行大小不变。</summary>
	public void SetActive(bool active)
	{
		// ButtonPressed is written only when the state changes, and it serves purely as the
		// highlight, since the button receives no input.
		if (_active == active)
			return;
		_active = active;
		_circleButton.ButtonPressed = active;
	}

	// ------------------------------------------------------------------
	// 按住进度环与重排手势
	// ------------------------------------------------------------------

	/// <summary>进度环：半透明白色底环 + 亮黄色进度弧，外溢槽位，从正上方顺时针推进。</summary>
	private sealed partial class CompactHoldRing : Control
	{
		private const float RingStrokeWidth = 4f;
		private const float RingOutsidePadding = 3f;

		private float _slotSize;
		private float _progress;

		public float Progress
		{
			get => _progress;
			set
			{
				_progress = Mathf.Clamp(value, 0f, 1f);
				QueueRedraw();
			}
		}

		public CompactHoldRing(float slotSize)
		{
			SetSlotSize(slotSize);
		}

		public void SetSlotSize(float slotSize)
		{
			// The slot size is clamped to at least 1. The canvas is 14 px larger and is offset by
			// -7 px, so it stays centred on the slot; for example, a 64 px slot gives a 78 px
			// canvas at (-7, -7).
			_slotSize = Mathf.Max(1f, slotSize);
			float canvas = _slotSize + 14f;
			CustomMinimumSize = new Vector2(canvas, canvas);
			Size = CustomMinimumSize;
			Position = new Vector2((_slotSize - canvas) * 0.5f, (_slotSize - canvas) * 0.5f);
			QueueRedraw();
		}

		public override void _Draw()
		{
			Vector2 center = Size * 0.5f;
			// For a 64 px slot, the radius is 32 + 3 = 35. With a 4 px stroke, the arc stays
			// inside the 39 px half-canvas.
			float radius = _slotSize * 0.5f + RingOutsidePadding;

			DrawArc(center, radius, 0f, Mathf.Tau, 32,
				new Color(1f, 1f, 1f, 0.35f), RingStrokeWidth, antialiased: true);

			if (_progress <= 0f)
				return;
			// The arc starts at -π/2, the top of the circle in Godot's y-down space, and a
			// positive sweep runs clockwise on screen.
			float startAngle = -Mathf.Pi * 0.5f;
			float endAngle = startAngle + Mathf.Tau * _progress;
			DrawArc(center, radius, startAngle, endAngle, 32,
				new Color(1f, 0.82f, 0.15f, 1f), RingStrokeWidth, antialiased: true);
		}
	}

	private void OnGuiInput(InputEvent @event)
	{
		switch (@event)
		{
			// —— 桌面鼠标 ——
			case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mouseButton:
				// Mouse gestures use touch index -1, which is the condition _Input checks for
				// mouse motion.
				BeginPress(mouseButton.GlobalPosition, -1);
				AcceptEvent();
				break;

			case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mouseButton:
			{
				// After a drag has started, the release is not accepted, so it can still
				// propagate.
				bool wasDragging = _phase == GesturePhase.Dragging;
				EndPress(mouseButton.GlobalPosition);
				if (!wasDragging)
					AcceptEvent();
				break;
			}

			// —— 移动端触屏 ——
			case InputEventScreenTouch { Pressed: true } touch:
				BeginPress(GuiTouchToCanvasGlobal(touch.Position), touch.Index);
				AcceptEvent();
				break;

			case InputEventScreenTouch { Pressed: false } touch when touch.Index == _touchIndex:
			{
				bool wasDragging = _phase == GesturePhase.Dragging;
				EndPress(GuiTouchToCanvasGlobal(touch.Position));
				if (!wasDragging)
					AcceptEvent();
				break;
			}

			case InputEventScreenDrag drag when drag.Index == _touchIndex && _phase != GesturePhase.Dragging:
				TrackPressMove(GuiTouchToCanvasGlobal(drag.Position));
				AcceptEvent();
				break;
		}
	}

	private void BeginPress(Vector2 globalPos, int touchIndex)
	{
		// A second press or finger arriving during a gesture is ignored.
		if (_phase != GesturePhase.None)
			return;

		_phase = GesturePhase.Pressed;
		_longPressFiredFlag = false;
		_pressStartSec = Time.GetTicksMsec() / 1000.0;
		_pressGlobal = globalPos;
		_lastMotionGlobal = globalPos;
		_touchIndex = touchIndex;
		_holdRing.Progress = 0f;
		_holdRing.Visible = true;
		// Per-frame and global input processing run only while a gesture is active.
		SetProcess(true);
		SetProcessInput(true);
	}

	private void TrackPressMove(Vector2 globalPos)
	{
		if (_phase == GesturePhase.Dragging)
		{
			_lastMotionGlobal = globalPos;
			return;
		}
		_lastMotionGlobal = globalPos;
		if (!HitTestGlobalPoint(globalPos))
			ResetGesture();
	}

	private void EndPress(Vector2 globalPos)
	{
		// A release that follows a fired long press only ends the gesture and never counts as a
		// click.
		if (_longPressFiredFlag || _phase == GesturePhase.Dragging)
		{
			ResetGesture();
			return;
		}

		// A click requires three things: the gesture is still in Pressed, the release is inside
		// the row, and the pointer is within the slop of the press point.
		if (_phase == GesturePhase.Pressed &&
		    HitTestGlobalPoint(globalPos) &&
		    globalPos.DistanceTo(_pressGlobal) <= LongPressReorderSlopPx)
		{
			Pressed?.Invoke();
		}

		ResetGesture();
	}

	private void FireLongPressDrag()
	{
		if (_longPressFiredFlag)
			return;

		_longPressFiredFlag = true;
		_phase = GesturePhase.Dragging;
		_holdRing.Visible = false;
		SetProcess(false);
		// Processing stops because the ring is finished, but input stays on so _Input keeps
		// updating _lastMotionGlobal until release.
		SetProcessInput(true);
		LongPressDrag?.Invoke(this, _lastMotionGlobal);
	}

	private void ResetGesture()
	{
		_phase = GesturePhase.None;
		_touchIndex = -1;
		_longPressFiredFlag = false;
		_holdRing.Visible = false;
		SetProcess(false);
		SetProcessInput(false);
	}

	private bool HitTestGlobalPoint(Vector2 globalPos) => GetGlobalRect().HasPoint(globalPos);

	/// <summary>
	/// A gui_input touch position is local, so it is multiplied by the control's global transform
	/// combined with its canvas transform.
	/// </summary>
	private Vector2 GuiTouchToCanvasGlobal(Vector2 touchPosition) =>
		GetGlobalTransformWithCanvas() * touchPosition;

	private Vector2 ViewportTouchToCanvasGlobal(Vector2 viewportPosition) =>
		GetViewport().GetCanvasTransform() * viewportPosition;
}
