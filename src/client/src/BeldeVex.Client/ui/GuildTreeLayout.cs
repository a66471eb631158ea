/*
 * Holds the pixel constants and the width and height arithmetic for the Guilds dialog, which the
 * icon buttons and the tree and tab strip layouts share. Most sizes derive from IconOuterSize, the
 * icon plus padding and border on both sides, which is 68 with the defaults. Row widths count
 * icons plus the gaps between them, branch widths hand subtrees to GuildTreeLayoutEngine, and the
 * catalog counters scan GuildCatalog.BaseEntries for root entries of one type, meaning those with
 * ParentId 0.
 */
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>
/// Shared sizing for the Guilds dialog.
/// </summary>
public static class GuildTreeLayout
{
    public const int IconSize = 56;
    public const int IconPadding = 4;
    public const int IconBorderWidth = 2;
    public static int IconOuterSize => IconSize + IconPadding * 2 + IconBorderWidth * 2;

    public const int IconSeparation = 8;
    public const int TreeHorizontalGap = 16;
    public const int TreeVerticalGap = 20;
    public const int OrdersPerRow = 4;

    public const float TreeLineWidth = 2f;
    public const float TreeArrowSize = 7f;

    public const int LessonsColumnWidth = 340;
    public const int TreeLessonsSeparation = 12;
    public const int InfoColumnWidth = 280;
    public const int InfoColumnMinWidth = 280;

    public const float PortraitTreeStretch = 4.6f;
    public const float PortraitInfoStretch = 0.5f;
    public const int PortraitInfoMinWidth = 92;

    /// <summary>Tree column floor when portrait.</summary>
    public static int PortraitTreeMinWidth => IconOuterSize * 3 + 32;

    public static int ComputeIconRowWidth(int iconCount)
    {
        if (iconCount <= 0)
        {
            return 0;
        }

        // A row of n icons has n - 1 gaps, so four icons give 4*68 + 3*8 = 296.
        return iconCount * IconOuterSize + (iconCount - 1) * IconSeparation;
    }

    public static int ComputeBranchTreeWidth(GuildTreeState guildTree, uint branchRootId)
    {
        // A root id of uint.MaxValue is measured as the Orders grid rather than a subtree, and 0
        // measures as empty.
        if (branchRootId == uint.MaxValue)
        {
            return ComputeOrdersGridWidth();
        }

        if (branchRootId == 0)
        {
            return 0;
        }

        // The floor of one icon keeps a branch from reporting less than its own root's width.
        return System.Math.Max(IconOuterSize, GuildTreeLayoutEngine.MeasureSubtreeWidth(guildTree, branchRootId));
    }

    public static int ComputeMaxTreeSlotWidth(
        GuildTreeState guildTree,
        System.Collections.Generic.IReadOnlyList<uint> warriorRoots,
        System.Collections.Generic.IReadOnlyList<uint> religionRoots,
        bool showOrdersTab)
    {
        // The religion view measures only religion roots and never counts the Orders grid.
        if (guildTree.ShowType == GuildType.Religion)
        {
            int widest = IconOuterSize;
            foreach (uint rootId in religionRoots)
            {
                widest = System.Math.Max(widest, ComputeBranchTreeWidth(guildTree, rootId));
            }

            return widest;
        }

        int maxWidth = IconOuterSize;
        foreach (uint rootId in warriorRoots)
        {
            maxWidth = System.Math.Max(maxWidth, ComputeBranchTreeWidth(guildTree, rootId));
        }

        // The Orders grid is always OrdersPerRow icons wide, which is 296 with the defaults.
        if (showOrdersTab)
        {
            maxWidth = System.Math.Max(maxWidth, ComputeOrdersGridWidth());
        }

        return maxWidth;
    }

    /// <summary>
    /// Landscape tab strip width: fixed catalog root icon count (plus Orders), not loaded tree descendants.
    /// </summary>
    public static int ComputeTopStripWidth(
        int warriorRootCount,
        int religionRootCount,
        bool showOrdersTab,
        GuildType showType)
    {
        if (showType == GuildType.Religion)
        {
            // Takes the larger of the passed count and the catalog count, so the width never falls
            // below the catalog's religion roots.
            return ComputeIconRowWidth(System.Math.Max(religionRootCount, CountCatalogReligionRoots()));
        }

        // The catalog side always adds one slot, so an Orders slot is counted even when
        // showOrdersTab is false; with 3 catalog roots and 2 passed roots the row holds max(2, 4)
        // = 4 icons.
        return ComputeIconRowWidth(System.Math.Max(
            warriorRootCount + (showOrdersTab ? 1 : 0),
            CountCatalogWarriorRoots() + 1));
    }

    public static int CountCatalogWarriorRoots()
    {
        int count = 0;
        foreach (GuildBaseEntry entry in GuildCatalog.BaseEntries)
        {
            if (entry.ParentId == 0 && entry.Type == GuildType.Warrior)
            {
                count++;
            }
        }

        return count;
    }

    public static int CountCatalogClones()
    {
        int count = 0;
        foreach (GuildBaseEntry entry in GuildCatalog.BaseEntries)
        {
            // Counts only root clone guilds that GuildCatalog reports as visible.
            if (entry.ParentId == 0 && entry.Type == GuildType.Clones
                && GuildCatalog.IsVisibleCloneGuild(entry.Id))
            {
                count++;
            }
        }

        return count;
    }

    public static int ComputeOrdersGridWidth()
    {
        return ComputeIconRowWidth(OrdersPerRow);
    }

    public static int ComputeOrdersGridHeight(int iconCount)
    {
        if (iconCount <= 0)
        {
            return 0;
        }

        // Ceiling division: 5 icons at 4 per row give 2 rows, so the height is 2*68 + 20 = 156.
        int rowCount = (iconCount + OrdersPerRow - 1) / OrdersPerRow;
        return rowCount * IconOuterSize + (rowCount - 1) * TreeVerticalGap;
    }

    public static int CountCatalogReligionRoots()
    {
        int count = 0;
        foreach (GuildBaseEntry entry in GuildCatalog.BaseEntries)
        {
            if (entry.ParentId == 0 && entry.Type == GuildType.Religion)
            {
                count++;
            }
        }

        return count;
    }
}
