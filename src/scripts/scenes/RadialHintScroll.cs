/*
 * Vertical-only scroll container moved by its own input handling rather than a visible bar. A
 * press starts a gesture that records the start position and scroll; the content moves only after
 * vertical travel exceeds the slop, and then scroll equals the start scroll minus the travel,
 * clamped to the scrollbar maximum. Touch gestures follow one finger by index, while mouse
 * gestures use index −1, and left presses start a gesture only where no touchscreen is available.
 * The wheel steps 32 pixels per notch whether or not a gesture is active.
 */
using BeldeVex.Autoload;
using Godot;

using Godot.Collections;
using BeldeVex.Domain;
namespace BeldeVex.Scenes.Radial
{
    /// <summary>
    /// Vertical-only scroll for hint text. Scrolls with the mouse wheel, a mouse drag or a touch drag.
    /// </summary>
    public partial class RadialHintScroll : ScrollContainer
    {
        /// <summary>
        /// Travel must be strictly greater than 6 pixels; 6 or less leaves the content still.
        /// </summary>
        private const float DragSlopPixels = 6f;

        private bool _gestureActive;
        private bool _scrollDragActive;
        private int _scrollAtGestureStart;
        private Vector2 _gestureStartGlobal;
        /// <summary>
        /// −1 marks a mouse gesture or none; touch indices are 0 or more.
        /// </summary>
        private int _gestureTouchIndex = -1;

        public override void _Ready()
        {
            HorizontalScrollMode = ScrollMode.Disabled;
            // The bar stays hidden, but GetVScrollBar still supplies MaxValue for clamping.
            VerticalScrollMode = ScrollMode.ShowNever;
            ClipContents = true;
            MouseFilter = MouseFilterEnum.Stop;
        }

        public override void _GuiInput(InputEvent @event)
        {
            switch (@event)
            {
                // Any new touch press starts a fresh gesture, replacing one in progress.
                case InputEventScreenTouch { Pressed: true } touchDown:
                    BeginGesture(ToCanvasGlobal(touchDown.Position), touchDown.Index);
                    AcceptEvent();
                    break;

                // Drags from a finger other than the one that began the gesture are ignored.
                case InputEventScreenDrag touchDrag when _gestureActive && touchDrag.Index == _gestureTouchIndex:
                    ContinueGesture(ToCanvasGlobal(touchDrag.Position));
                    AcceptEvent();
                    break;

                case InputEventScreenTouch { Pressed: false } touchUp when _gestureActive && touchUp.Index == _gestureTouchIndex:
                    EndGesture();
                    AcceptEvent();
                    break;

                // On touchscreen devices left presses are not taken, so there only touch events
                // start gestures.
                case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } leftDown
                    when !DisplayServer.IsTouchscreenAvailable():
                    BeginGesture(leftDown.GlobalPosition, -1);
                    AcceptEvent();
                    break;

                // Mouse motion scrolls only during a mouse gesture with the left button still
                // held.
                case InputEventMouseMotion mouseMotion when _gestureActive && _gestureTouchIndex < 0
                    && mouseMotion.ButtonMask.HasFlag(MouseButtonMask.Left):
                    ContinueGesture(mouseMotion.GlobalPosition);
                    AcceptEvent();
                    break;

                case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } leftUpMouse
                    when _gestureActive && _gestureTouchIndex < 0:
                    EndGesture();
                    AcceptEvent();
                    break;

                case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel:
                    ApplyWheel(wheel);
                    AcceptEvent();
                    break;
            }
        }

        private void BeginGesture(Vector2 canvasGlobal, int touchIndex)
        {
            _gestureActive = true;
            _scrollDragActive = false;
            _gestureTouchIndex = touchIndex;
            _gestureStartGlobal = canvasGlobal;
            // The starting scroll is kept so each drag step sets an absolute value rather than
            // adding to the last one.
            _scrollAtGestureStart = ScrollVertical;
        }

        private void ContinueGesture(Vector2 canvasGlobal)
        {
            if (!_gestureActive)
            {
                return;
            }

            // Travel is measured from the gesture start, not from the previous event.
            float deltaY = canvasGlobal.Y - _gestureStartGlobal.Y;
            if (!_scrollDragActive && Mathf.Abs(deltaY) > DragSlopPixels)
            {
                _scrollDragActive = true;
            }

            if (!_scrollDragActive)
            {
                return;
            }

            double maxScroll = GetVScrollBar().MaxValue;
            // Example: start scroll 100 and the finger moves down 40, giving 60; moving up 500
            // gives 600, clamped to MaxValue; below 0 clamps to 0.
            ScrollVertical = (int)Mathf.Clamp((double)(_scrollAtGestureStart - deltaY), 0d, maxScroll);
        }

        private void EndGesture()
        {
            _gestureActive = false;
            _scrollDragActive = false;
            _gestureTouchIndex = -1;
        }

        private void ApplyWheel(InputEventMouseButton wheel)
        {
            const int step = 32;
            // Wheel up lowers the scroll by 32 and wheel down raises it, both clamped to 0 through
            // MaxValue.
            int direction = wheel.ButtonIndex == MouseButton.WheelUp ? -step : step;
            double maxScroll = GetVScrollBar().MaxValue;
            ScrollVertical = (int)Mathf.Clamp((double)(ScrollVertical + direction), 0d, maxScroll);
        }

        /// <summary>
        /// Touch positions arrive local to the control; converting them keeps touch gestures in the
        /// same canvas-global space that mouse gestures use.
        /// </summary>
        private Vector2 ToCanvasGlobal(Vector2 localPosition) =>
            GetGlobalTransformWithCanvas() * localPosition;
    }
}
