using System;
using System.Collections.Generic;

namespace BeldeVex.Items;

/// <summary>
/// Таблица предметов, разрешённых в режиме «Эксклюзив Гелуд».
/// В таком режиме игрок может применять только эти id.
/// </summary>
public static class ExclusiveGeludItems
{
    /// <summary>Включён ли режим «Эксклюзив Гелуд» на клиенте.</summary>
    public static bool GeludModeEnabled { get; set; }

    public static bool Contains(int itemId) => Ids.Contains(itemId);

    /// <summary>Игрок в режиме Гелуд и предмет не входит в разрешённый пул (<see cref="Contains"/>).</summary>
    public static bool IsUseGelud(uint itemId)
    {
        if (!GeludModeEnabled)
        {
            return false;
        }

        return !Contains((int)itemId);
    }

    private static readonly HashSet<int> Ids =
    [
        43117,
        63147,
        69187,
        69679,
        81107,
        18456,
        18492,
        18546,
        18606,
        18643,
        81553,
        83022,
        83023,
        84255,
    ];
}
