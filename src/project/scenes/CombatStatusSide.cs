/*
 * Shows one combatant's side of the combat status strip: an avatar with clan, wolf-status and
 * marks overlays, name and level labels, HP and MP bars, and an affect grid. It can lay these out
 * as a landscape row or as a portrait dock. Bind fills the side from a CombatantView. When the
 * stored profile still matches, only the bars and pending images are refreshed; otherwise the
 * whole side is rebuilt and a new avatar request is tagged with a fresh generation number. In
 * landscape the children stay inside the Row HBoxContainer, ordered by AlignRight. In portrait
 * they are reparented under this control and placed at absolute positions scaled from a 274-pixel
 * design height. Resized signals, SetPortraitDock and RefreshLayout rerun these passes, several of
 * them deferred.
 */
using Godot;

namespace BeldeVex.Scenes;

using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.UI;


public partial class CombatStatusSide : Control
{
    /// <summary>Дефолт аватара 75×100; фрейм 90×120 больше на 15px по ширине и 20px по высоте.</summary>
    public const int AvatarWidth = 75;

    public const int AvatarHeight = 100;
    /// <summary>
    /// In landscape the outer frame container is larger than the photo block, and ApplyAvatarLayout
    /// centres the block inside it. At scale 1 the offset is ((90-75)/2, (120-100)/2) = (7.5, 10).
    /// </summary>
    public const int AvatarFrameWidth = 90;
    public const int AvatarFrameHeight = 120;
    public const int PlayerAvatarBlockMarginLeft = 0;
    public const int PlayerAvatarBlockMarginTop = 5;
    public const int EnemyAvatarBlockMarginRight = 0;
    public const int EnemyAvatarBlockMarginTop = 5;
    public const int InfoBlockMarginTop = 5;
    public const int PlayerBarsBottomMargin = 6;
    public const int PlayerBarsGapAfterAvatar = 8;
    public const int PlayerBarsCenterInset = 4;
    /// <summary>
    /// In landscape the bars take 75% of the full width computed by LayoutPlayerBars or
    /// LayoutEnemyBars. ExpandLandscapeEffects adds the remaining 25% of that width to the effects
    /// grid.
    /// </summary>
    private const float LandscapeBarWidthScale = 0.75f;
    public const float PlayerBarHeight = 22.0f;
    public const float PlayerBarsSeparation = 2.0f;
    /// <summary>
    /// Set only through SetPortraitDock. Nearly every Resolve* helper branches on it, so changing
    /// it must be followed by a layout pass.
    /// </summary>
    private bool _portraitDock;
    /// <summary>
    /// Written only by ApplyPortraitFlankChildLayout from the control height, and reset to 0 when
    /// returning to landscape. PortraitScale floors it, so portrait sizes stay above zero before
    /// the first flank pass.
    /// </summary>
    private float _portraitDesignScale;
    /// <summary>
    /// Re-entrancy guard for the portrait pass. That pass reparents and resizes children, which can
    /// fire Resized back into OnSideResized while it is still running.
    /// </summary>
    private bool _applyingPortraitLayout;
    private TextureRect _avatarBorder;
    private MarginContainer _avatarBlockMargin;
    private Control _avatarFrame;
    private ColorRect _avatarPlaceholder;
    private TextureRect _avatarTexture;
    private AvatarClanBadgeOverlay _clanOverlay;
    private AvatarWolfStatusOverlay _wolfStatusOverlay;
    private AvatarMarksOverlay _marksOverlay;
    private ImageLoadingSpinner _avatarLoadingSpinner;
    private VBoxContainer _barsBlock;
    private StatTextureBar _hpBar;
    private StatTextureBar _mpBar;
    private Label _nameLabel;
    private Label _levelsLabel;
    private HBoxContainer _effectsSlot;
    private AffectGridView _affectGrid;
    private Control _targetLeftInset;
    private HBoxContainer _row;
    /// <summary>
    /// Incremented by each full Bind, by Clear and by ClearImmediate. Avatar callbacks capture the
    /// value at request time and return without effect once it has moved on.
    /// </summary>
    private uint _bindGeneration;
    private Tween _appearTween;
    /// <summary>
    /// True from a full Bind until the next Clear or ClearImmediate. Bind uses it to tell a first
    /// showing, which plays the appear animation, from an update of a side already on screen.
    /// </summary>
    private bool _contentVisible;
    /// <summary>
    /// Height reserved by SetPortraitLocInfoHeight. ResolveEffectsVisualScale subtracts it from the
    /// available height.
    /// </summary>
    private float _portraitLocInfoHeight;

    /// <summary>
    /// Last HP and MP display values put on the bars, used as the start of the next animation. A
    /// value of -1 means nothing was shown since the last clear, so the bar's current Value is used
    /// as the start instead.
    /// </summary>
    private int _lastHp = -1;
    private int _lastMp = -1;
    /// <summary>
    /// Profile snapshot written by StoreProfile and compared by HasSameProfile.
    /// NotifyAvatarTextureAvailable and NotifyClanTextureAvailable also match incoming ids against
    /// it.
    /// </summary>
    private uint _boundAvatarId;
    private uint _boundAvatarUpdateTime;
    private string _boundName = "";
    private int _boundLevel = -1;
    private int _boundReligionLevel = -1;
    private int _boundReligion = -1;
    private int _boundReligionStatus = -1;
    private int _boundClanId = -1;
    private int _boundClanRange = -1;
    private int _boundWolfStatus = -1;
    private bool _boundIsGroupLeader;
    private bool _boundShowMpBar;
    private bool _boundIsFamil;
    /// <summary>
    /// View kept for RefreshAvatarMarks, which can run later without a view argument. _hasMarkView
    /// records whether it holds a bound view and is reset by both clear paths.
    /// </summary>
    private CombatantView _markView;
    private bool _hasMarkView;
    /// <summary>
    /// Unscaled bar width written by LayoutPlayerBars or LayoutEnemyBars and read by
    /// ExpandLandscapeEffects within the same ApplyBarsLayout call. The effects step must therefore
    /// run after the bar step.
    /// </summary>
    private float _landscapeBarFullWidth;

    private static readonly Color AvatarPlaceholderColor = new Color(0.12f, 0.12f, 0.14f);

    public void SetPortraitDock(bool enabled)
    {
        // Same mode requested again. Portrait still re-lays out because the container size may
        // have changed; landscape does nothing.
        if (_portraitDock == enabled)
        {
            if (enabled)
            {
                RefreshLayout();
            }

            return;
        }

        _portraitDock = enabled;
        // Leaving portrait must first move the avatar block, info block, effects slot and labels
        // back into Row. The landscape passes in RefreshLayout reorder Row by child index and
        // expect those nodes to be its children.
        if (!enabled)
        {
            RestoreLandscapeChildStructure();
        }

        RefreshLayout();
    }

    public void SetPortraitLocInfoHeight(float height)
    {
        // Negative heights clamp to 0. In landscape the value is only stored; it is used the next
        // time portrait layout runs.
        _portraitLocInfoHeight = Mathf.Max(0, height);
        if (_portraitDock)
        {
            ApplyBarsLayout();
        }
    }

    private float PortraitScale
    {
        get
        {
            // Landscape always uses 1. In portrait the design scale is 0 until the first flank
            // pass, and the 0.01 floor keeps derived sizes from collapsing to zero.
            return _portraitDock ? Mathf.Max(0.01f, _portraitDesignScale) : 1f;
        }
    }

    (int Width, int Height, int BlockWidth, int BlockHeight) ResolveAvatarMetrics()
    {
        // Width and Height are the outer frame, BlockWidth and BlockHeight the photo itself.
        // Portrait has no border frame, so both pairs are the photo size; in landscape, at scale
        // 1, the result is (90, 120, 75, 100).
        float scale = PortraitScale;
        int blockWidth = Mathf.RoundToInt(AvatarWidth * scale);
        int blockHeight = Mathf.RoundToInt(AvatarHeight * scale);
        if (_portraitDock)
        {
            return (blockWidth, blockHeight, blockWidth, blockHeight);
        }
        return (
            Mathf.RoundToInt(AvatarFrameWidth * scale),
            Mathf.RoundToInt(AvatarFrameHeight * scale),
            blockWidth,
            blockHeight
        );
    }

    private float ResolveBarHeight()
    {
        if (!_portraitDock)
        {
            // Landscape bars are a fixed 28 px tall. The portrait value is replaced inside
            // ApplyBarsLayout by its own 20 × height/274 figure.
            return 28f;
        }

        return PlayerBarHeight * PortraitScale * 1.25f;
    }

    private float ResolveBarsSeparation()
    {
        if (!_portraitDock)
        {
            return PlayerBarsSeparation;
        }

        // Floored at 2 so scaled-down portrait bars keep a visible gap.
        return Mathf.Max(2f, PlayerBarsSeparation * PortraitScale);
    }

