/*
 * Holds the location IDs of the route drawn on the map, both as an ordered path and as a set for
 * quick membership tests, and raises Changed whenever the route is replaced or actually cleared.
 * SetRoute drops non-positive and repeated IDs, keeping the order in which each ID first appears.
 * The goal is the last kept ID, or 0 when nothing is kept.
 */
using System;
using System.Collections.Generic;

namespace BeldeVex.Map;

public sealed class MapRouteOverlay
{
    private readonly HashSet<int> _locationIds = new();
    private readonly List<int> _orderedPath = new();

    public event Action? Changed;

    public int GoalLocationId { get; private set; }
    public IReadOnlyList<int> OrderedPath => _orderedPath;

    public bool HasRoute => _orderedPath.Count > 0;

    /// <summary>
    /// IDs of 0 or below are never on a route.
    /// </summary>
    public bool ContainsLocation(int locationId)
        => locationId > 0 && _locationIds.Contains(locationId);

    public void SetRoute(IReadOnlyList<int> locationIds)
    {
        _locationIds.Clear();
        _orderedPath.Clear();
        GoalLocationId = 0;

        if (locationIds.Count == 0)
        {
            // Changed still fires for an empty route, so listeners see that the old one is gone.
            Changed?.Invoke();
            return;
        }

        foreach (int id in locationIds)
        {
            if (id <= 0 || _locationIds.Contains(id))
                continue;
            _locationIds.Add(id);
            _orderedPath.Add(id);
        }

        if (_orderedPath.Count == 0)
        {
            Changed?.Invoke();
            return;
        }

        GoalLocationId = _orderedPath[^1];
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Clearing a route that is already empty raises no event.
        if (_orderedPath.Count == 0 && GoalLocationId == 0)
            return;
        _locationIds.Clear();
        _orderedPath.Clear();
        GoalLocationId = 0;
        Changed?.Invoke();
    }
}
