/*
 * Keeps a most-recent-first list of up to 20 trimmed login names in a Godot ConfigFile, as a count
 * plus entry_N keys. Load returns an empty array when the file is missing or the count is not
 * positive. It reads at most 20 slots and skips blank ones. RecordSuccessfulLogin loads that list,
 * removes every case-insensitive match of the new name, puts the name first, cuts the list to 20,
 * and writes the count and entries back.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.Storage;

/// <summary>
/// Local MRU of successful login names (<c>user://client/login/history.cfg</c>).
/// </summary>
public static class LoginHistoryStore
{
    public const int MaxEntries = 20;

    private const string LoginHistoryFile = "user://client/login/history.cfg";

    private const string SettingsSection = "history";
    private const string CountKey = "count";
    private const string EntryKeyPrefix = "entry_";

    public static IReadOnlyList<string> Load()
    {
        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        if (config.Load(LoginHistoryFile) != Error.Ok)
            return Array.Empty<string>();

        var count = config.GetValue(SettingsSection, CountKey, 0).AsInt32();
        if (count <= 0)
            return Array.Empty<string>();

        // The capacity is capped so that a large stored count does not over-allocate.
        var entries = new List<string>(Math.Min(count, MaxEntries));
        for (var i = 0; i < count && i < MaxEntries; i++)
        {
            // Blank slots are skipped, so the result can be shorter than the stored count.
            var login = config.GetValue(SettingsSection, EntryKeyPrefix + i, string.Empty).AsString().Trim();
            if (login.Length > 0)
                entries.Add(login);
        }

        return entries;
    }

    public static void RecordSuccessfulLogin(string login)
    {
        var normalized = login.Trim();
        if (normalized.Length == 0)
            return;

        var entries = new List<string>(Load());
        // Walking backwards keeps RemoveAt from shifting entries not yet checked. Recording
        // "Alice" over a stored "alice" drops the old entry and keeps the new casing.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            if (string.Equals(entries[i], normalized, StringComparison.OrdinalIgnoreCase))
                entries.RemoveAt(i);
        }

        entries.Insert(0, normalized);
        // For example, 20 entries without a match plus the new one make 21, and the last is
        // dropped.
        if (entries.Count > MaxEntries)
            entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);

        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        // The load result is ignored, so a missing file starts empty and Save creates it.
        config.Load(LoginHistoryFile);
        config.SetValue(SettingsSection, CountKey, entries.Count);
        for (var i = 0; i < entries.Count; i++)
            config.SetValue(SettingsSection, EntryKeyPrefix + i, entries[i]);

        config.Save(LoginHistoryFile);
    }
}
