/*
 * Builds a framed panel that shows the ground entries of the current location as a grid of icons,
 * with a take-all button below and a floating hint card. LayoutAboveButton records a host-local
 * vertical band and a width. Refresh rebuilds one icon per ground entry. Both then schedule a
 * deferred layout pass, which picks the column count, row count and viewport height and moves only
 * the panel's top edge, so the panel grows upward from a fixed bottom. The metric fields are
 * shared: new icons take the current values, and ApplyOrientationMetrics pushes updated values to
 * icons that already exist. Hint requests position a card around the chosen icon, while pick-up
 * and take-all requests go to the session's ConnectDialog.
 */
using BeldeVex.Domain;
using BeldeVex.Autoload;
using BeldeVex.Items;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Slide-up ground panel anchored above GroundOpenButton (same horizontal span as the location image panel).
/// </summary>
public partial class LocationGroundPanel : PanelContainer
{
    private const float GapFromGroundButton = 2f;
    private const float ScreenEdgeInset = 4f;
    /// <summary>
    /// Edge length of one grid cell. The default matches landscape, and ApplyOrientationMetrics
    /// overwrites it; it is used both for icon sizing and for all row and column math.
    /// </summary>
    private float _cellSize = 52f;
    private float _iconSize = 48f;
    /// <summary>
    /// Base take-all height that is given to the button at creation and scaled in
    /// ApplyOrientationMetrics; the live value used by ChromeHeight is _takeAllHeight.
    /// </summary>
    private const float TakeAllHeight = 44f;
    private float _takeAllHeight = 44f;
    private const float ContentPadding = 8f;
    private const float ItemHintGap = 8f;
    private const float HintBoundsInset = 8f;
    private const float GridHSeparation = 6f;
    private const float GridVSeparation = 6f;
    /// <summary>
    /// Once the row count exceeds this, the viewport stops growing and scrolling is turned on
    /// instead.
    /// </summary>
    private const int MaxVisibleRows = 6;
    /// <summary>
    /// Upper limit on columns even when the inner width could fit more cells.
    /// </summary>
    private const int MaxColumns = 6;

    private Control _overlay = null!;
    private VBoxContainer _root = null!;
    private DragPanScroll _scroll = null!;
    private GridContainer _grid = null!;
    private StandardButton _takeAllButton = null!;
    private PanelContainer? _hintPanel;
    private HintCard? _hintCard;
    private GroundEntryIcon? _hintSourceIcon;
    /// <summary>
    /// Icons currently in the grid, in entry order. Refresh clears and rebuilds the list, and
    /// layout uses its Count.
    /// </summary>
    private readonly System.Collections.Generic.List<GroundEntryIcon> _iconsList = new();
    /// <summary>
    /// Host-local top limit of the band the panel may occupy; together with _layoutMaxBottom it
    /// caps the panel height.
    /// </summary>
    private float _layoutTop;
    /// <summary>
    /// Host-local y where the panel's bottom edge is pinned while it grows upward.
    /// </summary>
    private float _layoutMaxBottom;
    /// <summary>
    /// Chooses which edge ApplyPanelHeight keeps fixed; LayoutAboveButton sets it to true.
    /// </summary>
    private bool _openUpward;
    /// <summary>
    /// Width from the last LayoutAboveButton call minus padding, used when the control has no size
    /// yet.
    /// </summary>
    private float _layoutInnerWidth;

