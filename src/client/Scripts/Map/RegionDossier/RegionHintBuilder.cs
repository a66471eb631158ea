/*
 * Builds HintDocument tooltips for a map region with a fixed outer width of 420. BuildStatus gives
 * only a title and one status line for use before the server data arrives. Build lays out the
 * title and a region type caption, then the mobs, loot, quests and buildings from a RegionDossier.
 * Every section heading follows a fixed gap; the mob and loot sections always appear, with a
 * "none" line when empty, while quests and buildings appear only when they have content. Missing
 * names are shown as "#id".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BeldeVex.Autoload;
using BeldeVex.UI;
using Godot;
namespace BeldeVex.Map;

/// <summary>
/// Подсказка по территории: мобы, добыча, задания и здания.
/// </summary>
public static class RegionHintBuilder
{
    public const float OuterWidth = 420f;
    private const float IconPx = 20f;
    private const float IconGapPx = 4f;
    private const float SectionGapPx = 20f;
    /// <summary>
    /// Bit masks tested against RegionMobRow.Flags. A mob can carry both bits, giving "name [lvl],
    /// boss, quest".
    /// </summary>
    private const int BossBit = 1;
    private const int QuestBit = 2;
    /// <summary>
    /// Region type codes matched in TypeCaption. -1 has its own "missing" caption, and any unlisted
    /// value gets the unknown caption.
    /// </summary>
    private const int TypeReligion = 0;
    private const int TypeLawful = 1;
    private const int TypeChaos = 2;
    private const int TypeSiege = 3;
    private const int TypeSuperChaos = 4;
    private const int TypeMissing = -1;

    /// <summary>Подсказка до прихода с сервера: название и строка состояния.</summary>
    public static HintDocument BuildStatus(int regionId, string line)
    {
        HintDocument d = new() { FixedOuterWidth = OuterWidth };
        d.AddText(RegionTitle(regionId), null, 24, true, true, HintAlign.Center);
        d.AddText(line, null, 16, false, true, HintAlign.Center);
        return d;
    }

    public static HintDocument Build(RegionDossier dossier, int questLimit)
    {
        HintDocument document = new() { FixedOuterWidth = OuterWidth };

        // A RegionId above int.MaxValue becomes 0, which RegionTitle renders as "#0" without
        // looking up a name.
        int regionId = dossier.RegionId <= int.MaxValue ? (int)dossier.RegionId : 0;
        document.AddText(RegionTitle(regionId), null, 24, true, true, HintAlign.Center);
        // TypeCaption checks SaveZone before the type code, so a save zone shows the zone caption
        // whatever its type.
        document.AddText(TypeCaption(dossier.RegionType, dossier.SaveZone), null, 16, false, true, HintAlign.Center);

        AddSection(document, GameLocale.Tr("MAP_REGION_MOBS"));
        if (dossier.Mobs.Count == 0)
        {
            document.AddText(GameLocale.Tr("MAP_REGION_NONE"), null, 16, false, true);
        }
        else
        {
            AddMobs(document, dossier.Mobs);
        }

        AddSection(document, GameLocale.Tr("MAP_REGION_LOOT"));
        if (dossier.Loot.Count == 0)
        {
            document.AddText(GameLocale.Tr("MAP_REGION_NONE"), null, 16, false, true);
        }
        else
        {
            AddLoot(document, dossier.Loot);
        }

        if (dossier.Quests.Count > 0)
        {
            AddQuests(document, dossier.Quests, questLimit);
        }

        AddBuildings(document, dossier.Buildings);
        return document;
    }

    private static void AddMobs(HintDocument document, List<RegionMobRow> mobs)
    {
        for (int i = 0; i < mobs.Count; i++)
        {
            RegionMobRow row = mobs[i];
            string text = NameOr(row.Name, row.Id) + " " + Levels(row.WarLevel, row.RelLevel);
            if ((row.Flags & BossBit) != 0)
            {
                text += ", " + GameLocale.Tr("MAP_REGION_BOSS");
            }

            if ((row.Flags & QuestBit) != 0)
            {
                text += ", " + GameLocale.Tr("MAP_REGION_QUEST");
            }

            document.AddText(text, null, 16, false, true);
        }
    }

    private static void AddLoot(HintDocument document, List<RegionLootRow> loot)
    {
        for (int i = 0; i < loot.Count; i++)
        {
            RegionLootRow row = loot[i];
            document.AddText(NameOr(row.Name, row.Id), null, 16, false, true);
        }
    }

    private static void AddQuests(HintDocument document, List<RegionQuestRow> quests, int questLimit)
    {
        AddSection(document, GameLocale.Tr("MAP_REGION_QUESTS"));
        // A negative questLimit means no limit; otherwise at most questLimit rows are shown. For
        // example, a limit of 3 with 5 quests shows 3 rows followed by the "more" line.
        int shown = questLimit < 0 ? quests.Count : Math.Min(questLimit, quests.Count);
        for (int i = 0; i < shown; i++)
        {
            RegionQuestRow row = quests[i];
            // Src 1 marks a quest that comes from a mob, and any other value is treated as a
            // location source. The flag chooses both the caption and the marker icon.
            bool fromMob = row.Src == 1;
            string source = GameLocale.Tr(fromMob ? "MAP_REGION_SRC_MOB" : "MAP_REGION_SRC_LOC");
            string text = NameOr(row.Name, row.Id) + " (" + source + ")";
            document.AddIconText(
                MapLocIcons.GetQuestMarker(fromMob),
                IconPx,
                IconPx,
                IconGapPx,
                text,
                16,
                false,
                null,
                HintAlign.Left,
                true);
        }

        // The "more" line appears only when a non-negative limit actually cut rows. A limit of 0
        // with any quests shows only the heading and this line.
        if (questLimit >= 0 && quests.Count > questLimit)
        {
            document.AddText(GameLocale.Tr("MAP_REGION_MORE"), null, 16, false, true);
        }
    }

    private static void AddBuildings(HintDocument document, List<RegionBuildingRow> buildings)
    {
        if (buildings.Count == 0)
        {
            return;
        }

        // Buildings without an icon are dropped, and if none of them has one, the whole section,
        // heading included, is left out.
        List<Texture2D> icons = new(buildings.Count);
        for (int i = 0; i < buildings.Count; i++)
        {
            RegionBuildingRow row = buildings[i];
            Texture2D? icon = MapLocIcons.GetBuildingIcon(row.LocType, row.LocId);
            if (icon is not null)
            {
                icons.Add(icon);
            }
        }

        if (icons.Count == 0)
        {
            return;
        }

        AddSection(document, GameLocale.Tr("MAP_REGION_BUILDINGS"));
        document.AddIconRow(icons, IconPx, IconGapPx);
    }

    private static void AddSection(HintDocument document, string title)
    {
        document.AddGap(SectionGapPx);
        document.AddText(title, null, 16, true, true);
    }

    private static string TypeCaption(int regionType, bool saveZone)
    {
        if (saveZone)
        {
            return GameLocale.Tr("LOC_TYPE_ZONE");
        }

        return regionType switch
        {
            TypeReligion => GameLocale.Tr("LOC_TYPE_RELIGION"),
            TypeLawful => GameLocale.Tr("LOC_TYPE_LAWFUL"),
            TypeChaos => GameLocale.Tr("LOC_TYPE_CHAOS"),
            TypeSiege => GameLocale.Tr("LOC_TYPE_SIEGE"),
            TypeSuperChaos => GameLocale.Tr("LOC_TYPE_SUPER_CHAOS"),
            TypeMissing => GameLocale.Tr("MAP_REGION_MISSING"),
            _ => GameLocale.Tr("MAP_REGION_UNKNOWN"),
        };
    }

    private static string RegionTitle(int regionId)
    {
        // The name lookup is skipped for ids of zero or below, which fall through to "#id", for
        // example "#0".
        if (regionId > 0 && GameSession.Instance.World.Map.TryGetRegionName(regionId, out string name))
        {
            return name;
        }

        return "#" + regionId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null or empty name is replaced by "#" and the id in invariant culture, for example "#42".
    /// </summary>
    private static string NameOr(string name, uint id)
    {
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        return "#" + id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The religion level is shown only when it is positive. War level 12 with religion level 3
    /// gives "[12/3]", and with religion level 0 gives "[12]".
    /// </summary>
    private static string Levels(int warLevel, int relLevel)
    {
        if (relLevel > 0)
        {
            return "[" + warLevel.ToString(CultureInfo.InvariantCulture) + "/" + relLevel.ToString(CultureInfo.InvariantCulture) + "]";
        }

        return "[" + warLevel.ToString(CultureInfo.InvariantCulture) + "]";
    }
}
