/*
 * Parses one player row from a flat string array and reads each field at a fixed offset from a
 * start index, in the order of the field table below. TryParseFromPss needs 23 fields from the
 * start index, rejects rows whose caption is empty or "0", and converts every field leniently, so
 * numbers that do not parse become 0. GetMaxEntityCount estimates how many rows fit after two
 * leading fields. PercentFromDisplayStat turns a raw HP or MP display value into a percentage from
 * 0 to 100.
 */
using BeldeVex.Network;

namespace BeldeVex.Domain;

#pragma warning disable CA1024
/// <summary>Minimal player row for #pl list and related list packets — server TEntity export order.</summary>
public sealed class EntityBrief
{
    // TEntity.Export order after leading entity type (#pl builds as /0/c0/0/ then Export):
    //   0 Caption | 1 PersId | 2 AvatarID | 3 HP | 4 Level | 5 Religion | 6 ReligionLevel
    //   7 GroupLeader | 8 GroupLeaderID | 9 InWarID | 10 AvatarUpdateTime | 11 MP
    //   12 ClanID | 13 ClanRange | 14 CoordType | 15 DrawState | 16 Nation | 17 ReligionStatus
    //   18 Famil | 19 BossType | 20 WolfStatus
    //   21 TitleID | 22 PlayerType (24 fields with #pl leading entity type)
    public const int FieldsPerEntity = 23;

    /// <summary>Server: TPlayerList.SetInteger(Html_StatX, Round(100 * ET.Stat / (Stat_Level_Max+1))) with Stat_Level_Max=73.</summary>
    public const int DisplayStatMax = 74;

    /// <summary>
    /// Examples: 37 gives 100*37/74 = 50, 72 gives 97.3, rounded to 97, and 1 gives 1. Zero and
    /// negative values give 0.
    /// </summary>
    public static int PercentFromDisplayStat(int value)
    {
        if (value <= 0)
        {
            return 0;
        }

        // Values of 73 and above are clamped to 100 without dividing.
        if (value >= 73)
        {
            return 100;
        }

        var percent = (int)Math.Round(100.0 * value / DisplayStatMax, MidpointRounding.AwayFromZero);
        return Math.Min(100, percent);
    }

    private const int CaptionIndex = 0;
    private const int PersIdIndex = 1;
    private const int AvatarIndex = 2;
    private const int HpIndex = 3;
    private const int LevelIndex = 4;
    private const int ReligionIndex = 5;
    private const int ReligionLevelIndex = 6;
    private const int GroupLeaderIndex = 7;
    private const int GroupLeaderIdIndex = 8;
    private const int InWarIdIndex = 9;
    private const int AvatarTimeIndex = 10;
    private const int MpIndex = 11;
    private const int ClanIndex = 12;
    private const int ClanRangeIndex = 13;
    private const int DrawStateIndex = 15;
    private const int ReligionStatusIndex = 17;
    private const int FamilIndex = 18;
    private const int BossTypeIndex = 19;
    private const int WolfStatusIndex = 20;
    private const int TitleIndex = 21;

    public string Caption { get; set; } = "";
    /// <summary>
    /// Holds the raw identifier text only when it could be neither decrypted nor read as a plain
    /// number. In that case PersId is 0.
    /// </summary>
    public string PersIdToken { get; set; } = "";
    public string HonorTitle { get; set; } = "";

    public int PersId { get; set; }
    public bool IsFamil { get; set; }
    public uint AvatarId { get; set; }
    public uint AvatarUpdateTime { get; set; }
    public int Level { get; set; }
    public int Religion { get; set; }
    public int ReligionLevel { get; set; }
    public bool IsGroupLeader { get; set; }
    public uint GroupLeaderId { get; set; }
    public int InWarId { get; set; }
    public int ReligionStatus { get; set; }
    public int ClanId { get; set; }
    public int ClanRange { get; set; }
    public int DrawState { get; set; }
    public int BossType { get; set; }
    public int WolfStatus { get; set; }

    /// <summary>Display HP value (see <see cref="PercentFromDisplayStat"/>).</summary>
    public int DisplayHp { get; set; }

    /// <summary>Display MP value (see <see cref="PercentFromDisplayStat"/>).</summary>
    public int DisplayMp { get; set; }

