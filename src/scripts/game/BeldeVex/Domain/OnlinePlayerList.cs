/*
 * Keeps the roster of connected players in a dictionary by id and a separate id list in display
 * order, which Resort rebuilds after each roster change. ReadFullList replaces the whole roster,
 * while AddOrUpdate and Remove apply single rows. Each of these raises Changed once the order is
 * rebuilt. Relation modes come from the host through PrepareModes and LookupMode: the local player
 * is always Own, and no other row is ever given Own. MarkedPlayerArrived fires only for players
 * who first appear, with a name, after the full list has loaded.
 */
namespace BeldeVex.Domain;

using System;
using System.Collections.Generic;

/// <summary>
/// Connected-player roster, fed by the server's full list on location
/// entry and incremental +/- packets afterwards.
/// </summary>
public sealed class OnlinePlayerList
{
    /// <summary>
    /// Rows keyed by player id; a later row with the same id replaces the earlier one.
    /// </summary>
    private readonly Dictionary<uint, OnlinePlayerEntry> _players = new();
    /// <summary>
    /// CopySortedEntries looks up _players with each id here, so this list must be rebuilt after
    /// any removal or it would hold an id that is gone.
    /// </summary>
    private readonly List<uint> _sortedIds = new();

    public event Action Changed;

    public int Count => _players.Count;
    public bool PrioritizeStaff { get; set; } = true;
    public PlayerListSortMode SortMode { get; set; }
    /// <summary>
    /// Called before a batch of mode lookups; null is allowed and skipped.
    /// </summary>
    public Action PrepareModes { get; set; }
    /// <summary>
    /// Maps a player name to a relation mode; when null, every row gets None.
    /// </summary>
    public Func<string, OnlinePlayerUserMode> LookupMode { get; set; }
    /// <summary>
    /// Set by ReadFullList and cleared by Reset, so the players in the initial bulk list raise no
    /// arrival events.
    /// </summary>
    private bool _initialListLoaded;
    public event Action<OnlinePlayerEntry> MarkedPlayerArrived;

    /// <summary>
    /// With apply false the new settings are stored but the order stays as it was until the next
    /// Resort, which any add, update, remove or full list triggers.
    /// </summary>
    public void SetSortMode(PlayerListSortMode mode, bool prioritizeStaff = true, bool apply = true)
    {
        if (SortMode == mode && PrioritizeStaff == prioritizeStaff)
            return;
        SortMode = mode;
        PrioritizeStaff = prioritizeStaff;
        if (!apply)
            return;
        Resort();
        Changed?.Invoke();
    }

    /// <summary>Copies sorted online rows into <paramref name="buffer"/> for bounded UI rendering.</summary>
    public void CopySortedEntries(List<OnlinePlayerEntry> buffer)
    {
        buffer.Clear();
        // Capacity is only raised, never lowered, so a reused buffer keeps its allocation.
        buffer.Capacity = Math.Max(buffer.Capacity, _sortedIds.Count);
        for (var i = 0; i < _sortedIds.Count; i++)
            buffer.Add(_players[_sortedIds[i]]);
    }

    /// <summary>
    /// Reset raises no Changed event.
    /// </summary>
    public void Reset()
    {
        _players.Clear();
        _sortedIds.Clear();
        _initialListLoaded = false;
    }

    public bool TryFind(uint id, out OnlinePlayerEntry entry) =>
        _players.TryGetValue(id, out entry);

    /// <summary>
    /// Store the local/self marker and apply any already-cached relation without
    /// inserting a fake network row or changing the remote player's colour state.
    /// </summary>
    public void ApplyOwnPlayerId(uint ownPlayerId)
    {
        // An id of 0 means no local player yet, so nothing is applied.
        if (ownPlayerId == 0)
            return;
        PrepareStoredModes();
        foreach (var entry in _players.Values)
            ApplyStoredMode(entry, ownPlayerId);
        Changed?.Invoke();
    }

