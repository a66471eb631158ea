/*
 * Turns a split online-player-list packet into entries. Entries start at index 2, and for List
 * packets index 1 holds the entry count. A caller first picks a width per entry, either with
 * TryReadCount from the declared count or with TryReadListExLayout from the payload length alone.
 * It then walks the entries with TryParseEntry or TryParseEntryFlex, moving one shared index
 * forward. Trailing empty fields are trimmed before any size math, and numeric reads are
 * bounds-checked and invariant-culture, so short or malformed entries make the Try methods return
 * false.
 */
using System.Globalization;

namespace BeldeVex.Domain;

public static class OnlinePlayerListParser
{
    /// <summary>
    /// Without a name, an entry is id, level, religion, religion level, state, clan id, clan range,
    /// religion status, language flag, title and title color (11 fields). The named layout adds the
    /// name after id and a special value after state (13 fields).
    /// </summary>
    public const int FieldsWithoutName = 11;
    public const int FieldsWithName = 13;

    /// <summary>
    /// Candidate widths are tried in this order. TryReadListExLayout skips the 13 here because it
    /// has already tested it.
    /// </summary>
    private static readonly int[] WithNameFieldSizes = { 13, 14, 15, 12, 11 };
    private static readonly int[] WithoutNameFieldSizes = { 8, 9, 10, 11, 12 };

    /// <summary>
    /// Infers the ListEx entry width from the trimmed payload length alone and ignores buffer[1].
    /// It uses 13 if that divides evenly, otherwise the first of 14, 15, 12 and 11 that does.
    /// Example: 28 payload fields gives 28 % 13 = 2 but 28 % 14 = 0, so width 14 and 2 entries.
    /// </summary>
    public static bool TryReadListExLayout(string[] buffer, out int fieldSize, out int entryCount)
    {
        fieldSize = FieldsWithName;
        entryCount = 0;
        if (buffer.Length < 2)
            return false;

        var payloadEnd = GetPayloadEnd(buffer);
        var totalFields = payloadEnd - 2;
        // An empty payload is a valid list of zero entries.
        if (totalFields <= 0)
            return true;

        if (totalFields % FieldsWithName == 0)
        {
            fieldSize = FieldsWithName;
            entryCount = totalFields / FieldsWithName;
            return true;
        }

        foreach (var candidate in WithNameFieldSizes)
        {
            if (candidate == FieldsWithName)
                continue;
            if (totalFields % candidate != 0)
                continue;
            fieldSize = candidate;
            entryCount = totalFields / candidate;
            return true;
        }

        // When no candidate divides evenly, the width stays 13 and only whole entries count, so 30
        // fields gives 2 entries and 4 leftover fields.
        fieldSize = FieldsWithName;
        entryCount = totalFields / fieldSize;
        return payloadEnd >= 2 + fieldSize * entryCount;
    }

