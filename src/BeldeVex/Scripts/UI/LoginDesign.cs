/*
 * Holds the login screen's sizes, colours, textures and fonts, plus helpers that apply them.
 * Textures and fonts are created on first access and kept in static fields. Labels are styled
 * through theme overrides, and panels and scrollbars get StyleBoxTexture instances. DrawPatch does
 * the nine-slice drawing for LoginChromeFrame, padding the target rectangle before handing it to
 * V6NinePatch.
 */
#nullable enable

using Godot;

namespace BeldeVex.UI;

/// <summary>Размерности и палитра экрана логина V6.</summary>
public static class LoginDesign
{
	/// <summary>
	/// Prefix used by Load; the dropdown and diamond icons and the fonts use their own full paths
	/// instead.
	/// </summary>
	private const string Root = "res://assets/ui/v6/login/";

	/// <summary>
	/// Reference screen sizes in pixels for the two orientations.
	/// </summary>
	public const int ReferenceLandscapeWidth = 1281;
	public const int ReferenceLandscapeHeight = 722;
	public const int ReferencePortraitWidth = 720;
	public const int ReferencePortraitHeight = 1280;

	public const float FieldHeight = 48f;
	public const float LoginButtonHeight = 64f;
	public const float SecondaryHeight = 48f;
	public const float DividerHeight = 5f;
	public const float VersionHeight = 24f;
	public const float LandscapeColumnWidth = 464f;
	public const float PortraitColumnWidth = 600f;
	public const float LandscapeLoginWidth = 563f;
	public const float PortraitLoginHeight = 568f;
	public const float PortraitHeaderHeight = 144f;
	public const float SecondaryGap = 32f;
	public const int LandscapeLabelWidth = 116;
	public const int PortraitLabelWidth = 120;
	public const int FieldFontSize = 22;
	public const int FieldLabelFontSize = 23;
	public const int CheckboxFontSize = 21;
	/// <summary>
	/// Colours are parsed from hex strings; labels and values each have a normal and a dimmer
	/// disabled variant.
	/// </summary>
	public static readonly Color FieldLabelColor = new("#f3dfb4");
	public static readonly Color FieldLabelDisabledColor = new("#9a8b78");
	public static readonly Color ValueColor = new("#fff4de");
	public static readonly Color ValueDisabledColor = new("#8c7e6c");
	public static readonly Color GoTextColor = new("#fff0cc");
	public static readonly Color GoTextShadow = new("#4a1a06");
	public static readonly Color SecondaryTextColor = new("#e8d4b0");
	public static readonly Color ButtonDisabledText = new("#7d6f60");
	public static readonly Color VersionColor = new("#d2c2a8");
	public static readonly Color NewsBodyColor = new("#f3e9d6");
	public static readonly Color NewsBoldColor = new("#f6e9d0");
	public static readonly Color NewsHeadlineColor = new("#2a160a");

	/// <summary>
	/// Lazy caches. A null field means the asset has not been requested yet, or that its load
	/// returned null, in which case the next read loads again.
	/// </summary>
	private static Texture2D? _fieldNormal;
	private static Texture2D? _fieldFocus;
	private static Texture2D? _fieldDisabled;
	private static Texture2D? _comboNormal;
	private static Texture2D? _comboPressed;
	private static Texture2D? _comboDisabled;
	private static Texture2D? _checkboxOff;
	private static Texture2D? _checkboxOn;
	private static Texture2D? _checkboxOffDisabled;
	private static Texture2D? _checkboxOnDisabled;
	private static Texture2D? _newsHeader;
	private static Texture2D? _scrollTrack;
	private static Texture2D? _scrollThumb;
	private static Texture2D? _scrollThumbPressed;
	private static Texture2D? _progressFill;
	private static Texture2D? _divider;
	private static Texture2D? _logo;
	private static Texture2D? _dropdownIcon;
	private static Texture2D? _diamondIcon;
	private static Font? _scBold;
	private static Font? _scExtraBold;
	private static Font? _sansMedium;
	private static Font? _sansBold;

