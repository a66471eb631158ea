using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Short UI tweens shared by panels: fades, slide-fades and scale-fades on a control's modulate alpha,
/// position and scale. Each returns its tween so the caller can keep it and stop it with <see cref="KillTween"/>.
/// </summary>
public static partial class UiAnimations
{
    private const float StaggerFromScale = 0.94f;

    /// <summary>Stops the tween if it still runs and clears the caller's reference.</summary>
    public static void KillTween(ref Tween? tween)
    {
        if (tween != null && tween.IsValid())
            tween.Kill();
        tween = null;
    }

    /// <summary>Scales and rotates the control around its centre.</summary>
    public static void ApplyPivotCenter(Control control)
    {
        control.PivotOffset = control.Size * 0.5f;
    }

    public static Tween PlayFadeIn(Control control, float duration, Action? onComplete)
    {
        control.Modulate = WithAlpha(control.Modulate, 0f);
        var tween = control.CreateTween();
        tween.TweenProperty(control, "modulate", WithAlpha(control.Modulate, 1f), duration)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
        OnFinished(tween, onComplete);
        return tween;
    }

    /// <summary>Fades in while moving from <paramref name="offset"/> to the control's current position.</summary>
    public static Tween PlayFadeSlideIn(Control control, Vector2 offset, float duration)
    {
        var rest = control.Position;
        control.Position = rest + offset;
        control.Modulate = WithAlpha(control.Modulate, 0f);
        var tween = control.CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(control, "position", rest, duration)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
        tween.TweenProperty(control, "modulate", WithAlpha(control.Modulate, 1f), duration)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
        return tween;
    }

    /// <summary>Fades out while moving by <paramref name="offset"/>; afterwards the position is put back.</summary>
    public static Tween PlayFadeSlideOut(Control control, Vector2 offset, Action? onComplete, float duration)
    {
        var rest = control.Position;
        var tween = control.CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(control, "position", rest + offset, duration)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.In);
        tween.TweenProperty(control, "modulate", WithAlpha(control.Modulate, 0f), duration)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.In);
        tween.Finished += () =>
        {
            onComplete?.Invoke();
            if (GodotObject.IsInstanceValid(control))
                control.Position = rest;
        };
        return tween;
    }

    /// <summary>Grows from <paramref name="fromScale"/> to full size while fading in.</summary>
    public static Tween PlayScaleFadeIn(Control control, float duration, float fromScale)
    {
        control.Scale = Vector2.One * fromScale;
        control.Modulate = WithAlpha(control.Modulate, 0f);
        var tween = control.CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(control, "scale", Vector2.One, duration)
            .SetTrans(Tween.TransitionType.Back)
            .SetEase(Tween.EaseType.Out);
        tween.TweenProperty(control, "modulate", WithAlpha(control.Modulate, 1f), duration)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.Out);
        return tween;
    }

    /// <summary>Shrinks to <paramref name="endScale"/> while fading out, then calls <paramref name="onComplete"/>.</summary>
    public static Tween PlayScaleFadeOut(Control control, Action? onComplete, float duration, float endScale)
    {
        var tween = control.CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(control, "scale", Vector2.One * endScale, duration)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.In);
        tween.TweenProperty(control, "modulate", WithAlpha(control.Modulate, 0f), duration)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.In);
        OnFinished(tween, onComplete);
        return tween;
    }

    /// <summary>Scale-fades the controls in one after another, <paramref name="stagger"/> seconds apart.</summary>
    public static void PlayStaggerScaleFadeIn(IReadOnlyList<Control> controls, float stagger, float duration)
    {
        for (int i = 0; i < controls.Count; i++)
        {
            var control = controls[i];
            if (!GodotObject.IsInstanceValid(control))
                continue;

            ApplyPivotCenter(control);
            control.Scale = Vector2.One * StaggerFromScale;
            control.Modulate = WithAlpha(control.Modulate, 0f);
            var tween = control.CreateTween();
            if (i > 0 && stagger > 0f)
                tween.TweenInterval(stagger * i);
            tween.TweenProperty(control, "scale", Vector2.One, duration)
                .SetTrans(Tween.TransitionType.Back)
                .SetEase(Tween.EaseType.Out);
            tween.Parallel().TweenProperty(control, "modulate", WithAlpha(control.Modulate, 1f), duration)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.Out);
        }
    }

    private static void OnFinished(Tween tween, Action? onComplete)
    {
        if (onComplete != null)
            tween.Finished += onComplete;
    }

    private static Color WithAlpha(Color color, float alpha) => new(color.R, color.G, color.B, alpha);
}
