/*
 * Fills %s markers in a message template from left to right using at most six arguments, then
 * turns every %% into a literal %.
 */
using System;

namespace BeldeVex.Localization;

/// <summary>
/// Подстановка %s по порядку.
/// </summary>
public static class MessageFormatter
{
    private const int MaxArgumentCount = 6;

    public static string Format(string template, params string[] args)
    {
        string result = template;
        // Arguments beyond six, or beyond the number of markers, are ignored, and markers left
        // without an argument stay as "%s". For example, "%s hit %s" with ["A"] gives "A hit %s".
        int count = Math.Min(args.Length, MaxArgumentCount);
        for (int i = 0; i < count; i++)
        {
            int marker = result.IndexOf("%s", StringComparison.Ordinal);
            if (marker < 0)
            {
                break;
            }

            result = result[..marker] + args[i] + result[(marker + 2)..];
        }

        return result.Replace("%%", "%");
    }
}
