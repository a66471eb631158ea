/*
 * Lays out the main screen as one vertical column for portrait mode. OnModeActivated hides the
 * landscape containers, moves the shared panels into portrait host controls and syncs the scroll
 * controller. ApplyLayout then reads the owner size, gets section heights from
 * PortraitScrollLayout, and places the scroll clip, fixed dock, stacked section hosts,
 * quick-access bottom dock and overlay hosts, in that order. The section tops and heights cached
 * during that pass are what GetBlockRect and the map overlay metrics read. The docked and
 * inventory-frame flags are plain fields: hosts move only on the next ApplyLayout, although
 * GetOverlayRect reads them at once.
 */
using Godot;
using BeldeVex.Scenes;

namespace BeldeVex.UI;

/// <summary>
/// Mobile portrait: single-column layout.
/// </summary>
public sealed class PortraitMainScreenLayoutStrategy : IMainScreenLayoutStrategy
{
    private readonly MainScreenLayoutContext _ctx;
    private readonly PortraitCombatScrollController _scrollController;

    /// <summary>
    /// Space reserved for the quick-access bottom dock. It equals the natural height while docked
    /// and 0 otherwise; ApplyLayout recomputes it and deactivation resets it.
    /// </summary>
    private float _quickAccessDockHeight;
    private bool _quickAccessDocked;

    /// <summary>
    /// When true, ApplyInventoryFrameVisibility hides the section hosts and the main overlay rect
    /// is inset inside the scroll area.
    /// </summary>
    private bool _inventoryFrame;

    /// <summary>
    /// Cached result of the last ApplyLayout. It is all zero until the first pass runs with a
    /// non-zero owner size.
    /// </summary>
    private PortraitScrollLayout.SectionHeights _sectionHeights;
    /// <summary>
    /// Section tops in scroll-content coordinates, written by LayoutScrollSections and read by
    /// GetBlockRect and the map overlay metrics.
    /// </summary>
    private float _mapSectionTop;
    private float _entitySectionTop;
    private float _chatSectionTop;
    /// <summary>
    /// Used until SetQuickAccessNaturalHeight is called. Any positive value only switches on the
    /// fixed quick-access section in ComputeSectionHeights, and while docked it is the bottom dock
    /// height.
    /// </summary>
    private float _quickAccessNaturalHeight = 200f;

    public PortraitMainScreenLayoutStrategy(MainScreenLayoutContext context, PortraitCombatScrollController scrollController)
    {
        _ctx = context;
        _scrollController = scrollController;
    }

    public MainScreenLayoutMode Mode => MainScreenLayoutMode.Portrait;

    public PortraitScrollLayout.SectionHeights SectionHeights => _sectionHeights;

    public float FixedDockHeight { get; private set; }

    public float ScrollViewportHeight { get; private set; }

    public float QuickAccessNaturalHeight => _quickAccessNaturalHeight;

    public bool QuickAccessDocked => _quickAccessDocked;

    public void SetQuickAccessNaturalHeight(float height)
    {
        // Negative heights are clamped to 0, which ComputeSectionHeights treats as no quick-access
        // section.
        _quickAccessNaturalHeight = Mathf.Max(0f, height);
    }

    public void SetQuickAccessDocked(bool docked)
    {
        // Only records the flag; LayoutQuickAccessBottomDock moves the panel between its host and
        // the bottom dock on the next ApplyLayout.
        _quickAccessDocked = docked;
    }

    public void SetInventoryFrame(bool enabled)
    {
        _inventoryFrame = enabled;
    }

    public void OnModeActivated()
    {
        _ctx.LeftColumn.Visible = false;
        _ctx.RightBlock.Visible = false;
        _ctx.PortraitRoot.Visible = true;
        _ctx.RightBlockPanelBackground.Visible = false;

        // Only a real CombatStatusPanel gets the portrait dock layout; any other control in that
        // slot is left as is.
        if (_ctx.CombatStatusPanel is CombatStatusPanel combatStrip)
            combatStrip.ApplyPortraitDockLayout(true);

        // ReparentChild skips invalid nodes and nodes already in place, so activating more than
        // once does no harm.
        ReparentToPortrait();
        _scrollController.SyncImmediate(0f, animate: false);
    }

