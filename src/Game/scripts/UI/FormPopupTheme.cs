/*
 * Styles Godot PopupMenu dropdown lists and opens them next to an anchor control. ApplyLogin
 * builds new stylebox instances on every call. Apply instead reuses one shared StyleBoxTexture
 * from GetPanelStyle and rewrites its margins each time, so every popup themed through Apply shows
 * the margins of the most recent call. ListFontSize picks the item font size from the portrait
 * layout state. PopupBelow and PopupAbove turn the anchor's rectangle into a popup position, going
 * through ConvertToRootCanvas when the root window embeds subwindows; PopupAbove measures the
 * popup's content, so applying the theme first changes where it lands.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Dropdown menu theme tuned to Login (metallic frame, chunky pixel list, at least 20px).</summary>
public static class FormPopupTheme
{
    public const int BaseFontSize = 20;

    /// <summary>
    /// Created on the first Apply call and shared by every popup styled through Apply, so changing
    /// its margins restyles all of them.
    /// </summary>
    private static StyleBoxTexture? _panelStyle;

    /// <summary>Login-only theme — metallic panel, medium sans font, HTML-sized rows.</summary>
    public static void ApplyLogin(PopupMenu popup, int fontSize)
    {
        // A fresh instance per call keeps Login popups independent of the shared Apply stylebox;
        // the 24px texture margins mark the frame border that stretching leaves intact.
        var panel = new StyleBoxTexture
        {
            Texture = V6Ui.PanelDark,
            TextureMarginLeft = 24f,
            TextureMarginTop = 24f,
            TextureMarginRight = 24f,
            TextureMarginBottom = 24f,
            ContentMarginLeft = 8f,
            ContentMarginTop = 8f,
            ContentMarginRight = 8f,
            ContentMarginBottom = 8f,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
        };
        var hover = new StyleBoxFlat
        {
            BgColor = new Color(0.80f, 0.61f, 0.35f, 0.28f),
            ContentMarginLeft = 12f,
            ContentMarginTop = 10f,
            ContentMarginRight = 12f,
            ContentMarginBottom = 10f,
        };
        popup.AddThemeStyleboxOverride("panel", panel);
        popup.AddThemeStyleboxOverride("hover", hover);
        popup.AddThemeFontOverride("font", LoginDesign.SansMedium);
        // Clamped to at least 1 so a zero or negative size never reaches the theme.
        popup.AddThemeFontSizeOverride("font_size", Mathf.Max(1, fontSize));
        popup.AddThemeColorOverride("font_color", LoginDesign.ValueColor);
        popup.AddThemeColorOverride("font_hover_color", LoginDesign.ValueColor);
        popup.AddThemeConstantOverride("v_separation", 4);
    }

    /// <summary>Non-login forms — pixel-art frame via <see cref="FormTextures"/>.</summary>
    public static void Apply(PopupMenu popup, int fontSize = BaseFontSize)
    {
        // Scale never drops below 1, so sizes under 20 keep the base spacing. For example,
        // fontSize 30 gives scale 1.5, margin 18, v_separation 15, item padding 21 and icon width
        // RoundToInt(43.5) = 44.
        var scale = Mathf.Max(1f, fontSize / (float)BaseFontSize);
        var panel = GetPanelStyle();
        var margin = Mathf.Max(8, Mathf.RoundToInt(12f * scale));
        // These writes go to the shared stylebox, so popups themed earlier pick up the new margin
        // too.
        panel.TextureMarginLeft = margin;
        panel.TextureMarginTop = margin;
        panel.TextureMarginRight = margin;
        panel.TextureMarginBottom = margin;

        popup.AddThemeStyleboxOverride("panel", panel);
        popup.AddThemeFontSizeOverride("font_size", Mathf.Max(1, fontSize));
        popup.AddThemeConstantOverride("v_separation", Mathf.Max(6, Mathf.RoundToInt(10f * scale)));
        popup.AddThemeConstantOverride("item_start_padding", Mathf.Max(10, Mathf.RoundToInt(14f * scale)));
        popup.AddThemeConstantOverride("item_end_padding", Mathf.Max(10, Mathf.RoundToInt(14f * scale)));
        popup.AddThemeConstantOverride("icon_max_width", Mathf.Max(1, Mathf.RoundToInt(FormMetrics.ToggleIconDesignSize * scale)));
    }

    /// <summary>
    /// Outside portrait layouts, list items use <see cref="BaseFontSize"/>.
    /// In portrait layouts they follow the closed field's font size, with a scaled floor unless the popup is already scaled up.
    /// </summary>
    public static int ListFontSize(Control anchor, int fieldFontSize)
    {
        // Outside portrait layouts the field's own size is ignored and the list always uses 20.
        if (!PortraitUi.IsPortraitLayout(anchor))
            return BaseFontSize;

        var field = Mathf.Max(1, fieldFontSize);
        // A popup scale above 1, with 0.01 of tolerance, returns the field size with no floor.
        if (PortraitUi.PopupScale(anchor) > 1.01f)
            return field;

        // Otherwise the field size is raised to at least PortraitUi.Font(BaseFontSize).
        return Mathf.Max(field, PortraitUi.Font(BaseFontSize));
    }

    public static void PopupBelow(Control anchor, PopupMenu popup)
    {
        var rootViewport = anchor.GetTree().Root;
        Vector2I at;

        if (rootViewport.GuiEmbedSubwindows)
        {
            // Embed-subwindows mode breaks ScreenTransform for popups inside a SubViewport,
            // so compute the global position via the canvas-space transform.
            var global = anchor.GetGlobalRect();
            var topLeft = ConvertToRootCanvas(anchor, global.Position);
            var bottomLeft = ConvertToRootCanvas(anchor, global.Position + new Vector2(0f, global.Size.Y));
            // The int cast truncates toward zero, while the other branch rounds.
            at = new Vector2I((int)topLeft.X, (int)bottomLeft.Y);
        }
        else
        {
            var screenTransform = anchor.GetScreenTransform();
            // X comes from the anchor's top-left and Y from its bottom edge, so the popup opens
            // flush under the field.
            var below = screenTransform * Vector2.Zero;
            var bottom = screenTransform * new Vector2(0f, anchor.Size.Y);
            at = new Vector2I(Mathf.RoundToInt(below.X), Mathf.RoundToInt(bottom.Y));
        }

        // ResetSize drops any size left from an earlier opening before the popup is shown again.
        popup.ResetSize();
        popup.Popup(new Rect2I(at, Vector2I.Zero));
    }

    public static void PopupAbove(Control anchor, PopupMenu popup)
    {
        popup.ResetSize();
        // Height fallback chain: content minimum size, then the current size, then an estimate of
        // 36 per item plus 24. For example, 0 items gives 1 × 36 + 24 = 60 and 3 items give 132.
        var popupHeight = popup.GetContentsMinimumSize().Y;
        if (popupHeight < 1f)
            popupHeight = popup.Size.Y;
        if (popupHeight < 1f)
            popupHeight = Mathf.Max(1, popup.ItemCount) * 36f + 24f;

        var rootViewport = anchor.GetTree().Root;
        Vector2 at;

        if (rootViewport.GuiEmbedSubwindows)
        {
            var global = anchor.GetGlobalRect();
            var aboveTopLeft = ConvertToRootCanvas(anchor, global.Position);
            at = aboveTopLeft - new Vector2(0f, popupHeight);
            // Only the top edge is checked; if the popup would start above the canvas, it flips
            // below the anchor instead.
            if (at.Y < 0f)
            {
                var belowBottomLeft = ConvertToRootCanvas(anchor, global.Position + new Vector2(0f, global.Size.Y));
                at = belowBottomLeft;
            }
        }
        else
        {
            var screenTransform = anchor.GetScreenTransform();
            var above = screenTransform * Vector2.Zero - new Vector2(0f, popupHeight);
            if (above.Y < 0f)
                above = screenTransform * new Vector2(0f, anchor.Size.Y);
            at = above;
        }

        popup.Popup(new Rect2I(new Vector2I(Mathf.RoundToInt(at.X), Mathf.RoundToInt(at.Y)), Vector2I.Zero));
    }

    /// <summary>
    /// Convert a point expressed in <paramref name="anchor"/>'s viewport-local coordinates into the
    /// window-root canvas space. Required in embed-subwindows mode where ScreenTransform values
    /// become unreliable for content nested in a SubViewport.
    /// </summary>
    private static Vector2 ConvertToRootCanvas(Control anchor, Vector2 pointInAnchorViewport)
    {
        var anchorViewport = anchor.GetViewport();
        var rootViewport = anchor.GetTree().Root.GetViewport();
        // When the anchor already lives in the root viewport, no conversion is needed.
        if (anchorViewport == rootViewport)
            return pointInAnchorViewport;

        var anchorToScreen = anchorViewport.GetScreenTransform();
        var pointOnScreen = anchorToScreen * pointInAnchorViewport;
        // Maps the point to the screen through the anchor viewport, then back through the inverse
        // of the root viewport's screen transform.
        return rootViewport.GetScreenTransform().AffineInverse() * pointOnScreen;
    }

    private static StyleBoxTexture GetPanelStyle()
    {
        _panelStyle ??= new StyleBoxTexture
        {
            Texture = FormTextures.DropdownContainer,
            TextureMarginLeft = 12f,
            TextureMarginTop = 12f,
            TextureMarginRight = 12f,
            TextureMarginBottom = 12f,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
        };
        return _panelStyle;
    }
}
