/*
 * Builds and sizes the header band shown above the action menu, in one of three modes: hidden, a
 * title/subtitle text column, or a hint card. _Ready builds the node tree once: panel, then
 * margin, then the text column and the card as siblings, plus a scroll container that is attached
 * only while content is too tall. Apply picks the mode, measures natural height, compares it with
 * the optional cap, moves the content under the margin or into the scroll, then writes the band
 * size. TryRefineBandHeight can be called after layout to re-measure the text and report whether
 * the band changed.
 */
using BeldeVex.Scenes.Radial;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes.ContextMenu;

/// <summary>
/// Header band of the action menu. Plain title/subtitle, or a
/// <see cref="HintCard"/> inside a <see cref="RadialHintScroll"/> when the header carries a hint card.
/// </summary>
public partial class ActionMenuHeaderPanel : Control
{
    private PanelContainer _panel = null!;
    private MarginContainer _margin = null!;
    /// <summary>
    /// Created in _Ready but not parented there; it joins _margin only while content overflows the
    /// cap and is removed again by the plain mount methods.
    /// </summary>
    private RadialHintScroll _contentScroll = null!;
    private VBoxContainer _contentColumn = null!;
    private Label _titleLabel = null!;
    private Label _subtitleLabel = null!;
    private HintCard _hintCard = null!;
    /// <summary>
    /// Both styleboxes are built once and swapped in as the panel override, so switching between
    /// text and card mode allocates nothing.
    /// </summary>
    private StyleBoxFlat _textHeaderStyle = null!;
    private StyleBoxEmpty _cardHeaderStyle = null!;

    /// <summary>Measured natural height (no scroll cap applied).</summary>
    public float NaturalContentHeight { get; private set; }

    /// <summary>Band height after capping (content + padding).</summary>
    public float BandHeight { get; private set; }

    /// <summary>
    /// Every field used by Apply and TryRefineBandHeight is assigned here, so those methods must
    /// not run before _Ready.
    /// </summary>
    public override void _Ready()
    {
        // Starts non-interactive; ApplyHintInputCapture switches this and the panel to Stop only
        // while the content scrolls.
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;

        _panel = new PanelContainer
        {
            Name = "HeaderPanel",
            ClipContents = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            CustomMinimumSize = Vector2.Zero,
        };
        _panel.MouseFilter = MouseFilterEnum.Ignore;
        _textHeaderStyle = CreateHeaderStyle();
        _cardHeaderStyle = new StyleBoxEmpty();
        _panel.AddThemeStyleboxOverride("panel", _textHeaderStyle);
        AddChild(_panel);

        _margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        // These initial margins match text mode; ShowHintCard sets them to zero and ShowTextChrome
        // restores them.
        _margin.AddThemeConstantOverride("margin_left", ActionMenuTheme.HeaderPaddingH);
        _margin.AddThemeConstantOverride("margin_right", ActionMenuTheme.HeaderPaddingH);
        _margin.AddThemeConstantOverride("margin_top", ActionMenuTheme.HeaderPaddingV);
        _margin.AddThemeConstantOverride("margin_bottom", ActionMenuTheme.HeaderPaddingV);
        _margin.MouseFilter = MouseFilterEnum.Ignore;
        _panel.AddChild(_margin);

        // Horizontal scrolling is disabled and clipping is on, so only vertical overflow beyond
        // the cap can scroll.
        _contentScroll = new RadialHintScroll
        {
            Name = "ContentScroll",
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            ClipContents = true,
        };

        _contentColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        // This separation must stay equal to the value added between labels in
        // MeasureNaturalContentHeight, or the estimated and laid-out heights drift apart.
        _contentColumn.AddThemeConstantOverride("separation", ActionMenuTheme.HeaderLineSeparation);
        _contentColumn.MouseFilter = MouseFilterEnum.Ignore;

        _titleLabel = CreateTitleLabel();
        _subtitleLabel = CreateSubtitleLabel();
        _contentColumn.AddChild(_titleLabel);
        _contentColumn.AddChild(_subtitleLabel);

        // The column and the card share _margin as parent; the mode methods keep only one of them
        // visible.
        _hintCard = new HintCard { Visible = false };
        _margin.AddChild(_contentColumn);
        _margin.AddChild(_hintCard);
    }

