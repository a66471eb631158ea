using System;
using BeldeVex.Domain;

namespace BeldeVex.Items;

/// <summary>
/// Параметры сундука: десять пар id предмета и числа выдаваемого стека.
/// </summary>
public static class ChestRewardParser
{
    public const int SlotCount = 10;

    /// <summary>ItemId и Count для каждого из десяти слотов; пустой слот — ItemId 0 или Count ≤ 0.</summary>
    public static Entry[] Parse(ItemInfo info)
    {
        Entry[] result = new Entry[SlotCount];
        for (int i = 0; i < SlotCount; i++)
        {
            uint itemId = (uint)Math.Max(0, info.Params[(int)IdParams[i]]);
            int count = Math.Max(0, info.Params[(int)CountParams[i]]);
            result[i] = new Entry(itemId, count);
        }

        return result;
    }

    private static readonly ItemParam[] IdParams =
    [
        ItemParam.MaxDam,
        ItemParam.Ac,
        ItemParam.ACon,
        ItemParam.ADex,
        ItemParam.ADam,
        ItemParam.AChTh,
        ItemParam.AChTc,
        ItemParam.AHp,
        ItemParam.AHpReg,
        ItemParam.AFire,
    ];

    private static readonly ItemParam[] CountParams =
    [
        ItemParam.Abs,
        ItemParam.ChTh,
        ItemParam.AStr,
        ItemParam.AInt,
        ItemParam.AAbs,
        ItemParam.AAc,
        ItemParam.AMagDam,
        ItemParam.AMp,
        ItemParam.AMpReg,
        ItemParam.ACold,
    ];

    public readonly record struct Entry(uint ItemId, int Count);
}
