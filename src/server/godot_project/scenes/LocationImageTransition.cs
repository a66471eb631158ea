/*
 * Swaps the location background between two stacked TextureRect layers, animating either a
 * directional slide or a crossfade. Every play, instant show or load reset first kills any running
 * tween, then sets the outgoing layer to the old texture and the incoming layer to the new one.
 * One parallel tween animates both layers. When it finishes, the outgoing layer is hidden and the
 * incoming layer is restored to origin and full opacity, so the incoming layer is always the one
 * left on screen.
 */
using Godot;
using BeldeVex.Protocol;

namespace BeldeVex.Scenes;

/// <summary>
/// Plays a background slide or crossfade when the location image changes.
///
/// Usage from GamePlay:
/// <code>
/// _locationImageTransition.PlaySlide(oldTexture, newTexture, MoveDirection.Forward);
/// _locationImageTransition.PlayFade(oldTexture, newTexture);
/// _locationImageTransition.ShowInstant(texture);
/// </code>
/// </summary>
public partial class LocationImageTransition : Control
{
    public const float SlideDurationSeconds = 0.52f;
    public const float FadeDurationSeconds = 0.4f;

    /// <summary>
    /// Scales both axes of the Up and Down offsets, and is also the alpha the outgoing image fades
    /// to during any slide.
    /// </summary>
    private const float DiagonalSlideFactor = 0.55f;

    private TextureRect _outgoing = null!;
    private TextureRect _incoming = null!;
    /// <summary>
    /// Non-null only while a transition runs; cleared on finish or stop, which is what IsPlaying
    /// reports.
    /// </summary>
    private Tween? _activeTween;

    public bool IsPlaying => _activeTween != null;

    public override void _Ready()
    {
        // Slid layers start or end a full panel away, so clipping hides them outside the panel.
        ClipContents = true;
        _outgoing = GetNode<TextureRect>("%LocationBackgroundOutgoing");
        _incoming = GetNode<TextureRect>("%LocationBackground");

        ConfigureLayer(_outgoing);
        ConfigureLayer(_incoming);

        _outgoing.Visible = false;
    }

    public override void _ExitTree()
    {
        _activeTween?.Kill();
    }

    /// <summary>
    /// Call when gameplay begins loading a new location so no half-finished transition overlay remains.
    /// </summary>
    public void PrepareForNewLocationLoad()
    {
        StopTransition();
        // With no texture there is nothing visible to reset, so the layer's position and modulate
        // are left alone.
        if (_incoming.Texture != null)
        {
            ResetIncomingLayer();
        }

        _outgoing.Visible = false;
    }

    public void ShowInstant(Texture2D? texture)
    {
        StopTransition();
        _incoming.Texture = texture;
        ResetIncomingLayer();
        _outgoing.Visible = false;
    }

    public void PlaySlide(Texture2D? oldTexture, Texture2D? newTexture, MoveDirection direction)
    {
        var slideOffset = GetSlideOffset(direction, Size);
        // A zero offset comes from an unlaid-out panel or an unmapped direction; a fade is played
        // instead.
        if (slideOffset == Vector2.Zero)
        {
            PlayFade(oldTexture, newTexture);
            return;
        }

        StartTransition(oldTexture, newTexture, slideOffset, SlideDurationSeconds, fadeOnly: false);
    }

    public void PlayFade(Texture2D? oldTexture, Texture2D? newTexture)
    {
        StartTransition(oldTexture, newTexture, Vector2.Zero, FadeDurationSeconds, fadeOnly: true);
    }

    private void StartTransition(
        Texture2D? oldTexture,
        Texture2D? newTexture,
        Vector2 slideOffset,
        float duration,
        bool fadeOnly)
    {
        StopTransition();

        _outgoing.Texture = oldTexture;
        _outgoing.Position = Vector2.Zero;
        _outgoing.Modulate = Colors.White;
        _outgoing.Visible = true;

        _incoming.Texture = newTexture;
        // A fade starts the new image fully transparent in place; a slide starts it opaque but one
        // offset away.
        _incoming.Modulate = fadeOnly ? new Color(1f, 1f, 1f, 0f) : Colors.White;
        _incoming.Position = fadeOnly ? Vector2.Zero : slideOffset;
        _incoming.Visible = true;

        _activeTween = CreateTween();
        // Parallel mode runs every property tween at once over the same duration instead of one
        // after another.
        _activeTween.SetParallel(true);
        _activeTween.SetEase(Tween.EaseType.InOut);
        _activeTween.SetTrans(Tween.TransitionType.Sine);

        if (fadeOnly)
        {
            _activeTween.TweenProperty(_incoming, "modulate:a", 1f, duration);
            _activeTween.TweenProperty(_outgoing, "modulate:a", 0f, duration);
        }
        else
        {
            _activeTween.TweenProperty(_incoming, "position", Vector2.Zero, duration);
            // The old image leaves in the direction opposite to the one the new image entered
            // from, so the two move together.
            _activeTween.TweenProperty(_outgoing, "position", -slideOffset, duration);
            _activeTween.TweenProperty(_outgoing, "modulate:a", DiagonalSlideFactor, duration);
        }

        _activeTween.Finished += OnTransitionFinished;
    }

    private void OnTransitionFinished()
    {
        _outgoing.Visible = false;
        ResetIncomingLayer();
        _activeTween = null;
    }

    private void StopTransition()
    {
        // Killing does not run OnTransitionFinished, so layers may stay mid-animation until a
        // caller resets them.
        if (_activeTween != null)
        {
            _activeTween.Kill();
            _activeTween = null;
        }
    }

    private void ResetIncomingLayer()
    {
        _incoming.Position = Vector2.Zero;
        _incoming.Modulate = Colors.White;
    }

    private static void ConfigureLayer(TextureRect layer)
    {
        layer.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        layer.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        layer.MouseFilter = MouseFilterEnum.Ignore;
    }

    private static Vector2 GetSlideOffset(MoveDirection direction, Vector2 panelSize)
    {
        // A zero or negative size means no layout yet, so no meaningful distance exists.
        if (panelSize.X <= 0 || panelSize.Y <= 0)
        {
            return Vector2.Zero;
        }

        // For an 800x600 panel, Forward gives (0, -600), entering from above, and Up gives (440,
        // -330), entering from upper right.
        return direction switch
        {
            MoveDirection.Forward => new Vector2(0, -panelSize.Y),
            MoveDirection.Back => new Vector2(0, panelSize.Y),
            MoveDirection.Left => new Vector2(-panelSize.X, 0),
            MoveDirection.Right => new Vector2(panelSize.X, 0),
            MoveDirection.Up => new Vector2(panelSize.X * DiagonalSlideFactor, -panelSize.Y * DiagonalSlideFactor),
            MoveDirection.Down => new Vector2(-panelSize.X * DiagonalSlideFactor, panelSize.Y * DiagonalSlideFactor),
            _ => Vector2.Zero
        };
    }
}
