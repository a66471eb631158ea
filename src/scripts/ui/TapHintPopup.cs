/*
 * Shows a floating hint card beside a control, around a pointer point, or pinned below a
 * rectangle, and keeps it inside the viewport. Each public Show method records the anchor mode in
 * the fields, then PresentDocument loads the document into the shared HintCard, sets visibility
 * and defers PositionHint. PositionHint reads the card size and either calls PinBelow or builds an
 * anchor rectangle and lets FindHintPosition try sides that do not cover it. HideHint clears the
 * anchor state and the stored size.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 非 Godot Tooltip：鼠标悬停规避光标，触屏 egui sign 式浮层定位。
/// </summary>
public partial class TapHintPopup : PanelContainer
{
    /// <summary>
    /// Spacing between the anchor and the card for every side FindHintPosition tries, and the
    /// default gap for ShowAt.
    /// </summary>
    private const float HintGap = 8f;
    /// <summary>
    /// Margin kept from the viewport edges on the FindHintPosition path; PinBelow clamps to the
    /// full viewport rectangle instead.
    /// </summary>
    private const float BoundsInset = 8f;
    private const float HintMinWidth = 220f;
    /// <summary>
    /// Side of the square built around a point anchor, so the anchor has a nonzero size and the
    /// card is placed beside the touch rather than on it.
    /// </summary>
    private const float TapAnchorSize = 32f;

    private HintCard? _card;
    private Control? _anchor;
    /// <summary>
    /// Set only in point mode; ResolveAnchorRect checks it before _anchor.
    /// </summary>
    private Vector2? _anchorGlobalPoint;
    private bool _hasDocument;
    /// <summary>
    /// Selects the PinBelow path; _belowAnchor and _belowGap are read only when this is true.
    /// </summary>
    private bool _pinBelow;
    private Rect2 _belowAnchor;
    private float _belowGap;

    /// <summary>
    /// False before _Ready, even though Visible defaults to true on a new node.
    /// </summary>
    public bool IsHintVisible => IsNodeReady() && Visible;

    public override void _Ready()
    {
        Visible = false;
        // Makes GlobalPosition independent of the parent's layout.
        TopLevel = true;
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 500;
        // The panel draws nothing itself; all visuals come from the HintCard child.
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _card = new HintCard();
        AddChild(_card);
    }

    /// <summary>锚点在指定控件上方显示提示。</summary>
    public void ShowAt(Control anchor, string text, bool bbcode = false, bool below = false)
    {
        // Blank text or a freed anchor returns without changing the current state, so a hint
        // already showing stays as it is.
        if (!IsNodeReady() || string.IsNullOrWhiteSpace(text) || !GodotObject.IsInstanceValid(anchor))
            return;

        _anchor = anchor;
        _anchorGlobalPoint = null;
        _pinBelow = below;
        // Snapshot taken at call time; in pinned mode, later moves of the control are not
        // followed, while the other path re-reads the control's rect.
        _belowAnchor = anchor.GetGlobalRect();
        _belowGap = HintGap;
        PresentDocument(HintText.Plain(text));
    }

    /// <summary>锚点为指针命中点（InteractIndicator 等）。</summary>
    public void ShowAtGlobalPoint(Vector2 globalPoint, string text, bool bbcode = false)
    {
        if (!IsNodeReady() || string.IsNullOrWhiteSpace(text))
            return;

        _anchor = null;
        _anchorGlobalPoint = globalPoint;
        _pinBelow = false;
        PresentDocument(HintText.Plain(text));
    }

    public void ShowDocument(Control anchor, HintDocument document)
    {
        if (!IsNodeReady() || document.Pieces.Count == 0 || !GodotObject.IsInstanceValid(anchor))
            return;

        _anchor = anchor;
        _anchorGlobalPoint = null;
        _pinBelow = false;
        PresentDocument(document);
    }

    public void ShowDocumentAtGlobalPoint(Vector2 globalPoint, HintDocument document)
    {
        if (!IsNodeReady() || document.Pieces.Count == 0)
            return;

        _anchor = null;
        _anchorGlobalPoint = globalPoint;
        _pinBelow = false;
        PresentDocument(document);
    }

    /// <summary>锚点矩形下方显示，左边与锚点对齐；gapBelow 为与控件底边之间的间距。</summary>
    public void ShowBelowRect(Rect2 anchorGlobal, HintDocument document, float gapBelow)
    {
        if (!IsNodeReady() || document.Pieces.Count == 0)
            return;

        _anchor = null;
        _anchorGlobalPoint = null;
        _pinBelow = true;
        _belowAnchor = anchorGlobal;
        _belowGap = gapBelow;
        PresentDocument(document);
    }

    /// <summary>量测富文本块在 Container 布局下的最终尺寸（与运行时一致）。</summary>
    public Vector2 MeasureDocument(HintDocument document)
    {
        if (!IsNodeReady())
            return Vector2.Zero;

        // Loads the document into the same card that is on screen, replacing any hint content
        // shown, but leaves Visible unchanged.
        _card!.Apply(document);
        return _card.Size;
    }

    private void PresentDocument(HintDocument document)
    {
        if (!IsNodeReady())
            return;

        _card!.Apply(document);
        _hasDocument = document.Pieces.Count > 0;
        // An empty document hides the popup instead of showing an empty card.
        Visible = _hasDocument;
        // If HideHint runs before the deferred call, Visible is false and PositionHint returns at
        // once.
        Callable.From(PositionHint).CallDeferred();
    }

    private void PositionHint()
    {
        if (!IsNodeReady() || !Visible || !_hasDocument)
            return;

        Vector2 hintSize = _card!.Size;
        // Both are set so the panel matches the card, whether it grows or shrinks.
        CustomMinimumSize = hintSize;
        Size = hintSize;

        if (_pinBelow)
        {
            GlobalPosition = PinBelow(_belowAnchor, hintSize, _belowGap, GetViewportRect());
            return;
        }

        Rect2 anchorRect = ResolveAnchorRect();
        // A zero rect means the anchor control was freed or never set; the popup stays visible at
        // its previous position.
        if (anchorRect.Size == Vector2.Zero)
            return;

        GlobalPosition = FindHintPosition(
            anchorRect,
            hintSize,
            GetGlobalHintBounds());
    }

    private Rect2 GetGlobalHintBounds()
    {
        // The bounds always start at (8, 8); a 1280×720 viewport gives position (8, 8) and size
        // 1264×704.
        Rect2 vr = GetViewportRect();
        return new Rect2(
            new Vector2(BoundsInset, BoundsInset),
            vr.Size - new Vector2(BoundsInset * 2f, BoundsInset * 2f));
    }

    private void ResetLayout()
    {
        _hasDocument = false;
        CustomMinimumSize = Vector2.Zero;
        Size = Vector2.Zero;
    }

    private Rect2 ResolveAnchorRect()
    {
        if (_anchorGlobalPoint is { } p)
        {
            // A point at (100, 100) gives the rect (84, 84) with size 32×32.
            float hs = TapAnchorSize * 0.5f;
            return new Rect2(p - new Vector2(hs, hs), new Vector2(TapAnchorSize, TapAnchorSize));
        }

        return _anchor is not null && GodotObject.IsInstanceValid(_anchor)
            ? _anchor.GetGlobalRect()
            : default;
    }

    /// <summary>检视面板式下方弹窗：左边与锚点对齐，超出视口时平移保持可见。</summary>
    private static Vector2 PinBelow(Rect2 anchor, Vector2 hintSize, float gap, Rect2 screen)
    {
        // Right and bottom are clamped before left and top, so a card larger than the screen ends
        // up aligned to the left or top edge.
        Vector2 pos = new(
            anchor.Position.X,
            anchor.End.Y + gap);
        if (pos.X + hintSize.X > screen.End.X)
            pos.X = screen.End.X - hintSize.X;
        if (pos.Y + hintSize.Y > screen.End.Y)
            pos.Y = screen.End.Y - hintSize.Y;
        if (pos.X < screen.Position.X)
            pos.X = screen.Position.X;
        if (pos.Y < screen.Position.Y)
            pos.Y = screen.Position.Y;
        return pos;
    }

    private static Vector2 FindHintPosition(
        Rect2 anchorRect,
        Vector2 hintSize,
        Rect2 bounds)
    {
        (float X, float Y)[] candidates =
        [
            (anchorRect.End.X + HintGap, anchorRect.Position.Y),
            (anchorRect.Position.X, anchorRect.End.Y + HintGap),
            (anchorRect.Position.X - hintSize.X - HintGap, anchorRect.Position.Y),
            (anchorRect.Position.X, anchorRect.Position.Y - hintSize.Y - HintGap)
        ];

        // Sides are tried in the order right, below, left, above, each clamped first. With bounds
        // ending at x 1272, an anchor spanning x 1200–1250 and a card 220 wide, the right spot is
        // clamped to x 1052, which covers the anchor, so the below spot is tried next.
        foreach ((float x, float y) in candidates)
        {
            Vector2 pos = ClampHintPosition(new Vector2(x, y), hintSize, bounds);
            Rect2 hintRect = new(pos, hintSize);
            if (!RectsOverlap(hintRect, anchorRect))
                return pos;
        }

        // Used when every clamped side covers the anchor: below, flipped above if it would pass
        // the bottom bound, then clamped.
        float below = anchorRect.End.Y + HintGap;
        if (below + hintSize.Y > bounds.End.Y)
            below = anchorRect.Position.Y - hintSize.Y - HintGap;

        return ClampHintPosition(
            new Vector2(SafeClamp(anchorRect.Position.X, bounds.Position.X, bounds.End.X - hintSize.X), below),
            hintSize,
            bounds);
    }

    /// <summary>min > max 时 Mathf.Clamp 会报错（提示框比视口大）。</summary>
    private static float SafeClamp(float value, float min, float max)
    {
        // Written as a negation so that a NaN bound also returns min; the card then aligns to the
        // left or top bound.
        if (!(min <= max))
            return min;
        return Mathf.Clamp(value, min, max);
    }

    private static Vector2 ClampHintPosition(Vector2 pos, Vector2 hintSize, Rect2 bounds)
    {
        pos.X = SafeClamp(pos.X, bounds.Position.X, bounds.End.X - hintSize.X);
        pos.Y = SafeClamp(pos.Y, bounds.Position.Y, bounds.End.Y - hintSize.Y);
        return pos;
    }

    private static bool RectsOverlap(Rect2 a, Rect2 b)
    {
        // Strict comparisons mean rectangles that only share an edge do not count as overlapping.
        return a.Position.X < b.End.X && a.End.X > b.Position.X
            && a.Position.Y < b.End.Y && a.End.Y > b.Position.Y;
    }

    public void HideHint()
    {
        _anchor = null;
        _anchorGlobalPoint = null;
        _pinBelow = false;
        Visible = false;
        // Zeroes the stored size so the next placement starts from the card's own size.
        if (IsNodeReady())
            ResetLayout();
    }
}
