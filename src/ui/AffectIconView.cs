/*
 * Displays one affect as a square icon built from stacked child controls under a single content
 * control: glow, icon, frame, loading spinner, duration pie and overlay label. Bind stores the
 * affect's data. For the same affect it reapplies the visuals in place; otherwise it bumps a
 * generation counter and calls Refresh. Refresh uses a cached texture, waits for the world's
 * AffectTextureAvailable event, or requests the texture and drops replies that arrive after a
 * rebind. PlayDespawn runs a two-phase tween, then resets to an empty slot before invoking the
 * caller's callback, and a Bind to a nonzero affect cancels it. Left-mouse or first-finger presses
 * raise Pressed.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Shows one affect (effect) as an icon inside a frame, with an optional duration pie,
/// overlay text and grayscale state, and a glow animation when it despawns.
/// </summary>
public partial class AffectIconView : PanelContainer
{
    /// <summary>Glow shown while the icon plays its despawn animation.</summary>
    private readonly AffectDespawnGlow _despawnGlow = new();
    /// <summary>
    /// Parent of every visual child; its clipping is switched off with the panel's during despawn
    /// so the shadow and glow can draw past the square.
    /// </summary>
    private readonly Control _content = new();
    private readonly TextureRect _icon = new();
    private readonly TextureRect _frame = new();
    private readonly AffectDurationPie _durationPie = new();
    private readonly Label _overlay = new();
    /// <summary>
    /// Created only in _Ready, hence the null-conditional calls: Bind with id 0 can clear the icon
    /// before the node is ready.
    /// </summary>
    private ImageLoadingSpinner _loadingSpinner;
    /// <summary>
    /// Edge length used for both width and height.
    /// </summary>
    private float _iconSizePx = 42f;
    /// <summary>
    /// Zero means an empty slot, which shows the socket style, ignores presses and skips texture
    /// loading.
    /// </summary>
    private uint _affectId;
    /// <summary>
    /// Each texture request captures this value, and OnAffectTextureReady drops replies whose
    /// captured value no longer matches.
    /// </summary>
    private uint _bindGeneration;
    private bool _grayscale;
    /// <summary>
    /// When false, Refresh never requests a texture itself and relies on the world's
    /// AffectTextureAvailable event.
    /// </summary>
    private bool _loadIcon = true;
    private string _hint = "";
    private string _overlayText = "";
    private Color _overlayColor = new Color(0.78f, 0.79f, 0.79f, 1f);
    /// <summary>
    /// Fraction of the duration elapsed, fed to the pie; at 0.85 or more the frame switches to the
    /// highlight texture.
    /// </summary>
    private float _elapsedRatio;
    private bool _despawning;
    private Tween _despawnTween;
    /// <summary>
    /// Held until the despawn tween ends; CancelDespawn nulls it so a cancelled despawn never
    /// invokes it.
    /// </summary>
    private Action _despawnFinished;
    /// <summary>
    /// Makes subscribing happen once and unsubscribing a no-op when nothing was subscribed.
    /// </summary>
    private bool _worldEventsSubscribed;

    /// <summary>
    /// Read only in ApplyFrame, so a change shows on the next Bind or Refresh, and only while the
    /// elapsed ratio is below 0.85.
    /// </summary>
    public bool CrimsonFrame { get; set; }
    /// <summary>
    /// Returns null once the icon node has been freed.
    /// </summary>
    public Texture2D IconTexture => GodotObject.IsInstanceValid(_icon) ? _icon.Texture : null;

    public event Action<AffectIconView> Pressed;

    public bool LastPressIsFinger { get; private set; }

    public bool LastPressIsEmulatedMouse { get; private set; }

    public bool IsDespawning => _despawning;

    public float IconSizePx
    {
        get => _iconSizePx;
        set
        {
            // Unchanged sizes skip resizing; the setter resizes even before _Ready, which is
            // harmless because _Ready reads the same field.
            if (Mathf.IsEqualApprox(_iconSizePx, value)) return;
            _iconSizePx = value;
            ApplyIconSize();
        }
    }

    public uint AffectId => _affectId;

    /// <summary>
    /// Children added later draw on top, so the glow sits behind the icon, the frame over the icon,
    /// and the overlay label topmost.
    /// </summary>
    public override void _Ready()
    {
        ClipContents = true;
        CustomMinimumSize = new Vector2(_iconSizePx, _iconSizePx);
        Size = CustomMinimumSize;
        // Let the press propagate to our _GuiInput instead of being swallowed
        // by the child Control stack below.
        MouseFilter = Control.MouseFilterEnum.Stop;

        ApplyPanelStyle();

        _content.MouseFilter = Control.MouseFilterEnum.Ignore;
        _content.ClipContents = true;
        _content.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_content);

        _despawnGlow.MouseFilter = Control.MouseFilterEnum.Ignore;
        _content.AddChild(_despawnGlow);

        _icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _icon.MouseFilter = Control.MouseFilterEnum.Ignore;
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        _content.AddChild(_icon);

        _frame.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _frame.StretchMode = TextureRect.StretchModeEnum.Scale;
        _frame.MouseFilter = Control.MouseFilterEnum.Ignore;
        _frame.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        _frame.SetAnchorsPreset(LayoutPreset.FullRect);
        _content.AddChild(_frame);

        _loadingSpinner = ImageLoadingSpinner.AttachTo(_content, 6);

        _durationPie.MouseFilter = Control.MouseFilterEnum.Ignore;
        _durationPie.SetAnchorsPreset(LayoutPreset.FullRect);
        _content.AddChild(_durationPie);

        _overlay.HorizontalAlignment = HorizontalAlignment.Center;
        _overlay.VerticalAlignment = VerticalAlignment.Bottom;
        _overlay.MouseFilter = Control.MouseFilterEnum.Ignore;
        _overlay.SetAnchorsPreset(LayoutPreset.FullRect);
        _overlay.OffsetBottom = -1f;
        _overlay.LabelSettings = new LabelSettings
        {
            FontSize = 9,
            FontColor = new Color(0.78f, 0.79f, 0.79f, 1f),
            OutlineSize = 2,
            OutlineColor = Colors.Black,
        };
        _overlay.Visible = false;
        _content.AddChild(_overlay);

        // Sets Ignore on the content control and every descendant, including what the spinner
        // attached, so only this panel receives input.
        SetSubtreeMousePass(_content);
        ApplyIconSize();
        // This is the only subscription point, so the world must exist when the node becomes
        // ready.
        EnsureWorldEventsSubscription();
        // A Bind made before the node was ready only stored fields; this applies them.
        if (_affectId != 0)
        {
            Refresh();
        }
    }

    public override void _ExitTree()
    {
        // Killing the tween here means a pending despawn callback is not invoked when the node
        // leaves the tree.
        UiAnimations.KillTween(ref _despawnTween);
        UnsubscribeWorldEvents();
        base._ExitTree();
    }

    public void Bind(
        uint affectId,
        string hint = null,
        bool grayscale = false,
        string overlayText = null,
        Color? overlayColor = null,
        float elapsedRatio = 0f,
        bool loadIcon = true)
    {
        // An empty binding during despawn is ignored so the running animation can finish and clear
        // the slot itself.
        if (affectId == 0 && _despawning)
        {
            return;
        }

        // Any other binding aborts the despawn, drops its callback and restores normal visuals
        // before new data is applied.
        if (_despawning)
        {
            CancelDespawn();
        }

        // Computed before _affectId is overwritten; it requires readiness because nothing was
        // applied before _Ready.
        var sameAffect = _affectId == affectId && IsNodeReady();
        _affectId = affectId;
        _grayscale = grayscale;
        _loadIcon = loadIcon;
        _hint = hint ?? "";
        _overlayText = overlayText ?? "";
        _overlayColor = overlayColor ?? new Color(0.78f, 0.79f, 0.79f, 1f);
        // Empty slots always get a zero ratio so the pie and frame highlight reset.
        _elapsedRatio = affectId == 0 ? 0f : elapsedRatio;
        if (affectId == 0)
        {
            ClearIconTexture();
        }

        // Same affect: visuals refresh but the generation stays, so an in-flight texture request
        // for it is still accepted.
        if (sameAffect)
        {
            ApplyOverlay();
            ApplyDurationPie();
            ApplyHint();
            ApplyGrayscaleMaterial();
            ApplyFrame();
            return;
        }

        // Example: Bind(5) sends a request tagged 1, then Bind(7) makes the generation 2, so the
        // reply for 5 carries 1 and is dropped.
        _bindGeneration++;
        if (IsNodeReady()) Refresh();
    }

    /// <summary>
    /// Plays the despawn glow and fade-out, then clears the view and invokes the callback.
    /// </summary>
    public void PlayDespawn(Action onFinished)
    {
        if (_despawning) return;
        // Nothing to animate, so the callback runs synchronously and no despawn state is entered.
        if (_affectId == 0 || !IsNodeReady())
        {
            onFinished?.Invoke();
            return;
        }

        _despawning = true;
        _despawnFinished = onFinished;
        UiAnimations.KillTween(ref _despawnTween);
        // The despawn panel style has a 10 px shadow, which would be clipped otherwise.
        ClipContents = false;
        _content.ClipContents = false;
        Modulate = Colors.White;
        SelfModulate = Colors.White;
        Scale = Vector2.One;
        // Centers the pivot so the later scale-down shrinks toward the middle rather than the
        // top-left corner.
        UiAnimations.ApplyPivotCenter(this);

        _durationPie.Visible = false;
        _overlay.Visible = false;
        ApplyDespawnPanelStyle();
        _despawnGlow.Intensity = 0.55f;

        _despawnTween = CreateTween();
        // Phase one runs in parallel: glow 0.55 to 1.0 over 0.5 s while self_modulate brightens
        // over 0.12 s.
        _despawnTween.SetParallel(true);
        _despawnTween.TweenMethod(Callable.From<float>(SetDespawnGlowIntensity), 0.55f, 1.0f, 0.50f)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
        _despawnTween.TweenProperty(this, "self_modulate", new Color(1.15f, 1.10f, 0.85f, 1f), 0.12f);
        // Phase two starts after phase one's longest step, at 0.5 s; alpha to 0, scale to 0.82 and
        // glow back to 0 all take 0.32 s, about 0.82 s in total.
        _despawnTween.Chain();
        _despawnTween.SetParallel(true);
        _despawnTween.TweenProperty(this, "modulate:a", 0f, 0.32f)
            .SetTrans(Tween.TransitionType.Quad)
            .SetEase(Tween.EaseType.In);
        _despawnTween.TweenProperty(this, "scale", Vector2.One * 0.82f, 0.32f)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.In);
        _despawnTween.TweenMethod(Callable.From<float>(SetDespawnGlowIntensity), 1.0f, 0.0f, 0.32f);
        _despawnTween.Finished += OnDespawnTweenFinished;
    }

    public void CancelDespawn()
    {
        if (!_despawning) return;
        UiAnimations.KillTween(ref _despawnTween);
        _despawnFinished = null;
        _despawning = false;
        ResetDespawnVisuals();
    }

    private void SetDespawnGlowIntensity(float value)
    {
        _despawnGlow.Intensity = value;
    }

    private void OnDespawnTweenFinished()
    {
        // The tween can finish after the node has been freed; then nothing is touched.
        if (!GodotObject.IsInstanceValid(this)) return;
        // State is cleared before the callback runs, so the callback can call Bind without it
        // being treated as a despawn in progress.
        var finished = _despawnFinished;
        _despawnFinished = null;
        _despawning = false;
        _affectId = 0;
        _hint = "";
        _overlayText = "";
        _elapsedRatio = 0f;
        ClearIconTexture();
        // Runs after _affectId is zeroed, so ApplyPanelStyle restores the empty socket look rather
        // than the frame.
        ResetDespawnVisuals();
        Visible = true;
        finished?.Invoke();
    }

    /// <summary>
    /// Shared by cancel and finish: undoes every property PlayDespawn changed and reapplies the
    /// overlay and pie from the current fields.
    /// </summary>
    private void ResetDespawnVisuals()
    {
        Modulate = Colors.White;
        SelfModulate = Colors.White;
        Scale = Vector2.One;
        ClipContents = true;
        _content.ClipContents = true;
        _despawnGlow.Intensity = 0f;
        ApplyPanelStyle();
        ApplyOverlay();
        ApplyDurationPie();
    }

    private void ApplyDespawnPanelStyle()
    {
        AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.18f, 0.16f, 0.08f, 0.70f),
            BorderColor = new Color(1f, 0.90f, 0.40f, 1f),
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3,
            CornerRadiusBottomRight = 3,
            ShadowColor = new Color(1f, 0.82f, 0.25f, 0.85f),
            ShadowSize = 10,
        });
    }

    public void Refresh()
    {
        // Before _Ready the child controls are not set up, so only stored fields exist.
        if (!IsNodeReady()) return;

        ApplyOverlay();
        ApplyDurationPie();
        ApplyHint();
        ApplyGrayscaleMaterial();
        ApplyFrame();

        // An empty slot or a missing image service leaves the icon blank and the spinner off.
        if (_affectId == 0 || !ImageService.TryGetInstance(out var images))
        {
            ClearIconTexture();
            return;
        }

        if (TryApplyCachedTexture(images))
        {
            return;
        }

        // Without loadIcon the picture comes from the world's own request (AffectTextureAvailable).
        if (!_loadIcon)
        {
            ClearIconTexture();
            return;
        }

        // Captured now so a reply that arrives after a later Bind is recognised as stale.
        var generation = _bindGeneration;
        _loadingSpinner?.SetActive(true);
        RequestAffectTexture(images, generation);
    }

    private void ApplyPanelStyle()
    {
        ApplyFrame();
    }

    /// Empty slots show the socket style; bound affects show the frame texture,
    /// highlighted once most of the duration has elapsed.
    private void ApplyFrame()
    {
        // Empty slot: the frame is hidden and the panel draws the socket texture instead.
        if (_affectId == 0)
        {
            _frame.Visible = false;
            AddThemeStyleboxOverride("panel", EffectSocketStyle());
            return;
        }

        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _frame.Visible = true;
        // Example: ratio 0.9 gives the highlight even when crimson; ratio 0.5 with CrimsonFrame
        // gives the crimson frame, otherwise the plain one.
        _frame.Texture = _elapsedRatio >= 0.85f
            ? V6Ui.EffectFrameHighlight
            : CrimsonFrame ? V6Ui.EffectFrameCrimson : V6Ui.EffectFrame;
    }

    /// Shared panel style for empty slots, built from the socket texture.
    private static StyleBoxTexture _socketStyle;

    private static StyleBoxTexture EffectSocketStyle()
    {
        if (_socketStyle is not null) return _socketStyle;
        _socketStyle = new StyleBoxTexture
        {
            Texture = V6Ui.EffectSocket,
            TextureMarginLeft = 6,
            TextureMarginTop = 6,
            TextureMarginRight = 6,
            TextureMarginBottom = 6,
            ContentMarginLeft = 0,
            ContentMarginTop = 0,
            ContentMarginRight = 0,
            ContentMarginBottom = 0,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
        };
        return _socketStyle;
    }

    private void ApplyIconSize()
    {
        CustomMinimumSize = new Vector2(_iconSizePx, _iconSizePx);
        Size = CustomMinimumSize;
    }

    private void ApplyDurationPie()
    {
        _durationPie.ElapsedRatio = _elapsedRatio;
    }

    private void ApplyOverlay()
    {
        var show = !string.IsNullOrEmpty(_overlayText);
        _overlay.Visible = show;
        _overlay.Text = show ? _overlayText : "";
        // The label settings are created per instance in _Ready; this overrides the default font
        // color with the bound color.
        if (_overlay.LabelSettings is not null)
            _overlay.LabelSettings.FontColor = _overlayColor;
    }

    public override void _GuiInput(InputEvent @event)
    {
        HandlePress(@event);
    }

    /// <summary>
    /// Records whether the press came from a touch (native or emulated mouse)
    /// or from a hardware mouse.
    /// </summary>
    public void NotePress(InputEvent @event)
    {
        var mouse = @event as InputEventMouseButton;
        // An emulated mouse press is a mouse-button event that ItemSlotPointer does not class as
        // hardware; both it and a screen touch count as a finger press.
        LastPressIsEmulatedMouse = mouse != null && !ItemSlotPointer.IsHardwareMouse(mouse);
        LastPressIsFinger =
            @event is InputEventScreenTouch
            || LastPressIsEmulatedMouse;
    }

    /// <summary>
    /// Raises Pressed for a left mouse press or a first-finger touch while an affect is bound.
    /// </summary>
    private void HandlePress(InputEvent @event)
    {
        // Empty slots return without accepting the event, so it stays unhandled here.
        if (_affectId == 0) return;
        // Only presses count: a left mouse button down or the first finger (index 0) touching;
        // releases and other buttons are ignored.
        if (!((@event is InputEventMouseButton mb
                && mb.ButtonIndex == MouseButton.Left
                && mb.Pressed)
              || (@event is InputEventScreenTouch touch
                  && touch.Pressed
                  && touch.Index == 0)))
        {
            return;
        }
        NotePress(@event);
        Pressed?.Invoke(this);
        // Accepts the event after Pressed is raised so it does not propagate further.
        AcceptEvent();
    }

    private void ApplyHint()
    {
        // An explicit hint wins; otherwise the affect's name from the world is used, or an empty
        // tooltip when there is none.
        if (!string.IsNullOrEmpty(_hint))
        {
            TooltipText = _hint;
            return;
        }

        var world = GameSession.Instance?.World;
        var name = world?.Affects.Find(_affectId)?.Name;
        TooltipText = string.IsNullOrEmpty(name) ? "" : name;
    }

    private void ApplyGrayscaleMaterial()
    {
        // A shared grayscale material instance; null restores normal drawing.
        _icon.Material = _grayscale ? AffectGrayscaleMaterial.Instance : null;
    }

    private void ClearIconTexture()
    {
        _icon.Texture = null;
        _loadingSpinner?.SetActive(false);
    }

    private bool TryApplyCachedTexture(ImageService images)
    {
        // A cache hit holding a null texture is treated as a miss so the normal request path runs.
        if (!images.TryGetCachedTexture(ImageCategory.Affects, _affectId, out var cached) || cached == null)
        {
            return false;
        }

        _icon.Texture = cached;
        _loadingSpinner?.SetActive(false);
        return true;
    }

    private void RequestAffectTexture(ImageService images, uint generation)
    {
        var world = GameSession.Instance?.World;
        // With a world the request goes through its Affects provider; without one it falls back to
        // the image service directly.
        if (world != null)
        {
            // Route through WorldState so the Affects provider's prefetch
            // knowledge records this request.
            world.Affects.RequestImage(
                _affectId,
                tex => OnAffectTextureReady(tex, generation, images));
            return;
        }

        images.RequestAffect(
            _affectId,
            tex => OnAffectTextureReady(tex, generation, images));
    }

    private void OnAffectTextureReady(Texture2D texture, uint generation, ImageService images)
    {
        // Drops replies for freed nodes and replies tagged with an older generation.
        if (!GodotObject.IsInstanceValid(this) || generation != _bindGeneration)
        {
            return;
        }

        // The spinner also learns whether the image service marks this affect as permanently
        // missing.
        _loadingSpinner?.ApplyLoadResult(texture, images.IsPermanentlyMissing(ImageCategory.Affects, _affectId));
        _icon.Texture = texture;
    }

    private void EnsureWorldEventsSubscription()
    {
        if (_worldEventsSubscribed) return;
        var world = GameSession.Instance?.World;
        if (world == null) return;
        world.AffectTextureAvailable += OnWorldAffectTextureAvailable;
        _worldEventsSubscribed = true;
    }

    private void UnsubscribeWorldEvents()
    {
        if (!_worldEventsSubscribed) return;
        var world = GameSession.Instance?.World;
        if (world != null) world.AffectTextureAvailable -= OnWorldAffectTextureAvailable;
        _worldEventsSubscribed = false;
    }

    private void OnWorldAffectTextureAvailable(uint affectId)
    {
        // Only an event for the currently bound nonzero affect triggers Refresh, which reruns the
        // cache lookup.
        if (!GodotObject.IsInstanceValid(this) || affectId == 0 || affectId != _affectId)
        {
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Recursive; the root itself is included when it is a Control.
    /// </summary>
    private static void SetSubtreeMousePass(Node root)
    {
        if (root is Control c)
        {
            c.MouseFilter = Control.MouseFilterEnum.Ignore;
        }

        foreach (var child in root.GetChildren())
        {
            SetSubtreeMousePass(child);
        }
    }
}
