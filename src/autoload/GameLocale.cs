/*
 * Autoload node that picks the interface language, applies it to Godot's TranslationServer and the
 * message catalog, and stores the player's choice. On _Ready a saved locale from the settings file
 * wins; otherwise the OS language is mapped, with "en" as the fallback. SetLocale applies the
 * locale, saves it, then raises LocaleChanged. Saved and system strings both go through
 * TakeLanguageLetters before being mapped to "ru", "en" or "uk".
 */
using System;
using BeldeVex.Localization;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.Autoload;

/// <summary>
/// Экранная локализация.
/// </summary>
public partial class GameLocale : Node {
    private const string SettingsSection = "ui";
    private const string SettingsKey = "locale";

    public static GameLocale? Instance { get; private set; }
    public string CurrentLocale { get; private set; } = "en";
    public GameMessageCatalog Messages { get; } = new();

    public event Action? LocaleChanged;

    public override void _Ready() {
        Instance = this;
        // Translations are registered before the first ApplyLocale, so they are in place when
        // TranslationServer switches locale.
        LocaleCsvLoader.RegisterTranslationsIfNeeded();
        ApplyLocale(LoadSavedLocale() ?? ResolveDefaultLocale());
    }

    /// <summary>
    /// Язык интерфейса по ОС с запасным вариантом en.
    /// </summary>
    public static string ResolveDefaultLocale() => MapSystemLanguage(ReadSystemLanguageCode());

    public static string Tr(string key) => TranslationServer.Translate(key).ToString();

    public static string TrFormat(string key, params object[] args) => string.Format(Tr(key), args);

    /// <summary>
    /// Any locale other than the three listed maps to "0".
    /// </summary>
    public string GetServerLanguageCode() => CurrentLocale switch {
        "ru" => "1",
        "en" => "2",
        "uk" => "3",
        _ => "0",
    };

    /// <summary>
    /// Codes 1 to 8 have their own keys. Code 0 gets the unknown-result text plus a stuck hint. Any
    /// other code gets only the unknown-result text with the code formatted in.
    /// </summary>
    public static string TranslateLoginResult(int code) => code switch {
        1 => Tr("LOGIN_RESULT_1"),
        2 => Tr("LOGIN_RESULT_2"),
        3 => Tr("LOGIN_RESULT_3"),
        4 => Tr("LOGIN_RESULT_4"),
        5 => Tr("LOGIN_RESULT_5"),
        6 => Tr("LOGIN_RESULT_6"),
        7 => Tr("LOGIN_RESULT_7"),
        8 => Tr("LOGIN_RESULT_8"),
        0 => TrFormat("LOGIN_RESULT_UNKNOWN", code) + " " + Tr("LOGIN_STUCK_HINT"),
        _ => TrFormat("LOGIN_RESULT_UNKNOWN", code),
    };

    public void SetLocale(string locale) {
        // An unchanged locale returns here, so nothing is saved and LocaleChanged is not raised.
        if (CurrentLocale == locale) {
            return;
        }

        ApplyLocale(locale);
        SaveLocale(locale);
        LocaleChanged?.Invoke();
    }

    /// <summary>
    /// Index 0 stands for "ru" here and in SetLocaleByOptionIndex, so the two methods mirror each
    /// other.
    /// </summary>
    public int GetLocaleOptionIndex() => CurrentLocale switch {
        "en" => 1,
        "uk" => 2,
        _ => 0,
    };

    public void SetLocaleByOptionIndex(int index) {
        // Any unlisted index, such as 5 or -1, falls back to "ru".
        string locale = index switch {
            1 => "en",
            2 => "uk",
            _ => "ru",
        };
        SetLocale(locale);
    }

    private void ApplyLocale(string locale) {
        TranslationServer.SetLocale(locale);
        CurrentLocale = locale;
        Messages.Load(locale);
    }

    /// <summary>
    /// <c>null</c> — в настройках нет достаточно понятной строки локали.
    /// </summary>
    private static string? LoadSavedLocale() {
        ClientDataMigration.EnsureMigrated();

        ConfigFile cfg = new();
        if (cfg.Load("user://client/login/settings.cfg") != Error.Ok) {
            return null;
        }

        if (!cfg.HasSectionKey(SettingsSection, SettingsKey)) {
            return null;
        }

        // An unrecognised stored string maps to null, so _Ready falls back to the system language.
        Variant value = cfg.GetValue(SettingsSection, SettingsKey, new Variant());
        return TryMapSavedLocale(value.AsString());
    }

    private static string ReadSystemLanguageCode() {
        string primary = OS.GetLocaleLanguage();
        if (string.IsNullOrWhiteSpace(primary)) {
            primary = OS.GetLocale();
        }

        return TakeLanguageLetters(primary);
    }

    private static string MapSystemLanguage(string languageCode) => languageCode switch {
        "ru" or "rus" => "ru",
        "uk" or "ukr" or "ua" => "uk",
        _ => "en",
    };

    private static string? TryMapSavedLocale(string saved) {
        string trimmed = TakeLanguageLetters(saved);
        return trimmed switch {
            "ru" or "rus" => "ru",
            "en" or "eng" => "en",
            "uk" or "ua" or "ukr" => "uk",
            _ => null,
        };
    }

    /// <summary>
    /// Returns the leading a–z run of the trimmed, lowercased input. For example, " ru_RU" gives
    /// "ru" and "en-US" gives "en". Blank input, or input starting with a non-letter, gives "".
    /// </summary>
    private static string TakeLanguageLetters(string locale) {
        if (string.IsNullOrWhiteSpace(locale)) {
            return "";
        }

        string normalized = locale.Trim().ToLowerInvariant();
        int letterCount = 0;
        while (letterCount < normalized.Length) {
            char current = normalized[letterCount];
            if (current is < 'a' or > 'z') {
                break;
            }

            letterCount++;
        }

        return letterCount == 0 ? "" : normalized[..letterCount];
    }

    private void SaveLocale(string locale) {
        ClientDataMigration.EnsureMigrated();

        ConfigFile cfg = new();
        // The load result is ignored. A missing file starts an empty config, and an existing file
        // keeps its other keys when saved.
        cfg.Load("user://client/login/settings.cfg");
        cfg.SetValue(SettingsSection, SettingsKey, locale);
        cfg.Save("user://client/login/settings.cfg");
    }
}
