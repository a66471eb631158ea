/*
 * Animates a StatTextureBar's value, keeping one tween per bar in a weak table so that a new call
 * kills the old tween first.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace BeldeVex.UI;

public static partial class UiAnimations
{
    /// <summary>
    /// Weak keys keep no bar alive; an entry goes away when its bar is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<StatTextureBar, Tween> StatBarTweens = new();

    /// <summary>Runs the bar's value from <paramref name="from"/> to <paramref name="to"/>; a newer call replaces a running one.</summary>
    public static void AnimateStatBar(StatTextureBar bar, double from, double to, float duration)
    {
        if (StatBarTweens.TryGetValue(bar, out var running))
        {
            if (running.IsValid())
                running.Kill();
            StatBarTweens.Remove(bar);
        }

        bar.Value = from;
        // Equal end points or a non-positive duration set the final value at once, without a
        // tween.
        if (from.Equals(to) || duration <= 0f)
        {
            bar.Value = to;
            return;
        }

        var tween = bar.CreateTween();
        tween.TweenMethod(Callable.From<double>(value => bar.Value = value), from, to, duration)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
        StatBarTweens.Add(bar, tween);
    }
}
