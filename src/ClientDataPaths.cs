#nullable enable
using System.IO;
using Godot;

namespace BeldeVex.Storage;

/// <summary>Стабильные пути клиента под <c>user://client/…</c>.</summary>
/// <remarks>
/// Логин до входа в игру: <c>login/</c>.
/// Настройки интерфейса, панели и горячие клавиши на персонажа:
/// <c>characters/&lt;login&gt;_&lt;playerId&gt;/</c>.
/// </remarks>
public static class ClientDataPaths
{
    public const string Root = "user://client";

    public const string WindowsConfig = Root + "/windows.cfg";

    public const string LoginRoot = Root + "/login";
    public const string CredentialsConfig = LoginRoot + "/credentials.cfg";
    public const string CredentialsKey = LoginRoot + "/credentials.key";
    public const string LoginSettingsConfig = LoginRoot + "/settings.cfg";
    public const string LoginHistoryConfig = LoginRoot + "/history.cfg";
    public const string LoginNewsCache = LoginRoot + "/news_cache";
    public const string DeviceConfig = LoginRoot + "/device.cfg";

    public const string CacheRoot = Root + "/cache";
    public const string ImageCache = CacheRoot + "/images";
    public const string ItemCacheDir = CacheRoot + "/items";
    public const string WorldMapCacheDir = CacheRoot + "/world_map";

    public const string CharactersRoot = Root + "/characters";

    /// <summary>
    /// Characters that are invalid in a file name become underscores, so two keys that differ only
    /// in such characters share one folder.
    /// </summary>
    public static string CharacterDir(string characterKey) => CharactersRoot + "/" + SanitizeFileName(characterKey);

    public static string CharacterSettingsConfig(string characterKey) => CharacterDir(characterKey) + "/settings.cfg";

    public static string WorldMapCacheFile(string locale) =>
        $"{WorldMapCacheDir}/{LocaleToCacheFileName(locale)}.json";

    public static string ItemCacheFile(string locale) =>
        $"{ItemCacheDir}/{LocaleToCacheFileName(locale)}.json";

    public static string NormalizeLocale(string locale) => LocaleToCacheFileName(locale);

    public static string Globalize(string userPath) => ProjectSettings.GlobalizePath(userPath);

    public static void EnsureDirectory(string userPath)
    {
        string p = Globalize(userPath);
        if (!Directory.Exists(p))
        {
            Directory.CreateDirectory(p);
        }
    }

    public static string NormalizeAccountLogin(string login)
    {
        return login.Trim();
    }

    /// <summary>
    /// Ключ персонажа для хранения настроек: логин и игровой id через подчёркивание
    /// (например <c>hero_123456789</c>).
    /// </summary>
    public static string BuildCharacterKey(string login, int playerId)
    {
        string normalized = NormalizeAccountLogin(login);
        // A login that is empty after trimming, or a non-positive id, yields an empty key, and the
        // settings stores treat that as a request to skip reading and writing.
        if (string.IsNullOrEmpty(normalized) || playerId <= 0)
        {
            return string.Empty;
        }

        return $"{normalized}_{playerId}";
    }

    /// <summary>
    /// Разбирает ключ <c>&lt;логин&gt;_&lt;id&gt;</c>; id — после последнего <c>_</c>.
    /// </summary>
    public static bool TryParseCharacterKey(string characterKey, out string accountLogin)
    {
        accountLogin = string.Empty;
        // The split is at the last underscore, so logins with underscores survive: my_hero_42
        // gives the login my_hero. No underscore, an underscore at index 0, or a tail that is not
        // an int returns false.
        int last = characterKey.LastIndexOf('_');
        if (last <= 0 || !int.TryParse(characterKey[(last + 1)..], out _))
        {
            return false;
        }

        accountLogin = characterKey[..last];
        return !string.IsNullOrEmpty(accountLogin);
    }

    /// <summary>
    /// Both mappings send any other locale, such as en_US or an empty string, to the ru variant.
    /// </summary>
    public static string LocaleToLangSuffix(string locale) => locale switch
    {
        "en" => "e",
        "uk" => "u",
        _ => "r",
    };

    public static string LocaleToCacheFileName(string locale) => locale switch
    {
        "en" => "en",
        "uk" => "uk",
        _ => "ru",
    };

    public static string SanitizeFileName(string value)
    {
        // The invalid set comes from the current OS, so the same key can map to different folder
        // names on different platforms.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        return value;
    }
}