    public bool TryApplyMode(string nick, uint ownPlayerId)
    {
        // Returns false for an unknown name or the local player, and true even when the mode did
        // not change.
        if (!TryFindByName(nick, out var entry) || entry.Id == ownPlayerId)
            return false;
        var mode = LookupMode?.Invoke(entry.Name) ?? OnlinePlayerUserMode.None;
        // Own is kept for the local player, so a lookup result of Own is turned into None for
        // anyone else.
        if (mode == OnlinePlayerUserMode.Own)
            mode = OnlinePlayerUserMode.None;
        if (entry.Mode == mode)
            return true;
        entry.Mode = mode;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Linear scan, ignoring case, returning the first match.
    /// </summary>
    public bool TryFindByName(string name, out OnlinePlayerEntry entry)
    {
        entry = null;
        if (string.IsNullOrEmpty(name))
            return false;
        foreach (var player in _players.Values)
        {
            if (string.Equals(player.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                entry = player;
                return true;
            }
        }
        return false;
    }

    /// <summary>Parses a full list packet (sent when the player enters a location).</summary>
    public int ReadFullList(string[] buffer, uint ownPlayerId, ClanRegistry clans)
    {
        PrepareStoredModes();
        // On a bad layout the current roster is kept and its count returned; PrepareModes has
        // still run.
        if (!OnlinePlayerListParser.TryReadListExLayout(buffer, out var writeSize, out var count))
            return Count;

        _players.Clear();
        // Rows start at index 2 and each is writeSize fields wide, so with writeSize 10 and count
        // 3 they begin at 2, 12 and 22. The offset always moves by writeSize, so a row that fails
        // to parse is skipped without shifting the rows after it.
        var ofs = 2;

        for (var i = 0; i < count; i++)
        {
            if (!OnlinePlayerListParser.TryParseEntry(
                    buffer, ofs, writeSize, withName: true, ownPlayerId, out var entry, out var advance))
            {
                ofs += writeSize;
                continue;
            }

            ApplyStoredMode(entry, ownPlayerId);
            ApplyClanMetadata(entry, clans);
            _players[entry.Id] = entry;
            ofs += writeSize;
        }

        _initialListLoaded = true;
        Resort();
        Changed?.Invoke();
        return Count;
    }

    private void PrepareStoredModes() => PrepareModes?.Invoke();

    private void ApplyStoredMode(OnlinePlayerEntry entry, uint ownPlayerId)
    {
        if (ownPlayerId != 0 && entry.Id == ownPlayerId)
        {
            entry.Mode = OnlinePlayerUserMode.Own;
            return;
        }
        var mode = LookupMode?.Invoke(entry.Name) ?? OnlinePlayerUserMode.None;
        entry.Mode = mode == OnlinePlayerUserMode.Own ? OnlinePlayerUserMode.None : mode;
    }

    private void ApplyClanMetadata(OnlinePlayerEntry entry, ClanRegistry clans)
    {
        if (entry.ClanId <= 0)
            return;
        // A clan range of 4 never marks war; otherwise the registry decides.
        entry.ClanWar = entry.ClanRange != 4 && clans.IsClanAtWar((uint)entry.ClanId);
    }

    /// <summary>
    /// Applies an incremental add/update. <paramref name="buffer"/> holds a
    /// PlayerInfo tuple (with name) or a brief id tuple (without name).
    /// </summary>
    public bool AddOrUpdate(
        string[] buffer,
        bool withName,
        int startIndex,
        uint ownPlayerId,
        ClanRegistry clans)
    {
        PrepareStoredModes();
        var ofs = startIndex;
        if (!OnlinePlayerListParser.TryParseEntryFlex(buffer, ref ofs, withName, ownPlayerId, out var parsed))
            return false;

        // Captured before insertion, so an id first seen in this update counts as an arrival.
        var wasKnown = _players.ContainsKey(parsed.Id);
        if (!_players.TryGetValue(parsed.Id, out var entry))
        {
            // A brief update for an unseen id creates a row whose Name stays empty until a named
            // update arrives.
            entry = new OnlinePlayerEntry { Id = parsed.Id };
            _players[parsed.Id] = entry;
        }

        // Brief updates omit the name; keep the known one in that case.
        if (withName)
            entry.Name = parsed.Name;
        entry.Level = parsed.Level;
        entry.Religion = parsed.Religion;
        entry.ReligionLevel = parsed.ReligionLevel;
        entry.GroupLeader = parsed.GroupLeader;
        entry.Dopel = parsed.Dopel;
        entry.Hidden = parsed.Hidden;
        entry.Special = parsed.Special;
        entry.ClanId = parsed.ClanId;
        entry.ClanRange = parsed.ClanRange;
        entry.ReligionStatus = parsed.ReligionStatus;
        entry.LangFlag = parsed.LangFlag;
        entry.TitleName = parsed.TitleName;
        entry.TitleColorBgr = parsed.TitleColorBgr;
        entry.Visible = parsed.Visible;
        // The mode is looked up again by name on every update, so a renamed row picks up the
        // relation stored for its new name.
        ApplyStoredMode(entry, ownPlayerId);
        ApplyClanMetadata(entry, clans);

        Resort();
        Changed?.Invoke();
        // Fires after Changed and only for a new id, after the full list has loaded, from a named
        // update, with a mode the relation book counts as stored.
        if (!wasKnown &&
            _initialListLoaded &&
            withName &&
            PlayerRelationBook.IsStoredMode(entry.Mode))
        {
            MarkedPlayerArrived?.Invoke(entry);
        }
        return true;
    }

    public bool Remove(string[] buffer)
    {
        // The id is read from index 1 and must be a nonzero number.
        if (buffer.Length < 2 || !uint.TryParse(buffer[1], out var id) || id == 0)
            return false;
        // An unknown id returns false without a resort or event.
        if (!_players.Remove(id))
            return false;
        Resort();
        Changed?.Invoke();
        return true;
    }

    public void SetLocation(uint playerId, uint locationId)
    {
        if (!_players.TryGetValue(playerId, out var entry))
            return;
        // Only the row is updated; neither Resort nor Changed runs.
        entry.CurrentLocation = locationId;
    }

    public void ApplyClanWarFlags(ClanRegistry clans)
    {
        // Changed is raised only when at least one row's war flag actually flips; the display
        // order is not rebuilt here.
        var changed = false;
        foreach (var entry in _players.Values)
        {
            var atWar = entry.ClanId > 0
                        && entry.ClanRange != 4 // Beside
                        && clans.IsClanAtWar((uint)entry.ClanId);
            if (entry.ClanWar == atWar)
                continue;
            entry.ClanWar = atWar;
            changed = true;
        }

        if (changed)
            Changed?.Invoke();
    }

    private void Resort()
    {
        // Rebuilt from all current keys and sorted by OnlinePlayerListSorter with the current mode
        // and staff setting.
        _sortedIds.Clear();
        _sortedIds.AddRange(_players.Keys);
        _sortedIds.Sort((a, b) => OnlinePlayerListSorter.Compare(
            _players[a],
            _players[b],
            SortMode,
            PrioritizeStaff));
    }
}