    /// <summary>
    /// contentWidth is the full band width; a null maxScrollHeight means no cap, so the band always
    /// grows to the content.
    /// </summary>
    public void Apply(RadialMenuHeader? header, float contentWidth, float? maxScrollHeight = null)
    {
        // A null or empty header hides the band and zeroes both heights, so callers reserve no
        // space for it.
        if (header is not { IsEmpty: false } h)
        {
            _hintCard.Visible = false;
            Visible = false;
            NaturalContentHeight = 0f;
            BandHeight = 0f;
            return;
        }

        // A card takes precedence: Title and Subtitle are ignored whenever Card is set.
        if (h.Card is { } document)
        {
            ShowHintCard(document, contentWidth, maxScrollHeight);
            return;
        }

        ShowTextChrome();

        // Worked example: contentWidth 300 with HeaderPaddingH 12 gives 300 - 24 = 276; the floor
        // of 1 keeps the wrap width positive for very narrow bands.
        var textWidth = Mathf.Max(1f, contentWidth - ActionMenuTheme.HeaderPaddingH * 2f);

        _titleLabel.Text = h.Title ?? "";
        // A null or whitespace-only title hides the label, and the else branch clears its minimum
        // size so a previous header's height is not counted by MeasureNaturalContentHeight.
        _titleLabel.Visible = !string.IsNullOrWhiteSpace(h.Title);
        if (_titleLabel.Visible)
        {
            _titleLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            ActionMenuTypography.ApplyWrappedSize(_titleLabel, textWidth);
        }
        else
        {
            _titleLabel.CustomMinimumSize = Vector2.Zero;
        }

        _subtitleLabel.Text = h.Subtitle ?? "";
        _subtitleLabel.Visible = !string.IsNullOrWhiteSpace(h.Subtitle);
        if (_subtitleLabel.Visible)
        {
            // Alignment can differ between calls, so ApplyLabel is reapplied with it; scrollable
            // subtitles are left-aligned, others centered.
            var subAlign = h.ScrollableSubtitle ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            _subtitleLabel.HorizontalAlignment = subAlign;
            ActionMenuTypography.ApplyLabel(
                _subtitleLabel,
                ActionMenuTheme.HeaderSubtitleFontSize,
                ActionMenuTheme.SubLabelColor,
                subAlign);
            _subtitleLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _subtitleLabel.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
            ActionMenuTypography.ApplyWrappedSize(_subtitleLabel, textWidth);
        }
        else
        {
            _subtitleLabel.CustomMinimumSize = Vector2.Zero;
        }

        // Layout-based heights are only available inside the tree; otherwise the ApplyWrappedSize
        // values stand until TryRefineBandHeight runs.
        if (IsInsideTree())
            RemeasureLabelsFromLayout(textWidth);

        NaturalContentHeight = MeasureNaturalContentHeight(
            _titleLabel.Visible,
            _subtitleLabel.Visible);

        // The 0.5 margin absorbs rounding: with a cap of 120, a natural height of 120.4 stays
        // plain, while 121 becomes scrollable with contentH = 120.
        var scrollable = maxScrollHeight.HasValue && NaturalContentHeight > maxScrollHeight.Value + 0.5f;
        var contentH = scrollable
            ? maxScrollHeight!.Value
            : NaturalContentHeight;

        _panel.ClipContents = scrollable;

        if (scrollable)
            MountScrollableContent(textWidth, contentH);
        else
            MountPlainContent(textWidth);

        ApplyHintInputCapture(scrollable);

        Visible = true;
        // Worked example: HeaderPaddingV 8 and contentH 40 give ceil(16 + 40) = 56; Max(1) keeps
        // at least one pixel of content above the padding.
        BandHeight = Mathf.Ceil(
            ActionMenuTheme.HeaderPaddingV * 2f
            + Mathf.Max(1f, contentH));

        ApplyBandSize(contentWidth, BandHeight);
    }

    /// <summary>
    /// Card mode uses the empty stylebox and zero margins, so BandHeight here has no padding added,
    /// unlike the text path.
    /// </summary>
    private void ShowHintCard(HintDocument document, float contentWidth, float? maxScrollHeight)
    {
        _titleLabel.Visible = false;
        _subtitleLabel.Visible = false;
        _contentColumn.Visible = false;

        _panel.AddThemeStyleboxOverride("panel", _cardHeaderStyle);
        SetMargins(0, 0, 0, 0);

        // In portrait the width is divided by the content scale, so 300 at scale 1.5 gives 200;
        // the 0.01 floor prevents division by zero. The passed document's FixedOuterWidth is
        // overwritten when unset or wider than this.
        var innerWidth = contentWidth / Mathf.Max(PortraitUi.IsPortrait ? PortraitUi.ContentScale : 1f, 0.01f);
        if (document.FixedOuterWidth <= 0f || document.FixedOuterWidth > innerWidth)
            document.FixedOuterWidth = innerWidth;

        _hintCard.Apply(document);
        _hintCard.Visible = true;

        var hintH = _hintCard.Size.Y;
        NaturalContentHeight = hintH;
        var scrollable = maxScrollHeight.HasValue && hintH > maxScrollHeight.Value + 0.5f;
        // Same 0.5 tolerance as the text path; when scrollable, the band is clamped to the cap and
        // the card keeps its full height inside the scroll.
        var bandH = scrollable ? maxScrollHeight!.Value : hintH;

        _panel.ClipContents = scrollable;

        if (scrollable)
            MountCardInScroll(contentWidth, bandH);
        else
            MountCardPlain(contentWidth);

        ApplyHintInputCapture(scrollable);

        Visible = true;
        BandHeight = Mathf.Ceil(Mathf.Max(1f, bandH));

        ApplyBandSize(contentWidth, BandHeight);
    }