	/// <summary>
	/// Each property loads its file from Root on first read and returns the cached texture
	/// afterwards.
	/// </summary>
	public static Texture2D? FieldNormal => _fieldNormal ??= Load("field_normal.png");
	public static Texture2D? FieldFocus => _fieldFocus ??= Load("field_focus.png");
	public static Texture2D? FieldDisabled => _fieldDisabled ??= Load("field_disabled.png");
	public static Texture2D? ComboNormal => _comboNormal ??= Load("combo_arrow_normal.png");
	public static Texture2D? ComboPressed => _comboPressed ??= Load("combo_arrow_pressed.png");
	public static Texture2D? ComboDisabled => _comboDisabled ??= Load("combo_arrow_disabled.png");
	public static Texture2D? CheckboxOff => _checkboxOff ??= Load("checkbox_off.png");
	public static Texture2D? CheckboxOn => _checkboxOn ??= Load("checkbox_on.png");
	public static Texture2D? CheckboxOffDisabled => _checkboxOffDisabled ??= Load("checkbox_off_disabled.png");
	public static Texture2D? CheckboxOnDisabled => _checkboxOnDisabled ??= Load("checkbox_on_disabled.png");
	public static Texture2D? NewsHeader => _newsHeader ??= Load("news_header.png");
	public static Texture2D? ScrollTrack => _scrollTrack ??= Load("scroll_track.png");
	public static Texture2D? ScrollThumb => _scrollThumb ??= Load("scroll_thumb.png");
	public static Texture2D? ScrollThumbPressed => _scrollThumbPressed ??= Load("scroll_thumb_pressed.png");
	public static Texture2D? ProgressFill => _progressFill ??= Load("progress_fill.png");
	public static Texture2D? Divider => _divider ??= Load("divider_h.png");
	public static Texture2D? Logo => _logo ??= Load("logo_beldevex.png");
	/// <summary>
	/// Loaded from the icons folder directly rather than through Load, so Root does not apply.
	/// </summary>
	public static Texture2D? DropdownIcon =>
		_dropdownIcon ??= GD.Load<Texture2D>("res://assets/ui/v6/icons/icon_dropdown.png");
	public static Texture2D? DiamondIcon =>
		_diamondIcon ??= GD.Load<Texture2D>("res://assets/ui/v6/icons/icon_diamond.png");
	/// <summary>
	/// Each font is wrapped once in a FontVariation by LiningFont and then reused by every label
	/// that asks for it.
	/// </summary>
	public static Font? ScBold => _scBold ??= LiningFont("res://assets/fonts/alegreya/AlegreyaSC-Bold.ttf");
	public static Font? ScExtraBold => _scExtraBold ??= LiningFont("res://assets/fonts/alegreya/AlegreyaSC-ExtraBold.ttf");
	public static Font? SansMedium => _sansMedium ??= LiningFont("res://assets/fonts/alegreya/AlegreyaSans-Medium.ttf");
	public static Font? SansBold => _sansBold ??= LiningFont("res://assets/fonts/alegreya/AlegreyaSans-Bold.ttf");

	/// <summary>
	/// Draws texture nine-sliced over bodySize grown by pad on all sides, in the canvas's local
	/// coordinates.
	/// </summary>
	public static void DrawPatch(
		CanvasItem canvas,
		Texture2D? texture,
		Vector2 bodySize,
		int marginLeft,
		int marginTop,
		int marginRight,
		int marginBottom,
		float pad)
	{
		// Skips drawing with no texture or a size under one pixel on either axis, e.g. a control
		// with zero size before layout.
		if (texture == null || bodySize.X < 1f || bodySize.Y < 1f)
		{
			return;
		}

		// Starts at (-pad, -pad) and adds pad to both ends. Example: body 200×40 with pad 4 gives
		// a rectangle at (-4, -4) of size 208×48.
		var outer = new Rect2(-pad, -pad, bodySize.X + pad * 2f, bodySize.Y + pad * 2f);
		V6NinePatch.Draw(canvas, texture, outer, marginLeft, marginTop, marginRight, marginBottom, false);
	}

