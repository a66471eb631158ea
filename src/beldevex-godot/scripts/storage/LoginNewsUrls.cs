namespace BeldeVex.Storage;

/// <summary>
/// Login / signup news site URLs per locale (not transport hosts).
/// Lives beside other <c>user://client</c> persistence key helpers.
/// </summary>
public static class LoginNewsUrls
{
    private const string NewsPage = "index2.php";

    /// <summary>Login-page site root for a locale; <c>BELDEVEX_HTTP_BASE</c> (e.g. <c>http://127.0.0.1:8080</c>) replaces it.</summary>
    public static string GetSiteBaseUrl(string locale) => Environment.GetEnvironmentVariable("BELDEVEX_HTTP_BASE") is { Length: > 0 } local ? local + "/" : locale switch
    {
        "en" => "https://game-site-en.example/",
        "uk" => "https://game-site-ua.example/",
        _ => "https://game-site-ru.example/",
    };

    public static string GetNewsPageUrl(string locale) => GetSiteBaseUrl(locale) + NewsPage;
}
