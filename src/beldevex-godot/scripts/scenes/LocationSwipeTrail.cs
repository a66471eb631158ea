/*
 * Draws a fading line along the pointer path. BeginStroke resets the point list to one starting
 * point, and AppendPoint adds further points in local space but skips any closer than 2 pixels to
 * the last kept one. EndStroke starts a one-shot 1-second timer whose timeout calls ClearTrail.
 * Each change queues a redraw, and _Draw copies the points into a reused array and draws them as
 * an antialiased polyline once there are at least two. AppendPoint does nothing until BeginStroke
 * has added a first point.
 */
using System.Collections.Generic;
using Godot;

namespace BeldeVex.Scenes;

/// <summary>
/// Transient polyline overlay for the 2D location swipe gesture.
/// </summary>
public partial class LocationSwipeTrail : Control
{
    private const float LineWidth = 4f;
    private const float ClearDelaySeconds = 1f;
    private const float MinPointDistance = 2f;
    private static readonly Color LineColor = new Color(1f, 1f, 1f, 0.82f);

    /// <summary>
    /// Points are held in this control's local coordinates, not canvas-global ones.
    /// </summary>
    private readonly List<Vector2> _points = new();
    /// <summary>
    /// Reused across draws and reallocated only when the point count changes.
    /// </summary>
    private Vector2[] _polylineScratch = System.Array.Empty<Vector2>();
    private Timer _clearTimer;

    public override void _Ready()
    {
        // Ignoring the mouse keeps this overlay from taking input meant for the controls under it.
        MouseFilter = MouseFilterEnum.Ignore;

        _clearTimer = new Timer
        {
            OneShot = true,
            WaitTime = ClearDelaySeconds,
        };
        _clearTimer.Timeout += ClearTrail;
        AddChild(_clearTimer);
    }

    public void BeginStroke(Vector2 canvasGlobalPoint)
    {
        // The null check covers a stroke that begins before _Ready has made the timer. Stopping it
        // keeps a pending clear from wiping the new stroke.
        _clearTimer?.Stop();
        _points.Clear();
        _points.Add(ToLocalFromCanvasGlobal(canvasGlobalPoint));
        QueueRedraw();
    }

    public void AppendPoint(Vector2 canvasGlobalPoint)
    {
        if (_points.Count == 0)
            return;

        var local = ToLocalFromCanvasGlobal(canvasGlobalPoint);
        // Distance is measured from the last kept point. A 1.5 px move is dropped, but slow drags
        // still add points once their total travel passes 2 px.
        if (_points[^1].DistanceTo(local) < MinPointDistance)
            return;

        _points.Add(local);
        QueueRedraw();
    }

    public void EndStroke()
    {
        if (_points.Count == 0)
            return;

        // Restarting the timer delays the clear until 1 second after the latest release.
        _clearTimer?.Start();
    }

    public void ClearTrail()
    {
        _points.Clear();
        QueueRedraw();
    }

    public override void _Draw()
    {
        // A tap leaves one point, which draws nothing.
        if (_points.Count < 2)
            return;

        var n = _points.Count;
        if (_polylineScratch.Length != n)
            _polylineScratch = new Vector2[n];
        for (var i = 0; i < n; i++)
            _polylineScratch[i] = _points[i];

        DrawPolyline(_polylineScratch, LineColor, LineWidth, true);
    }

    /// <summary>
    /// The inverse of the global-with-canvas transform maps a canvas-global position into this
    /// control's coordinates.
    /// </summary>
    private Vector2 ToLocalFromCanvasGlobal(Vector2 canvasGlobalPoint) =>
        GetGlobalTransformWithCanvas().AffineInverse() * canvasGlobalPoint;
}
