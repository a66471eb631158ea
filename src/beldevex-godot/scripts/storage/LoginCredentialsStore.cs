/*
 * Persists two login UI flags in one Godot ConfigFile and up to 20 login/password pairs in
 * another, as a count plus indexed login_N and password_N keys. Lookups trim the login and match
 * case-insensitively. SaveCredential and RemoveCredential rebuild the whole list from the stored
 * entries, dropping blanks, the given login, and any password that fails to decrypt, then rewrite
 * every entry freshly encrypted. Reading a password still held as plaintext re-saves that entry
 * encrypted.
 */
using System.Collections.Generic;
using Godot;

namespace BeldeVex.Storage;

/// <summary>
/// Local login credential persistence (<c>user://client/login/credentials.cfg</c>).
/// </summary>
public static class LoginCredentialsStore
{
    public const int MaxEntries = 20;

    private const string LoginSettingsFile = "user://client/login/settings.cfg";
    private const string LoginCredentialsFile = "user://client/login/credentials.cfg";

    private const string SettingsSection = "credentials";
    private const string UiSection = "ui";
    private const string SavePasswordKey = "save_password";
    private const string MainServerKey = "main_server";
    private const string CountKey = "count";
    private const string LoginKeyPrefix = "login_";
    private const string PasswordKeyPrefix = "password_";

    public static bool IsSavePasswordEnabled()
    {
        EnsureMigrated();
        var config = new ConfigFile();
        // A missing or unreadable settings file means saving passwords is on by default.
        if (config.Load(LoginSettingsFile) != Error.Ok)
            return true;
        return config.GetValue(UiSection, SavePasswordKey, true).AsBool();
    }

    public static void SetSavePasswordEnabled(bool enabled)
    {
        EnsureMigrated();
        var config = new ConfigFile();
        // The load result is ignored. With no file, the config starts empty and Save creates it;
        // with a file, its other keys are kept.
        config.Load(LoginSettingsFile);
        config.SetValue(UiSection, SavePasswordKey, enabled);
        config.Save(LoginSettingsFile);
    }

    public static bool LoadUseMainServer()
    {
        EnsureMigrated();
        var config = new ConfigFile();
        // The main server defaults to off when the settings file cannot be loaded.
        if (config.Load(LoginSettingsFile) != Error.Ok)
            return false;
        return config.GetValue(UiSection, MainServerKey, false).AsBool();
    }

    public static void SaveUseMainServer(bool useMain)
    {
        EnsureMigrated();
        var config = new ConfigFile();
        config.Load(LoginSettingsFile);
        config.SetValue(UiSection, MainServerKey, useMain);
        config.Save(LoginSettingsFile);
    }

    public static string? TryGetPassword(string login)
    {
        var normalized = login.Trim();
        if (normalized.Length == 0)
            return null;

        EnsureMigrated();
        var config = new ConfigFile();
        if (config.Load(LoginCredentialsFile) != Error.Ok)
            return null;

        // Reads stop at 20 entries even if the stored count is larger.
        var count = config.GetValue(SettingsSection, CountKey, 0).AsInt32();
        for (var i = 0; i < count && i < MaxEntries; i++)
        {
            var key = LoginKeyPrefix + i;
            var storedLogin = config.GetValue(SettingsSection, key, string.Empty).AsString();
            // The stored login is compared as stored, without trimming. The first case-insensitive
            // match wins.
            if (!string.Equals(storedLogin, normalized, System.StringComparison.OrdinalIgnoreCase))
                continue;

            // This is null when the stored password cannot be decrypted.
            return ReadStoredPassword(config.GetValue(SettingsSection, PasswordKeyPrefix + i, string.Empty).AsString());
        }

        return null;
    }