	/// <summary>
	/// Nine-slice panel box. All four texture margins reuse VersionHeight (24), so a 24-pixel
	/// border on each edge of the texture is kept as the slice border.
	/// </summary>
	public static StyleBoxTexture PanelStyle(Texture2D texture)
	{
		return new StyleBoxTexture
		{
			Texture = texture,
			TextureMarginLeft = VersionHeight,
			TextureMarginTop = VersionHeight,
			TextureMarginRight = VersionHeight,
			TextureMarginBottom = VersionHeight,
			ContentMarginLeft = 0,
			ContentMarginTop = 0,
			ContentMarginRight = 0,
			ContentMarginBottom = 0,
			AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
			AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
		};
	}

	/// <summary>
	/// Only the top and bottom 6 pixels are protected from stretching; the texture's full width is
	/// stretched as a single column.
	/// </summary>
	public static StyleBoxTexture ScrollStyle(Texture2D texture)
	{
		return new StyleBoxTexture
		{
			Texture = texture,
			TextureMarginTop = 6,
			TextureMarginBottom = 6,
			ContentMarginLeft = 0,
			ContentMarginTop = 0,
			ContentMarginRight = 0,
			ContentMarginBottom = 0,
			AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
			AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
		};
	}

	/// <summary>
	/// Applies the fixed field-label look: ScBold at FieldLabelFontSize, the normal or disabled
	/// label colour, and a solid black shadow one pixel below the text.
	/// </summary>
	public static void StyleFieldLabel(Label label, bool disabled)
	{
		label.AddThemeFontOverride("font", ScBold);
		label.AddThemeFontSizeOverride("font_size", FieldLabelFontSize);
		// The disabled flag only switches the colour; font, size and shadow stay the same.
		label.AddThemeColorOverride("font_color", disabled ? FieldLabelDisabledColor : FieldLabelColor);
		label.AddThemeColorOverride("font_shadow_color", Colors.Black);
		// A zero x offset with a one-pixel y offset puts the shadow straight under the glyphs.
		label.AddThemeConstantOverride("shadow_offset_x", 0);
		label.AddThemeConstantOverride("shadow_offset_y", 1);
		label.VerticalAlignment = VerticalAlignment.Center;
	}

	/// <summary>
	/// Like StyleFieldLabel, but the caller picks font, size and colour. The shadow is black at 85%
	/// opacity rather than opaque.
	/// </summary>
	public static void StyleValueLabel(Label label, Font? font, int size, Color color)
	{
		label.AddThemeFontOverride("font", font);
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", color);
		label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.85f));
		label.AddThemeConstantOverride("shadow_offset_x", 0);
		label.AddThemeConstantOverride("shadow_offset_y", 1);
		label.VerticalAlignment = VerticalAlignment.Center;
	}

	/// <summary>
	/// Вариант шрифта с включёнными OpenType-признаками lnum и pnum (цифры на линии шрифта, пропорциональные).
	/// </summary>
	private static Font? LiningFont(string path)
	{
		return new FontVariation
		{
			BaseFont = GD.Load<FontFile>(path),
			OpentypeFeatures = new Godot.Collections.Dictionary
			{
				["lnum"] = 1,
				["pnum"] = 1,
			},
		};
	}

	/// <summary>
	/// Loads a texture by file name relative to Root; the result is declared nullable and is cached
	/// by the calling property.
	/// </summary>
	private static Texture2D? Load(string file)
	{
		return GD.Load<Texture2D>(Root + file);
	}
}
