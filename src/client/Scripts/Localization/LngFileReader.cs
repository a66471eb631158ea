/*
 * Loads a localization text file as a list of lines. It tries the packed resource first and falls
 * back to the assembly-embedded copy when the packed file is missing or empty, then decodes the
 * bytes by byte-order mark and splits them on any line ending. If the file is absent or empty in
 * both places, the method throws instead of returning an empty list, and GameMessageCatalog
 * catches and logs that error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Godot;
using FileAccess = Godot.FileAccess;

namespace BeldeVex.Localization;

/// <summary>
/// Чтение файлов локализации построчно.
/// </summary>
public static class LngFileReader
{

    public static IReadOnlyList<string> ReadAllLines(string resourcePath)
    {
        byte[]? bytes = FileAccess.GetFileAsBytes(resourcePath);
        if (bytes is null || bytes.Length == 0)
        {
            bytes = EmbeddedLocaleFiles.TryReadBytes(resourcePath);
        }

        if (bytes is null || bytes.Length == 0)
        {
            throw new InvalidOperationException($"LngFileReader: пустой или отсутствует {resourcePath}");
        }

        return SplitLines(Decode(bytes));
    }

    /// <summary>Кодировка по метке UTF-16, иначе UTF-8.</summary>
    private static string Decode(byte[] bytes)
    {
        // A file starting with FF FE is decoded as little-endian UTF-16 and one starting with FE
        // FF as big-endian UTF-16, with the two mark bytes skipped. Anything else is decoded as
        // UTF-8.
        if (bytes.Length >= 2)
        {
            if (bytes[0] == 0xFF && bytes[1] == 0xFE)
            {
                return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
            }

            if (bytes[0] == 0xFE && bytes[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
            }
        }

        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Accepts \n, \r and \r\n as separators. For example, "a\r\nb\n\nc" yields "a", "b", "" and
    /// "c". Empty lines in the middle are kept, but a trailing line ending adds no final empty
    /// entry.
    /// </summary>
    private static List<string> SplitLines(string text)
    {
        List<string> lines = new();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n' && text[i] != '\r')
            {
                continue;
            }

            lines.Add(text.Substring(start, i - start));
            // Skipping the '\n' after a '\r' stops a CRLF from producing an extra empty line,
            // which would shift every later message id by one.
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
            {
                i++;
            }

            start = i + 1;
        }

        if (start < text.Length)
        {
            lines.Add(text.Substring(start));
        }

        return lines;
    }
}
