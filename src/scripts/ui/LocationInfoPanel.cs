/*
 * Shows a strip with a region-type icon on the left and two text lines on the right: the region
 * name above and the location name with its id below. SetLocation stores the texts, icon kind and
 * ids, then ApplyInternalLayout places the backdrop, left slot, icon and both lines from the panel
 * size, scaled by the strip height against the design height. Tapping the icon toggles a type hint
 * popup, and tapping the text raises LocationIdClicked and toggles a location hint popup. Only one
 * of the two popups is shown at a time. The location popup is rebuilt when the world reports a
 * change to the location's key item.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Map;
using Godot;

namespace BeldeVex.UI;

/// <summary>底纹条纹下：左区类型图标 + 右区双行（区域 / 地域），保持底纹原始比例。</summary>
public partial class LocationInfoPanel : Control
{
    /// <summary>底纹/条纹设计坐标（相对高度 122）。图标·文字块作绝对偏移让位，不伸展自身。</summary>
    private const float DesignWidth = 640f;

    /// <summary>
    /// With DesignWidth this gives the 640:122 aspect the backdrop keeps. Every design length is
    /// multiplied by strip height / 122 at layout time.
    /// </summary>
    private const float DesignHeight = 122f;

    /// <summary>左框含图标与两端竖分隔线的设计宽（相对 122）。</summary>
    private const float LeftSlotDesignWidth = 122f;

    /// <summary>
    /// Padding in pixels inside the right block. It is not scaled, unlike the design constants.
    /// </summary>
    private const float RightTextPaddingLeft = 6f;
    private const float RightTextPaddingRight = 8f;

    private static readonly Color RegionTextColor = new(0.95f, 0.88f, 0.65f, 1f);
    private static readonly Color LocationTextColor = new(0.66f, 0.72f, 0.66f, 1f);

    /// <summary>区域行与地域行之间的设计间隙（相对条高）。</summary>
    private const float LineGapDesign = 2f;

    /// <summary>文字块（两行）整体在底纹竖直中线上方的设计偏移。</summary>
    private const float TextBlockOffsetUpDesign = 12f;

    /// <summary>相对条底边，文字块底缘至少留白。</summary>
    private const float TextBlockBottomInsetDesign = 6f;

    /// <summary>区域行相对文字块顶再下移。</summary>
    private const float RegionLineOffsetDownDesign = 2f;

    /// <summary>地域行相对文字块中心上移，靠近区域行。</summary>
    private const float LocationLineOffsetUpDesign = 9f;

    /// <summary>
    /// Font sizes at design height. At a 61 px strip (scale 0.5) they become 17 and 12, never below
    /// 1.
    /// </summary>
    private const int RegionFontSize = 34;
    private const int LocationFontSize = 24;

    /// <summary>
    /// Not read by the layout code below.
    /// </summary>
    private const float TypeIconInsetDesign = 16f;

    /// <summary>圆底图标中心距左框左缘的设计 X（相对框宽 122）。</summary>
    private const float TypeIconCircleCenterXDesign = 64f;

    /// <summary>圆底图标中心距条顶的设计 Y（相对条高 122）。</summary>
    private const float TypeIconCircleCenterYDesign = 54f;

    // ── 子节点与数据 ─────────────────────────────────────

    private TextureRect _background;
    /// <summary>
    /// Holds the type icon as a child, so the icon's rect is in slot-local coordinates.
    /// </summary>
    private Control _leftSlot;
    private TextureRect _typeIcon;
    private Control _rightBlock;
    /// <summary>
    /// Both lines are children of _rightBlock and ignore the mouse, so taps on the text reach the
    /// block's handler.
    /// </summary>
    private LocationInfoMarqueeLine _regionLine;
    private LocationInfoMarqueeLine _locationLine;
    /// <summary>
    /// Two separate popups; each show path hides the other first.
    /// </summary>
    private TapHintPopup _typeHintPopup;
    private TapHintPopup _locHintPopup;

    /// <summary>点击右区文字块时发出，参数为当前地点的 <see cref="TDSLoc.ID"/>（仅在大于 0 时发出）。</summary>
    public event Action<int> LocationIdClicked;

    /// <summary>
    /// Values kept from the last SetLocation; the layout and hint builders read them later, not the
    /// arguments.
    /// </summary>
    private int _locationId;
    private int _keyId;
    private string _regionText = "";
    private string _locationText = "";
    private string _locationName = "";
    private LocationRegionIconKind _iconKind;
    private string _typeHintText = "";
    /// <summary>
    /// Time of the last emitted LocationIdClicked, used for the 350 ms repeat guard.
    /// </summary>
    private ulong _lastLocationClickTickMs;
    /// <summary>
    /// Kept so that any later relayout keeps the lines hidden until SetTitlesVisible(true).
    /// </summary>
    private bool _titlesHidden;

    public Control LeftSlot => _leftSlot;

    /// <summary>外部改了底纹 / 左槽设计位时调用，强制按 <see cref="DesignWidth"/> 等参数重排。</summary>
    public void RefreshLayout()
    {
        ApplyInternalLayout();
    }

    /// <summary>作弊：整块显示/隐藏区域名与地域名（含右块点击区 MouseFilter）。</summary>
    public void SetTitlesVisible(bool visible)
    {
        // Visibility is set directly here too, because ApplyInternalLayout returns early while the
        // panel is 1 px or smaller.
        _titlesHidden = !visible;
        if (IsInstanceValid(_regionLine))
        {
            _regionLine.Visible = visible;
        }

        if (IsInstanceValid(_locationLine))
        {
            _locationLine.Visible = visible;
        }

        if (IsInstanceValid(_rightBlock))
        {
            // Ignore also stops taps on the hidden text area from raising LocationIdClicked.
            _rightBlock.MouseFilter = visible ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        }

        if (!visible)
        {
            HideLocationHintPopup();
        }

        ApplyInternalLayout();
    }

    public override void _Ready()
    {
        // The panel itself passes input through; only the left slot, icon and right block can stop
        // it.
        MouseFilter = MouseFilterEnum.Ignore;

        _background = new TextureRect
        {
            Texture = LocationMinimapTextures.LocInfo,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_background);

        // 左框：处理 MouseFilter，但不负责图标位置（图标放到自身子节点，局部坐标自管理）。
        _leftSlot = new Control { MouseFilter = MouseFilterEnum.Ignore };
        // The slot and the icon share one handler, so a tap anywhere in the slot shows the hint
        // once the slot's filter is Stop.
        _leftSlot.GuiInput += OnTypeIconGuiInput;
        AddChild(_leftSlot);

        _typeIcon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _typeIcon.GuiInput += OnTypeIconGuiInput;
        _leftSlot.AddChild(_typeIcon);

        _typeHintPopup = new TapHintPopup();
        AddChild(_typeHintPopup);

        _locHintPopup = new TapHintPopup();
        AddChild(_locHintPopup);

        _rightBlock = new Control
        {
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        _rightBlock.GuiInput += OnRightBlockGuiInput;
        AddChild(_rightBlock);

        _regionLine = CreateMarqueeLine();
        _locationLine = CreateMarqueeLine();
        _rightBlock.AddChild(_regionLine);
        _rightBlock.AddChild(_locationLine);

        // Draws the icon above sibling content such as the backdrop.
        _typeIcon.ZIndex = 2;

        Resized += OnResized;
        // Deferred because Size may still be zero in _Ready, and ApplyInternalLayout does nothing
        // then. The Resized hook covers later size changes.
        Callable.From(ApplyInternalLayout).CallDeferred();

        GameSession.Instance.World.ItemInfoChanged += OnItemInfoChanged;
    }

    public override void _ExitTree()
    {
        var gs = GameSession.Instance;
        if (IsInstanceValid(gs))
        {
            // Unsubscribes only when the session node is still valid at exit.
            gs.World.ItemInfoChanged -= OnItemInfoChanged;
        }
    }

    private static LocationInfoMarqueeLine CreateMarqueeLine()
    {
        return new LocationInfoMarqueeLine { MouseFilter = MouseFilterEnum.Ignore };
    }

    public void SetLocation(TDSLoc loc, string regionName, bool saveZone, TDSRegionInfo region)
    {
        _locationId = loc.ID;
        _keyId = loc.KeyID;
        _locationName = loc.Name;
        var resolvedRegion = string.IsNullOrWhiteSpace(regionName)
            ? ResolveRegionFallback(loc)
            : regionName;
        var locationLine = FormatLocationLine(loc);
        // The region's type is used only when the region matches the location's RegionID or the
        // location has no region (RegionID ≤ 0). Otherwise type 0 is passed to the icon resolver.
        var regionType = region.ID == loc.RegionID || loc.RegionID <= 0 ? region.RegionType : 0;
        var iconKind = LocationRegionIcon.Resolve(saveZone, regionType);

        _regionText = resolvedRegion;
        _locationText = locationLine;
        _iconKind = iconKind;
        // Resets any tint a caller may have set on the panel before showing new data.
        Modulate = Colors.White;
        // A popup still open would describe the previous location.
        HideLocationHintPopup();

        if (_keyId > 0)
        {
            // Requested only for a positive key id. When this item's info changes,
            // OnItemInfoChanged refreshes an open popup.
            GameSession.Instance.World.Items.GetOrRequest((uint)_keyId, 0);
        }

        ApplyInternalLayout();
    }

    private static string ResolveRegionFallback(TDSLoc loc)
    {
        if (loc.RegionID <= 0)
        {
            // No region id gives an empty region line; an id with no name found gives "?".
            return "";
        }

        return GameSession.Instance?.World.Map.TryGetRegionName(loc.RegionID, out var name) == true
               && !string.IsNullOrWhiteSpace(name)
            ? name
            : "?";
    }

    private static string FormatLocationLine(TDSLoc loc)
    {
        // Ids of 0 or less get no "#id" suffix. For example, name "Port" with id 12 gives "Port
        // #12", and a blank name with id 12 gives the localized default name followed by " #12".
        if (loc.ID <= 0)
        {
            return !string.IsNullOrWhiteSpace(loc.Name)
                ? loc.Name
                : GameLocale.Tr("LOCATION_DEFAULT");
        }

        var name = string.IsNullOrWhiteSpace(loc.Name)
            ? GameLocale.Tr("LOCATION_DEFAULT")
            : loc.Name;
        return $"{name} #{loc.ID}";
    }

    private void OnResized()
    {
        ApplyInternalLayout();
    }

    private void ApplyInternalLayout()
    {
        var panelSize = Size;
        // Skips layout until the control has a real size; the deferred call and Resized run it
        // again later.
        if (panelSize.X <= 1f || panelSize.Y <= 1f)
        {
            return;
        }

        // 底纹按设计比例放在面板内。
        var strip = ResolveBackdropRect(panelSize);
        SetControlRect(_background, strip.Position.X, strip.Position.Y, strip.End.X, strip.End.Y);

        // 左区固定按设计宽 122（条高 122），Y 满高。
        var leftSlotWidth = strip.Size.Y * (LeftSlotDesignWidth / DesignHeight);
        // Clamped so a very narrow strip cannot give a left slot wider than the strip.
        leftSlotWidth = Mathf.Clamp(leftSlotWidth, 0f, strip.Size.X);

        var scale = strip.Size.Y / DesignHeight;
        SetControlRect(
            _leftSlot,
            strip.Position.X,
            strip.Position.Y,
            strip.Position.X + leftSlotWidth,
            strip.End.Y
        );

        ApplyTypeIconLayout(leftSlotWidth, strip.Size.Y, scale);

        var rightLeft = strip.Position.X + leftSlotWidth;
        var rightWidth = Mathf.Max(0f, strip.Size.X - leftSlotWidth);
        SetControlRect(_rightBlock, rightLeft, strip.Position.Y, strip.End.X, strip.End.Y);

        var textLeftPad = RightTextPaddingLeft;
        var textRightPad = RightTextPaddingRight;
        // The text width excludes the 6 px and 8 px paddings and never goes below zero.
        var textWidth = Mathf.Max(0f, rightWidth - textRightPad - textLeftPad);

        var regionFontSize = Mathf.Max(1, Mathf.RoundToInt(RegionFontSize * scale));
        var locationFontSize = Mathf.Max(1, Mathf.RoundToInt(LocationFontSize * scale));
        var lineGapPx = LineGapDesign * scale;
        var titleLineHeight = ComputeLineHeight(regionFontSize);
        var stationLineHeight = ComputeLineHeight(locationFontSize);
        var textBlockHeight = titleLineHeight + lineGapPx + stationLineHeight;

        var offsetUp = TextBlockOffsetUpDesign * scale;
        // Centres the two-line block vertically, then lifts it by the scaled offset, but not above
        // the strip top.
        var regionTop = (strip.Size.Y - textBlockHeight) * 0.5f - offsetUp;
        regionTop = Mathf.Max(0f, regionTop);

        var bottomInset = TextBlockBottomInsetDesign * scale;
        var maxBottom = strip.Size.Y - bottomInset;
        // If the block would reach into the bottom inset, it is moved up so its bottom sits on the
        // inset, again not above 0.
        if (regionTop + textBlockHeight > maxBottom)
        {
            regionTop = Mathf.Max(0f, maxBottom - textBlockHeight);
        }

        var regionDown = RegionLineOffsetDownDesign * scale;
        var regionTextTop = regionTop + regionDown;
        var locationUp = LocationLineOffsetUpDesign * scale;
        var locationTextTop =
            regionTextTop + titleLineHeight + lineGapPx - locationUp;
        // The location line is pulled up toward the region line, but its top never rises above
        // half a gap below the region line's top.
        locationTextTop = Mathf.Max(regionTextTop + lineGapPx * 0.5f, locationTextTop);

        // The positions above are computed anyway but not applied while the titles are hidden.
        if (_titlesHidden)
        {
            _regionLine.Visible = false;
            _locationLine.Visible = false;
            return;
        }

        _regionLine.Visible = true;
        _locationLine.Visible = true;

        _regionLine.Configure(
            _regionText,
            regionFontSize,
            RegionTextColor,
            VerticalAlignment.Center,
            textLeftPad,
            regionTextTop,
            textWidth,
            titleLineHeight,
            0f
        );

        _locationLine.Configure(
            _locationText,
            locationFontSize,
            LocationTextColor,
            VerticalAlignment.Center,
            textLeftPad,
            locationTextTop,
            textWidth,
            stationLineHeight,
            0f
        );
    }

    /// <summary>底纹始终按 640×122 设计比例绘制：高度顶满条，宽度与高比例恒定，
    /// 宽超出条带时按宽度等比缩小（整体靠中），不再横向拉伸导致变形。</summary>
    private static Rect2 ResolveBackdropRect(Vector2 panelSize)
    {
        // The backdrop fills the panel height unless that makes it too wide. Panel 800×122: width
        // 640 fits, so the rect is (80, 0, 640, 122). Panel 500×122: 640 > 500.5, so width 500,
        // height ≈ 95.3 and top ≈ 13.3.
        var designAspect = DesignWidth / DesignHeight; // ≈5.2459
        if (panelSize.Y <= 1f)
        {
            return new Rect2(Vector2.Zero, panelSize);
        }

        var height = panelSize.Y;
        var width = height * designAspect;
        // The 0.5 px slack keeps rounding noise from switching to the width-fit branch.
        if (width <= panelSize.X + 0.5f)
        {
            return new Rect2((panelSize.X - width) * 0.5f, 0f, width, height);
        }

        var fitWidth = panelSize.X;
        var fitHeight = fitWidth / designAspect;
        var top = (panelSize.Y - fitHeight) * 0.5f;
        return new Rect2(0f, top, fitWidth, fitHeight);
    }

    /// <summary>左区内按设计坐标摆圆底图标（局部区、依框比例），与左右两条竖分隔线同宽为 122。</summary>
    private void ApplyTypeIconLayout(float slotWidth, float panelHeight, float scale)
    {
        var tex = LocationMinimapTextures.RegionTypeIcon(_iconKind);
        if (tex == null)
        {
            // With no texture for this kind, the slot and icon ignore input and the hint is
            // cleared, so the left slot takes no taps.
            _typeIcon.Visible = false;
            _typeIcon.Texture = null;
            _typeIcon.TooltipText = "";
            _typeHintText = "";
            _typeIcon.MouseFilter = MouseFilterEnum.Ignore;
            _leftSlot.MouseFilter = MouseFilterEnum.Ignore;
            HideTypeHintPopup();
            return;
        }

        _typeIcon.Texture = tex;
        _typeIcon.Visible = true;
        _typeIcon.MouseFilter = MouseFilterEnum.Stop;
        if (LocationRegionIcon.TryGetHintKeys(_iconKind, out var titleKey, out var descKey))
        {
            var titleText = GameLocale.Tr(titleKey);
            var desc = GameLocale.Tr(descKey);
            _typeHintText = FormatRegionTypeHint(titleText, desc);
        }
        else
        {
            _typeHintText = "";
        }

        // The tooltip is cleared; the hint is shown only through the tap popup.
        _typeIcon.TooltipText = "";
        _leftSlot.MouseFilter = MouseFilterEnum.Stop;

        // 与区域/地点文字块同一 scale，条高 122 设计常量（高度缩小时同步缩小）。
        var d = Mathf.Max(0f, panelHeight - 32f * scale);
        var offsetRight = slotWidth * (TypeIconCircleCenterXDesign / 122f);
        var offsetDown = panelHeight * (TypeIconCircleCenterYDesign / DesignHeight);
        var left = offsetRight - d * 0.5f;
        var top = offsetDown - d * 0.5f;
        SetControlRect(_typeIcon, left, top, left + d, top + d);
    }

    private static float ComputeLineHeight(int fontSize)
    {
        var font = ThemeDB.FallbackFont;
        const float anchorLineHeight = 6f;
        // Uses the theme fallback font's height plus a fixed 6 px, which does not scale with the
        // strip.
        return font.GetHeight(fontSize) + anchorLineHeight;
    }

    private void OnTypeIconGuiInput(InputEvent @event)
    {
        // An empty hint means there is nothing to show, so the event is left unaccepted.
        if (string.IsNullOrEmpty(_typeHintText))
        {
            return;
        }

        // Only a left-button press or a touch press counts; releases and other events are ignored.
        if (@event is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex != MouseButton.Left)
            {
                return;
            }

            if (!mb.Pressed)
            {
                return;
            }
        }
        else if (@event is InputEventScreenTouch st)
        {
            if (!st.Pressed)
            {
                return;
            }
        }
        else
        {
            return;
        }

        ShowTypeHintPopup();
        AcceptEvent();
    }

    private void ShowTypeHintPopup()
    {
        if (!IsNodeReady() || _typeHintPopup == null || !_typeHintPopup.IsNodeReady())
        {
            return;
        }

        if (string.IsNullOrEmpty(_typeHintText))
        {
            return;
        }

        // A second tap on the icon closes the open hint instead of reopening it.
        if (_typeHintPopup.Visible)
        {
            _typeHintPopup.HideHint();
            return;
        }

        HideLocationHintPopup();
        // The third argument is passed as false; its meaning is defined by TapHintPopup.
        _typeHintPopup.ShowAt(_typeIcon, _typeHintText, false);
    }

    /// <summary>区域类型：标题与详情之间空两行。</summary>
    private static string FormatRegionTypeHint(string title, string desc)
    {
        return string.IsNullOrEmpty(desc) ? title : $"{title}\n\n{desc}";
    }

    private void HideTypeHintPopup()
    {
        _typeHintPopup?.HideHint();
    }

    private void OnRightBlockGuiInput(InputEvent @event)
    {
        // Only the first touch point (index 0) counts, so extra fingers do not trigger it.
        var tapped = @event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }
                     || @event is InputEventScreenTouch { Pressed: true, Index: 0 };
        if (!tapped)
        {
            return;
        }

        // The event is raised before the popup toggles, and it is throttled on its own, so the
        // popup still toggles on fast repeat taps.
        TryEmitLocationIdClicked();
        ToggleLocationHintPopup();
        AcceptEvent();
    }

    private void ToggleLocationHintPopup()
    {
        if (!IsNodeReady() || _locHintPopup == null || !_locHintPopup.IsNodeReady())
        {
            return;
        }

        if (_locHintPopup.Visible)
        {
            HideLocationHintPopup();
            return;
        }

        HintDocument doc = BuildLocationHintDocument();
        // An empty document opens nothing; the type popup stays as it was.
        if (doc.Pieces.Count == 0)
        {
            return;
        }

        HideTypeHintPopup();
        _locHintPopup.ShowDocument(_rightBlock, doc);
    }

    private HintDocument BuildLocationHintDocument()
    {
        Texture2D iconTex = null;
        if (GameSession.Instance.World.Map.TryGetCellByLocationId(
                _locationId,
                out TDSCell cell)
            && cell.LocType != 0)
        {
            iconTex = MapLocIcons.GetCT(cell);
        }

        return MapLocationHintBuilder.BuildDocument(
            _locationName,
            _locationId,
            _regionText,
            _keyId,
            iconTex
        );
    }

    private void HideLocationHintPopup()
    {
        _locHintPopup?.HideHint();
    }

    private void OnItemInfoChanged(uint itemId, int modif)
    {
        // Reacts only to the current key item with modif 0, and only while the location popup is
        // open.
        if (_keyId <= 0 || _keyId != (int)itemId || modif != 0)
        {
            return;
        }

        if (_locHintPopup == null || !_locHintPopup.Visible)
        {
            return;
        }

        // Rebuilds the document so the open popup shows the new item data.
        _locHintPopup.ShowDocument(_rightBlock, BuildLocationHintDocument());
    }

    private void TryEmitLocationIdClicked()
    {
        // Ids of 0 or less are never emitted, matching the event's contract.
        if (_locationId <= 0)
        {
            return;
        }

        var now = Time.GetTicksMsec();
        // Taps within 350 ms of the last emitted one are dropped. The subtraction is on unsigned
        // tick values.
        if (now - _lastLocationClickTickMs < 350)
        {
            return;
        }

        _lastLocationClickTickMs = now;
        LocationIdClicked?.Invoke(_locationId);
    }

    private static void SetControlRect(Control control, float left, float top, float right, float bottom)
    {
        // Setting all anchors to the parent's top-left makes the four offsets absolute positions
        // in the parent's local space.
        control.SetAnchorsPreset(LayoutPreset.TopLeft);
        control.OffsetLeft = left;
        control.OffsetTop = top;
        control.OffsetRight = right;
        control.OffsetBottom = bottom;
    }
}
