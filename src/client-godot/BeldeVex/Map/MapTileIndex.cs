/*
 * Builds a map cell from a loaded location, marking it visible and existing and carrying over its
 * name, region and key.
 */
using BeldeVex.Domain;

namespace BeldeVex.Map;

/// <summary>Вспомогательные константы и функции тайлов карты.</summary>
public static class MapTileIndex
{
    public const int WallTypeCount = 4;
    public const int WallNumCount = 18;

    public static TDSCell CellFromLoc(TDSLoc loc)
        => new(
            id: loc.ID,
            x: loc.X,
            y: loc.Y,
            z: loc.Z,
            locType: loc.LocType,
            rectangle: loc.Rectangle,
            exits: CopyExits(loc),
            visible: true,
            exists: true)
        {
            Name = loc.Name,
            RegionID = loc.RegionID,
            KeyID = loc.KeyID,
        };

    private static int[] CopyExits(TDSLoc loc)
    {
        // Exits always has six slots: extra location exits are dropped and missing ones stay 0.
        int[] copy = new int[6];
        for (int i = 0; i < copy.Length && i < loc.Exits.Count; i++)
            copy[i] = loc.Exits[i];

        return copy;
    }
}
