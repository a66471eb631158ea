/*
 * Turns a player affect's remaining time into tooltip text, a compact overlay label, an elapsed
 * fraction and an urgency color. Both formatters break seconds into parts through Split and choose
 * the largest non-zero unit, localizing only the day suffix. All methods are static and share no
 * state.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

public static class AffectHintFormatter
{
    public static string BuildHint(PlayerAffect affect, string name)
    {
        var title = string.IsNullOrEmpty(name) ? $"#{affect.Id}" : name;
        if (!string.IsNullOrEmpty(affect.Level))
        {
            title += $" [{affect.Level}]";
        }

        var remaining = FormatRemaining(affect.RemainingSeconds);
        // With no time left, the hint is just the title, with no trailing newline.
        return string.IsNullOrEmpty(remaining) ? title : $"{title}\n{remaining}";
    }

    public static string BuildOverlay(PlayerAffect affect)
    {
        return FormatRemainingMini(affect.RemainingSeconds);
    }

    public static float ElapsedRatio(PlayerAffect affect)
    {
        // A zero initial duration would divide by zero, so it yields 0; exactly zero remaining
        // yields 1. For example, 30 of 120 seconds left gives 1 - 0.25 = 0.75.
        if (affect.RemainingSeconds < 0 || affect.InitialRemainingSeconds <= 0)
        {
            return 0f;
        }
        if (affect.RemainingSeconds <= 0)
        {
            return 1f;
        }

        var remainingRatio = Mathf.Clamp(
            (float)affect.RemainingSeconds / affect.InitialRemainingSeconds,
            0f,
            1f);
        return 1f - remainingRatio;
    }

    public static Color OverlayColor(int remainingSeconds)
    {
        // Under one minute is red and under five minutes is yellow; zero or negative falls through
        // to grey.
        if (remainingSeconds > 0 && remainingSeconds < 61)
        {
            return new Color(1f, 0.22f, 0.18f, 1f);
        }
        if (remainingSeconds > 0 && remainingSeconds < 301)
        {
            return new Color(1f, 0.92f, 0.2f, 1f);
        }
        return new Color(0.78f, 0.79f, 0.79f, 1f);
    }

    public static string FormatRemaining(int seconds)
    {
        if (seconds <= 0)
        {
            return "";
        }

        Split(seconds, out var days, out var hours, out var minutes, out var secs);
        // For example, 90061 seconds splits into 1 day, 1 hour, 1 minute and 1 second, giving "01"
        // plus the suffix and " 01:01:01".
        if (days >= 1)
        {
            var suffix = GameLocale.Tr("AFFECT_TIME_DAY_SUFFIX");
            return $"{days:D2}{suffix} {hours:D2}:{minutes:D2}:{secs:D2}";
        }
        return hours >= 1
            ? $"{hours:D2}:{minutes:D2}:{secs:D2}"
            : $"{minutes:D2}:{secs:D2}";
    }

    public static string FormatRemainingMini(int seconds)
    {
        if (seconds <= 0)
        {
            return "";
        }

        Split(seconds, out var days, out var hours, out var minutes, out var secs);
        if (days >= 1)
        {
            return $"{days:D2}{GameLocale.Tr("AFFECT_TIME_DAY_SUFFIX")}";
        }
        if (hours >= 1)
        {
            return $"{hours:D2}:{minutes:D2}";
        }
        // For example, 125 seconds gives "02m", and 45 seconds gives a bare "45".
        return minutes >= 1 ? $"{minutes:D2}m" : $"{secs:D2}";
    }

    private static void Split(
        int total,
        out int days,
        out int hours,
        out int minutes,
        out int seconds)
    {
        // Callers pass only positive totals, so every part is non-negative.
        const int daySeconds = 24 * 60 * 60;
        days = total / daySeconds;
        total -= days * daySeconds;
        hours = total / (60 * 60);
        total -= hours * 60 * 60;
        minutes = total / 60;
        seconds = total - minutes * 60;
    }
}
