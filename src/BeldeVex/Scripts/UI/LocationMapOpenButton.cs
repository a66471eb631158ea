#nullable enable

using Godot;

namespace BeldeVex.UI;

/// <summary>Круглая кнопка открытия крупной карты (оригинальный button.png нарезан как mp1_button.png).</summary>
public partial class LocationMapOpenButton : MinimapRoundButton
{
	protected override Texture2D? IconTexture => LocationMinimapTextures.IconMap;
}
