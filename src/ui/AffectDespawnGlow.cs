/*
 * Draws a soft highlight 8 pixels larger than its parent on every side, one z-level below the
 * parent. Setting Intensity scales the alpha of both layers, shows or hides the control, and
 * queues a redraw. Resizes also queue a redraw, through the Resized signal, which is connected on
 * entering the tree and disconnected on leaving it.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Soft glowing border drawn around its parent's area, slightly larger than
/// the parent. Its opacity follows Intensity, and it hides when the intensity
/// is near zero.
/// </summary>
public partial class AffectDespawnGlow : Control
{
    static readonly Color OuterColor = new(1f, 0.86f, 0.28f, 0.55f);
    static readonly Color InnerColor = new(1f, 0.97f, 0.72f, 0.9f);

    float _intensity;

    public float Intensity
    {
        get => _intensity;
        set
        {
            float clamped = Mathf.Clamp(value, 0f, 1f);
            // Unchanged values are ignored, so setting the same intensity repeatedly causes no
            // extra redraws.
            if (Mathf.IsEqualApprox(_intensity, clamped))
                return;

            _intensity = clamped;
            // This uses the same 0.01 cutoff as _Draw, so a faded-out glow is hidden rather than
            // drawn invisibly.
            Visible = _intensity > 0.01f;
            QueueRedraw();
        }
    }

    public AffectDespawnGlow()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        ZIndex = -1;
        ZAsRelative = true;
    }

    public override void _Ready()
    {
        const int pad = 8;
        // Full-rect anchors with offsets of 8 on each side make the glow 16 pixels wider and
        // taller than its parent, so a 64x64 parent gets an 80x80 glow.
        SetAnchorsPreset(LayoutPreset.FullRect);
        OffsetLeft = -pad;
        OffsetTop = -pad;
        OffsetRight = pad;
        OffsetBottom = pad;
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
        if (_intensity <= 0.01f || Size.X < 1f || Size.Y < 1f)
            return;

        var rect = new Rect2(Vector2.Zero, Size);
        Color outer = OuterColor;
        outer.A *= _intensity;
        Color inner = InnerColor;
        inner.A *= _intensity;

        DrawRect(rect, outer, filled: true);
        // The inner fill is inset 3 pixels per side, leaving a 3-pixel band in the outer colour;
        // at Intensity 0.5 the alphas become 0.275 and 0.45.
        DrawRect(rect.Grow(-3f), inner, filled: true);
    }
}
