/*
 * Sizes and places a context menu panel relative to an anchor point within the viewport. Callers
 * estimate body and panel heights from item counts, pick a content width, and may cap the header
 * scroll height and the body height to the space around the anchor. They then call Compute for the
 * panel position and the side of the anchor it sits on. Every vertical calculation reserves the
 * same gap: AnchorGap plus the pointer height (PointerSize plus 2), with ScreenEdgeMargin at the
 * viewport edge.
 */
using Godot;
using Radial = BeldeVex.Scenes.Radial;
using Ui = BeldeVex.UI;

namespace BeldeVex.Scenes.ContextMenu;

/// <summary>
/// Result of Compute: the top-left position, the panel size passed in unchanged, and whether the
/// panel ended up above or below the anchor.
/// </summary>
public readonly struct ActionMenuPlacement
{
    public Vector2 Position { get; init; }
    public Vector2 Size { get; init; }
    public ActionMenuAnchorSide Side { get; init; }
}

public static class ActionMenuLayout
{
    public static float EstimateBodyHeight(int itemCount, float? maxHeight = null)
    {
        if (itemCount <= 0)
            return 0f;
        // The body is n rows plus n-1 separators. With a row height of 48 and a separation of 4,
        // three items give 3*48 + 2*4 = 152, and a cap of 100 would return 100.
        float natural =
            itemCount * ActionMenuTheme.ListRowHeight
            + (itemCount - 1) * ActionMenuTheme.ItemSeparation;
        return maxHeight is float cap ? Mathf.Min(natural, cap) : natural;
    }

    public static float EstimatePanelHeight(
        float headerHeight,
        int itemCount,
        bool hasHeader,
        float? maxBodyHeight = null
    )
    {
        float body = EstimateBodyHeight(itemCount, maxBodyHeight);
        // Header height counts only when hasHeader is set; vertical padding is added once for the
        // top and once for the bottom.
        return (hasHeader ? headerHeight : 0f) + body + ActionMenuTheme.PanelPaddingV * 2f;
    }

    public static float ComputeContentWidth(
        Radial.RadialMenuHeader? header,
        Vector2 anchorLocal,
        Vector2 viewportSize
    )
    {
        float m = ActionMenuTheme.ScreenEdgeMargin;
        float padding = ActionMenuTheme.PanelPaddingH * 2f;
        // canvasMax is the widest content that fits between the two screen margins.
        float canvasMax = viewportSize.X - m * 2f - padding;
        // Twice the distance to the nearer margin, so a panel centered on the anchor stays on
        // screen. For example, width 400, margin 10, padding 24 and anchor x 100 give min(90,
        // 290)*2 - 24 = 156.
        float capToAnchor = Mathf.Min(anchorLocal.X - m, viewportSize.X - m - anchorLocal.X) * 2f - padding;
        float minContent = ActionMenuTheme.PanelMinWidth - padding;

        if (header?.Card is { } card)
        {
            // Card headers use their fixed outer width, or 400 when none is set, directly as the
            // content width, and the anchor cap is not applied.
            float cardWidth = card.FixedOuterWidth > 0
                ? card.FixedOuterWidth
                : 400f;
            return Mathf.Clamp(cardWidth, minContent, canvasMax);
        }

        float desiredOuter = (header?.ScrollableSubtitle ?? false)
            ? Ui.PortraitUi.Px(420)
            : ActionMenuTheme.PanelMaxWidth;
        // desiredOuter is an outer width, so the padding is removed before it is compared with the
        // anchor cap.
        float desiredContent = Mathf.Min(capToAnchor, desiredOuter - padding);

        return Mathf.Clamp(desiredContent, minContent, canvasMax);
    }

    public static float ToOuterWidth(float contentWidth)
    {
        return contentWidth + ActionMenuTheme.PanelPaddingH * 2f;
    }

    /// <summary>Height from panel top (menu position) to the bottom canvas edge margin.</summary>
    public static float ComputeVerticalSpaceBelow(Vector2 anchorLocal, Vector2 viewportSize)
    {
        float m = ActionMenuTheme.ScreenEdgeMargin;
        float gap = ActionMenuTheme.AnchorGap + ActionMenuTheme.PointerSize + 2f;
        return viewportSize.Y - m - (anchorLocal.Y + gap);
    }

    /// <summary>Height from panel bottom (menu bottom) to the top canvas edge margin.</summary>
    public static float ComputeVerticalSpaceAbove(Vector2 anchorLocal, Vector2 viewportSize)
    {
        float m = ActionMenuTheme.ScreenEdgeMargin;
        float gap = ActionMenuTheme.AnchorGap + ActionMenuTheme.PointerSize + 2f;
        return anchorLocal.Y - gap - m;
    }

