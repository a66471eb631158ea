/*
 * Turns numeric shop filter and level values into display text, localizing filter codes 1 to 14
 * through GameLocale and showing any other filter, or any level, as its plain number.
 */
using BeldeVex.Autoload;

namespace BeldeVex.UI;

/// <summary>Общие подписи фильтра и уровня магазина.</summary>
internal static class ShopFilterLabels
{
    /// <summary>
    /// Codes outside 1 to 14, including 0 and negatives, fall through to the number itself, so 15
    /// displays as "15".
    /// </summary>
    public static string TypeLabel(int filter) => filter switch
    {
        1 => GameLocale.Tr("SHOP_FILTER_WEAPONS"),
        2 => GameLocale.Tr("SHOP_FILTER_ARMOR"),
        3 => GameLocale.Tr("SHOP_FILTER_HELM"),
        4 => GameLocale.Tr("SHOP_FILTER_ARMOR_BODY"),
        5 => GameLocale.Tr("SHOP_FILTER_SHIELD"),
        6 => GameLocale.Tr("SHOP_FILTER_CLOTHES"),
        7 => GameLocale.Tr("SHOP_FILTER_CLOAK"),
        8 => GameLocale.Tr("SHOP_FILTER_GLOVES"),
        9 => GameLocale.Tr("SHOP_FILTER_BELT"),
        10 => GameLocale.Tr("SHOP_FILTER_PANTS"),
        11 => GameLocale.Tr("SHOP_FILTER_BOOTS"),
        12 => GameLocale.Tr("SHOP_FILTER_JEWELRY"),
        13 => GameLocale.Tr("SHOP_FILTER_NECKLACE"),
        14 => GameLocale.Tr("SHOP_FILTER_RING"),
        _ => filter.ToString()
    };

    public static string LevelLabel(int level) => level.ToString();
}
