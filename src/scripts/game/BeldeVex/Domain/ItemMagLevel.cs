/*
 * Derives a level from 0 to 4 out of the second and fourth bytes of an item modifier, which
 * GetByte extracts.
 */
namespace BeldeVex.Domain;

using System;

/// <summary>Magic/smith overlay level derived from the item modifier bytes.</summary>
public static class ItemMagLevel
{
    public static int Calculate(int modif)
    {
        if (modif <= 0)
            return 0;

        var p1 = GetByte(modif, 2);
        var p2 = GetByte(modif, 4);
        if (p1 <= 0 && p2 <= 0)
            return 0;

        var level = 1;
        var minVal = p1 > 0 && p2 > 0
            ? Math.Min(p1, p2)
            : (p1 > 0 ? p1 : p2);

        // Branches are tested in order, so 95 and 95 already give 2, level 3 needs the smaller
        // byte in 96 to 99 (97 and 99 give 3), and only 100 and 100 give 4.
        if (p1 >= 85 && p2 >= 85 && minVal <= 95)
            level = 2;
        else if (p1 >= 95 && p2 >= 95 && minVal < 100)
            level = 3;
        else if (p1 == 100 && p2 == 100)
            level = 4;

        return level;
    }

    /// <summary>
    /// Index 1 is the lowest eight bits, and any index outside 1 to 4 returns the argument
    /// unchanged.
    /// </summary>
    public static int GetByte(int argument, int byteIndex) => byteIndex switch
    {
        1 => argument & 0xFF,
        2 => (argument >> 8) & 0xFF,
        3 => (argument >> 16) & 0xFF,
        4 => (argument >> 24) & 0xFF,
        _ => argument,
    };
}
