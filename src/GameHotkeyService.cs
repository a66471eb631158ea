/*
 * Maps key presses to registered actions. Bindings are checked in list order, and the first one
 * whose key and modifiers match and whose guard allows it decides the outcome; its argument
 * handler takes precedence over its plain handler.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI.Hotkeys;

/// <summary>Привязки → действия.</summary>
public sealed class GameHotkeyService
{
    private readonly Dictionary<GameHotkeyId, Action> _handlers = new();
    private readonly Dictionary<GameHotkeyId, Action<int>> _argumentHandlers = new();
    private readonly List<GameHotkeyBinding> _bindings = new();
    private readonly Dictionary<GameHotkeyId, Func<bool>> _guards = new();

    public void Clear()
    {
        _handlers.Clear();
        _argumentHandlers.Clear();
        _bindings.Clear();
        _guards.Clear();
    }

    public void RegisterHandler(GameHotkeyId id, Action handler)
    {
        _handlers[id] = handler;
    }

    public void RegisterArgumentHandler(GameHotkeyId id, Action<int> handler)
    {
        _argumentHandlers[id] = handler;
    }

    public void RegisterGuard(GameHotkeyId id, Func<bool> canHandle)
    {
        _guards[id] = canHandle;
    }

    public void AddBinding(GameHotkeyBinding binding)
    {
        _bindings.Add(binding);
    }

    public void LoadDefaultBindings()
    {
        _bindings.Clear();
        _bindings.AddRange(GameHotkeyDefaults.Bindings);
    }

    public bool TryHandle(InputEventKey keyEvent, Func<bool> isInputBlocked)
    {
        if (!keyEvent.Pressed)
        {
            return false;
        }

        if (isInputBlocked())
        {
            return false;
        }

        foreach (GameHotkeyBinding binding in _bindings)
        {
            if (!binding.Matches(keyEvent))
            {
                continue;
            }

            // A guard that returns false skips only this binding, letting a later binding for the
            // same key take over.
            if (_guards.TryGetValue(binding.Id, out Func<bool>? guard) && !guard())
            {
                continue;
            }

            // Held-key repeats for an IgnoreEcho binding are reported as handled without running
            // anything, so the repeat does not fall through to later bindings.
            if (binding.IgnoreEcho && keyEvent.Echo)
            {
                return true;
            }

            if (_argumentHandlers.TryGetValue(binding.Id, out Action<int>? argHandler))
            {
                argHandler(binding.Argument);
                return true;
            }

            // A matched binding with no handler of either kind returns false at once, without
            // trying later bindings for the same key.
            if (!_handlers.TryGetValue(binding.Id, out Action? handler))
            {
                return false;
            }

            handler();
            return true;
        }

        return false;
    }
}