    public static ActionMenuPlacement Compute(
        Vector2 anchorLocal,
        Vector2 panelSize,
        Vector2 viewportSize,
        bool preferAbove = false
    )
    {
        float m = ActionMenuTheme.ScreenEdgeMargin;
        float gap = ActionMenuTheme.AnchorGap + ActionMenuTheme.PointerSize + 2f;

        float x = anchorLocal.X - panelSize.X * 0.5f;
        // Centers the panel on the anchor, then clamps it into the margins. Max keeps the upper
        // bound at least m, so a panel wider than the viewport is pinned to the left margin.
        x = Mathf.Clamp(x, m, Mathf.Max(m, viewportSize.X - m - panelSize.X));

        float yBelow = anchorLocal.Y + gap;
        float yAbove = anchorLocal.Y - gap - panelSize.Y;

        float minYShared = m;
        float maxYShared = Mathf.Max(minYShared, viewportSize.Y - m - panelSize.Y);

        float spaceBelow = viewportSize.Y - m - yBelow;
        float spaceAbove = anchorLocal.Y - gap - m;
        bool fitsBelow = panelSize.Y <= spaceBelow;
        bool fitsAbove = panelSize.Y <= spaceAbove;

        float y;
        ActionMenuAnchorSide side;

        // Below is tried first unless preferAbove is set. The preferred side wins if the panel
        // fits there, then the other side; if neither fits, the side with more space is used, and
        // ties go above.
        if (preferAbove)
        {
            if (fitsAbove)
            {
                y = yAbove;
                side = ActionMenuAnchorSide.Above;
            }
            else if (fitsBelow)
            {
                y = yBelow;
                side = ActionMenuAnchorSide.Below;
            }
            else if (spaceAbove >= spaceBelow)
            {
                y = yAbove;
                side = ActionMenuAnchorSide.Above;
            }
            else
            {
                y = yBelow;
                side = ActionMenuAnchorSide.Below;
            }
        }
        else if (fitsBelow)
        {
            y = yBelow;
            side = ActionMenuAnchorSide.Below;
        }
        else if (fitsAbove)
        {
            y = yAbove;
            side = ActionMenuAnchorSide.Above;
        }
        else if (spaceAbove >= spaceBelow)
        {
            y = yAbove;
            side = ActionMenuAnchorSide.Above;
        }
        else
        {
            y = yBelow;
            side = ActionMenuAnchorSide.Below;
        }

        // This clamp keeps an oversized panel inside the margins, which can make it cover the
        // anchor. Side still reports the side chosen before clamping.
        y = Mathf.Clamp(y, minYShared, maxYShared);
        return new ActionMenuPlacement
        {
            Position = new Vector2(x, y),
            Size = panelSize,
            Side = side,
        };
    }

    /// <summary>Cap header scroll height only when neither placement direction can fit the natural header height.</summary>
    public static float? ComputeHintScrollCap(
        Vector2 anchorLocal,
        Vector2 viewportSize,
        int itemCount,
        float naturalHeaderHeight
    )
    {
        float m = ActionMenuTheme.ScreenEdgeMargin;
        float gap = ActionMenuTheme.AnchorGap + ActionMenuTheme.PointerSize + 2f;
        float bodyH = EstimateBodyHeight(itemCount);
        float panelChrome = ActionMenuTheme.PanelPaddingV * 2f;
        float headerChrome = ActionMenuTheme.HeaderPaddingV * 2f;

        // Room left for header content on each side after the full uncapped body, the panel
        // padding and the header padding.
        float availBelow = viewportSize.Y - m - (anchorLocal.Y + gap) - bodyH - panelChrome - headerChrome;
        float availAbove = anchorLocal.Y - gap - m - bodyH - panelChrome - headerChrome;
        float maxAvail = Mathf.Max(availBelow, availAbove);

        // The half-pixel tolerance absorbs rounding, so a header that just fits is not capped. A
        // null result means no cap.
        if (naturalHeaderHeight <= maxAvail + 0.5f)
            return null;

        // The cap never drops below HeaderMinScrollHeight, even if that makes the panel overflow
        // the screen.
        return Mathf.Max(ActionMenuTheme.HeaderMinScrollHeight, maxAvail);
    }

    public static float ComputeMaxBodyHeight(
        Vector2 anchorLocal,
        Vector2 viewportSize,
        float headerHeight,
        bool hasHeader,
        int itemCount,
        ActionMenuAnchorSide preferredSide
    )
    {
        float m = ActionMenuTheme.ScreenEdgeMargin;
        float gap = ActionMenuTheme.AnchorGap + ActionMenuTheme.PointerSize + 2f;
        float chrome = headerHeight + ActionMenuTheme.PanelPaddingV * 2f;

        float availBelow = viewportSize.Y - m - (anchorLocal.Y + gap) - chrome;
        float availAbove = anchorLocal.Y - gap - m - chrome;
        float maxAvail = preferredSide == ActionMenuAnchorSide.Below
            ? Mathf.Max(availBelow, availAbove)
            : Mathf.Max(availAbove, availBelow);
        float viewportCap = viewportSize.Y - m * 2f - chrome;
        // The cap is also bounded by the viewport height minus both margins and the chrome.
        float cap = Mathf.Min(maxAvail, viewportCap);
        float naturalBody = EstimateBodyHeight(itemCount);
        float minBody = ActionMenuTheme.ListRowHeight;
        // Clamped between one row height and the natural body height from EstimateBodyHeight.
        return Mathf.Clamp(cap, minBody, naturalBody);
    }
}
