/*
 * Registers UI translations with Godot's TranslationServer by reading strings.csv, from the pack
 * or the embedded copy, and building one Translation per locale column. If a probe key still
 * translates to itself afterward, it loads prebuilt strings.<locale>.translation resources for ru,
 * en and uk instead. CSV problems are logged and return early without registering anything from
 * the CSV, so the resource fallback is then what supplies the UI text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using FileAccess = Godot.FileAccess;

namespace BeldeVex.Localization;

/// <summary>
/// Регистрация UI-переводов из CSV (надёжнее .translation в PCK после autoload).
/// </summary>
public static class LocaleCsvLoader
{
    private static readonly string[] LocaleCodes = ["ru", "en", "uk"];
    private const string CsvPath = "res://localization/strings.csv";

    public static void RegisterTranslationsIfNeeded()
    {
        RegisterTranslationsFromCsv();
        if (!HasRegisteredUiTranslations())
        {
            TryLoadTranslationResources();
        }
    }

    private static bool HasRegisteredUiTranslations()
    {
        // TranslationServer returns the key unchanged when no registered translation for the
        // current locale contains it, so an unchanged probe means no UI strings are available.
        string probe = TranslationServer.Translate("LOGIN_RESULT_1").ToString();
        return probe != "LOGIN_RESULT_1";
    }

    private static bool TryLoadTranslationResources()
    {
        bool registered = false;
        foreach (string locale in LocaleCodes)
        {
            string path = $"res://localization/strings.{locale}.translation";
            if (!ResourceLoader.Exists(path))
            {
                continue;
            }

            // Reuse cache mode returns an already loaded resource for the same path instead of
            // loading a second copy.
            Translation? t = ResourceLoader.Load<Translation>(
                path, cacheMode: ResourceLoader.CacheMode.Reuse);
            if (t is null)
            {
                GD.PushError($"LocaleCsvLoader: не удалось загрузить {path}");
                continue;
            }

            TranslationServer.AddTranslation(t);
            registered = true;
        }

        return registered;
    }

    private static void RegisterTranslationsFromCsv()
    {
        byte[]? raw = FileAccess.GetFileAsBytes(CsvPath);
        if (raw is null || raw.Length == 0)
        {
            raw = EmbeddedLocaleFiles.TryReadBytes(CsvPath);
        }

        if (raw is null || raw.Length == 0)
        {
            GD.PushError($"LocaleCsvLoader: не найден {CsvPath}");
            return;
        }

        // Splitting on '\n' and trimming '\r' from each line handles both LF and CRLF files. Each
        // physical line is parsed as one row.
        string[] lines = Encoding.UTF8.GetString(raw).Split('\n');
        if (lines.Length == 0)
        {
            GD.PushError("LocaleCsvLoader: пустой CSV");
            return;
        }

        // The header must start with "keys", and every further column is a locale code. For
        // example, "keys,ru,en" gives the locales ru and en, with translations[0] for ru.
        List<string> header = ParseLine(lines[0].TrimEnd('\r'));
        if (header.Count < 2 || header[0] != "keys")
        {
            GD.PushError("LocaleCsvLoader: первая строка CSV должна начинаться с keys");
            return;
        }

        List<string> locales = [];
        for (int col = 1; col < header.Count; col++)
        {
            locales.Add(header[col].Trim());
        }

        List<Translation> translations = [];
        foreach (string locale in locales)
        {
            translations.Add(new Translation { Locale = locale });
        }

        // Data rows start at index 1; blank rows and rows with an empty key are skipped.
        for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
        {
            string line = lines[lineIndex].TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            List<string> cells = ParseLine(line);
            if (cells.Count == 0)
            {
                continue;
            }

            string key = cells[0];
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            // A row with fewer cells than locales fills only the leading locales. With the locales
            // ru, en and uk, the row "K,a,b" adds K only for ru and en. Cells beyond the header's
            // columns are ignored.
            for (int i = 0; i < locales.Count && i + 1 < cells.Count; i++)
            {
                translations[i].AddMessage(key, cells[i + 1]);
            }
        }

        foreach (Translation translation in translations)
        {
            TranslationServer.AddTranslation(translation);
        }
    }

    /// <summary>
    /// Splits one CSV row on commas that are outside double quotes. Quotes switch quoted mode on
    /// and off and are dropped, and a doubled quote inside a quoted cell gives one quote character.
    /// For example, a,"b,""c""" gives the cells a and b,"c".
    /// </summary>
    private static List<string> ParseLine(string line)
    {
        List<string> cells = [];
        StringBuilder current = new();
        bool quoted = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    continue;
                }

                quoted = !quoted;
                continue;
            }

            if (c == ',' && !quoted)
            {
                cells.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        // The last cell is always added, so an empty line gives one empty cell and a trailing
        // comma gives a trailing empty cell.
        cells.Add(current.ToString());
        return cells;
    }
}
