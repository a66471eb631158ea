/*
 * Loads the small-button play icon on first read and caches it statically; a null field causes
 * another load.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Resource icon for small buttons.</summary>
public static class SmallButtonTextures
{
	private const string BasePath = "res://assets/ui/buttons/small/";

	private static Texture2D _playIcon;

	public static Texture2D PlayIcon =>
		_playIcon ??= GD.Load<Texture2D>(BasePath + "play_icon.png");
}
