/*
 * Turns raw Godot pointer events on one item slot control into actions: tap, double-click,
 * right-click context menu, drag start, and vertical scrolling of a host. HandleGuiInput sees
 * events over the control and starts a press through BeginPress, which switches on per-frame
 * processing and global input so Process and HandleInput can keep following the same press. Phase
 * moves from None to Pressed, then to Scrolling or Dragging, and Reset returns it to None and
 * switches processing back off. Once Dragging, none of the three entry points act, so only a call
 * to the public Reset leaves that phase.
 */
using System;
using Godot;

namespace BeldeVex.UI
{
    /// <summary>
    /// Shared tap/long-press/scroll-drag/mouse-drag state machine for abstract item slots.
    /// </summary>
    public sealed class ItemSlotGestureTracker
    {
        private readonly IItemSlotGestureSource _source;
        private readonly IItemSlotGestureActions _actions;

        /// <summary>
        /// Current gesture stage; every entry point checks it first, and only Reset sets it back to
        /// None.
        /// </summary>
        private Phase _phase = Phase.None;
        /// <summary>
        /// Press time in seconds from Time.GetTicksMsec, compared against 0.5 s for long press and
        /// 0.38 s for a tap.
        /// </summary>
        private double _pressStartSec;
        private Vector2 _pressGlobal;
        /// <summary>
        /// Latest pointer position; Process reads it each frame because a finger held still sends
        /// no motion events.
        /// </summary>
        private Vector2 _lastMotionGlobal;
        /// <summary>
        /// Set by a double-click so its own button release is swallowed by EndGesture instead of
        /// also counting as a tap.
        /// </summary>
        private bool _suppressNextRelease;
        /// <summary>
        /// -1 marks a mouse press, otherwise the touch index; mouse cases require a negative value
        /// and touch cases require a matching index, so the other kind of pointer is ignored
        /// mid-press.
        /// </summary>
        private int _touchIndex = -1;

        public ItemSlotGestureTracker(IItemSlotGestureSource source, IItemSlotGestureActions actions)
        {
            _source = source;
            _actions = actions;
        }

        public bool IsDragging => _phase == Phase.Dragging;

        /// <summary>
        /// Setting Dragging makes HandleGuiInput, HandleInput and Process all return early until
        /// Reset is called.
        /// </summary>
        public void MarkDragging()
        {
            _phase = Phase.Dragging;
        }

        /// <summary>
        /// Common exit for every ended or cancelled gesture: hides the hold ring, stops per-frame
        /// and global input callbacks, then notifies the source.
        /// </summary>
        public void Reset()
        {
            _phase = Phase.None;
            _touchIndex = -1;
            _suppressNextRelease = false;
            if (_source.HoldRing != null && GodotObject.IsInstanceValid(_source.HoldRing))
                _source.HoldRing.Visible = false;
            _source.Control.SetProcess(false);
            _source.Control.SetProcessInput(false);
            _source.OnGestureEnded();
        }

