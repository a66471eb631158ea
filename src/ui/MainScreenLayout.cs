/*
 * Builds and runs the main screen's layout in Godot: it looks up the landscape scene nodes, builds
 * a portrait tree of scroll hosts and docks in code, and adds two CanvasLayers for the shared
 * full-screen panel and for popups. All these handles go into one MainScreenLayoutContext, which
 * is shared by a landscape strategy and a portrait strategy. Resize notifications go through a
 * UiResizeCoalescer into ApplyLayout, which picks the mode from the control's size and swaps the
 * active strategy. Overlay calls place panels in region hosts or canvas layers, then keep host
 * visibility and mouse filters matched to whether each host still has live children. _Ready must
 * finish before layout, overlay or setter calls run, because they use the handles and strategies
 * it creates.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>整个主屏布局容器。
/// 横屏：顶块占屏幕高 40%；其下为底块，右侧为右块；块缝 4px 为背景条。
/// 竖屏：由 BuildPortraitStructure 建立滚动区与固定区。
/// 三个主块尺寸/位置由布局策略决定；用户面板滑出精准覆盖在主块之上。</summary>
public partial class MainScreenLayout : Control
{
    /// <summary>
    /// Share of the screen height given to the top block in landscape; on a 1080 px tall screen the
    /// top block gets 0.4 × 1080 = 432 px.
    /// </summary>
    public const float TopBlockHeightRatio = 0.4f;

    /// <summary>两列之间的背景条宽度。</summary>
    public const float BlockGap = 4f;

    /// <summary>主界面最上层 CanvasLayer 序号：共享 PartyPanel 覆盖层。</summary>
    public const int TopmostOverlayCanvasLayer = 200;

    /// <summary>弹窗层：需压在共享 PartyPanel 之上。</summary>
    public const int TopmostPopupCanvasLayer = 201;

    /// <summary>覆盖区根节点的 ZIndex。</summary>
    public const int OverlayRootZIndex = 50;

    // ── 寻址句柄 ──
    private Control _leftColumn = null!;
    /// <summary>
    /// Handles below are resolved from the scene in BindLandscapeNodes; the null! initialisers only
    /// satisfy nullable analysis until _Ready runs.
    /// </summary>
    private Control _topBlock = null!;
    private Control _topContent = null!;
    private Control _bottomBlock = null!;
    private Control _rightBlock = null!;
    private Control _overlayRoot = null!;
    private Control _overlayFullScreen = null!;
    private Control _overlayLeftColumn = null!;
    private Control _overlayBottom = null!;
    private Control _overlayRight = null!;

    // 最上层 CanvasLayer：共享 PartyPanel（不受覆盖层内区域遮挡）
    private CanvasLayer _topmostCanvasLayer = null!;

    // 弹窗层，盖在覆盖层与共享 PartyPanel 之上
    private CanvasLayer _topmostPopupCanvasLayer = null!;

    // ── 竖屏结构（BuildPortraitStructure 创建） ──
    private Control _portraitRoot = null!;
    /// <summary>
    /// Portrait nodes are created in code, not in the scene, so they exist only after
    /// BuildPortraitStructure has run.
    /// </summary>
    private Control _scrollClip = null!;
    private Control _scrollContent = null!;
    private Control _mapHost = null!;
    private Control _locInfoHost = null!;
    private Control _entityHost = null!;
    private Control _chatHost = null!;
    private Control _quickAccessHost = null!;
    private Control _quickAccessBottomDock = null!;
    private Control _fixedDock = null!;

    /// <summary>
    /// Local copy of the docked state, kept so SetPortraitQuickAccessDocked can report whether the
    /// value changed.
    /// </summary>
    private bool _portraitQuickAccessDocked;
    /// <summary>
    /// Plain flag that other code reads; setting it does not trigger a relayout here.
    /// </summary>
    private bool _landscapeQuickAboveFullScreen;
    private Control _combatDockHost = null!;
    private Control _actionDockHost = null!;

    // ── 现有子节点的逻辑归类引用（由节点名局部搬入，不做重构） ──
    private Control _combatStatusPanel = null!;
    private Control _entityStripPanel = null!;
    private Control _bottomContent = null!;
    private Control _locationImagePanel = null!;
    private Control _locationInfoPanel = null!;
    private Control _locationEnterButton = null!;
    private Control _groundPanel = null!;
    private Control _quickAccessPanel = null!;
    private Control _actionButtonRow = null!;
    private Control _chatRow = null!;

    // ── 横屏深底条句柄 ──
    private Control _rightBlockPanelBackground = null!;
    /// <summary>
    /// Created in BindLandscapeNodes and inserted at the front of the child list, so they draw
    /// behind the scene's own blocks.
    /// </summary>
    private Control _combatBand = null!;
    private Control _entityBand = null!;
    private V6DarkBand _quickBand = null!;

    // ── 布局策略 ──
    private MainScreenLayoutContext _layoutContext = null!;
    private LandscapeMainScreenLayoutStrategy _landscapeStrategy = null!;
    private PortraitMainScreenLayoutStrategy _portraitStrategy = null!;
    /// <summary>
    /// Nullable because it is built in _Ready; _ExitTree uses ?. so it does not throw if the node
    /// leaves the tree before that.
    /// </summary>
    private PortraitCombatScrollController? _portraitScrollController;
    private IMainScreenLayoutStrategy _activeStrategy = null!;
    private UiResizeCoalescer? _resizeCoalescer;
    /// <summary>
    /// -1 is not a real mode, so the first ApplyLayout always sees a mode change and runs
    /// SwitchMode, which activates the correct strategy.
    /// </summary>
    private MainScreenLayoutMode _currentMode = (MainScreenLayoutMode)(-1);

    public Control TopBlock => _topBlock;
    public Control BottomBlock => _bottomBlock;
    public Control RightBlock => _rightBlock;

    /// <summary>横屏 v6 三深底条(战斗/实体/快捷)。</summary>
    public Control LandscapeCombatBand => _combatBand;
    public Control LandscapeEntityBand => _entityBand;
    public Control LandscapeQuickHost => _quickBand;

    /// <summary>
    /// Only the combat band is checked, because BindLandscapeNodes creates all three bands
    /// together; before _Ready the field is null and the call does nothing.
    /// </summary>
    public void SetLandscapeBandsVisible(bool visible)
    {
        if (!GodotObject.IsInstanceValid(_combatBand)) return;
        _combatBand.Visible = visible;
        _entityBand.Visible = visible;
        _quickBand.Visible = visible;
    }

    /// <summary>当前布局模式。</summary>
    public MainScreenLayoutMode CurrentMode => _currentMode;

    /// <summary>竖屏策略句柄；非竖屏时为 null。</summary>
    public PortraitMainScreenLayoutStrategy? PortraitStrategy => _activeStrategy as PortraitMainScreenLayoutStrategy;

    /// <summary>竖屏滚动状态机。</summary>
    public PortraitCombatScrollController? PortraitScrollController => _portraitScrollController;

    /// <summary>竖屏固定区根节点。</summary>
    public Control PortraitFixedDock => _fixedDock;

    /// <summary>竖屏聊天容器。</summary>
    public Control PortraitChatHost => _chatHost;

    /// <summary>竖屏战斗挂点（滚动区内）。</summary>
    public Control CombatDockHost => _combatDockHost;

    /// <summary>战斗状态面板。</summary>
    public Control CombatStatusPanel => _combatStatusPanel;

    /// <summary>横屏聊天栏是否展开；横屏下改变时立即重排。</summary>
    public bool ChatExpanded { get => _landscapeStrategy.ChatExpanded; set { if (_landscapeStrategy.ChatExpanded == value) return; _landscapeStrategy.ChatExpanded = value; if (_currentMode == MainScreenLayoutMode.Landscape) EnsureResizeCoalescer().ApplyNow(); } }

    /// <summary>横屏右列宽；横屏下立即重排。</summary>
    public void SetRightBlockWidth(float width) { _landscapeStrategy.RightBlockWidth = width; if (_currentMode == MainScreenLayoutMode.Landscape) EnsureResizeCoalescer().ApplyNow(); }

    /// <summary>竖屏快捷区自然内高。幂等：返回 false 表未变。</summary>
    public bool SetPortraitQuickAccessNaturalHeight(float height)
    {
        // Reads the value back from the strategy after the setter runs, so any change the strategy
        // makes to the input counts; for example, setting 120 when it already holds 120.0001
        // returns false.
        float previous = _portraitStrategy.QuickAccessNaturalHeight;
        _portraitStrategy.SetQuickAccessNaturalHeight(height);
        return !Mathf.IsEqualApprox(previous, _portraitStrategy.QuickAccessNaturalHeight);
    }

    /// <summary>竖屏快捷区是否停靠在底部。</summary>
    public bool PortraitQuickAccessDocked => _portraitQuickAccessDocked;
    public bool LandscapeQuickAboveFullScreen => _landscapeQuickAboveFullScreen;

    public bool SetLandscapeQuickAboveFullScreen(bool enabled)
    {
        if (_landscapeQuickAboveFullScreen == enabled) return false;
        _landscapeQuickAboveFullScreen = enabled;
        return true;
    }

    /// <summary>竖屏行囊底板框架开关。</summary>
    public void SetPortraitInventoryFrame(bool enabled) => _portraitStrategy.SetInventoryFrame(enabled);

    /// <summary>竖屏快捷区是否停靠在滚动区底部（非悬停层）。幂等：返回 false 表未变。</summary>
    public bool SetPortraitQuickAccessDocked(bool docked)
    {
        // Always passed to the strategy, even when unchanged; only the return value depends on the
        // local flag.
        _portraitStrategy.SetQuickAccessDocked(docked);
        if (_portraitQuickAccessDocked == docked) return false;
        _portraitQuickAccessDocked = docked;
        return true;
    }

    /// <summary>底栈根节点（ZIndex 49，裁剪子节点，默认隐藏）。</summary>
    public Control QuickAccessBottomDock => _quickAccessBottomDock;

    /// <summary>竖屏快捷区挂点。</summary>
    public Control QuickAccessHost => _quickAccessHost;

    /// <summary>外部强制重排（如 MainScreen 自身尺寸改变后）。</summary>
    public void Relayout()
    {
        // Runs the layout at once instead of waiting for a coalesced request.
        EnsureResizeCoalescer().ApplyNow();
    }

    public override void _Notification(int what)
    {
        // Only resize notifications matter; every other notification is ignored.
        if (what != NotificationResized) return;
        // A change of mode (landscape ↔ portrait) is applied at once so the wrong strategy is
        // never left active; a resize within the same mode goes through Request instead.
        if (MainScreenLayoutHelpers.ResolveMode(Size) != _currentMode)
        {
            EnsureResizeCoalescer().ApplyNow();
            return;
        }
        EnsureResizeCoalescer().Request();
    }

    /// <summary>
    /// Created lazily on first use with ApplyLayout as its callback, so every resize path shares
    /// one coalescer.
    /// </summary>
    private UiResizeCoalescer EnsureResizeCoalescer() =>
        _resizeCoalescer ??= new UiResizeCoalescer(this, ApplyLayout);

    public override void _Ready()
    {
        // Order matters: BuildPortraitStructure inserts the portrait root at the overlay root's
        // index, so _overlayRoot must already be bound, and BuildLayoutContext needs every handle,
        // including both canvas layers.
        BindLandscapeNodes();
        BuildPortraitStructure();
        BindSharedNodes();

        _topmostCanvasLayer = new CanvasLayer
        {
            Name = "TopmostOverlay",
            Layer = TopmostOverlayCanvasLayer,
        };
        AddChild(_topmostCanvasLayer);

        _topmostPopupCanvasLayer = new CanvasLayer
        {
            Name = "TopmostPopup",
            Layer = TopmostPopupCanvasLayer,
        };
        AddChild(_topmostPopupCanvasLayer);

        // The scroll controller works on the portrait scroll content and the right overlay host,
        // and the portrait strategy uses the same controller instance that the
        // PortraitScrollController property exposes.
        BuildLayoutContext();
        _landscapeStrategy = new LandscapeMainScreenLayoutStrategy(_layoutContext);
        _portraitScrollController = new PortraitCombatScrollController(_scrollContent, _overlayRight);
        _portraitStrategy = new PortraitMainScreenLayoutStrategy(_layoutContext, _portraitScrollController);
        // Landscape is the starting strategy only so that SwitchMode has something to deactivate;
        // the first ApplyLayout then picks the real mode from the size.
        _activeStrategy = _landscapeStrategy;
        ApplyLayout();
    }

    public override void _ExitTree() => _portraitScrollController?.UnbindCombatState();

    private void BindLandscapeNodes()
    {
        _leftColumn = GetNode<Control>("%LeftColumn");
        _topBlock = GetNode<Control>("%TopBlock");
        // Plain paths, not %unique names, so these break if TopContent or the blocks are renamed
        // or moved in the scene.
        _topContent = GetNode<Control>("LeftColumn/TopBlock/TopContent");
        _bottomBlock = GetNode<Control>("%BottomBlock");
        _rightBlock = GetNode<Control>("%RightBlock");
        _overlayRoot = GetNode<Control>("%OverlayRoot");
        _overlayFullScreen = GetNode<Control>("%OverlayFullScreen");
        _overlayLeftColumn = GetNode<Control>("%OverlayLeftColumn");
        _overlayBottom = GetNode<Control>("%OverlayBottom");
        _overlayRight = GetNode<Control>("%OverlayRight");

        _combatBand = new Control { Name = "CombatBand", MouseFilter = MouseFilterEnum.Ignore };
        _entityBand = new Control { Name = "EntityBand", MouseFilter = MouseFilterEnum.Ignore };
        // Unlike the other two bands, the quick band stops the mouse, so clicks on its whole area
        // do not reach nodes behind it.
        _quickBand = new V6DarkBand { Name = "QuickBand", MouseFilter = MouseFilterEnum.Stop }; // 整条拦截鼠标
        AddChild(_combatBand);
        AddChild(_entityBand);
        AddChild(_quickBand);
        // Moving the bands to indices 0–2 puts them first in draw order, so every scene child
        // draws over them.
        MoveChild(_combatBand, 0);
        MoveChild(_entityBand, 1);
        MoveChild(_quickBand, 2);
    }

    private void BindSharedNodes()
    {
        _combatStatusPanel = GetNode<Control>("%CombatStatusPanel");
        _entityStripPanel = GetNode<Control>("%EntityStripPanel");
        _bottomContent = GetNode<Control>("LeftColumn/BottomBlock/BottomContent");
        _locationImagePanel = GetNode<Control>("%LocationImagePanel");
        _locationInfoPanel = GetNode<Control>("%LocationInfoPanel");
        _locationEnterButton = GetNode<Control>("%LocationEnterButton");
        _groundPanel = GetNode<Control>("%GroundPanel");
        _quickAccessPanel = GetNode<Control>("%QuickAccessPanel");
        _actionButtonRow = GetNode<Control>("%ActionButtonRow");
        _chatRow = GetNode<Control>("ChatRow");
        _rightBlockPanelBackground = GetNode<Control>("RightBlock/RightBlockPanelBackground");
    }

    private void BuildPortraitStructure()
    {
        _portraitRoot = new Control
        {
            Name = "PortraitRoot",
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = false,
        };
        // Full-rect anchors keep the portrait root matched to this control's size across resizes.
        _portraitRoot.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_portraitRoot);
        // Insertion at the overlay root's current index pushes the overlay root one place later,
        // so overlays still draw above portrait content.
        MoveChild(_portraitRoot, _overlayRoot.GetIndex());

        // Clips to its own rect, so the content that scrolls inside it is cut off at the visible
        // viewport.
        _scrollClip = new Control
        {
            Name = "ScrollClip",
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _portraitRoot.AddChild(_scrollClip);

        _scrollContent = new Control
        {
            Name = "ScrollContent",
            MouseFilter = MouseFilterEnum.Pass,
        };
        _scrollClip.AddChild(_scrollContent);

        _mapHost = CreateSectionHost("MapHost");
        _locInfoHost = CreateSectionHost("LocInfoHost");
        _entityHost = CreateSectionHost("EntityHost");
        _chatHost = CreateSectionHost("ChatHost");
        _quickAccessHost = CreateSectionHost("QuickAccessHost");
        var quickBand = new V6DarkBand
        {
            Name = "QuickBand",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        quickBand.SetAnchorsPreset(LayoutPreset.FullRect);
        // The band ignores the mouse, so clicks go through it to the quick access content added to
        // the same host.
        _quickAccessHost.AddChild(quickBand); // 快捷区底深条（Ignore→点穿下层）
        // Ignores the mouse and uses ZIndex 6, so the combat dock draws above the other scroll
        // sections without taking clicks meant for them.
        _combatDockHost = CreateSectionHost("CombatDockHost");
        _combatDockHost.MouseFilter = MouseFilterEnum.Ignore;
        _combatDockHost.ZIndex = 6;

        // Child order here is the order of the sections inside the scroll content; quick access
        // comes before chat.
        _scrollContent.AddChild(_mapHost);
        _scrollContent.AddChild(_locInfoHost);
        _scrollContent.AddChild(_entityHost);
        _scrollContent.AddChild(_quickAccessHost);
        _scrollContent.AddChild(_chatHost);
        _scrollContent.AddChild(_combatDockHost);

        // Child of this control, not of the portrait root; ZIndex 49 puts it one step below
        // OverlayRootZIndex, and ClipContents cuts off whatever is docked in it.
        _quickAccessBottomDock = new Control
        {
            Name = "QuickAccessBottomDock",
            Visible = false,
            MouseFilter = MouseFilterEnum.Pass,
            ZIndex = 49,
            ZAsRelative = true,
            ClipContents = true,
        };
        AddChild(_quickAccessBottomDock);
        var dockBg = new ColorRect
        {
            Name = "DockBackground",
            Color = new Color(0.08f, 0.09f, 0.11f, 0.98f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        dockBg.SetAnchorsPreset(LayoutPreset.FullRect);
        _quickAccessBottomDock.AddChild(dockBg);

        _fixedDock = new Control
        {
            Name = "FixedDock",
            MouseFilter = MouseFilterEnum.Pass,
            ClipContents = false,
            ZIndex = 2,
        };
        // Moved to index 0 to come before ScrollClip in the child list; its ZIndex of 2 still
        // draws it above siblings that keep the default z.
        _portraitRoot.AddChild(_fixedDock);
        _portraitRoot.MoveChild(_fixedDock, 0);
        var fixedDockBg = new V6DarkBand
        {
            Name = "DockBackground",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        fixedDockBg.SetAnchorsPreset(LayoutPreset.FullRect);
        _fixedDock.AddChild(fixedDockBg);
        _actionDockHost = CreateSectionHost("ActionDockHost");
        _fixedDock.AddChild(_actionDockHost);
    }

    /// <summary>
    /// Section hosts pass the mouse on, so a click not handled by a host's child still reaches the
    /// nodes behind it.
    /// </summary>
    private static Control CreateSectionHost(string name) => new()
    {
        Name = name,
        MouseFilter = MouseFilterEnum.Pass,
    };

    private void BuildLayoutContext()
    {
        // The context holds references, not copies, so both strategies act on the same nodes this
        // class owns.
        _layoutContext = new MainScreenLayoutContext
        {
            Owner = this,
            LeftColumn = _leftColumn,
            TopBlock = _topBlock,
            TopContent = _topContent,
            BottomBlock = _bottomBlock,
            RightBlock = _rightBlock,
            OverlayRoot = _overlayRoot,
            OverlayFullScreen = _overlayFullScreen,
            OverlayLeftColumn = _overlayLeftColumn,
            OverlayBottom = _overlayBottom,
            OverlayRight = _overlayRight,
            TopmostCanvasLayer = _topmostCanvasLayer,
            TopmostPopupCanvasLayer = _topmostPopupCanvasLayer,
            PortraitRoot = _portraitRoot,
            ScrollClip = _scrollClip,
            ScrollContent = _scrollContent,
            MapHost = _mapHost,
            LocInfoHost = _locInfoHost,
            EntityHost = _entityHost,
            ChatHost = _chatHost,
            QuickAccessHost = _quickAccessHost,
            QuickAccessBottomDock = _quickAccessBottomDock,
            FixedDock = _fixedDock,
            CombatDockHost = _combatDockHost,
            ActionDockHost = _actionDockHost,
            CombatStatusPanel = _combatStatusPanel,
            EntityStripPanel = _entityStripPanel,
            BottomContent = _bottomContent,
            LocationImagePanel = _locationImagePanel,
            LocationInfoPanel = _locationInfoPanel,
            LocationEnterButton = _locationEnterButton,
            GroundPanel = _groundPanel,
            QuickAccessPanel = _quickAccessPanel,
            ActionButtonRow = _actionButtonRow,
            ChatRow = _chatRow,
            RightBlockPanelBackground = _rightBlockPanelBackground,
        };
    }

    /// <summary>按屏幕当前尺寸返回常驻块区域。</summary>
    public Rect2 GetBlockRect(MainScreenBlock block)
        => _activeStrategy.GetBlockRect(block);

    /// <summary>按屏幕当前尺寸返回覆盖层区域。</summary>
    public Rect2 GetOverlayRect(OverlayRegion region)
        => _activeStrategy.GetOverlayRect(region);

    /// <summary>全局点是否落在可见覆盖层宿主的命中矩形内（顶层 CanvasLayer 有子节点时恒为真）。</summary>
    public bool IsGlobalPointOverActiveOverlay(Vector2 globalPoint)
    {
        // Any child in the shared top layer counts as covering the whole screen, whatever the
        // point; the popup layer is not checked here.
        if (_topmostCanvasLayer.GetChildCount() > 0)
            return true;
        return IsPointOverHost(_overlayLeftColumn, globalPoint)
               || IsPointOverHost(_overlayBottom, globalPoint)
               || IsPointOverHost(_overlayRight, globalPoint)
               || IsPointOverHost(_overlayFullScreen, globalPoint);
    }

    /// <summary>
    /// A host counts only when it is visible, has live children and its global rect contains the
    /// point, so a visible but empty host does not block input.
    /// </summary>
    private static bool IsPointOverHost(Control host, Vector2 globalPoint) =>
        host.Visible && MainScreenLayoutHelpers.HasLiveChildren(host) &&
        host.GetGlobalRect().HasPoint(globalPoint);

    /// <summary>最上层覆盖宿主的活跃子节点（弹窗优先，其次 PartyPanel）。</summary>
    public Control? GetTopmostOverlayChild()
    {
        // Popups live on layer 201, above the shared panel layer at 200, so they are checked
        // first.
        var popup = TopChild(_topmostPopupCanvasLayer);
        if (popup != null)
            return popup;
        return TopChild(_topmostCanvasLayer);
    }

    private static Control? TopChild(CanvasLayer layer)
    {
        // Scans from the last child back, so the most recently added Control wins and non-Control
        // children are skipped.
        for (int i = layer.GetChildCount() - 1; i >= 0; i--)
        {
            if (layer.GetChild(i) is Control child)
                return child;
        }

        return null;
    }

    /// <summary>是否有任一覆盖层打开（含顶层 CanvasLayer）。</summary>
    public bool HasOpenOverlay()
    {
        // Unlike IsGlobalPointOverActiveOverlay, this also checks the popup layer and looks only
        // at host visibility, not at live children.
        if (_topmostCanvasLayer.GetChildCount() > 0)
            return true;
        if (_topmostPopupCanvasLayer.GetChildCount() > 0)
            return true;

        return _overlayFullScreen.Visible
               || _overlayRight.Visible
               || _overlayLeftColumn.Visible
               || _overlayBottom.Visible;
    }

    /// <summary>
    /// Any unknown region value falls back to the full-screen host.
    /// </summary>
    public Control GetOverlayHost(OverlayRegion region) => region switch
    {
        OverlayRegion.FullScreen => _overlayFullScreen,
        OverlayRegion.Right => _overlayRight,
        OverlayRegion.Bottom => _overlayBottom,
        OverlayRegion.LeftColumn => _overlayLeftColumn,
        _ => _overlayFullScreen,
    };

    /// <summary>嵌入式面板：放入指定覆盖区（全屏时放入顶层 CanvasLayer）。</summary>
    public void PlaceEmbeddedPanel(OverlayRegion region, Control panel)
    {
        if (!GodotObject.IsInstanceValid(panel)) return;
        // Full-screen embedded panels go to the top canvas layer, not to _overlayFullScreen, so
        // they draw above everything in the overlay root.
        Node host = region == OverlayRegion.FullScreen
            ? _topmostCanvasLayer
            : GetOverlayHost(region);
        // A panel already in its target host is only refitted; reparenting it would clear the host
        // and remove the panel itself.
        if (panel.GetParent() == host)
        {
            FitEmbeddedPanel(region, panel);
            return;
        }
        // Detaching first lets the panel move between regions; ShowOverlay then clears the target
        // host and adds the panel.
        panel.GetParent()?.RemoveChild(panel);
        ShowOverlay(region, panel);
        // Hides whichever host the panel just left if it is now empty, for example the right host
        // after moving its only panel to the bottom.
        HideEmptyOverlayHosts();
        if (panel is SlidePanelShell shell)
            shell.RefreshLayout();
    }

    private void FitEmbeddedPanel(OverlayRegion region, Control panel)
    {
        // Full-screen panels are sized to the viewport because their parent is a CanvasLayer,
        // which has no rect to fit to.
        if (region == OverlayRegion.FullScreen)
            MainScreenLayoutHelpers.FitPanelToViewport(panel);
        else
            MainScreenLayoutHelpers.FitPanelToHost(panel, GetOverlayHost(region));

        if (panel is SlidePanelShell shell)
            shell.RefreshLayout();
    }

    private void HideEmptyOverlayHosts()
    {
        HideOverlayHostIfEmpty(_overlayLeftColumn);
        HideOverlayHostIfEmpty(_overlayRight);
        HideOverlayHostIfEmpty(_overlayBottom);
        HideOverlayHostIfEmpty(_overlayFullScreen);
        UpdateOverlayRootVisibility();
    }

    private static void HideOverlayHostIfEmpty(Control host)
    {
        // A host that still holds live children keeps its visibility and mouse filter unchanged.
        if (MainScreenLayoutHelpers.HasLiveChildren(host))
            return;
        host.Visible = false;
        host.MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>向指定覆盖区显示一个面板；面板会吸收点击。</summary>
    public void ShowOverlay(OverlayRegion region, Control panel)
    {
        if (region == OverlayRegion.FullScreen)
        {
            // The top layer holds one full-screen panel at a time; it is cleared before the new
            // panel is added, and the overlay root is not touched.
            MainScreenLayoutHelpers.ClearOverlayHost(_topmostCanvasLayer);
            _topmostCanvasLayer.AddChild(panel);
            MainScreenLayoutHelpers.FitPanelToViewport(panel);
            panel.MouseFilter = MouseFilterEnum.Stop;
            return;
        }

        var host = GetOverlayHost(region);

        // Each region host shows one panel; any earlier content is cleared before adding.
        MainScreenLayoutHelpers.ClearOverlayHost(host);
        host.AddChild(panel);
        MainScreenLayoutHelpers.FitPanelToHost(panel, host);
        host.Visible = true;
        _overlayRoot.Visible = true;
        // Moving the host to the end of the overlay root draws it above the other region hosts.
        if (host.GetParent() == _overlayRoot)
            _overlayRoot.MoveChild(host, _overlayRoot.GetChildCount() - 1);
        host.MouseFilter = MouseFilterEnum.Stop;
        panel.MouseFilter = MouseFilterEnum.Stop;
        // Recomputes all host filters, so hosts hidden or emptied earlier go back to Ignore.
        UpdateOverlayHostMouseFilters();
    }

    /// <summary>隐藏指定覆盖区。</summary>
    public void HideOverlay(OverlayRegion region)
    {
        if (region == OverlayRegion.FullScreen)
        {
            // Clears both full-screen places, so the call also works for a panel shown by
            // PlaceEmbeddedPanel in the canvas layer.
            MainScreenLayoutHelpers.ClearOverlayHost(_topmostCanvasLayer);
            MainScreenLayoutHelpers.ClearOverlayHost(_overlayFullScreen);
            _overlayFullScreen.Visible = false;
            UpdateOverlayRootVisibility();
            return;
        }

        var host = GetOverlayHost(region);
        MainScreenLayoutHelpers.ClearOverlayHost(host);
        host.Visible = false;
        host.MouseFilter = MouseFilterEnum.Ignore;
        UpdateOverlayRootVisibility();
    }

    /// <summary>弹窗：压在共享覆盖层之上。</summary>
    public void ShowTopmostPopup(Control panel)
    {
        // Popups stack: each new panel goes last, so TopChild returns the newest one.
        _topmostPopupCanvasLayer.AddChild(panel);
        MainScreenLayoutHelpers.FitPanelToViewport(panel);
        panel.MouseFilter = MouseFilterEnum.Stop;
        // Z index 0, not relative, so the popup's own z does not depend on its parent's.
        panel.ZIndex = 0;
        panel.ZAsRelative = false;
        _topmostPopupCanvasLayer.MoveChild(panel, _topmostPopupCanvasLayer.GetChildCount() - 1);
    }

    public void HideTopmostPopup(Control? panel)
    {
        // Godot's IsInstanceValid returns false for null and for freed objects, so both are
        // ignored.
        if (!GodotObject.IsInstanceValid(panel))
            return;

        // Only frees panels that belong to the popup layer; QueueFree deletes at the end of the
        // frame, so until then the panel is still a child and still counted.
        if (panel.GetParent() == _topmostPopupCanvasLayer)
            panel.QueueFree();
    }

    /// <summary>SlidePanel 配置大小 → 覆盖区域。
    /// 竖屏：SemiScreen → 底块覆盖区；其余滑出面板 → 左侧区（LeftColumn）。</summary>
    public OverlayRegion ResolveSlideOverlayRegion(SlidePanelSize size)
    {
        // In landscape the size's own mapping decides; in portrait only Bottom keeps its region
        // and every other size goes to the left column.
        if (_currentMode != MainScreenLayoutMode.Portrait)
            return size.ToOverlayRegion();
        return size == SlidePanelSize.Bottom
            ? OverlayRegion.Bottom
            : OverlayRegion.LeftColumn;
    }

    /// <summary>向配置区域显示 Slide 面板（随模式解析覆盖层）。</summary>
    public void ShowSlidePanel(SlidePanelSize size, Control panel)
        => ShowOverlay(ResolveSlideOverlayRegion(size), panel);

    /// <summary>按面板配置大小隐藏对应覆盖层。</summary>
    public void HideSlidePanel(SlidePanelSize size)
        => HideOverlay(ResolveSlideOverlayRegion(size));

    private void ApplyLayout()
    {
        var size = Size;
        // A zero or negative size, as before the first real layout pass, skips layout and leaves
        // the mode unchanged.
        if (size.X <= 0 || size.Y <= 0)
            return;

        var newMode = MainScreenLayoutHelpers.ResolveMode(size);
        if (newMode != _currentMode)
            SwitchMode(newMode);
        _activeStrategy.ApplyLayout();
    }

    private void SwitchMode(MainScreenLayoutMode newMode)
    {
        if (_currentMode == newMode)
            return;

        // The old strategy is deactivated before the mode and strategy fields change, so it tears
        // down its own nodes first.
        _activeStrategy.OnModeDeactivated();
        _currentMode = newMode;
        _activeStrategy = newMode == MainScreenLayoutMode.Portrait ? _portraitStrategy : _landscapeStrategy;
        _activeStrategy.OnModeActivated();
    }

    private void UpdateOverlayRootVisibility()
    {
        bool anyOpen = _overlayFullScreen.Visible
                       || _overlayRight.Visible
                       || _overlayLeftColumn.Visible
                       || _overlayBottom.Visible;
        _overlayRoot.Visible = anyOpen;
        // The root always ignores the mouse; clicks are stopped only by hosts that hold live
        // content.
        _overlayRoot.MouseFilter = MouseFilterEnum.Ignore;
        UpdateOverlayHostMouseFilters();
    }

    private void UpdateOverlayHostMouseFilters()
    {
        SetOverlayHostMouseFilter(_overlayLeftColumn);
        SetOverlayHostMouseFilter(_overlayRight);
        SetOverlayHostMouseFilter(_overlayBottom);
        SetOverlayHostMouseFilter(_overlayFullScreen);
    }

    private static void SetOverlayHostMouseFilter(Control host)
    {
        // Stop only for a visible host with live children; this stops an empty but visible host
        // from eating clicks.
        host.MouseFilter = host.Visible && MainScreenLayoutHelpers.HasLiveChildren(host)
            ? MouseFilterEnum.Stop
            : MouseFilterEnum.Ignore;
    }
}
