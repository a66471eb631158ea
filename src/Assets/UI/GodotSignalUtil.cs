/*
 * Connects or disconnects a Godot signal only when needed, by scanning the source's current
 * connections for a callable that is equal or has the same target and method. ConnectIfMissing
 * does nothing when a match exists; DisconnectIfConnected removes matches one per loop pass until
 * none remain, passing the stored callable to Disconnect rather than the one given. Both return
 * early for a null or freed source.
 */
using Godot;
using Godot.Collections;

namespace BeldeVex.UI;

/// <summary>Avoid duplicate signal connections: Godot treats a repeated
/// connect() with an equivalent Callable as an error.</summary>
public static class GodotSignalUtil
{
    public static void ConnectIfMissing(Node source, StringName signal, Callable callable)
    {
        if (source == null || !GodotObject.IsInstanceValid(source))
        {
            return;
        }

        if (FindEquivalentCallable(source, signal, callable, out _))
        {
            return;
        }

        source.Connect(signal, callable);
    }

    public static void DisconnectIfConnected(Node source, StringName signal, Callable callable)
    {
        if (source == null || !GodotObject.IsInstanceValid(source))
        {
            return;
        }

        // Disconnecting the callable found in the list, not the one passed in, removes the entry
        // Godot actually holds; looping clears every equivalent entry.
        while (FindEquivalentCallable(source, signal, callable, out Callable existing))
        {
            source.Disconnect(signal, existing);
        }
    }

    private static bool FindEquivalentCallable(Node source, StringName signal, Callable wanted, out Callable existing)
    {
        Array<Dictionary> connections = source.GetSignalConnectionList(signal);
        for (int i = 0; i < connections.Count; i++)
        {
            // Entries without a callable key are skipped.
            if (!connections[i].TryGetValue("callable", out Variant value))
            {
                continue;
            }

            Callable connected = value.AsCallable();
            if (!CallablesEquivalent(connected, wanted))
            {
                continue;
            }

            existing = connected;
            return true;
        }

        existing = default;
        return false;
    }

    private static bool CallablesEquivalent(Callable a, Callable b)
    {
        if (a.Equals(b))
        {
            return true;
        }

        // Targets are compared by reference; when they match, the method names decide.
        if (a.Target != b.Target)
        {
            return false;
        }

        return a.Method == b.Method;
    }
}
