/*
 * Darkens its parent-sized area with a translucent black wedge that starts at the top and sweeps
 * clockwise in proportion to ElapsedRatio. The setter clamps the value, shows the control only
 * above 0.001 and queues a redraw. The Resized signal, connected while in the tree, also queues a
 * redraw. _Draw fills the whole rectangle when the ratio is nearly complete; otherwise it
 * approximates the wedge with a fan of triangles from the centre.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Pie wipe for elapsed duration — a dark wedge grows clockwise from
/// 12 o'clock as ElapsedRatio rises, covering the whole area when complete.
/// </summary>
public partial class AffectDurationPie : Control
{
    const int MaxSegments = 48;

    static readonly Color OverlayColor = new(0f, 0f, 0f, 0.78f);

    float _elapsedRatio;

    public float ElapsedRatio
    {
        get => _elapsedRatio;
        set
        {
            float clamped = Mathf.Clamp(value, 0f, 1f);
            if (Mathf.IsEqualApprox(_elapsedRatio, clamped))
                return;

            _elapsedRatio = clamped;
            Visible = _elapsedRatio > 0.001f;
            QueueRedraw();
        }
    }

    public AffectDurationPie()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public override void _EnterTree()
    {
        GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.Resized, Callable.From(QueueRedraw));
    }

    public override void _ExitTree()
    {
        GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.Resized, Callable.From(QueueRedraw));
        base._ExitTree();
    }

    public override void _Draw()
    {
        if (_elapsedRatio <= 0.001f)
            return;

        Vector2 size = Size;
        if (size.X < 1f || size.Y < 1f)
            return;

        // From 0.999 upward the full rectangle is filled directly instead of building a fan.
        if (_elapsedRatio >= 0.999f)
        {
            DrawRect(new Rect2(Vector2.Zero, size), OverlayColor);
            return;
        }

        Vector2 center = size * 0.5f;
        // The radius is half the diagonal plus 1, so the wedge reaches past every corner it
        // sweeps; a 100x60 area gives a centre of (50,30) and a radius of about 59.31.
        float radius = center.Length() + 1f;
        // Because screen y points down, -π/2 is 12 o'clock and increasing angles move clockwise.
        float startAngle = -Mathf.Pi * 0.5f;
        float sweep = Mathf.Tau * _elapsedRatio;
        // The segment count scales with the sweep: a ratio of 0.25 gives 12 triangles, while 0.02
        // gives ceil(0.96)=1, which the minimum raises to 3.
        int segments = Mathf.Max(3, Mathf.CeilToInt(MaxSegments * _elapsedRatio));

        Vector2 previous = PointOnCircle(center, radius, startAngle);
        for (int i = 1; i <= segments; i++)
        {
            Vector2 current = PointOnCircle(center, radius, startAngle + sweep * i / segments);
            DrawColoredPolygon(
                new Vector2[] { center, previous, current },
                OverlayColor);
            previous = current;
        }
    }

    static Vector2 PointOnCircle(Vector2 center, float radius, float angle) =>
        center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
}
