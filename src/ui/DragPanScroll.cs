/*
 * Turns this scroll container into a vertical view that scrolls when dragged with the mouse or a
 * single finger. Every event reaches ProcessPanEvent through _GuiInput, and also through _Input
 * when PanOverChildContent is set. A press starts a gesture and records the start point and scroll
 * offset. Motion scrolls only after it passes the slop distance, and release ends the gesture. The
 * gesture fields are shared across these calls. ApplyScrollDelta and CancelPanGesture let other
 * code scroll by a pixel amount or drop a gesture in progress.
 */
using Godot;

namespace BeldeVex.UI;

public partial class DragPanScroll : ScrollContainer, IScrollDeltaHost
{
    /// <summary>
    /// Vertical distance a press must move before it counts as a scroll. Smaller movements leave
    /// the press free to act as a tap on child controls.
    /// </summary>
    private const float DragSlopPixels = 8f;

    private bool _gestureActive;
    private bool _scrollDragActive;
    /// <summary>
    /// Offset captured at the press. Each move recomputes the scroll from this value and the total
    /// movement, so small per-event steps don't pile up error.
    /// </summary>
    private int _scrollAtGestureStart;
    private Vector2 _gestureStartGlobal;
    /// <summary>
    /// -1 means a mouse gesture or no gesture. Otherwise it holds the touch index, so only the
    /// finger that began the gesture can move or end it.
    /// </summary>
    private int _gestureTouchIndex = -1;

    [Export] public bool PanOverChildContent { get; set; }
    public bool FitParentWidth { get; set; }
    [Export] public bool ShowScrollbar { get; set; }

    [Export] public bool ClipChildContents { get; set; } = true;

