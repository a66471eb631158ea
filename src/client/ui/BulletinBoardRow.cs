using System;
using Godot;
using BeldeVex.Domain;

namespace BeldeVex.UI;

/// <summary>
/// One mission row in the bulletin board's Select tab: a goal-type icon box, then a wide plate
/// (PC: ~530x72) with the level + task name (~20px) and the primary info line (~16px)
/// centered inside. A mission clear-status icon sits after the text. The whole row is the
/// click target.
///
/// The original painted these buttons as art with the text drawn on top; here the row is built in
/// code — an HBox with the goal icon, a colored complexity plate (katsaki level color, like the
/// original) with centered name + two-line info, and the clear-status icon.
/// </summary>
public partial class BulletinBoardRow : Control
{
    public const float PcRowHeight = 72;        // original PC button height
    public const int PcNameFontSize = 20;
    public const int PcShortFontSize = 16;
    public const float RowGap = 6; // gap between the PC rows
    public const float PcStatusIcon = 40;

    private static readonly Color NameColor = new(0.16f, 0.09f, 0.04f);   // dark brown
    private static readonly Color ShortColor = new(0.22f, 0.13f, 0.06f);  // warm brown

    public event Action<int> Selected;

    private int _missionId;
    private bool _hovered;
    private bool _built;
    private BulletinMission _pendingMission;
    private Texture2D _pendingStatus;

    private float _rowHeight = PcRowHeight;
    private int _nameFont = PcNameFontSize;
    private int _shortFont = PcShortFontSize;
    private float _iconSide = 48;

    private BulletinGoalIcon _goal;
    private PanelContainer _plate;
    private BulletinFitLabel _name;
    private BulletinFitLabel _short;
    private TextureRect _status;

    public BulletinBoardRow()
    {
        CustomMinimumSize = new Vector2(0, _rowHeight);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        ClipContents = true;
    }

    public override void _Ready()
    {
        var box = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.SetAnchorsPreset(LayoutPreset.FullRect);
        box.AddThemeConstantOverride("separation", 8);
        AddChild(box);

        _goal = new BulletinGoalIcon { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        box.AddChild(_goal);

        _plate = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        box.AddChild(_plate);

        var inner = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        inner.AddThemeConstantOverride("separation", 6);
        _plate.AddChild(inner);

        var texts = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        texts.AddThemeConstantOverride("separation", 0);
        inner.AddChild(texts);

        _name = new BulletinFitLabel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.Off,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _name.AddThemeFontSizeOverride("font_size", _nameFont);
        _name.AddThemeColorOverride("font_color", NameColor);
        _name.AddThemeFontOverride("font", BoldFont());
        texts.AddChild(_name);

        _short = new BulletinFitLabel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _short.AddThemeFontSizeOverride("font_size", _shortFont);
        _short.AddThemeColorOverride("font_color", ShortColor);
        texts.AddChild(_short);

        _status = new TextureRect
        {
            CustomMinimumSize = new Vector2(22, 22),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        inner.AddChild(_status);

        MouseEntered += () => SetHovered(true);
        MouseExited += () => SetHovered(false);

        _built = true;
        ApplyMetrics(_rowHeight, _nameFont, _shortFont, _iconSide);
        if (_pendingMission != null)
            Apply(_pendingMission, _pendingStatus);
    }

    /// <summary>Sets the row sizing: total height, level+name and info font sizes, and the goal
    /// icon's side.</summary>
    public void ApplyMetrics(float rowHeight, int nameFont, int shortFont, float iconSide)
    {
        _rowHeight = Mathf.Max(1, rowHeight);
        _nameFont = nameFont;
        _shortFont = shortFont;
        _iconSide = Mathf.Max(1, iconSide);
        CustomMinimumSize = new Vector2(0, _rowHeight);

        if (!_built)
            return;
        var oversample = PortraitUi.IsPortraitLayout(this)
            ? CanvasItem.OversamplingWithScaleEnum.Oversample2X
            : CanvasItem.OversamplingWithScaleEnum.Disabled;
        _name.OversamplingWithScale = oversample;
        _short.OversamplingWithScale = oversample;
        _name.AddThemeFontSizeOverride("font_size", _nameFont);
        _short.AddThemeFontSizeOverride("font_size", _shortFont);
        // Shrink-to-fit ceilings (set in build order — the height cap reads the name font size):
        // the name line stays on one line; the info line is bounded at two and a half lines of
        // its own font size.
        var nameCap = _nameFont * 1.25f;
        _name.HeightCap = nameCap;
        var shortCap = Mathf.Max(_shortFont * 1.2f, _rowHeight - nameCap - 12);
        _short.HeightCap = Mathf.Min(shortCap, _shortFont * 2.5f);
        _goal.CustomMinimumSize = new Vector2(_iconSide, _iconSide);
        var statusSide = StatusIconSide(_rowHeight);
        _status.CustomMinimumSize = new Vector2(statusSide, statusSide);
    }

    /// <summary>Side of the mission clear-status icon: PC keeps its fixed 40px; on mobile
    /// it grows with the row height (at least 40, up to 64).</summary>
    public static float StatusIconSide(float rowHeight)
    {
        if (!UiMetrics.IsMobilePlatform())
            return PcStatusIcon;
        return Mathf.Clamp(rowHeight * 0.42f, PcStatusIcon, 64f);
    }

    /// <summary>Fills the row for a mission. statusIcon is the clear icon (or null to hide it).</summary>
    public void Configure(BulletinMission mission, Texture2D statusIcon)
    {
        _pendingMission = mission;
        _pendingStatus = statusIcon;
        if (_built)
            Apply(mission, statusIcon);
    }

    private void Apply(BulletinMission mission, Texture2D statusIcon)
    {
        _missionId = mission.Id;
        _goal.Goal = mission.Goal;
        _name.Text = mission.Name;
        _short.Text = mission.ShortInfo;
        _short.Visible = mission.ShortInfo.Length > 0;
        _status.Texture = statusIcon;
        _status.Visible = statusIcon != null;
        _plate.AddThemeStyleboxOverride("panel", CreatePlate(mission.Complexity));
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
            Selected?.Invoke(_missionId);
    }

    private void SetHovered(bool hovered)
    {
        _hovered = hovered;
        Modulate = _hovered ? new Color(1.08f, 1.08f, 1.08f) : Colors.White;
    }

    /// <summary>A rounded colored plate per complexity band — the original's colored button art.</summary>
    public static StyleBoxFlat CreatePlate(int complexity)
    {
        var box = new StyleBoxFlat
        {
            BgColor = PlateColor(complexity),
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
            ContentMarginLeft = 8, ContentMarginTop = 4f,
            ContentMarginRight = 6, ContentMarginBottom = 4f,
            BorderColor = new Color(0.1f, 0.06f, 0.03f, 0.45f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
        };
        return box;
    }

    /// <summary>katsaki_1..3 flat color — easy green, normal yellow, hard red.</summary>
    public static Color PlateColor(int complexity) => complexity switch
    {
        0 => new Color(0.62f, 0.82f, 0.48f),
        1 => new Color(0.93f, 0.80f, 0.36f),
        _ => new Color(0.86f, 0.48f, 0.40f),
    };

    public static FontVariation BoldFont() =>
        new()
        {
            BaseFont = ThemeDB.FallbackFont,
            VariationEmbolden = 1.0f,
        };
}
