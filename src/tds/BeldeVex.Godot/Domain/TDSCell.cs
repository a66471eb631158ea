/*
 * Models one map cell at integer coordinates with exit slots and turns its flags and exits into
 * three cached draw values: WallType, WallNum and CellType. The constructor computes them once
 * through UpdateLocInfo, but the public setters do not. After changing the coordinates, Rectangle,
 * LocType, IsTube, FVertical or the contents of Exits, call UpdateLocInfo again. CloneVisible
 * makes an independent copy, and PackPositionKey folds the coordinates into one long for lookups
 * by position.
 */
using BeldeVex.Protocol;

namespace BeldeVex.Domain;

public sealed class TDSCell
{
    public int    ID        { get; set; }
    public string Name      { get; set; } = "";
    public int    X         { get; set; }
    public int    Y         { get; set; }
    public int    Z         { get; set; }
    public int    LocType   { get; set; }
    public bool   Rectangle { get; set; }
    public bool   Visible   { get; set; }
    public int    RegionID  { get; set; }
    public int    KeyID     { get; set; }

    /// <summary>
    /// Exit target ids are indexed by (int)MoveDirection, and zero means no exit. The array passed
    /// to the constructor is stored as is, not copied.
    /// </summary>
    public int[] Exits { get; }

    /// <summary>Сервер передал данные для этой координаты.</summary>
    public bool Exists { get; set; }

    /// <summary>Труба: WallNum 16/17, CellType 0.</summary>
    public bool IsTube { get; set; }

    /// <summary>Вертикальная труба: WallNum 17 вместо 16.</summary>
    public bool FVertical { get; set; }

    public int WallType { get; private set; }
    public int WallNum  { get; private set; }
    public int CellType { get; private set; }

    public TDSCell(
        int id, int x, int y, int z, int locType, bool rectangle,
        int[] exits, bool visible = true, bool exists = false, bool isTube = false, bool vertical = false)
    {
        ID        = id;
        X         = x;
        Y         = y;
        Z         = z;
        LocType   = locType;
        Rectangle = rectangle;
        Exits     = exits;
        Visible   = visible;
        Exists    = exists;
        IsTube    = isTube;
        FVertical = vertical;
        UpdateLocInfo();
    }

    public void UpdateLocInfo()
    {
        if (IsTube)
        {
            // Rectangle cells use style 3. Other cells cycle through 0–2 by the sum of their
            // coordinates, so (1, 2, -5) gives |-2| % 3 = 2.
            WallType = Rectangle ? 3 : Math.Abs(X + Y + Z) % 3;
            WallNum  = FVertical ? 17 : 16;
            CellType = 0;
            return;
        }

        WallType = Rectangle ? 3 : Math.Abs(X + Y + Z) % 3;

        // Builds a bit mask of horizontal exits: forward 1, back 2, left 4, right 8. Values stay
        // in 0–15 and cannot clash with the tube values 16 and 17. Forward plus left gives 5.
        WallNum  = 0;
        if (HasExit(MoveDirection.Forward)) WallNum |= 1;
        if (HasExit(MoveDirection.Back))    WallNum |= 2;
        if (HasExit(MoveDirection.Left))    WallNum |= 4;
        if (HasExit(MoveDirection.Right))   WallNum |= 8;

        // A non-zero LocType maps to 3 + LocType, so LocType 2 gives 5. Otherwise an up exit adds
        // 1 and a down exit adds 2, giving 0–3.
        CellType = LocType != 0
            ? 3 + LocType
            : (HasExit(MoveDirection.Up) ? 1 : 0) + (HasExit(MoveDirection.Down) ? 2 : 0);
    }

    /// <summary>
    /// The exits array is cloned, so the copy can change without touching this cell. Name, RegionID
    /// and KeyID are not constructor parameters, so they are copied in the initializer, and Visible
    /// is forced to true.
    /// </summary>
    public TDSCell CloneVisible() => new(
        ID, X, Y, Z, LocType, Rectangle, (int[])Exits.Clone(), true, Exists, IsTube, FVertical)
    {
        Name = Name, RegionID = RegionID, KeyID = KeyID
    };

    public bool HasExit(MoveDirection direct)
    {
        var i = (int)direct;
        // A direction outside the array and a zero entry both count as no exit.
        return i >= 0 && i < Exits.Length && Exits[i] != 0;
    }

    public long PositionKey() => PackPositionKey(X, Y, Z);

    /// <summary>
    /// x fills bits 42–63, y is masked to 20 bits at bits 21–40, and z is masked to 21 bits at bits
    /// 0–20. Negative values are kept in two's complement, and y values that differ by a multiple
    /// of 2^20 share a key. Example: (1, 2, 3) packs to 2^42 + 2·2^21 + 3 = 4398050705411.
    /// </summary>
    public static long PackPositionKey(int x, int y, int z) =>
        ((long)x << 42) | ((long)(y & 0xFFFFF) << 21) | ((long)(z & 0x1FFFFF));
}
