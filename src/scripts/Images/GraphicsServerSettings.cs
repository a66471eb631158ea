/*
 * Keeps the graphics server mode in a static field, read once from the login settings file on
 * first access and written back only when it changes. GetBaseUrl turns the mode into the media
 * base URL: a non-empty environment override wins, an explicit mode picks its host, and Default
 * follows the client locale. The option index helpers map UI option indexes to modes and back,
 * with unknown indexes mapping to Default.
 */
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.Images;

/// <summary>
/// Выбор графического сервера — аналог BeldeVexAS3 <c>ServerSelection</c>: RU или EU.
/// По умолчанию следует языку клиента (ru / остальные).
/// </summary>
public static class GraphicsServerSettings
{
    private const string SettingsSection = "graphics";
    private const string ModeKey = "server";
    private const string SettingsPath = "user://client/login/settings.cfg";

    public enum Mode
    {
        Default = 0,
        Russia = 1,
        Europe = 2
    }

    private static Mode _mode = Mode.Default;
    private static bool _loaded;

    public static Mode Current
    {
        get
        {
            EnsureLoaded();
            return _mode;
        }
    }

    public static void SetMode(Mode mode)
    {
        EnsureLoaded();
        if (_mode == mode) return;
        _mode = mode;
        Save();
    }

    public static string GetBaseUrl()
    {
        // BELDEVEX_HTTP_BASE (e.g. http://127.0.0.1:8080) replaces https://host.
        if (System.Environment.GetEnvironmentVariable("BELDEVEX_HTTP_BASE") is { Length: > 0 } local)
            return local + "/media/";
        var host = ResolveHost();
        return "https://" + host + "/media/";
    }

    public static int GetOptionIndex(Mode mode) => mode switch
    {
        Mode.Russia => 1,
        Mode.Europe => 2,
        _ => 0
    };

    public static Mode ModeFromOptionIndex(int index) => index switch
    {
        1 => Mode.Russia,
        2 => Mode.Europe,
        _ => Mode.Default
    };

    private static string ResolveHost()
    {
        return Current switch
        {
            Mode.Russia => "graphics-ru.example",
            Mode.Europe => "graphics-eu.example",
            _ => IsRussianClientLocale() ? "graphics-ru.example" : "graphics-eu.example"
        };
    }

    /// <summary>
    /// With no locale instance yet, Default resolves to the Russian host.
    /// </summary>
    private static bool IsRussianClientLocale() =>
        Autoload.GameLocale.Instance == null ||
        Autoload.GameLocale.Instance.CurrentLocale == "ru";

    private static void EnsureLoaded()
    {
        if (_loaded) return;

        // The flag is set before the file is read, so a missing or unreadable file is not retried
        // and the mode stays Default for the session.
        _loaded = true;
        ClientDataMigration.EnsureMigrated();

        var config = new ConfigFile();
        if (config.Load(SettingsPath) != Error.Ok)
        {
            return;
        }

        var raw = (int)config.GetValue(SettingsSection, ModeKey, (int)Mode.Default);
        // Any stored value other than 1 or 2, e.g. 7, falls back to Default.
        _mode = raw == 1 ? Mode.Russia : raw == 2 ? Mode.Europe : Mode.Default;
    }

    private static void Save()
    {
        ClientDataMigration.EnsureMigrated();

        var config = new ConfigFile();
        // Loading first keeps the file's other sections and keys; a failed load leaves an empty
        // config, and that is what gets saved with the mode.
        config.Load(SettingsPath);
        config.SetValue(SettingsSection, ModeKey, (int)_mode);
        config.Save(SettingsPath);
    }
}
