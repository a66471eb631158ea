/*
 * Displays one nearby entity as a fixed-width card: an avatar with clan, wolf-status and mark
 * overlays, a one-line name tinted by relation mode, HP and MP bars, a hover hint and
 * zoom-in/zoom-out animations. Bind stores the entity, and once the node is ready ApplyEntity
 * fills the label, bars and overlays and starts an asynchronous avatar request through
 * ImageService. A bind generation counter shared by ApplyEntity, RequestAvatar and
 * NotifyAvatarTextureAvailable lets late avatar callbacks for an earlier entity be dropped. Size
 * follows a layout scale, and hit-testing goes through ContainsGlobalPoint because the card's
 * controls are set to ignore the mouse.
 */
using System;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.UI;

namespace BeldeVex.Scenes;

public partial class NearbyEntityCard : Control,
    IHintSource
{
    public const int CardWidth = 75;
    public const int AvatarHeight = 100;
    /// <summary>Высота карточки по умолчанию (каталог/демо); в мире — <see cref="LayoutHeight"/>.</summary>
    public const int CardHeight = 130;
    private const int NameTopPad = 1;

    /// <summary>Длительность масштаба карточки при появлении/исчезновении.</summary>
    public const float ZoomAnimDuration = 0.35f;
    public const int HighlightBorderWidth = 5;
    /// <summary>
    /// Dark fill shown in the avatar frame whenever there is no texture, including while a request
    /// is in flight or after it returns null.
    /// </summary>
    private static readonly Color AvatarPlaceholderColor = new Color(0.12f, 0.12f, 0.14f, 1f);

    private PanelContainer _body = null!;
    private EntityCardHighlightFrame _highlightFrame = null!;
    private PanelContainer _statsFooter = null!;
    /// <summary>
    /// Current scale/fade tween, or null when none runs; StopZoomTween kills it before a new one
    /// starts so two animations never fight over Scale.
    /// </summary>
    private Tween? _zoomTween;

    private ColorRect _avatarPlaceholder = null!;
    private TextureRect _avatarTexture = null!;
    private AvatarClanBadgeOverlay _clanOverlay = null!;
    private AvatarWolfStatusOverlay _wolfStatusOverlay = null!;
    private AvatarMarksOverlay _marksOverlay = null!;
    private ImageLoadingSpinner _avatarLoadingSpinner = null!;
    private Label _nameLabel = null!;
    private ProgressBar _hpBar = null!;
    private ProgressBar _mpBar = null!;

    public EntityBrief? Entity { get; private set; }

    /// <summary>
    /// Entity waiting to be applied; Bind can run before _Ready, so _Ready applies this once nodes
    /// are resolved.
    /// </summary>
    private EntityBrief? _pendingEntity;
    /// <summary>
    /// Bumped on every ApplyEntity; an avatar callback carries the value from its request and is
    /// ignored if the card was rebound since.
    /// </summary>
    private uint _bindGeneration;
    /// <summary>
    /// Scale stored by ApplyStandardLayout even before the node is ready, so the first
    /// ApplyCardDimensions inside ResolveNodes already uses it.
    /// </summary>
    private float _layoutScale = 1f;

    public override void _Ready()
    {
        // Must come first: ApplyEntity and the resize handler rely on the fields and overlays
        // created here.
        ResolveNodes();
        SetSubtreeMousePass(this);
        // Direct children added later also get MouseFilter.Ignore, keeping hit-testing on
        // ContainsGlobalPoint.
        ChildEnteredTree += OnChildEnteredTree;
        Resized += OnCardResized;
        if (_pendingEntity != null)
        {
            ApplyEntity(_pendingEntity);
        }
    }

    /// <summary>
    /// Keeps the highlight border matching the card's new size.
    /// </summary>
    private void OnCardResized() => _highlightFrame?.SyncToParent();

    /// <summary>Высота карточки для сетки мира (масштаб + шрифты из v6_ui).</summary>
    public static int LayoutHeight(float scale = 1f)
    {
        // The 0.01 floor keeps the sizes below from collapsing to zero or going negative.
        scale = Mathf.Max(0.01f, scale);
        // The same value is the name font size in ApplyCardDimensions, so the measured row height
        // matches the label; at scale 1 it is 12, at 0.5 the floor of 8 applies.
        int namePad = Mathf.Max(8, Mathf.RoundToInt(12f * scale));
        // Without a font the row is estimated as the font size plus 2 pixels.
        int nameRow = namePad + 2;
        if (V6Ui.TitleMediumFont != null)
            nameRow = Mathf.Max(namePad, Mathf.CeilToInt(V6Ui.TitleMediumFont.GetHeight(namePad)));
        int bar = Mathf.Max(1, Mathf.RoundToInt(6f * scale));
        int avatar = Mathf.RoundToInt(AvatarHeight * scale);
        // Avatar, name row and two bars with a 1-pixel gap after each of the first three; at scale
        // 1 with no font: 100 + 1 + 14 + 1 + 6 + 1 + 6 = 129.
        return avatar + 1
               + nameRow + 1
               + bar + 1 + bar;
    }

    public void ApplyStandardLayout(float scale = 1f)
    {
        _layoutScale = Mathf.Max(0.01f, scale);
        // Before _Ready the nodes are not resolved; the stored scale is applied later by
        // ResolveNodes.
        if (!IsNodeReady())
            return;
        ApplyCardDimensions();
    }

    private void ApplyCardDimensions()
    {
        var avatarFrame = GetNode<Control>("%AvatarFrame");
        int w = Mathf.RoundToInt(CardWidth * _layoutScale);
        int avatarH = Mathf.RoundToInt(AvatarHeight * _layoutScale);
        int barH = Mathf.Max(1, Mathf.RoundToInt(6f * _layoutScale));
        int namePad = Mathf.Max(8, Mathf.RoundToInt(12f * _layoutScale));
        // Starts from the computed height; the VBox's natural height below may replace it.
        var cardSize = new Vector2(w, LayoutHeight(_layoutScale));

        CustomMinimumSize = cardSize;
        Size = cardSize;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;

        avatarFrame.CustomMinimumSize = new Vector2(w, avatarH);
        avatarFrame.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        avatarFrame.SizeFlagsVertical = SizeFlags.ShrinkBegin;

        _hpBar.CustomMinimumSize = new Vector2(0, barH);
        _mpBar.CustomMinimumSize = new Vector2(0, barH);
        _nameLabel.AddThemeFontOverride("font", V6Ui.TitleMediumFont);
        _nameLabel.AddThemeColorOverride("font_color", V6Ui.NameColor);
        // Font size equals namePad, the size LayoutHeight measured the row with.
        _nameLabel.AddThemeFontSizeOverride("font_size", namePad);
        _nameLabel.MaxLinesVisible = 1;
        _nameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        _nameLabel.ClipText = true;
        _nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;

        var vbox = GetNodeOrNull<VBoxContainer>("Body/Margin/VBox");
        if (vbox != null)
        {
            float natural = vbox.GetCombinedMinimumSize().Y;
            float minH = avatarH + barH * 2;
            // Uses the container's real minimum height only when it at least fits the avatar and
            // both bars; a smaller value, such as one read before layout, keeps the computed
            // height.
            if (natural >= minH)
            {
                cardSize.Y = natural;
                CustomMinimumSize = cardSize;
                Size = cardSize;
            }
        }

        // Overlays are created in ResolveNodes after the first ApplyCardDimensions call, so the
        // validity checks in ApplyOverlayScale skip them on that pass.
        ApplyOverlayScale();
    }

    private void ApplyOverlayScale()
    {
        if (GodotObject.IsInstanceValid(_clanOverlay))
            _clanOverlay.ApplyVisualScale(_layoutScale);
        if (GodotObject.IsInstanceValid(_wolfStatusOverlay))
            _wolfStatusOverlay.ApplyVisualScale(_layoutScale);
        if (GodotObject.IsInstanceValid(_marksOverlay))
            _marksOverlay.ApplyVisualScale(_layoutScale);
    }

    private void OnChildEnteredTree(Node node) => SetSubtreeMousePass(node);

    /// <summary>
    /// Все Control карточки — MouseFilter.Ignore; попадание курсора определяется
    /// через <see cref="ContainsGlobalPoint"/>.
    /// </summary>
    public void SetSubtreeMousePass(Node root)
    {
        // Recurses over the whole subtree, so every Control already present under root is switched
        // to Ignore.
        if (root is Control c)
            c.MouseFilter = Control.MouseFilterEnum.Ignore;
        foreach (var child in root.GetChildren())
            SetSubtreeMousePass(child);
    }

    public void Bind(EntityBrief entity)
    {
        // Entity is set at once so hints and marks see the new entity even if the node is not
        // ready yet.
        Entity = entity;
        _pendingEntity = entity;
        if (IsNodeReady())
        {
            ApplyEntity(entity);
        }
    }

    public void PrepareAppear()
    {
        StopZoomTween();
        // CustomMinimumSize is used for the pivot because Size may not be laid out yet when the
        // card is freshly added.
        PivotOffset = CustomMinimumSize * 0.5f;
        // Starts fully shrunk and invisible; RunAppearTween grows it to normal.
        Scale = Vector2.Zero;
        Modulate = Colors.Transparent;
    }

    public void RunAppearTween(float duration = ZoomAnimDuration)
    {
        if (!GodotObject.IsInstanceValid(this))
            return;
        StopZoomTween();
        ApplyZoomPivot();
        _zoomTween = CreateTween();
        // Scale and modulate run together so the card grows and fades in over the same duration.
        _zoomTween.SetParallel(true);
        _zoomTween.SetEase(Tween.EaseType.Out);
        _zoomTween.SetTrans(Tween.TransitionType.Cubic);
        _zoomTween.TweenProperty(this, "scale", Vector2.One, duration);
        _zoomTween.TweenProperty(this, "modulate", Colors.White, duration);
        // Clears the field once the tween ends so StopZoomTween does not touch a finished tween.
        _zoomTween.Finished += () => _zoomTween = null;
    }

    public void PlayZoomOut(float duration, Action? onComplete = null)
    {
        StopZoomTween();
        ApplyZoomPivot();
        // Not parallel: the callback below runs only after the scale tween has completed.
        _zoomTween = CreateTween();
        _zoomTween.SetEase(Tween.EaseType.In);
        _zoomTween.SetTrans(Tween.TransitionType.Cubic);
        // Forces full opacity so a card cut off mid fade-in still shrinks visibly instead of
        // staying transparent.
        Modulate = Colors.White;
        _zoomTween.TweenProperty(this, "scale", Vector2.Zero, duration);
        if (onComplete != null)
            _zoomTween.TweenCallback(Callable.From(onComplete));
        _zoomTween.Finished += () => _zoomTween = null;
    }

    private void ApplyZoomPivot()
    {
        var size = Size;
        // Falls back to the minimum size when the card has not been laid out, keeping the zoom
        // centred.
        if (size.X <= 0 || size.Y <= 0)
            size = CustomMinimumSize;
        PivotOffset = size * 0.5f;
    }

    /// <summary>Для удаления в редакторе: остановить анимацию перед самоуничтожением.</summary>
    public void CancelAnimation() => StopZoomTween();

    private void StopZoomTween()
    {
        if (_zoomTween != null && _zoomTween.IsValid())
            _zoomTween.Kill();
        _zoomTween = null;
    }

    public void SetHighlight(EntityCardHighlight highlight)
    {
        if (!GodotObject.IsInstanceValid(_highlightFrame))
            return;
        // Syncs first so the frame is applied at the card's current size.
        _highlightFrame.SyncToParent();
        _highlightFrame.Apply(highlight);
    }

    public bool ContainsGlobalPoint(Vector2 globalPoint)
    {
        // The card's own rectangle is tested first; child controls are tested next, so overlays or
        // the highlight frame reaching past the card still count as a hit.
        if (GetGlobalRect().HasPoint(globalPoint))
            return true;
        return ContainsGlobalPointInChildren(this, globalPoint);
    }

    private static bool ContainsGlobalPointInChildren(Node node, Vector2 globalPoint)
    {
        for (int i = 0; i < node.GetChildCount(); i++)
        {
            if (node.GetChild(i) is not Control cc)
                continue;
            // A hidden control is skipped together with its whole subtree.
            if (!cc.Visible)
                continue;
            var rect = cc.GetGlobalRect();
            // Zero-size controls are not hits themselves, but their children are still searched
            // below.
            if (rect.Size.X > 0 && rect.Size.Y > 0 && rect.HasPoint(globalPoint))
                return true;
            if (ContainsGlobalPointInChildren(cc, globalPoint))
                return true;
        }

        return false;
    }

    private void ResolveNodes()
    {
        _body = GetNode<PanelContainer>("Body");
        _statsFooter = GetNode<PanelContainer>("%StatsFooter");
        _avatarPlaceholder = GetNode<ColorRect>("%AvatarPlaceholder");
        _avatarTexture = GetNode<TextureRect>("%AvatarTexture");
        _nameLabel = GetNode<Label>("%NameLabel");
        _hpBar = GetNode<ProgressBar>("%HpBar");
        _mpBar = GetNode<ProgressBar>("%MpBar");
        // First sizing pass, before the margins, footer style and bar setup below change the
        // content's minimum size.
        ApplyCardDimensions();

        var avatarFrame = GetNode<Control>("%AvatarFrame");
        avatarFrame.ClipContents = true;

        var bodyMargin = _body.GetNode<MarginContainer>("Margin");
        bodyMargin.AddThemeConstantOverride("margin_left", 0);
        bodyMargin.AddThemeConstantOverride("margin_top", 0);
        bodyMargin.AddThemeConstantOverride("margin_right", 0);
        bodyMargin.AddThemeConstantOverride("margin_bottom", 0);
        var vbox = bodyMargin.GetNode<VBoxContainer>("VBox");
        vbox.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _statsFooter.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        // The footer's 1-pixel top content margin separates the name row from the bars.
        _statsFooter.AddThemeStyleboxOverride("panel", CreateStatsFooterStyle());

        ConfigureStatBar(_hpBar, new Color(0.75f, 0.22f, 0.22f, 1f));
        ConfigureStatBar(_mpBar, new Color(0.28f, 0.42f, 0.82f, 1f));

        // With IgnoreSize plus KeepAspectCovered the image fills the frame and is cropped by
        // ClipContents rather than stretched.
        _avatarTexture.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _avatarTexture.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        // ZIndex order puts marks (1) under the clan badge (2), which is under the wolf status
        // (4).
        _clanOverlay = new AvatarClanBadgeOverlay { ZIndex = 2 };
        avatarFrame.AddChild(_clanOverlay, false, InternalMode.Disabled);
        _marksOverlay = new AvatarMarksOverlay { ZIndex = 1 };
        avatarFrame.AddChild(_marksOverlay, false, InternalMode.Disabled);
        _wolfStatusOverlay = new AvatarWolfStatusOverlay { ZIndex = 4 };
        avatarFrame.AddChild(_wolfStatusOverlay, false, InternalMode.Disabled);
        _avatarLoadingSpinner = ImageLoadingSpinner.AttachTo(avatarFrame, 5);
        ApplyOverlayScale();

        _body.AddThemeStyleboxOverride("panel", CreateBodyStyle());

        // Second sizing pass: ConfigureStatBar reset the bar heights to 6, and the content styles
        // are now in place, so the natural height is measured again.
        ApplyCardDimensions();
        _highlightFrame = new EntityCardHighlightFrame { ZIndex = 5 };
        AddChild(_highlightFrame, false, InternalMode.Disabled);
        _highlightFrame.SyncToParent();
        SetSubtreeMousePass(this);
    }

    private void ApplyRelationNameColor(EntityBrief entity)
    {
        var session = GameSession.Instance;
        // Without a session the name keeps the colour it already had.
        if (session == null)
            return;
        var mode = session.World.ResolveEntityMode(entity);
        if (mode == OnlinePlayerUserMode.None)
        {
            // Resets explicitly so a relation colour from a previously bound entity does not
            // remain.
            _nameLabel.AddThemeColorOverride("font_color", V6Ui.NameColor);
            return;
        }

        uint bgr = ChatColors.UserModeColorBgr(mode);
        _nameLabel.AddThemeColorOverride("font_color", DelphiBgrToColor(bgr));
    }

    /// <summary>Delphi TColor stores channels in BGR order (e.g. $0000FF = red).</summary>
    private static Color DelphiBgrToColor(uint bgr)
    {
        uint r = bgr & 0xFF;
        uint g = (bgr >> 8) & 0xFF;
        // For example 0x00FF00 gives g = 255 and r = b = 0, pure green.
        uint b = (bgr >> 16) & 0xFF;
        return new Color(r / 255f, g / 255f, b / 255f);
    }

    private void ApplyEntity(EntityBrief entity)
    {
        _bindGeneration++;
        uint generation = _bindGeneration;

        // Captions longer than 14 characters are cut; the label's TrimEllipsis also trims anything
        // that still does not fit.
        _nameLabel.Text = TruncateCaption(entity.Caption);
        ApplyRelationNameColor(entity);
        // Clamped to 0..74, the range ConfigureStatBar sets as MaxValue.
        _hpBar.Value = Mathf.Clamp(entity.DisplayHp, 0, 74);
        _mpBar.Value = Mathf.Clamp(entity.DisplayMp, 0, 74);
        TooltipText = "";

        // Clears the previous entity's avatar before requesting the new one, so a stale image
        // never shows under a new name.
        ResetAvatarVisual();
        RequestAvatar(entity, generation);
        BindClanOverlay(entity);
        BindWolfStatusOverlay(entity);
        RefreshAvatarMarks();
    }

    public void RefreshAvatarMarks()
    {
        if (!GodotObject.IsInstanceValid(_marksOverlay))
            return;
        var entity = Entity;
        var world = GameSession.Instance?.World;
        // Clears the marks when either the entity or the world is missing.
        if (entity == null || world == null)
        {
            _marksOverlay.Clear();
            return;
        }

        _marksOverlay.Bind(AvatarMarks.ForEntity(entity, world));
    }

    private void BindWolfStatusOverlay(EntityBrief entity)
    {
        if (!GodotObject.IsInstanceValid(_wolfStatusOverlay))
            return;
        _wolfStatusOverlay.Bind(entity.WolfStatus, entity.ClanId);
    }

    private void BindClanOverlay(EntityBrief entity)
    {
        if (!GodotObject.IsInstanceValid(_clanOverlay))
            return;
        // Requires GameSession.Instance to be non-null when an entity is applied.
        var registry = GameSession.Instance!.World.Clans;
        bool showWar = AvatarClanBadgeOverlay.ShouldShowClanWar(
            entity.ClanId, entity.ClanRange, registry);
        _clanOverlay.Bind(
            registry,
            entity.ClanId,
            entity.ClanRange,
            showWar,
            entity.IsFamil);
    }

    private static StyleBoxFlat CreateStatsFooterStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.14f, 0.15f, 0.18f, 1f),
            ContentMarginTop = 1f,
            ContentMarginBottom = 0f,
            ContentMarginLeft = 0f,
            ContentMarginRight = 0f,
        };
    }

    private static void ConfigureStatBar(ProgressBar bar, Color fillColor)
    {
        bar.CustomMinimumSize = new Vector2(0, 6);
        bar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        bar.ShowPercentage = false;
        // Same 74 that ApplyEntity clamps to and the hint shows as the maximum.
        bar.MaxValue = 74;

        bar.Modulate = Colors.White;

        bar.AddThemeStyleboxOverride("background", new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.1f, 0.12f, 1f),
        });
        bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat
        {
            BgColor = fillColor,
        });
    }

    private static StyleBoxFlat CreateBodyStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.05f, 0.04f, 1f),
        };
    }

    public void NotifyAvatarTextureAvailable(uint avatarId)
    {
        // Ignores notifications for other avatars and for id 0, which is never requested.
        if (Entity == null || avatarId == 0 || Entity.AvatarId != avatarId)
            return;
        // Already showing a texture, so nothing to do.
        if (_avatarTexture.Visible && _avatarTexture.Texture != null)
            return;
        if (ImageService.TryGetInstance(out var svc)
            && svc.TryGetCachedTexture(ImageCategory.Avatars, avatarId, out var cached)
            && cached != null)
        {
            ApplyAvatarTexture(cached);
            return;
        }

        // Reuses the current generation so this request's result is not dropped as stale.
        RequestAvatar(Entity, _bindGeneration);
    }

    private void ResetAvatarVisual()
    {
        _avatarTexture.Texture = null;
        _avatarPlaceholder.Color = AvatarPlaceholderColor;
        _avatarPlaceholder.Visible = true;
        _avatarTexture.Visible = false;
    }

    private void RequestAvatar(EntityBrief entity, uint generation)
    {
        // Id 0 means no avatar: the placeholder stays and the spinner is not started.
        if (entity.AvatarId == 0)
            return;

        _avatarLoadingSpinner?.SetActive(true);
        ImageService.Instance.RequestAvatar(entity.AvatarId, entity.AvatarUpdateTime, texture =>
        {
            // Drops the result if the card was freed or rebound to another entity while loading.
            if (!GodotObject.IsInstanceValid(this) || generation != _bindGeneration)
                return;

            if (texture == null)
            {
                ResetAvatarVisual();
                // The spinner is told whether the avatar is permanently missing or may still load
                // later.
                _avatarLoadingSpinner?.ApplyLoadResult(null,
                    ImageService.Instance.IsPermanentlyMissing(ImageCategory.Avatars, entity.AvatarId));
                return;
            }

            ApplyAvatarTexture(texture);
        });
    }

    private void ApplyAvatarTexture(Texture2D texture)
    {
        _avatarTexture.Texture = texture;
        _avatarPlaceholder.Visible = false;
        _avatarTexture.Visible = true;
        _avatarLoadingSpinner?.SetActive(false);
    }

    private static string TruncateCaption(string caption)
    {
        if (caption.Length <= 14)
            return caption;
        // Keeps 13 characters plus the ellipsis, so the result is 14 characters long, e.g. a
        // 20-character caption becomes its first 13 characters followed by "…".
        return caption[..13] + "…";
    }

    public bool TryBuildHint(Vector2 localPosition, out HintDocument document)
    {
        // A card with no entity yields an empty document, so false is returned and no hint shows;
        // an entity always adds at least its stats text.
        document = Entity == null ? new HintDocument() : BuildHintDocument(Entity);
        return document.Pieces.Count > 0;
    }

    private static HintDocument BuildHintDocument(EntityBrief entity)
    {
        string stats = $"ур. {entity.Level}\nHP: {entity.DisplayHp}/74";
        if (entity.DisplayMp > 0)
            stats += $"\nMP: {entity.DisplayMp}/74";
        // A title of "0" is treated the same as no title.
        if (!string.IsNullOrEmpty(entity.HonorTitle) && entity.HonorTitle != "0")
            stats = stats + "\n" + entity.HonorTitle;

        var document = new HintDocument();
        // A caption like "[Clan]Name" is split at its first ']' into "[Clan]" in bold and "Name"
        // in normal weight; Caption must be non-null here.
        if (entity.Caption.Length > 0 && entity.Caption[0] == '[' && entity.Caption.Contains(']'))
        {
            int close = entity.Caption.IndexOf(']');
            document.AddSpans(
            [
                new HintSpan { Text = entity.Caption[..(close + 1)], Bold = true },
                new HintSpan { Text = entity.Caption[(close + 1)..], Bold = false },
            ], HintAlign.Center, 20);
        }
        else if (!string.IsNullOrWhiteSpace(entity.Caption))
        {
            document.AddText(entity.Caption, null, 20, true, false, HintAlign.Center, 0f);
        }

        if (stats.Length > 0)
        {
            document.AddGap(6f);
            document.AddText(stats, HintPalette.Description, 16, false, true, HintAlign.Left, 0f);
        }

        // Sealed before returning so the finished document is handed to the caller as is.
        document.Seal();
        return document;
    }
}
