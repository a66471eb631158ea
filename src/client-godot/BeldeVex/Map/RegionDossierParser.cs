/*
 * Parses a region dossier reply that has already been split into string fields. Field 0 is not
 * read, fields 1 to 4 form the header, and four sections follow in the order mobs, loot, quests,
 * buildings. Each section is a count followed by fixed-width records. One FieldCursor walks all
 * sections in that order, reading past the end as empty strings that parse to 0. Each count is
 * clamped to the records that fit in the remaining fields, and records over a section's cap are
 * still read, so later sections stay aligned.
 */
using System;
using System.Collections.Generic;

namespace BeldeVex.Map;

public static class RegionDossierParser
{
    // Поля заголовка: [1] regionId, [2] requestId, [3] regionType, [4] saveZone.
    private const int HeaderFields = 5;
    /// <summary>
    /// Each constant is the record width that Fit uses and that the matching reader consumes per
    /// record.
    /// </summary>
    private const int MobFields = 5;    // id + 4 из ReadWarInfo/ReadRelInfo
    private const int LootFields = 2;   // id + name
    private const int QuestFields = 4;  // id + name + src + departmentSrc
    private const int BuildingFields = 2; // locType + locId
    private const int MaxMobs = 200;
    private const int MaxLoot = 300;
    private const int MaxQuests = 150;
    private const int MaxBuildings = 32;
    private const int BossBit = 1;
    private const int QuestMobBit = 2;

    public static RegionDossier? TryParse(string[] parts)
    {
        // Only a too-short reply gives null; otherwise bad numbers become 0 and parsing always
        // produces a dossier.
        if (parts.Length < HeaderFields)
            return null;
        uint regionId = ParseUInt(parts[1]);
        uint requestId = ParseUInt(parts[2]);
        int regionType = ParseInt(parts[3]);
        bool saveZone = IsTrue(parts[4]);

        var cursor = new FieldCursor(parts, HeaderFields);
        List<RegionMobRow> mobs = ReadMobs(cursor);
        List<RegionLootRow> loot = ReadLoot(cursor);
        List<RegionQuestRow> quests = ReadQuests(cursor);
        List<RegionBuildingRow> buildings = ReadBuildings(cursor);
        return new RegionDossier(regionId, requestId, regionType, saveZone, mobs, loot, quests, buildings);
    }

    private static List<RegionMobRow> ReadMobs(FieldCursor cursor)
    {
        // The count is read before Fit runs, so Fit sees only the fields after it: with 20 left, a
        // count of 10 becomes 4 mobs.
        int count = cursor.Fit(cursor.TakeInt(), MobFields);
        // Capacity is capped so that a large count does not preallocate beyond MaxMobs.
        var rows = new List<RegionMobRow>(Math.Min(count, MaxMobs));
        for (int i = 0; i < count; i++)
        {
            uint id = cursor.TakeUInt();
            string name = cursor.TakeString();
            int warLevel = cursor.TakeInt();
            int relLevel = cursor.TakeInt();
            int flags = cursor.TakeInt();
            // All five fields are read before the cap check, so dropped rows still advance the
            // cursor by a full record.
            if (rows.Count >= MaxMobs)
                continue;
            // Only the Boss and QuestMob bits are kept.
            rows.Add(new RegionMobRow(id, name, warLevel, relLevel, flags & (BossBit | QuestMobBit)));
        }
        return rows;
    }

    private static List<RegionLootRow> ReadLoot(FieldCursor cursor)
    {
        int count = cursor.Fit(cursor.TakeInt(), LootFields);
        var rows = new List<RegionLootRow>(Math.Min(count, MaxLoot));
        for (int i = 0; i < count; i++)
        {
            uint id = cursor.TakeUInt();
            string name = cursor.TakeString();
            if (rows.Count < MaxLoot)
                rows.Add(new RegionLootRow(id, name));
        }
        return rows;
    }

    private static List<RegionQuestRow> ReadQuests(FieldCursor cursor)
    {
        int count = cursor.Fit(cursor.TakeInt(), QuestFields);
        var rows = new List<RegionQuestRow>(Math.Min(count, MaxQuests));
        for (int i = 0; i < count; i++)
        {
            uint id = cursor.TakeUInt();
            string name = cursor.TakeString();
            int src = cursor.TakeInt();
            // This field is read only to keep the cursor aligned.
            cursor.TakeUInt(); // departmentSrc не используется клиентом карты
            if (rows.Count < MaxQuests)
                rows.Add(new RegionQuestRow(id, name, src));
        }
        return rows;
    }

    private static List<RegionBuildingRow> ReadBuildings(FieldCursor cursor)
    {
        int count = cursor.Fit(cursor.TakeInt(), BuildingFields);
        var rows = new List<RegionBuildingRow>();
        for (int i = 0; i < count; i++)
        {
            int locType = cursor.TakeInt();
            int locId = cursor.TakeInt();
            // Types outside 1 to 60 are dropped, but their two fields have already been consumed.
            if (locType < 1 || locType > 60)
                continue;
            if (rows.Count >= MaxBuildings)
                continue;
            if (IsDuplicate(rows, locType, locId))
                continue;
            rows.Add(new RegionBuildingRow(locType, locId));
        }
        return rows;
    }

    /// <summary>
    /// For types 11 and 35, a repeat needs the same LocId, while any other type allows one row per
    /// type. So (11,5) and (11,6) are both kept, but (4,6) after (4,5) is dropped.
    /// </summary>
    private static bool IsDuplicate(List<RegionBuildingRow> rows, int locType, int locId)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            RegionBuildingRow row = rows[i];
            if (row.LocType != locType)
                continue;
            switch (locType)
            {
                case 11:
                case 35:
                    if (row.LocId != locId)
                        continue;
                    return true;
                default:
                    return true;
            }
        }
        return false;
    }

    /// <summary>То же правило, что <c>GetRegionReqInfo::ensureScalars</c>: поля за концом payload читаются как пустые.</summary>
    private sealed class FieldCursor
    {
        private readonly string[] _parts;
        private int _index;

        public FieldCursor(string[] parts, int index)
        {
            _parts = parts;
            _index = index;
        }

        public string TakeString()
        {
            // An index out of range or a null element reads as an empty string, and the cursor
            // advances in every case.
            string value = _index >= 0 && _index < _parts.Length ? _parts[_index] ?? "" : "";
            _index++;
            return value;
        }

        public int TakeInt() => ParseInt(TakeString());

        public uint TakeUInt() => ParseUInt(TakeString());

        /// <summary>Не читаем больше записей, чем влезает в payload.</summary>
        public int Fit(int count, int fields)
        {
            // Negative counts are treated as zero records.
            if (count < 0)
                count = 0;
            if (fields <= 0 || _index >= _parts.Length)
                return 0;
            // Integer division drops a partial record: 13 fields left at 2 per record gives 6.
            int available = (_parts.Length - _index) / fields;
            return count > available ? available : count;
        }
    }

    private static bool IsTrue(string value)
        => value == "1"
           || value.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty or non-numeric text gives 0.
    /// </summary>
    private static int ParseInt(string value)
        => int.TryParse(value, out int n) ? n : 0;

    /// <summary>
    /// Negative or non-numeric text fails uint parsing and gives 0.
    /// </summary>
    private static uint ParseUInt(string value)
        => uint.TryParse(value, out uint n) ? n : 0;
}
