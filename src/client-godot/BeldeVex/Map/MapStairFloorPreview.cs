using BeldeVex.Domain;
using BeldeVex.Protocol;

namespace BeldeVex.Map;

public static class MapStairFloorPreview
{
    /// <summary>
    /// Куда ведёт лестница для отображения второго этажа (как getAdjExistLoc в Flash).
    /// Только для ячейки (LocType 0) с лестничным CellType (1 вверх, 2 вниз, 3 в обе стороны).
    /// </summary>
    public static bool TryGetAdjacentFloorZ(TDSLoc loc, out int adjacentZ)
        => TryGetAdjacentFloorZ(loc, null, out adjacentZ);

    /// <summary>
    /// Как Flash getStairIcon: у лестницы выход только вверх или только вниз — двуэтажный вид.
    /// Если есть выходы и вверх, и вниз, второй этаж не показываем.
    /// Если у ячейки карты лестничный тип — решает он.
    /// </summary>
    public static bool TryGetAdjacentFloorZ(TDSLoc loc, TDSCell? mapCell, out int adjacentZ)
    {
        adjacentZ = 0;
        if (loc.ID <= 0)
            return false;

        if (mapCell is { ID: > 0, LocType: 0 })
        {
            switch (mapCell.CellType)
            {
                case 1:
                    adjacentZ = mapCell.Z + 1;
                    return true;
                case 2:
                    adjacentZ = mapCell.Z - 1;
                    return true;
                case 3:
                    return false;
            }
        }

        bool up = loc.CanMove(MoveDirection.Up);
        bool down = loc.CanMove(MoveDirection.Down);
        if (up && down)
            return false;
        if (down)
        {
            adjacentZ = loc.Z - 1;
            return true;
        }
        if (up)
        {
            adjacentZ = loc.Z + 1;
            return true;
        }
        return false;
    }

    /// <summary>Как <see cref="TryGetAdjacentFloorZ(TDSLoc, TDSCell?, out int)"/>, но по уже загруженной ячейке мини-карты (без второго запроса desert_room).</summary>
    public static bool TryGetAdjacentFloorZ(TDSCell? playerCell, int currentZ, out int adjacentZ)
    {
        adjacentZ = 0;
        if (playerCell is not { ID: > 0 })
            return false;

        if (playerCell.LocType == 0)
        {
            switch (playerCell.CellType)
            {
                case 1:
                    adjacentZ = currentZ + 1;
                    return true;
                case 2:
                    adjacentZ = currentZ - 1;
                    return true;
                case 3:
                    return false;
            }
        }

        bool up = playerCell.HasExit(MoveDirection.Up);
        bool down = playerCell.HasExit(MoveDirection.Down);
        if (up && down)
            return false;
        if (down)
        {
            adjacentZ = currentZ - 1;
            return true;
        }
        if (up)
        {
            adjacentZ = currentZ + 1;
            return true;
        }
        return false;
    }
}
