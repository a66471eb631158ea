using System;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Folds any number of layout / refresh requests made in one frame into a single deferred call of
/// the owner's apply method. <see cref="ApplyNow"/> runs it at once and drops what is pending;
/// <see cref="Invalidate"/> drops what is pending without running it.
/// </summary>
public sealed class UiResizeCoalescer
{
    private readonly Node _owner;
    private readonly Action _apply;
    private bool _pending;
    private int _generation;

    public UiResizeCoalescer(Node owner, Action apply)
    {
        _owner = owner;
        _apply = apply;
    }

    public void Request()
    {
        if (_pending)
            return;

        _pending = true;
        int generation = _generation;
        Callable.From(() => Flush(generation)).CallDeferred();
    }

    public void ApplyNow()
    {
        Invalidate();
        if (GodotObject.IsInstanceValid(_owner))
            _apply();
    }

    public void Invalidate()
    {
        _pending = false;
        _generation++;
    }

    private void Flush(int generation)
    {
        if (!_pending || generation != _generation)
            return;

        _pending = false;
        if (GodotObject.IsInstanceValid(_owner))
            _apply();
    }
}
