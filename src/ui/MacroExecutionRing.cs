using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Green progress arc around a macro slot while its ms-stepped script runs.
/// Arc angle = completedSteps / totalSteps; an X/Y label sits inside the ring at the bottom.
/// Never swallows slot clicks.
/// </summary>
[GlobalClass]
public partial class MacroExecutionRing : Control
{
    private const float RingStrokeWidth = 5f;
    private const float RingInsideInset = 4f;
    private const int StepLabelFontSize = 11;

    private static readonly Color RingGlowColor = new(0f, 0f, 0f, 0.50f);
    private static readonly Color RingBgColor = new(1f, 1f, 1f, 0.28f);
    private static readonly Color RingFgColor = new(0.35f, 0.92f, 0.55f, 1f);
    private static readonly Color StepLabelColor = new(0.92f, 0.98f, 0.94f, 1f);
    private static readonly Color StepLabelShadowColor = new(0f, 0f, 0f, 0.65f);

    private float _slotSize = 75f;
    private float _progress;
    private int _completed;
    private int _total;

    /// <summary>
    /// Set by the slot once its pixel size is known. Defaults to 75 px.
    /// </summary>
    public float SlotSize
    {
        get => _slotSize;
        set
        {
            var v = Mathf.Max(1f, value);
            if (Mathf.IsEqualApprox(_slotSize, v))
                return;
            _slotSize = v;
            UpdateGeometry();
        }
    }

    public float Progress
    {
        get => _progress;
        set
        {
            _progress = Mathf.Clamp(value, 0f, 1f);
            QueueRedraw();
        }
    }

    public void SetStepProgress(int completed, int total)
    {
        _completed = Mathf.Max(0, completed);
        _total = Mathf.Max(0, total);
        Progress = _total > 0 ? (float)_completed / _total : 0f;
    }

    public MacroExecutionRing()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 12;
        ZAsRelative = true;
        UpdateGeometry();
    }

    /// <summary>
    /// Ring diameter sits RingInsideInset px inside the slot cell on every side, centered in the slot.
    /// </summary>
    private void UpdateGeometry()
    {
        var d = ComputeDiameter(_slotSize);
        // Authoritative size — no minimum size may turn into the ring diameter.
        CustomMinimumSize = Vector2.Zero;
        Size = new Vector2(d, d);
        Position = CenterOffsetInSlot(_slotSize, d);
        QueueRedraw();
    }

    public static Vector2 CenterOffsetInSlot(float slotSize, float diameter)
        => new((slotSize - diameter) * 0.5f, (slotSize - diameter) * 0.5f);

    private static float ComputeDiameter(float slotSize)
        => ComputeRingRadius(slotSize) * 2f;

    private static float ComputeRingRadius(float slotSize)
    {
        // Bright border sits on the slot edge; give the arc RingInsideInset px of room to
        // land clearly inside the slot instead of hugging the outer border.
        var outerRadius = slotSize * 0.5f;
        return Mathf.Max(10f, outerRadius - RingInsideInset);
    }

    public override void _Draw()
    {
        var rect = GetRect();
        var center = rect.Size * 0.5f;
        var ringRadius = ComputeRingRadius(_slotSize);

        // Dark halo so the ring pops against bright/icon glyphs; white-ish stroke on top.
        DrawArc(center, ringRadius + 2.25f, 0f, Mathf.Tau, 48, RingGlowColor, RingStrokeWidth + 3f, true);
        DrawArc(center, ringRadius, 0f, Mathf.Tau, 48, RingBgColor, RingStrokeWidth, true);
        if (_progress > 0f)
        {
            const float start = -Mathf.Pi * 0.5f;
            var end = start + Mathf.Tau * _progress;
            DrawArc(center, ringRadius, start, end, 48, RingFgColor, RingStrokeWidth, true);
        }

        if (_total <= 0)
            return;

        var font = ThemeDB.FallbackFont;
        var label = $"{_completed}/{_total}";
        var fontSize = StepLabelFontSize;
        var size = font.GetStringSize(label, HorizontalAlignment.Center, -1f, fontSize);
        var origin = new Vector2(center.X - size.X * 0.5f, rect.Size.Y - size.Y - 3f);
        DrawString(font, origin + new Vector2(1f, 1f), label, HorizontalAlignment.Left, -1f, fontSize,
            StepLabelShadowColor);
        DrawString(font, origin, label, HorizontalAlignment.Left, -1f, fontSize, StepLabelColor);
    }
}