    /// <summary>
    /// startIndex points at the caption field, not at the leading entity type. Returns null when
    /// fewer than 23 fields remain from there.
    /// </summary>
    public static EntityBrief? TryParseFromPss(string[] parts, int startIndex)
    {
        if (startIndex + FieldsPerEntity > parts.Length)
        {
            return null;
        }

        // The caption is cleaned before the empty and "0" checks, so a caption made only of spaces
        // or control markers is rejected.
        var caption = SanitizeField(parts[startIndex]);
        if (string.IsNullOrEmpty(caption) || caption == "0")
        {
            return null;
        }

        // Offsets follow the field table above. HP at 3 and MP at 11 are stored raw and need
        // PercentFromDisplayStat before display. Offsets 14, 16 and 22 are not read.
        var brief = new EntityBrief
        {
            Caption = caption,
            PersId = ParsePersId(parts, startIndex + 1, out var persIdToken),
            PersIdToken = persIdToken,
            IsFamil = ParseFamil(parts, startIndex + 18),
            AvatarId = ParseUInt(parts, startIndex + 2),
            AvatarUpdateTime = ParseUInt(parts, startIndex + 10),
            Level = ParseInt(parts, startIndex + 4),
            Religion = ParseInt(parts, startIndex + 5),
            ReligionLevel = ParseInt(parts, startIndex + 6),
            IsGroupLeader = ParseBool(parts, startIndex + 7),
            GroupLeaderId = ParseUInt(parts, startIndex + 8),
            InWarId = ParseInt(parts, startIndex + 9),
            ReligionStatus = ParseInt(parts, startIndex + 17),
            ClanId = ParseInt(parts, startIndex + 12),
            ClanRange = ParseInt(parts, startIndex + 13),
            DrawState = ParseInt(parts, startIndex + 15),
            BossType = ParseInt(parts, startIndex + 19),
            WolfStatus = ParseInt(parts, startIndex + 20),
            DisplayHp = ParseInt(parts, startIndex + 3),
            DisplayMp = ParseInt(parts, startIndex + 11)
        };

        if (startIndex + 21 < parts.Length)
        {
            // The honor title is the cleaned text of field 21.
            brief.HonorTitle = SanitizeField(parts[startIndex + 21]);
        }

        return brief;
    }

    /// <summary>
    /// Assumes two header fields before the rows. For example, 48 parts gives (48-2)/23 = 2.
    /// </summary>
    public static int GetMaxEntityCount(string[] parts)
    {
        if (parts.Length < 2)
        {
            return 0;
        }

        return Math.Max(0, (parts.Length - 2) / FieldsPerEntity);
    }

    private static int ParseInt(string[] parts, int index)
    {
        if (index >= parts.Length)
        {
            return 0;
        }

        return int.TryParse(parts[index], out var value) ? value : 0;
    }

    /// <summary>
    /// Decryption is tried first, then a plain integer. Failing both, the raw text goes to token
    /// and the id is 0. Empty or "0" gives 0 with an empty token.
    /// </summary>
    private static int ParsePersId(string[] parts, int index, out string token)
    {
        token = "";
        if (index >= parts.Length)
        {
            return 0;
        }

        var raw = SanitizeField(parts[index]);
        if (string.IsNullOrEmpty(raw) || raw == "0")
        {
            return 0;
        }

        var decrypted = PersIdCrypto.TryDecryptBase64(raw);
        if (decrypted is not null && int.TryParse(decrypted, out var cryptId))
        {
            return cryptId;
        }

        if (int.TryParse(raw, out var plainId))
        {
            return plainId;
        }

        token = raw;
        return 0;
    }

    /// <summary>
    /// Only "1" or "true" in any case counts as true. Surrounding spaces are trimmed first.
    /// </summary>
    private static bool ParseBool(string[] parts, int index)
    {
        if (index >= parts.Length)
        {
            return false;
        }

        var value = parts[index].Trim();
        return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the exact value 1 marks the row as Famil. Any other number, or text that does not
    /// parse, gives false.
    /// </summary>
    private static bool ParseFamil(string[] parts, int index)
    {
        if (index >= parts.Length)
        {
            return false;
        }

        return ParseUInt(parts, index) == 1;
    }

    private static uint ParseUInt(string[] parts, int index)
    {
        if (index >= parts.Length)
        {
            return 0;
        }

        return uint.TryParse(parts[index], out var value) ? value : 0;
    }

    /// <summary>
    /// Markers are replaced with spaces before trimming, so "Bob\n" becomes "Bob" and "A\rB"
    /// becomes "A B".
    /// </summary>
    private static string SanitizeField(string text)
    {
        // OleToStr may retain control markers inside nicknames.
        return text.Replace("\n", " ").Replace("\r", " ").Replace('\x01', ' ').Trim();
    }

}
#pragma warning restore CA1024
