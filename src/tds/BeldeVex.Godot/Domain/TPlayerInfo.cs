/*
 * Keeps the current player's state and updates it from four server packets already split into
 * fields. ReadPlayerInfo reads the profile, ReadServerStats a versioned stats packet,
 * ReadPlayerHMEG hp and mp, and ReadPlayerExp experience. Once a stats packet succeeds,
 * StatsFromServer stays true, the stat totals drive MaxHp, MaxMp and MaxWeight, and later profile
 * packets leave MaxWeight alone. Unparsable numbers become 0, and each reader returns false when
 * the buffer is too short.
 */
using BeldeVex.Network;
using BeldeVex.Protocol;

namespace BeldeVex.Domain;

public sealed class TPlayerInfo
{
    private const int StiMinimumFieldCount  = 44;
    private const int IdIndex               = 1;
    private const int NameIndex             = 2;
    private const int AvatarIndex           = 3;
    private const int AvatarTimeIndex       = 4;
    private const int RaceIndex             = 5;
    private const int SpecialIndex          = 6;
    private const int ClanIndex             = 7;
    private const int ClanRangeIndex        = 8;
    private const int IntIndex              = 11;
    private const int ConIndex              = 12;
    private const int StrIndex              = 13;
    private const int DexIndex              = 14;
    private const int GuildStatsStartIndex  = 15;
    private const int GuildStatsCount       = 17;
    private const int TitleIndex            = 41;
    private const int WolfStatusIndex       = 40;
    private const int SexIndex              = 38;
    private const int MaxWeightIndex        = 36;
    private const int ItemRestartTimeIndex  = 34;
    private const int AesKeyMaterialIndex   = 43;

    /// <summary>
    /// Set the first time a stats packet carries an unsupported version and never cleared. As a
    /// result, that version is reported to the caller only once per instance.
    /// </summary>
    private bool _stsUnknownVerLogged;
    public int ID { get; set; }
    public string Name { get; set; } = "";
    public uint AvatarId { get; set; }
    public uint AvatarUpdateTime { get; set; }
    public int Level { get; set; }
    public long Experience { get; set; }
    public long ReligionExperience { get; set; }
    public int Hp { get; set; }
    public int Mp { get; set; }
    public int MaxHp { get; set; }
    public int MaxMp { get; set; }
    public int Int { get; set; }
    public int Con { get; set; }
    public int Str { get; set; }
    public int Dex { get; set; }
    public int Race { get; set; }
    public int Religion { get; set; }
    public int ReligionLevel { get; set; }
    public int ReligionStatus { get; set; }
    public int ClanID { get; set; }
    public int Special { get; set; }
    public int ClanRange { get; set; }
    public uint Sex { get; set; }
    public uint MaxWeight { get; set; }

    /// <summary>Group leader id (0 = not in group).</summary>
    public uint GroupLeaderId { get; set; }

    /// <summary>Игрок сам является лидером группы.</summary>
    public bool IsGroupLeader { get; set; }

    /// <summary>
    /// Derived only from GroupLeaderId. IsGroupLeader is a separate flag that none of these readers
    /// sets.
    /// </summary>
    public bool InGroup => GroupLeaderId != 0;

    /// <summary>Guild stats preview.</summary>
    public int[] GuildStats { get; } = new int[17];

    public string Title { get; set; } = "";

    public int WolfStatus { get; set; }

    public int DrawState { get; set; }

    public int ProtectTargetId { get; set; }

    public int ProtectedById { get; set; }

    public uint ItemRestartTime { get; set; }

    /// <summary>Stats from the <c>STS</c> packet.</summary>
    public ServerStatSnapshot ServerStats { get; } = new();

    /// <summary>
    /// Becomes true after the first accepted stats packet and is not reset anywhere in this class.
    /// </summary>
    public bool StatsFromServer { get; private set; }

    public TPlayerInfo()
    {
    }