    public void OnModeDeactivated()
    {
        // Combat state is unbound before the final sync, so that sync runs with nothing bound.
        _scrollController.UnbindCombatState();
        _scrollController.SyncImmediate(0f, animate: false);
        // The docked state and its height are cleared so that a later activation starts undocked.
        // The bottom dock is hidden here because the layout pass that normally hides it will not
        // run while this mode is inactive.
        _quickAccessDocked = false;
        _quickAccessDockHeight = 0f;
        if (GodotObject.IsInstanceValid(_ctx.QuickAccessBottomDock))
            _ctx.QuickAccessBottomDock.Visible = false;
    }

    public void ApplyLayout()
    {
        Vector2 size = _ctx.Owner.Size;
        // A zero-size owner skips the whole pass, so the previous metrics and placements stay in
        // effect.
        if (size.X <= 0f || size.Y <= 0f)
            return;

        // Everything scales by one design factor. For example, with f = 1.5 the fixed dock is 111
        // and on a 1280-high screen the scroll viewport is 1169.
        float f = PortraitDesignLayout.FactorFor(size.X, size.Y);
        FixedDockHeight = 74f * f;
        ScrollViewportHeight = Mathf.Max(0f, size.Y - FixedDockHeight);

        bool portraitStrip = true;
        bool bothRows = _ctx.EntityStripPanel is EntityStripPanel ess && ess.ShowsBothRows;
        // While docked, 0 is passed as the natural height, so the scroll deck gets no quick-access
        // section and chat absorbs that space. Passing size.Y makes the factor come from the full
        // screen height, matching the factor used in LayoutScrollSections.
        _sectionHeights = PortraitScrollLayout.ComputeSectionHeights(
            size.X, ScrollViewportHeight, _quickAccessDocked ? 0f : _quickAccessNaturalHeight, portraitStrip, bothRows, size.Y);

        _quickAccessDockHeight = _quickAccessDocked ? Mathf.Max(0f, _quickAccessNaturalHeight) : 0f;
        float scrollH = size.Y - FixedDockHeight;
        // Overlay hosts stop above the fixed dock and the docked quick-access bar. For example,
        // with height 1280, f = 1 and a docked height of 200: scrollH is 1206 and overlayH is
        // 1006.
        float overlayH = Mathf.Max(0f, scrollH - _quickAccessDockHeight);

        // PlaceBlock takes left, top, right and bottom edges, which is why the bottom overlay
        // passes its End coordinates.
        MainScreenLayoutHelpers.PlaceBlock(_ctx.PortraitRoot, 0f, 0f, size.X, size.Y);
        _ctx.ScrollClip.CustomMinimumSize = new Vector2(0f, ScrollViewportHeight);
        _ctx.FixedDock.CustomMinimumSize = new Vector2(0f, FixedDockHeight);
        MainScreenLayoutHelpers.PlaceBlock(_ctx.ScrollClip, 0f, 0f, size.X, scrollH);
        MainScreenLayoutHelpers.PlaceBlock(_ctx.FixedDock, 0f, scrollH, size.X, size.Y);

        // Order matters: LayoutScrollSections sets the section tops and host sizes that the
        // reparent fitting, the flank metrics and the map overlay metrics rely on.
        LayoutScrollSections(size.X);
        LayoutActionDock(size.X, FixedDockHeight);
        LayoutReparentedChildren(size.X);
        ApplyPortraitCombatFlankMetrics();
        LayoutQuickAccessBottomDock(size.X, size.Y);

        MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayRoot, 0f, 0f, size.X, size.Y);
        _ctx.OverlayRoot.ClipContents = true;
        // Z index 50 draws overlays above the section hosts, which use 8 and 20.
        _ctx.OverlayRoot.ZIndex = 50;

        MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayFullScreen, 0f, 0f, size.X, overlayH);
        MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayLeftColumn, 0f, 0f, size.X, overlayH);
        MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayRight, 0f, 0f, size.X, overlayH);
        // The bottom overlay is the middle third of the screen, not a band at the bottom edge.
        Rect2 bottomOverlayRect = ComputePortraitBottomOverlayRect(size);
        MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayBottom, bottomOverlayRect.Position.X, bottomOverlayRect.Position.Y,
            bottomOverlayRect.End.X, bottomOverlayRect.End.Y);
        // This must follow LayoutScrollSections, because _mapSectionTop is set there.
        _scrollController.SetMapOverlayMetrics(size.X, _sectionHeights.MapHeight, _mapSectionTop);

        // A host is shown only while it has live children. The root and the mouse filters are then
        // derived from these flags.
        _ctx.OverlayFullScreen.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayFullScreen);
        _ctx.OverlayRight.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayRight);
        _ctx.OverlayLeftColumn.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayLeftColumn);
        _ctx.OverlayBottom.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayBottom);
        UpdateOverlayRootVisibility();

        foreach (Node child in _ctx.TopmostCanvasLayer.GetChildren())
        {
            if (child is Control panel)
                MainScreenLayoutHelpers.FitPanelToViewport(panel);
        }

        // FitOverlayHostPanel skips hidden hosts, so it runs after their visibility is set.
        FitOverlayHostPanels();
        ApplyInventoryFrameVisibility();
        _scrollController.SyncImmediate(0f, animate: false);
    }

    /// <summary>
    /// Rects are in scroll-content coordinates and span the owner's full width. This holds for the
    /// map block too, even though the map host itself is centred at the image width. Any other
    /// block gives an empty rect.
    /// </summary>
    public Rect2 GetBlockRect(MainScreenBlock block)
    {
        return block switch
        {
            MainScreenBlock.Top => new Rect2(new Vector2(0f, _entitySectionTop),
                new Vector2(_ctx.Owner.Size.X, _sectionHeights.EntityHeight)),
            MainScreenBlock.Bottom => GetChatBlockRect(),
            MainScreenBlock.Right => new Rect2(new Vector2(0f, _mapSectionTop),
                new Vector2(_ctx.Owner.Size.X, _sectionHeights.MapHeight)),
            _ => default
        };
    }

    public Rect2 GetOverlayRect(OverlayRegion region)
    {
        // Only the Bottom region uses the middle-third rect; every other region shares the main
        // rect.
        return region == OverlayRegion.Bottom
            ? ComputePortraitBottomOverlayRect(_ctx.Owner.Size)
            : ComputePortraitMainOverlayRect(_ctx.Owner.Size);
    }

    private Rect2 ComputePortraitMainOverlayRect(Vector2 screenSize)
    {
        // The main overlay covers the screen above the fixed dock and, while docked, the
        // quick-access bar.
        float dockHeight = FixedDockHeight + (_quickAccessDocked ? _quickAccessDockHeight : 0f);
        float overlayH = Mathf.Max(0f, screenSize.Y - dockHeight);
        if (!_inventoryFrame)
            return new Rect2(Vector2.Zero, new Vector2(screenSize.X, overlayH));

        // In inventory-frame mode the rect is inset 2f on the top, left and right sides and ends
        // 4f above the docks. For example, with f = 1 on a 720x1280 screen, undocked: overlayH is
        // 1206, bottom is 1202, and the rect is (2, 2, 716, 1200).
        float f = PortraitDesignLayout.FactorFor(screenSize.X, screenSize.Y);
        float inset = 2f * f;
        float bottomGap = 4f * f;
        float bottom = Mathf.Max(inset, overlayH - bottomGap);
        return new Rect2(inset, inset, Mathf.Max(1f, screenSize.X - inset * 2f), bottom - inset);
    }

    private static Rect2 ComputePortraitBottomOverlayRect(Vector2 screenSize)
    {
        if (screenSize.X <= 0f || screenSize.Y <= 0f)
            return default;
        // For example, a height of 1280 gives an overlay about 426.7 high starting at y ≈ 426.7.
        float overlayHeight = screenSize.Y / 3f;
        float y = (screenSize.Y - overlayHeight) * 0.5f;
        return new Rect2(new Vector2(0f, y), new Vector2(screenSize.X, overlayHeight));
    }

    private Rect2 GetChatBlockRect()
    {
        return new Rect2(new Vector2(0f, _chatSectionTop), new Vector2(_ctx.Owner.Size.X, _sectionHeights.ChatHeight));
    }

    /// <summary>
    /// Stacks chat, entity strip, quick access and map with a 2f gap before each, then places the
    /// loc-info band BandGap below the map. These four gaps match the gap * 4 that
    /// ComputeSectionHeights subtracts, so when chat height is not clamped the loc-info band ends
    /// exactly at ScrollViewportHeight.
    /// </summary>
    private void LayoutScrollSections(float width)
    {
        float f = PortraitDesignLayout.FactorFor(width, _ctx.Owner.Size.Y);
        float gap = 2f * f;
        float top = gap;
        float chatTop = top;
        float entityTop = chatTop + _sectionHeights.ChatHeight + gap;
        float quickTop = entityTop + _sectionHeights.EntityHeight + gap;
        float mapTop = quickTop + _sectionHeights.QuickAccessHeight + gap;
        float locInfoTop = mapTop + _sectionHeights.MapHeight + _sectionHeights.BandGap;

        _mapSectionTop = mapTop;
        _entitySectionTop = entityTop;
        _chatSectionTop = chatTop;

        // The map and loc-info hosts are centred at the image width. For example, width 720 and
        // image width 332 give left 194 and right 526.
        float imageLeft = Mathf.Max(0f, (width - _sectionHeights.ImageWidth) * 0.5f);
        float imageRight = imageLeft + Mathf.Max(1f, _sectionHeights.ImageWidth);

        PlaceSectionHost(_ctx.ChatHost, 0f, chatTop, width, chatTop + _sectionHeights.ChatHeight);
        PlaceSectionHost(_ctx.EntityHost, 0f, entityTop, width, entityTop + _sectionHeights.EntityHeight);
        PlaceSectionHost(_ctx.QuickAccessHost, 0f, quickTop, width, quickTop + _sectionHeights.QuickAccessHeight);
        PlaceSectionHost(_ctx.MapHost, imageLeft, mapTop, imageRight, mapTop + _sectionHeights.MapHeight);
        PlaceSectionHost(_ctx.LocInfoHost, imageLeft, locInfoTop, imageRight, locInfoTop + _sectionHeights.LocInfoHeight);
        // The combat dock host starts at the map top with HudHeight (map, band gap and loc info)
        // at full width, so its flanks sit beside the image.
        PlaceSectionHost(_ctx.CombatDockHost, 0f, mapTop, width, mapTop + _sectionHeights.HudHeight);

        // The content is pinned at the origin with exactly the viewport's height.
        _ctx.ScrollContent.CustomMinimumSize = new Vector2(width, ScrollViewportHeight);
        _ctx.ScrollContent.Size = _ctx.ScrollContent.CustomMinimumSize;
        _ctx.ScrollContent.Position = Vector2.Zero;
    }

    private void ApplyInventoryFrameVisibility()
    {
        // QuickAccessHost is not in this list, so the quick-access section stays visible under the
        // inventory frame.
        bool show = !_inventoryFrame;
        _ctx.ChatHost.Visible = show;
        _ctx.EntityHost.Visible = show;
        _ctx.CombatDockHost.Visible = show;
        _ctx.MapHost.Visible = show;
        _ctx.LocInfoHost.Visible = show;
    }

    private void LayoutActionDock(float width, float actionRowHeight)
    {
        // Local to FixedDock: the action row fills the dock's height from its top edge.
        MainScreenLayoutHelpers.PlaceBlock(_ctx.ActionDockHost, 0f, 0f, width, actionRowHeight);
    }

    private void LayoutReparentedChildren(float width)
    {
        // This repeats the activation reparenting on every pass; it does nothing when the panel
        // already sits in its host.
        ReparentChild(_ctx.LocationInfoPanel, _ctx.LocInfoHost);
        FitChildToHost(_ctx.LocationInfoPanel, _ctx.LocInfoHost);
        _ctx.LocInfoHost.ClipContents = false;
        if (_ctx.LocationInfoPanel is LocationInfoPanel locInfoStrip)
        {
            _ctx.LocationInfoPanel.Visible = true;
            locInfoStrip.RefreshLayout();
        }

        FitChildToHost(_ctx.EntityStripPanel, _ctx.EntityHost);
        // The entity host draws above neighbouring hosts and stops mouse events, so taps on the
        // strip do not reach anything beneath it.
        _ctx.EntityHost.ZIndex = 8;
        _ctx.EntityHost.MouseFilter = Control.MouseFilterEnum.Stop;
        if (_ctx.EntityStripPanel is EntityStripPanel entityStrip)
            entityStrip.EnsurePortraitHitTargets();

        FitChildToHost(_ctx.BottomContent, _ctx.ChatHost);
        if (GodotObject.IsInstanceValid(_ctx.BottomContent))
            _ctx.BottomContent.ClipContents = true;
        // ChatRow is moved to the last child so it draws above BottomContent in the same host.
        ReparentChild(_ctx.ChatRow, _ctx.ChatHost);
        if (GodotObject.IsInstanceValid(_ctx.ChatRow))
            _ctx.ChatHost.MoveChild(_ctx.ChatRow, _ctx.ChatHost.GetChildCount() - 1);

        // While docked, the quick-access panel belongs to the bottom dock and is fitted there
        // instead.
        if (!_quickAccessDocked)
            FitChildToHost(_ctx.QuickAccessPanel, _ctx.QuickAccessHost);
        _ctx.QuickAccessHost.ClipContents = true;

        FitChildToHost(_ctx.CombatStatusPanel, _ctx.CombatDockHost);
        // Ignore lets clicks on the empty parts of this full-width host reach the map below, while
        // its child panel still handles its own input.
        _ctx.CombatDockHost.MouseFilter = Control.MouseFilterEnum.Ignore;
        _ctx.CombatDockHost.ClipContents = false;
        _ctx.MapHost.ClipContents = true;
        _ctx.LocInfoHost.ClipContents = true;
        _ctx.MapHost.MouseFilter = Control.MouseFilterEnum.Pass;
        _ctx.ActionDockHost.ClipContents = false;
        _ctx.FixedDock.ClipContents = false;
        _ctx.ChatHost.ClipContents = false;
        _ctx.ScrollClip.ClipContents = false;

        if (GodotObject.IsInstanceValid(_ctx.LocationEnterButton))
        {
            // The enter button is the last child with Z index 20, so it draws over the location
            // info panel that shares its host.
            ReparentChild(_ctx.LocationEnterButton, _ctx.LocInfoHost);
            FitChildToHost(_ctx.LocationEnterButton, _ctx.LocInfoHost);
            _ctx.LocationEnterButton.ZIndex = 20;
            _ctx.LocInfoHost.MoveChild(_ctx.LocationEnterButton, _ctx.LocInfoHost.GetChildCount() - 1);
        }
    }

    private void ApplyPortraitCombatFlankMetrics()
    {
        if (_ctx.CombatStatusPanel is not CombatStatusPanel combatStrip)
            return;
        // Same centring as LayoutScrollSections. actionDockTop is measured from the top of
        // CombatDockHost, which starts at the map top, so it marks where the loc-info band begins.
        float imageLeft = Mathf.Max(0f, (_ctx.Owner.Size.X - _sectionHeights.ImageWidth) * 0.5f);
        float imageRight = imageLeft + Mathf.Max(1f, _sectionHeights.ImageWidth);
        float actionDockTop = _sectionHeights.MapHeight + _sectionHeights.BandGap;
        combatStrip.SetPortraitFlankMetrics(imageLeft, imageRight, actionDockTop, _sectionHeights.LocInfoHeight);
    }

    /// <summary>
    /// Full-rect anchors with zero offsets make the child track the host's size. If either node is
    /// invalid, nothing happens.
    /// </summary>
    private static void FitChildToHost(Control child, Control host)
    {
        if (!GodotObject.IsInstanceValid(child) || !GodotObject.IsInstanceValid(host))
            return;
        child.SetAnchorsPreset(Control.LayoutPreset.FullRect, keepOffsets: false);
        child.OffsetLeft = 0f;
        child.OffsetTop = 0f;
        child.OffsetRight = 0f;
        child.OffsetBottom = 0f;
        child.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        child.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
    }

    /// <summary>
    /// The host is positioned absolutely from top-left anchors; an inverted span collapses to size
    /// 0 rather than going negative.
    /// </summary>
    private static void PlaceSectionHost(Control host, float left, float top, float right, float bottom)
    {
        host.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
        host.Position = new Vector2(left, top);
        host.Size = new Vector2(Mathf.Max(0f, right - left), Mathf.Max(0f, bottom - top));
    }

    private void ReparentToPortrait()
    {
        ReparentChild(_ctx.LocationImagePanel, _ctx.MapHost);
        ReparentChild(_ctx.LocationInfoPanel, _ctx.LocInfoHost);
        ReparentChild(_ctx.EntityStripPanel, _ctx.EntityHost);
        ReparentChild(_ctx.BottomContent, _ctx.ChatHost);
        ReparentChild(_ctx.ChatRow, _ctx.ChatHost);
        // While docked, the bottom dock owns the quick-access panel, so it is not pulled back
        // here.
        if (!_quickAccessDocked)
            ReparentChild(_ctx.QuickAccessPanel, _ctx.QuickAccessHost);
        ReparentChild(_ctx.CombatStatusPanel, _ctx.CombatDockHost);
        ReparentChild(_ctx.LocationEnterButton, _ctx.LocInfoHost);
        ReparentChild(_ctx.ActionButtonRow, _ctx.ActionDockHost);
    }

    private static void ReparentChild(Node node, Node newParent)
    {
        if (!GodotObject.IsInstanceValid(node) || !GodotObject.IsInstanceValid(newParent))
            return;
        // Reparenting is skipped when the node is already in place. Passing false means the node
        // does not keep its global transform.
        if (node.GetParent() != newParent)
            node.Reparent(newParent, false);
    }

    private void LayoutQuickAccessBottomDock(float width, float screenHeight)
    {
        Control dock = _ctx.QuickAccessBottomDock;
        if (!GodotObject.IsInstanceValid(dock))
            return;

        // When undocked, or when the dock height is 1 or less, the dock is hidden and the panel is
        // returned to the scroll section if it is still inside the dock.
        if (!_quickAccessDocked || _quickAccessDockHeight <= 1f)
        {
            dock.Visible = false;
            if (GodotObject.IsInstanceValid(_ctx.QuickAccessPanel)
                && _ctx.QuickAccessPanel.GetParent() == dock)
            {
                ReparentChild(_ctx.QuickAccessPanel, _ctx.QuickAccessHost);
                FitChildToHost(_ctx.QuickAccessPanel, _ctx.QuickAccessHost);
            }

            return;
        }

        dock.Visible = true;
        // The dock sits directly above the fixed dock. For example, screen height 1280, fixed dock
        // 74 and dock height 200 give a span of y 1006 to 1206, which meets overlayH exactly.
        float fixedTop = screenHeight - FixedDockHeight;
        MainScreenLayoutHelpers.PlaceBlock(dock, 0f, fixedTop - _quickAccessDockHeight, width, fixedTop);

        if (!GodotObject.IsInstanceValid(_ctx.QuickAccessPanel))
            return;

        if (_ctx.QuickAccessPanel.GetParent() != dock)
            ReparentChild(_ctx.QuickAccessPanel, dock);

        FitChildToHost(_ctx.QuickAccessPanel, dock);
        // The panel is moved to the last child so it draws above any other children of the dock.
        dock.MoveChild(_ctx.QuickAccessPanel, dock.GetChildCount() - 1);
    }

    private void UpdateOverlayRootVisibility()
    {
        bool any = _ctx.OverlayFullScreen.Visible || _ctx.OverlayRight.Visible || _ctx.OverlayLeftColumn.Visible || _ctx.OverlayBottom.Visible;
        _ctx.OverlayRoot.Visible = any;
        // The root itself never catches input; only the hosts that actually hold panels stop the
        // mouse.
        _ctx.OverlayRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
        UpdateOverlayHostMouseFilters();
    }

    private void UpdateOverlayHostMouseFilters()
    {
        SetOverlayHostMouseFilter(_ctx.OverlayLeftColumn);
        SetOverlayHostMouseFilter(_ctx.OverlayRight);
        SetOverlayHostMouseFilter(_ctx.OverlayBottom);
        SetOverlayHostMouseFilter(_ctx.OverlayFullScreen);
    }

    private static void SetOverlayHostMouseFilter(Control host)
    {
        // A host blocks input only while it is visible and has live children.
        host.MouseFilter = host.Visible && MainScreenLayoutHelpers.HasLiveChildren(host)
            ? Control.MouseFilterEnum.Stop
            : Control.MouseFilterEnum.Ignore;
    }

    private void FitOverlayHostPanels()
    {
        FitOverlayHostPanel(_ctx.OverlayLeftColumn);
        FitOverlayHostPanel(_ctx.OverlayRight);
        FitOverlayHostPanel(_ctx.OverlayBottom);
        FitOverlayHostPanel(_ctx.OverlayFullScreen);
    }

    private void FitOverlayHostPanel(Control host)
    {
        if (!host.Visible || host.GetChildCount() == 0)
            return;
        foreach (Node child in host.GetChildren())
        {
            if (child is not Control panel)
                continue;
            MainScreenLayoutHelpers.FitPanelToHost(panel, host);
            // SlidePanelShell children also rebuild their own layout after being fitted to the
            // host.
            if (panel is SlidePanelShell shell)
                shell.RefreshLayout();
        }
    }
}
