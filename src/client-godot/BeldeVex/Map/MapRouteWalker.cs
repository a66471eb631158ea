/*
 * Queues movement directions for automatic walking and hands them out one at a time. TrySendNext
 * passes the head step to the callback without removing it, and only ConfirmStep removes it. The
 * same step is therefore offered on every call until it is confirmed. StateChanged fires on start,
 * on stop and on each confirmed step.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Protocol;

namespace BeldeVex.Map;

public sealed class MapRouteWalker
{
    private readonly Queue<MoveDirection> _pending = new();

    public bool IsWalking { get; private set; }
    public bool HasPendingSteps => _pending.Count > 0;

    public event Action? StateChanged;

    public void StopWalking()
    {
        if (!IsWalking && _pending.Count == 0)
            return;
        _pending.Clear();
        IsWalking = false;
        StateChanged?.Invoke();
    }

    public bool TryStart(IReadOnlyList<MoveDirection> steps)
    {
        // Any earlier walk is cleared first, so a restart can raise StateChanged twice.
        StopWalking();
        if (steps.Count == 0)
            return false;

        foreach (MoveDirection step in steps)
            _pending.Enqueue(step);

        IsWalking = true;
        StateChanged?.Invoke();
        return true;
    }

    public bool TrySendNext(bool moveBlocked, Action<MoveDirection> moveTo)
    {
        if (!IsWalking || moveBlocked || _pending.Count == 0)
            return false;

        // Peek, not Dequeue: the step stays queued until ConfirmStep.
        moveTo(_pending.Peek());
        return true;
    }

    public void ConfirmStep()
    {
        if (!IsWalking || _pending.Count == 0)
            return;
        _pending.Dequeue();
        StateChanged?.Invoke();
    }
}
