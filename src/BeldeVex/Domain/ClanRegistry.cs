/*
 * Keeps per-clan data keyed by id, filled from clan-index and wars packets that arrive as string
 * arrays. ReadInfo creates or updates entries and takes the short name and alliance tag from a
 * leading "[TAG]" in the full name. It raises ClanImageChanged for each clan whose image time
 * differs, then raises Changed once. ReadWars and UpdateClanWar set the InWar flag and raise
 * Changed only when some flag flips. Reset clears all entries without raising any event.
 */
namespace BeldeVex.Domain;

public sealed class ClanRegistry
{
    private readonly Dictionary<uint, ClanEntry> _clans = new();

    public event Action? Changed;

    /// <summary>Raised when a clan's image update time changes.</summary>
    public event Action<uint>? ClanImageChanged;

    public void Reset()
    {
        _clans.Clear();
    }

    public bool TryGet(uint clanId, out ClanEntry entry) =>
        _clans.TryGetValue(clanId, out entry);

    /// <summary>
    /// Falls back to the formatted clan id when the clan is unknown or its short name is empty.
    /// </summary>
    public string GetDisplayName(uint clanId)
    {
        if (clanId == 0)
        {
            return "";
        }

        return _clans.TryGetValue(clanId, out var entry) && !string.IsNullOrEmpty(entry.ShortName)
            ? entry.ShortName
            : ClanNames.Format((int)clanId);
    }

    public uint GetImageUpdateTime(uint clanId) =>
        _clans.TryGetValue(clanId, out var entry) ? entry.ImageUpdateTime : 0;

