/*
 * Builds the icon-plus-caption content placed inside action menu rows and applies their background
 * styles. The two builders differ only in icon size and spacing. List rows use ListIconSize with a
 * 12 scaled-pixel gap, and dual-half buttons use DualHalfIconSize with 8. The two style helpers
 * pick a fill from the pressed and hovered flags and install a fresh row or dual-half stylebox as
 * the panel override. Callers therefore reapply a style on every state change.
 */
using Godot;
using Radial = BeldeVex.Scenes.Radial;
using Ui = BeldeVex.UI;

namespace BeldeVex.Scenes.ContextMenu;

internal static class ActionMenuRowLayout
{
    /// <summary>Shared icon + caption content for menu row buttons.</summary>
    public static HBoxContainer BuildIconCaptionRow(string iconId, string caption)
    {
        // Every control built here ignores the mouse, so pointer events fall through to the
        // hosting PanelContainer, which runs the press logic.
        HBoxContainer row = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        row.AddThemeConstantOverride("separation", Ui.PortraitUi.PxI(12));

        // The icon slot is added even when no texture is found, so captions in neighbouring rows
        // stay aligned.
        CenterContainer iconHost = new()
        {
            CustomMinimumSize = new Vector2(ActionMenuTheme.ListIconSize, ActionMenuTheme.ListIconSize),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddChild(iconHost);

        // When the catalog lookup yields null, the slot stays empty instead of failing.
        if (Radial.RadialMenuIconCatalog.TryGet(iconId) is { } texture)
        {
            TextureRect icon = new()
            {
                Texture = texture,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(ActionMenuTheme.ListIconSize, ActionMenuTheme.ListIconSize),
                Modulate = ActionMenuTheme.IconModulate,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };

            iconHost.AddChild(icon);
        }

        // ExpandFill lets the caption take the remaining width, and TrimEllipsis shortens long
        // captions with an ellipsis instead of widening the row.
        Label label = new()
        {
            Text = caption,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        ActionMenuTypography.ApplyLabel(
            label,
            ActionMenuTheme.ListLabelFontSize,
            ActionMenuTheme.LabelColor,
            HorizontalAlignment.Left
        );

        row.AddChild(label);
        return row;
    }

    /// <summary>Icon + caption content for dual-half inline buttons.</summary>
    public static HBoxContainer BuildDualHalfRow(string iconId, string caption)
    {
        HBoxContainer row = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        // This gap is tighter than the list row's 12, and it is scaled through PortraitUi.PxI in
        // the same way.
        row.AddThemeConstantOverride("separation", Ui.PortraitUi.PxI(8));

        float iconPx = ActionMenuTheme.DualHalfIconSize;
        CenterContainer iconHost = new()
        {
            CustomMinimumSize = new Vector2(iconPx, iconPx),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        row.AddChild(iconHost);

        if (Radial.RadialMenuIconCatalog.TryGet(iconId) is { } texture)
        {
            TextureRect icon = new()
            {
                Texture = texture,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(iconPx, iconPx),
                Modulate = ActionMenuTheme.IconModulate,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };

            iconHost.AddChild(icon);
        }

        Label label = new()
        {
            Text = caption,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        ActionMenuTypography.ApplyLabel(
            label,
            ActionMenuTheme.ListLabelFontSize,
            ActionMenuTheme.LabelColor,
            HorizontalAlignment.Left
        );

        row.AddChild(label);
        return row;
    }

    public static void ApplyRowStyle(PanelContainer panel, bool hovered, bool pressed)
    {
        // Pressed outranks hovered: hovered true with pressed true uses RowFillPressed. Only when
        // pressed is false does hovered select RowFillHover.
        Color fill = pressed ? ActionMenuTheme.RowFillPressed : hovered ? ActionMenuTheme.RowFillHover : ActionMenuTheme.RowFill;
        // Re-adding the "panel" override replaces the previous stylebox, so repeated calls do not
        // stack.
        panel.AddThemeStyleboxOverride("panel", ActionMenuTheme.CreateRowStyle(fill));
    }

    public static void ApplyDualHalfRowStyle(PanelContainer panel, bool hovered, bool pressed)
    {
        Color fill = pressed ? ActionMenuTheme.RowFillPressed : hovered ? ActionMenuTheme.RowFillHover : ActionMenuTheme.RowFill;
        // Uses the same fill choice as ApplyRowStyle, with the dual-half stylebox shape.
        panel.AddThemeStyleboxOverride("panel", ActionMenuTheme.CreateDualHalfRowStyle(fill));
    }
}
