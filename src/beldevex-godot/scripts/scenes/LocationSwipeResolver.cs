using BeldeVex.Domain;
using BeldeVex.Protocol;
using Godot;

namespace BeldeVex.Scenes;

/// <summary>
/// Resolves a drag delta (viewport space) to a navigation direction.
/// Pure protocol mapping — no wire strings or scene IO inside.
/// </summary>
public static class LocationSwipeResolver
{
    /// <summary>Minimum release distance in viewport pixels.</summary>
    public const float MinSwipeDistance = 48f;

    /// <summary>
    /// Diagonal band: when each release component is at least this fraction
    /// of <see cref="MinSwipeDistance"/>, both dimensions have enough travel to count.
    /// </summary>
    private const float DiagonalAxisRatio = 0.45f;

    /// <summary>Half-angle (radians) of each cardinal sector — ±45° around the axis.</summary>
    private const float CardinalSectorHalfWidth = Mathf.Pi / 4f;

    /// <summary>
    /// Resolves a viewport drag delta. When the location allows Up or Down movement,
    /// diagonal swipes map to Up (upwards) or Down (downwards); otherwise a 4-way cardinal mapping is used.
    /// </summary>
    public static MoveDirection? Resolve(Vector2 delta, TDSLoc loc)
    {
        if (delta.Length() < MinSwipeDistance)
            return null;

        var canMoveUp = loc.CanMove(MoveDirection.Up);
        var canMoveDown = loc.CanMove(MoveDirection.Down);

        // Flat room: 4-way cardinal fallback
        if (!canMoveUp && !canMoveDown)
            return ResolveCardinalFourWay(delta);

        // Vertical mode: diagonal swipes may resolve Up/Down, the rest falls back to cardinals.
        return ResolveEightWay(delta, canMoveUp, canMoveDown);
    }

    private static MoveDirection? ResolveEightWay(Vector2 delta, bool canMoveUp, bool canMoveDown)
    {
        var absX = Mathf.Abs(delta.X);
        var absY = Mathf.Abs(delta.Y);

        // Diagonal band: both components travelled at least the threshold.
        var diagThreshold = MinSwipeDistance * DiagonalAxisRatio;
        if (absX >= diagThreshold && absY >= diagThreshold)
        {
            if (delta.Y < 0)
            {
                if (!canMoveUp)
                    return ResolveCardinalFourWay(delta);
                return MoveDirection.Up;
            }

            if (delta.Y > 0)
            {
                if (!canMoveDown)
                    return ResolveCardinalFourWay(delta);
                return MoveDirection.Down;
            }

            return null;
        }

        // Near-axis swipes resolve by the dominant axis.
        return ResolveCardinalDominant(delta);
    }

    /// <summary>Dominant-axis cardinal: Left/Right when horizontal travel dominates, otherwise Forward/Back.</summary>
    private static MoveDirection? ResolveCardinalDominant(Vector2 delta)
    {
        var absX = Mathf.Abs(delta.X);
        var absY = Mathf.Abs(delta.Y);

        if (absX > absY)
            return delta.X < 0 ? MoveDirection.Left : MoveDirection.Right;
        if (delta.Y < 0)
            return MoveDirection.Forward;
        if (delta.Y > 0)
            return MoveDirection.Back;
        return null;
    }

    /// <summary>Plain geographic room: 90° cardinal sectors (no diagonal bands).</summary>
    private static MoveDirection? ResolveCardinalFourWay(Vector2 delta)
    {
        var angle = Mathf.Atan2(delta.Y, delta.X);

        if (IsAngleInSector(angle, -Mathf.Pi / 2f))
            return MoveDirection.Forward;
        if (IsAngleInSector(angle, 0f))
            return MoveDirection.Right;
        if (IsAngleInSector(angle, Mathf.Pi / 2f))
            return MoveDirection.Back;
        return MoveDirection.Left;
    }

    private static bool IsAngleInSector(float angle, float sectorCenter)
    {
        return Mathf.Abs(Mathf.AngleDifference(angle, sectorCenter)) < CardinalSectorHalfWidth;
    }
}