    /// <summary>
    /// Undoes ShowHintCard's stylebox and zero margins before the labels are filled.
    /// </summary>
    private void ShowTextChrome()
    {
        _hintCard.Visible = false;
        _contentColumn.Visible = true;
        _panel.AddThemeStyleboxOverride("panel", _textHeaderStyle);
        SetMargins(
            ActionMenuTheme.HeaderPaddingH,
            ActionMenuTheme.HeaderPaddingH,
            ActionMenuTheme.HeaderPaddingV,
            ActionMenuTheme.HeaderPaddingV);
    }

    private void SetMargins(int left, int right, int top, int bottom)
    {
        _margin.AddThemeConstantOverride("margin_left", left);
        _margin.AddThemeConstantOverride("margin_right", right);
        _margin.AddThemeConstantOverride("margin_top", top);
        _margin.AddThemeConstantOverride("margin_bottom", bottom);
    }

    /// <summary>
    /// Detaching the scroll means it takes no layout space; the card's width is fixed while its
    /// current height is kept.
    /// </summary>
    private void MountCardPlain(float width)
    {
        if (_contentScroll.GetParent() == _margin)
            _margin.RemoveChild(_contentScroll);

        ReparentNode(_hintCard, _margin);
        _contentScroll.Visible = false;
        _hintCard.CustomMinimumSize = new Vector2(width, _hintCard.Size.Y);
        _hintCard.Size = _hintCard.CustomMinimumSize;
    }

    /// <summary>
    /// The card moves into the scroll before the scroll is attached; the scroll is sized to the cap
    /// while the card keeps its full height, which is what makes it overflow and scroll.
    /// </summary>
    private void MountCardInScroll(float width, float scrollHeight)
    {
        ReparentNode(_hintCard, _contentScroll);
        if (_contentScroll.GetParent() != _margin)
            _margin.AddChild(_contentScroll);
        _contentScroll.Visible = true;
        _contentScroll.CustomMinimumSize = new Vector2(width, scrollHeight);
        _contentScroll.Size = _contentScroll.CustomMinimumSize;
        _contentScroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
        _hintCard.CustomMinimumSize = new Vector2(width, _hintCard.Size.Y);
    }

    /// <summary>
    /// Returns early when already under newParent; otherwise the node is detached first, since
    /// Godot rejects AddChild on a node that still has a parent.
    /// </summary>
    private void ReparentNode(Node node, Node newParent)
    {
        if (node.GetParent() == newParent)
            return;
        node.GetParent()?.RemoveChild(node);
        newParent.AddChild(node);
    }

    /// <summary>
    /// Re-measures the text band from the current layout.
    /// Returns true when <see cref="BandHeight"/> changed.
    /// </summary>
    public bool TryRefineBandHeight(float contentWidth, float? maxScrollHeight)
    {
        // Only a visible text band in the tree is refined; card mode and hidden bands report no
        // change.
        if (!Visible || !IsInsideTree() || _hintCard.Visible)
            return false;

        // A scrollable band is already clamped to the cap, so re-measuring could not change it.
        var scrollable = maxScrollHeight.HasValue
                         && NaturalContentHeight > maxScrollHeight.Value + 0.5f;
        if (scrollable)
            return false;

        var textWidth = Mathf.Max(1f, contentWidth - ActionMenuTheme.HeaderPaddingH * 2f);
        var previousBand = BandHeight;

        RemeasureLabelsFromLayout(textWidth);

        // Takes the larger of the label estimate and the column's combined minimum, e.g. 38
        // against 41 gives 41, so the band never shrinks below the label estimate.
        var measured = Mathf.Ceil(_contentColumn.GetCombinedMinimumSize().Y);
        NaturalContentHeight = Mathf.Max(
            MeasureNaturalContentHeight(_titleLabel.Visible, _subtitleLabel.Visible),
            measured);
        BandHeight = Mathf.Ceil(
            ActionMenuTheme.HeaderPaddingV * 2f
            + Mathf.Max(1f, NaturalContentHeight));
        ApplyBandSize(contentWidth, BandHeight);

        // Returns true only for changes over half a pixel, so callers redo layout only on a real
        // change.
        return Mathf.Abs(BandHeight - previousBand) > 0.5f;
    }

