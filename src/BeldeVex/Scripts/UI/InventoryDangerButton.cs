/*
 * Sets up a red, unfocusable button with a localized label and a trash icon limited to 28 pixels
 * wide. When pressed, it passes itself to InventoryBagFooter.RequestDiscardAll, which decides what
 * happens next.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Красная кнопка рюкзака — выбросить все предметы (с подтверждением).</summary>
public partial class InventoryDangerButton : Button
{
    public override void _Ready()
    {
        FocusMode = FocusModeEnum.None;
        Text = Autoload.GameLocale.Tr("INVENTORY_DISCARD_ALL");
        Icon = WindowUi.IconTrashWhite;
        ExpandIcon = true;
        Alignment = HorizontalAlignment.Center;
        GameButtonTheme.Apply(this, "BtnRed");
        AddThemeConstantOverride("icon_max_width", 28);
        AddThemeConstantOverride("h_separation", 8);
        Pressed += OnPressed;
    }

    private void OnPressed()
    {
        InventoryBagFooter.RequestDiscardAll(this);
    }
}
