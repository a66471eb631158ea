namespace BeldeVex.Images;

/// <summary>
/// Приоритеты загрузки (меньше = важнее). Аватары до захода в локацию — чтобы список сущностей
/// не тормозил из-за долгой очереди предметов/ковров.
/// </summary>
public static class ImageLoadPriority
{
    public const int Avatars = 1;
    /// <summary>Большая картинка локации — до превью из runtime-кэша.</summary>
    public const int LocationForeground = 0;
    public const int Locations = 2;
    public const int Items = 3;
    public const int Clans = 4;
    public const int Affects = 5;
    public const int Magic = 6;
    public const int Currency = 7;
    public const int Dolls = 8;
    public const int Flowers = 9;
    public const int Quests = 10;
    public const int Achievements = 11;
    public const int Default = 100;

    /// <summary>Фоновый прогрев: превью следующей локации.</summary>
    public const int LocationPrefetch = 30;

    public const int ShopVisible = 40;
    public const int ShopBackground = 90;

    public static int For(ImageCategory category) => category switch
    {
        ImageCategory.Avatars => Avatars,
        ImageCategory.Locations => Locations,
        ImageCategory.Items => Items,
        ImageCategory.Clans => Clans,
        ImageCategory.Affects => Affects,
        ImageCategory.Magic => Magic,
        ImageCategory.Currency => Currency,
        ImageCategory.Dolls => Dolls,
        ImageCategory.Flowers => Flowers,
        ImageCategory.Quests => Quests,
        ImageCategory.Achievements => Achievements,
        _ => Default
    };
}
