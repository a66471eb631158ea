/*
 * Builds the message table for the active locale, keyed by message id, from a numbered .lng file,
 * with entries sent by the server layered on top. Load and PrepareForNewSession both refill
 * _entries from the file. Load then reapplies the overrides stored for that locale, while
 * PrepareForNewSession discards every stored override. AddOrUpdate writes to both the per-locale
 * store and the live table, and TryFormat reads only the live table and fills %s markers through
 * MessageFormatter.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.Localization;

public sealed class GameMessageEntry
{
    public byte MesType { get; init; }

    public string Template { get; init; } = "";
}

/// <summary>
/// Каталог игровых сообщений по id: файл локали, затем серверные переопределения.
/// </summary>
public sealed class GameMessageCatalog
{
    private const int DefaultMesType = 8;

    private readonly Dictionary<int, GameMessageEntry> _entries = new();
    /// <summary>
    /// Overrides are kept per locale so that switching language and then back restores them through
    /// ApplyServerOverrides after the file reload has wiped _entries.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, GameMessageEntry>> _serverByLocale = new();
    private string _activeLocale = "en";

    /// <summary>Регулярная загрузка языка в сессии.</summary>
    public void Load(string locale)
    {
        _activeLocale = locale;
        LoadFileEntries(locale);
        ApplyServerOverrides(locale);
    }

    /// <summary>Полный сброс каталога перед входом в игру.</summary>
    public void PrepareForNewSession(string locale)
    {
        _activeLocale = locale;
        _serverByLocale.Clear();
        LoadFileEntries(locale);
    }

    public void AddOrUpdate(int id, byte mesType, string template)
    {
        if (id <= 0 || string.IsNullOrEmpty(template))
        {
            return;
        }

        GameMessageEntry entry = new()
        {
            MesType = mesType,
            Template = template,
        };

        // The bucket is keyed by the locale active at the time of the call, so an override
        // received under "ru" is not applied after Load("en").
        if (!_serverByLocale.TryGetValue(_activeLocale, out Dictionary<int, GameMessageEntry>? bucket))
        {
            bucket = new Dictionary<int, GameMessageEntry>();
            _serverByLocale[_activeLocale] = bucket;
        }

        bucket[id] = entry;
        _entries[id] = entry;
    }

    public bool TryFormat(int id, string[] args, out byte mesType, out string text)
    {
        // The out values are set before the lookup, so an unknown id still yields the default type
        // and an empty string.
        mesType = DefaultMesType;
        text = "";
        if (!_entries.TryGetValue(id, out GameMessageEntry? entry))
        {
            return false;
        }

        mesType = entry.MesType;
        text = MessageFormatter.Format(entry.Template, args);
        return true;
    }

    private void LoadFileEntries(string locale)
    {
        // The table is cleared first, so if reading fails it stays empty and every TryFormat
        // returns false until the next successful load.
        _entries.Clear();
        string path = ResolvePath(locale);
        IReadOnlyList<string> lines;
        try
        {
            lines = LngFileReader.ReadAllLines(path);
        }
        catch (Exception ex)
        {
            GD.PushError($"GameMessageCatalog: {ex.Message}");
            return;
        }

        for (int i = 0; i < lines.Count; i++)
        {
            // Ids are 1-based line numbers: the first line of the file becomes id 1, and an empty
            // or malformed line still takes up its id.
            _entries[i + 1] = ParseLine(i + 1, lines[i]);
        }
    }

    private void ApplyServerOverrides(string locale)
    {
        if (!_serverByLocale.TryGetValue(locale, out Dictionary<int, GameMessageEntry>? overrides))
        {
            return;
        }

        foreach ((int id, GameMessageEntry entry) in overrides)
        {
            _entries[id] = entry;
        }
    }

    /// <summary>
    /// Any locale other than "en" and "uk" falls back to the Russian file.
    /// </summary>
    private static string ResolvePath(string locale)
    {
        return locale switch
        {
            "en" => "res://localization/mes/en.mes.lng",
            "uk" => "res://localization/mes/uk.mes.lng",
            _ => "res://localization/mes/ru.mes.lng",
        };
    }

    private static GameMessageEntry ParseLine(int id, string line)
    {
        int sep = line.IndexOf('|');
        // The type prefix must be one to three characters before the first '|' and must parse as a
        // byte. For example, "12|Hello %s" gives type 12 and template "Hello %s", while "|x",
        // "1234|x" and "300|x" all fall through.
        if (sep > 0 && sep < 4 && byte.TryParse(line[..sep], out byte mesType))
        {
            return new GameMessageEntry
            {
                MesType = mesType,
                Template = line[(sep + 1)..],
            };
        }

        // A bad line becomes "MessageError #id" with the default type, so it still resolves and
        // shows which id failed.
        return new GameMessageEntry
        {
            MesType = DefaultMesType,
            Template = $"MessageError #{id}",
        };
    }
}
