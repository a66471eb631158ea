/*
 * Keeps the ground list for the current location, with the player's own corpse moved to the front,
 * plus an unread flag and whether the panel is open. OnLocationEntered clears the list and arms a
 * first-list flag. ApplyPacket then replaces the list, compares it with the previous one, and
 * decides from that flag and the panel state whether to mark entries unread. Changed is raised for
 * every state change that a handler would need to redraw.
 */
namespace BeldeVex.Domain;

using System;
using System.Collections.Generic;

public sealed class LocationGround
{
    private readonly List<GroundEntry> _entries = new();
    private bool _awaitingFirstList;
    private bool _hasUnread;
    private bool _panelOpen;

    public IReadOnlyList<GroundEntry> Entries => _entries;
    public bool HasEntries => _entries.Count > 0;
    public bool HasUnread => _hasUnread && HasEntries;

    public event Action Changed;

    public void Reset()
    {
        _entries.Clear();
        _awaitingFirstList = false;
        _hasUnread = false;
        _panelOpen = false;
        RaiseChanged();
    }

    public void OnLocationEntered()
    {
        _entries.Clear();
        _awaitingFirstList = true;
        _hasUnread = false;
        _panelOpen = false;
        RaiseChanged();
    }

    public bool IsPanelOpen => _panelOpen;

    public void SetPanelOpen(bool open)
    {
        if (_panelOpen == open)
            return;
        _panelOpen = open;
        RaiseChanged();
    }

    /// <summary>
    /// After entering a location, the first packet always raises Changed, even when it matches the
    /// old list, for example empty to empty. Later packets raise Changed only when the list
    /// differs.
    /// </summary>
    public bool ApplyPacket(IReadOnlyList<GroundEntry> next, string playerName)
    {
        var ordered = SortOwnCorpseFirst(next, playerName);
        var changed = !SameEntries(_entries, ordered);
        var firstList = _awaitingFirstList;

        _entries.Clear();
        _entries.AddRange(ordered);

        // An empty list never counts as unread. Otherwise a change or a first list marks unread
        // only while the panel is closed, and an unchanged list leaves the flag as it was.
        if (_entries.Count == 0)
        {
            _hasUnread = false;
        }
        else if (((changed || firstList) && !_panelOpen))
        {
            _hasUnread = true;
        }

        _awaitingFirstList = false;

        if (!changed && !firstList)
            return false;

        RaiseChanged();
        return true;
    }

    public void MarkSeen()
    {
        if (!_hasUnread)
            return;
        _hasUnread = false;
        RaiseChanged();
    }

    private static List<GroundEntry> SortOwnCorpseFirst(IReadOnlyList<GroundEntry> entries, string playerName)
    {
        // The input is always copied, so later changes to the caller's list do not reach _entries.
        // The corpse match compares the caption with the player name, ignoring case.
        if (entries.Count <= 1 || string.IsNullOrEmpty(playerName))
            return new List<GroundEntry>(entries);

        var result = new List<GroundEntry>(entries);
        var own = result.FindIndex(entry =>
            entry.Kind == GroundEntryKind.UserCorpse
            && string.Equals(entry.Caption, playerName, StringComparison.OrdinalIgnoreCase));
        // -1 means no own corpse, and 0 means it is already first; in both cases the copy keeps
        // the server's order.
        if (own <= 0)
            return result;

        var entry = result[own];
        result.RemoveAt(own);
        result.Insert(0, entry);
        return result;
    }

    private static bool SameEntries(
        IReadOnlyList<GroundEntry> left,
        IReadOnlyList<GroundEntry> right)
    {
        if (left.Count != right.Count)
            return false;

        for (var index = 0; index < left.Count; index++)
        {
            var a = left[index];
            var b = right[index];
            if (
                !a.MatchesStack(b)
                || a.Count != b.Count
                || a.Kind != b.Kind
                || !string.Equals(a.Caption, b.Caption, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Replaces existing subscribers to avoid duplicate invocations on visual rebinds.</summary>
    public void BindChangedHandler(Action handler)
    {
        // Removing before adding leaves the same delegate subscribed once, however often it is
        // bound.
        Changed -= handler;
        Changed += handler;
    }

    private void RaiseChanged() => Changed?.Invoke();
}
