/*
 * Finds a shortest path, counted in hops, by breadth-first search over each cell's exit array in a
 * DSMap. It returns the location IDs from start to goal inclusive. The goal and every cell entered
 * on the way must be visible and exist, while the start only has to resolve to a cell. Each
 * reached ID stores the ID it was reached from, and ReconstructLocationPath walks those links back
 * from the goal once it is dequeued.
 */
using System.Collections.Generic;
using BeldeVex.Domain;

namespace BeldeVex.Map;

/// <summary>
/// セルの出口をたどる幅優先探索による、最短経路の探索。
/// </summary>
public static class MapPathfinder
{
    /// <summary>
    /// 出発地と目的地を含む location ID 列を返す。経路なし／出発地未解決は false。
    /// </summary>
    public static bool TryFindLocationPath(
        DSMap map,
        int startLocationId,
        int goalLocationId,
        out List<int> locationIds)
    {
        locationIds = new List<int>();
        // Non-positive IDs are treated as no location.
        if (startLocationId <= 0 || goalLocationId <= 0)
        {
            return false;
        }
        // A one-element path is returned here, which MapPathSteps.TryBuildMoveDirections would
        // reject for having fewer than two IDs.
        if (startLocationId == goalLocationId)
        {
            locationIds.Add(startLocationId);
            return true;
        }
        // Checking the goal up front avoids searching for a cell that the neighbour filter below
        // would never enqueue.
        if (!map.TryGetCellByLocationId(goalLocationId, out TDSCell goal)
            || !goal.Visible
            || !goal.Exists)
        {
            return false;
        }
        if (!map.TryGetCellByLocationId(startLocationId, out _))
        {
            return false;
        }

        // IDs are marked visited when enqueued, not when dequeued, so each ID enters the queue at
        // most once and its first recorded parent lies on a shortest route.
        var visited = new HashSet<int> { startLocationId };
        var parentId = new Dictionary<int, int>();
        var queue = new Queue<int>();
        queue.Enqueue(startLocationId);

        while (queue.Count > 0)
        {
            int currentId = queue.Dequeue();
            if (currentId == goalLocationId)
            {
                ReconstructLocationPath(startLocationId, goalLocationId, parentId, locationIds);
                return true;
            }
            // An ID with no resolvable cell is skipped rather than ending the search.
            if (!map.TryGetCellByLocationId(currentId, out TDSCell current))
            {
                continue;
            }
            for (int exitIndex = 0; exitIndex < current.Exits.Length; exitIndex++)
            {
                int neighborId = current.Exits[exitIndex];
                // Exit values of zero or below mean there is no exit in that slot.
                if (neighborId <= 0 || visited.Contains(neighborId))
                {
                    continue;
                }
                if (!map.TryGetCellByLocationId(neighborId, out TDSCell neighbor)
                    || !neighbor.Visible
                    || !neighbor.Exists)
                {
                    continue;
                }
                visited.Add(neighborId);
                parentId[neighborId] = currentId;
                queue.Enqueue(neighborId);
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the result by following parent links from the goal back to the start. If a link is
    /// missing, it clears the output list and stops.
    /// </summary>
    private static void ReconstructLocationPath(
        int startLocationId,
        int goalLocationId,
        Dictionary<int, int> parentId,
        List<int> locationIds)
    {
        var reversed = new List<int>();
        int walk = goalLocationId;
        // With start 5, goal 12 and parents {9→5, 12→9}, the reversed list collects [12, 9, 5] and
        // is then flipped to [5, 9, 12].
        while (walk != startLocationId)
        {
            if (!parentId.TryGetValue(walk, out int previous))
            {
                locationIds.Clear();
                return;
            }
            reversed.Add(walk);
            walk = previous;
        }
        reversed.Add(startLocationId);
        reversed.Reverse();
        locationIds.AddRange(reversed);
    }
}
