/*
 * Shows flower slots in a row or column inside a clipped control, scrolls them by moving one
 * content child, and turns pointer input into either scrolling or a slot tap. Input arrives on two
 * paths: _Input takes touches that start inside the control's rect plus later drag and release
 * events, and GuiInput takes mouse buttons, the wheel and touches delivered to the control. Both
 * paths feed BeginGesture, ContinueGesture and EndGesture, which share the gesture fields. Rebuild
 * replaces every slot and works only once the node is ready.
 */
using Godot;
using static BeldeVex.Domain.PlayerFlowers;

namespace BeldeVex.UI;

/// <summary>
/// Flower slot list with touch/mouse drag scroll; slots are laid out vertically or horizontally.
/// </summary>
public partial class FlowersListViewport : Control, IHintSource
{
	/// <summary>
	/// Raised with a slot index when press and release land on the same non-placeholder slot and
	/// movement never passed the drag slop.
	/// </summary>
	public event Action<int> SlotTapped;

	private Control _content;
	private readonly List<FlowersSlotView> _slots = [];
	/// <summary>
	/// Scroll offset along whichever axis the layout uses, so in horizontal mode it drives X; kept
	/// between 0 and MaxScrollOffset.
	/// </summary>
	private float _scrollY;
	private float _contentHeight;
	private float _contentWidth;
	private bool _canScroll;
	private bool _horizontalLayout;

	/// <summary>
	/// Movement along the scroll axis beyond this turns a possible tap into a scroll; movement
	/// across the axis is not counted.
	/// </summary>
	private const float DragSlopPixels = 10f;
	private const float WheelStepPx = 48f;

	private bool _gestureActive;
	private bool _scrollDragActive;
	private float _scrollAtGestureStart;
	private Vector2 _gestureStartGlobal;
	/// <summary>
	/// -1 means the gesture is mouse-driven: mouse cases match only then, and touch cases match
	/// only the same finger index.
	/// </summary>
	private int _gestureTouchIndex = -1;
	private int _tapSlotIndex = -1;

	public IReadOnlyList<FlowersSlotView> Slots => _slots;
	public bool CanScroll => _canScroll;

	public bool HorizontalLayout
	{
		get => _horizontalLayout;
		set
		{
			// Slot positions and content extents keep the old layout until the next Rebuild; only
			// the offset is reset here.
			if (_horizontalLayout == value)
				return;
			_horizontalLayout = value;
			_scrollY = 0;
			ApplyScrollOffset();
		}
	}

