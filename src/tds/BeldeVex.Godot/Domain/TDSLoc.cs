/*
 * Holds one location parsed from a server packet that is already split into string fields: id,
 * name, six exit ids, coordinates, type, rectangle flag, and an image time in the full layout.
 * ReadLocPacket picks the full or short layout by field count, and both readers share
 * ParseCommonFields for fields 1–11. GetExit, CanMove, GetExitId, GetNeighborLocationIds and
 * FormatExits all read the same six-slot Exits list. CopyFrom duplicates another instance without
 * sharing its list, and unparsable numbers become 0 instead of failing.
 */
using BeldeVex.Autoload;
using BeldeVex.Protocol;

namespace BeldeVex.Domain;

/// <summary>Full/short location payload from 'L' and 'LOC' commands.</summary>
public sealed class TDSLoc
{
    private const int MinimumFullFieldCount  = 25;
    private const int MinimumShortFieldCount = 17;
    private const int IdIndex                = 1;
    private const int NameIndex              = 2;
    private const int ExitBaseIndex          = 3;
    private const int ExitCount              = 6;
    private const int XIndex                 = 9;
    private const int YIndex                 = 10;
    private const int ZIndex                 = 11;
    private const int FullLocTypeIndex       = 15;
    private const int FullRectangleIndex     = 21;
    private const int FullRegionIndex        = 25;
    private const int FullKeyIdIndex         = 26;
    private const int FullImageTimeIndex     = 23;
    private const int ShortLocTypeIndex      = 12;
    private const int ShortRectangleIndex    = 13;
    private const int ShortRegionIndex       = 17;
    private const int ShortKeyIdIndex        = 18;

    public int    ID       { get; set; }
    public string Name     { get; set; } = "";
    public int    RegionID { get; set; }

    /// <summary>
    /// Holds six entries after any read, in the order up, down, forward, back, left, right. An
    /// entry of 0 means no exit.
    /// </summary>
    public List<int> Exits { get; } = new();

    public int      X             { get; set; }
    public int      Y             { get; set; }
    public int      Z             { get; set; }
    public int      LocType       { get; set; }
    public bool     Rectangle     { get; set; }
    public uint     ImageTime     { get; set; }
    public int      KeyID         { get; set; }

    public bool ReadLocPacket(string[] buffer)
    {
        // Field 0 is not read. A buffer of 25 or more fields uses the full layout, 17–24 fields
        // use the short one, and fewer return false. For example, 20 fields go to ReadShortInfo.
        if (buffer.Length >= 25)
            return ReadInfo(buffer);
        if (buffer.Length >= 17)
            return ReadShortInfo(buffer);
        return false;
    }

    /// <summary>
    /// When called directly, the buffer needs at least 24 fields, because index 23 is read without
    /// a check. RegionID and KeyID fall back to 0 when fields 25 and 26 are absent.
    /// </summary>
    public bool ReadInfo(string[] buffer)
    {
        ParseCommonFields(buffer);
        LocType   = ParseInt(buffer[15]);
        Rectangle = ParseBool(buffer[21]);
        ImageTime = ParseUInt(buffer[23]);
        RegionID  = buffer.Length > 25 ? ParseInt(buffer[25]) : 0;
        KeyID     = buffer.Length > 26 ? ParseInt(buffer[26]) : 0;
        return true;
    }

    /// <summary>
    /// When called directly, the buffer needs at least 14 fields. ImageTime is reset to 0 because
    /// the short layout does not carry it.
    /// </summary>
    public bool ReadShortInfo(string[] buffer)
    {
        ParseCommonFields(buffer);
        LocType   = ParseInt(buffer[12]);
        Rectangle = ParseBool(buffer[13]);
        ImageTime = 0;
        RegionID  = buffer.Length > 17 ? ParseInt(buffer[17]) : 0;
        KeyID     = buffer.Length > 18 ? ParseInt(buffer[18]) : 0;
        return true;
    }

