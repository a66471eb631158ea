/*
 * Models the mission list of a bulletin board location. TryApplyPacket accepts only location type
 * 37. It reads the available count and gold cost, rebuilds the missions from nine-word groups,
 * then opens the board and raises Changed. Reset always raises Changed, while Close and MarkFailed
 * raise it only when they actually change state.
 */
namespace BeldeVex.Domain;

public sealed class BulletinMission(
    int id,
    string name,
    string shortInfo,
    int goal,
    int complexity,
    string info,
    string target,
    string prize,
    int status)
{
    public const int GoalDelivery = 0;
    public const int GoalBounty = 1;
    public const int GoalCollect = 2;
    public const int GoalItemHunt = 3;
    public const int StatusNone = 0;
    public const int StatusTaken = 1;
    public const int StatusDone = 2;
    public const int StatusTakenDone = 3;
    public const int StatusFailed = 4;

    public int Id { get; } = id;
    public string Name { get; } = name;
    public string ShortInfo { get; } = shortInfo;
    public int Goal { get; } = goal;
    public int Complexity { get; } = complexity;
    public string Info { get; } = info;
    public string Target { get; } = target;
    public string Prize { get; } = prize;
    /// <summary>
    /// Status is writable inside the assembly so the board can mark a mission failed in place.
    /// </summary>
    public int Status { get; internal set; } = status;
}

public sealed class BulletinBoardState
{
    public const int LocationType = 37;
    public const int RewardRandom = 0;
    public const int RewardGold = 1;
    public const int RewardExperience = 2;

    private readonly List<BulletinMission> _missions = new();
    private bool _isOpen;
    private int _availableCount;
    private int _goldCost;
    private string _locationName = "";

    public bool IsOpen => _isOpen;
    public int AvailableCount => _availableCount;
    public int GoldCost => _goldCost;
    public string LocationName => _locationName;
    public IReadOnlyList<BulletinMission> Missions => _missions;
    /// <summary>
    /// Entries whose id is 0 or negative do not count as offers.
    /// </summary>
    public bool HasOffers
    {
        get
        {
            foreach (var mission in _missions)
                if (mission.Id > 0)
                    return true;
            return false;
        }
    }

    public event Action? Changed;

    public void Reset()
    {
        _isOpen = false;
        _missions.Clear();
        _availableCount = 0;
        _goldCost = 0;
        _locationName = "";
        RaiseChanged();
    }

    public void Close()
    {
        if (!_isOpen)
            return;
        _isOpen = false;
        RaiseChanged();
    }

    public BulletinMission? Find(int id)
    {
        foreach (var mission in _missions)
            if (mission.Id == id)
                return mission;
        return null;
    }

    public void MarkFailed(int id)
    {
        var mission = Find(id);
        // Only a mission in status 1 (StatusTaken) can move to 4 (StatusFailed). An unknown id is
        // ignored silently.
        if (mission is null || mission.Status != 1)
            return;
        mission.Status = 4;
        RaiseChanged();
    }

    public bool TryApplyPacket(string[] buffer, int locType, string locationName)
    {
        if (locType != LocationType || buffer.Length < 3)
            return false;

        // The previous mission list is discarded entirely, so each accepted packet replaces the
        // whole board.
        _availableCount = ParseInt(buffer[1]);
        _goldCost = ParseInt(buffer[2]);
        _locationName = locationName ?? "";
        _missions.Clear();
        // Nine-word groups start at index 3, and a trailing partial group is dropped. For example,
        // a 22-word buffer yields missions from words 3–11 and 12–20, and word 21 is ignored.
        for (var i = 3; i + 8 < buffer.Length; i += 9)
        {
            _missions.Add(new BulletinMission(
                ParseInt(buffer[i]),
                Clean(buffer[i + 1]),
                Clean(buffer[i + 2]),
                ParseInt(buffer[i + 3]),
                ParseInt(buffer[i + 4]),
                Clean(buffer[i + 5]),
                Clean(buffer[i + 6]),
                Clean(buffer[i + 7]),
                ParseInt(buffer[i + 8])));
        }

        _isOpen = true;
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Empty or unparsable words become 0. Parsing uses the invariant culture.
    /// </summary>
    private static int ParseInt(string value)
        => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

    /// <summary>
    /// Converts CRLF and lone CR line breaks to LF. Null becomes an empty string.
    /// </summary>
    private static string Clean(string value)
        => (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

    private void RaiseChanged() => Changed?.Invoke();
}