	public override void _Ready()
	{
		// Clipping hides slots shifted outside the control, and Stop lets GuiInput receive
		// presses.
		ClipContents = true;
		MouseFilter = MouseFilterEnum.Stop;
		// The content ignores the mouse so events reach this control rather than the content.
		_content = new Control
		{
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_content.SetAnchorsPreset(LayoutPreset.TopLeft);
		AddChild(_content);

		GuiInput += OnViewportGuiInput;
	}

	public override void _Notification(int what)
	{
		// A resize changes MaxScrollOffset, so the offset is clamped again to stay in range.
		if (what == NotificationResized)
			ClampScroll();
	}

	public override void _Input(InputEvent @event)
	{
		// While another panel's drag runs, a gesture in progress is dropped without a tap and the
		// event is left for that drag.
		if (ItemSlotDragState.IsDragActive || SkillsPanel.IsDragActive)
		{
			if (_gestureActive)
				ResetGesture();
			return;
		}

		switch (@event)
		{
			// A press outside the control's global rect is ignored; marking it handled stops the
			// same press reaching GuiInput.
			case InputEventScreenTouch touch when touch.Pressed && !_gestureActive:
			{
				var canvas = ToCanvasGlobal(touch, false);
				if (!ContainsCanvasPoint(canvas))
					break;
				BeginGesture(canvas, touch.Index);
				if (_gestureActive)
					GetViewport().SetInputAsHandled();
				break;
			}
			case InputEventScreenDrag drag when _gestureActive && drag.Index == _gestureTouchIndex:
				ContinueGesture(ToCanvasGlobal(drag, false));
				GetViewport().SetInputAsHandled();
				break;
			case InputEventScreenTouch up when _gestureActive && up.Index == _gestureTouchIndex && !up.Pressed:
				EndGesture(ToCanvasGlobal(up, false));
				GetViewport().SetInputAsHandled();
				break;
			case InputEventMouseMotion motion when _gestureActive && _gestureTouchIndex < 0
				&& motion.ButtonMask.HasFlag(MouseButtonMask.Left):
				ContinueGesture(motion.GlobalPosition);
				GetViewport().SetInputAsHandled();
				break;
			case InputEventMouseButton mouse when _gestureActive && _gestureTouchIndex < 0
				&& mouse.ButtonIndex == MouseButton.Left && !mouse.Pressed:
				EndGesture(mouse.GlobalPosition);
				GetViewport().SetInputAsHandled();
				break;
		}
	}

	private void OnViewportGuiInput(InputEvent @event)
	{
		if (ItemSlotDragState.IsDragActive || SkillsPanel.IsDragActive)
		{
			if (_gestureActive)
				ResetGesture();
			return;
		}

		switch (@event)
		{
			case InputEventMouseButton mouse when mouse.Pressed:
				// WheelDown passes +48, which ApplyScrollDelta subtracts, so _scrollY 100 becomes
				// 52; the result is clamped at 0.
				if (mouse.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
				{
					if (!_canScroll)
						return;
					ApplyScrollDelta(mouse.ButtonIndex == MouseButton.WheelDown ? WheelStepPx : -WheelStepPx);
					AcceptEvent();
				}
				else if (mouse.ButtonIndex == MouseButton.Left)
				{
					BeginGesture(mouse.GlobalPosition, -1);
					if (_gestureActive)
						AcceptEvent();
				}
				break;

			case InputEventScreenTouch touch when touch.Pressed:
				BeginGesture(ToCanvasGlobal(touch, true), touch.Index);
				if (_gestureActive)
					AcceptEvent();
				break;

			case InputEventScreenDrag drag when _gestureActive && drag.Index == _gestureTouchIndex:
				ContinueGesture(ToCanvasGlobal(drag, true));
				AcceptEvent();
				break;

			case InputEventMouseMotion motion when _gestureActive && _gestureTouchIndex < 0
				&& motion.ButtonMask.HasFlag(MouseButtonMask.Left):
				ContinueGesture(motion.GlobalPosition);
				AcceptEvent();
				break;

			case InputEventScreenTouch touch when _gestureActive && touch.Index == _gestureTouchIndex && !touch.Pressed:
				EndGesture(ToCanvasGlobal(touch, true));
				AcceptEvent();
				break;

			case InputEventMouseButton mouse when _gestureActive && _gestureTouchIndex < 0
				&& mouse.ButtonIndex == MouseButton.Left && !mouse.Pressed:
				EndGesture(mouse.GlobalPosition);
				AcceptEvent();
				break;
		}
	}

	/// <summary>
	/// Slot count is the larger of entries.Count and minSlots; the extra slots are placeholders
	/// that hit testing skips.
	/// </summary>
	public void Rebuild(IReadOnlyList<FlowerEntry> entries, int minSlots = 0)
	{
		if (!IsNodeReady())
			return;

		_scrollY = 0;
		ClearSlots();

		// Stride is the 75-pixel slot plus a 2-pixel gap: three slots sit at 0, 77 and 154, and
		// contentLong is 3*75 + 2*2 = 229, ending at 154 + 75.
		int slotStride = 77;
		int slotIndex = Mathf.Max(entries.Count, minSlots);
		for (int i = 0; i < slotIndex; i++)
		{
			var slot = new FlowersSlotView
			{
				Position = _horizontalLayout
					? new Vector2(i * slotStride, 0)
					: new Vector2(0, i * slotStride),
			};
			_content.AddChild(slot);
			if (i < entries.Count)
				slot.Bind(entries[i], i);
			else
				slot.BindPlaceholder();
			_slots.Add(slot);
		}

		float contentLong = slotIndex > 0
			? slotIndex * 75
				+ Mathf.Max(0, slotIndex - 1) * 2
			: 0f;
		if (_horizontalLayout)
		{
			_contentWidth = contentLong;
			_contentHeight = 75f;
			// Horizontal scrolling needs the content to exceed the width by more than half a
			// pixel.
			_canScroll = contentLong > Size.X + 0.5f;
		}
		else
		{
			_contentWidth = InventoryLayout.FlowersGridWidth;
			_contentHeight = contentLong;
			// Vertical scrolling depends on the count of real entries, not on measured height, so
			// placeholders never enable it.
			_canScroll = entries.Count > 7;
		}

		var contentSize = new Vector2(_contentWidth, _contentHeight);
		_content.CustomMinimumSize = contentSize;
		_content.Size = contentSize;
		ApplyScrollOffset();
	}

	public FlowersSlotView GetSlot(int index)
	{
		// Placeholder slots are returned too; out-of-range indexes give null.
		if (index < 0 || index >= _slots.Count)
			return null;
		return _slots[index];
	}

	private void ClearSlots()
	{
		foreach (var slot in _slots)
		{
			// Freed instances are skipped; queued frees leave the tree at the end of the frame.
			if (GodotObject.IsInstanceValid(slot))
				slot.QueueFree();
		}
		_slots.Clear();
		_contentHeight = 0;
		_contentWidth = 0;
		_canScroll = false;
	}

	private void BeginGesture(Vector2 canvasGlobal, int touchIndex)
	{
		// A second press during a gesture is ignored, so another finger cannot restart it.
		if (_gestureActive)
			return;

		_gestureActive = true;
		_gestureTouchIndex = touchIndex;
		_scrollDragActive = false;
		_gestureStartGlobal = canvasGlobal;
		_scrollAtGestureStart = _scrollY;
		// The slot under the press is remembered and compared at release to decide on a tap.
		_tapSlotIndex = HitTestSlot(canvasGlobal);
	}

	private void ContinueGesture(Vector2 canvasGlobal)
	{
		if (!_gestureActive)
			return;

		float cross = _horizontalLayout
			? canvasGlobal.X - _gestureStartGlobal.X
			: canvasGlobal.Y - _gestureStartGlobal.Y;
		// Once past the slop the gesture stays a scroll even if the pointer returns, and it still
		// blocks the tap when scrolling is off.
		if (!_scrollDragActive && Mathf.Abs(cross) > DragSlopPixels)
			_scrollDragActive = true;

		if (_scrollDragActive && _canScroll)
		{
			// Start offset 40 with the pointer moved 30 toward the start axis (cross -30) gives
			// 70, so the content follows the pointer.
			_scrollY = Mathf.Clamp(_scrollAtGestureStart - cross, 0, MaxScrollOffset());
			ApplyScrollOffset();
		}
	}

	private void EndGesture(Vector2 canvasGlobal)
	{
		if (!_scrollDragActive && _tapSlotIndex >= 0 && HitTestSlot(canvasGlobal) == _tapSlotIndex)
			SlotTapped?.Invoke(_tapSlotIndex);

		ResetGesture();
	}

	private void ResetGesture()
	{
		_gestureActive = false;
		_scrollDragActive = false;
		_gestureTouchIndex = -1;
		_tapSlotIndex = -1;
	}

	private void ApplyScrollDelta(float deltaPixels)
	{
		if (!_canScroll)
			return;
		_scrollY = Mathf.Clamp(_scrollY - deltaPixels, 0, MaxScrollOffset());
		ApplyScrollOffset();
	}

	private float MaxScrollOffset()
	{
		// Content height 229 in a viewport 150 high gives 79; smaller content gives 0.
		if (_horizontalLayout)
			return Mathf.Max(0, _contentWidth - Size.X);
		return Mathf.Max(0, _contentHeight - Size.Y);
	}

	private void ClampScroll()
	{
		_scrollY = Mathf.Clamp(_scrollY, 0, MaxScrollOffset());
		ApplyScrollOffset();
	}

	private void ApplyScrollOffset()
	{
		_content.Position = _horizontalLayout
			? new Vector2(-_scrollY, 0)
			: new Vector2(0, -_scrollY);
	}

	public bool TryBuildHint(Vector2 localPosition, out HintDocument document)
	{
		document = new HintDocument();
		// The local point is mapped to canvas space, the space HitTestSlot expects.
		var global = GetGlobalTransformWithCanvas() * localPosition;
		int index = HitTestSlot(global);
		if (index < 0)
			return false;
		document = _slots[index].BuildHintDocument();
		// An empty hint counts as no hint.
		return document.Pieces.Count > 0;
	}

	private int HitTestSlot(Vector2 canvasGlobal)
	{
		if (_slots.Count == 0)
			return -1;

		// The 75x75 rect leaves the 2-pixel gaps between slots unhit.
		var itemSlot = new Vector2(75f, 75f);
		// The content's transform includes the scroll offset, so hits follow the current scroll.
		Vector2 local = _content.GetGlobalTransformWithCanvas().AffineInverse() * canvasGlobal;
		for (int idx = 0; idx < _slots.Count; idx++)
		{
			var slot = _slots[idx];
			if (!GodotObject.IsInstanceValid(slot) || slot.IsPlaceholder)
				continue;
			var rect = new Rect2(slot.Position, itemSlot);
			if (rect.HasPoint(local))
				return idx;
		}
		return -1;
	}

	private bool ContainsCanvasPoint(Vector2 canvasGlobal) =>
		GetGlobalRect().HasPoint(canvasGlobal);

	private Vector2 ToCanvasGlobal(InputEvent @event, bool fromGuiInput)
	{
		// Mouse events carry GlobalPosition, touches in GuiInput are control-local and touches in
		// _Input are viewport-space, so each is mapped differently; other events fall back to the
		// gesture start.
		return @event switch
		{
			InputEventMouse mouse => mouse.GlobalPosition,
			InputEventScreenTouch touch => fromGuiInput
				? GetGlobalTransformWithCanvas() * touch.Position
				: GetViewport().GetCanvasTransform() * touch.Position,
			InputEventScreenDrag drag => fromGuiInput
				? GetGlobalTransformWithCanvas() * drag.Position
				: GetViewport().GetCanvasTransform() * drag.Position,
			_ => _gestureStartGlobal,
		};
	}
}