    public override void _Ready()
    {
        HorizontalScrollMode = FitParentWidth ? ScrollMode.ShowNever : ScrollMode.Disabled;
        VerticalScrollMode = ShowScrollbar ? ScrollMode.Auto : ScrollMode.ShowNever;
        ClipContents = ClipChildContents;
        // Stop makes the container itself receive GUI input over its own area.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Input(InputEvent @event)
    {
        // _Input sees events before children consume them, so drags that begin over child controls
        // can still pan.
        if (!PanOverChildContent)
            return;
        ProcessPanEvent(@event, requireInsideRect: true, acceptGuiImmediately: false);
    }

    public override void _GuiInput(InputEvent @event)
    {
        ProcessPanEvent(@event, requireInsideRect: !PanOverChildContent, acceptGuiImmediately: true);
    }

    private void ProcessPanEvent(InputEvent @event, bool requireInsideRect, bool acceptGuiImmediately)
    {
        // While any of these other drags is active, this control drops its own gesture so two
        // drags never run at once.
        if (ItemSlotDragState.IsDragActive || SkillsPanel.IsDragActive || FormQuantitySlider.IsDragActive)
        {
            if (_gestureActive)
                EndGesture();
            return;
        }

        switch (@event)
        {
            case InputEventScreenTouch touch when touch.Pressed:
                // Presses outside the part of this control that is actually visible are ignored.
                if (requireInsideRect && !ContainsVisibleGlobal(ToCanvasGlobal(touch, !requireInsideRect)))
                    return;
                BeginGesture(ToCanvasGlobal(touch, !requireInsideRect), touch.Index);
                // Only the GUI path consumes the press. In the _Input path the press is left alone
                // so children still get their clicks.
                if (acceptGuiImmediately)
                    AcceptEvent();
                break;
            case InputEventMouseButton mouseButton when mouseButton.ButtonIndex == MouseButton.Left && mouseButton.Pressed:
                if (requireInsideRect && !ContainsVisibleGlobal(mouseButton.GlobalPosition))
                    return;
                BeginGesture(mouseButton.GlobalPosition, -1);
                if (acceptGuiImmediately)
                    AcceptEvent();
                break;
            // Only the finger that started the gesture can continue it.
            case InputEventScreenDrag drag when _gestureActive && drag.Index == _gestureTouchIndex:
                if (ContinueGesture(ToCanvasGlobal(drag, !requireInsideRect)))
                    MarkPanHandled(acceptGuiImmediately);
                break;
            // Mouse motion continues only a mouse gesture (index below zero), and only while the
            // left button is held.
            case InputEventMouseMotion motion when _gestureActive && _gestureTouchIndex < 0 && motion.ButtonMask.HasFlag(MouseButtonMask.Left):
                if (ContinueGesture(motion.GlobalPosition))
                    MarkPanHandled(acceptGuiImmediately);
                break;
            case InputEventScreenTouch touch when _gestureActive && touch.Index == _gestureTouchIndex && !touch.Pressed:
                // In the _Input path the release is consumed only if the gesture scrolled, so a
                // plain tap still reaches children. The GUI path always accepts it.
                if (EndGesture() && !acceptGuiImmediately)
                    GetViewport().SetInputAsHandled();
                else if (acceptGuiImmediately)
                    AcceptEvent();
                break;
            case InputEventMouseButton mouseButton2 when _gestureActive && _gestureTouchIndex < 0 && mouseButton2.ButtonIndex == MouseButton.Left && !mouseButton2.Pressed:
                if (EndGesture() && !acceptGuiImmediately)
                    GetViewport().SetInputAsHandled();
                else if (acceptGuiImmediately)
                    AcceptEvent();
                break;
        }
    }

    private void MarkPanHandled(bool acceptGui)
    {
        if (acceptGui)
            AcceptEvent();
        else
            GetViewport().SetInputAsHandled();
    }

    private void BeginGesture(Vector2 canvasGlobal, int touchIndex)
    {
        // A second press during a gesture is ignored, including the same press arriving through
        // both _Input and _GuiInput.
        if (_gestureActive)
            return;
        _gestureActive = true;
        _gestureTouchIndex = touchIndex;
        _scrollDragActive = false;
        _gestureStartGlobal = canvasGlobal;
        _scrollAtGestureStart = ScrollVertical;
    }

    private bool ContinueGesture(Vector2 canvasGlobal)
    {
        if (!_gestureActive)
            return false;

        float deltaY = canvasGlobal.Y - _gestureStartGlobal.Y;
        // Once the slop is exceeded, scrolling stays on until the gesture ends, even if the
        // pointer comes back near the start.
        if (!_scrollDragActive && Mathf.Abs(deltaY) > DragSlopPixels)
            _scrollDragActive = true;

        if (!_scrollDragActive)
            return false;

        double maxScroll = GetVScrollBar().MaxValue;
        // For example, with a start offset of 100 and a finger moved down 30, the scroll becomes
        // 70, clamped to 0 through the scrollbar maximum.
        ScrollVertical = (int)Mathf.Clamp((double)(_scrollAtGestureStart - deltaY), 0d, maxScroll);
        return true;
    }

    private bool EndGesture()
    {
        // Tells the caller whether the gesture became a scroll, which decides whether the release
        // is consumed.
        bool wasScrolling = _scrollDragActive;
        _gestureActive = false;
        _scrollDragActive = false;
        _gestureTouchIndex = -1;
        return wasScrolling;
    }

    public void CancelPanGesture() => EndGesture();

    /// <summary>
    /// A positive delta moves toward the top, matching a drag downward. For example, an offset of
    /// 50 with a delta of 80 gives 0 after clamping.
    /// </summary>
    public void ApplyScrollDelta(float deltaPixels)
    {
        double maxScroll = GetVScrollBar().MaxValue;
        ScrollVertical = (int)Mathf.Clamp((double)(ScrollVertical - deltaPixels), 0d, maxScroll);
    }

    /// <summary>
    /// Narrows its own rectangle by each clipping ancestor. It returns false early once the visible
    /// area is under one pixel wide or high.
    /// </summary>
    private bool ContainsVisibleGlobal(Vector2 canvasGlobal)
    {
        Rect2 visibleRect = GetGlobalRect();
        Node parent = GetParent();
        while (parent is Control ancestor)
        {
            if (ancestor.ClipContents)
            {
                visibleRect = visibleRect.Intersection(ancestor.GetGlobalRect());
                if (visibleRect.Size.X < 1f || visibleRect.Size.Y < 1f)
                    return false;
            }

            parent = ancestor.GetParent();
        }

        return visibleRect.HasPoint(canvasGlobal);
    }

    private Vector2 ToCanvasGlobal(InputEvent @event, bool fromGuiInput)
    {
        // Mouse events already carry a global position, while touch positions are transformed. Any
        // other event maps to zero.
        return @event switch
        {
            InputEventMouse mouse => mouse.GlobalPosition,
            InputEventScreenTouch touch => fromGuiInput
                ? GetGlobalTransformWithCanvas() * touch.Position
                : GetViewport().GetCanvasTransform() * touch.Position,
            InputEventScreenDrag drag => fromGuiInput
                ? GetGlobalTransformWithCanvas() * drag.Position
                : GetViewport().GetCanvasTransform() * drag.Position,
            _ => Vector2.Zero,
        };
    }
}
