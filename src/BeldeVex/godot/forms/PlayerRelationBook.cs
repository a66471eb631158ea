/*
 * Stores per-nick relations such as friend, ignored, enemy or student, keyed by trimmed nick with
 * case ignored. Absent nicks read as None, and only the four stored modes are ever put in the map.
 * Mutators do not raise Changed; callers call RaiseChanged afterwards. Storage names map the
 * stored modes to and from text.
 */
using System;
using System.Collections.Generic;

namespace BeldeVex.Domain;

public sealed class PlayerRelationBook
{
    private readonly Dictionary<string, OnlinePlayerUserMode> _modes =
        new(StringComparer.OrdinalIgnoreCase);

    public event Action Changed;

    public int Count => _modes.Count;

    public IEnumerable<KeyValuePair<string, OnlinePlayerUserMode>> Modes => _modes;

    public void Clear() => _modes.Clear();

    /// <summary>
    /// Clears first, then copies only stored modes with non-blank nicks; a later key that trims to
    /// the same nick overwrites the earlier one.
    /// </summary>
    public void ReplaceAll(IReadOnlyDictionary<string, OnlinePlayerUserMode> modes)
    {
        _modes.Clear();
        foreach (var entry in modes)
        {
            if (!IsStoredMode(entry.Value) || string.IsNullOrWhiteSpace(entry.Key))
                continue;
            _modes[entry.Key.Trim()] = entry.Value;
        }
    }

    public OnlinePlayerUserMode Get(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick))
            return OnlinePlayerUserMode.None;
        return _modes.TryGetValue(nick.Trim(), out var mode)
            ? mode
            : OnlinePlayerUserMode.None;
    }

    public bool IsIgnored(string nick) =>
        Get(nick) == OnlinePlayerUserMode.Ignored;

    /// <summary>
    /// Returns true only when the map changed: blank nicks, Own, and modes other than None or a
    /// stored one are rejected, setting the current mode again does nothing, and None removes the
    /// entry.
    /// </summary>
    public bool TrySet(string nick, OnlinePlayerUserMode mode)
    {
        if (string.IsNullOrWhiteSpace(nick) || mode == OnlinePlayerUserMode.Own)
            return false;
        nick = nick.Trim();
        if (Get(nick) == mode)
            return false;
        if (mode == OnlinePlayerUserMode.None)
            _modes.Remove(nick);
        else if (IsStoredMode(mode))
            _modes[nick] = mode;
        else
            return false;
        return true;
    }

    public void RaiseChanged() => Changed?.Invoke();

    public static bool IsStoredMode(OnlinePlayerUserMode mode) =>
        mode is OnlinePlayerUserMode.Friend or OnlinePlayerUserMode.Ignored
            or OnlinePlayerUserMode.Enemy or OnlinePlayerUserMode.Student;

    /// <summary>
    /// Non-stored modes map to an empty string, which TryParseStorageName rejects.
    /// </summary>
    public static string ToStorageName(OnlinePlayerUserMode mode) =>
        mode switch
        {
            OnlinePlayerUserMode.Friend => "Friend",
            OnlinePlayerUserMode.Ignored => "Ignored",
            OnlinePlayerUserMode.Enemy => "Enemy",
            OnlinePlayerUserMode.Student => "Student",
            _ => "",
        };

    /// <summary>
    /// Matches names ignoring case and leaves mode as None on any failure.
    /// </summary>
    public static bool TryParseStorageName(string text, out OnlinePlayerUserMode mode)
    {
        mode = OnlinePlayerUserMode.None;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        if (text.Equals("Friend", StringComparison.OrdinalIgnoreCase))
            mode = OnlinePlayerUserMode.Friend;
        else if (text.Equals("Ignored", StringComparison.OrdinalIgnoreCase))
            mode = OnlinePlayerUserMode.Ignored;
        else if (text.Equals("Enemy", StringComparison.OrdinalIgnoreCase))
            mode = OnlinePlayerUserMode.Enemy;
        else if (text.Equals("Student", StringComparison.OrdinalIgnoreCase))
            mode = OnlinePlayerUserMode.Student;
        else
            return false;
        return true;
    }
}
