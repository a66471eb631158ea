/*
 * Shows nearby entities as cards, either in a horizontally scrolled row or, in portrait mode, in a
 * two-column vertical grid, and turns pointer input into scroll drags, taps, double taps and
 * context-menu requests. SetEntities compares each incoming list with the current cards by
 * EntityIdentity. New identities get cards queued for an appear tween, missing ones zoom out and
 * are then freed, and row order is reapplied to match the list, again whenever an exit finishes.
 * Presses arrive through both _Input and the control's GuiInput, and both feed the same
 * Begin/Continue/EndGestureAt methods, which share the gesture fields. A repeat tap on the
 * selected card starts a one-shot timer that raises EntityTapped unless a second quick tap turns
 * it into EntityDoubleTapped; a generation counter discards stale timeouts.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes;

public partial class NearbyEntityStrip : Control
{
    /// <summary>
    /// Loaded once in _Ready; CreateCard instantiates every card from it.
    /// </summary>
    private const string CardScenePath = "res://scenes/nearby_entity_card.tscn";
    /// <summary>
    /// Horizontal movement past 10 px turns a gesture into a scroll drag, and a tap needs both axes
    /// to stay within 10 px of the start point.
    /// </summary>
    private const float DragSlopPixels = 10f;
    /// <summary>
    /// Used twice: as the window for recognising a second tap on the same entity, and as the wait
    /// time of the menu-tap timer, so a single tap's EntityTapped is delayed by this much.
    /// </summary>
    private const float DoubleTapWindowSec = 0.32f;

    /// <summary>
    /// Assigned in _Ready; the null-forgiving initialiser means nothing may touch it before then.
    /// </summary>
    private HBoxContainer _row = null!;
    private PackedScene _cardScene = null!;

    /// <summary>
    /// Kept in [0, _maxScrollX] by SetScrollX; the row is drawn at x = -_scrollX.
    /// </summary>
    private float _scrollX;
    /// <summary>
    /// Content width minus visible width, floored at 0, recomputed by ClampScrollToContent.
    /// </summary>
    private float _maxScrollX;
    private bool _gestureActive;
    private bool _scrollDragActive;
    private float _scrollAtGestureStart;
    private Vector2 _gestureStartGlobal;
    /// <summary>
    /// -1 marks a mouse gesture; the mouse motion and release cases only act when this is negative,
    /// and touch cases only act on this finger index.
    /// </summary>
    private int _gestureTouchIndex = -1;
    /// <summary>
    /// Card under the press point; a tap acts on this card, not on whatever lies under the release
    /// point.
    /// </summary>
    private NearbyEntityCard? _tapTargetCard;
    private EntityIdentity _lastTapKey;
    /// <summary>
    /// -999 keeps the first tap after start or after a double tap from ever falling inside the
    /// double-tap window.
    /// </summary>
    private double _lastTapSec = -999;
    /// <summary>
    /// Cards playing their zoom-out; FindCard, selection cycling, highlights and avatar refreshes
    /// skip them, and ApplyRowOrder steps past them.
    /// </summary>
    private readonly HashSet<NearbyEntityCard> _exitingCards = new();
    private readonly List<NearbyEntityCard> _selectableCardsScratch = new();
    private readonly List<EntityBrief> _groupMembersScratch = new();
    /// <summary>
    /// Last list passed to SetEntities, kept so row order can be reapplied after each exit
    /// animation ends.
    /// </summary>
    private List<EntityBrief> _pendingEntities = new();
    /// <summary>
    /// Identities whose card has been queued for the appear tween; an identity is dropped when its
    /// card leaves, so a returning entity animates again.
    /// </summary>
    private readonly HashSet<EntityIdentity> _seenIdentities = new();
    /// <summary>
    /// Cards already prepared for appearing whose tween waits until the node is ready.
    /// </summary>
    private readonly List<NearbyEntityCard> _spawnQueue = new();
    private readonly HashSet<EntityIdentity> _nextKeysScratch = new();

    private Timer? _menuTapTimer;
    /// <summary>
    /// Bumped by every ClearPendingMenuTap; a timeout only acts while _menuTapScheduledGen still
    /// equals it.
    /// </summary>
    private ulong _menuTapGen;
    private ulong _menuTapScheduledGen;
    private EntityBrief? _pendingMenuEntity;
    private Vector2 _pendingMenuPos;

    private NearbyEntityCard? _selectedCard;
    private EntityBrief? _selectedEntity;

    private ScrollContainer? _portraitScroll;
    private MarginContainer? _portraitFramePad;
    private GridContainer? _portraitGrid;
    /// <summary>
    /// When true, cards live in _portraitGrid and horizontal dragging is ignored.
    /// </summary>
    private bool _portraitGridMode;

    private Node CardContainer => ActiveCardHost;
    public EntityBrief? SelectedEntity => _selectedEntity;

    public event Action<EntityBrief?>? SelectionChanged;

    /// <summary>
    /// Drops any gesture in progress without treating it as a tap and cancels a pending menu tap;
    /// the current selection is kept.
    /// </summary>
    public void CancelGesture()
    {
        _gestureActive = false;
        _scrollDragActive = false;
        _gestureTouchIndex = -1;
        _tapTargetCard = null;
        ClearPendingMenuTap();
    }

    /// <summary>发行帧绘制与资产导入变更后调用；仅更新已显示卡片视觉参数。</summary>
    public void RefreshCardLayouts()
    {
        // One scale is computed and applied to every card in the current host, in row and grid
        // mode alike.
        var matchScale = EntityStripPortraitLayout.ComputeLandscapeMatchScale();
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is NearbyEntityCard card)
                card.ApplyStandardLayout(matchScale);
        }

        // Card sizes may have changed, so the scroll range is recomputed now and once more after
        // layout.
        ScheduleScrollClamp();
    }
    public event Action<EntityBrief, Vector2>? EntityTapped;
    public event Action<EntityBrief, Vector2>? EntityContextMenuRequested;
    public event Action<EntityBrief, Vector2>? EntityDoubleTapped;

    /// <summary>
    /// When it returns true, no gesture starts through either input path.
    /// </summary>
    public Func<bool>? BlockGestures { get; set; }

    /// <summary>同一位置存在更高优先级手势占位（如道具槽图标）时让出左键拖拽或选中。</summary>
    public Func<Vector2, bool>? YieldGestureAt { get; set; }

    /// <summary>
    /// True only in row mode and only when content is more than 1 px wider than the strip.
    /// </summary>
    public bool HasHorizontalOverflow { get; private set; }

    public event Action? HorizontalOverflowChanged;

    public override void _Ready()
    {
        // The row is shifted left by the scroll offset, so clipping hides the part outside the
        // strip.
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
        _row = GetNode<HBoxContainer>("EntitiesRow");
        // The row ignores the mouse so presses reach this control's GuiInput; cards are set to
        // pass in CreateCard.
        _row.MouseFilter = MouseFilterEnum.Ignore;
        // The row is placed by hand from the top-left corner; SetScrollX sets its size and
        // position on each scroll.
        _row.SetAnchorsPreset(LayoutPreset.TopLeft);
        _row.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _row.Alignment = BoxContainer.AlignmentMode.Begin;
        _cardScene = GD.Load<PackedScene>(CardScenePath);
        GuiInput += OnStripGuiInput;
        // Deferred because children's sizes settle only after the container re-lays them out.
        _row.ChildOrderChanged += () => CallDeferred(MethodName.ClampScrollToContent);
    }

    public override void _ExitTree()
    {
        ClearPendingMenuTap();
    }

    public override void _Notification(int what)
    {
        // A resize can change both the visible width and the card scale, so the portrait layout is
        // redone and the scroll range clamped.
        if (what == NotificationResized)
        {
            if (_portraitGridMode && Size.X > 0f)
                ConfigurePortraitLayout(Size.X);

            ClampScrollToContent();
        }
    }

    /// <summary>
    /// Sees presses before GUI controls do, so a press anywhere inside the strip's rect can start a
    /// gesture even above a card that would take it. Once a gesture starts the event is marked
    /// handled and does not also reach OnStripGuiInput.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventScreenTouch touch when touch.Pressed && !_gestureActive:
            {
                // Touch positions here are in viewport coordinates and are mapped through the
                // canvas transform.
                var canvasPos = ToCanvasGlobal(touch, false);
                if (!CanBeginGesture(canvasPos))
                    return;
                BeginGestureAt(canvasPos, touch.Index);
                // BeginGestureAt may refuse; the event is then left unhandled for other controls.
                if (!_gestureActive)
                    return;
                GetViewport().SetInputAsHandled();
                return;
            }
            case InputEventMouseButton mouseDown when mouseDown.ButtonIndex == MouseButton.Left
                && mouseDown.Pressed
                && !_gestureActive
                && ItemSlotPointer.IsHardwareMouse(mouseDown):
            {
                if (!CanBeginGesture(mouseDown.GlobalPosition))
                    return;
                BeginGestureAt(mouseDown.GlobalPosition, -1);
                if (!_gestureActive)
                    return;
                GetViewport().SetInputAsHandled();
                return;
            }
            // Right-click is desktop-only and opens the context menu at once without starting a
            // gesture.
            case InputEventMouseButton rightMouseDown when rightMouseDown.ButtonIndex == MouseButton.Right
                && rightMouseDown.Pressed
                && UiMetrics.IsDesktopPcPlatform()
                && ItemSlotPointer.IsHardwareMouse(rightMouseDown):
            {
                if (!CanBeginGesture(rightMouseDown.GlobalPosition))
                    return;
                OpenMouseContextMenu(rightMouseDown.GlobalPosition);
                GetViewport().SetInputAsHandled();
                return;
            }
            case InputEventScreenDrag drag when _gestureActive:
            {
                // Only the finger that started the gesture can move it; other fingers are ignored.
                if (drag.Index != _gestureTouchIndex)
                    return;
                ContinueGestureAt(ToCanvasGlobal(drag, false));
                GetViewport().SetInputAsHandled();
                return;
            }
            case InputEventScreenTouch upTouch when _gestureActive && upTouch.Index == _gestureTouchIndex && !upTouch.Pressed:
            {
                EndGestureAt(ToCanvasGlobal(upTouch, false));
                GetViewport().SetInputAsHandled();
                return;
            }
            // Mouse motion counts only with the left button held and only for a gesture that began
            // with the mouse.
            case InputEventMouseMotion motion when _gestureActive && _gestureTouchIndex < 0 && motion.ButtonMask.HasFlag(MouseButtonMask.Left):
                ContinueGestureAt(motion.GlobalPosition);
                GetViewport().SetInputAsHandled();
                return;
            case InputEventMouseButton mouseUp when mouseUp.ButtonIndex == MouseButton.Left
                && !mouseUp.Pressed
                && _gestureActive
                && _gestureTouchIndex < 0:
                EndGestureAt(mouseUp.GlobalPosition);
                GetViewport().SetInputAsHandled();
                return;
        }
    }

    /// <summary>
    /// Same cases as _Input for events delivered to this control itself, with touch positions
    /// mapped from control-local coordinates. Presses here check BlockGestures but not the
    /// containment or YieldGestureAt checks of CanBeginGesture.
    /// </summary>
    private void OnStripGuiInput(InputEvent @event)
    {
        switch (@event)
        {
            // There is no active-gesture guard here; if a gesture is already running,
            // BeginGestureAt returns early, _gestureActive stays true, and the event is still
            // accepted.
            case InputEventScreenTouch touch when touch.Pressed:
            {
                if (BlockGestures?.Invoke() == true)
                    return;
                BeginGestureAt(ToCanvasGlobal(touch, fromGuiInput: true), touch.Index);
                if (!_gestureActive)
                    return;
                AcceptEvent();
                return;
            }
            case InputEventMouseButton mouseDown when mouseDown.ButtonIndex == MouseButton.Left
                && mouseDown.Pressed
                && ItemSlotPointer.IsHardwareMouse(mouseDown):
            {
                if (BlockGestures?.Invoke() == true)
                    return;
                BeginGestureAt(mouseDown.GlobalPosition, -1);
                if (!_gestureActive)
                    return;
                AcceptEvent();
                return;
            }
            case InputEventMouseButton rightMouseDown when rightMouseDown.ButtonIndex == MouseButton.Right
                && rightMouseDown.Pressed
                && UiMetrics.IsDesktopPcPlatform()
                && ItemSlotPointer.IsHardwareMouse(rightMouseDown):
            {
                if (BlockGestures?.Invoke() == true)
                    return;
                OpenMouseContextMenu(rightMouseDown.GlobalPosition);
                AcceptEvent();
                return;
            }
            case InputEventScreenDrag drag when _gestureActive:
            {
                if (drag.Index != _gestureTouchIndex)
                    return;
                ContinueGestureAt(ToCanvasGlobal(drag, fromGuiInput: true));
                AcceptEvent();
                return;
            }
            case InputEventMouseMotion motion when _gestureActive && _gestureTouchIndex < 0 && motion.ButtonMask.HasFlag(MouseButtonMask.Left):
                ContinueGestureAt(motion.GlobalPosition);
                AcceptEvent();
                return;
            case InputEventScreenTouch upTouch when _gestureActive && upTouch.Index == _gestureTouchIndex && !upTouch.Pressed:
            {
                EndGestureAt(ToCanvasGlobal(upTouch, fromGuiInput: true));
                AcceptEvent();
                return;
            }
            case InputEventMouseButton mouseUp when mouseUp.ButtonIndex == MouseButton.Left
                && !mouseUp.Pressed
                && _gestureActive
                && _gestureTouchIndex < 0:
                EndGestureAt(mouseUp.GlobalPosition);
                AcceptEvent();
                return;
        }
    }

    /// <summary>
    /// Records the start point, the scroll offset at that moment and the card under the point; a
    /// null card means the press hit empty space.
    /// </summary>
    private void BeginGestureAt(Vector2 canvasGlobal, int touchIndex)
    {
        if (_gestureActive || BlockGestures?.Invoke() == true)
            return;
        _gestureActive = true;
        _gestureTouchIndex = touchIndex;
        _scrollDragActive = false;
        _gestureStartGlobal = canvasGlobal;
        _scrollAtGestureStart = _scrollX;
        _tapTargetCard = HitTestCardAtGlobal(canvasGlobal);
    }

    private void ContinueGestureAt(Vector2 canvasGlobal)
    {
        if (!_gestureActive)
            return;
        // The grid scrolls vertically inside its ScrollContainer, so horizontal motion is ignored,
        // but the gesture can still end as a tap.
        if (_portraitGridMode)
            return;
        var delta = canvasGlobal.X - _gestureStartGlobal.X;
        // Example: a press at x=100 moving to 108 gives delta 8, so no drag; at 115 the delta is
        // 15 > 10, the drag starts and stays active for the rest of the gesture even if the
        // pointer returns.
        if (!_scrollDragActive && !_portraitGridMode && Mathf.Abs(delta) > DragSlopPixels)
            _scrollDragActive = true;
        if (!_scrollDragActive)
            return;
        // The offset is taken from the start of the gesture, not accumulated per event, so content
        // follows the pointer exactly; SetScrollX clamps it.
        SetScrollX(_scrollAtGestureStart - delta);
    }

    private void EndGestureAt(Vector2 canvasGlobal)
    {
        if (!_gestureActive)
            return;
        var totalDelta = canvasGlobal - _gestureStartGlobal;
        // A tap needs no drag ever started and a net movement of at most 10 px on each axis;
        // vertical movement past 10 px cancels the tap without scrolling.
        if (!_scrollDragActive && Mathf.Abs(totalDelta.X) <= DragSlopPixels && Mathf.Abs(totalDelta.Y) <= DragSlopPixels)
            ApplyTapSelection();
        // Reset only after ApplyTapSelection, which still reads _gestureTouchIndex and
        // _gestureStartGlobal.
        _gestureActive = false;
        _scrollDragActive = false;
        _gestureTouchIndex = -1;
        _tapTargetCard = null;
    }

    /// <summary>
    /// Mouse events already carry a canvas-global position. Touch positions are local to this
    /// control when they come from GuiInput and are mapped with its canvas transform; from _Input
    /// they are mapped with the viewport's canvas transform. Other event types fall back to the
    /// gesture start point.
    /// </summary>
    private Vector2 ToCanvasGlobal(InputEvent @event, bool fromGuiInput)
    {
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

    private bool ContainsCanvasPoint(Vector2 canvasGlobal)
    {
        return GetGlobalRect().HasPoint(canvasGlobal);
    }

    /// <summary>
    /// Requires the point to lie in the strip's rect, gestures not to be blocked, and no other
    /// control asking for the point through YieldGestureAt.
    /// </summary>
    private bool CanBeginGesture(Vector2 canvasGlobal)
    {
        if (!ContainsCanvasPoint(canvasGlobal))
            return false;
        if (BlockGestures?.Invoke() == true)
            return false;
        return YieldGestureAt?.Invoke(canvasGlobal) != true;
    }

    /// <summary>
    /// Returns the first card in child order that has an entity and contains the point; exiting
    /// cards are not excluded.
    /// </summary>
    public NearbyEntityCard? HitTestCardAtGlobal(Vector2 canvasGlobal)
    {
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not NearbyEntityCard card || card.Entity is null)
                continue;
            if (card.ContainsGlobalPoint(canvasGlobal))
                return card;
        }

        return null;
    }

    /// <summary>
    /// Tap on empty space cancels any pending menu tap and clears the selection. Tap on a card
    /// always selects it. Example: tapping A at t=1.00 only selects it; tapping A again at t=1.20
    /// is 0.20 ≤ 0.32, so it is a double tap; tapping A at t=2.00, already selected and outside the
    /// window, schedules EntityTapped for t=2.32 unless another tap comes first.
    /// </summary>
    private void ApplyTapSelection()
    {
        if (_tapTargetCard is null || !GodotObject.IsInstanceValid(_tapTargetCard))
        {
            ClearPendingMenuTap();
            if (_selectedEntity is not null)
                ClearSelection();
            return;
        }

        var entity = _tapTargetCard.Entity;
        if (entity is null)
            return;

        var key = EntityIdentity.From(entity);
        // Milliseconds converted to seconds to compare with DoubleTapWindowSec.
        var now = Time.GetTicksMsec() / 1000.0;
        // The IsValid check stops two default keys from matching each other.
        var isQuickDoubleTap = _lastTapKey.IsValid
            && key == _lastTapKey
            && now - _lastTapSec <= DoubleTapWindowSec;
        // Must be read before CommitSelection replaces _selectedCard.
        var wasSelectedBeforeTap = ReferenceEquals(_selectedCard, _tapTargetCard)
            && GodotObject.IsInstanceValid(_selectedCard);

        CommitSelection(_tapTargetCard);
        if (isQuickDoubleTap)
        {
            ClearPendingMenuTap();
            _lastTapSec = -999;
            // Clearing the key makes a third quick tap start a new sequence instead of raising a
            // second double tap.
            _lastTapKey = default;
            EntityDoubleTapped?.Invoke(entity, _gestureStartGlobal);
        }
        else
        {
            ClearPendingMenuTap();
            _lastTapSec = now;
            _lastTapKey = key;
            // On desktop with a mouse, tapping only selects, and the context menu comes from
            // right-click instead.
            if (wasSelectedBeforeTap && !DesktopMouseSelectOnly())
                ScheduleMenuTap(entity, _gestureStartGlobal);
        }
    }

    private bool DesktopMouseSelectOnly()
    {
        // Depends on _gestureTouchIndex still holding the gesture's index, which EndGestureAt
        // resets only after the tap is handled.
        return UiMetrics.IsDesktopPcPlatform() && _gestureTouchIndex < 0;
    }

    /// <summary>
    /// Selects the card under the pointer and requests its menu at once; on empty space the
    /// selection is left as it is.
    /// </summary>
    private void OpenMouseContextMenu(Vector2 canvasGlobal)
    {
        ClearPendingMenuTap();
        var card = HitTestCardAtGlobal(canvasGlobal);
        if (card?.Entity is null || !GodotObject.IsInstanceValid(card))
            return;
        CommitSelection(card);
        EntityContextMenuRequested?.Invoke(card.Entity, canvasGlobal);
    }

    /// <summary>
    /// Any earlier timer is cleared first, so at most one menu tap is pending; the timer is a child
    /// node of the strip and is freed by ClearPendingMenuTap.
    /// </summary>
    private void ScheduleMenuTap(EntityBrief entity, Vector2 canvasGlobal)
    {
        ClearPendingMenuTap();
        _menuTapGen++;
        _menuTapScheduledGen = _menuTapGen;
        _pendingMenuEntity = entity;
        _pendingMenuPos = canvasGlobal;
        _menuTapTimer = new Timer { OneShot = true, WaitTime = DoubleTapWindowSec };
        _menuTapTimer.Timeout += OnMenuTapTimerTimeout;
        AddChild(_menuTapTimer);
        _menuTapTimer.Start();
    }

    private void OnMenuTapTimerTimeout()
    {
        // A generation mismatch means the pending tap was cleared after this timer was scheduled.
        if (!GodotObject.IsInstanceValid(this) || _menuTapScheduledGen != _menuTapGen)
            return;
        // Copied before ClearPendingMenuTap nulls the pending entity.
        var entity = _pendingMenuEntity;
        var pos = _pendingMenuPos;
        ClearPendingMenuTap();
        if (entity is not null)
            EntityTapped?.Invoke(entity, pos);
    }

    /// <summary>
    /// Every selection change and every new tap goes through here, so bumping the generation makes
    /// any timeout already on its way stale; the handler is detached and the timer freed.
    /// </summary>
    private void ClearPendingMenuTap()
    {
        _menuTapGen++;
        _pendingMenuEntity = null;
        if (_menuTapTimer is null)
            return;
        _menuTapTimer.Timeout -= OnMenuTapTimerTimeout;
        if (GodotObject.IsInstanceValid(_menuTapTimer))
            _menuTapTimer.QueueFree();
        _menuTapTimer = null;
    }

    /// <summary>
    /// SetEntities passes notify false to restore a surviving selection without raising
    /// SelectionChanged.
    /// </summary>
    private void CommitSelection(NearbyEntityCard card, bool notify = true)
    {
        _selectedCard = card;
        _selectedEntity = card.Entity;
        RefreshCardHighlights();
        if (notify)
            SelectionChanged?.Invoke(_selectedEntity);
    }

    /// <summary>
    /// Lets outside code scroll the row; the result is clamped like a drag.
    /// </summary>
    public void ScrollBy(float delta)
    {
        SetScrollX(_scrollX + delta);
    }

    /// <summary>
    /// Placeholders are every non-card child of the host, so the old ones are removed first and
    /// count replaces them rather than adding to them. They are appended after the cards, scaled 1
    /// in row mode and by the landscape match scale in portrait mode.
    /// </summary>
    public void SetTrailingEmptySlots(int count)
    {
        RemovePlaceholders();
        if (count <= 0)
        {
            ScheduleScrollClamp();
            return;
        }

        var matchScale = _portraitGridMode
            ? EntityStripPortraitLayout.ComputeLandscapeMatchScale()
            : 1f;
        for (var index = 0; index < count; index++)
        {
            var slot = new V6EmptyGroupSlot();
            slot.ApplyScale(matchScale);
            CardContainer.AddChild(slot);
        }

        ScheduleScrollClamp();
    }

    private void SetScrollX(float value)
    {
        // The row is at least as wide as the strip and as tall as its tallest child.
        _scrollX = Mathf.Clamp(value, 0f, _maxScrollX);
        var cardHeight = RowCardHeight();
        _row.Size = new Vector2(Mathf.Max(Size.X, MeasureContentWidth()), cardHeight);
        _row.Position = new Vector2(-_scrollX, RowOffsetY(cardHeight));
    }

    private float RowCardHeight()
    {
        // The height of a card at scale 1 is the floor, so an empty row still has a height.
        float height = NearbyEntityCard.LayoutHeight(1f);
        if (!GodotObject.IsInstanceValid(_row))
            return height;

        foreach (var child in _row.GetChildren(false))
        {
            if (child is Control control && GodotObject.IsInstanceValid(control))
                height = Mathf.Max(height, control.GetCombinedMinimumSize().Y);
        }

        return height;
    }

    /// <summary>
    /// Centres the row vertically while keeping an 8 px margin when there is room. Example: a strip
    /// 120 high and a card 90 high give preferred 15 and max 22, so 15; a strip 100 high gives
    /// preferred 5 and max 2, which is below the margin, so 5; a strip no taller than the card
    /// gives 0.
    /// </summary>
    private float RowOffsetY(float cardHeight)
    {
        const float verticalMargin = 8f;
        if (Size.Y <= cardHeight)
            return 0f;

        var preferredY = (Size.Y - cardHeight) * 0.5f;
        var maxY = Size.Y - cardHeight - verticalMargin;
        if (maxY < verticalMargin)
            return Mathf.Max(0f, preferredY);
        return Mathf.Clamp(preferredY, verticalMargin, maxY);
    }

    private void ClampScrollToContent()
    {
        // In portrait mode horizontal scroll state is left untouched and overflow is published as
        // false.
        if (_portraitGridMode)
        {
            ClampScrollToContentPortrait();
            PublishHorizontalOverflow();
            return;
        }

        // Skipped before the first layout gives the strip a width.
        if (!GodotObject.IsInstanceValid(_row) || Size.X <= 0f)
            return;
        // Example: content 500 wide in a strip 320 wide gives a range of 180, so an offset of 250
        // is pulled back to 180.
        _maxScrollX = Mathf.Max(0f, MeasureContentWidth() - Size.X);
        SetScrollX(_scrollX);
        PublishHorizontalOverflow();
    }

    private void PublishHorizontalOverflow()
    {
        var overflow = !_portraitGridMode && _maxScrollX > 1f;
        // HorizontalOverflowChanged fires only when the value actually flips.
        if (overflow == HasHorizontalOverflow)
            return;
        HasHorizontalOverflow = overflow;
        HorizontalOverflowChanged?.Invoke();
    }

    /// <summary>
    /// Sums every host child, placeholders and exiting cards included, plus the row's theme
    /// separation between them. A width falls back from minimum size to current size, and to 75 for
    /// a card with neither. Example: three cards 75 wide with separation 4 give 225 + 2 × 4 = 233.
    /// </summary>
    private float MeasureContentWidth()
    {
        var separation = _row.GetThemeConstant("separation", "HBoxContainer");
        var width = 0f;
        var count = 0;
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not Control control || !GodotObject.IsInstanceValid(control))
                continue;
            var childWidth = control.GetCombinedMinimumSize().X;
            if (childWidth <= 0f)
                childWidth = control.Size.X;
            if (childWidth <= 0f && control is NearbyEntityCard)
                childWidth = 75f;
            width += childWidth;
            count++;
        }

        if (count > 1)
            width += separation * (count - 1);
        return width;
    }

    public void ClearSelection(bool notify = true)
    {
        // Clearing the selection also cancels any pending menu tap for the card that was selected.
        ClearPendingMenuTap();
        _selectedCard = null;
        _selectedEntity = null;
        RefreshCardHighlights();
        if (notify)
            SelectionChanged?.Invoke(null);
    }

    /// <summary>
    /// Cycles through selectable cards in child order: with no selection or an unknown one it picks
    /// the first, from the last it clears, otherwise it moves on one. Example with three cards:
    /// index 2 clears, and the next call selects index 0.
    /// </summary>
    public void SelectNextTarget()
    {
        var selectable = CollectSelectableCards();
        if (selectable.Count == 0)
            return;

        var currentIndex = -1;
        for (var i = 0; i < selectable.Count; i++)
        {
            if (ReferenceEquals(selectable[i], _selectedCard))
            {
                currentIndex = i;
                break;
            }
        }

        if (currentIndex < 0)
        {
            CommitSelection(selectable[0]);
            return;
        }

        if (currentIndex < selectable.Count - 1)
            CommitSelection(selectable[currentIndex + 1]);
        else
            ClearSelection();
    }

    /// <summary>
    /// Returns the shared scratch list, which the next call overwrites.
    /// </summary>
    private List<NearbyEntityCard> CollectSelectableCards()
    {
        _selectableCardsScratch.Clear();
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not NearbyEntityCard card)
                continue;
            if (!GodotObject.IsInstanceValid(card) || card.Entity is null || _exitingCards.Contains(card))
                continue;
            _selectableCardsScratch.Add(card);
        }

        return _selectableCardsScratch;
    }

    public void RefreshCardHighlights()
    {
        // The group member list is rebuilt from the world on each call, so highlights follow the
        // current group, the selection and the world's attack target.
        var ws = GameSession.Instance.World;
        _groupMembersScratch.Clear();
        EntityListFilter.AddGroupEntities(
            _groupMembersScratch,
            ws.Entities,
            ws.Player.ID,
            ws.Player.GroupLeaderId);

        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not NearbyEntityCard card
                || !GodotObject.IsInstanceValid(card)
                || card.Entity is null
                || _exitingCards.Contains(card))
                continue;

            var highlight = EntityCombatHighlight.Resolve(
                card.Entity, ws.Player, _groupMembersScratch, _selectedEntity, ws.AttackTargetIdentity);
            card.SetHighlight(highlight);
        }
    }

    public void RefreshAvatarMarks()
    {
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not NearbyEntityCard card
                || !GodotObject.IsInstanceValid(card)
                || card.Entity is null
                || _exitingCards.Contains(card))
                continue;

            card.RefreshAvatarMarks();
        }
    }

    public void NotifyAvatarTextureAvailable(uint avatarId)
    {
        // Avatar id 0 is ignored.
        if (avatarId == 0)
            return;

        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not NearbyEntityCard card || !GodotObject.IsInstanceValid(card))
                continue;
            card.NotifyAvatarTextureAvailable(avatarId);
        }
    }

    /// <summary>
    /// Reconciles cards with the new list: cards whose identity is gone start exiting, existing
    /// cards are rebound, new identities get cards and an appear tween, order is reapplied, the
    /// selection is restored or dropped without notification, and cards left orphaned are removed
    /// at once.
    /// </summary>
    public void SetEntities(IReadOnlyList<EntityBrief> entities)
    {
        _pendingEntities.Clear();
        _pendingEntities.AddRange(entities);
        // The selected identity is captured before any card changes; it is the default key when
        // nothing is selected.
        var prevKey = _selectedEntity is null ? default(EntityIdentity) : EntityIdentity.From(_selectedEntity);

        // An empty list removes everything immediately, without animation, and clears the
        // selection with notification.
        if (entities.Count == 0)
        {
            RemoveAllCardsImmediate();
            ClearSelection();
            ScheduleScrollClamp();
            return;
        }

        // Placeholders do not survive a non-empty update.
        RemovePlaceholders();
        _nextKeysScratch.Clear();
        foreach (var entity in entities)
            _nextKeysScratch.Add(EntityIdentity.From(entity));

        FillRowCardSnapshot();
        foreach (var card in _cardsSnapshot)
        {
            // A card that is already exiting and still absent goes through RemoveCardAnimated
            // again, which force-removes it and cuts its animation short.
            if (card.Entity is null || _nextKeysScratch.Contains(EntityIdentity.From(card.Entity)))
                continue;
            RemoveCardAnimated(card);
        }

        NearbyEntityCard? selectedCard = null;
        foreach (var entity in entities)
        {
            var key = EntityIdentity.From(entity);
            // A card created here is always treated as new, but the appear tween is queued only
            // for a valid identity.
            var isNew = key.IsValid && !_seenIdentities.Contains(key);
            // FindCard skips exiting cards, so an entity that returns while its old card is
            // zooming out gets a fresh card.
            var card = FindCard(key);
            if (card is null)
            {
                card = CreateCard(entity);
                isNew = true;
            }
            else
            {
                card.Bind(entity);
            }

            if (isNew && key.IsValid)
            {
                _seenIdentities.Add(key);
                EnqueueAppear(card);
            }

            if (prevKey.IsValid && key == prevKey)
                selectedCard = card;
        }

        ApplyRowOrder(entities);
        if (selectedCard is not null)
        {
            // Restored silently, but the world's selected entity is updated to the freshly bound
            // brief.
            CommitSelection(selectedCard, notify: false);
            GameSession.Instance.World.SetSelectedEntity(selectedCard.Entity);
        }
        else if (prevKey.IsValid && FindCard(prevKey) is null)
        {
            ClearSelection(notify: false);
        }

        // Removes at once the cards with no entity and the non-exiting cards whose identity is not
        // in the new list.
        PurgeOrphanCards(_nextKeysScratch);
        RefreshCardHighlights();
        ScheduleScrollClamp();
    }

    /// <summary>
    /// Moves live cards into list order while stepping over exiting cards found at the current
    /// index, so they keep their place until freed. Example: children [X exiting, A, B] and list
    /// [B, A]: index 0 is X, so index becomes 1, B moves there giving [X, B, A], and A already sits
    /// at 2.
    /// </summary>
    private void ApplyRowOrder(IReadOnlyList<EntityBrief> entities)
    {
        var index = 0;
        foreach (var entity in entities)
        {
            var card = FindCard(EntityIdentity.From(entity));
            if (card is null || _exitingCards.Contains(card))
                continue;

            while (index < CardContainer.GetChildCount(false)
                && CardContainer.GetChild(index, false) is NearbyEntityCard existing
                && _exitingCards.Contains(existing))
                index++;

            if (card.GetIndex() != index)
                CardContainer.MoveChild(card, index);
            index++;
        }
    }

    /// <summary>
    /// The card goes into the active host, so in portrait mode it lands straight in the grid; mouse
    /// pass lets presses on it reach the strip.
    /// </summary>
    private NearbyEntityCard CreateCard(EntityBrief entity)
    {
        var card = _cardScene.Instantiate<NearbyEntityCard>();
        CardContainer.AddChild(card);
        card.ApplyStandardLayout(EntityStripPortraitLayout.ComputeLandscapeMatchScale());
        card.Bind(entity);
        card.SetSubtreeMousePass(card);
        return card;
    }

    /// <summary>
    /// An invalid key never matches; exiting cards are skipped, so only a live card is returned.
    /// </summary>
    private NearbyEntityCard? FindCard(EntityIdentity key)
    {
        if (!key.IsValid)
            return null;
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not NearbyEntityCard card || _exitingCards.Contains(card))
                continue;
            if (card.Entity is not null && EntityIdentity.From(card.Entity) == key)
                return card;
        }

        return null;
    }

    private readonly List<NearbyEntityCard> _cardsSnapshot = new();

    private void FillRowCardSnapshot()
    {
        _cardsSnapshot.Clear();
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is NearbyEntityCard card)
                _cardsSnapshot.Add(card);
        }
    }

    /// <summary>
    /// The exit lasts 0.35 s; deselection happens immediately, with notification, if this card held
    /// the selected identity.
    /// </summary>
    private void RemoveCardAnimated(NearbyEntityCard card)
    {
        if (_exitingCards.Contains(card))
        {
            ForceRemoveCard(card);
            return;
        }

        _exitingCards.Add(card);
        if (card.Entity is not null && _selectedEntity is not null
            && EntityIdentity.From(card.Entity) == EntityIdentity.From(_selectedEntity))
        {
            ClearSelection();
        }

        card.PlayZoomOut(0.35f, () => OnCardExitFinished(card));
    }

    /// <summary>
    /// Forgets the identity so a returning entity animates again, and reapplies the last known
    /// order now that a slot is freed.
    /// </summary>
    private void OnCardExitFinished(NearbyEntityCard card)
    {
        _exitingCards.Remove(card);
        _spawnQueue.Remove(card);
        if (card.Entity is not null)
            _seenIdentities.Remove(EntityIdentity.From(card.Entity));

        if (GodotObject.IsInstanceValid(card))
            card.QueueFree();

        if (_pendingEntities.Count > 0)
            ApplyRowOrder(_pendingEntities);

        ScheduleScrollClamp();
    }

    /// <summary>
    /// The card is put in its start state at once, and the tween runs in a deferred flush; a card
    /// already queued is not prepared twice.
    /// </summary>
    private void EnqueueAppear(NearbyEntityCard card)
    {
        if (!GodotObject.IsInstanceValid(card) || _spawnQueue.Contains(card))
            return;

        card.PrepareAppear();
        _spawnQueue.Add(card);
        CallDeferred(MethodName.FlushSpawnQueue);
    }

    /// <summary>
    /// Cards not yet ready stay queued, and the flush defers itself again each time until the queue
    /// is empty; freed cards are dropped.
    /// </summary>
    private void FlushSpawnQueue()
    {
        // 反向遍历避免 RunAppearTween / ForceRemove 期间 Add/RemoveAt 边界抖动
        for (var index = _spawnQueue.Count - 1; index >= 0; index--)
        {
            var card = _spawnQueue[index];
            if (!GodotObject.IsInstanceValid(card))
            {
                _spawnQueue.RemoveAt(index);
                continue;
            }

            if (!card.IsNodeReady())
                continue;

            card.RunAppearTween(0.35f);
            _spawnQueue.RemoveAt(index);
        }

        if (_spawnQueue.Count > 0)
            CallDeferred(MethodName.FlushSpawnQueue);
    }

    /// <summary>
    /// Resets all tracking, so every entity in the next list is treated as new and animates in.
    /// </summary>
    private void RemoveAllCardsImmediate()
    {
        RemovePlaceholders();
        _pendingEntities.Clear();
        _seenIdentities.Clear();
        _spawnQueue.Clear();
        _exitingCards.Clear();

        FillRowCardSnapshot();
        foreach (var card in _cardsSnapshot)
            ForceRemoveCard(card);
    }

    private void PurgeOrphanCards(HashSet<EntityIdentity> nextKeys)
    {
        FillRowCardSnapshot();
        foreach (var card in _cardsSnapshot)
        {
            if (!GodotObject.IsInstanceValid(card))
                continue;
            if (card.Entity is null)
            {
                ForceRemoveCard(card);
                continue;
            }

            var key = EntityIdentity.From(card.Entity);
            if (!nextKeys.Contains(key) && !_exitingCards.Contains(card))
                ForceRemoveCard(card);
        }
    }

    /// <summary>
    /// Cancels the card's animation, removes it from every tracking set, clears the selection with
    /// notification if this card was selected, and queues it for freeing.
    /// </summary>
    private void ForceRemoveCard(NearbyEntityCard card)
    {
        if (!GodotObject.IsInstanceValid(card))
            return;

        card.CancelAnimation();
        _exitingCards.Remove(card);
        _spawnQueue.Remove(card);
        if (card.Entity is not null)
            _seenIdentities.Remove(EntityIdentity.From(card.Entity));

        if (ReferenceEquals(_selectedCard, card))
            ClearSelection();

        card.QueueFree();
    }

    /// <summary>
    /// Removes every non-card child of the active host, which are the empty slots added by
    /// SetTrailingEmptySlots.
    /// </summary>
    private void RemovePlaceholders()
    {
        foreach (var child in CardContainer.GetChildren(false))
        {
            if (child is not NearbyEntityCard)
                child.QueueFree();
        }
    }

    /// <summary>
    /// Clamps now with the sizes known so far and again after layout has updated minimum sizes.
    /// </summary>
    private void ScheduleScrollClamp()
    {
        ClampScrollToContent();
        CallDeferred(MethodName.ClampScrollToContent);
    }

    /// <summary>
    /// Does nothing when the mode is unchanged. The flag is set before migrating so ActiveCardHost
    /// already points at the new host.
    /// </summary>
    public void SetPortraitGridMode(bool enabled)
    {
        if (_portraitGridMode == enabled)
            return;

        // Also guarantees _portraitScroll exists for the visibility swap below, even when portrait
        // mode is being turned off.
        EnsurePortraitContainers();
        _portraitGridMode = enabled;
        if (_portraitGridMode)
            EnsurePortraitContainers();

        MigrateCardsToActiveHost();
        _row.Visible = !enabled;
        _portraitScroll!.Visible = enabled;
        ScheduleScrollClamp();
    }

    /// <summary>
    /// Only acts in grid mode; it rescales the cards and recomputes the frame padding.
    /// </summary>
    public void ConfigurePortraitLayout(float hostWidth)
    {
        if (!_portraitGridMode)
            return;

        RefreshCardLayouts();
        ApplyPortraitFramePadding();
    }

    /// <summary>
    /// Built once: a ScrollContainer with vertical scrolling only, holding a margin container that
    /// pads a two-column grid.
    /// </summary>
    private void EnsurePortraitContainers()
    {
        if (_portraitScroll is not null && GodotObject.IsInstanceValid(_portraitScroll))
            return;

        _portraitScroll = new ScrollContainer
        {
            Name = "PortraitScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            MouseFilter = MouseFilterEnum.Pass,
            Visible = false,
        };
        _portraitScroll.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_portraitScroll);

        _portraitGrid = new GridContainer
        {
            Name = "PortraitGrid",
            Columns = 2,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _portraitFramePad = new MarginContainer
        {
            Name = "PortraitFramePad",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _portraitGrid.AddThemeConstantOverride("h_separation", 8);
        _portraitGrid.AddThemeConstantOverride("v_separation", 8);
        _portraitFramePad.AddChild(_portraitGrid);
        _portraitScroll.AddChild(_portraitFramePad);
        ApplyPortraitFramePadding();
    }

    /// <summary>
    /// Padding comes from the card frame bleed at the current scale, and grid spacing is twice that
    /// padding but at least 8. Example: a bleed of (3.2, 4.5) gives padding 4 and 5, h_separation
    /// max(8, 8) = 8 and v_separation max(8, 10) = 10.
    /// </summary>
    private void ApplyPortraitFramePadding()
    {
        if (_portraitFramePad is null || _portraitGrid is null)
            return;

        var matchScale = EntityStripPortraitLayout.ComputeLandscapeMatchScale();
        var bleed = V6Ui.CardFrameBleed(new Vector2(75f * matchScale, NearbyEntityCard.LayoutHeight(matchScale)));
        var padX = Mathf.CeilToInt(bleed.X);
        var padY = Mathf.CeilToInt(bleed.Y);
        _portraitFramePad.AddThemeConstantOverride("margin_left", padX);
        _portraitFramePad.AddThemeConstantOverride("margin_top", padY);
        _portraitFramePad.AddThemeConstantOverride("margin_right", padX);
        _portraitFramePad.AddThemeConstantOverride("margin_bottom", padY);
        _portraitGrid.AddThemeConstantOverride("h_separation", Mathf.Max(8, padX * 2));
        _portraitGrid.AddThemeConstantOverride("v_separation", Mathf.Max(8, padY * 2));
    }

    /// <summary>
    /// Returns early if the grid was never created. Cards keep their global transform while moving,
    /// then get the current scale.
    /// </summary>
    private void MigrateCardsToActiveHost()
    {
        if (_portraitGrid is null)
            return;

        FillRowCardSnapshot();
        var host = _portraitGridMode ? (Node)_portraitGrid : _row;
        foreach (var card in _cardsSnapshot)
        {
            if (!GodotObject.IsInstanceValid(card))
                continue;
            if (card.GetParent() != host)
                card.Reparent(host, true);
            card.ApplyStandardLayout(EntityStripPortraitLayout.ComputeLandscapeMatchScale());
        }
    }

    /// <summary>
    /// Falls back to the row whenever the grid does not exist.
    /// </summary>
    private Node ActiveCardHost => _portraitGridMode && _portraitGrid is not null ? _portraitGrid : _row;

    private void ClampScrollToContentPortrait()
    {
        if (!_portraitGridMode || _portraitScroll is null || _portraitGrid is null)
            return;

        // Resets the grid's minimum size so the scroll container sizes it from its content.
        _portraitGrid.CustomMinimumSize = Vector2.Zero;
    }
}