    public int ResolveBarFontSize()
    {
        if (!_portraitDock)
        {
            return 16;
        }

        // Portrait scales 13 pt by height over 274. At a height of 300 this gives 13×300/274 ≈
        // 14.2, which rounds to 14; at 206 it gives about 9.8, rounding to 10, and 10 is also the
        // floor.
        return Mathf.Max(10, Mathf.RoundToInt(13f * Size.Y / 274f));
    }

    private float ResolveBarsBottomMargin()
    {
        // Landscape PortraitScale is 1, so this returns 6. The same applies to the gap below,
        // which gives 8.
        return PlayerBarsBottomMargin * PortraitScale;
    }

    private float ResolveBarsGapAfterAvatar()
    {
        return PlayerBarsGapAfterAvatar * PortraitScale;
    }

    private int ResolveInfoBlockMarginTop()
    {
        if (!_portraitDock)
        {
            return InfoBlockMarginTop;
        }

        // Portrait places the info block absolutely, so no theme margin is added.
        return 0;
    }

    private int ResolveAvatarBlockMarginTop()
    {
        // Both sides use 5 px in landscape, where the scale factor is 1. Portrait uses 0 because
        // the block is positioned explicitly.
        if (!_portraitDock)
        {
            if (!AlignRight)
            {
                return Mathf.RoundToInt(PlayerAvatarBlockMarginTop * PortraitScale);
            }

            return Mathf.RoundToInt(EnemyAvatarBlockMarginTop * PortraitScale);
        }

        return 0;
    }

    [Export]
    public bool AlignRight { get; set; }

    public bool HasContent
    {
        get { return _contentVisible; }
    }

    public override void _Ready()
    {
        // Node references must be resolved first, since every later step writes through these
        // fields.
        ResolveNodes();

        // Clipping follows the mode here. RefreshLayout and ApplyLayoutDirection set it again, and
        // the portrait flank pass turns it on.
        ClipContents = !_portraitDock;
        ApplyLayoutDirection();
        ApplyAvatarBlockLayout();

        // IgnoreSize lets any image size fit the frame. KeepAspectCovered fills the whole block
        // and crops the overflow rather than letterboxing.
        _avatarTexture.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _avatarTexture.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;

        BindTreeSignals();

        // Deferred so these run once the container has a real Size. ApplyBarsLayout returns early
        // while either dimension is still 1 or less.
        CallDeferred(MethodName.ApplyTargetLeftInset);
        CallDeferred(MethodName.ApplyAvatarLayout);
        CallDeferred(MethodName.ApplyBarsLayout);
        // The side starts hidden with a reset generation until the first Bind.
        ClearImmediate();
    }

    public override void _EnterTree()
    {
        // The first entry happens before _Ready, which does its own binding. Later re-entries
        // restore the connections that _ExitTree removed.
        if (IsNodeReady())
        {
            BindTreeSignals();
        }
    }

    public override void _ExitTree()
    {
        UnbindTreeSignals();
    }

