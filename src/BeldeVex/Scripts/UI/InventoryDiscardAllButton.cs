using Godot;

namespace BeldeVex.UI;

/// <summary>Круглая красная кнопка — выбросить все предметы из мешка (с подтверждением).</summary>
public partial class InventoryDiscardAllButton : MinimapRoundButton
{
    protected override Texture2D IconTexture =>
        InventoryBagFooterTextures.TrashIcon ?? LocationMinimapTextures.IconMap;
}
