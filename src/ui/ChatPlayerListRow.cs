/*
 * A chat player-list row that lays out a clan badge, a name label and a run of religion,
 * group-leader and special-status icons, and turns pointer input into events. Bind copies an entry
 * into fields and rebuilds the icon children. It then sizes the name label to fit the row and
 * recomputes horizontal hint zones, which TryBuildHint scans by X. On desktop, a right click
 * raises Activated and a left click on the name raises NickPressed; on other platforms a press
 * counts as a tap only if it stays within TapSlopPixels until release. Rows for the own player
 * ignore input.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Single-line player row in the chat player list.
/// Clan badge slot, name <see cref="Label"/>, then religion, group leader and special status icons.
/// Name uses a 16px font; hints are resolved per horizontal zone via <see cref="TryBuildHint"/>.
/// </summary>
public partial class ChatPlayerListRow : Control, IHintSource
{
    /// <summary>
    /// Largest distance, in canvas pixels, that a press may travel and still count as a tap;
    /// TrackPressMove cancels the press once it is exceeded.
    /// </summary>
    private const float TapSlopPixels = 8f;

    /// <summary>
    /// Player name from the bound entry, passed to Activated and NickPressed; an empty value
    /// suppresses both events and the nick hit test.
    /// </summary>
    public string StoredTooltip { get; private set; } = "";

    public uint BoundPlayerId { get; private set; }

    /// <summary>
    /// True when the entry's mode is Own or its id equals the caller's own id; such rows drop all
    /// input and show an arrow cursor.
    /// </summary>
    public bool BoundIsOwnPlayer { get; private set; }

    private HBoxContainer _row = null!;
    private Control _clanSlot = null!;
    private Control _clanNameGap = null!;
    private Label _nameLabel = null!;
    private Control _textIconGap = null!;
    private TextureRect _religionIcon = null!;
    private TextureRect _leaderIcon = null!;
    private Control _specialLead = null!;
    private HBoxContainer _iconStrip = null!;
    /// <summary>
    /// Status icons that AddStatusIcon put in _iconStrip, in strip order: special icons first, then
    /// the optional clan-war overlay. ClearIconStrip frees them.
    /// </summary>
    private readonly List<Control> _iconNodes = new();
    /// <summary>
    /// Hint regions in row-local X, rebuilt after every width change and searched in insertion
    /// order.
    /// </summary>
    private readonly List<HintZone> _zones = new();
    /// <summary>
    /// Width and catalog key for each special icon, in strip order. When _iconNodes holds one more
    /// entry than this list, the extra entry is the clan-war overlay.
    /// </summary>
    private readonly List<(float Width, int Key)> _specialZones = new();
    private string _clanFullName = "";
    private string _titleName = "";
    private Color _titleColor = HintPalette.Text;
    private int _religion;
    private int _religionStatus;
    private bool _groupLeader;
    private bool _pressActive;
    private Vector2 _pressStartCanvasGlobal;
    /// <summary>
    /// -1 marks a mouse press (or no press); otherwise it is the finger index whose drag and
    /// release events belong to this press.
    /// </summary>
    private int _touchIndex = -1;

    /// <summary>
    /// Half-open span [Left, Right) in row-local X and the hint document shown there.
    /// </summary>
    private readonly struct HintZone
    {
        public HintZone(float left, float right, HintDocument document)
        {
            Left = left;
            Right = right;
            Document = document;
        }

        public float Left { get; }
        public float Right { get; }
        public HintDocument Document { get; }
    }

    /// <summary>
    /// Carries the player name and a canvas-global point, where the listener is expected to centre
    /// its menu.
    /// </summary>
    public event Action<string, Vector2>? Activated;
    public event Action<string>? NickPressed;

    /// <summary>
    /// The size properties below are getters, so each read recomputes through PortraitUi rather
    /// than caching a value.
    /// </summary>
    public static float RowHeight => PortraitUi.Px(22);

    private static float IconGapAfterText => PortraitUi.Px(3);

    private static float IconSlot => PortraitUi.Px(20);

    private static float BadgeSize => PortraitUi.Px(20);

    /// <summary>
    /// Width of the clan slot; it also marks the X where the name starts and is the right edge of
    /// the clan hint zone.
    /// </summary>
    private static float NameLeft => PortraitUi.Px(25);

    private static float SpecialStepGap => PortraitUi.Px(2);

    private static int NameFontSize => PortraitUi.Font(16);

    /// <summary>
    /// Builds the fixed child order: clan slot, clan-name gap, name, text-icon gap, religion icon,
    /// leader icon, special lead spacer, icon strip. The hint-zone arithmetic follows this same
    /// left-to-right order.
    /// </summary>
    public override void _Ready()
    {
        ClipContents = true;
        CustomMinimumSize = new Vector2(0, RowHeight);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Pass lets events this row does not accept continue to its parent.
        MouseFilter = MouseFilterEnum.Pass;

        _row = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            Alignment = BoxContainer.AlignmentMode.Begin,
        };
        // With zero separation, all horizontal spacing comes from the explicit gap controls, which
        // RebuildHintZones mirrors.
        _row.AddThemeConstantOverride("separation", 0);
        _row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_row);

        _clanSlot = new Control
        {
            CustomMinimumSize = new Vector2(NameLeft, BadgeSize),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _row.AddChild(_clanSlot);

        _clanNameGap = new Control
        {
            CustomMinimumSize = Vector2.Zero,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _row.AddChild(_clanNameGap);

        _nameLabel = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.Fill,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        _nameLabel.AddThemeFontSizeOverride("font_size", NameFontSize);
        _row.AddChild(_nameLabel);

        _textIconGap = new Control
        {
            CustomMinimumSize = Vector2.Zero,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _row.AddChild(_textIconGap);

        _religionIcon = CreateIconRect();
        _row.AddChild(_religionIcon);

        _leaderIcon = CreateIconRect();
        _row.AddChild(_leaderIcon);

        _specialLead = new Control
        {
            CustomMinimumSize = Vector2.Zero,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _row.AddChild(_specialLead);

        _iconStrip = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _iconStrip.AddThemeConstantOverride("separation", (int)SpecialStepGap);
        _row.AddChild(_iconStrip);
    }

    public override void _EnterTree()
    {
        // Connecting on tree entry and disconnecting on exit lets a row be removed and re-added
        // without stacking duplicate handlers.
        GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.GuiInput, Callable.From<InputEvent>(OnGuiInput));
    }

    public override void _ExitTree()
    {
        GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.GuiInput, Callable.From<InputEvent>(OnGuiInput));
        base._ExitTree();
    }

    private void OnGuiInput(InputEvent @event)
    {
        if (BoundIsOwnPlayer || !Visible)
            return;

        if (UiMetrics.IsDesktopPcPlatform())
        {
            // Only hardware mouse presses are considered, and the action fires on press with no
            // tap tracking.
            if (@event is InputEventMouseButton pcMouse && pcMouse.Pressed && ItemSlotPointer.IsHardwareMouse(pcMouse))
            {
                if (pcMouse.ButtonIndex == MouseButton.Right)
                {
                    RaiseActivated(pcMouse.GlobalPosition);
                    AcceptEvent();
                }
                else if (pcMouse.ButtonIndex == MouseButton.Left && HitsNick(pcMouse.GlobalPosition))
                {
                    NickPressed?.Invoke(StoredTooltip);
                    AcceptEvent();
                }
            }

            // Desktop never reaches the tap logic below, even for events ignored above.
            return;
        }

        // Tap flow: a press starts tracking, movement past the slop cancels it, and release fires
        // only if still active. Mouse cases require _touchIndex < 0, and touch cases require a
        // matching finger index, so a second finger cannot complete the first finger's press.
        switch (@event)
        {
            case InputEventMouseButton tapMouse when tapMouse.ButtonIndex == MouseButton.Left
                                                     && tapMouse.Pressed
                                                     && ItemSlotPointer.IsHardwareMouse(tapMouse):
                BeginPress(tapMouse.GlobalPosition, -1);
                AcceptEvent();
                break;
            case InputEventScreenTouch touch when touch.Pressed:
                // Touch positions go through the row's canvas transform so they sit in the same
                // space as mouse GlobalPosition.
                BeginPress(ToCanvasGlobal(touch.Position), touch.Index);
                AcceptEvent();
                break;
            case InputEventMouseMotion motion when _pressActive && _touchIndex < 0 && motion.ButtonMask.HasFlag(MouseButtonMask.Left):
                TrackPressMove(motion.GlobalPosition);
                break;
            case InputEventScreenDrag drag when _pressActive && drag.Index == _touchIndex:
                TrackPressMove(ToCanvasGlobal(drag.Position));
                break;
            // ResetPress runs after every release, even when TryActivate did nothing because the
            // press was cancelled.
            case InputEventMouseButton release when _pressActive
                                                     && _touchIndex < 0
                                                     && release.ButtonIndex == MouseButton.Left
                                                     && !release.Pressed:
                TryActivate(release.GlobalPosition);
                ResetPress();
                AcceptEvent();
                break;
            case InputEventScreenTouch release when _pressActive && release.Index == _touchIndex && !release.Pressed:
                TryActivate(ToCanvasGlobal(release.Position));
                ResetPress();
                AcceptEvent();
                break;
        }
    }

    private void BeginPress(Vector2 canvasGlobal, int touchIndex)
    {
        _pressActive = true;
        _pressStartCanvasGlobal = canvasGlobal;
        _touchIndex = touchIndex;
    }

    private void TrackPressMove(Vector2 canvasGlobal)
    {
        if (!_pressActive)
            return;

        // Example: a press at (10,10) dragged to (16,16) travels about 8.49 pixels, which is more
        // than 8, so the press is cancelled and the later release does nothing.
        if (_pressStartCanvasGlobal.DistanceTo(canvasGlobal) > TapSlopPixels)
            _pressActive = false;
    }

    private void TryActivate(Vector2 menuCenterCanvasGlobal)
    {
        if (!_pressActive)
            return;

        RaiseActivated(menuCenterCanvasGlobal);
    }

    private void ResetPress()
    {
        _pressActive = false;
        _touchIndex = -1;
    }

    private Vector2 ToCanvasGlobal(Vector2 localOrViewportPos)
    {
        return GetGlobalTransformWithCanvas() * localOrViewportPos;
    }

    /// <summary>
    /// Tests against the name label's global rectangle only, so clicks on the badge or icons do not
    /// count as nick presses.
    /// </summary>
    private bool HitsNick(Vector2 canvasGlobal)
    {
        if (!GodotObject.IsInstanceValid(_nameLabel) || string.IsNullOrEmpty(StoredTooltip))
            return false;

        return _nameLabel.GetGlobalRect().HasPoint(canvasGlobal);
    }

    private void RaiseActivated(Vector2 menuCenterCanvasGlobal)
    {
        // Checked again here because the desktop right-click path reaches this method without
        // going through the tap state.
        if (BoundIsOwnPlayer || string.IsNullOrEmpty(StoredTooltip))
            return;

        Activated?.Invoke(StoredTooltip, menuCenterCanvasGlobal);
    }

    /// <summary>
    /// Identity fields are set before the readiness check, so they are correct at once even when
    /// the visual binding is deferred. The steps after that depend on order: ApplyNameWidth reads
    /// icon visibility and _specialZones, so it must run after the icons are built.
    /// </summary>
    public void Bind(OnlinePlayerEntry entry, uint ownPlayerId, ClanRegistry clans, float rowWidth)
    {
        BoundPlayerId = entry.Id;
        BoundIsOwnPlayer = entry.Mode == OnlinePlayerUserMode.Own || entry.Id == ownPlayerId;
        StoredTooltip = entry.Name;
        // Clears the Control's own tooltip; per-zone hints come from TryBuildHint instead.
        TooltipText = "";

        if (!IsNodeReady())
        {
            // Before _Ready the child controls do not exist yet, so the whole Bind is queued again
            // with the same arguments.
            Callable.From(() => Bind(entry, ownPlayerId, clans, rowWidth)).CallDeferred();
            return;
        }

        ApplyOrientationMetrics();

        _clanFullName = "";
        _titleName = entry.TitleName ?? "";
        // The title colour is packed as 0xRRGGBB; a value of 0 falls back to HintPalette.Text.
        _titleColor = entry.TitleColorBgr != 0
            ? PackedRgbToColor(entry.TitleColorBgr)
            : HintPalette.Text;
        _religion = entry.Religion;
        _religionStatus = entry.ReligionStatus;
        _groupLeader = entry.GroupLeader;
        // The clan name stays empty when the id is not positive or not in the registry, and then
        // no clan hint zone is created.
        if (entry.ClanId > 0 && clans.TryGet((uint)entry.ClanId, out ClanEntry? clan))
            _clanFullName = clan.FullName;

        ClearClanSlot();
        ClearIconStrip();
        ApplyClanColumn(entry, clans);
        SetReligionIcon(entry);
        BuildStatusIcons(entry);

        _nameLabel.Text = entry.FormatLineText();
        _nameLabel.Modulate = Colors.White;
        // The mode colour uses BGR byte order, so it goes through DelphiBgrToColor, not
        // PackedRgbToColor.
        _nameLabel.AddThemeColorOverride(
            "font_color",
            DelphiBgrToColor(ChatColors.UserModeColorBgr(entry.Mode)));
        MouseDefaultCursorShape = BoundIsOwnPlayer ? CursorShape.Arrow : CursorShape.PointingHand;
        // A rowWidth of zero or less falls back to the row's current width.
        ApplyNameWidth(rowWidth > 0f ? rowWidth : Size.X);
        _row.QueueSort();
    }

    /// <summary>
    /// IgnoreSize makes the minimum size, not the texture, set the slot size. New icons start
    /// hidden.
    /// </summary>
    private static TextureRect CreateIconRect()
    {
        var icon = new TextureRect
        {
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            CustomMinimumSize = new Vector2(IconSlot, IconSlot),
            Size = new Vector2(IconSlot, IconSlot),
        };
        icon.Visible = false;
        icon.MouseFilter = MouseFilterEnum.Ignore;
        return icon;
    }

    private void ClearClanSlot()
    {
        // QueueFree defers deletion, so old badge nodes remain children until the end of the
        // frame.
        foreach (Node child in _clanSlot.GetChildren())
        {
            if (child is null)
                continue;
            if (GodotObject.IsInstanceValid(child))
                child.QueueFree();
        }

        _clanSlot.CustomMinimumSize = new Vector2(NameLeft, BadgeSize);
    }

    /// <summary>
    /// Resets the leader icon here; the religion icon is overwritten by SetReligionIcon on every
    /// bind.
    /// </summary>
    private void ClearIconStrip()
    {
        foreach (Control node in _iconNodes)
        {
            if (GodotObject.IsInstanceValid(node))
                node.QueueFree();
        }

        _iconNodes.Clear();
        _specialZones.Clear();
        _leaderIcon.Visible = false;
        _leaderIcon.Texture = null;
    }

    private void ApplyClanColumn(OnlinePlayerEntry entry, ClanRegistry clans)
    {
        _clanSlot.CustomMinimumSize = new Vector2(NameLeft, BadgeSize);
        if (entry.ClanId <= 0)
            return;

        // Badge host with three layers added in draw order: recruit frame, clan image, rank
        // overlay. ClanBadgeLayout positions them for the clan rank.
        var host = new Control
        {
            Position = new Vector2(PortraitUi.Px(2), 0),
            CustomMinimumSize = new Vector2(BadgeSize, BadgeSize),
            Size = new Vector2(BadgeSize, BadgeSize),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var clanBase = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
        var rankOverlay = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
        var recruitFrame = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
        host.AddChild(recruitFrame);
        host.AddChild(clanBase);
        host.AddChild(rankOverlay);
        ClanBadgeLayout.ApplyRankLayout(clanBase, rankOverlay, recruitFrame, entry.ClanRange, PortraitUi.ContentScale);

        if (ImageService.Instance is not null)
        {
            var clanIdU = (uint)entry.ClanId;
            var updateTime = clans.GetImageUpdateTime(clanIdU);
            // The image arrives through a callback. By then the row may have been rebound and this
            // badge freed, so the callback first checks that clanBase is still valid.
            ImageService.Instance.RequestClan(clanIdU, updateTime, tex =>
            {
                if (!GodotObject.IsInstanceValid(clanBase))
                    return;
                clanBase.Texture = tex;
                if (entry.ClanRange == 4)
                {
                    ClanBadgeLayout.ApplyRankLayout(
                        clanBase,
                        rankOverlay,
                        recruitFrame,
                        4,
                        PortraitUi.ContentScale);
                }

                // The tag cache is notified only when a texture actually loaded.
                if (tex is not null)
                    ChatClanTagCache.NotifyClanImageReady(clanIdU);
            });
        }

        _clanSlot.AddChild(host);
    }

    private void SetReligionIcon(OnlinePlayerEntry entry)
    {
        Texture2D? icon = null;
        // Religion 0 means none; a null texture from the catalog also hides the icon.
        if (entry.Religion != 0)
            icon = PlayerListIconCatalog.GetReligionIcon(entry.Religion, entry.ReligionStatus);

        _religionIcon.Texture = icon;
        _religionIcon.Visible = icon is not null;
    }

    private void BuildStatusIcons(OnlinePlayerEntry entry)
    {
        if (entry.GroupLeader)
        {
            _leaderIcon.Texture = PlayerListIconCatalog.GetGroupLeaderIcon();
            _leaderIcon.Visible = _leaderIcon.Texture is not null;
        }

        foreach ((int key, Texture2D? texture) in PlayerListIconCatalog.GetSpecialIcons(entry.Special))
        {
            if (texture is null)
                continue;

            // Special icon widths follow each texture's pixel width, scaled by PortraitUi.
            float width = PortraitUi.Px(texture.GetWidth());
            AddStatusIcon(texture, width);
            _specialZones.Add((width, key));
        }

        // The clan-war overlay goes after the special icons with a fixed width. It is not recorded
        // in _specialZones, so it gets no hint.
        if (entry.ClanWar)
            AddStatusIcon(PlayerListIconCatalog.GetClanWarOverlay(), PortraitUi.Px(14));

        bool hasSpecial = _specialZones.Count > 0;
        // The lead spacer depends only on special icons; an overlay on its own adds no spacer.
        _specialLead.CustomMinimumSize = hasSpecial
            ? new Vector2(IconGapAfterText, 0f)
            : Vector2.Zero;
    }

    private void AddStatusIcon(Texture2D? texture, float width)
    {
        if (texture is null)
            return;

        TextureRect icon = CreateIconRect();
        icon.Texture = texture;
        icon.CustomMinimumSize = new Vector2(width, IconSlot);
        icon.Size = new Vector2(width, IconSlot);
        icon.Visible = true;
        _iconStrip.AddChild(icon);
        _iconNodes.Add(icon);
    }

    /// <summary>
    /// Re-applies the size-dependent values first set in _Ready, since the size getters may return
    /// new values on a later bind.
    /// </summary>
    private void ApplyOrientationMetrics()
    {
        float rowH = RowHeight;
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, rowH);
        _nameLabel.AddThemeFontSizeOverride("font_size", NameFontSize);
        _nameLabel.VerticalAlignment = VerticalAlignment.Center;

        var iconSize = new Vector2(IconSlot, IconSlot);
        _religionIcon.CustomMinimumSize = iconSize;
        _religionIcon.Size = iconSize;
        _leaderIcon.CustomMinimumSize = iconSize;
        _leaderIcon.Size = iconSize;

        // The container separation is an integer, so the gap is rounded and clamped to at least
        // zero.
        int stripSep = Mathf.Max(0, Mathf.RoundToInt(SpecialStepGap));
        _iconStrip.AddThemeConstantOverride("separation", stripSep);
    }

    /// <summary>
    /// Worked example with unscaled sizes: row 200, religion visible (20), no leader, specials 30.
    /// Both gaps are 3, so iconsWidth is 20+0+3+30+3=56 and available is 200-25-56=119. A name 150
    /// wide then gets a 119-wide label with ellipsis clipping.
    /// </summary>
    private void ApplyNameWidth(float rowWidth)
    {
        string text = _nameLabel.Text;
        float textWidth = Mathf.Ceil(MeasureTextWidth(text));
        float religionW = _religionIcon.Visible ? IconSlot : 0f;
        float leaderW = _leaderIcon.Visible ? IconSlot : 0f;
        float specialW = MeasureSpecialWidth();
        bool hasIcons = religionW > 0f || leaderW > 0f || specialW > 0f;
        bool hasSpecial = specialW > 0f;
        float textIconGap = hasIcons ? IconGapAfterText : 0f;
        float iconLead = hasSpecial ? IconGapAfterText : 0f;
        _textIconGap.CustomMinimumSize = new Vector2(textIconGap, 0f);
        float iconsWidth = religionW + leaderW + iconLead + specialW + textIconGap;
        // The floor of 1 keeps the label width positive when icons fill the row.
        float available = Mathf.Max(1f, rowWidth - NameLeft - iconsWidth);
        float labelWidth = Mathf.Min(textWidth, available);
        _nameLabel.CustomMinimumSize = new Vector2(labelWidth, RowHeight);
        _nameLabel.Size = new Vector2(labelWidth, RowHeight);
        _nameLabel.ClipText = textWidth > available;
        // Hint zones use the full measured text width, not the clipped label width.
        RebuildHintZones(textWidth);
    }

    /// <summary>
    /// Sums the special widths plus one step gap between each pair. If an overlay follows, one more
    /// gap and its width are added. Example: icons 12 and 16 with gap 2 give 30; with a 14-wide
    /// overlay the total is 46.
    /// </summary>
    private float MeasureSpecialWidth()
    {
        if (_specialZones.Count == 0)
            return 0f;

        float width = 0f;
        foreach ((float iconW, _) in _specialZones)
            width += iconW;

        width += Mathf.Max(0, _specialZones.Count - 1) * SpecialStepGap;
        if (_iconNodes.Count > _specialZones.Count)
            width += SpecialStepGap + _iconNodes[^1].CustomMinimumSize.X;

        return width;
    }

    /// <summary>
    /// Walks X left to right like the layout: clan zone [0, NameLeft), a title zone over the name
    /// text, a gap, the religion slot, the leader slot, a second gap before the specials, then each
    /// special icon followed by a step gap.
    /// </summary>
    private void RebuildHintZones(float textWidth)
    {
        _zones.Clear();
        if (!string.IsNullOrEmpty(_clanFullName))
            _zones.Add(new HintZone(0f, NameLeft, HintText.Alliance(_clanFullName)));

        float x = NameLeft;
        if (!string.IsNullOrWhiteSpace(_titleName))
        {
            var titleDoc = new HintDocument();
            titleDoc.AddText(_titleName, _titleColor, 20, true, false, HintAlign.Center, 0f);
            titleDoc.Seal();
            _zones.Add(new HintZone(x, x + textWidth, titleDoc));
        }

        x += textWidth;
        if (_religionIcon.Visible || _leaderIcon.Visible || _specialZones.Count > 0)
            x += IconGapAfterText;

        // Only religions 1 to 4 get a hint, and the status is clamped to 0 to 6 when building the
        // translation key.
        if (_religionIcon.Visible && _religion is >= 1 and <= 4)
        {
            int status = Math.Clamp(_religionStatus, 0, 6);
            string religionTr = GameLocale.Tr($"RELIGION_HINT_{_religion}_{status}");
            _zones.Add(new HintZone(x, x + IconSlot, HintText.Plain(religionTr)));
            x += IconSlot;
        }

        if (_leaderIcon.Visible && _groupLeader)
        {
            string tr = GameLocale.Tr("PLAYER_GROUP_LEADER");
            _zones.Add(new HintZone(x, x + IconSlot, HintText.Plain(tr)));
            x += IconSlot;
        }

        if (_specialZones.Count > 0)
            x += IconGapAfterText;

        foreach ((float width, int key) in _specialZones)
        {
            string tr = GameLocale.Tr($"PLAYER_SPEC_{key}");
            _zones.Add(new HintZone(x, x + width, HintText.Plain(tr)));
            x += width + SpecialStepGap;
        }
    }

    /// <summary>
    /// The first zone containing X wins. If that zone's document has no pieces, the method returns
    /// false and does not try later zones.
    /// </summary>
    public bool TryBuildHint(Vector2 localPosition, out HintDocument document)
    {
        foreach (HintZone zone in _zones)
        {
            if (localPosition.X < zone.Left || localPosition.X >= zone.Right)
                continue;

            document = zone.Document;
            return document.Pieces.Count > 0;
        }

        document = new HintDocument();
        return false;
    }

    private float MeasureIconStripWidth()
    {
        if (_iconNodes.Count == 0)
            return 0f;

        float width = 0f;
        foreach (Control node in _iconNodes)
            width += node.CustomMinimumSize.X;

        int separation = _iconStrip.GetThemeConstant("separation", "HBoxContainer");
        width += Mathf.Max(0, _iconNodes.Count - 1) * separation;
        return width;
    }

    /// <summary>Label text width using its theme font and font size.</summary>
    private float MeasureTextWidth(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0f;

        // If no theme font is available, falls back to the label's own minimum width.
        Font? font = _nameLabel.GetThemeFont("font");
        int fontSize = _nameLabel.GetThemeFontSize("font_size");
        if (font is null)
            return _nameLabel.GetMinimumSize().X;

        return font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize).X;
    }

    /// <summary>
    /// Reads 0xRRGGBB and ignores the top byte; 0xFF8000 gives red 1, green about 0.502, blue 0.
    /// </summary>
    private static Color PackedRgbToColor(uint rgb)
    {
        uint r = (rgb >> 16) & 0xFF;
        uint g = (rgb >> 8) & 0xFF;
        uint b = rgb & 0xFF;
        return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    /// <summary>
    /// Reads the low byte as red and the third byte as blue; 0x0000FF gives pure red.
    /// </summary>
    private static Color DelphiBgrToColor(uint bgr)
    {
        uint r = bgr & 0xFF;
        uint g = (bgr >> 8) & 0xFF;
        uint b = (bgr >> 16) & 0xFF;
        return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }
}