        /// <summary>
        /// Case order matters: the double-click case must come before the plain left-press case,
        /// because a double-click event is also a pressed left button and would otherwise start a
        /// new press.
        /// </summary>
        public bool HandleGuiInput(InputEvent @event)
        {
            if (!CanUseGestures())
                return false;

            if (_phase == Phase.Dragging)
                return false;

            switch (@event)
            {
                case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true, DoubleClick: true }:
                    _actions.OnSlotDoubleClick(_source.Context);
                    _phase = Phase.None;
                    _suppressNextRelease = true;
                    _source.Control.AcceptEvent();
                    _source.Control.GetViewport().SetInputAsHandled();
                    return true;

                case InputEventMouseButton mouse when mouse.ButtonIndex == MouseButton.Left
                    && mouse.Pressed && ItemSlotPointer.IsHardwareMouse(mouse):
                    BeginPress(mouse.GlobalPosition, -1);
                    _source.Control.AcceptEvent();
                    return true;

                // Right-click only opens the menu when no press is in progress, and the menu is
                // anchored at the slot centre rather than the cursor.
                case InputEventMouseButton mouse when WantsMouseContextMenu()
                    && mouse.ButtonIndex == MouseButton.Right
                    && mouse.Pressed
                    && _phase == Phase.None
                    && ItemSlotPointer.IsHardwareMouse(mouse):
                {
                    _actions.OnSlotContextMenu(_source.Context, _source.Control.GetGlobalRect().GetCenter());
                    _source.Control.AcceptEvent();
                    return true;
                }

                case InputEventScreenTouch { Pressed: true } touch:
                    // Touch positions are local to the control, so they are mapped into the same
                    // global space as mouse GlobalPosition.
                    BeginPress(_source.Control.GetGlobalTransformWithCanvas() * touch.Position, touch.Index);
                    _source.Control.AcceptEvent();
                    return true;

                case InputEventMouseMotion mouse when _phase != Phase.None
                    && _touchIndex < 0
                    && mouse.ButtonMask.HasFlag(MouseButtonMask.Left):
                    ContinueGesture(mouse.GlobalPosition, Time.GetTicksMsec() / 1000.0);
                    _source.Control.AcceptEvent();
                    return true;

                case InputEventScreenDrag drag when _phase != Phase.None
                    && drag.Index == _touchIndex:
                    ContinueGesture(_source.Control.GetGlobalTransformWithCanvas() * drag.Position, Time.GetTicksMsec() / 1000.0);
                    _source.Control.AcceptEvent();
                    return true;

                case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mouse2
                    when _phase != Phase.None && _touchIndex < 0:
                    EndGesture(mouse2.GlobalPosition, Time.GetTicksMsec() / 1000.0);
                    _source.Control.AcceptEvent();
                    return true;

                case InputEventScreenTouch { Pressed: false } touchUp when _phase != Phase.None && touchUp.Index == _touchIndex:
                    EndGesture(_source.Control.GetGlobalTransformWithCanvas() * touchUp.Position, Time.GetTicksMsec() / 1000.0);
                    _source.Control.AcceptEvent();
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Active only while Pressed; since BeginPress enabled global input, this sees moves and
        /// releases that happen outside the control's rect. A release inside the rect does not
        /// reset here; only an outside release ends the gesture in this method.
        /// </summary>
        public bool HandleInput(InputEvent @event)
        {
            if (_phase != Phase.Pressed)
                return false;

            switch (@event)
            {
                case InputEventScreenDrag drag when drag.Index == _touchIndex:
                    TrackPressMove(_source.Control.GetViewport().GetCanvasTransform() * drag.Position);
                    return true;

                case InputEventMouseMotion mouse when _touchIndex < 0 && mouse.ButtonMask.HasFlag(MouseButtonMask.Left):
                    TrackPressMove(mouse.GlobalPosition);
                    return true;

                case InputEventScreenTouch { Pressed: false } touchUp when touchUp.Index == _touchIndex:
                    if (!ContainsGlobalPoint(_source.Control.GetViewport().GetCanvasTransform() * touchUp.Position))
                        Reset();
                    return true;

                case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mouse2
                    when _touchIndex < 0 && !ContainsGlobalPoint(mouse2.GlobalPosition):
                    Reset();
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Per-frame check during a press. It cancels if gestures become disabled or the last
        /// pointer position left the rect. It skips the hold ring on desktop mouse presses. Ring
        /// progress is elapsed / 0.5, so 0.25 s gives 0.5, and the value keeps growing past 1 if
        /// holding continues.
        /// </summary>
        public void Process(double delta)
        {
            if (_phase != Phase.Pressed)
                return;

            if (!CanUseGestures())
            {
                Reset();
                return;
            }

            if (!ContainsGlobalPoint(_lastMotionGlobal))
            {
                Reset();
                return;
            }

            if (WantsImmediateDrag())
                return;

            double elapsed = Time.GetTicksMsec() / 1000.0 - _pressStartSec;
            float moved = _lastMotionGlobal.DistanceTo(_pressGlobal);
            if (_source.HoldRing != null && GodotObject.IsInstanceValid(_source.HoldRing))
            {
                _source.HoldRing.Progress = (float)(elapsed / 0.5);
                _source.HoldRing.Visible = _source.CanBeginDrag;
            }

            // A still hold starts a drag: for example, after 0.5 s with the pointer 10 px from the
            // start, 10 ≤ 14 triggers OnSlotLongPressDrag.
            if (_source.CanBeginDrag && elapsed >= 0.5 && moved <= 14f)
            {
                if (_source.HoldRing != null && GodotObject.IsInstanceValid(_source.HoldRing))
                    _source.HoldRing.Visible = false;
                _actions.OnSlotLongPressDrag(_source.Context, _lastMotionGlobal);
                MarkDragging();
            }
        }

        private void BeginPress(Vector2 globalPos, int touchIndex)
        {
            _phase = Phase.Pressed;
            _source.Control.SetProcess(true);
            _source.Control.SetProcessInput(true);
            _pressStartSec = Time.GetTicksMsec() / 1000.0;
            _pressGlobal = globalPos;
            _lastMotionGlobal = globalPos;
            _touchIndex = touchIndex;
            if (_source.HoldRing != null && GodotObject.IsInstanceValid(_source.HoldRing))
            {
                _source.HoldRing.Progress = 0f;
                // The ring is hidden for desktop mouse presses because those start dragging on
                // movement, not on hold.
                _source.HoldRing.Visible = _source.CanBeginDrag && !WantsImmediateDrag();
            }
        }

        /// <summary>
        /// True only for a mouse press on a desktop platform. A touch press on desktop still uses
        /// the long-press path.
        /// </summary>
        private bool WantsImmediateDrag()
        {
            if (!UiMetrics.IsDesktopPcPlatform())
                return false;
            return _touchIndex < 0;
        }

        private bool WantsMouseContextMenu()
        {
            if (!UiMetrics.IsDesktopPcPlatform())
                return false;
            return true;
        }

        /// <summary>
        /// Runs only for events over the control. While Pressed, leaving the rect cancels the
        /// press, but once Scrolling the pointer may leave the rect and keep scrolling.
        /// </summary>
        private void ContinueGesture(Vector2 globalPos, double nowSec)
        {
            if (_phase == Phase.Dragging)
                return;

            if (_phase == Phase.Pressed && !ContainsGlobalPoint(globalPos))
            {
                Reset();
                return;
            }

            var delta = globalPos - _pressGlobal;
            float moved = globalPos.DistanceTo(_pressGlobal);

            // Desktop mouse: more than 4 px of movement starts a drag at once.
            if (WantsImmediateDrag()
                && _phase == Phase.Pressed
                && _source.CanBeginDrag
                && moved > 4f)
            {
                BeginDrag(globalPos);
                return;
            }

            // Scroll is chosen when total movement exceeds 14 px and vertical movement dominates
            // with at least 16 px. Delta (5, 20) gives about 20.6 px and switches to Scrolling.
            // Delta (15, 10) stays Pressed.
            if (_phase == Phase.Pressed
                && !WantsImmediateDrag()
                && _source.AllowScrollGesture
                && _source.ScrollHost != null
                && moved > 14f)
            {
                bool verticalScroll = Mathf.Abs(delta.Y) >= Mathf.Abs(delta.X)
                    && Mathf.Abs(delta.Y) >= 16f;
                if (verticalScroll)
                {
                    _phase = Phase.Scrolling;
                    if (_source.HoldRing != null && GodotObject.IsInstanceValid(_source.HoldRing))
                        _source.HoldRing.Visible = false;
                }
            }

            if (_phase == Phase.Scrolling && _source.ScrollHost != null)
            {
                // Scrolls by the change since the previous event, not since the press, so the
                // first scroll step does not jump by the whole 16+ px already moved.
                var deltaY = globalPos.Y - _lastMotionGlobal.Y;
                _lastMotionGlobal = globalPos;
                _source.ScrollHost.ApplyScrollDelta(deltaY);
            }
            else if (_phase == Phase.Pressed)
            {
                _lastMotionGlobal = globalPos;
            }

            // If a motion event arrives at or after 0.5 s with little movement, the long-press
            // drag starts here as well as in Process.
            if (!WantsImmediateDrag()
                && _phase == Phase.Pressed
                && _source.CanBeginDrag
                && nowSec - _pressStartSec >= 0.5
                && moved <= 14f)
            {
                BeginDrag(globalPos);
            }
        }

        private void BeginDrag(Vector2 globalPos)
        {
            if (_source.HoldRing != null && GodotObject.IsInstanceValid(_source.HoldRing))
                _source.HoldRing.Visible = false;
            _actions.OnSlotLongPressDrag(_source.Context, globalPos);
            MarkDragging();
        }

        /// <summary>
        /// A release after a double-click only resets. Otherwise a tap fires only from Pressed, off
        /// desktop-mouse, within 0.38 s and 14 px. A 0.2 s, 6 px release taps, while a 0.45 s
        /// release does nothing. Releases while Scrolling never tap.
        /// </summary>
        private void EndGesture(Vector2 globalPos, double nowSec)
        {
            if (_suppressNextRelease)
            {
                _suppressNextRelease = false;
                Reset();
                return;
            }

            if (_phase == Phase.Pressed)
            {
                double elapsed = nowSec - _pressStartSec;
                float moved = globalPos.DistanceTo(_pressGlobal);
                if (!WantsImmediateDrag()
                    && elapsed <= 0.38f
                    && moved <= 14f)
                {
                    _actions.OnSlotSingleTap(_source.Context, _source.Control.GetGlobalRect().GetCenter());
                }
            }

            Reset();
        }

        /// <summary>
        /// Handles global motion during a press. Desktop mouse movement beyond 4 px starts the
        /// drag; any other movement only updates the last position and cancels the press once it
        /// leaves the rect.
        /// </summary>
        private void TrackPressMove(Vector2 globalPos)
        {
            if (WantsImmediateDrag()
                && _phase == Phase.Pressed
                && _source.CanBeginDrag
                && globalPos.DistanceTo(_pressGlobal) > 4f)
            {
                _lastMotionGlobal = globalPos;
                BeginDrag(globalPos);
                return;
            }

            _lastMotionGlobal = globalPos;
            if (!ContainsGlobalPoint(globalPos))
                Reset();
        }

        private bool CanUseGestures() => _source.CanBeginGesture;

        /// <summary>
        /// Hit test in global coordinates, the space every stored position uses.
        /// </summary>
        private bool ContainsGlobalPoint(Vector2 globalPos)
        {
            return _source.Control.GetGlobalRect().HasPoint(globalPos);
        }

        private enum Phase
        {
            None,
            Pressed,
            Scrolling,
            Dragging
        }
    }
}
