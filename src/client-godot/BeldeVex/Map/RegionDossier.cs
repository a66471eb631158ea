/*
 * Holds one region's parsed information as immutable rows plus a container with header values and
 * lists of mobs, loot, quests and buildings. RegionDossierParser fills all of it from a split
 * reply. The container stores the lists it is given rather than copying them. Callers can
 * therefore still add or remove rows through these properties.
 */
using System;
using System.Collections.Generic;

namespace BeldeVex.Map;

/// <summary>
/// As built by the parser, Flags already has every bit except Boss and QuestMob cleared.
/// </summary>
public readonly struct RegionMobRow
{
    public RegionMobRow(uint id, string name, int warLevel, int relLevel, int flags)
    {
        Id = id;
        Name = name;
        WarLevel = warLevel;
        RelLevel = relLevel;
        Flags = flags;
    }

    public uint Id { get; }
    public string Name { get; }
    public int WarLevel { get; }
    public int RelLevel { get; }
    /// <summary>Флаги протокола; здесь только биты Boss/QuestMob.</summary>
    public int Flags { get; }
}

public readonly struct RegionLootRow
{
    public RegionLootRow(uint id, string name)
    {
        Id = id;
        Name = name;
    }

    public uint Id { get; }
    public string Name { get; }
}

/// <summary>
/// Src is kept from the reply, while the reply's departmentSrc field is read and dropped by the
/// parser.
/// </summary>
public readonly struct RegionQuestRow
{
    public RegionQuestRow(uint id, string name, int src)
    {
        Id = id;
        Name = name;
        Src = src;
    }

    public uint Id { get; }
    public string Name { get; }
    public int Src { get; }
}

/// <summary>
/// The parser only creates rows with LocType between 1 and 60, and removes repeats.
/// </summary>
public readonly struct RegionBuildingRow
{
    public RegionBuildingRow(int locType, int locId)
    {
        LocType = locType;
        LocId = locId;
    }

    public int LocType { get; }
    public int LocId { get; }
}

/// <summary>
/// RegionId, RequestId, RegionType and SaveZone come from header fields 1 to 4 of the reply.
/// </summary>
public sealed class RegionDossier
{
    public RegionDossier(
        uint regionId,
        uint requestId,
        int regionType,
        bool saveZone,
        List<RegionMobRow> mobs,
        List<RegionLootRow> loot,
        List<RegionQuestRow> quests,
        List<RegionBuildingRow> buildings)
    {
        RegionId = regionId;
        RequestId = requestId;
        RegionType = regionType;
        SaveZone = saveZone;
        Mobs = mobs;
        Loot = loot;
        Quests = quests;
        Buildings = buildings;
    }

    public uint RegionId { get; }
    public uint RequestId { get; }
    public int RegionType { get; }
    public bool SaveZone { get; }
    /// <summary>
    /// The parser caps these lists at 200 mobs, 300 loot rows, 150 quests and 32 buildings.
    /// </summary>
    public List<RegionMobRow> Mobs { get; }
    public List<RegionLootRow> Loot { get; }
    public List<RegionQuestRow> Quests { get; }
    public List<RegionBuildingRow> Buildings { get; }
}
