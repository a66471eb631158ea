namespace BeldeVex.Images;

public enum ImageCategory
{
    Avatars,
    Locations,
    Clans,
    Flowers,
    Achievements,
    Quests,
    Currency,
    Dolls,
    Affects,
    Items,
    Magic
}

/// <summary>
/// Графический сервер AS3 <c>ServerList.getInstance().graph</c> + папки ресурсов
/// (LoaderImages, LoaderFlowerImages, LoaderJournalImage, LoaderCurrencyIcons, LoaderDollImages, LoaderItemsImages, LoaderMagicImages).
/// </summary>
public static class ImageCatalog
{
    public static string BaseUrl => GraphicsServerSettings.GetBaseUrl();

    public static string BuildUrl(ImageCategory category, uint imageId)
    {
        return BaseUrl + GetFolder(category) + imageId + GetExtension(category);
    }

    public static string GetFolder(ImageCategory category) => category switch
    {
        ImageCategory.Avatars => "avatars/",
        ImageCategory.Locations => "images/",
        ImageCategory.Clans => "klans/",
        ImageCategory.Flowers => "flowers/",
        ImageCategory.Achievements => "achievements/",
        ImageCategory.Quests => "quests/",
        ImageCategory.Currency => "currency/",
        ImageCategory.Dolls => "dolls/",
        // ArtAffects.as / DressUpArt.as: путь "affects/", расширение .jpg (не .gif как у предметов)
        ImageCategory.Affects => "affects/",
        ImageCategory.Items => "items/",
        ImageCategory.Magic => "magic/",
        _ => "avatars/"
    };

    public static string GetExtension(ImageCategory category) => category switch
    {
        ImageCategory.Quests => ".png",
        ImageCategory.Currency => ".png",
        ImageCategory.Items => ".gif",
        _ => ".jpg"
    };

    /// <summary>
    /// Расширение для распаковки из декодированного байтового буфера. Сервер отдает предметы
    /// с расширением <c>.gif</c> (контракт AS3 — без изменения серверной раскладки), но сам файл
    /// реально JPEG (<c>ff d8 ff</c>), декодировать надо как .jpg.
    /// </summary>
    public static string GetDecodeExtension(ImageCategory category)
    {
        return category == ImageCategory.Items ? ".jpg" : GetExtension(category);
    }
}
