using Godot;

namespace BeldeVex.Scenes.Radial;

/// <summary>
/// Computed when the radial opens: whether there is enough horizontal room on
/// the chosen side for a full 360 wheel, or a fan sweep on one side.
/// </summary>
public readonly struct RadialLayout
{
    public RadialLayoutKind Kind { get; init; }

    /// <summary>Angle (radians, screen-space, Y-down) of the first wedge.</summary>
    public float StartAngle { get; init; }

    /// <summary>Total sweep in radians (may be negative for counter-clockwise).</summary>
    public float SweepAngle { get; init; }

    public float OuterBoundaryRadius => RadialMenuTheme.OuterBoundaryRadius;

    public static RadialLayout Compute(Vector2 centerGlobal, Vector2 viewportSize)
    {
        float margin = RadialMenuTheme.ScreenEdgeMargin;
        float outerR = RadialMenuTheme.SectorOuterRadius;

        float spaceLeft = centerGlobal.X - margin;
        float spaceRight = viewportSize.X - margin - centerGlobal.X;

        if (spaceLeft >= outerR && spaceRight >= outerR)
        {
            // Full wheel: start at top (-90 degrees).
            return new RadialLayout
            {
                Kind = RadialLayoutKind.FullCircle,
                StartAngle = -Mathf.Pi / 2f,
                SweepAngle = Mathf.Pi * 2f,
            };
        }

        if (spaceLeft < spaceRight)
        {
            // Fan opens to the right of the center.
            return new RadialLayout
            {
                Kind = RadialLayoutKind.SemiCircleRight,
                StartAngle = -Mathf.Pi / 2f,
                SweepAngle = Mathf.Pi,
            };
        }

        // Fan opens to the left of the center.
        return new RadialLayout
        {
            Kind = RadialLayoutKind.SemiCircleLeft,
            StartAngle = -Mathf.Pi / 2f,
            SweepAngle = -Mathf.Pi,
        };
    }

    public float SectorAngleCenter(int index, int count)
    {
        if (count <= 0) return StartAngle;
        float wedge = SweepAngle / count;
        return StartAngle + wedge * (index + 0.5f);
    }

    public bool ContainsAngle(float angle)
    {
        if (SweepAngle >= 0f)
        {
            float d = NormalizeAngle(angle - StartAngle);
            return d >= 0f && d <= SweepAngle + 0.0001f;
        }
        float d2 = NormalizeAngle(StartAngle - angle);
        return d2 >= 0f && d2 <= -SweepAngle + 0.0001f;
    }

    public bool ContainsPoint(Vector2 center, Vector2 point)
    {
        Vector2 delta = point - center;
        float dist = delta.Length();
        if (dist < RadialMenuTheme.SectorInnerRadius || dist > RadialMenuTheme.SectorOuterRadius) return false;
        return ContainsAngle(Mathf.Atan2(delta.Y, delta.X));
    }

    public int HitSectorIndex(Vector2 center, Vector2 point, int sectorCount)
    {
        if (sectorCount <= 0 || !ContainsPoint(center, point)) return -1;

        float angle = Mathf.Atan2((point.Y - center.Y), (point.X - center.X));
        float wedge = Mathf.Abs(SweepAngle / sectorCount);
        if (wedge < 0.0001f) return -1;

        float offset = SweepAngle >= 0f
            ? NormalizeAngle(angle - StartAngle)
            : NormalizeAngle(StartAngle - angle);

        if (offset > Mathf.Abs(SweepAngle) + 0.0001f) return -1;
        return Mathf.Clamp(Mathf.FloorToInt(offset / wedge), 0, sectorCount - 1);
    }

    private static float NormalizeAngle(float angle)
    {
        while (angle < 0f) angle += Mathf.Pi * 2f;
        while (angle >= Mathf.Pi * 2f) angle -= Mathf.Pi * 2f;
        return angle;
    }
}