    public override void _Ready()
    {
        // Starts hidden and takes no input until Show; ClipContents keeps grid rows from drawing
        // outside while the panel height changes.
        Visible = false;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;

        var panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.12f, 0.13f, 0.16f, 0.94f),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderColor = new Color(0.45f, 0.52f, 0.62f, 0.9f),
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            ContentMarginLeft = ContentPadding,
            ContentMarginRight = ContentPadding,
            ContentMarginTop = ContentPadding,
            ContentMarginBottom = ContentPadding,
        };
        // The content margins here equal ContentPadding, which ChromeHeight and ResolveInnerWidth
        // subtract, so both must stay in step.
        AddThemeStyleboxOverride("panel", panelStyle);

        _overlay = new Control { MouseFilter = MouseFilterEnum.Stop };
        _overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_overlay);

        _root = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // ChromeHeight reads this separation back, so changing it changes the computed panel
        // height.
        _root.AddThemeConstantOverride("separation", 8);
        _overlay.AddChild(_root);

        _scroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        // Pan only once grid rows overflow the capped viewport.
        _scroll.PanOverChildContent = false;
        _root.AddChild(_scroll);

        _grid = new GridContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        // Theme constants are integers; the float constants are used in the layout math, so they
        // should stay whole numbers to match the real spacing.
        _grid.AddThemeConstantOverride("h_separation", (int)GridHSeparation);
        _grid.AddThemeConstantOverride("v_separation", (int)GridVSeparation);
        _scroll.AddChild(_grid);

        _takeAllButton = new StandardButton
        {
            Variant = StandardButtonVariant.Green,
            ButtonHeight = TakeAllHeight,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkEnd,
        };
        _takeAllButton.Pressed += OnTakeAllPressed;
        _root.AddChild(_takeAllButton);

        // The hint panel is built before the first RefreshLocalizedChrome, and input starts
        // disabled to match the hidden state.
        BuildItemHintPanel();
        RefreshLocalizedChrome();

        SetPanelInputEnabled(false);
    }

    private void BuildItemHintPanel()
    {
        // TopLevel lets the card escape this panel's clipping and be placed by GlobalPosition.
        // Ignoring the mouse keeps the card from blocking clicks on icons.
        _hintPanel = new PanelContainer
        {
            Visible = false,
            TopLevel = true,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 200,
        };
        _hintPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());

        _hintCard = new HintCard();

        _hintPanel.AddChild(_hintCard);
        AddChild(_hintPanel);
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Size changes while visible trigger a deferred relayout; changes while hidden are caught
        // by the relayout in Show.
        if (what == NotificationResized && Visible)
            ScheduleGridLayout();
    }

    /// <summary>Re-apply labels after <see cref="GameLocale.Language"/> change.</summary>
    public void RefreshLocalizedChrome()
    {
        // Before _Ready the button field is still null, so calls from outside that arrive early
        // are ignored.
        if (!IsNodeReady())
            return;
        _takeAllButton.Text = GameLocale.Tr("GROUND_TAKE_ALL");
    }

    /// <summary>
    /// Placed next to <c>GroundOpenButton</c>: horizontal span of
    /// <paramref name="locationImagePanel"/>, flush bottom of the open button.
    /// </summary>
    /// <param name="portrait">
    /// When true, scales chrome and the dock cap from the live screen RULE via
    /// <see cref="PortraitUi.ContentScale"/>. Landscape always matches the 960 design.
    /// </param>
    public void LayoutAboveButton(
        Control layoutHost,
        Control locationImagePanel,
        Control groundOpenButton,
        bool portrait)
    {
        // Metrics are applied first, so the later layout pass and ChromeHeight see the new cell
        // and button sizes.
        ApplyOrientationMetrics(portrait);

        var imgRect = RectInHost(layoutHost, locationImagePanel);
        var btnRect = RectInHost(layoutHost, groundOpenButton);

        // When the image panel has no width yet (1 or less), the button's rect supplies both left
        // and width.
        float left = imgRect.Size.X > 1f ? imgRect.Position.X : btnRect.Position.X;
        float width = imgRect.Size.X > 1f
            ? imgRect.Size.X
            : Mathf.Max(btnRect.Size.X, 1f);

        float hostW = layoutHost.Size.X;
        // Keeps the panel inside the host width; for example, with host width 540, left 500 and
        // width 100, width becomes min(100, 40) = 40.
        if (hostW > 1f)
        {
            left = Mathf.Clamp(left, 0f, Mathf.Max(0f, hostW - 1f));
            width = Mathf.Min(width, Mathf.Max(1f, hostW - left));
        }

        // Uses the button's top, or the image panel's bottom if the button has no height yet.
        float buttonTop = btnRect.Size.Y > 1f
            ? btnRect.Position.Y
            : imgRect.End.Y;

        // Fixed anchor so the sheet always grows upward from one point.
        _openUpward = true;
        ApplyUpwardBounds(layoutHost, buttonTop);
        _layoutInnerWidth = Mathf.Max(0f, width - ContentPadding * 2f);

        // With TopLeft anchors the offsets are host-local positions. Top and bottom both start at
        // the pinned bottom (zero height) until ApplyPanelHeight raises the top.
        SetAnchorsPreset(LayoutPreset.TopLeft);
        OffsetLeft = left;
        OffsetRight = left + width;
        OffsetBottom = _layoutMaxBottom;
        OffsetTop = _layoutMaxBottom;

        ScheduleGridLayout();
    }

    private static Rect2 RectInHost(Control host, Control control)
    {
        // Maps the control's global rect into host-local space through the inverse canvas
        // transform, so scaling and canvas offsets of the host are undone.
        var fromWorld = host.GetGlobalTransformWithCanvas().AffineInverse();
        var r = control.GetGlobalRect();
        var p0 = fromWorld * r.Position;
        var p1 = fromWorld * r.End;
        return new Rect2(p0, p1 - p0);
    }

    /// <summary>
    /// Inclusive vertical band in host-local coordinates. The panel grows upward
    /// from the flush bottom edge (GroundOpenButton) toward the top content edge.
    /// </summary>
    private void ApplyUpwardBounds(Control layoutHost, float buttonTop)
    {
        float bottom = buttonTop - GapFromGroundButton;
        float contentTop = ResolveContentEdgeLocal(layoutHost, bottom: false) + ScreenEdgeInset;
        float contentBottom = ResolveContentEdgeLocal(layoutHost, bottom: true) - ScreenEdgeInset;
        // The bottom is clamped into the content area only when that area is at least 32 tall;
        // otherwise the raw value under the button is kept.
        if (contentBottom - contentTop >= 32f)
        {
            if (bottom > contentBottom)
                bottom = contentBottom;
            if (bottom < contentTop)
                bottom = contentTop;
        }

        // Taking the minimum keeps _layoutTop at or above the bottom even when an unclamped bottom
        // lies above the content top.
        _layoutTop = Mathf.Min(contentTop, bottom);
        _layoutMaxBottom = bottom;
    }

    private static float ResolveContentEdgeLocal(Control host, bool bottom)
    {
        var contentRoot = FindScreenContentRoot(host);
        float offsetY = OffsetYWithin(host, contentRoot);
        // Gives the content root's top (0) or bottom (its height) in host coordinates. For
        // example, a host at y 120 inside a root 960 tall gives a top of -120 and a bottom of 840.
        return (bottom ? contentRoot.Size.Y : 0f) - offsetY;
    }

    private static float OffsetYWithin(Control host, Control root)
    {
        float offsetY = 0f;
        // Sums Position.Y from the host up to, but not including, the root, ignoring scale. If the
        // root is never met, it sums the whole chain of Control parents.
        for (Control? node = host; node != null && node != root; node = node.GetParent() as Control)
            offsetY += node.Position.Y;
        return offsetY;
    }

    private static Control FindScreenContentRoot(Control host)
    {
        var node = host;
        // Returns the child directly under the nearest MarginContainer ancestor, or the topmost
        // Control ancestor when there is none.
        while (node.GetParent() is Control parent)
        {
            if (parent is MarginContainer)
                return node;
            node = parent;
        }

        return node;
    }

    /// <summary>
    /// Cell/icon/button metrics follow the live portrait RULE through
    /// <see cref="PortraitUi.ContentScale"/> (landscape stays at 960×540 defaults).
    /// </summary>
    private void ApplyOrientationMetrics(bool portrait)
    {
        // Portrait scale is at least 1.5. With ContentScale 2, the cell is 104, the icon 96 and
        // take-all 88. In landscape they are 52, 48 and 56, because the take-all height never
        // drops below 56.
        float ps = portrait ? Mathf.Max(1.5f, PortraitUi.ContentScale) : 1f;
        _cellSize = Mathf.Round(52f * ps);
        _iconSize = Mathf.Round(48f * ps);
        _takeAllHeight = Mathf.Max(56f, Mathf.Round(TakeAllHeight * ps));

        // Guards against calls made before _Ready has created the button.
        if (GodotObject.IsInstanceValid(_takeAllButton))
        {
            _takeAllButton.ButtonHeight = _takeAllHeight;
            _takeAllButton.FontSize = portrait ? PortraitUi.Font(16) : 16;
            // In portrait the button stretches across the panel width; in landscape it stays
            // centered at its own size.
            _takeAllButton.SizeFlagsHorizontal =
                portrait ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter;
        }

        foreach (var icon in _iconsList)
        {
            if (GodotObject.IsInstanceValid(icon))
                icon.ApplyMetrics(_cellSize, _iconSize);
        }
    }

    public void Refresh(LocationGround ground)
    {
        if (!IsNodeReady())
            return;

        // The hint is closed before the icons are freed, because _hintSourceIcon may point at one
        // of them.
        HideHint();
        ClearIcons();
        string playerName = GameSession.Instance.World.Player.Name;
        foreach (var entry in ground.Entries)
        {
            var icon = new GroundEntryIcon();
            // Metrics are applied before the icon is added to the grid, so it enters the layout at
            // its final size.
            icon.ApplyMetrics(_cellSize, _iconSize);
            _grid.AddChild(icon);
            icon.Bind(entry, playerName);
            // These handlers are detached again in ClearIcons.
            icon.HintRequested += OnIconHintRequested;
            icon.PickUpRequested += OnPickUpRequested;
            _iconsList.Add(icon);
        }

        // Refresh is where the take-all button is re-enabled after OnTakeAllPressed disabled it.
        _takeAllButton.Disabled = !ground.HasEntries;
        ScheduleGridLayout();
    }

    /// <summary>
    /// Another session changed an item's modifier — update any live ground
    /// icons and their hint cards.
    /// </summary>
    public void OnItemVisualChanged(uint itemId, int modif)
    {
        // Every icon gets the change and decides for itself whether it matches.
        foreach (var icon in _iconsList)
            icon.OnItemVisualChanged(itemId, modif);

        // Refresh open hint card if it belongs to this entry.
        if (_hintSourceIcon != null &&
            _hintPanel != null && _hintPanel.Visible &&
            _hintSourceIcon.EntryMatches(itemId, modif))
        {
            // Rebuilding the hint re-reads item data, so the open card reflects the new modifier.
            ShowItemHint(_hintSourceIcon);
        }
    }

    public new void Show()
    {
        Visible = true;
        ShowBehindParent = false;
        SetPanelInputEnabled(true);
        // MoveToFront draws the panel above its siblings, and the relayout picks up any size
        // changes made while it was hidden.
        MoveToFront();
        ScheduleGridLayout();
    }

    public new void Hide()
    {
        HideHint();
        Visible = false;
        SetPanelInputEnabled(false);
    }

    private void SetPanelInputEnabled(bool enabled)
    {
        // While disabled, the panel and overlay let clicks pass through. The root and scroll
        // always ignore the mouse, so events reach the overlay, icons and button directly.
        MouseFilter = enabled ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        _overlay.MouseFilter = enabled ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        _root.MouseFilter = MouseFilterEnum.Ignore;
        _scroll.MouseFilter = MouseFilterEnum.Ignore;
        _takeAllButton.MouseFilter = enabled ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    private void ScheduleGridLayout()
    {
        // Deferred to the end of the frame so containers have settled their sizes before they are
        // measured.
        Callable.From(ApplyGridLayoutAfterFrame).CallDeferred();
    }

    private void ApplyGridLayoutAfterFrame()
    {
        // By the time the deferred call runs, the panel may have been freed or hidden.
        if (!GodotObject.IsInstanceValid(this) || !IsNodeReady() || !Visible)
            return;

        UpdateGridLayout();
    }

    private float RowBlockHeight(int rowCount)
    {
        // Cells plus the gaps between them; for example, 3 rows of 52 give 156 + 2 × 6 = 168, and
        // 0 rows give 0.
        return rowCount * _cellSize + Mathf.Max(0, rowCount - 1) * GridVSeparation;
    }

    /// <summary>Height of everything outside the dock area within the panel.</summary>
    private float ChromeHeight()
    {
        // Counts a single separation, for the one gap between the scroll area and the take-all
        // button.
        return ContentPadding * 2f
             + _takeAllHeight
             + _root.GetThemeConstant("separation");
    }

    private float GetAvailableViewportHeight(float idealViewportHeight)
    {
        float chrome = ChromeHeight();
        float maxViewport = _layoutMaxBottom - _layoutTop - chrome;
        // If the band cannot even hold the chrome, the ideal height is returned uncapped and the
        // panel is later clamped at _layoutTop.
        if (maxViewport <= 0f)
            return idealViewportHeight;
        return Mathf.Min(idealViewportHeight, maxViewport);
    }

    private float ResolveInnerWidth()
    {
        // Prefers the real size, then the width stored by LayoutAboveButton, then the width
        // implied by the offsets.
        float innerWidth = Size.X - ContentPadding * 2f;
        if (innerWidth > 0f)
            return innerWidth;
        if (_layoutInnerWidth > 0f)
            return _layoutInnerWidth;
        float resolved = OffsetRight - OffsetLeft - ContentPadding * 2f;
        return Mathf.Max(0f, resolved);
    }

    private void UpdateGridLayout()
    {
        float innerWidth = ResolveInnerWidth();
        if (innerWidth <= 0f)
            return;

        // Adding one separation to the width counts n cells with n-1 gaps; for example, (344 + 6)
        // / (52 + 6) = 6.03 gives 6 columns.
        int fit = (int)((innerWidth + GridHSeparation) / (_cellSize + GridHSeparation));
        _grid.Columns = Mathf.Clamp(Mathf.Max(1, fit), 1, MaxColumns);

        int count = _iconsList.Count;
        if (count == 0)
        {
            _grid.CustomMinimumSize = Vector2.Zero;
            _scroll.CustomMinimumSize = Vector2.Zero;
            ApplyScrollMode(false);
            ApplyPanelHeight(RowBlockHeight(0));
            return;
        }

        // Rounds up; for example, 13 icons in 6 columns give 3 rows.
        int rowCount = (count + _grid.Columns - 1) / _grid.Columns;
        int cappedRowCount = Mathf.Min(rowCount, MaxVisibleRows);
        float contentHeight = RowBlockHeight(rowCount);
        float idealViewportHeight = RowBlockHeight(cappedRowCount);
        float viewportHeight = GetAvailableViewportHeight(idealViewportHeight);
        if (viewportHeight <= 0f)
            viewportHeight = idealViewportHeight;
        // The 0.5 tolerance stops float rounding from turning on scrolling when content and
        // viewport are the same height.
        bool needsScroll = contentHeight > viewportHeight + 0.5f;

        // The grid's minimum size holds the full content height, so the scroll container has rows
        // beyond its viewport to move through.
        _grid.CustomMinimumSize = new Vector2(innerWidth, contentHeight);
        _scroll.CustomMinimumSize = new Vector2(0f, viewportHeight);
        ApplyScrollMode(needsScroll);
        ApplyPanelHeight(viewportHeight);
    }

    /// <summary>
    /// Wheel-scroll only after seven+ rows; rows 1–6 never scroll.
    /// <see cref="DragPanScroll.PanOverChildContent"/> enables wheel → vertical
    /// scroll in overflow mode even when the pointer is over the grid/icons.
    /// </summary>
    private void ApplyScrollMode(bool scrollEnabled)
    {
        _scroll.PanOverChildContent = scrollEnabled;
        _scroll.VerticalScrollMode = scrollEnabled
            ? ScrollContainer.ScrollMode.ShowNever
            : ScrollContainer.ScrollMode.Disabled;
        // Resets the offset so an earlier scroll position cannot hide rows once scrolling is off.
        if (!scrollEnabled)
            _scroll.ScrollVertical = 0;
    }

    private void ApplyPanelHeight(float viewportHeight)
    {
        // An empty band means LayoutAboveButton has not run, so there is nothing to size against.
        if (_layoutMaxBottom <= _layoutTop)
            return;

        float panelHeight = ChromeHeight() + viewportHeight;
        if (_openUpward)
        {
            OffsetBottom = _layoutMaxBottom;
            // Only the top moves; for example, with bottom 800, band top 100 and panel height 300,
            // the top becomes 500, and it never rises above _layoutTop.
            OffsetTop = Mathf.Max(_layoutTop, _layoutMaxBottom - panelHeight);
        }
        else
        {
            OffsetTop = _layoutTop;
            OffsetBottom = Mathf.Min(_layoutTop + panelHeight, _layoutMaxBottom);
        }
    }

    private void OnIconHintRequested(GroundEntry entry, GroundEntryIcon icon)
    {
        ShowItemHint(icon);
    }

    private void ShowItemHint(GroundEntryIcon icon)
    {
        var doc = BuildHintDocument(icon.Entry);
        // An entry with nothing to show closes any open card instead of showing an empty one.
        if (doc.Pieces.Count == 0)
        {
            HideHint();
            return;
        }

        _hintSourceIcon = icon;
        _hintCard!.Apply(doc);
        _hintPanel!.Visible = true;
        // Positioning is deferred so the card has resized to the new document before its size is
        // read.
        Callable.From(() => PositionItemHint(icon)).CallDeferred();
    }

    private void PositionItemHint(GroundEntryIcon icon)
    {
        if (_hintPanel == null || _hintCard == null || !_hintPanel.Visible || !GodotObject.IsInstanceValid(icon))
            return;

        var size = _hintCard.Size;
        // The panel is sized to the card, because the panel's empty style adds no margin of its
        // own.
        _hintPanel.CustomMinimumSize = size;
        _hintPanel.Size = size;

        var slotRect = icon.GetGlobalRect();
        _hintPanel.GlobalPosition = FindHintPosition(slotRect, size, GetGlobalHintBounds());
    }

    private Rect2 GetGlobalHintBounds()
    {
        var viewport = GetViewportRect();
        return new Rect2(
            new Vector2(HintBoundsInset, HintBoundsInset),
            viewport.Size - new Vector2(HintBoundsInset * 2f, HintBoundsInset * 2f));
    }

    private static Vector2 FindHintPosition(Rect2 slotRect, Vector2 hintSize, Rect2 bounds)
    {
        // Tries right, below, left and above the slot, then centered below and centered above.
        // Each position is clamped into bounds, and the first one that does not cover the slot
        // wins.
        var candidates = new (float X, float Y)[]
        {
            // Try the side beside the item first.
            (slotRect.End.X + ItemHintGap, slotRect.Position.Y),
            (slotRect.Position.X, slotRect.End.Y + ItemHintGap),
            (slotRect.Position.X - hintSize.X - ItemHintGap, slotRect.Position.Y),
            (slotRect.Position.X, slotRect.Position.Y - hintSize.Y - ItemHintGap),
            ((bounds.Size.X - hintSize.X) * 0.5f + bounds.Position.X,
                slotRect.End.Y + ItemHintGap),
            ((bounds.Size.X - hintSize.X) * 0.5f + bounds.Position.X,
                slotRect.Position.Y - hintSize.Y - ItemHintGap),
        };

        foreach (var candidate in candidates)
        {
            var pos = ClampHintPosition(
                new Vector2(candidate.X, candidate.Y),
                hintSize,
                bounds);
            if (!RectsOverlap(new Rect2(pos, hintSize), slotRect))
                return pos;
        }

        // If no candidate works, the card goes below the slot, or above it if below would pass the
        // bottom of bounds, aligned with the slot's left edge.
        float fallbackY = slotRect.End.Y + ItemHintGap;
        if (fallbackY + hintSize.Y > bounds.End.Y)
            fallbackY = slotRect.Position.Y - hintSize.Y - ItemHintGap;
        return ClampHintPosition(
            new Vector2(
                SafeClamp(slotRect.Position.X, bounds.Position.X, bounds.End.X - hintSize.X),
                fallbackY),
            hintSize,
            bounds);
    }

    private static float SafeClamp(float value, float min, float max)
    {
        // When the hint is larger than bounds, min exceeds max, and the hint is pinned to the left
        // or top edge instead of clamping over an inverted range.
        return min > max ? min : Mathf.Clamp(value, min, max);
    }

    private static Vector2 ClampHintPosition(Vector2 pos, Vector2 hintSize, Rect2 bounds)
    {
        pos.X = SafeClamp(pos.X, bounds.Position.X, bounds.End.X - hintSize.X);
        pos.Y = SafeClamp(pos.Y, bounds.Position.Y, bounds.End.Y - hintSize.Y);
        return pos;
    }

    private static bool RectsOverlap(Rect2 a, Rect2 b)
    {
        // Strict comparisons mean rects that only share an edge do not count as overlapping.
        return a.Position.X < b.End.X && a.End.X > b.Position.X &&
               a.Position.Y < b.End.Y && a.End.Y > b.Position.Y;
    }

    /// <summary>True while the item hint card is showing.</summary>
    public bool IsHintVisible =>
        _hintPanel != null && GodotObject.IsInstanceValid(_hintPanel) && _hintPanel.Visible;

    /// <summary>
    /// 返回键 / 右键优先关提示框；无提示时返回 false（关闭整个 UI）。
    /// </summary>
    public bool TryDismissHint()
    {
        // Returns false when no card is open, so the caller can handle the back action itself.
        if (!IsHintVisible)
            return false;
        HideHint();
        return true;
    }

    private void HideHint()
    {
        // Clearing the source stops OnItemVisualChanged from reopening a card that was closed.
        _hintSourceIcon = null;
        if (_hintPanel != null && GodotObject.IsInstanceValid(_hintPanel))
            _hintPanel.Visible = false;
    }

    private static HintDocument BuildHintDocument(GroundEntry entry)
    {
        // Corpses show only their caption; other entries are looked up by id and modifier, and an
        // unknown item gets a single centered line.
        if (entry.IsCorpse)
            return HintText.Plain(entry.Caption, false);

        var session = GameSession.Instance;
        if (session.World.Items.TryGet((uint)entry.Id, entry.Modif, out var item))
            return ItemHintComposer.Build(item, entry.Modif, entry.Durability);

        var doc = new HintDocument();
        doc.AddText(GameLocale.Tr("GROUND_ITEM_UNKNOWN"), HintPalette.Secondary, 16, false, false,
            HintAlign.Center, 0f);
        doc.Seal();
        return doc;
    }

    private void OnTakeAllPressed()
    {
        var session = GameSession.Instance;
        // Checks the session's ground state rather than the icons, which can lag until the next
        // Refresh.
        if (!session.World.LocationGround.HasEntries)
            return;

        // Disabled until the next Refresh, so repeated presses do not send extra requests.
        _takeAllButton.Disabled = true;
        session.ConnectDialog.PickUpAllGround();
    }

    private void ClearIcons()
    {
        foreach (var icon in _iconsList)
        {
            // Handlers are detached before QueueFree, because a freed node stays alive until the
            // end of the frame.
            icon.HintRequested -= OnIconHintRequested;
            icon.PickUpRequested -= OnPickUpRequested;
            icon.QueueFree();
        }
        _iconsList.Clear();
    }

    private void OnPickUpRequested(GroundEntry entry)
    {
        // Closes the card before the request, since the entry's icon is expected to go away on the
        // next Refresh.
        HideHint();
        GameSession.Instance.ConnectDialog.PickUpGroundEntry(
            entry.Id,
            entry.Modif,
            entry.Durability);
    }
}