    /// <param name="defaultFieldSize">11 for List, 13 for ListEx.</param>
    public static bool TryReadCount(string[] buffer, int defaultFieldSize, out int fieldSize, out int count)
    {
        // The width comes from the declared count: payload fields divided by count, raised to
        // defaultFieldSize only when the division is inexact. With default 11 and count 3, 30
        // fields gives an exact 10, which is kept below the default. 35 fields gives 11. 31 fields
        // gives 10, raised to 11, and then 2 + 33 > 32 fails the final length check.
        fieldSize = defaultFieldSize;
        count = 0;
        if (buffer.Length < 2)
            return false;
        // A non-numeric count fails the whole read.
        if (!int.TryParse(buffer[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            return false;

        var payloadEnd = GetPayloadEnd(buffer);
        if (count > 0)
        {
            var totalFields = payloadEnd - 2;
            if (totalFields > 0)
            {
                if (totalFields % count == 0)
                    fieldSize = totalFields / count;
                else
                {
                    fieldSize = totalFields / count;
                    if (fieldSize < defaultFieldSize)
                        fieldSize = defaultFieldSize;
                }
            }
        }

        // A declared count of zero succeeds whatever the payload holds.
        return count == 0 || payloadEnd >= 2 + fieldSize * count;
    }

    /// <summary>
    /// Tries each candidate width for the layout in order. The index advances by the fields used by
    /// the first accepted width, and stays unchanged on failure.
    /// </summary>
    public static bool TryParseEntryFlex(string[] buffer, ref int index, bool withName, uint ownPlayerId, out OnlinePlayerEntry entry)
    {
        entry = new OnlinePlayerEntry();
        var sizes = withName ? WithNameFieldSizes : WithoutNameFieldSizes;
        foreach (var size in sizes)
        {
            if (TryParseEntry(buffer, index, size, withName, ownPlayerId, out entry, out var used))
            {
                index += used;
                return true;
            }
        }
        return false;
    }

    /// <summary>Delphi: ReadUserOnlineEntryWithName / ReadUserOnlineEntryWithoutName.</summary>
    public static bool TryParseEntry(string[] buffer, int startIndex, int fieldSize, bool withName, uint ownPlayerId, out OnlinePlayerEntry entry, out int fieldsUsed)
    {
        entry = new OnlinePlayerEntry();
        // fieldSize moves no read position below; it only sets fieldsUsed, the advance reported
        // back. A non-positive fieldSize falls back to 13 or 11, and the result is capped at the
        // fields remaining.
        fieldsUsed = fieldSize > 0 ? fieldSize : (withName ? FieldsWithName : FieldsWithoutName);
        if (startIndex >= buffer.Length)
            return false;
        // An id that doesn't parse, or parses to zero, means there is no entry here.
        if (!uint.TryParse(buffer[startIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) || id == 0)
            return false;

        entry.Id = id;
        var received = buffer.Length - startIndex;
        // This is only an early exit. Title and color are optional, but the reads below still need
        // 11 fields for a named entry and 9 for an unnamed one.
        var minimumFields = withName ? 8 : 6;
        if (received < minimumFields)
            return false;
        if (received < fieldsUsed)
            fieldsUsed = received;

        var index = startIndex;
        if (withName)
        {
            entry.Name = buffer[index + 1];
            entry.Mode = entry.Id == ownPlayerId ? OnlinePlayerUserMode.Own : OnlinePlayerUserMode.None;
            // A name whose third character is 0xE5 forces Special to 0. Otherwise Special is read
            // from the field after state and stays unset if it doesn't parse.
            if (entry.Name.Length >= 3 && entry.Name[2] == 0xE5)
                entry.Special = 0;
            else if (buffer.Length > index + 6 && int.TryParse(buffer[index + 6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var special))
                entry.Special = special;
        }

        var p1 = withName ? index + 2 : index + 1;
        if (!TryParseInt(buffer, p1, out var level)) return false;
        if (!TryParseInt(buffer, p1 + 1, out var religion)) return false;
        if (!TryParseInt(buffer, p1 + 2, out var religionLevel)) return false;
        if (!TryParseInt(buffer, p1 + 3, out var state)) return false;

        entry.Level = level;
        entry.Religion = religion;
        entry.ReligionLevel = religionLevel;
        // State is a bit set, read as unsigned so negative values keep their bits. Bit 0 is group
        // leader, bit 1 is Dopel, and bit 2 or 3 means hidden. For example, state 5 sets group
        // leader and hidden.
        var stateValue = unchecked((uint)state);
        entry.GroupLeader = (stateValue & 0x01) != 0;
        entry.Dopel = (stateValue & 0x02) != 0;
        entry.Hidden = (stateValue & 0x04) != 0 || (stateValue & 0x08) != 0;

        var p2 = withName ? index + 7 : index + 5;
        if (!TryParseInt(buffer, p2, out var clanId)) return false;
        if (!TryParseInt(buffer, p2 + 1, out var clanRange)) return false;
        if (!TryParseInt(buffer, p2 + 2, out var religionStatus)) return false;
        if (!TryParseInt(buffer, p2 + 3, out var langFlag)) return false;

        entry.ClanId = clanId;
        entry.ClanRange = clanRange;
        entry.ReligionStatus = religionStatus;
        entry.LangFlag = langFlag;

        // Title name and color are optional trailing fields and keep their defaults when absent.
        var titleIndex = p2 + 4;
        if (buffer.Length > titleIndex)
            entry.TitleName = buffer[titleIndex];
        if (buffer.Length > titleIndex + 1)
            entry.TitleColorBgr = ParseHtmlColorBgr(buffer[titleIndex + 1]);

        entry.Visible = true;
        return true;
    }

    /// <summary>
    /// Returns the index just past the last non-empty field, never below 2. For example,
    /// ["X","3","a","",""] gives 3.
    /// </summary>
    private static int GetPayloadEnd(string[] buffer)
    {
        var payloadEnd = buffer.Length;
        while (payloadEnd > 2 && string.IsNullOrEmpty(buffer[payloadEnd - 1]))
            payloadEnd--;
        return payloadEnd;
    }

    private static bool TryParseInt(string[] buffer, int index, out int value)
    {
        value = 0;
        return index < buffer.Length && int.TryParse(buffer[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Expects a six-character hex string. Any other length, or text that isn't hex, gives 0, the
    /// same value black gives.
    /// </summary>
    private static uint ParseHtmlColorBgr(string hex)
    {
        if (string.IsNullOrEmpty(hex) || hex.Length != 6)
            return 0;
        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return 0;
        var r = (rgb >> 16) & 0xFF;
        var g = (rgb >> 8) & 0xFF;
        var b = rgb & 0xFF;
        return (uint)(b | (g << 8) | (r << 16));
    }
}
