/*
 * Loads four slider textures from one asset folder lazily: each property loads its file on first
 * read and caches it in a static field for later reads.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Shared StyleBoxTexture assets for HSlider theming.</summary>
public static class SliderTextures
{
	private const string BasePath = "res://assets/ui/slider/";

	private static Texture2D _background;
	private static Texture2D _handler;
	private static Texture2D _handlerHover;
	private static Texture2D _progress;

	/// <summary>
	/// While its field is still null, each read calls GD.Load again.
	/// </summary>
	public static Texture2D Background =>
		_background ??= GD.Load<Texture2D>(BasePath + "slider_bg.png");

	public static Texture2D Handler =>
		_handler ??= GD.Load<Texture2D>(BasePath + "slider_handler.png");

	public static Texture2D HandlerHover =>
		_handlerHover ??= GD.Load<Texture2D>(BasePath + "slider_handler-HOVER.png");

	public static Texture2D Progress =>
		_progress ??= GD.Load<Texture2D>(BasePath + "slider_progress.png");
}
