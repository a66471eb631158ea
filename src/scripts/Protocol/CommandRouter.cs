/*
 * Routes a split command line to a handler chosen by its first token. Register replaces any
 * existing handler, while RegisterDefaults fills only the commands in ServerCommands.All that have
 * none yet, so specific handlers survive whichever of the two runs first. Dispatch raises
 * CommandHandled with true or false, and it reports unknown commands through DebugLine.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;

namespace BeldeVex.Protocol;

public sealed class CommandRouter
{
    private readonly Dictionary<string, Action<string[]>> _handlers = new();
    /// <summary>
    /// Per-command count of dispatches that found no handler. It is kept for the router's lifetime
    /// and never reset.
    /// </summary>
    private readonly Dictionary<string, int> _unknownCommandCounts = new();

    /// <summary>為 false 時不印出「不支援指令」。</summary>
    public bool LogUnknownCommands { get; set; } = true;

    public event Action<string, bool>? CommandHandled;
    public event Action<string>? DebugLine;

    public void Register(string command, Action<string[]> handler)
    {
        _handlers[command] = handler;
    }

    public void RegisterDefaults(Action<string[]> handler)
    {
        foreach (var cmd in ServerCommands.All)
        {
            if (!_handlers.ContainsKey(cmd))
                _handlers[cmd] = handler;
        }
    }

    public void Dispatch(string[] parts)
    {
        if (parts.Length == 0)
            return;

        var cmd = parts[0];
        if (_handlers.TryGetValue(cmd, out var handler))
        {
            handler(parts);
            // Raised only after the handler returns, so a handler that throws skips this
            // notification.
            CommandHandled?.Invoke(cmd, true);
            return;
        }

        // A missing key leaves count at 0. The first unknown use stores 1, and only counts 1 to 3
        // are logged, so a repeated bad command adds at most three debug lines.
        _unknownCommandCounts.TryGetValue(cmd, out int count);
        count++;
        _unknownCommandCounts[cmd] = count;
        if (LogUnknownCommands && count <= 3)
        {
            ReportDebug(GameLocale.TrFormat("CMD_UNKNOWN", cmd, count));
        }

        CommandHandled?.Invoke(cmd, false);
    }

    public void ReportDebug(string message) => DebugLine?.Invoke(message);
}