    public static void SaveCredential(string login, string password)
    {
        var normalizedLogin = login.Trim();
        // An empty password is never saved.
        if (normalizedLogin.Length == 0 || string.IsNullOrEmpty(password))
            return;

        var logins = new List<string>();
        var passwords = new List<string>();

        EnsureMigrated();
        var config = new ConfigFile();
        // A missing file yields an empty list, so the save creates a file holding just this login.
        config.Load(LoginCredentialsFile);

        var count = config.GetValue(SettingsSection, CountKey, 0).AsInt32();
        for (var i = 0; i < count && i < MaxEntries; i++)
        {
            var storedLogin = config.GetValue(SettingsSection, LoginKeyPrefix + i, string.Empty).AsString().Trim();
            // The existing entry for this login is skipped so that it is re-added at the front.
            // Duplicates of it are dropped the same way.
            if (storedLogin.Length == 0 || string.Equals(storedLogin, normalizedLogin, System.StringComparison.OrdinalIgnoreCase))
                continue;

            var storedPassword = ReadStoredPassword(config.GetValue(SettingsSection, PasswordKeyPrefix + i, string.Empty).AsString());
            // Entries whose passwords cannot be decrypted are dropped and will not be rewritten.
            if (storedPassword is null)
                continue;
            logins.Add(storedLogin);
            passwords.Add(storedPassword);
        }

        // The newest login goes to index 0, so the list runs most-recent-first.
        logins.Insert(0, normalizedLogin);
        passwords.Insert(0, password);
        if (logins.Count > MaxEntries)
        {
            // This only trims when 20 kept entries had no match. The new one makes 21, and the
            // oldest is dropped.
            logins.RemoveRange(MaxEntries, logins.Count - MaxEntries);
            passwords.RemoveRange(MaxEntries, passwords.Count - MaxEntries);
        }

        WriteCredentials(config, logins, passwords);
    }

    public static void RemoveCredential(string login)
    {
        var normalizedLogin = login.Trim();
        if (normalizedLogin.Length == 0)
            return;

        var logins = new List<string>();
        var passwords = new List<string>();

        EnsureMigrated();
        var config = new ConfigFile();
        // If the file cannot be loaded, there is nothing to remove.
        if (config.Load(LoginCredentialsFile) != Error.Ok)
            return;

        var count = config.GetValue(SettingsSection, CountKey, 0).AsInt32();
        for (var i = 0; i < count && i < MaxEntries; i++)
        {
            var storedLogin = config.GetValue(SettingsSection, LoginKeyPrefix + i, string.Empty).AsString().Trim();
            if (storedLogin.Length == 0 || string.Equals(storedLogin, normalizedLogin, System.StringComparison.OrdinalIgnoreCase))
                continue;

            var storedPassword = ReadStoredPassword(config.GetValue(SettingsSection, PasswordKeyPrefix + i, string.Empty).AsString());
            if (storedPassword is null)
                continue;
            logins.Add(storedLogin);
            passwords.Add(storedPassword);
        }

        // The remaining passwords are re-encrypted with new nonces as they are rewritten.
        WriteCredentials(config, logins, passwords);
    }

    private static string? ReadStoredPassword(string stored)
    {
        var plain = LoginCredentialCrypto.TryDecrypt(stored);
        if (plain is null)
            return null;

        // An unprefixed value that still decrypted is stored plaintext. It is rewritten encrypted
        // in the file.
        if (!stored.StartsWith("enc1:", System.StringComparison.Ordinal))
            MigratePlaintextEntry(stored, plain);

        return plain;
    }

    private static void MigratePlaintextEntry(string storedPlain, string password)
    {
        EnsureMigrated();
        var config = new ConfigFile();
        if (config.Load(LoginCredentialsFile) != Error.Ok)
            return;

        var count = config.GetValue(SettingsSection, CountKey, 0).AsInt32();
        for (var i = 0; i < count && i < MaxEntries; i++)
        {
            // The entry is found by its exact stored text, not by index, so only the first entry
            // with that text is rewritten.
            if (config.GetValue(SettingsSection, PasswordKeyPrefix + i, string.Empty).AsString() != storedPlain)
                continue;

            config.SetValue(SettingsSection, PasswordKeyPrefix + i, LoginCredentialCrypto.Encrypt(password));
            // This saves and returns after a single entry.
            config.Save(LoginCredentialsFile);
            return;
        }
    }

    private static void WriteCredentials(ConfigFile config, IReadOnlyList<string> logins, IReadOnlyList<string> passwords)
    {
        // Only indices below the new count are written. Keys left from an earlier, longer list
        // stay in the file, but readers stop at the count.
        config.SetValue(SettingsSection, CountKey, logins.Count);
        for (var i = 0; i < logins.Count; i++)
        {
            config.SetValue(SettingsSection, LoginKeyPrefix + i, logins[i]);
            // Every write re-encrypts with a fresh nonce, so the stored text changes even when the
            // password has not.
            config.SetValue(
                SettingsSection,
                PasswordKeyPrefix + i,
                LoginCredentialCrypto.Encrypt(passwords[i]));
        }

        config.Save(LoginCredentialsFile);
    }

    private static void EnsureMigrated() => ClientDataMigration.EnsureMigrated();
}