    /// <summary>
    /// Parse 'IP'/'SP' command.
    /// </summary>
    public bool ReadPlayerInfo(string[] buffer)
    {
        // At least 44 fields are required, so every later length test in this method holds and
        // fields 1–43 are all available. Fields 9, 10, 32, 33, 35, 37, 39 and 42 are not used.
        if (buffer.Length <= AesKeyMaterialIndex)
            return false;

        ID              = ParseInt(buffer[1]);
        Name            = buffer[2];
        AvatarId        = ParseUInt(buffer[3]);
        AvatarUpdateTime = ParseUInt(buffer[4]);
        Race            = ParseInt(buffer[5]);
        if (buffer.Length > 6)
            Special = ParseInt(buffer[6]);
        ClanID          = ParseInt(buffer[7]);
        ClanRange       = ParseInt(buffer[8]);

        if (buffer.Length > 38)
            Sex = ParseUInt(buffer[38]);
        // После STS не затираем.
        if (!StatsFromServer && buffer.Length > 36)
            MaxWeight = ParseUInt(buffer[36]);

        Title = buffer.Length > 41 ? buffer[41] : "";

        if (buffer.Length > 40)
            WolfStatus = ParseInt(buffer[40]);

        if (buffer.Length > 34)
            ItemRestartTime = ParseUInt(buffer[34]);

        // Field 43 is handed to PersIdCrypto.SetKeyMaterial on every accepted profile packet.
        if (buffer.Length > 43)
            PersIdCrypto.SetKeyMaterial(buffer[43]);

        if (buffer.Length > 14)
        {
            Int  = ParseInt(buffer[11]);
            Con  = ParseInt(buffer[12]);
            Str  = ParseInt(buffer[13]);
            Dex  = ParseInt(buffer[14]);
        }

        // Fields 15–31 fill the fixed 17-slot GuildStats array in place. The array instance itself
        // never changes.
        for (var k = 0; k < 17; k++)
        {
            var idx = 15 + k;
            GuildStats[k] = idx < buffer.Length ? ParseInt(buffer[idx]) : 0;
        }

        return true;
    }

    /// <summary><c>STS</c> packet.</summary>
    public bool ReadServerStats(string[] buffer, out int unknownVersion)
    {
        // -1 means there is nothing to report. The out value carries the version only on the first
        // rejected packet.
        unknownVersion = -1;
        if (buffer.Length < 3)
            return false;

        var ver = ParseInt(buffer[1]);
        // Only layout version 3 is accepted. Any other version returns false before ServerStats is
        // touched.
        if (ver != 3)
        {
            if (!_stsUnknownVerLogged)
            {
                _stsUnknownVerLogged = true;
                unknownVersion       = ver;
            }
            return false;
        }

        // If replacing the snapshot fails, StatsFromServer and the maximum values are left as they
        // were.
        if (!ServerStats.TryReplaceFromPacket(buffer, out _))
            return false;

        StatsFromServer = true;
        ApplyServerPoolTotals();
        return true;
    }

    /// <summary>Max pools and max weight from <c>STS</c> totals.</summary>
    private void ApplyServerPoolTotals()
    {
        // Stats 11 and 12 set MaxHp and MaxMp. Stat 19 updates MaxWeight only when it is present,
        // with negative totals clamped to 0; otherwise the earlier value stays.
        MaxHp = NormalizeMaxPool(ServerStats.Get(11));
        MaxMp = NormalizeMaxPool(ServerStats.Get(12));
        if (ServerStats.Has(19))
        {
            var wt = ServerStats.Get(19).Total;
            MaxWeight = wt < 0 ? 0u : (uint)wt;
        }
    }

    private static int NormalizeMaxPool(ServerStatVals stat)
    {
        // Undefined or non-positive totals become 1, so this path never sets a pool maximum below
        // 1. A total of 0 gives 1, and 250 stays 250.
        var total = stat.Defined ? stat.Total : 1;
        return total > 0 ? total : 1;
    }

    /// <summary><c>HMEG</c> packet: hp, mp.</summary>
    public bool ReadPlayerHMEG(string[] buffer)
    {
        // Needs at least three fields: hp in field 1 and mp in field 2. The current values are not
        // clamped against MaxHp or MaxMp.
        if (buffer.Length < 3)
            return false;

        Hp = ParseInt(buffer[1]);
        Mp = ParseInt(buffer[2]);
        return true;
    }

    /// <summary><c>EXP</c> packet: experience, religion experience, level, religion, religion level.</summary>
    public bool ReadPlayerExp(string[] buffer)
    {
        if (buffer.Length < 3)
            return false;

        Experience       = ParseLong(buffer[1]);
        ReligionExperience = ParseLong(buffer[2]);
        // Level and religion need at least 5 fields, and religion level needs at least 6. With 3
        // or 4 fields those values keep their old contents. Example: a religion level of -2 is
        // stored as 0.
        if (buffer.Length > 4)
        {
            Level = ParseInt(buffer[3]);
            var rel = ParseInt(buffer[4]);
            // Non-positive values mean "none".
            Religion = rel > 0 ? rel : 0;
            if (buffer.Length > 5)
            {
                var relLev = ParseInt(buffer[5]);
                ReligionLevel = relLev > 0 ? relLev : 0;
            }
        }
        return true;
    }

    private static int ParseInt(string value) =>
        int.TryParse(value, out var result) ? result : 0;

    private static uint ParseUInt(string value) =>
        uint.TryParse(value, out var result) ? result : 0;

    private static long ParseLong(string value) =>
        long.TryParse(value, out var result) ? result : 0;
}
