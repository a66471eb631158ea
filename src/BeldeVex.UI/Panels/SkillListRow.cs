/*
 * Shows one spell or macro as a row with an icon, a name, a level count and an optional plus
 * button, and turns raw mouse and touch input into tap, scroll, long-press drag and right-click
 * events. A press enters BeginPress, after which _GuiInput, _Input and _Process feed pointer
 * positions into a small phase machine that ends in EndGesture or ResetGesture. The host panel
 * calls MarkDragging once it takes over a drag, and ResetGestureFromHost afterwards. With a
 * desktop mouse, moving more than 4 px starts a drag at once; on touch, a still hold of
 * LongPressSec does. Configure must run first, because _GuiInput ignores all input while the host
 * is null.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using System;

namespace BeldeVex.UI;

/// <summary>
/// Single spell / macro row. Tap/drag gesture on <see cref="SkillsPanel"/>; <c>+</c> handles single add.
/// </summary>
public sealed partial class SkillListRow : Control
{
	private const float IconSize = 72f;

	/// <summary>
	/// Maximum travel from the press point that still counts as a tap. On touch it is also the
	/// still-hold allowance for a long press and the distance past which a scroll is considered.
	/// </summary>
	private const float TapMaxMovePx = 14f;

	private const float TapMaxDurationSec = 0.38f;

	/// <summary>
	/// Vertical travel needed to turn a press into a scroll. LayoutRow also reuses it as the plus
	/// button's top offset and as the count's right margin when the plus is hidden.
	/// </summary>
	private const float ScrollDominancePx = 16f;

	/// <summary>
	/// _Process sets ring progress to held / LongPressSec, so after 0.25 s the ring shows 0.5.
	/// </summary>
	private const float LongPressSec = 0.50f;

	/// <summary>
	/// None means idle. Pressed waits for a tap, scroll or hold. Scrolling forwards vertical moves.
	/// Dragging is set only by MarkDragging and blocks _GuiInput until a reset.
	/// </summary>
	private enum GesturePhase
	{
		None,
		Pressed,
		Scrolling,
		Dragging,
	}

	private readonly Panel _pressed = new();

	private readonly TextureRect _separator = new();

	private readonly Control _iconSlot = new();

	private readonly TextureRect _icon = new();

	private readonly Label _title = new();

	private readonly Label _count = new();

	private readonly Button _plus = new();

	private ImageLoadingSpinner _loadingSpinner = null!;

	private LongPressProgressRing _holdRing = null!;

	private SkillsPanel? _host;

	private DragPanScroll? _scroll;

	private bool _showPlus;

	private float _trailingInset = 20f;

	/// <summary>
	/// Copy of Entry.MagicId, which the async icon callback reads when it returns.
	/// </summary>
	private uint _magicId;

	private GesturePhase _phase = GesturePhase.None;

	/// <summary>
	/// Press time and positions are in seconds from Time.GetTicksMsec and in global canvas
	/// coordinates. _lastMotionGlobal drives the _Process bounds check and is passed with
	/// LongPressDrag.
	/// </summary>
	private double _pressStartSec;

	private Vector2 _pressGlobal;

	private Vector2 _lastMotionGlobal;

	/// <summary>
	/// -1 means a mouse gesture; otherwise only events from this touch index continue or end the
	/// gesture.
	/// </summary>
	private int _touchIndex = -1;

	/// <summary>
	/// Set once a drag has fired, so a drag cannot fire twice in one press and the release is not
	/// also taken as a tap.
	/// </summary>
	private bool _longPressFiredFlag;

	public SkillListEntry Entry { get; private set; }

	public event Action<SkillListRow>? Clicked;

	public event Action<SkillListRow>? Activated;

	public event Action<SkillListRow, Vector2>? LongPressDrag;

	/// <summary>Fired when the row <c>+</c> is pressed (single add).</summary>
	public event Action<SkillListRow>? AddPressed;

	/// <summary>
	/// Children are added in draw order: the pressed highlight sits behind everything, and the icon
	/// frame, hold ring and spinner are layered above the icon inside the slot.
	/// </summary>
	public SkillListRow()
	{
		CustomMinimumSize = new Vector2(0f, 88f);
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		MouseFilter = MouseFilterEnum.Stop;
		ClipContents = false;

		_pressed.MouseFilter = MouseFilterEnum.Ignore;
		_pressed.Visible = false;
		_pressed.AddThemeStyleboxOverride("panel", DesignDropdownTheme.ItemStyle(DesignDropdownTheme.ItemPressed));
		_pressed.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_pressed);

		_separator.Texture = SpellsUi.RowSeparator;
		_separator.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		_separator.StretchMode = TextureRect.StretchModeEnum.Scale;
		_separator.MouseFilter = MouseFilterEnum.Ignore;
		AddChild(_separator);

		_iconSlot.MouseFilter = MouseFilterEnum.Ignore;
		_iconSlot.ClipContents = false;
		AddChild(_iconSlot);

		_icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		_icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
		_icon.MouseFilter = MouseFilterEnum.Ignore;
		_icon.SetAnchorsPreset(LayoutPreset.FullRect);
		_iconSlot.AddChild(_icon);
		_iconSlot.AddChild(SpellsUi.CreateIconFrame(IconSize));
		_holdRing = new LongPressProgressRing { Visible = false };
		_iconSlot.AddChild(_holdRing);
		_loadingSpinner = ImageLoadingSpinner.AttachTo(_iconSlot, 6);

		_title.VerticalAlignment = VerticalAlignment.Center;
		_title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_title.MouseFilter = MouseFilterEnum.Ignore;
		LoginDesign.StyleValueLabel(_title, LoginDesign.SansMedium, 22, SpellsUi.SpellNameColor);
		AddChild(_title);

		_count.HorizontalAlignment = HorizontalAlignment.Right;
		_count.VerticalAlignment = VerticalAlignment.Center;
		_count.MouseFilter = MouseFilterEnum.Ignore;
		LoginDesign.StyleValueLabel(_count, LoginDesign.SansBold, 22, SpellsUi.CountColor);
		AddChild(_count);

		_plus.Icon = V6Ui.IconPlus;
		_plus.ExpandIcon = true;
		_plus.IconAlignment = HorizontalAlignment.Center;
		_plus.VerticalIconAlignment = VerticalAlignment.Center;
		_plus.AddThemeConstantOverride("icon_max_width", 24);
		_plus.FocusMode = FocusModeEnum.None;
		SpellsUi.ApplySquareButton(_plus);
		// The plus button raises AddPressed on its own, outside the gesture machine.
		_plus.Pressed += () => AddPressed?.Invoke(this);
		AddChild(_plus);
	}

	public void Configure(SkillsPanel host, DragPanScroll scroll)
	{
		_host = host;
		_scroll = scroll;
	}

	/// <summary>
	/// Takes effect only at the next LayoutRow, which runs on resize, on Bind or on SetAddVisible.
	/// </summary>
	public void SetTrailingInset(float inset)
	{
		_trailingInset = inset;
	}

	internal Texture2D GetDragIconTexture() => _icon.Texture;

	/// <summary>
	/// Disables per-frame and global input handling and dims the row to 30% alpha; ResetGesture
	/// restores full white.
	/// </summary>
	internal void MarkDragging()
	{
		_phase = GesturePhase.Dragging;
		SetProcess(false);
		SetProcessInput(false);
		_holdRing.Visible = false;
		_pressed.Visible = false;
		Modulate = new Color(1f, 1f, 1f, 0.30f);
	}

	internal void ResetGestureFromHost() => ResetGesture();

	public override void _Notification(int what)
	{
		if (what == NotificationResized)
			LayoutRow();
	}

	/// <summary>
	/// Macros show no count. The plus button is hidden on every bind until SetAddVisible, and the
	/// icon is reloaded for the new id.
	/// </summary>
	public void Bind(in SkillListEntry entry, PlayerMagicList magics, bool selected, bool macroRunning)
	{
		Entry = entry;
		_magicId = entry.MagicId;
		_title.Text = entry.Caption;
		_count.Text = entry.IsMacro ? "" : entry.Level.ToString();
		_showPlus = false;
		_plus.Visible = false;

		RequestIcon();
		LayoutRow();
	}

	public void SetAddVisible(bool visible)
	{
		_showPlus = visible;
		_plus.Visible = visible;
		LayoutRow();
	}

	public void SetHovered(bool hovered)
	{
	}

	/// <summary>
	/// Portrait uses 18 px text wrapping to two lines; landscape uses 22 px on a single line.
	/// </summary>
	public void ApplyTextMetrics(bool portrait)
	{
		_title.AddThemeFontSizeOverride("font_size", portrait ? 18 : 22);
		_title.AutowrapMode = portrait ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
		_title.MaxLinesVisible = portrait ? 2 : 1;
	}

	/// <summary>
	/// Row height is fixed at 88 whatever Size.Y is. With a width of 400 and an inset of 20, the
	/// plus sits at x 324 and the count at 268, leaving the title (from x 96) a width of 164.
	/// Without the plus the count moves to 336 and the title widens to 232. The plus x is clamped
	/// to at least 96 so it never enters the icon column.
	/// </summary>
	private void LayoutRow()
	{
		float rw = Size.X;
		float rh = 88f;
		_iconSlot.Position = new Vector2(8f, 8f);
		_iconSlot.Size = new Vector2(IconSize, IconSize);

		float plusW = 56f;
		float plusX = rw - _trailingInset - plusW;
		_plus.Position = new Vector2(Mathf.Max(96f, plusX), ScrollDominancePx);
		_plus.Size = new Vector2(plusW, plusW);

		float countLimit = _showPlus ? _plus.Position.X - 8f : rw - ScrollDominancePx;
		_count.Position = new Vector2(countLimit - 48f, 0f);
		_count.Size = new Vector2(48f, rh);

		_title.Position = new Vector2(96f, 0f);
		_title.Size = new Vector2(Mathf.Max(0f, _count.Position.X - 104f), rh);

		_separator.Position = new Vector2(6f, rh - 2f);
		_separator.Size = new Vector2(Mathf.Max(0f, rw - 18f), 2f);
	}

	/// <summary>
	/// A gesture starts on a left hardware-mouse press or a touch down. Touch positions are local,
	/// so they are mapped to global coordinates through GetGlobalTransformWithCanvas. A right-click
	/// fires Clicked whatever the phase, unless the row is dragging.
	/// </summary>
	public override void _GuiInput(InputEvent @event)
	{
		if (_host == null || _phase == GesturePhase.Dragging)
			return;

		switch (@event)
		{
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left && mb.Pressed && ItemSlotPointer.IsHardwareMouse(mb):
				BeginPress(mb.GlobalPosition, -1);
				AcceptEvent();
				return;
			case InputEventScreenTouch { Pressed: true } touch:
				BeginPress(GetGlobalTransformWithCanvas() * touch.Position, touch.Index);
				AcceptEvent();
				return;
			case InputEventMouseMotion motion when _phase != GesturePhase.None && _touchIndex < 0 && ((MouseButtonMask)motion.ButtonMask).HasFlag(MouseButtonMask.Left):
				ContinueGesture(motion.GlobalPosition, Time.GetTicksMsec() / 1000.0);
				AcceptEvent();
				return;
			case InputEventMouseButton mu when _phase != GesturePhase.None && _touchIndex < 0 && mu.ButtonIndex == MouseButton.Left && !mu.Pressed:
				EndGesture(mu.GlobalPosition, Time.GetTicksMsec() / 1000.0);
				AcceptEvent();
				return;
			case InputEventScreenTouch { Pressed: false } touchUp when _phase != GesturePhase.None && touchUp.Index == _touchIndex:
				EndGesture(GetGlobalTransformWithCanvas() * touchUp.Position, Time.GetTicksMsec() / 1000.0);
				AcceptEvent();
				return;
			case InputEventScreenDrag drag when _phase != GesturePhase.None && drag.Index == _touchIndex:
				ContinueGesture(GetGlobalTransformWithCanvas() * drag.Position, Time.GetTicksMsec() / 1000.0);
				AcceptEvent();
				return;
			case InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true }:
				Clicked?.Invoke(this);
				AcceptEvent();
				return;
		}
	}

	/// <summary>
	/// While the row is pressed, this sees moves and releases anywhere in the viewport, so leaving
	/// the row or releasing outside it cancels the gesture without a tap.
	/// </summary>
	public override void _Input(InputEvent @event)
	{
		if (_phase != GesturePhase.Pressed)
			return;

		switch (@event)
		{
			case InputEventMouseMotion motion when _touchIndex < 0 && ((MouseButtonMask)motion.ButtonMask).HasFlag(MouseButtonMask.Left):
				TrackPressMove(motion.GlobalPosition);
				break;
			case InputEventScreenDrag drag when drag.Index == _touchIndex:
				TrackPressMove(GetViewport().GetCanvasTransform() * drag.Position);
				break;
			case InputEventScreenTouch { Pressed: false } touchUp when touchUp.Index == _touchIndex:
				if (!ContainsGlobalPoint(GetViewport().GetCanvasTransform() * touchUp.Position))
					ResetGesture();
				break;
			case InputEventMouseButton mb when _touchIndex < 0 && mb.ButtonIndex == MouseButton.Left && !mb.Pressed && !ContainsGlobalPoint(mb.GlobalPosition):
				ResetGesture();
				break;
		}
	}

	/// <summary>
	/// Runs each frame only while pressed. It cancels once the last pointer position leaves the
	/// row. On touch, a hold of at least 0.5 s within 14 px fires the drag even with no new motion
	/// events.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_phase != GesturePhase.Pressed)
			return;

		if (!ContainsGlobalPoint(_lastMotionGlobal))
		{
			ResetGesture();
			return;
		}

		if (ImmediateDrag)
			return;

		double held = Time.GetTicksMsec() / 1000.0 - _pressStartSec;
		float move = _lastMotionGlobal.DistanceTo(_pressGlobal);
		_holdRing.Progress = (float)(held / LongPressSec);
		_holdRing.Visible = true;

		if (held < LongPressSec || move > TapMaxMovePx)
			return;

		_holdRing.Visible = false;
		FireLongPressDrag();
	}

	/// <summary>
	/// On a desktop mouse, a move beyond 4 px starts the drag here; otherwise the position is
	/// recorded, and leaving the row cancels the gesture.
	/// </summary>
	private void TrackPressMove(Vector2 globalPos)
	{
		if (ImmediateDrag && _phase == GesturePhase.Pressed && CanDragEntry()
			&& globalPos.DistanceTo(_pressGlobal) > 4f)
		{
			_lastMotionGlobal = globalPos;
			_holdRing.Visible = false;
			FireLongPressDrag();
			return;
		}

		_lastMotionGlobal = globalPos;
		if (!ContainsGlobalPoint(globalPos))
			ResetGesture();
	}

	private bool ContainsGlobalPoint(Vector2 globalPos) => GetGlobalRect().HasPoint(globalPos);

	/// <summary>
	/// Enables _Process and _Input only for the duration of a gesture; ResetGesture turns them off
	/// again.
	/// </summary>
	private void BeginPress(Vector2 globalPos, int touchIndex)
	{
		_phase = GesturePhase.Pressed;
		_longPressFiredFlag = false;
		SetProcess(true);
		SetProcessInput(true);
		_pressStartSec = Time.GetTicksMsec() / 1000.0;
		_pressGlobal = globalPos;
		_lastMotionGlobal = globalPos;
		_touchIndex = touchIndex;
		_holdRing.Progress = 0f;
		_holdRing.Visible = !ImmediateDrag;
		_pressed.Visible = true;
	}

	private bool ImmediateDrag => UiMetrics.IsDesktopPcPlatform() && _touchIndex < 0;

	/// <summary>
	/// Example offsets: d = (3, 20) gives dist of about 20.2, which exceeds 14, and the vertical
	/// part dominates and reaches 16, so the phase becomes Scrolling. d = (20, 5) stays Pressed,
	/// but with dist above 14 it can no longer be a tap or a long press.
	/// </summary>
	private void ContinueGesture(Vector2 globalPos, double nowSec)
	{
		if (_phase == GesturePhase.Dragging)
			return;

		var d = globalPos - _pressGlobal;
		float dist = globalPos.DistanceTo(_pressGlobal);

		if (ImmediateDrag && _phase == GesturePhase.Pressed && dist > 4f && CanDragEntry())
		{
			_holdRing.Visible = false;
			FireLongPressDrag();
			return;
		}

		if (_phase == GesturePhase.Pressed && !ImmediateDrag && dist > TapMaxMovePx)
		{
			if (Mathf.Abs(d.Y) >= Mathf.Abs(d.X) && Mathf.Abs(d.Y) >= ScrollDominancePx)
			{
				_phase = GesturePhase.Scrolling;
				_holdRing.Visible = false;
				_pressed.Visible = false;
			}
		}

		if (_phase == GesturePhase.Scrolling && _scroll != null)
		{
			// The delta is taken before _lastMotionGlobal is updated below; swapping the order
			// would always scroll by zero.
			float delta = globalPos.Y - _lastMotionGlobal.Y;
			_scroll.ApplyScrollDelta(delta);
		}

		_lastMotionGlobal = globalPos;

		// The same long-press rule as _Process, checked here as well on each motion event.
		if (!ImmediateDrag && _phase == GesturePhase.Pressed && nowSec - _pressStartSec >= LongPressSec && dist <= TapMaxMovePx)
		{
			_holdRing.Visible = false;
			FireLongPressDrag();
		}
	}

	/// <summary>
	/// A tap needs a release within 0.38 s and within 14 px; for example 0.30 s and 10 px fires
	/// Activated. Scrolls and fired drags never produce a tap.
	/// </summary>
	private void EndGesture(Vector2 globalPos, double nowSec)
	{
		if (_longPressFiredFlag)
		{
			ResetGesture();
			return;
		}

		if (_phase == GesturePhase.Pressed)
		{
			float gestureDist = globalPos.DistanceTo(_pressGlobal);
			if (nowSec - _pressStartSec <= TapMaxDurationSec && gestureDist <= TapMaxMovePx)
				Activated?.Invoke(this);
		}

		ResetGesture();
	}

	/// <summary>
	/// Entries with MagicId 0 can never be dragged, either here or in FireLongPressDrag.
	/// </summary>
	private bool CanDragEntry() => Entry.MagicId != 0;

	private void FireLongPressDrag()
	{
		if (_longPressFiredFlag || Entry.MagicId == 0)
			return;

		_longPressFiredFlag = true;
		_pressed.Visible = false;
		LongPressDrag?.Invoke(this, _lastMotionGlobal);
	}

	/// <summary>
	/// Returns everything to idle, including the opacity that MarkDragging changed.
	/// </summary>
	private void ResetGesture()
	{
		_phase = GesturePhase.None;
		_touchIndex = -1;
		_longPressFiredFlag = false;
		_holdRing.Visible = false;
		_pressed.Visible = false;
		Modulate = Colors.White;
		SetProcess(false);
		SetProcessInput(false);
	}

	/// <summary>
	/// The old texture is cleared first so a rebound row never shows the previous icon. Id 0 shows
	/// no icon, a cache hit is applied at once, and otherwise the spinner runs until the async
	/// result arrives.
	/// </summary>
	private void RequestIcon()
	{
		_icon.Texture = null;
		_icon.Visible = true;

		if (_magicId == 0)
		{
			_loadingSpinner.SetActive(false);
			return;
		}

		var images = ImageService.Instance;
		if (images.TryGetCachedTexture(ImageCategory.Magic, _magicId, out var cached) && cached != null)
		{
			_icon.Texture = cached;
			_icon.Visible = true;
			_loadingSpinner.SetActive(false);
			return;
		}

		_loadingSpinner.SetActive(true);
		images.RequestMagic(_magicId, tex =>
		{
			// IsInstanceValid guards against the row having been freed before the request
			// completed.
			if (!IsInstanceValid(this) || _magicId == 0)
				return;

			_loadingSpinner.ApplyLoadResult(tex, images.IsPermanentlyMissing(ImageCategory.Magic, _magicId));
			if (tex == null)
				return;

			_icon.Texture = tex;
			_icon.Visible = true;
		});
	}
}
