/*
 * Turns a path of location IDs into the move taken at each hop. For each pair of neighbouring IDs,
 * it looks in the source cell's exit array for the target ID. The whole conversion fails if any
 * hop is not a direct exit.
 */
using System.Collections.Generic;
using BeldeVex.Domain;
using BeldeVex.Protocol;

namespace BeldeVex.Map;

/// <summary>経路の location ID 列から、連続した移動方向を求める。</summary>
public static class MapPathSteps
{
    /// <summary>
    /// Needs at least two IDs and yields one direction fewer than there are IDs, so [5, 9, 12]
    /// gives two directions. On failure the out list can still hold the directions found before the
    /// broken hop.
    /// </summary>
    public static bool TryBuildMoveDirections(DSMap map, IReadOnlyList<int> locationIds, out List<MoveDirection> directions)
    {
        directions = new List<MoveDirection>();
        if (locationIds.Count < 2)
        {
            return false;
        }

        for (int i = 0; i < locationIds.Count - 1; i++)
        {
            if (!TryGetStepDirection(map, locationIds[i], locationIds[i + 1], out MoveDirection direction))
            {
                return false;
            }
            directions.Add(direction);
        }

        return directions.Count > 0;
    }

    public static bool TryGetStepDirection(DSMap map, int fromLocationId, int toLocationId, out MoveDirection direction)
    {
        // Up is only a placeholder for the out value; callers must check the return value before
        // using it.
        direction = MoveDirection.Up;
        if (!map.TryGetCellByLocationId(fromLocationId, out TDSCell from))
        {
            return false;
        }
        for (int exitIndex = 0; exitIndex < from.Exits.Length; exitIndex++)
        {
            if (from.Exits[exitIndex] == toLocationId)
            {
                // The exit's position in Exits is cast straight to MoveDirection, so exit order
                // must match the enum's order. If several exits lead to the same target, the
                // lowest index wins.
                direction = (MoveDirection)exitIndex;
                return true;
            }
        }
        return false;
    }
}
