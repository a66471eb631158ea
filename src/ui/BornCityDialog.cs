/*
 * Builds and runs a single modal window for the rebirth city: a register button, three last-death
 * location slots, a search-party button, up to six clone portraits with a selection frame, an
 * optional reborn row and a bottom row of actions. ShowOrRefresh keeps one instance in a static
 * field. It either reuses that instance through Refresh or creates, initializes and pops up a new
 * one. Closing only hides the window, and _ExitTree drops the static reference and the event
 * subscriptions. Every control sits at an absolute position computed from the constants below, and
 * ApplyRebornRowLayout moves the lower part down while the reborn row shows. Slot images come from
 * ImageService, either from its cache or asynchronously, and a generation counter bumped in
 * Refresh makes callbacks from older bindings be ignored.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Network;

namespace BeldeVex.UI;

/// <summary>
/// 重生之城对话框；布局高度自上而下累加，重生行可见时向下延展并整体平移后续区域。
/// </summary>
public partial class BornCityDialog : Window
{
    /// <summary>
    /// Window size passed to PopupCenteredClamped and used as the minimum size; the fixed-width
    /// content below is centered horizontally inside it.
    /// </summary>
    private const int DialogWidth = 600;
    private const int DialogHeight = 676;
    private const int DeathImageWidth = 135;
    private const int DeathImageHeight = 90;
    private const int DeathSlotGap = 8;
    private static float DeathSlotsBottom => DeathRowTop + DeathImageHeight + 58;
    // 死亡区域
    private const float DeathRowLeft = 43;
    // 注册与上次死亡
    private const float RegisterTop = 18;
    /// <summary>
    /// Vertical chain: 18 + 46 puts the last-death label at 64, and DeathRowTop adds its 18 height
    /// and 8 gap to reach 90.
    /// </summary>
    private const float LastDeathLabelTop = RegisterTop + 46;
    private const float LastDeathLabelHeight = 18;
    private const float LastDeathLabelGap = 8;
    private const float DeathRowTop = LastDeathLabelTop + LastDeathLabelHeight + LastDeathLabelGap;
    private const float DeathSlotCaptionHeight = 58;
    // 复制体区域
    private const int CloneWidth = 75;
    private const int CloneHeight = 100;
    private const int CloneGap = 4;
    private const float CloneRowLeft = 27;
    // 寻找队友区域
    private const float ActionButtonHeight = 48;
    private const int ActionButtonFontSize = 15;
    private const float BottomButtonRowGap = 12;
    private const float SectionBorderGap = 6;
    private const float AfterDeathSectionGap = 6;
    /// <summary>显示重生行（含暂生悬浮按钮）时，整块行距分隔线再加大的偏移（像素）。</summary>
    private const float RebornRowLayoutExtra = 60;
    private const float RebornRowTopGap = 4;
    private const float RebornRowBottomGap = 8;
    private const int RebornGroupsGap = 20;
    private const float RebornCurrencyIconSize = 20;
    private const int RebornCostFontSize = 14;
    private const float PrebornHintButtonWidth = 28;
    /// <summary>
    /// Search-party button top: 90 + 90 image + 6 + 58 caption = 244; its border then starts at 244
    /// + 48 + 6 = 298.
    /// </summary>
    private const float SearchPartyTopYBase = DeathRowTop + DeathImageHeight + 6 + DeathSlotCaptionHeight;
    private const float SearchPartyBorderTopYBase = SearchPartyTopYBase + ActionButtonHeight + SectionBorderGap;
    // 寻求复制体区域
    private static float CloneRowTopYBase => SearchPartyBorderTopYBase + ChatMetrics.TabBorderDisplayHeight + SectionBorderGap;
    private static float CloneBorderTopYBase => CloneRowTopYBase + CloneHeight + SectionBorderGap;
    /// <summary>
    /// The reborn row starts 4 below the 100-pixel clone row, which is 2 above the unshifted clone
    /// border, so it only fits once that border has moved down by RebornRowLayoutExtra.
    /// </summary>
    private static float RebornRowTopYBase => CloneRowTopYBase + CloneHeight + RebornRowTopGap;
    private static float BottomButtonTopYBase => CloneBorderTopYBase + ChatMetrics.TabBorderDisplayHeight + 8;
    private const float BottomSectionGap = 8;
    private static float CloseButtonTopYBase => BottomButtonTopYBase + ActionButtonHeight + BottomSectionGap;
    /// <summary>
    /// Total content height is the close button top plus its height, the bottom gap and the current
    /// shift, rounded up. LayoutContentHeight is the unshifted value used when the layout is first
    /// built.
    /// </summary>
    private static int ComputeLayoutContentHeight(float belowCloneOffset) =>
        Mathf.CeilToInt(CloseButtonTopYBase + ActionButtonHeight + BottomSectionGap + belowCloneOffset);
    private static int LayoutContentHeight => ComputeLayoutContentHeight(0);
    private const int LayoutContentWidth = 525;
    /// <summary>
    /// Dark fill shown behind each slot until its image is set.
    /// </summary>
    private static readonly Color PlaceholderBg = new(0.08f, 0.08f, 0.09f, 1f);
    private static readonly Color BodyTextColor = Colors.White;
    private static readonly Color SelectionBorder = new(1f, 1f, 0f, 1f);
    /// <summary>
    /// The one dialog that ShowOrRefresh reuses; _ExitTree clears it when this instance leaves the
    /// tree.
    /// </summary>
    private static BornCityDialog? _openInstance;

    /// <summary>
    /// Returns the shared dialog only while it is still a live object and shown; a hidden or freed
    /// one yields null.
    /// </summary>
    public static BornCityDialog? GetVisibleInstance() =>
        _openInstance != null && GodotObject.IsInstanceValid(_openInstance) && _openInstance.Visible
            ? _openInstance : null;
    /// <summary>
    /// Fixed slot counts: three death locations and six clones. Refresh indexes
    /// BornCityInfo.DeathSlots for all three, so that array must hold at least three entries.
    /// </summary>
    private readonly DeathSlotView[] _deathSlots = new DeathSlotView[3];
    private readonly CloneSlotView[] _cloneSlots = new CloneSlotView[6];

    private WorldState _world = null!;
    private BornCityInfo _info = null!;
    private PopupFrameShell _frameShell = null!;
    private Control _layoutRoot = null!;
    private Label _lastDeathLabel = null!;
    private StandardButton _registerButton = null!;
    private StandardButton _searchPartyButton = null!;
    private Control _rebornRowHost = null!;
    private HBoxContainer _rebornGoldGroup = null!;
    private HBoxContainer _rebornPlatinumGroup = null!;
    private TextureRect _rebornGoldIcon = null!;
    private TextureRect _rebornPlatinumIcon = null!;
    private Label _rebornCostLabel = null!;
    private Label _platinumRebornCostLabel = null!;
    private StandardButton _rebornButton = null!;
    private StandardButton _platinumRebornButton = null!;
    private Button _prebornHintButton = null!;
    private TextureRect _searchPartyBorder = null!;
    private TextureRect _cloneBorder = null!;
    /// <summary>
    /// Current downward shift of the clone border and the bottom buttons: 0, or
    /// RebornRowLayoutExtra while the reborn row shows. ApplyRebornRowLayout compares against it to
    /// skip work when nothing changes.
    /// </summary>
    private float _belowCloneOffset;
    private string _prebornHintText = "";
    private StandardButton _soloButton = null!;
    private StandardButton _exchangeButton = null!;
    private StandardButton _closeButton = null!;
    private Panel _selectionFrame = null!;
    private TapHintPopup _hintPopup = null!;
    /// <summary>
    /// Bumped on each Refresh. Image callbacks carry the value from their Bind call, and
    /// ApplyDeathTexture/ApplyCloneTexture drop them when it no longer matches, so a slow texture
    /// for an earlier binding cannot overwrite a newer one.
    /// </summary>
    private uint _imageRequestGeneration;

    /// <summary>
    /// When a live instance exists, only its data is refreshed, and it is popped up again if it is
    /// hidden. The world argument is not used in that case, so the instance keeps the WorldState it
    /// was created with. Otherwise a new dialog is added under host before Initialize, so it is
    /// already in the tree when it is built and shown.
    /// </summary>
    public static void ShowOrRefresh(WorldState world, BornCityInfo info, Node host)
    {
        if (_openInstance != null && GodotObject.IsInstanceValid(_openInstance))
        {
            _openInstance.Refresh(info);
            if (!_openInstance.Visible)
                FramedPopupWindow.PopupCenteredClamped(_openInstance, DialogWidth, DialogHeight);
            return;
        }

        var dialog = new BornCityDialog();
        host.AddChild(dialog);
        _openInstance = dialog;
        dialog.Initialize(world, info);
        FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, DialogHeight);
    }

    /// <summary>
    /// BuildUi must come before SetTitle and Refresh, because both touch controls it creates. Event
    /// handlers are attached after the first Refresh and detached again in _ExitTree.
    /// </summary>
    private void Initialize(WorldState world, BornCityInfo info)
    {
        _world = world;
        _info = info;
        BuildUi();
        _frameShell.SetTitle(_world.Loc.Name);
        Refresh(info);
        CloseRequested += OnCloseRequested;
        _frameShell.CloseRequested += OnCloseRequested;
        _world.LocationChanged += OnLocationChanged;
        if (ImageService.TryGetInstance(out var imageService))
            imageService.TextureAvailable += OnTextureAvailable;
        _imageRequestGeneration++;
    }

    /// <summary>
    /// Unsubscribes from the world and the image service so that these longer-lived sources no
    /// longer reference the dialog. The static instance is cleared only if it still points here,
    /// which leaves any other dialog untouched.
    /// </summary>
    public override void _ExitTree()
    {
        if (_world != null)
            _world.LocationChanged -= OnLocationChanged;
        if (ImageService.TryGetInstance(out var imageService))
            imageService.TextureAvailable -= OnTextureAvailable;
        if (_openInstance == this)
            _openInstance = null;
        base._ExitTree();
    }

    /// <summary>
    /// Closing hides the window rather than freeing it, so the instance stays in _openInstance for
    /// the next ShowOrRefresh. The hint popup is hidden first so it does not stay up over a hidden
    /// dialog.
    /// </summary>
    private void OnCloseRequested()
    {
        _hintPopup?.HideHint();
        Hide();
    }

    /// <summary>
    /// Updates the title and the register state only while the dialog is shown. While it is hidden
    /// the change is skipped, and the next Refresh updates the register button again.
    /// </summary>
    private void OnLocationChanged()
    {
        if (!Visible) return;
        _frameShell.SetTitle(_world.Loc.Name);
        UpdateRegisterButton();
    }

    /// <summary>
    /// Broadcast path alongside the per-request callbacks: when a location image arrives, each
    /// death slot currently bound to that location id takes it from the cache. No generation check
    /// is needed, because it matches against the slots' present data.
    /// </summary>
    private void OnTextureAvailable(Images.ImageCategory category, uint imageId)
    {
        if (!Visible || category != Images.ImageCategory.Locations) return;
        for (var i = 0; i < _info.DeathSlots.Length; i++)
        {
            if (_info.DeathSlots[i].LocationId != imageId) continue;
            if (!ImageService.Instance.TryGetCachedTexture(Images.ImageCategory.Locations, imageId, out var texture)
                || texture == null)
                continue;
            _deathSlots[i].ApplyTexture(texture);
        }
    }

    /// <summary>
    /// Builds the control tree once. The frame shell hosts a full-rect page, and a margin container
    /// plus an HBox with expanding spacers on both sides center the fixed-size _layoutRoot. Every
    /// child of _layoutRoot is placed at absolute unscaled coordinates, and
    /// ScalePopupAbsoluteLayout runs only after all of them exist. Later repositioning in
    /// ApplyRebornRowLayout therefore converts its base values through PortraitUi.Px.
    /// </summary>
    private void BuildUi()
    {
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this);
        MinSize = new Vector2I(DialogWidth, DialogHeight);
        Size = MinSize;

        _frameShell = FramedPopupWindow.Mount(this, "");

        var page = new Control();
        page.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        page.MouseFilter = Control.MouseFilterEnum.Pass;
        _frameShell.SetContent(page);

        var outerCenter = new MarginContainer();
        outerCenter.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        outerCenter.AddThemeConstantOverride("margin_top", 4);
        outerCenter.AddThemeConstantOverride("margin_bottom", 6);
        outerCenter.MouseFilter = Control.MouseFilterEnum.Pass;
        page.AddChild(outerCenter);

        var hCenter = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Begin };
        hCenter.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        hCenter.MouseFilter = Control.MouseFilterEnum.Pass;
        outerCenter.AddChild(hCenter);
        hCenter.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });

        _layoutRoot = new Control
        {
            CustomMinimumSize = new Vector2(LayoutContentWidth, LayoutContentHeight),
            Size = new Vector2(LayoutContentWidth, LayoutContentHeight),
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        hCenter.AddChild(_layoutRoot);
        hCenter.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });

        // The hint popup is a child of the window, not of _layoutRoot, so the absolute layout does
        // not place it.
        _hintPopup = new TapHintPopup();
        AddChild(_hintPopup);
        var registerCaption = GameLocale.Tr("BORN_REGISTER");
        // Each action button is centered by measuring its translated caption. For example, a
        // caption measuring 100 gives a width of 132 and x = (525 - 132) / 2 = 196.5.
        _registerButton = CreateActionButton(
            registerCaption,
            new Vector2(CenteredButtonX(MeasureActionButtonWidth(registerCaption)), RegisterTop),
            OnRegisterPressed);
        _layoutRoot.AddChild(_registerButton);

        _lastDeathLabel = new Label
        {
            Text = GameLocale.Tr("BORN_LAST_DEATH"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Position = new Vector2(0, LastDeathLabelTop),
            Size = new Vector2(LayoutContentWidth, LastDeathLabelHeight),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _lastDeathLabel.AddThemeFontSizeOverride("font_size", 13);
        _lastDeathLabel.AddThemeColorOverride("font_color", BodyTextColor);
        // ZIndex orders overlapping pieces: the label at 6 and the death slots at 4 sit above the
        // borders at 1 and the search-party button at 0.
        _lastDeathLabel.ZIndex = 6;
        _layoutRoot.AddChild(_lastDeathLabel);

        var searchPartyCaption = GameLocale.Tr("BORN_SEARCH_PARTY");
        _searchPartyButton = CreateActionButton(
            searchPartyCaption,
            new Vector2(CenteredButtonX(MeasureActionButtonWidth(searchPartyCaption)), SearchPartyTopYBase),
            OnSearchPartyPressed);
        _searchPartyButton.ZIndex = 0;
        _layoutRoot.AddChild(_searchPartyButton);

        // Slots step by image width plus gap, 135 + 8 = 143, giving lefts of 43, 186 and 329; the
        // last one ends at 464, inside the 525-wide content.
        const int deathSlotGap = DeathImageWidth + DeathSlotGap;
        for (var i = 0; i < _deathSlots.Length; i++)
        {
            var slot = new DeathSlotView(i, OnDeathSlotPressed);
            var left = DeathRowLeft + i * deathSlotGap;
            slot.Position = new Vector2(left, DeathRowTop);
            slot.ZIndex = 4;
            slot.HintEnter += ShowHoverHint;
            slot.HintLeave += HideHoverHint;
            _layoutRoot.AddChild(slot);
            _deathSlots[i] = slot;
        }

        // Built hidden here; ApplyRebornRowLayout shows it, through UpdateRebornButtons, on each
        // Refresh.
        BuildRebornRow();

        _searchPartyBorder = CreateHorizontalBorder(SearchPartyBorderTopYBase);
        _layoutRoot.AddChild(_searchPartyBorder);

        // Clone slots step by 75 + 4 = 79 from 27, giving lefts of 27, 106, 185, 264, 343 and 422;
        // the last one ends at 497.
        const int cloneGap = CloneWidth + CloneGap;
        for (var i = 0; i < _cloneSlots.Length; i++)
        {
            var left = CloneRowLeft + i * cloneGap;
            var slot = new CloneSlotView(i, OnClonePressed);
            slot.Position = new Vector2(left, CloneRowTopYBase);
            slot.Size = new Vector2(CloneWidth, CloneHeight);
            slot.HintEnter += ShowHoverHint;
            slot.HintLeave += HideHoverHint;
            _layoutRoot.AddChild(slot);
            _cloneSlots[i] = slot;
        }

        _cloneBorder = CreateHorizontalBorder(CloneBorderTopYBase);
        _layoutRoot.AddChild(_cloneBorder);

        // A transparent panel with a 2-pixel yellow border that UpdateSelectionFrame lays over the
        // active clone slot. It ignores the mouse so clicks reach the slot underneath.
        _selectionFrame = new Panel { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _selectionFrame.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = Colors.Transparent,
            BorderColor = SelectionBorder,
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2
        });
        _layoutRoot.AddChild(_selectionFrame);

        // Kept as text rather than wired as a hover hint; clicking the ? button toggles it.
        _prebornHintText = GameLocale.Tr("BORN_PREBORN_HINT") + "\n" + GameLocale.Tr("BORN_PREBORN_HINT2");

        var soloCaption = GameLocale.Tr("BORN_SOLO");
        var exchangeCaption = GameLocale.Tr("BORN_EXCHANGER");
        var soloWidth = MeasureActionButtonWidth(soloCaption);
        var exchangeWidth = MeasureActionButtonWidth(exchangeCaption);
        // Solo and exchange are centered as one row: the total width is both measured widths plus
        // the 12 gap, and exchange starts after the solo width and that gap.
        var bottomRowLeft = CenteredButtonX(soloWidth + BottomButtonRowGap + exchangeWidth);
        _soloButton = CreateActionButton(soloCaption, new Vector2(bottomRowLeft, BottomButtonTopYBase), OnSoloPressed);
        _layoutRoot.AddChild(_soloButton);

        _exchangeButton = CreateActionButton(exchangeCaption, new Vector2(bottomRowLeft + soloWidth + BottomButtonRowGap, BottomButtonTopYBase), OnExchangePressed);
        _layoutRoot.AddChild(_exchangeButton);

        var closeCaption = GameLocale.Tr("OPTIONS_CLOSE");
        _closeButton = CreateActionButton(
            closeCaption,
            new Vector2(CenteredButtonX(MeasureActionButtonWidth(closeCaption)), CloseButtonTopYBase),
            OnCloseRequested);
        _layoutRoot.AddChild(_closeButton);

        // Only the solo button gets a hover hint here; the slots raise their own hint events.
        WireHoverHint(_soloButton, GameLocale.Tr("BORN_SOLO_HINT") + "\n" + GameLocale.Tr("BORN_SOLO_HINT2"));

        PortraitUi.ScalePopupAbsoluteLayout(_layoutRoot);
    }

    /// <summary>
    /// The row host spans the full content width at the reborn row top and starts hidden. An HBox
    /// inside centers the gold and platinum groups with 20 between them. Each group also starts
    /// hidden, and UpdateRebornButtons shows it.
    /// </summary>
    private void BuildRebornRow()
    {
        _rebornRowHost = new Control
        {
            Position = new Vector2(0, RebornRowTopYBase),
            Size = new Vector2(LayoutContentWidth, ActionButtonHeight),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        _layoutRoot.AddChild(_rebornRowHost);

        var row = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", RebornGroupsGap);
        _rebornRowHost.AddChild(row);

        _rebornGoldGroup = BuildRebornOptionGroup(
            out _rebornGoldIcon,
            out _rebornCostLabel,
            GameLocale.Tr("BORN_REBORN"),
            OnRebornPressed,
            out _rebornButton);
        row.AddChild(_rebornGoldGroup);

        _rebornPlatinumGroup = BuildRebornOptionGroup(
            out _rebornPlatinumIcon,
            out _platinumRebornCostLabel,
            GameLocale.Tr("BORN_PREBORN"),
            OnPlatinumRebornPressed,
            out _platinumRebornButton);
        row.AddChild(_rebornPlatinumGroup);

        // The ? button sits inside the platinum group, so hiding the group also hides the button;
        // UpdateRebornButtons sets the button's own visibility as well.
        _prebornHintButton = new Button { Text = "?" };
        _prebornHintButton.CustomMinimumSize = new Vector2(PrebornHintButtonWidth, ActionButtonHeight);
        _prebornHintButton.AddThemeFontSizeOverride("font_size", ActionButtonFontSize);
        _prebornHintButton.Pressed += OnPrebornHintPressed;
        _rebornPlatinumGroup.AddChild(_prebornHintButton);

        RefreshRebornCurrencyIcons();
    }

    /// <summary>
    /// Makes one group of icon, cost label and gray button. The pieces are returned through out
    /// parameters so the caller keeps references for later updates. The icon and the group both
    /// start hidden.
    /// </summary>
    private HBoxContainer BuildRebornOptionGroup(
        out TextureRect currencyIcon,
        out Label costLabel,
        string buttonText,
        System.Action onPressed,
        out StandardButton actionButton)
    {
        var group = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            Visible = false
        };
        group.AddThemeConstantOverride("separation", 6);
        currencyIcon = new TextureRect
        {
            CustomMinimumSize = new Vector2(RebornCurrencyIconSize, RebornCurrencyIconSize),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Visible = false
        };
        group.AddChild(currencyIcon);
        costLabel = new Label
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        costLabel.AddThemeFontSizeOverride("font_size", RebornCostFontSize);
        costLabel.AddThemeColorOverride("font_color", BodyTextColor);
        group.AddChild(costLabel);
        actionButton = new StandardButton
        {
            Text = buttonText,
            ButtonHeight = ActionButtonHeight,
            FontSize = ActionButtonFontSize,
            Variant = StandardButtonVariant.Gray
        };
        actionButton.Pressed += onPressed;
        group.AddChild(actionButton);
        return group;
    }

    /// <summary>
    /// Gold uses the bundled icon. Platinum is the catalog currency with id 1, taken from the image
    /// cache when present and requested otherwise. An icon stays hidden when no texture is found.
    /// This runs at build time and on every Refresh, so an icon missing at first can appear later.
    /// </summary>
    private void RefreshRebornCurrencyIcons()
    {
        var goldTexture = Images.BundledCurrencyIcons.GetGold();
        if (goldTexture != null)
        {
            _rebornGoldIcon.Texture = goldTexture;
            _rebornGoldIcon.Visible = true;
        }

        if (!ImageService.TryGetInstance(out var imageService))
            return;
        var platinum = _world.CurrencyCatalog.Find(1);
        if (platinum == null)
            return;
        var imageId = platinum.ResolveImageId();
        if (imageService.TryGetCachedTexture(Images.ImageCategory.Currency, imageId, out var cached) && cached != null)
            ApplyPlatinumIcon(cached);
        else
            imageService.RequestCurrency(imageId, platinum.ImageTime, ApplyPlatinumIcon);
    }

    /// <summary>
    /// Target of the asynchronous currency request. The dialog may have been freed by the time it
    /// arrives, and a null texture leaves the icon unchanged.
    /// </summary>
    private void ApplyPlatinumIcon(Texture2D texture)
    {
        if (!GodotObject.IsInstanceValid(this) || texture == null)
            return;
        _rebornPlatinumIcon.Texture = texture;
        _rebornPlatinumIcon.Visible = true;
    }

    /// <summary>
    /// Moves everything below the clone row between its normal and shifted positions. An unchanged
    /// offset returns at once. That also covers a first refresh with no reborn row, since the
    /// offset starts at 0 and the host starts hidden. Positions are set from the base constants
    /// through PortraitUi.Px instead of being moved by a delta, so toggling back and forth does not
    /// drift, and X coordinates are kept.
    /// </summary>
    private void ApplyRebornRowLayout(bool visible)
    {
        var belowCloneOffset = visible ? RebornRowLayoutExtra : 0f;

        if (Mathf.IsEqualApprox(_belowCloneOffset, belowCloneOffset))
            return;

        _belowCloneOffset = belowCloneOffset;
        if (GodotObject.IsInstanceValid(_rebornRowHost))
        {
            _rebornRowHost.Visible = visible;
            _rebornRowHost.Position = new Vector2(0, PortraitUi.Px(RebornRowTopYBase));
        }
        _cloneBorder.Position = new Vector2(_cloneBorder.Position.X, PortraitUi.Px(CloneBorderTopYBase + belowCloneOffset));
        _soloButton.Position = new Vector2(_soloButton.Position.X, PortraitUi.Px(BottomButtonTopYBase + belowCloneOffset));
        _exchangeButton.Position = new Vector2(_exchangeButton.Position.X, PortraitUi.Px(BottomButtonTopYBase + belowCloneOffset));
        _closeButton.Position = new Vector2(_closeButton.Position.X, PortraitUi.Px(CloseButtonTopYBase + belowCloneOffset));

        // Content height grows by the same offset so the shifted close button still fits. With the
        // row visible, this is the base sum plus 60, rounded up before the Px conversion.
        var contentHeight = PortraitUi.Px(ComputeLayoutContentHeight(belowCloneOffset));
        _layoutRoot.CustomMinimumSize = new Vector2(PortraitUi.Px(LayoutContentWidth), contentHeight);
        _layoutRoot.Size = new Vector2(PortraitUi.Px(LayoutContentWidth), contentHeight);

        // The frame copies the active slot's position and size, so after a layout change it is
        // laid over that slot again.
        if (_selectionFrame.Visible && _info != null)
            UpdateSelectionFrame(_info.ActiveCloneIndex);
    }

    /// <summary>
    /// A click toggles the hint: if any hint is showing, the click hides it instead of reopening.
    /// </summary>
    private void OnPrebornHintPressed()
    {
        if (string.IsNullOrWhiteSpace(_prebornHintText) || _hintPopup == null)
            return;
        if (_hintPopup.IsHintVisible)
        {
            _hintPopup.HideHint();
            return;
        }
        _hintPopup.ShowAt(_prebornHintButton, _prebornHintText);
    }

    /// <summary>
    /// Entering the control shows the text anchored to it, and leaving hides it. Blank text wires
    /// nothing.
    /// </summary>
    private void WireHoverHint(Control anchor, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        anchor.MouseEntered += () => ShowHoverHint(anchor, text);
        anchor.MouseExited += HideHoverHint;
    }

    private void ShowHoverHint(Control anchor, string text)
    {
        if (string.IsNullOrWhiteSpace(text) || _hintPopup == null)
            return;
        _hintPopup.ShowAt(anchor, text);
    }

    private void HideHoverHint() => _hintPopup?.HideHint();

    /// <summary>
    /// A horizontal strip stretched to the full content width at the given top, with its height
    /// taken from the chat metrics. It draws above ZIndex 0 content and ignores the mouse.
    /// </summary>
    private static TextureRect CreateHorizontalBorder(float top) =>
        new()
        {
            Texture = ChatTextures.TopBorder,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Position = new Vector2(0, top),
            Size = new Vector2(LayoutContentWidth, ChatMetrics.TabBorderDisplayHeight),
            ZIndex = 1,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };

    private static float CenteredButtonX(float buttonWidth) =>
        (LayoutContentWidth - buttonWidth) * 0.5f;

    /// <summary>
    /// Width estimate: bold text measured at size 20 (the value of RebornGroupsGap) plus 32
    /// padding, never below 96; empty text also gives 96. For example, text 50 wide gives 96, and
    /// text 80 wide gives 112.
    /// </summary>
    private static float MeasureActionButtonWidth(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 96;

        var textWidth = LoginDesign.ScBold.GetStringSize(text, fontSize: RebornGroupsGap).X;
        return Mathf.Max(96, textWidth + 32);
    }

    /// <summary>
    /// All main action buttons share height 48, font size 15 and the gray variant; the position is
    /// in unscaled layout coordinates.
    /// </summary>
    private StandardButton CreateActionButton(string text, Vector2 position, System.Action onPressed)
    {
        var button = new StandardButton
        {
            Text = text,
            Position = position,
            ButtonHeight = ActionButtonHeight,
            FontSize = ActionButtonFontSize,
            Variant = StandardButtonVariant.Gray
        };
        button.Pressed += onPressed;
        return button;
    }

    /// <summary>
    /// Rebinds every slot to new data. The generation bump comes first so that callbacks from the
    /// previous binding are discarded. The hint popup is closed because its anchor may now show
    /// other content.
    /// </summary>
    public void Refresh(BornCityInfo info)
    {
        _info = info;
        _imageRequestGeneration++;
        _hintPopup?.HideHint();

        for (var i = 0; i < _deathSlots.Length; i++)
        {
            var die = info.DeathSlots[i];
            _deathSlots[i].Bind(
                die.LocationId,
                die.RegionName,
                _imageRequestGeneration,
                ApplyDeathTexture);
        }

        UpdateRegisterButton();
        // Search party needs a first death location; id 0 means there is none.
        _searchPartyButton.Disabled = info.DeathSlots[0].LocationId == 0;

        // For example, CloneCount 8 is capped to 6. Slot 0 always shows: with CloneCount 0 it is
        // bound to Clones[0] if present, or else to a new BornCityClone.
        var activeCloneCount = System.Math.Min(info.CloneCount, _cloneSlots.Length);
        for (var i = 0; i < _cloneSlots.Length; i++)
        {
            var visible = i == 0 || i < activeCloneCount;
            _cloneSlots[i].Visible = visible;
            if (!visible)
                continue;
            var clone = i < info.Clones.Length ? info.Clones[i] : new BornCityClone();
            _cloneSlots[i].Bind(clone, _imageRequestGeneration, ApplyCloneTexture);
        }

        // Selection and reborn state depend on the clone slots just bound, so they follow the
        // loop.
        UpdateSelectionFrame(info.ActiveCloneIndex);
        UpdateRebornButtons(info, activeCloneCount);
        RefreshRebornCurrencyIcons();
    }

    /// <summary>
    /// Registering is disabled when the current location is already the born location.
    /// </summary>
    private void UpdateRegisterButton() =>
        _registerButton.Disabled = (int)_info.BornLocationId == _world.Loc.ID;

    /// <summary>
    /// Out-of-range indices, including negative ones, hide the frame. Otherwise the frame follows
    /// the slot's visibility, so an active index pointing at a hidden slot shows no frame.
    /// </summary>
    private void UpdateSelectionFrame(int activeCloneIndex)
    {
        if (activeCloneIndex < 0 || activeCloneIndex >= _cloneSlots.Length)
        {
            _selectionFrame.Visible = false;
            return;
        }

        var slot = _cloneSlots[activeCloneIndex];
        _selectionFrame.Position = slot.Position;
        _selectionFrame.Size = slot.Size;
        _selectionFrame.Visible = slot.Visible;
    }

    /// <summary>
    /// Gold shows when every counted clone has GuildLevel of at least 360 and fewer than 5 are
    /// counted. For example, levels 400, 360 and 365 with count 3 give goldCount 3, so gold shows.
    /// Count 0 also shows gold, since 0 equals 0. Platinum shows when the active clone's GuildLevel
    /// is above 359 and at most 5 clones are counted. The row layout shifts when either one shows.
    /// </summary>
    private void UpdateRebornButtons(BornCityInfo info, int cloneCount)
    {
        var goldCount = 0;
        for (var i = 0; i < cloneCount && i < info.Clones.Length; i++)
        {
            if (info.Clones[i].GuildLevel >= 360)
                goldCount++;
        }

        var platinumVisible = false;
        if (info.ActiveCloneIndex >= 0 && info.ActiveCloneIndex < info.Clones.Length)
        {
            if (info.Clones[info.ActiveCloneIndex].GuildLevel > 359)
                platinumVisible = true;
        }

        if (cloneCount > 5)
            platinumVisible = false;

        var goldVisible = goldCount == cloneCount && cloneCount < 5;

        _rebornGoldGroup.Visible = goldVisible;
        _rebornPlatinumGroup.Visible = platinumVisible;
        _prebornHintButton.Visible = platinumVisible;

        var anyReborn = goldVisible || platinumVisible;
        ApplyRebornRowLayout(anyReborn);

        // A reborn cost of zero or less leaves the label empty. The platinum label always shows
        // the translated fixed cost text.
        if (goldVisible)
            _rebornCostLabel.Text = info.RebornCost > 0
                ? ShopMoneyFormat.FormatAmount(info.RebornCost)
                : "";

        if (platinumVisible)
            _platinumRebornCostLabel.Text = GameLocale.Tr("BORN_PREBORN_COST");
    }

    /// <summary>
    /// Target of death-slot texture requests; drops textures from an older generation or arriving
    /// after the dialog is freed.
    /// </summary>
    private void ApplyDeathTexture(int slotIndex, uint generation, Texture2D texture)
    {
        if (generation != _imageRequestGeneration || !GodotObject.IsInstanceValid(this))
            return;
        _deathSlots[slotIndex].ApplyTexture(texture);
    }

    /// <summary>
    /// Same generation and liveness check for clone avatars.
    /// </summary>
    private void ApplyCloneTexture(int slotIndex, uint generation, Texture2D texture)
    {
        if (generation != _imageRequestGeneration || !GodotObject.IsInstanceValid(this))
            return;
        _cloneSlots[slotIndex].ApplyTexture(texture);
    }

    /// <summary>
    /// Register, search party, both reborn variants and exchange send their command and then hide
    /// the dialog. Clone selection and solo leave it open.
    /// </summary>
    private void OnRegisterPressed()
    {
        GameSession.Instance.ConnectDialog.AddCommand("acity", System.Array.Empty<string>());
        Hide();
    }

    private void OnSearchPartyPressed()
    {
        GameSession.Instance.ConnectDialog.AddCommand("sp", System.Array.Empty<string>());
        Hide();
    }

    /// <summary>
    /// Opens a map route to the death location. Ids of 0 or below do nothing, and for id 0 Bind has
    /// already disabled the click area.
    /// </summary>
    private void OnDeathSlotPressed(int index)
    {
        if (index < 0 || index >= _info.DeathSlots.Length)
            return;
        var locationId = (int)_info.DeathSlots[index].LocationId;
        if (locationId <= 0)
            return;
        GameSession.Instance.TryShowMapRouteTo(locationId, true);
    }

    /// <summary>
    /// Clicks at or past CloneCount are ignored, which covers the slot 0 shown when there are no
    /// clones. Otherwise two commands are queued in order: rbs with the slot index, then scity.
    /// </summary>
    private void OnClonePressed(int index)
    {
        if (index >= _info.CloneCount)
            return;
        GameClient client = GameSession.Instance.ConnectDialog;
        client.AddCommand("rbs", new[] { index.ToString() });
        client.AddCommand("scity", System.Array.Empty<string>());
    }

    /// <summary>
    /// Both reborn variants pass the player's race as their single argument.
    /// </summary>
    private void OnRebornPressed()
    {
        var race = _world.Player.Race;
        GameSession.Instance.ConnectDialog.AddCommand("rb", new[] { race.ToString() });
        Hide();
    }

    private void OnPlatinumRebornPressed()
    {
        var race = _world.Player.Race;
        GameSession.Instance.ConnectDialog.AddCommand("rbp", new[] { race.ToString() });
        Hide();
    }

    private void OnSoloPressed()
    {
        GameSession.Instance.Say("\\solo");
    }

    private void OnExchangePressed()
    {
        GameSession.Instance.Say("\\exchange");
        Hide();
    }

    private sealed partial class DeathSlotView : Control
    {
        /// <summary>
        /// One death location tile: a clipped 135×90 frame with a wrapped region caption beneath
        /// it. The frame holds a placeholder, the image and a flat button, and later children draw
        /// above earlier ones. A click reports the slot index to the dialog, and hovering raises
        /// HintEnter with the region name.
        /// </summary>
        private readonly int _index;
        private readonly System.Action<int> _onPressed;
        private readonly TextureRect _image;
        private readonly Label _caption;
        private readonly ColorRect _placeholder;
        private readonly Button _clickArea;
        private string _regionName = "";
        public event System.Action<Control, string>? HintEnter;
        public event System.Action? HintLeave;

        /// <summary>
        /// The click area is added to the frame last, so it covers the image and receives the
        /// clicks; the placeholder and the image share the frame's size.
        /// </summary>
        public DeathSlotView(int index, System.Action<int> onPressed)
        {
            _index = index;
            _onPressed = onPressed;

            var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            column.AddThemeConstantOverride("separation", 4);
            column.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
            AddChild(column);

            var frame = new Panel
            {
                CustomMinimumSize = new Vector2(DeathImageWidth, DeathImageHeight),
                ClipContents = true,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            frame.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
            column.AddChild(frame);

            _placeholder = new ColorRect
            {
                Color = PlaceholderBg,
                Position = Vector2.Zero,
                Size = new Vector2(DeathImageWidth, DeathImageHeight)
            };
            frame.AddChild(_placeholder);

            _image = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                Position = Vector2.Zero,
                Size = new Vector2(DeathImageWidth, DeathImageHeight)
            };
            frame.AddChild(_image);

            _clickArea = new Button
            {
                Flat = true,
                Position = Vector2.Zero,
                Size = new Vector2(DeathImageWidth, DeathImageHeight)
            };
            // The index is captured at construction, so the dialog's handler learns which slot was
            // pressed.
            _clickArea.Pressed += () => _onPressed(_index);
            _clickArea.MouseEntered += OnHintEnter;
            _clickArea.MouseExited += OnHintLeave;
            frame.AddChild(_clickArea);

            _caption = new Label
            {
                CustomMinimumSize = new Vector2(DeathImageWidth, 49),
                Size = new Vector2(DeathImageWidth, 49),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            _caption.AddThemeFontSizeOverride("font_size", 12);
            _caption.AddThemeColorOverride("font_color", BodyTextColor);
            column.AddChild(_caption);
        }

        /// <summary>
        /// An empty or blank region name raises no hint, so blank slots show nothing on hover.
        /// </summary>
        private void OnHintEnter()
        {
            if (!string.IsNullOrWhiteSpace(_regionName))
                HintEnter?.Invoke(_clickArea, _regionName);
        }

        private void OnHintLeave() => HintLeave?.Invoke();

        /// <summary>
        /// Clears the old image first so a previous location never lingers while a new one loads.
        /// Id 0 disables clicking and stops here. A cached texture is applied at once; otherwise
        /// the request callback returns the slot index and the generation given here, so the dialog
        /// can reject it if a newer Refresh has run.
        /// </summary>
        public void Bind(uint locationId, string regionName, uint generation, System.Action<int, uint, Texture2D> onReady)
        {
            _regionName = regionName;
            _caption.Text = regionName;
            _image.Texture = null;
            _placeholder.Visible = true;
            _clickArea.Disabled = locationId == 0;

            if (locationId == 0)
                return;

            if (ImageService.TryGetInstance(out var imageService)
                && imageService.TryGetCachedTexture(ImageCategory.Locations, locationId, out var cached)
                && cached != null)
            {
                ApplyTexture(cached);
                return;
            }

            var slotIndex = _index;
            ImageService.Instance.RequestTexture(
                ImageCategory.Locations,
                locationId,
                0,
                texture => onReady(slotIndex, generation, texture));
        }

        /// <summary>
        /// The placeholder shows exactly when there is no texture, a null texture included.
        /// </summary>
        public void ApplyTexture(Texture2D? texture)
        {
            _image.Texture = texture;
            _placeholder.Visible = texture == null;
        }
    }

    private sealed partial class CloneSlotView : Control
    {
        /// <summary>
        /// One clone portrait: a placeholder, an avatar image kept centered at its aspect ratio,
        /// and a flat button over both, all 75×100. Unlike a death slot, the click area is never
        /// disabled; OnClonePressed filters the indices instead.
        /// </summary>
        private readonly int _index;
        private readonly System.Action<int> _onPressed;
        private readonly TextureRect _image;
        private readonly ColorRect _placeholder;
        private readonly Button _clickArea;
        private string _hint = "";
        public event System.Action<Control, string>? HintEnter;
        public event System.Action? HintLeave;

        public CloneSlotView(int index, System.Action<int> onPressed)
        {
            _index = index;
            _onPressed = onPressed;

            _placeholder = new ColorRect
            {
                Color = PlaceholderBg,
                Size = new Vector2(CloneWidth, CloneHeight)
            };
            AddChild(_placeholder);

            _image = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Size = new Vector2(CloneWidth, CloneHeight)
            };
            AddChild(_image);

            _clickArea = new Button
            {
                Flat = true,
                Size = new Vector2(CloneWidth, CloneHeight)
            };
            _clickArea.Pressed += () => _onPressed(_index);
            _clickArea.MouseEntered += OnHintEnter;
            _clickArea.MouseExited += OnHintLeave;
            AddChild(_clickArea);
        }

        private void OnHintEnter()
        {
            if (!string.IsNullOrWhiteSpace(_hint))
                HintEnter?.Invoke(_clickArea, _hint);
        }

        private void OnHintLeave() => HintLeave?.Invoke();

        /// <summary>
        /// Same clear-then-load pattern as the death slots, keyed by avatar id. An AvatarId of zero
        /// or below leaves the placeholder, and the cast to uint comes only after that check, so it
        /// never sees a negative value.
        /// </summary>
        public void Bind(BornCityClone clone, uint generation, System.Action<int, uint, Texture2D> onReady)
        {
            _hint = clone.Hint;
            _image.Texture = null;
            _placeholder.Visible = true;

            if (clone.AvatarId <= 0)
                return;

            var avatarId = (uint)clone.AvatarId;

            if (ImageService.TryGetInstance(out var imageService)
                && imageService.TryGetCachedTexture(ImageCategory.Avatars, avatarId, out var cached)
                && cached != null)
            {
                ApplyTexture(cached);
                return;
            }

            var slotIndex = _index;
            ImageService.Instance.RequestAvatar(
                avatarId,
                0,
                texture => onReady(slotIndex, generation, texture));
        }

        /// <summary>
        /// Placeholder visibility follows whether a texture is set.
        /// </summary>
        public void ApplyTexture(Texture2D? texture)
        {
            _image.Texture = texture;
            _placeholder.Visible = texture == null;
        }
    }
}
