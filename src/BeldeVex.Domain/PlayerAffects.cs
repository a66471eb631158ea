/*
 * Tracks the player's active effects by id. It keeps insertion order for display and counts
 * remaining seconds down locally between server updates. AddOrUpdate, Remove and DecRemaining
 * change the dictionary and the order list together and raise Changed when something differs.
 * CopyVisible hands out the newest entries by appearance order, and every id-taking method ignores
 * id 0.
 */
namespace BeldeVex.Domain;

public sealed class PlayerAffect
{
    public uint Id { get; }
    public uint AppearOrder { get; }
    public string Level { get; set; }
    public int RemainingSeconds { get; set; }
    /// <summary>
    /// Duration at the last refresh, reset by ApplyDuration; it is -1 after a negative duration.
    /// </summary>
    public int InitialRemainingSeconds { get; set; }

    public PlayerAffect(uint id, uint appearOrder, string level, int remainingSeconds)
    {
        Id = id;
        AppearOrder = appearOrder;
        Level = level;
        RemainingSeconds = remainingSeconds;
        InitialRemainingSeconds = remainingSeconds;
    }
}

public sealed class PlayerAffectList
{
    public const int SecondsPerServerTick = 2;
    public const int DurationRefreshSlackSeconds = 2;

    /// <summary>
    /// _byId and _order hold the same objects and must be changed together.
    /// </summary>
    private readonly Dictionary<uint, PlayerAffect> _byId = [];
    private readonly List<PlayerAffect> _order = [];
    /// <summary>
    /// Scratch list that CopyVisible reuses across calls.
    /// </summary>
    private readonly List<PlayerAffect> _visibleBuffer = [];
    /// <summary>
    /// Last issued appearance number. The first affect gets 1, and Reset restarts the numbering.
    /// </summary>
    private uint _nextAppearOrder;

    public int Count => _order.Count;
    public bool Contains(uint id) => id != 0 && _byId.ContainsKey(id);

    public event Action? Changed;

    public void Reset()
    {
        _byId.Clear();
        _order.Clear();
        _nextAppearOrder = 0;
        Changed?.Invoke();
    }

    public void AddOrUpdate(uint id, string level, int remainingSeconds)
    {
        if (id == 0)
            return;

        var normalizedLevel = NormalizeLevel(level);
        if (_byId.TryGetValue(id, out var affect))
        {
            // On an update, Changed fires only if the level or either duration actually moved.
            var oldLevel = affect.Level;
            var oldRemaining = affect.RemainingSeconds;
            var oldInitial = affect.InitialRemainingSeconds;
            affect.Level = normalizedLevel;
            ApplyDuration(affect, remainingSeconds);
            if (oldLevel != affect.Level || oldRemaining != affect.RemainingSeconds || oldInitial != affect.InitialRemainingSeconds)
                Changed?.Invoke();
            return;
        }

        // A new or re-added id gets a fresh, larger appearance number.
        _nextAppearOrder++;
        var newAffect = new PlayerAffect(id, _nextAppearOrder, normalizedLevel, remainingSeconds);
        _byId[id] = newAffect;
        _order.Add(newAffect);
        Changed?.Invoke();
    }

    public void Remove(uint id)
    {
        if (id == 0 || !_byId.Remove(id, out var affect))
            return;
        _order.Remove(affect);
        Changed?.Invoke();
    }

    /// <summary>
    /// Counts each positive remaining time down by deltaSeconds, stopping at 0, and leaves zero or
    /// negative times alone. For example, 3 counted down by 2 and then 2 gives 1 and then 0.
    /// Changed fires at most once per call.
    /// </summary>
    public bool DecRemaining(int deltaSeconds)
    {
        if (deltaSeconds <= 0 || _order.Count == 0)
            return false;

        var changed = false;
        for (var i = 0; i < _order.Count; i++)
        {
            var affect = _order[i];
            if (affect.RemainingSeconds <= 0)
                continue;
            affect.RemainingSeconds = affect.RemainingSeconds <= deltaSeconds ? 0 : affect.RemainingSeconds - deltaSeconds;
            changed = true;
        }
        if (changed)
            Changed?.Invoke();
        return changed;
    }

    /// <summary>
    /// Fills buffer with the last maxCount affects by appearance order, oldest first, so 5 affects
    /// with maxCount 3 yield orders 3, 4 and 5. The entries are the live objects, not copies.
    /// </summary>
    public void CopyVisible(List<PlayerAffect> buffer, int maxCount)
    {
        buffer.Clear();
        if (maxCount <= 0 || _order.Count == 0)
            return;

        _visibleBuffer.Clear();
        _visibleBuffer.AddRange(_order);
        _visibleBuffer.Sort(static (a, b) => a.AppearOrder.CompareTo(b.AppearOrder));
        var start = Math.Max(0, _visibleBuffer.Count - maxCount);
        for (var i = start; i < _visibleBuffer.Count; i++)
            buffer.Add(_visibleBuffer[i]);
    }

    /// <summary>
    /// Blank text, or a number at or below zero, becomes empty. Anything else is trimmed, so " 3 "
    /// becomes "3" and "II" stays as it is.
    /// </summary>
    private static string NormalizeLevel(string? level)
    {
        if (string.IsNullOrWhiteSpace(level))
            return "";
        return int.TryParse(level, out var numericLevel) && numericLevel <= 0
            ? ""
            : level.Trim();
    }

    private static void ApplyDuration(PlayerAffect affect, int remainingSeconds)
    {
        if (remainingSeconds < 0)
        {
            affect.InitialRemainingSeconds = -1;
            affect.RemainingSeconds = remainingSeconds;
            return;
        }

        // A duration that grows by more than the slack counts as a refresh and resets the initial
        // value. At 10 seconds remaining, 12 keeps it and 13 resets it to 13. A zero or negative
        // initial value is always replaced.
        if (affect.InitialRemainingSeconds <= 0)
            affect.InitialRemainingSeconds = remainingSeconds;
        else if (remainingSeconds > affect.RemainingSeconds + DurationRefreshSlackSeconds)
            affect.InitialRemainingSeconds = remainingSeconds;

        affect.RemainingSeconds = remainingSeconds;
    }
}
