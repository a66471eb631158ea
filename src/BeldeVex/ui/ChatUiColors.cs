using Godot;

namespace BeldeVex.UI;

/// <summary>Цвета чата из <c>res://assets/ui/*.png</c> (фон ~(223,222,201)).</summary>
public static class ChatUiColors
{
	/// <summary>Серый блок из <c>BackgroundRect.png</c> / <c>right_block_panel_texture.jpg</c>.</summary>
	public static readonly Color Background = new(0.87451f, 0.870588f, 0.788235f, 1f);

	public static StyleBoxFlat CreateBackgroundStyle() =>
		new()
		{
			BgColor = Background
		};
}
