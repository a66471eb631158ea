/*
 * Turns pointer strokes on the location backdrop into either a move direction or a background tap.
 * A press on either background control starts a stroke through its GuiInput handler. Later drag
 * and release events are read in _Input, so the stroke keeps going even after the pointer leaves
 * the background. The tracking flag, the touch index, the start point and the mouse flag are
 * shared between these handlers. A release ends the stroke and clears that state.
 */
using System;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Protocol;

namespace BeldeVex.Scenes;

/// <summary>In-game location backdrop that turns swipes into moves and short taps into background taps.</summary>
public partial class LocationImagePanel : Control
{
    private LocationSwipeTrail _swipeTrail = null!;
    /// <summary>
    /// -1 means no touch is active; mouse strokes also store -1.
    /// </summary>
    private int _activeTouchIndex = -1;
    private Vector2? _swipeStartGlobal;
    private bool _swipeTracking;
    /// <summary>
    /// Set for mouse strokes, whose positions are already global, so only left-button motion and
    /// release continue them.
    /// </summary>
    private bool _swipeFromGlobalPosition;

    public event Action<MoveDirection> SwipeMove;
    public event Action<Vector2> BackgroundTapped;

    public override void _Ready()
    {
        // The panel itself passes input through; only the two background controls connected below
        // stop presses.
        MouseFilter =                    MouseFilterEnum.Ignore;
        _swipeTrail = GetNode<LocationSwipeTrail>("LocationSwipeTrail");
        ConnectSwipeTarget(GetNode<Control>("LocationTransitionClip/LocationBackground"));
        ConnectSwipeTarget(GetNode<Control>("LocationBackgroundFallback"));
    }

    public override void _Input(InputEvent @event)
    {
        if (!_swipeTracking)
            return;

        switch (@event)
        {
            case InputEventScreenDrag drag when drag.Index == _activeTouchIndex:
                AppendSwipePoint(drag.Position);
                break;
            // Only the release of the finger that started the stroke finishes it, so other fingers
            // are ignored.
            case InputEventScreenTouch touch when touch.Index == _activeTouchIndex && !touch.Pressed:
                FinishSwipe(touch.Position);
                // Marking the release handled keeps it from reaching other nodes after it has
                // ended a stroke.
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseMotion mouseMotion
                when _swipeFromGlobalPosition
                     && (mouseMotion.ButtonMask & MouseButtonMask.Left) != 0:
                AppendSwipePoint(mouseMotion.GlobalPosition, isGlobal: true);
                break;
            case InputEventMouseButton mouseButton
                when _swipeFromGlobalPosition
                     && !mouseButton.Pressed
                     && mouseButton.ButtonIndex == MouseButton.Left:
                FinishSwipe(mouseButton.GlobalPosition, isGlobal: true);
                GetViewport().SetInputAsHandled();
                break;
        }
    }

    private void ConnectSwipeTarget(Control target)
    {
        target.MouseFilter = MouseFilterEnum.Stop;
        // The lambda captures the target, so touch positions, which are local to it, can be mapped
        // to canvas space.
        target.GuiInput += @event => OnSwipeGuiInput(@event, target);
    }

    private void OnSwipeGuiInput(InputEvent @event, Control source)
    {
        switch (@event)
        {
            case InputEventScreenTouch touch when touch.Pressed:
                BeginSwipe(touch.Position, touch.Index, source);
                break;
            case InputEventMouseButton mouse
                when mouse.ButtonIndex == MouseButton.Left && mouse.Pressed:
                BeginSwipe(mouse.GlobalPosition, -1, localSource: null, isGlobal: true);
                break;
        }
    }

    private void BeginSwipe(
        Vector2 eventPosition,
        int touchIndex,
        Control localSource,
        bool isGlobal = false)
    {
        _swipeTracking = true;
        _swipeFromGlobalPosition = isGlobal;
        _activeTouchIndex = touchIndex;
        // Start is stored in canvas coordinates so it can be compared with end points mapped the
        // same way.
        _swipeStartGlobal = ToCanvasGlobal(eventPosition, localSource, isGlobal);
        _swipeTrail.BeginStroke(_swipeStartGlobal.Value);
    }

    private void AppendSwipePoint(Vector2 eventPosition, bool isGlobal = false)
    {
        _swipeTrail.AppendPoint(ToCanvasGlobal(eventPosition, null, isGlobal));
    }

    private void FinishSwipe(Vector2 eventPosition, bool isGlobal = false)
    {
        if (!_swipeTracking)
            return;

        var endGlobal = ToCanvasGlobal(eventPosition, null, isGlobal);
        _swipeTracking = false;
        _swipeFromGlobalPosition = false;
        _activeTouchIndex = -1;
        _swipeTrail.AppendPoint(endGlobal);
        _swipeTrail.EndStroke();

        // Guards against a missing start point before the distance check.
        if (_swipeStartGlobal is not { } start)
            return;

        _swipeStartGlobal = null;
        // Strokes shorter than 48 units count as taps. For example, start (100,100) and end
        // (130,120) give a length of about 36, so this is a tap.
        if ((endGlobal - start).Length() < 48f)
        {
            BackgroundTapped?.Invoke(endGlobal);
            return;
        }

        TryDispatchSwipe(start, endGlobal);
    }

    private Vector2 ToCanvasGlobal(
        Vector2 eventPosition,
        Control localSource,
        bool isGlobal)
    {
        if (isGlobal)
            return eventPosition;

        if (localSource is not null)
            return localSource.GetGlobalTransformWithCanvas() * eventPosition;

        // Touch drag and release positions have no source control, so the viewport canvas
        // transform maps them.
        return GetViewport().GetCanvasTransform() * eventPosition;
    }

    private void TryDispatchSwipe(Vector2 startGlobal, Vector2 endGlobal)
    {
        var delta = endGlobal - startGlobal;
        var loc = GameSession.Instance.World.Loc;
        // The resolver uses the current location as well as the delta. A null result raises no
        // event.
        var direction = LocationSwipeResolver.Resolve(delta, loc);
        if (direction is { } move)
            SwipeMove?.Invoke(move);
    }
}