    /// <summary>Clan index: id, updateTime, fullName.</summary>
    public void ReadInfo(string[] buffer)
    {
        // buffer[1] holds the record count, and the records start at index 2.
        if (buffer.Length < 2 || !int.TryParse(buffer[1], out var count))
        {
            return;
        }

        // The stride is inferred from the buffer size and is at least 3. With 2 clans, an 8-field
        // buffer gives (8-2)/2 = 3, and a 10-field buffer gives 4, with the fourth field of each
        // record ignored. A zero or negative count runs no records but still raises Changed.
        var stride = count == 0 ? 3 : Math.Max(3, (buffer.Length - 2) / count);
        if (buffer.Length < 2 + stride * count)
        {
            return;
        }

        for (var i = 0; i < count; i++)
        {
            var baseIdx = 2 + i * stride;
            // Records whose id is zero or not a number are skipped.
            if (!uint.TryParse(buffer[baseIdx], out var id) || id == 0)
            {
                continue;
            }

            uint imageUpdateTime = 0;
            if (!uint.TryParse(buffer[baseIdx + 1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out imageUpdateTime))
            {
                imageUpdateTime = 0;
            }
            var fullName = buffer.Length > baseIdx + 2 ? buffer[baseIdx + 2] : "";
            var entry = _clans.TryGetValue(id, out var existing) ? existing : new ClanEntry { Id = id };
            // A new entry starts with time 0, so a new clan raises ClanImageChanged only when its
            // image time is nonzero.
            var imageChanged = entry.ImageUpdateTime != imageUpdateTime;
            entry.ImageUpdateTime = imageUpdateTime;
            entry.FullName = fullName;
            // Examples: "[AB]Wolves" gives ShortName "Wolves" and AllyTag "AB". "[]Wolves" gives
            // an empty tag with AllianceKnown true, so IsInAlliance returns false. "Wolves" leaves
            // AllianceKnown false, so IsInAlliance returns null.
            entry.ShortName = StripAllyPrefix(fullName);
            entry.AllianceKnown = TryReadAllyTag(fullName, out var allyTag);
            entry.AllyTag = entry.AllianceKnown ? allyTag : "";
            _clans[id] = entry;
            if (imageChanged)
            {
                ClanImageChanged?.Invoke(id);
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Updates in-war flag; fires <see cref="Changed"/> only when the flag actually flips.</summary>
    public void UpdateClanWar(uint clanId, bool inWar)
    {
        // Unknown clan ids are ignored and no entry is created for them.
        if (!_clans.TryGetValue(clanId, out var entry))
        {
            return;
        }

        if (entry.InWar == inWar)
        {
            return;
        }

        entry.InWar = inWar;
        Changed?.Invoke();
    }

    public bool IsClanAtWar(uint clanId) =>
        clanId != 0 && _clans.TryGetValue(clanId, out var entry) && entry.InWar;

    /// <summary>Clanmate alliance from <c>[TAG]</c> prefix; null while the clan's alliance is unknown.</summary>
    public bool? IsInAlliance(uint clanId)
    {
        if (clanId == 0 || !_clans.TryGetValue(clanId, out var entry) || !entry.AllianceKnown)
        {
            return null;
        }

        return entry.AllyTag.Length > 0;
    }

    /// <summary>Wars list: type, clan short or full name.</summary>
    public void ReadWars(string[] buffer)
    {
        // Each war record is 5 fields starting at index 2. Its first field is the war type and its
        // second is a clan name. Only type 2 counts. For example, war 1 reads its type at 7 and
        // its name at 8.
        if (buffer.Length < 2 || !int.TryParse(buffer[1], out var warCount) || warCount < 0)
        {
            return;
        }

        var warClanNames = new HashSet<string>(StringComparer.Ordinal);
        for (var warIndex = 0; warIndex < warCount; warIndex++)
        {
            var warBase = 2 + warIndex * 5;
            // Parsing stops at the first record too short to hold a name.
            if (warBase + 1 >= buffer.Length)
            {
                break;
            }

            if (!int.TryParse(buffer[warBase], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var warType) || warType != 2)
            {
                continue;
            }

            var name = buffer[warBase + 1];
            if (!string.IsNullOrEmpty(name))
            {
                warClanNames.Add(name);
            }
        }

        var changed = false;
        // Every known clan is recomputed, so clans missing from the list lose their InWar flag,
        // including flags set by UpdateClanWar. Names are compared ordinally against both the
        // short and the full name.
        foreach (var entry in _clans.Values)
        {
            var shouldBeInWar = warClanNames.Count > 0 &&
                                (warClanNames.Contains(entry.ShortName) || warClanNames.Contains(entry.FullName));
            if (entry.InWar != shouldBeInWar)
            {
                entry.InWar = shouldBeInWar;
                changed = true;
            }
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A tag needs '[' as the first character and a ']' after it. The tag text between them is
    /// trimmed.
    /// </summary>
    private static bool TryReadAllyTag(string fullName, out string tag)
    {
        tag = "";
        if (string.IsNullOrEmpty(fullName) || fullName[0] != '[')
        {
            return false;
        }

        var close = fullName.IndexOf(']');
        if (close < 1)
        {
            return false;
        }

        tag = fullName.Substring(1, close - 1).Trim();
        return true;
    }

    /// <summary>
    /// The remainder is not trimmed, so "[AB] Wolves" gives " Wolves". A name with nothing after
    /// ']', such as "[AB]", is returned unchanged.
    /// </summary>
    private static string StripAllyPrefix(string fullName)
    {
        if (string.IsNullOrEmpty(fullName) || fullName[0] != '[')
        {
            return fullName;
        }

        var close = fullName.IndexOf(']');
        if (close < 0 || close + 1 >= fullName.Length)
        {
            return fullName;
        }

        return fullName.Substring(close + 1);
    }
}

/// <summary>
/// A mutable record, so ReadInfo, ReadWars and UpdateClanWar change the stored instance in place.
/// </summary>
public sealed class ClanEntry
{
    public uint Id { get; init; }
    public string FullName { get; set; } = "";
    public string ShortName { get; set; } = "";
    public uint ImageUpdateTime { get; set; }
    public string AllyTag { get; set; } = "";
    public bool InWar { get; set; }
    public bool AllianceKnown { get; set; }
}
