/*
 * Builds one picker row as a vertical stack: a centered caption label above a centered strip of
 * three small icon buttons, each with a localized tooltip, whose presses call the load, add and
 * save callbacks supplied by the caller.
 */
using System;
using Godot;
using BeldeVex.Autoload;

namespace BeldeVex.UI;

/// <summary>
/// Single slot row inside the Inn loadout picker: caption + three buttons (up, plus, down).
/// </summary>
internal sealed partial class InnLoadoutSlotRow : VBoxContainer
{
    public InnLoadoutSlotRow(string caption, Action onLoad, Action onAdd, Action onSave)
    {
        // A 2-pixel gap keeps the caption close to its buttons.
        AddThemeConstantOverride("separation", 2);

        Label lbl = new()
        {
            Text = caption,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AddChild(lbl);

        HBoxContainer hb = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center
        };
        hb.AddThemeConstantOverride("separation", 2);
        AddChild(hb);

        // Buttons appear left to right in the constructor's argument order: load, add, save.
        hb.AddChild(CreateIconButton("res://assets/ui/map/up.png", onLoad, GameLocale.Tr("INN_SLOT_LOAD_HINT")));
        hb.AddChild(CreateIconButton("res://assets/ui/map/plus.png", onAdd, GameLocale.Tr("INN_SLOT_ADD_HINT")));
        hb.AddChild(CreateIconButton("res://assets/ui/map/down.png", onSave, GameLocale.Tr("INN_SLOT_SAVE_HINT")));
    }

    private static TextureButton CreateIconButton(string texturePath, Action onPressed, string hint)
    {
        // The 18x18 minimum size, with aspect-preserving centered stretch, keeps each icon square
        // and undistorted.
        TextureButton tb = new()
        {
            CustomMinimumSize = new Vector2(18, 18),
            TextureNormal = GD.Load<Texture2D>(texturePath),
            StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
            TooltipText = hint
        };
        tb.Pressed += onPressed;
        return tb;
    }
}