    private void ParseCommonFields(string[] buffer)
    {
        ID = ParseInt(buffer[1]);
        Name = buffer.Length > 2 ? buffer[2] : "";
        // Cleared first so that a repeated read replaces the exits rather than appending to them.
        // Fields 3–8 fill the six slots, and a missing or non-numeric field yields 0.
        Exits.Clear();
        for (var exitIndex = 0; exitIndex < ExitCount; exitIndex++)
        {
            var field = ExitBaseIndex + exitIndex;
            Exits.Add(field < buffer.Length && int.TryParse(buffer[field], out var ex) ? ex : 0);
        }

        X = ParseInt(buffer[9]);
        Y = ParseInt(buffer[10]);
        Z = ParseInt(buffer[11]);
    }

    public int GetExit(int direct)
    {
        // A direction outside the list returns 0, the same value as no exit.
        if (direct < 0 || direct >= Exits.Count)
            return 0;
        return Exits[direct];
    }

    /// <summary>Список выходов: локализованное направление и <c>→id</c>.</summary>
    /// <remarks>Порядок: 0 вверх, 1 вниз, 2 вперёд, 3 назад, 4 лево, 5 право.</remarks>
    public string FormatExits()
    {
        var parts = new List<string>();
        // Only as many slots as there are labels are listed. Example: exits [0, 12, 0, 0, 7, 0]
        // give the translated down label with →12 and the left label with →7, joined by ", ". All
        // zeros give the translated LOC_EXITS_NONE text.
        var n = Math.Min(Exits.Count, ExitLabelKeys.Length);
        for (var i = 0; i < n; i++)
        {
            var id = Exits[i];
            if (id == 0)
                continue;
            parts.Add($"{GameLocale.Tr(ExitLabelKeys[i])}→{id}");
        }

        return parts.Count > 0 ? string.Join(", ", parts) : GameLocale.Tr("LOC_EXITS_NONE");
    }

    private static readonly string[] ExitLabelKeys =
    [
        "LOC_EXIT_UP",
        "LOC_EXIT_DOWN",
        "LOC_EXIT_FORWARD",
        "LOC_EXIT_BACK",
        "LOC_EXIT_LEFT",
        "LOC_EXIT_RIGHT"
    ];

    /// <summary>
    /// The enum is cast straight to the slot index, so MoveDirection values must match the exit
    /// order in Exits.
    /// </summary>
    public bool CanMove(MoveDirection direct) => GetExit((int)direct) != 0;

    public int GetExitId(MoveDirection direct) => GetExit((int)direct);

    /// <summary>ID всех смежных локаций (в порядке выходов).</summary>
    public IEnumerable<int> GetNeighborLocationIds()
    {
        // Only positive ids are yielded, while CanMove accepts any non-zero id. The list is read
        // lazily, so a reload during enumeration yields the new values.
        for (var d = 0; d < Exits.Count; d++)
        {
            if (Exits[d] > 0)
                yield return Exits[d];
        }
    }

    public void CopyFrom(TDSLoc other)
    {
        ID          = other.ID;
        Name        = other.Name;
        RegionID    = other.RegionID;
        X           = other.X;
        Y           = other.Y;
        Z           = other.Z;
        LocType     = other.LocType;
        Rectangle   = other.Rectangle;
        ImageTime   = other.ImageTime;
        KeyID       = other.KeyID;
        // The contents are copied into this instance's own list, so later changes to other do not
        // show here.
        Exits.Clear();
        Exits.AddRange(other.Exits);
    }

    private static int ParseInt(string value) =>
        int.TryParse(value, out var result) ? result : 0;

    private static uint ParseUInt(string value) =>
        uint.TryParse(value, out var result) ? result : 0;

    /// <summary>
    /// Returns false for null, blank, "false" in any case, or exactly "0". Anything else, such as
    /// "1", "2" or "yes", is true.
    /// </summary>
    private static bool ParseBool(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !value.Equals("false", StringComparison.OrdinalIgnoreCase) &&
        !value.Equals("0", StringComparison.Ordinal);
}