    private void RemeasureLabelsFromLayout(float textWidth)
    {
        if (_titleLabel.Visible)
            ActionMenuTypography.SyncLabelHeightFromLayout(_titleLabel, textWidth);
        if (_subtitleLabel.Visible)
            ActionMenuTypography.SyncLabelHeightFromLayout(_subtitleLabel, textWidth);
        // ResetSize lets the column shrink to its new minimum instead of keeping a stale larger
        // size.
        _contentColumn.ResetSize();
    }

    /// <summary>
    /// Sums visible label minimum heights, adding the separation only when both are visible: 22 + 4
    /// + 18 = 44; with neither visible the result is 0.
    /// </summary>
    private float MeasureNaturalContentHeight(bool titleVisible, bool subtitleVisible)
    {
        var sep = ActionMenuTheme.HeaderLineSeparation;
        var contentH = 0f;
        var any = false;
        if (titleVisible)
        {
            contentH += _titleLabel.CustomMinimumSize.Y;
            any = true;
        }

        if (subtitleVisible)
        {
            if (any)
                contentH += sep;
            contentH += _subtitleLabel.CustomMinimumSize.Y;
        }

        return Mathf.Ceil(contentH);
    }

    /// <summary>
    /// Minimum size and current size are set on both this control and the panel, so parent
    /// containers and immediate Size reads agree.
    /// </summary>
    private void ApplyBandSize(float contentWidth, float bandH)
    {
        var bandSize = new Vector2(contentWidth, bandH);
        CustomMinimumSize = bandSize;
        Size = bandSize;
        _panel.CustomMinimumSize = bandSize;
        _panel.Size = bandSize;
    }

    private void MountPlainContent(float textWidth)
    {
        if (_contentScroll.GetParent() == _margin)
            _margin.RemoveChild(_contentScroll);

        ReparentContentColumn(_margin);
        _contentScroll.Visible = false;
        _contentColumn.Visible = true;
        // Width is pinned to the wrap width and height left at 0 so the column grows to fit its
        // labels.
        _contentColumn.CustomMinimumSize = new Vector2(textWidth, 0f);
        _contentColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
    }

    private void MountScrollableContent(float textWidth, float scrollHeight)
    {
        ReparentContentColumn(_contentScroll);
        if (_contentScroll.GetParent() != _margin)
            _margin.AddChild(_contentScroll);
        _contentScroll.Visible = true;
        _contentScroll.CustomMinimumSize = new Vector2(textWidth, scrollHeight);
        _contentScroll.Size = _contentScroll.CustomMinimumSize;
        _contentScroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
        _contentColumn.CustomMinimumSize = new Vector2(textWidth, 0f);
        _contentColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
    }

    private void ReparentContentColumn(Node newParent)
    {
        if (_contentColumn.GetParent() == newParent)
            return;

        _contentColumn.GetParent()?.RemoveChild(_contentColumn);
        newParent.AddChild(_contentColumn);
    }

    public bool BlocksDismissAt(Vector2 canvasGlobal)
    {
        // Counts any point inside the visible band, even while the mouse filter is Ignore.
        return Visible && GetGlobalRect().HasPoint(canvasGlobal);
    }

    private void ApplyHintInputCapture(bool scrollable)
    {
        // Stop while scrolling so wheel and drag events reach the scroll; Ignore otherwise lets
        // events pass to controls beneath.
        var filter = scrollable ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        MouseFilter = filter;
        _panel.MouseFilter = filter;
        _contentScroll.MouseFilter = scrollable ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    private static Label CreateTitleLabel()
    {
        // Created with ellipsis trimming and centered; Apply later enables smart word wrapping on
        // a visible title.
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        ActionMenuTypography.ApplyTitleLabel(
            label,
            ActionMenuTheme.HeaderTitleFontSize,
            ActionMenuTheme.LabelColor,
            HorizontalAlignment.Center);
        return label;
    }

    private static Label CreateSubtitleLabel()
    {
        // Apply later changes alignment and switches trimming off for a visible subtitle.
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        ActionMenuTypography.ApplyLabel(
            label,
            ActionMenuTheme.HeaderSubtitleFontSize,
            ActionMenuTheme.SubLabelColor,
            HorizontalAlignment.Left);
        return label;
    }

    private static StyleBoxFlat CreateHeaderStyle()
    {
        // Content margins are zero because padding comes from _margin; the one-pixel bottom border
        // separates the header from the menu.
        return new StyleBoxFlat
        {
            BgColor = new Color(0.14f, 0.15f, 0.19f, 0.98f),
            BorderColor = ActionMenuTheme.SeparatorColor,
            BorderWidthBottom = 1,
            ContentMarginLeft = 0f,
            ContentMarginRight = 0f,
            ContentMarginTop = 0f,
            ContentMarginBottom = 0f,
        };
    }
}