    private void BindTreeSignals()
    {
        // Both this control's and Row's size changes drive the same relayout. Row may be missing
        // or freed, so it is checked first.
        GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.Resized, Callable.From(OnSideResized));
        if (GodotObject.IsInstanceValid(_row))
        {
            GodotSignalUtil.ConnectIfMissing(_row, Control.SignalName.Resized, Callable.From(OnSideResized));
        }
    }

    private void UnbindTreeSignals()
    {
        GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.Resized, Callable.From(OnSideResized));
        if (GodotObject.IsInstanceValid(_row))
        {
            GodotSignalUtil.DisconnectIfConnected(_row, Control.SignalName.Resized, Callable.From(OnSideResized));
        }
    }

    private void OnSideResized()
    {
        // Ignored while the portrait pass is running, because its own child moves trigger Resized.
        if (_applyingPortraitLayout)
        {
            return;
        }

        ApplyTargetLeftInset();
        ApplyAvatarLayout();
        // The portrait flank pass ends with ApplyBarsLayout itself, so only landscape calls it
        // directly here.
        if (_portraitDock)
        {
            ApplyPortraitFlankChildLayout();
        }
        else
        {
            ApplyBarsLayout();
        }
    }

    public void Bind(CombatantView view)
    {
        _markView = view;
        _hasMarkView = true;
        // Fast path when the same combatant is still shown. Labels are not rewritten, the avatar
        // is not reset, and the generation is not bumped, so an avatar request still in flight can
        // complete; only the bars and pending images refresh.
        if (_contentVisible && HasSameProfile(view))
        {
            ApplyStats(view);
            RefreshPendingAvatar();
            RefreshPendingClanBadge();
            RefreshAvatarMarks();
            return;
        }

        // Captured before the flag flips, so the appear animation plays only when the side was
        // hidden.
        bool wasHidden = !_contentVisible;
        // In portrait, Row stays hidden because its children are reparented and drawn directly
        // under this control.
        _row.Visible = !_portraitDock;
        _contentVisible = true;
        StoreProfile(view);

        _nameLabel.Text = view.Name;
        _levelsLabel.Text = FormatLevels(view.Level, view.ReligionLevel);

        _barsBlock.Visible = true;
        // Animate from the last shown value. After a clear (-1), start from whatever value the bar
        // currently holds.
        double hpFrom = _lastHp >= 0 ? _lastHp : _hpBar.Value;
        double mpFrom = _lastMp >= 0 ? _lastMp : _mpBar.Value;
        UiAnimations.AnimateStatBar(_hpBar, hpFrom, view.DisplayHp, 0.35f);
        // MP is animated only when the bar will be visible. A hidden bar just takes the value
        // directly.
        if (view.DisplayMp > 0 || view.ShowMpBar)
        {
            UiAnimations.AnimateStatBar(_mpBar, mpFrom, view.DisplayMp, 0.35f);
        }
        else
        {
            _mpBar.Value = view.DisplayMp;
        }

        _lastHp = view.DisplayHp;
        _lastMp = view.DisplayMp;

        ApplyBarCaptions(view);
        // The MP bar is hidden when MP is 0 and the view does not ask for it.
        _mpBar.Visible = view.DisplayMp > 0 || view.ShowMpBar;

        if (wasHidden)
        {
            PlayAppear();
        }

        if (_portraitDock)
        {
            // Deferred so the portrait pass measures the new name text. The right side sizes its
            // label from that measurement.
            CallDeferred(MethodName.ApplyPortraitFlankChildLayout);
        }

        // Bumped before the request so callbacks from any earlier request are dropped.
        _bindGeneration++;
        uint generation = _bindGeneration;

        // Shows the dark placeholder until RequestAvatar's callback or a cached texture arrives.
        ResetAvatarVisual();
        RequestAvatar(view.AvatarId, view.AvatarUpdateTime, generation);
        BindClanOverlay(view);
        BindWolfStatusOverlay(view);
        RefreshAvatarMarks();
    }

    public void RefreshAvatarMarks()
    {
        if (!GodotObject.IsInstanceValid(_marksOverlay))
        {
            return;
        }

        // With no content, or no view bound since the last clear, the overlay is emptied instead
        // of bound.
        if (!_contentVisible || !_hasMarkView)
        {
            _marksOverlay.Clear();
            return;
        }

        WorldState world = GameSession.Instance?.World;
        if (world == null)
        {
            _marksOverlay.Clear();
            return;
        }

        AvatarMarks marks;
        // The right side computes marks from the bound combatant; the left side takes them from
        // the player state in the world and ignores _markView.
        if (AlignRight)
        {
            marks = AvatarMarks.ForCombatant(_markView.ToMarkSource(), world);
        }
        else
        {
            marks = AvatarMarks.ForPlayer(world);
        }

        _marksOverlay.Bind(marks);
    }

    private void BindWolfStatusOverlay(CombatantView view)
    {
        if (!GodotObject.IsInstanceValid(_wolfStatusOverlay))
        {
            return;
        }

        // Skipped when the overlay has been freed.
        _wolfStatusOverlay.Bind(view.WolfStatus, view.ClanId);
    }

    private bool HasSameProfile(CombatantView view)
    {
        // HP and MP are deliberately left out, so stat changes take Bind's fast path. A change in
        // any listed field, such as Level, causes a full rebind, including an avatar reset and a
        // new request.
        return view.Name == _boundName
            && view.AvatarId == _boundAvatarId
            && view.AvatarUpdateTime == _boundAvatarUpdateTime
            && view.Level == _boundLevel
            && view.ReligionLevel == _boundReligionLevel
            && view.Religion == _boundReligion
            && view.ReligionStatus == _boundReligionStatus
            && view.ClanId == _boundClanId
            && view.ClanRange == _boundClanRange
            && view.WolfStatus == _boundWolfStatus
            && view.IsGroupLeader == _boundIsGroupLeader
            && view.IsFamil == _boundIsFamil
            && view.ShowMpBar == _boundShowMpBar;
    }

    private void StoreProfile(CombatantView view)
    {
        _boundName = view.Name;
        _boundAvatarId = view.AvatarId;
        _boundAvatarUpdateTime = view.AvatarUpdateTime;
        _boundLevel = view.Level;
        _boundReligionLevel = view.ReligionLevel;
        _boundReligion = view.Religion;
        _boundReligionStatus = view.ReligionStatus;
        _boundClanId = view.ClanId;
        _boundClanRange = view.ClanRange;
        _boundWolfStatus = view.WolfStatus;
        _boundIsGroupLeader = view.IsGroupLeader;
        _boundIsFamil = view.IsFamil;
        _boundShowMpBar = view.ShowMpBar;
    }

    private void ApplyStats(CombatantView view)
    {
        // Same bar sequence as the full path in Bind: animate from the last value, record the new
        // values, set captions, then set MP visibility.
        _barsBlock.Visible = true;
        double hpFrom = _lastHp >= 0 ? _lastHp : _hpBar.Value;
        double mpFrom = _lastMp >= 0 ? _lastMp : _mpBar.Value;
        UiAnimations.AnimateStatBar(_hpBar, hpFrom, view.DisplayHp, 0.35f);
        if (view.DisplayMp > 0 || view.ShowMpBar)
        {
            UiAnimations.AnimateStatBar(_mpBar, mpFrom, view.DisplayMp, 0.35f);
        }
        else
        {
            _mpBar.Value = view.DisplayMp;
        }

        _lastHp = view.DisplayHp;
        _lastMp = view.DisplayMp;

        ApplyBarCaptions(view);
        _mpBar.Visible = view.DisplayMp > 0 || view.ShowMpBar;
    }

    private void ApplyBarCaptions(CombatantView view)
    {
        _hpBar.SetShowStatText(true);
        _mpBar.SetShowStatText(true);

        // The right side shows DisplayHp and DisplayMp as percentages against 74, the same maximum
        // the bars are given in ResolveNodes. The left side shows absolute current/max stats.
        if (AlignRight)
        {
            _hpBar.SetPercentText(view.DisplayHp, 74);
            _mpBar.SetPercentText(view.DisplayMp, 74);
        }
        else
        {
            _hpBar.SetStatText(view.StatHp, view.StatMaxHp);
            _mpBar.SetStatText(view.StatMp, view.StatMaxMp);
        }
    }

    private void BindClanOverlay(CombatantView view)
    {
        if (!GodotObject.IsInstanceValid(_clanOverlay))
        {
            return;
        }

        // The clan-war flag is derived from the world's clan list before the overlay is bound.
        var clans = GameSession.Instance.World.Clans;
        bool showWar = AvatarClanBadgeOverlay.ShouldShowClanWar(view.ClanId, view.ClanRange, clans);
        _clanOverlay.Bind(clans, view.ClanId, view.ClanRange, showWar, view.IsFamil);
    }

    public void Clear()
    {
        // Already hidden: returns so repeated calls do not restart the fade.
        if (!_contentVisible)
        {
            return;
        }

        // Only the name, avatar id and last stats are reset here. The visual reset waits for
        // OnClearFadeFinished, and the generation bump already cancels any pending avatar
        // callback.
        _contentVisible = false;
        _lastHp = -1;
        _lastMp = -1;
        _boundName = "";
        _boundAvatarId = 0;

        _bindGeneration++;
        PlayClear();
    }

    public void ClearImmediate()
    {
        // Stops any appear or fade tween, then resets synchronously what OnClearFadeFinished would
        // reset. One difference: the placeholder is hidden here, where the fade handler shows it.
        UiAnimations.KillTween(ref _appearTween);
        _contentVisible = false;
        _lastHp = -1;
        _lastMp = -1;
        _boundName = "";
        _boundAvatarId = 0;
        _boundAvatarUpdateTime = 0;
        _boundLevel = -1;
        _bindGeneration++;

        _row.Visible = false;
        _barsBlock.Visible = false;
        _row.Modulate = Colors.White;
        _row.Scale = Vector2.One;
        _barsBlock.Modulate = Colors.White;
        _avatarTexture.Texture = null;
        _avatarPlaceholder.Visible = false;
        _avatarTexture.Visible = false;
        _clanOverlay?.Clear();
        _wolfStatusOverlay?.Clear();
        _marksOverlay?.Clear();
        _hasMarkView = false;
        _avatarLoadingSpinner?.SetActive(false);
    }

    private void ResolveNodes()
    {
        // Row and AvatarBlockMargin are found by path, the rest by scene-unique % names.
        _row = GetNode<HBoxContainer>("Row");
        _avatarBlockMargin = _row.GetNode<MarginContainer>("AvatarBlockMargin");
        _avatarFrame = GetNode<Control>("%AvatarFrame");
        _avatarPlaceholder = GetNode<ColorRect>("%AvatarPlaceholder");
        _avatarTexture = GetNode<TextureRect>("%AvatarTexture");
        _barsBlock = GetNode<VBoxContainer>("%BarsBlock");
        _hpBar = GetNode<StatTextureBar>("%HpBar");
        _mpBar = GetNode<StatTextureBar>("%MpBar");
        _hpBar.SetFillTexture(StatBarTextures.Hp);
        _mpBar.SetFillTexture(StatBarTextures.Mp);
        // Both bars use a maximum of 74. ApplyBarCaptions uses the same 74 for the right side's
        // percentage text.
        _hpBar.MaxValue = 74.0;
        _mpBar.MaxValue = 74.0;
        _hpBar.CustomMinimumSize = new Vector2(0f, PlayerBarHeight);
        _mpBar.CustomMinimumSize = new Vector2(0f, PlayerBarHeight);
        _hpBar.SetShowStatText(true);
        _mpBar.SetShowStatText(true);
        _barsBlock.Visible = false;
        _nameLabel = GetNode<Label>("%NameLabel");
        _levelsLabel = GetNode<Label>("%LevelsLabel");
        _effectsSlot = GetNode<HBoxContainer>("%EffectsSlot");
        // AvatarBorder is a sibling of AvatarFrame under the same container.
        _avatarBorder = _avatarFrame.GetParent().GetNode<TextureRect>("AvatarBorder");
        ConfigureEffectsSlot();
        // First call sizes the frame before the overlays exist. The second call below repeats it
        // so the newly created overlays receive ApplyVisualScale.
        ApplyAvatarLayout();

        // Overlays are created in code under the avatar frame. Their ZIndex values stack marks (1)
        // under the clan badge (2) under wolf status (4); the spinner is attached with 5.
        _clanOverlay = new AvatarClanBadgeOverlay();
        _clanOverlay.ZIndex = 2;
        _avatarFrame.AddChild(_clanOverlay);
        _marksOverlay = new AvatarMarksOverlay();
        _marksOverlay.ZIndex = 1;
        _avatarFrame.AddChild(_marksOverlay);
        _wolfStatusOverlay = new AvatarWolfStatusOverlay();
        _wolfStatusOverlay.ZIndex = 4;
        _avatarFrame.AddChild(_wolfStatusOverlay);
        _avatarLoadingSpinner = ImageLoadingSpinner.AttachTo(_avatarFrame, 5);
        ApplyAvatarLayout();
        EnsureInfoLabelsLayout();

        MouseFilter = MouseFilterEnum.Stop;
    }

    private void ApplyAvatarLayout()
    {
        if (!GodotObject.IsInstanceValid(_avatarFrame))
        {
            return;
        }

        // Example in landscape at scale 1: the container is 90×120 and the photo frame 75×100 at
        // offset (7.5, 10). In portrait the offset is zero and both are the photo size.
        var metrics = ResolveAvatarMetrics();
        int designW = metrics.Width;
        int designH = metrics.Height;
        int blockW = metrics.BlockWidth;
        int blockH = metrics.BlockHeight;
        Vector2 frameSize = new Vector2(designW, designH);
        Vector2 blockSize = new Vector2(blockW, blockH);
        Vector2 offset = _portraitDock ? Vector2.Zero : (frameSize - blockSize) * 0.5f;
        if (GodotObject.IsInstanceValid(_avatarBorder))
        {
            // The border graphic is only shown in landscape.
            _avatarBorder.Visible = !_portraitDock;
        }
        _avatarFrame.CustomMinimumSize = blockSize;
        _avatarFrame.Size = blockSize;
        _avatarFrame.Position = offset;

        var container = _avatarFrame.GetParent<Control>();
        if (container != null)
        {
            container.CustomMinimumSize = frameSize;
            container.Size = frameSize;
        }

        // The AvatarColumn is optional; when present it is given the frame size as its minimum.
        var column = _avatarBlockMargin?.GetNodeOrNull<VBoxContainer>("AvatarColumn");
        if (column != null)
        {
            column.CustomMinimumSize = frameSize;
        }

        if (GodotObject.IsInstanceValid(_clanOverlay))
        {
            _clanOverlay.ApplyVisualScale(PortraitScale);
        }

        if (GodotObject.IsInstanceValid(_wolfStatusOverlay))
        {
            _wolfStatusOverlay.ApplyVisualScale(PortraitScale);
        }

        if (GodotObject.IsInstanceValid(_marksOverlay))
        {
            _marksOverlay.ApplyVisualScale(PortraitScale);
        }
    }

    private void EnsureInfoLabelsLayout()
    {
        foreach (Node node in new Node[] { _nameLabel, _levelsLabel })
        {
            if (node is Control control)
            {
                control.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            }
        }

        // Without an info block, only the label size flags are set.
        MarginContainer infoBlock = FindInfoBlock();
        if (infoBlock == null)
        {
            return;
        }

        infoBlock.AddThemeConstantOverride("margin_top", ResolveInfoBlockMarginTop());
        infoBlock.SizeFlagsVertical = SizeFlags.ShrinkBegin;

        VBoxContainer infoColumn = infoBlock.GetNode<VBoxContainer>("InfoColumn");
        infoColumn.Alignment = BoxContainer.AlignmentMode.Begin;
        infoColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        // Portrait scales the gap between name and levels, floored at 2; landscape keeps 2.
        infoColumn.AddThemeConstantOverride(
            "separation",
            _portraitDock ? Mathf.Max(2, Mathf.RoundToInt(2f * PortraitScale)) : 2
        );

        _row.Alignment = BoxContainer.AlignmentMode.Begin;

        // Portrait example at scale 0.5: the name gets 16×0.5 = 8, raised to the floor of 10, and
        // the levels get 6.5, which rounds up to 7 and is then raised to 9.
        int nameSize = _portraitDock ? Mathf.Max(10, Mathf.RoundToInt(16f * PortraitScale)) : 18;
        int levelsSize = _portraitDock ? Mathf.Max(9, Mathf.RoundToInt(13f * PortraitScale)) : 16;
        _nameLabel.AddThemeFontOverride("font", V6Ui.TitleFont);
        _levelsLabel.AddThemeFontOverride("font", V6Ui.NumberFont);
        _nameLabel.AddThemeColorOverride("font_color",
            AlignRight ? V6Ui.TargetTitleColor : V6Ui.NameColor);
        _levelsLabel.AddThemeColorOverride("font_color", V6Ui.HeadingColor);
        _nameLabel.AddThemeFontSizeOverride("font_size", nameSize);
        _levelsLabel.AddThemeFontSizeOverride("font_size", levelsSize);
        _nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // Landscape wraps by word but shows one line, so a long name ends in an ellipsis. Portrait
        // turns wrapping off and clips to the slot that PlacePortraitLooseLabel assigns.
        _nameLabel.MaxLinesVisible = _portraitDock ? -1 : 1;
        if (_portraitDock)
        {
            _nameLabel.ClipText = true;
            _nameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
        }
        else
        {
            _nameLabel.ClipText = false;
            _nameLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        }

        infoBlock.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        infoColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _levelsLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    private void ConfigureEffectsSlot()
    {
        _effectsSlot.Visible = true;
        _effectsSlot.MouseFilter = MouseFilterEnum.Stop;
        _effectsSlot.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _effectsSlot.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _effectsSlot.ZIndex = 12;
        _effectsSlot.ZAsRelative = false;

        // The base slot size depends on the side; a grid scale applied below can replace it.
        _effectsSlot.CustomMinimumSize = AlignRight
            ? AffectLayout.TargetGridSizePx
            : AffectLayout.MainGridSizePx;

        // The grid's ShowSelectedTarget must match AlignRight. On a mismatch the old grid is freed
        // immediately so that a new one can be added in its place.
        if (_affectGrid != null && _affectGrid.ShowSelectedTarget != AlignRight)
        {
            _affectGrid.Free();
            _affectGrid = null;
        }

        if (_affectGrid != null)
        {
            // Portrait grid shape is set by the flank pass, so only landscape clears any forced
            // shape here.
            if (!_portraitDock)
            {
                _affectGrid.ClearForcedShape();
                ApplyEffectsVisualScale();
            }

            return;
        }

        _affectGrid = new AffectGridView { ShowSelectedTarget = AlignRight };
        _affectGrid.MouseFilter = MouseFilterEnum.Stop;
        _effectsSlot.AddChild(_affectGrid);

        if (!_portraitDock)
        {
            ApplyEffectsVisualScale();
        }
    }

    private void ApplyEffectsVisualScale()
    {
        if (_affectGrid == null || !GodotObject.IsInstanceValid(_affectGrid))
        {
            return;
        }

        float scale = ResolveEffectsVisualScale();
        _affectGrid.ApplyVisualScale(scale);
        // The slot's minimum size is taken from the grid after scaling, replacing the AffectLayout
        // size set in ConfigureEffectsSlot.
        _effectsSlot.CustomMinimumSize = _affectGrid.CustomMinimumSize;
    }

    private float ResolveEffectsVisualScale()
    {
        if (!_portraitDock)
        {
            // At scale 1, the portrait design grid below is 4×32+3×2 = 134 px wide and 3×32+2×2 =
            // 100 px high.
            return 1f;
        }

        float scale = PortraitScale;
        const int PlayerColumns = 4;
        const int PlayerRows = 3;
        const float EffectsCell = 32f;
        const int EffectsSeparation = 2;
        float designWidth = PlayerColumns * EffectsCell + (PlayerColumns - 1) * EffectsSeparation;
        float designHeight = PlayerRows * EffectsCell + (PlayerRows - 1) * EffectsSeparation;
        float availableWidth = Size.X > 1f ? Mathf.Max(EffectsCell, Size.X - 8f) : designWidth * scale;
        float availableHeight = Size.Y > 1f
            ? Mathf.Max(EffectsCell, Size.Y - PortraitMapHudLayout.AvatarHeight - _portraitLocInfoHeight - 16f)
            : designHeight * scale;
        // The fit never exceeds PortraitScale and is floored at 0.35. Example: with 200 px of
        // width, (200-8)/134 ≈ 1.43, so width does not limit and the smaller of the scale and the
        // height ratio decides.
        float fit = Mathf.Min(scale, Mathf.Min(availableWidth / designWidth, availableHeight / designHeight));
        return Mathf.Max(0.35f, fit);
    }

    private void EnsureTargetLeftInset()
    {
        // The inset spacer exists only on the right side; on the left, any spacer already created
        // is just hidden.
        if (!AlignRight)
        {
            if (GodotObject.IsInstanceValid(_targetLeftInset))
            {
                _targetLeftInset.Visible = false;
            }
            return;
        }

        // Created once and added to Row. ApplyLayoutDirection then moves it to index 0.
        if (_targetLeftInset == null || !GodotObject.IsInstanceValid(_targetLeftInset))
        {
            _targetLeftInset = new Control { MouseFilter = MouseFilterEnum.Ignore };
            _targetLeftInset.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            _targetLeftInset.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            _row.AddChild(_targetLeftInset);
        }

        _targetLeftInset.Visible = true;
        ApplyTargetLeftInset();
    }

    private void ApplyTargetLeftInset()
    {
        if (!AlignRight || _targetLeftInset == null || !GodotObject.IsInstanceValid(_targetLeftInset))
        {
            return;
        }

        // Landscape uses 8 px; portrait uses at least 16. ApplyLayoutDirection hides the spacer in
        // portrait anyway.
        float inset = _portraitDock ? Mathf.Max(16f, 8f * PortraitScale) : 8f;
        _targetLeftInset.CustomMinimumSize = new Vector2(inset, 0f);
    }

    public void RefreshLayout()
    {
        // Same sequence as _Ready, plus reconfiguring the effects slot and labels for the current
        // mode and side.
        ClipContents = !_portraitDock;
        ApplyLayoutDirection();
        ApplyAvatarBlockLayout();
        ConfigureEffectsSlot();
        EnsureInfoLabelsLayout();
        _hpBar.SetShowStatText(true);
        _mpBar.SetShowStatText(true);
        CallDeferred(MethodName.ApplyTargetLeftInset);
        CallDeferred(MethodName.ApplyAvatarLayout);
        CallDeferred(MethodName.ApplyBarsLayout);
        // Portrait additionally needs the flank pass, deferred so it runs after the passes above.
        if (_portraitDock)
        {
            CallDeferred(MethodName.ApplyPortraitFlankChildLayout);
        }
    }

    private void ApplyAvatarBlockLayout()
    {
        // Portrait places the avatar block absolutely, so all theme margins are zeroed.
        if (_portraitDock)
        {
            _avatarBlockMargin.AddThemeConstantOverride("margin_left", 0);
            _avatarBlockMargin.AddThemeConstantOverride("margin_top", 0);
            _avatarBlockMargin.AddThemeConstantOverride("margin_right", 0);
            _avatarBlockMargin.AddThemeConstantOverride("margin_bottom", 0);
            return;
        }

        if (AlignRight)
        {
            _avatarBlockMargin.AddThemeConstantOverride("margin_left", 0);
            _avatarBlockMargin.AddThemeConstantOverride("margin_top", ResolveAvatarBlockMarginTop());
            _avatarBlockMargin.AddThemeConstantOverride("margin_right", EnemyAvatarBlockMarginRight);
            _avatarBlockMargin.AddThemeConstantOverride("margin_bottom", 0);
        }
        else
        {
            _avatarBlockMargin.AddThemeConstantOverride("margin_left", PlayerAvatarBlockMarginLeft);
            _avatarBlockMargin.AddThemeConstantOverride("margin_top", ResolveAvatarBlockMarginTop());
            _avatarBlockMargin.AddThemeConstantOverride("margin_right", 0);
            _avatarBlockMargin.AddThemeConstantOverride("margin_bottom", 0);
        }
    }

    /// <summary>Аватар у дальней кромки, инфо — у края карты.</summary>
    private void ApplyLayoutDirection()
    {
        // Fetched by path, which returns the same node as _row.
        HBoxContainer row = GetNode<HBoxContainer>("Row");
        MarginContainer avatarBlock = _avatarBlockMargin;
        MarginContainer infoBlock = FindInfoBlock();
        ClipContents = !_portraitDock;
        MouseFilter = MouseFilterEnum.Stop;

        if (_portraitDock)
        {
            if (GodotObject.IsInstanceValid(_targetLeftInset))
            {
                _targetLeftInset.Visible = false;
                _targetLeftInset.CustomMinimumSize = Vector2.Zero;
            }

            // Reordering only makes sense while both blocks are still inside Row. After a portrait
            // pass they are children of this control and the step is skipped.
            if (infoBlock != null && infoBlock.GetParent() == row && avatarBlock.GetParent() == row)
            {
                if (AlignRight)
                {
                    row.MoveChild(infoBlock, 0);
                    row.MoveChild(avatarBlock, 1);
                }
                else
                {
                    row.MoveChild(avatarBlock, 0);
                    row.MoveChild(infoBlock, 1);
                }
            }

            // Portrait labels end up aligned Left by PlacePortraitLooseLabel. For the right side,
            // that method shifts the label's position instead.
            SetInfoTextAlignment(AlignRight
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left);
            ApplyAvatarBlockLayout();
            CallDeferred(MethodName.ApplyPortraitFlankChildLayout);
            return;
        }

        HBoxContainer effects = _effectsSlot;
        if (infoBlock == null)
        {
            return;
        }

        // Right side Row order is inset, effects, info, avatar, which puts the avatar at the far
        // right. The left side mirrors this as avatar, info, effects.
        if (AlignRight)
        {
            EnsureTargetLeftInset();
            row.MoveChild(_targetLeftInset, 0);
            row.MoveChild(effects, 1);
            row.MoveChild(infoBlock, 2);
            row.MoveChild(avatarBlock, 3);
            SetInfoTextAlignment(HorizontalAlignment.Right);
        }
        else
        {
            if (GodotObject.IsInstanceValid(_targetLeftInset))
            {
                _targetLeftInset.Visible = false;
                _targetLeftInset.CustomMinimumSize = Vector2.Zero;
            }

            row.MoveChild(avatarBlock, 0);
            row.MoveChild(infoBlock, 1);
            row.MoveChild(effects, 2);
            SetInfoTextAlignment(HorizontalAlignment.Left);
        }

        ApplyAvatarBlockLayout();
        // Bars are positioned absolutely from Row offsets and sizes, so the bar pass is deferred
        // until the reordered Row has been sorted.
        CallDeferred(MethodName.ApplyBarsLayout);
    }

    public override void _Draw()
    {
        // Only the portrait dock draws its own panel, and only once it has a size.
        if (!_portraitDock || Size.X < 1f || Size.Y < 1f)
        {
            return;
        }

        V6Ui.DrawPanel(this, V6Ui.PanelRed, Size, true);

        Texture2D gem = AlignRight ? V6Ui.GemCrimson : V6Ui.GemGold;
        if (gem == null)
        {
            return;
        }

        // The gem is 24 px scaled, centred horizontally and raised by a fixed fraction of its size
        // above the top edge.
        float gemSize = 24f * PortraitScale;
        DrawTextureRect(
            gem,
            new Rect2((Size.X - gemSize) * 0.5f, -gemSize * 0.4583333f, gemSize, gemSize),
            false
        );
    }

    private void ApplyPortraitFlankChildLayout()
    {
        // Skipped while already running, outside portrait, or before the control has a size.
        if (_applyingPortraitLayout || !_portraitDock || Size.X <= 1f || Size.Y <= 1f)
        {
            return;
        }

        _applyingPortraitLayout = true;
        try
        {
            const float designHeight = 274f;
            const float designEffectsCell = 35f;
            const float designEffectsSeparation = 1f;
            const float designAvatarWidth = 74f;
            const float designAvatarHeight = 100f;

            // Everything is scaled from height. At Size.Y = 274, scale is 1.
            float scale = Size.Y / designHeight;
            _portraitDesignScale = Size.Y / designHeight * 0.9866667f;
            // The scale fields must be set before ApplyAvatarLayout and EnsureInfoLabelsLayout run
            // below, because both read PortraitScale.
            ClipContents = true;
            EnsureEffectsDetached();
            EnsurePortraitHeaderDetached();
            // Row is hidden and ignores the mouse, since its former children now live directly
            // under this control.
            _row.Visible = false;
            _row.MouseFilter = MouseFilterEnum.Ignore;

            float Px(float design) => design * scale;

            ApplyAvatarLayout();
            EnsureInfoLabelsLayout();

            const float designGapAfterAvatar = 7f;
            const float designEffectsTop = 114.0f;
            const float designEffectsBottom = 226.0f;
            float x = Px(8f);
            float avatarY = Px(9f);
            float gap = Px(designGapAfterAvatar);
            float availableWidth = Size.X - x * 2f - gap;
            float photoWidth = Px(designAvatarWidth);
            float photoHeight = Px(designAvatarHeight);
            float minTextWidth = Px(64f);
            // The photo shrinks only when it cannot sit beside at least 64 design px of text.
            // Example at scale 1 and width 120: available is 120-16-7 = 97 and needed is 74+64 =
            // 138, so both photo sides are scaled by 97/138 ≈ 0.70, giving about 52×70.
            if (availableWidth > 8f && photoWidth + minTextWidth > availableWidth)
            {
                float photoScale = availableWidth / (photoWidth + minTextWidth);
                photoWidth *= photoScale;
                photoHeight *= photoScale;
            }

            // The avatar goes at the outer edge: flush right for the right side, flush left
            // otherwise.
            float avatarX = AlignRight ? Size.X - x - photoWidth : x;
            PlacePortraitBlock(_avatarBlockMargin, avatarX, avatarY, photoWidth, photoHeight);

            // The text slot spans from the avatar (plus the gap) to the opposite margin, with a
            // minimum of 1 px.
            float textX = AlignRight ? x : avatarX + photoWidth + gap;
            float textRightX = AlignRight ? avatarX - gap : Size.X - x;
            float textWidth = Mathf.Max(1f, textRightX - textX);
            MarginContainer infoBlock = FindInfoBlock();
            if (infoBlock != null)
            {
                // The info block keeps its rectangle but is hidden. Its labels are placed
                // individually on this control instead.
                PlacePortraitBlock(infoBlock, textX, Px(10f), textWidth, Px(44f));
                infoBlock.Visible = false;
                infoBlock.MouseFilter = MouseFilterEnum.Ignore;
            }
            PlacePortraitNameLabels(textX, Px(10f), textWidth);

            // The grid is 5×3 cells of 35 design px. At scale 1 it is 5×35+4 = 179 by 3×35+2 =
            // 107, against limits of Size.X-11 and 226-114-4 = 108. At a width of 150, fit =
            // 139/179 ≈ 0.78 and the cell becomes floor(35×0.78) = 27, with a floor of 8.
            float effectsCell = Px(designEffectsCell);
            float effectsSeparation = Mathf.Max(1f, Px(designEffectsSeparation));
            float effectsDesignWidth = 5f * effectsCell + 4f * effectsSeparation;
            float effectsDesignHeight = 3f * effectsCell + 2f * effectsSeparation;
            float maxEffectsWidth = Mathf.Max(8f, Size.X - Px(11f));
            float maxEffectsHeight = Mathf.Max(
                8f,
                Px(designEffectsBottom) - Px(designEffectsTop) - Px(4f));
            if (effectsDesignWidth > maxEffectsWidth || effectsDesignHeight > maxEffectsHeight)
            {
                float fit = Mathf.Min(maxEffectsWidth / effectsDesignWidth, maxEffectsHeight / effectsDesignHeight);
                effectsCell = Mathf.Max(8f, Mathf.Floor(effectsCell * fit));
            }

            if (_affectGrid != null && GodotObject.IsInstanceValid(_affectGrid))
            {
                _affectGrid.RebuildShape(5, 3, effectsCell);
            }

            // The slot is sized from the rebuilt grid's minimum size, falling back to the design
            // size when there is no grid.
            Vector2 effectsSize = _affectGrid != null
                ? _affectGrid.CustomMinimumSize
                : new Vector2(effectsDesignWidth, effectsDesignHeight);
            _effectsSlot.MouseFilter = MouseFilterEnum.Stop;
            _effectsSlot.ZIndex = 12;
            _effectsSlot.ZAsRelative = false;
            PlacePortraitBlock(
                _effectsSlot,
                Px(5.5f),
                Px(designEffectsTop),
                effectsSize.X,
                effectsSize.Y
            );

            // Bars are placed last, then the panel and gem are redrawn.
            ApplyBarsLayout();
            QueueRedraw();
        }
        finally
        {
            // Cleared in finally so an exception cannot leave later resizes permanently ignored.
            _applyingPortraitLayout = false;
        }
    }

    private void EnsurePortraitHeaderDetached()
    {
        if (GodotObject.IsInstanceValid(_avatarBlockMargin) && _avatarBlockMargin.GetParent() != this)
        {
            // Reparented without keeping the global transform. Explicit positions are assigned
            // right afterwards by PlacePortraitBlock.
            _avatarBlockMargin.Reparent(this, false);
        }

        MarginContainer infoBlock = FindInfoBlock();
        if (infoBlock != null && infoBlock.GetParent() != this)
        {
            infoBlock.Reparent(this, false);
        }
    }

    private MarginContainer FindInfoBlock()
    {
        // The block moves between Row and this control depending on the mode, so both places are
        // checked.
        return _row.GetNodeOrNull<MarginContainer>("InfoBlockMargin")
            ?? GetNodeOrNull<MarginContainer>("InfoBlockMargin");
    }

    private static void RestoreRowChild(
        Control node,
        Control.SizeFlags horizontal,
        Control.SizeFlags vertical
    )
    {
        // Clears the anchors, offsets, position, scale and minimum size left by portrait
        // placement, so Row's sorting decides the layout again.
        node.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        node.Set("layout_mode", 2);
        node.OffsetLeft = 0f;
        node.OffsetTop = 0f;
        node.OffsetRight = 0f;
        node.OffsetBottom = 0f;
        node.Position = Vector2.Zero;
        node.Scale = Vector2.One;
        node.CustomMinimumSize = Vector2.Zero;
        node.SizeFlagsHorizontal = horizontal;
        node.SizeFlagsVertical = vertical;
    }

    private void PlacePortraitNameLabels(float x, float y, float width)
    {
        // Line height follows the bar height scaled by height over 274, with a minimum of 14. The
        // levels line sits directly below the name.
        float lineHeight = Mathf.Max(Size.Y / 274f * PlayerBarHeight, 14f);
        PlacePortraitLooseLabel(_nameLabel, x, y, width, lineHeight);
        PlacePortraitLooseLabel(_levelsLabel, x, y + lineHeight, width, lineHeight);
    }

    private void PlacePortraitLooseLabel(Label label, float x, float y, float width, float height)
    {
        if (!GodotObject.IsInstanceValid(label))
        {
            return;
        }

        // Labels are pulled out of InfoColumn so they can be given absolute positions.
        if (label.GetParent() != this)
        {
            label.Reparent(this, false);
        }

        float slotWidth = Mathf.Max(1f, width);
        float placedX = x;
        // Справа короткий ник прижат к правому краю слота; длинный — от левого края.
        if (AlignRight)
        {
            // Example: with a 100 px slot and a 60 px name, the label moves 40 px right and
            // narrows to 60. A name wider than the slot stays at the slot's left edge and is
            // trimmed with an ellipsis.
            float intrinsicWidth = MeasureLabelText(label);
            if (intrinsicWidth > 1f && intrinsicWidth < slotWidth)
            {
                placedX = x + (slotWidth - intrinsicWidth);
                slotWidth = intrinsicWidth;
            }
        }

        label.Visible = true;
        label.Modulate = Colors.White;
        label.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        label.Position = new Vector2(placedX, y);
        label.Size = new Vector2(slotWidth, Mathf.Max(1f, height));
        label.CustomMinimumSize = label.Size;
        label.ZAsRelative = false;
        // A non-relative ZIndex of 48, plus being moved to the last child below, draws the label
        // above the panel, avatar and effects.
        label.ZIndex = 48;
        label.MouseFilter = MouseFilterEnum.Ignore;
        label.ClipText = true;
        label.MaxLinesVisible = -1;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        // Alignment is always Left because any right alignment is already expressed through
        // placedX.
        label.HorizontalAlignment = HorizontalAlignment.Left;
        label.VerticalAlignment = VerticalAlignment.Center;
        MoveChild(label, GetChildCount() - 1);
    }

    /// <summary>Ширина текста по шрифту и размеру из темы.</summary>
    private static float MeasureLabelText(Label label)
    {
        // Returns 0 without a font or text, which makes the caller keep the full-width slot.
        Font font = label.GetThemeFont("font");
        if (font == null || string.IsNullOrEmpty(label.Text))
        {
            return 0f;
        }

        int fontSize = label.GetThemeFontSize("font_size");
        if (fontSize <= 0)
        {
            // A missing theme size falls back to 16.
            fontSize = 16;
        }

        return font.GetStringSize(
            label.Text,
            HorizontalAlignment.Left,
            -1f,
            fontSize
        ).X;
    }

    private void RestorePortraitNameLabels()
    {
        VBoxContainer infoColumn = FindInfoColumn();
        MarginContainer infoBlock = FindInfoBlock();
        // The info block becomes visible again once the labels go back into its column.
        if (infoBlock != null)
        {
            infoBlock.Visible = true;
            infoBlock.MouseFilter = MouseFilterEnum.Ignore;
        }

        if (infoColumn == null)
        {
            return;
        }

        RestorePortraitNameLabel(_nameLabel, infoColumn, 0);
        RestorePortraitNameLabel(_levelsLabel, infoColumn, 1);
    }

    private static void RestorePortraitNameLabel(Label label, VBoxContainer column, int index)
    {
        if (!GodotObject.IsInstanceValid(label))
        {
            return;
        }

        // Undoes the portrait z-order and fixed size so the label flows in the column again.
        label.ZAsRelative = true;
        label.ZIndex = 0;
        label.CustomMinimumSize = Vector2.Zero;
        label.VerticalAlignment = VerticalAlignment.Top;
        if (label.GetParent() != column)
        {
            label.Reparent(column, false);
            label.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        }

        // The index bound check keeps MoveChild within the column's current child count.
        if (label.GetIndex() != index && index < column.GetChildCount())
        {
            column.MoveChild(label, index);
        }
    }

    private VBoxContainer FindInfoColumn()
    {
        MarginContainer infoBlock = FindInfoBlock();
        return infoBlock?.GetNodeOrNull<VBoxContainer>("InfoColumn");
    }

    private static void PlacePortraitBlock(Control node, float x, float y, float width, float height)
    {
        if (!GodotObject.IsInstanceValid(node))
        {
            return;
        }

        // The minimum size is set to the same rectangle, floored at 1×1, so the node does not
        // collapse.
        node.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        node.Position = new Vector2(x, y);
        node.Size = new Vector2(Mathf.Max(1f, width), Mathf.Max(1f, height));
        node.CustomMinimumSize = node.Size;
    }

    private void EnsureEffectsDetached()
    {
        // Already detached, or freed: nothing to do.
        if (!GodotObject.IsInstanceValid(_effectsSlot) || _effectsSlot.GetParent() == this)
        {
            return;
        }

        _effectsSlot.Reparent(this, false);
    }

    private void RestoreLandscapeChildStructure()
    {
        _portraitDesignScale = 0f;
        _applyingPortraitLayout = false;
        ClipContents = false;
        // Labels go back into InfoColumn first so the info block can be reparented with them
        // inside.
        RestorePortraitNameLabels();
        _row.Visible = true;
        MarginContainer infoBlock = FindInfoBlock();

        if (GodotObject.IsInstanceValid(_avatarBlockMargin)
            && _avatarBlockMargin.GetParent() != _row)
        {
            // Reparenting appends at the end of Row. The deferred ApplyLayoutDirection through
            // RefreshLayout restores the order.
            _avatarBlockMargin.Reparent(_row, false);
        }

        if (infoBlock != null && infoBlock.GetParent() != _row)
        {
            infoBlock.Reparent(_row, false);
        }

        if (GodotObject.IsInstanceValid(_effectsSlot)
            && _effectsSlot.GetParent() != _row)
        {
            _effectsSlot.Reparent(_row, false);
        }

        if (GodotObject.IsInstanceValid(_avatarBlockMargin))
        {
            RestoreRowChild(_avatarBlockMargin, SizeFlags.ShrinkBegin, SizeFlags.ShrinkBegin);
        }

        if (infoBlock != null)
        {
            RestoreRowChild(infoBlock, SizeFlags.ExpandFill, SizeFlags.ShrinkBegin);
        }

        if (GodotObject.IsInstanceValid(_effectsSlot))
        {
            RestoreRowChild(_effectsSlot, SizeFlags.ShrinkBegin, SizeFlags.ShrinkCenter);
            _effectsSlot.ZIndex = 0;
            _effectsSlot.ZAsRelative = true;
        }

        // Row fills the control with a 4 px inset on each side. ResolveRowLeft and ResolveRowRight
        // read these offsets for bar placement.
        _row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _row.OffsetLeft = 4f;
        _row.OffsetTop = 4f;
        _row.OffsetRight = -4f;
        _row.OffsetBottom = -4f;
        _row.Scale = Vector2.One;
        _row.MouseFilter = MouseFilterEnum.Stop;
        _effectsSlot.MouseFilter = MouseFilterEnum.Stop;
        _effectsSlot.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _effectsSlot.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _effectsSlot.CustomMinimumSize = AlignRight
            ? AffectLayout.TargetGridSizePx
            : AffectLayout.MainGridSizePx;
        if (_affectGrid != null && GodotObject.IsInstanceValid(_affectGrid))
        {
            _affectGrid.ClearForcedShape();
        }
        if (GodotObject.IsInstanceValid(_avatarBorder))
        {
            _avatarBorder.Visible = true;
        }

        ApplyAvatarLayout();
        EnsureInfoLabelsLayout();
        _row.QueueSort();
    }

    public void RefreshBarsLayout()
    {
        ApplyBarsLayout();
    }

    public void RefreshPortraitHeader()
    {
        if (_portraitDock)
        {
            ApplyPortraitFlankChildLayout();
        }
    }

    public Rect2 GetBarsBlockRectInParent()
    {
        // Lays out the bars first so the rectangle is current. The result is in the parent's
        // coordinates, and an empty rectangle means the bars have no size yet.
        ApplyBarsLayout();
        if (!GodotObject.IsInstanceValid(_barsBlock) || _barsBlock.Size.X <= 1f)
        {
            return new Rect2();
        }
        return new Rect2(
            Position + _barsBlock.Position,
            _barsBlock.Size
        );
    }

    /// <summary>Слот алерта между ником и полосками; в портрете — справа от аватара.</summary>
    public Rect2 GetRunAwaySlotRectInParent()
    {
        ApplyBarsLayout();
        if (!GodotObject.IsInstanceValid(_barsBlock) || _barsBlock.Size.X <= 1f)
        {
            return new Rect2();
        }

        // Portrait uses the space beside the avatar instead of the gap above the bars.
        if (_portraitDock)
        {
            return GetPortraitRunAwaySlotRect();
        }

        if (!GodotObject.IsInstanceValid(_levelsLabel))
        {
            return new Rect2();
        }

        // In landscape the slot runs from the bottom of the levels text to the top of the bars, at
        // the bars' x position and width. Example: levels bottom 40 and bars top 70 give a slot 30
        // px high.
        float top = ResolveLevelsLabelBottomY();
        float height = _barsBlock.Position.Y - top;
        if (height <= 1f)
        {
            return new Rect2();
        }

        Rect2 local = new Rect2(_barsBlock.Position.X, top, _barsBlock.Size.X, height);
        return new Rect2(Position + local.Position, local.Size);
    }

    private Rect2 GetPortraitRunAwaySlotRect()
    {
        const float designTop = 4f;
        // Fallback right edge is the 4 px margin plus the photo width. A measured avatar block
        // replaces it once it has a size.
        float rightX = designTop + ResolveAvatarMetrics().BlockWidth;
        if (GodotObject.IsInstanceValid(_avatarBlockMargin) && _avatarBlockMargin.Size.X > 1f)
        {
            rightX = _row.Position.X + _avatarBlockMargin.Position.X + _avatarBlockMargin.Size.X;
        }

        float topY;
        if (GodotObject.IsInstanceValid(_levelsLabel))
        {
            topY = ResolveLevelsLabelBottomY();
        }
        else
        {
            topY = designTop + ResolveAvatarMetrics().BlockHeight * 0.45f;
        }

        float bottomY = Size.Y;
        // The bottom stops at whichever of the effects slot or the bars starts higher, if either
        // has been placed.
        if (_effectsSlot.Visible && _effectsSlot.Position.Y > 1f)
        {
            bottomY = Mathf.Min(bottomY, _effectsSlot.Position.Y);
        }

        if (_barsBlock.Visible && _barsBlock.Position.Y > 1f)
        {
            bottomY = Mathf.Min(bottomY, _barsBlock.Position.Y);
        }

        // 6 px of space after the avatar and a 4 px margin on the right and bottom. A slot of 1 px
        // or less in either direction yields an empty rectangle.
        float left = rightX + 6f;
        float lo = topY;
        float width = Size.X - designTop - left;
        float height = bottomY - designTop - lo;
        if (width <= 1f || height <= 1f)
        {
            return new Rect2();
        }

        return new Rect2(Position + new Vector2(left, lo), new Vector2(width, height));
    }

    private float ResolveLevelsLabelBottomY()
    {
        // Global rectangles are used so the result is correct whether the label sits in InfoColumn
        // or was reparented to this control.
        Rect2 rect = _levelsLabel.GetGlobalRect();
        Rect2 parentRect = GetGlobalRect();
        float lineHeight = rect.Size.Y;
        if (lineHeight < 1f)
        {
            int fontSize = _levelsLabel.GetThemeFontSize("font_size");
            if (fontSize <= 0)
            {
                fontSize = 12;
            }

            // Before the label has a height, the line height comes from the fallback font at the
            // label's theme size, or 12 when none is set.
            lineHeight = ThemeDB.FallbackFont.GetHeight(fontSize);
        }

        return rect.Position.Y + lineHeight - parentRect.Position.Y;
    }

    private void ApplyBarsLayout()
    {
        if (!GodotObject.IsInstanceValid(_barsBlock)
            || Size.X <= 1f
            || Size.Y <= 1f)
        {
            return;
        }

        float barHeight = ResolveBarHeight();
        int separation = Mathf.Max(0, Mathf.RoundToInt(ResolveBarsSeparation()));
        float blockHeight = barHeight * 2f + separation;
        float blockWidth;
        float x;
        float top;

        if (_portraitDock)
        {
            const float designHeight = 274f;
            float scale = Size.Y / designHeight;
            // Portrait example at height 274 and width 200: bars are 20 tall with a 4 px
            // separation (block height 44), x is 8, width 184, and top 226, so the block ends at
            // 270.
            barHeight = 20f * scale;
            separation = Mathf.Max(1, Mathf.RoundToInt(4f * scale));
            blockHeight = barHeight * 2f + separation;
            x = 8f * scale;
            blockWidth = Mathf.Max(1f, Size.X - 16f * scale);
            top = 226f * scale;
        }
        else
        {
            // Landscape bars sit at the bottom. At scale 1 the top is Size.Y - 6 - (28×2 + 2) =
            // Size.Y - 64.
            top = Size.Y - ResolveBarsBottomMargin() - blockHeight;
            if (!AlignRight)
            {
                (x, blockWidth) = LayoutPlayerBars();
            }
            else
            {
                (x, blockWidth) = LayoutEnemyBars();
            }

            // Runs after the bar width is known because it reads _landscapeBarFullWidth.
            ExpandLandscapeEffects();
        }

        Vector2 barSize = new Vector2(blockWidth, barHeight);
        _hpBar.CustomMinimumSize = new Vector2(0f, barHeight);
        _mpBar.CustomMinimumSize = new Vector2(0f, barHeight);
        _barsBlock.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        _barsBlock.Scale = Vector2.One;
        _barsBlock.CustomMinimumSize = Vector2.Zero;
        _barsBlock.AddThemeConstantOverride("separation", separation);
        _barsBlock.Position = new Vector2(x, top);
        _barsBlock.Size = new Vector2(blockWidth, blockHeight);
        _hpBar.Size = barSize;
        _mpBar.Size = barSize;
        _hpBar.SetStatFontSize(ResolveBarFontSize());
        _mpBar.SetStatFontSize(ResolveBarFontSize());
    }

    private (float X, float Width) LayoutPlayerBars()
    {
        // Bars start after the Row inset, the 90 px avatar frame and the 8 px gap: 4+90+8 = 102 at
        // scale 1. They end before the effects slot's base width and the 4 px inset.
        float x = ResolveRowLeft() + ResolveLandscapeAvatarWidth() + ResolveBarsGapAfterAvatar();
        float barsRight = Size.X - ResolveLandscapeEffectsWidth() - PlayerBarsCenterInset;
        float fullWidth = Mathf.Max(0f, barsRight - x);
        _landscapeBarFullWidth = fullWidth;
        float width = fullWidth * LandscapeBarWidthScale;
        return (x, width);
    }

    private (float X, float Width) LayoutEnemyBars()
    {
        float avatarWidth = ResolveLandscapeAvatarWidth();
        float gap = ResolveBarsGapAfterAvatar();

        // Mirrored from the right. Example at width 600: the right edge is 600-4 = 596, so the
        // bars end at 596-90-8 = 498, and x is then shifted left by the scaled width.
        float x = ResolveRowRight() - avatarWidth - gap;
        float barsLeft = ResolveLandscapeTargetInset()
            + ResolveLandscapeEffectsWidth()
            + PlayerBarsCenterInset;
        float fullWidth = Mathf.Max(0f, x - barsLeft);
        // Capped by the player side's estimate, which ignores the effects slot, so the right bars
        // are never wider than that estimate.
        float playerBarWidth = EstimatePlayerBarWidth();
        fullWidth = Mathf.Min(fullWidth, playerBarWidth);
        _landscapeBarFullWidth = fullWidth;
        float width = fullWidth * LandscapeBarWidthScale;
        x -= width;
        return (x, width);
    }

    private void ExpandLandscapeEffects()
    {
        if (!GodotObject.IsInstanceValid(_effectsSlot)
            || _affectGrid == null
            || !GodotObject.IsInstanceValid(_affectGrid))
        {
            return;
        }

        // The grid grows into the 25% of bar width not used by the bars. Columns =
        // floor((target+2)/34), but never fewer than 4 on the right or 6 on the left. Example: a
        // 134 px base plus 60 extra gives floor(196/34) = 5 columns, which is 168 px; the slot
        // then keeps the larger 194.
        float extra = Mathf.Max(0f, _landscapeBarFullWidth * 0.25f);
        Vector2 baseSize = AlignRight ? AffectLayout.TargetGridSizePx : AffectLayout.MainGridSizePx;
        int minColumns = AlignRight ? 4 : 6;
        int rows = 3;
        float cell = 32f;
        int separation = 2;
        float targetWidth = baseSize.X + extra;
        int designColumns = Mathf.FloorToInt((targetWidth + separation) / (cell + separation));
        designColumns = Mathf.Max(minColumns, designColumns);
        _affectGrid.RebuildShape(designColumns, rows, cell);
        float newWidth = designColumns * cell + Mathf.Max(0, designColumns - 1) * separation;
        float newHeight = rows * cell + Mathf.Max(0, rows - 1) * separation;
        _effectsSlot.CustomMinimumSize = new Vector2(Mathf.Max(targetWidth, newWidth), newHeight);
    }

    private float EstimatePlayerBarWidth()
    {
        // Same start as LayoutPlayerBars but without subtracting the effects width.
        float x = ResolveRowLeft() + ResolveLandscapeAvatarWidth() + ResolveBarsGapAfterAvatar();
        float barsRight = Size.X - PlayerBarsCenterInset;
        return Mathf.Max(0f, barsRight - x);
    }

    private float ResolveRowLeft()
    {
        if (!GodotObject.IsInstanceValid(_row))
        {
            // Without a valid Row, falls back to the same 4 px inset that
            // RestoreLandscapeChildStructure gives Row.
            return PlayerBarsCenterInset;
        }

        return _row.OffsetLeft;
    }

    private float ResolveRowRight()
    {
        if (!GodotObject.IsInstanceValid(_row))
        {
            return Size.X - PlayerBarsCenterInset;
        }

        // OffsetRight is negative after restore (-4), so this gives Size.X - 4.
        return Size.X + _row.OffsetRight;
    }

    private float ResolveLandscapeAvatarWidth()
    {
        return ResolveAvatarMetrics().Width;
    }

    private float ResolveLandscapeEffectsWidth()
    {
        // A hidden or freed effects slot takes no width.
        if (!GodotObject.IsInstanceValid(_effectsSlot) || !_effectsSlot.Visible)
        {
            return 0f;
        }

        return AlignRight ? AffectLayout.TargetGridSizePx.X : AffectLayout.MainGridSizePx.X;
    }

    private float ResolveLandscapeTargetInset()
    {
        return 8f;
    }

    private void SetInfoTextAlignment(HorizontalAlignment alignment)
    {
        _nameLabel.HorizontalAlignment = alignment;
        _levelsLabel.HorizontalAlignment = alignment;
    }

    private static string FormatLevels(int level, int religionLevel)
    {
        // Example: level 12 and religion level 3 give "[12/3]".
        return $"[{level}/{religionLevel}]";
    }

    public void NotifyAvatarTextureAvailable(uint avatarId)
    {
        // Ignored when hidden, for id 0, or for an avatar other than the one bound.
        if (!_contentVisible || avatarId == 0 || avatarId != _boundAvatarId)
        {
            return;
        }

        RefreshPendingAvatar();
    }

    public void NotifyClanTextureAvailable(uint clanId)
    {
        // The bound clan id is stored as int, so the unsigned id is cast for the comparison.
        if (!_contentVisible || clanId == 0 || _boundClanId != (int)clanId)
        {
            return;
        }

        RefreshPendingClanBadge();
    }

    private void RefreshPendingAvatar()
    {
        // Nothing to do without an avatar, or once a texture is already shown.
        if (_boundAvatarId == 0 || IsAvatarTextureShown())
        {
            return;
        }

        if (TryApplyCachedAvatarTexture())
        {
            return;
        }

        // Re-requests with the current generation, so the callback still applies to this binding.
        RequestAvatar(_boundAvatarId, _boundAvatarUpdateTime, _bindGeneration);
    }

    private void RefreshPendingClanBadge()
    {
        if (_boundClanId <= 0 || !GodotObject.IsInstanceValid(_clanOverlay))
        {
            return;
        }

        _clanOverlay.TryApplyCachedTexture((uint)_boundClanId);
    }

    private bool IsAvatarTextureShown()
    {
        return _avatarTexture.Visible && _avatarTexture.Texture != null;
    }

    private bool TryApplyCachedAvatarTexture()
    {
        if (_boundAvatarId == 0 || !ImageService.TryGetInstance(out ImageService service))
        {
            return false;
        }

        // A cache hit applies the texture at once and hides the spinner.
        if (service.TryGetCachedTexture(ImageCategory.Avatars, _boundAvatarId, out Texture2D texture)
            && texture != null)
        {
            ApplyAvatarTexture(texture);
            return true;
        }

        return false;
    }

    private void ResetAvatarVisual()
    {
        _avatarTexture.Texture = null;
        _avatarPlaceholder.Color = AvatarPlaceholderColor;
        _avatarPlaceholder.Visible = true;
        _avatarTexture.Visible = false;
    }

    private void ApplyAvatarTexture(Texture2D texture)
    {
        _avatarTexture.Texture = texture;
        _avatarPlaceholder.Visible = false;
        _avatarTexture.Visible = true;
        _avatarLoadingSpinner?.SetActive(false);
    }

    private void RequestAvatar(uint avatarId, uint avatarUpdateTime, uint generation)
    {
        // Id 0 requests nothing and leaves the placeholder in place.
        if (avatarId == 0)
        {
            return;
        }

        _avatarLoadingSpinner?.SetActive(true);
        ImageService.Instance.RequestAvatar(
            avatarId,
            avatarUpdateTime,
            (Texture2D texture) =>
            {
                // Dropped if this control was freed, or if a later Bind or clear changed the
                // generation.
                if (!GodotObject.IsInstanceValid(this) || generation != _bindGeneration)
                {
                    return;
                }

                if (texture == null)
                {
                    ResetAvatarVisual();
                    // On failure the placeholder is restored and the spinner is told whether the
                    // image is permanently missing.
                    _avatarLoadingSpinner?.ApplyLoadResult(
                        null,
                        ImageService.Instance.IsPermanentlyMissing(ImageCategory.Avatars, avatarId)
                    );
                    return;
                }

                ApplyAvatarTexture(texture);
            }
        );
    }

    private void PlayAppear()
    {
        UiAnimations.KillTween(ref _appearTween);
        UiAnimations.ApplyPivotCenter(_row);
        // Row starts at 94% scale and fully transparent, and the bars start transparent too. The
        // 0.22 s bar fade runs in parallel with the 0.26 s row tween.
        _row.Scale = Vector2.One * 0.94f;
        _row.Modulate = new Color(1f, 1f, 1f, 0f);
        _barsBlock.Modulate = new Color(1f, 1f, 1f, 0f);
        _appearTween = UiAnimations.PlayScaleFadeIn(_row, 0.26f, 0.94f);
        _appearTween?.Parallel()
            .TweenProperty(_barsBlock, "modulate:a", 1f, 0.22f)
            .SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Quad);
    }

    private void PlayClear()
    {
        UiAnimations.KillTween(ref _appearTween);
        _appearTween = CreateTween();
        // Row and bars fade together over 0.18 s; hiding and resetting happen in the Finished
        // handler.
        _appearTween.SetParallel(true);
        _appearTween.TweenProperty(_row, "modulate:a", 0f, 0.18f)
            .SetEase(Tween.EaseType.In)
            .SetTrans(Tween.TransitionType.Quad);
        _appearTween.TweenProperty(_barsBlock, "modulate:a", 0f, 0.18f)
            .SetEase(Tween.EaseType.In)
            .SetTrans(Tween.TransitionType.Quad);
        _appearTween.Finished += OnClearFadeFinished;
    }

    private void OnClearFadeFinished()
    {
        // If Bind ran during the fade, _contentVisible is true again and the newly bound side must
        // not be hidden.
        if (!GodotObject.IsInstanceValid(this) || _contentVisible)
        {
            return;
        }

        _appearTween = null;
        _row.Visible = false;
        _barsBlock.Visible = false;
        _row.Modulate = Colors.White;
        _row.Scale = Vector2.One;
        _barsBlock.Modulate = Colors.White;
        _avatarTexture.Texture = null;
        _avatarPlaceholder.Visible = true;
        _avatarTexture.Visible = false;
        _clanOverlay?.Clear();
        _wolfStatusOverlay?.Clear();
        _marksOverlay?.Clear();
        _hasMarkView = false;
        _avatarLoadingSpinner?.SetActive(false);
    }
}
