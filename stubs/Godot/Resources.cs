// Part of the Godot engine stand-in (see Godot.cs): resources (textures, fonts, style boxes, themes) as plain holders.
namespace Godot
{
	public class AtlasTexture : Texture2D
	{
		public AtlasTexture() { }
		public Texture2D Atlas { get; set; }
		public Rect2 Region { get; set; }
	}
	public class Font : Resource
	{
		// Plain metrics instead of shaping: each character advances half the font size; ascent = the size, descent a quarter.
		public float GetAscent(int fontSize = 16) => fontSize;
		public float GetDescent(int fontSize = 16) => fontSize * 0.25f;
		public float GetHeight(int fontSize = 16) => GetAscent(fontSize) + GetDescent(fontSize);
		/// <summary>Lines broken at '\n' and, with a width, between words.</summary>
		public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1, TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
		{
			// Only text, width, fontSize and maxLines count here; the alignment, the flags,
			// direction and orientation are ignored, while Godot wraps by the break flags.
			float advance = fontSize * 0.5f, widest = 0f;
			int lines = 0;
			foreach (string paragraph in (text ?? "").Split('\n'))
			{
				float line = 0f;
				lines++;
				foreach (string word in paragraph.Split(' '))
				{
					float add = (line > 0f ? word.Length + 1 : word.Length) * advance;
					if (width > 0f && line > 0f && line + add > width)
					{
						widest = Math.Max(widest, line);
						lines++;
						line = word.Length * advance;
					}
					else
						line += add;
				}
				widest = Math.Max(widest, line);
			}
			if (maxLines > 0)
				lines = Math.Min(lines, maxLines);
			return new Vector2(widest, lines * GetHeight(fontSize));
		}
		/// <summary>
		/// Width and alignment are ignored here; Godot measures the font's shaped glyphs.
		/// </summary>
		public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
			new((text?.Length ?? 0) * fontSize * 0.5f, GetHeight(fontSize));
	}
	public class FontFile : Font
	{
	}
	public class FontVariation : Font
	{
		public FontVariation() { }
		public Font BaseFont { get; set; }
		public Godot.Collections.Dictionary OpentypeFeatures { get; set; }
		public float VariationEmbolden { get; set; }
	}
	public class Gradient : Resource
	{
		public Gradient() { }
		/// <summary>
		/// Empty body: no point gets the color, unlike Godot, which sets that point's color.
		/// </summary>
		public void SetColor(int point, Color color) { }
	}
	public class GradientTexture2D : Texture2D
	{
		public enum FillEnum
		{
			Linear = 0,
		}
		public GradientTexture2D() { }
		public GradientTexture2D.FillEnum Fill { get; set; }
		public Vector2 FillFrom { get; set; }
		public Vector2 FillTo { get; set; }
		public Gradient Gradient { get; set; }
		public int Height { get; set; }
		public int Width { get; set; }
	}
	public class LabelSettings : Resource
	{
		public LabelSettings() { }
		public Font Font { get; set; }
		public Color FontColor { get; set; }
		public int FontSize { get; set; }
		public Color OutlineColor { get; set; }
		public int OutlineSize { get; set; }
		public Color ShadowColor { get; set; }
		public Vector2 ShadowOffset { get; set; }
		public int ShadowSize { get; set; }
	}
	public class Material : Resource
	{
	}
	public class PackedScene : Resource
	{
		public enum GenEditState { Disabled = 0 }
		/// <summary>
		/// Both overloads return null; Godot builds the scene's nodes.
		/// </summary>
		public Node Instantiate(GenEditState editState = GenEditState.Disabled) => default!;
		public T Instantiate<T>(PackedScene.GenEditState editState = PackedScene.GenEditState.Disabled) where T : class => default!;
	}
	public class Resource : RefCounted
	{
		/// <summary>
		/// Returns null; Godot returns a copy.
		/// </summary>
		public Resource Duplicate(bool subresources = false) => default!;
	}
	public class Shader : Resource
	{
		public Shader() { }
		public string Code { get; set; }
	}
	public class ShaderMaterial : Material
	{
		public ShaderMaterial() { }
		public void SetShaderParameter(StringName param, Variant value) { }
		public Shader Shader { get; set; }
	}
	public class SpriteFrames : Resource
	{
		public enum LoopMode { Linear = 1 }
		private sealed class Anim
		{
			public readonly List<(Texture2D Texture, float Duration)> Frames = new();
			public double Speed = 5;
			public LoopMode Loop = LoopMode.Linear;
		}
		private readonly Dictionary<string, Anim> _animations = new() { ["default"] = new Anim() };
		public SpriteFrames() { }
		/// <summary>
		/// Replaces an existing animation of that name with an empty one; Godot keeps it and
		/// reports an error.
		/// </summary>
		public void AddAnimation(StringName anim) => _animations[anim] = new Anim();
		public bool HasAnimation(StringName anim) => _animations.ContainsKey(anim);
		public void AddFrame(StringName anim, Texture2D texture, float duration = 1f, int atPosition = -1)
		{
			// An unknown name throws KeyNotFoundException here and in Clear, GetFrameTexture and
			// the setters; Godot only reports an error.
			var frames = _animations[anim].Frames;
			if (atPosition < 0 || atPosition > frames.Count)
				frames.Add((texture, duration));
			else
				frames.Insert(atPosition, (texture, duration));
		}
		public void Clear(StringName anim) => _animations[anim].Frames.Clear();
		public int GetFrameCount(StringName anim) => _animations.TryGetValue(anim, out var a) ? a.Frames.Count : 0;
		public Texture2D GetFrameTexture(StringName anim, int idx) => _animations[anim].Frames[idx].Texture;
		public void SetAnimationSpeed(StringName anim, double fps) => _animations[anim].Speed = fps;
		public void SetAnimationLoopMode(StringName anim, LoopMode mode) => _animations[anim].Loop = mode;
	}
	public class StyleBox : Resource
	{
		public float ContentMarginBottom { get; set; }
		public float ContentMarginLeft { get; set; }
		public float ContentMarginRight { get; set; }
		public float ContentMarginTop { get; set; }
		/// <summary>
		/// Always 0, while Godot gives the margin of that side.
		/// </summary>
		public float GetMargin(Side margin) => default!;
	}
	public class StyleBoxEmpty : StyleBox
	{
		public StyleBoxEmpty() { }
	}
	public class StyleBoxFlat : StyleBox
	{
		public StyleBoxFlat() { }
		public bool AntiAliasing { get; set; }
		public Color BgColor { get; set; }
		public Color BorderColor { get; set; }
		public int BorderWidthBottom { get; set; }
		public int BorderWidthLeft { get; set; }
		public int BorderWidthRight { get; set; }
		public int BorderWidthTop { get; set; }
		public int CornerRadiusBottomLeft { get; set; }
		public int CornerRadiusBottomRight { get; set; }
		public int CornerRadiusTopLeft { get; set; }
		public int CornerRadiusTopRight { get; set; }
		public Color ShadowColor { get; set; }
		public Vector2 ShadowOffset { get; set; }
		public int ShadowSize { get; set; }
	}
	public class StyleBoxTexture : StyleBox
	{
		public enum AxisStretchMode
		{
			Stretch = 0,
		}
		public StyleBoxTexture() { }
		public StyleBoxTexture.AxisStretchMode AxisStretchHorizontal { get; set; }
		public StyleBoxTexture.AxisStretchMode AxisStretchVertical { get; set; }
		public bool DrawCenter { get; set; }
		public float ExpandMarginBottom { get; set; }
		public float ExpandMarginLeft { get; set; }
		public float ExpandMarginRight { get; set; }
		public float ExpandMarginTop { get; set; }
		public Texture2D Texture { get; set; }
		public float TextureMarginBottom { get; set; }
		public float TextureMarginLeft { get; set; }
		public float TextureMarginRight { get; set; }
		public float TextureMarginTop { get; set; }
	}
	public class SystemFont : Font
	{
		public SystemFont() { }
		public TextServer.FontAntialiasing Antialiasing { get; set; }
		public string[] FontNames { get; set; }
		public int FontWeight { get; set; }
	}
	public class TextServer : RefCounted
	{
		public enum AutowrapMode
		{
			Off = 0,
			WordSmart = 3,
		}
		public enum Direction
		{
			Auto = 0,
		}
		public enum FontAntialiasing
		{
			Gray = 1,
		}
		[Flags]
		public enum JustificationFlag
		{
			None = 0,
			Kashida = 1,
			WordBound = 2,
			SkipLastLine = 32,
			DoNotSkipSingleLine = 128,
		}
		public enum StructuredTextParser { Default = 0 }
		[Flags]
		public enum LineBreakFlag
		{
			Mandatory = 1,
			WordBound = 2,
		}
		public enum Orientation
		{
			Horizontal = 0,
		}
		public enum OverrunBehavior
		{
			NoTrimming = 0,
			TrimEllipsis = 3,
		}
	}
	public class Texture : Resource
	{
	}
	public class Texture2D : Texture
	{
		public virtual int GetHeight() => default!;
		public virtual Image GetImage() => default!;
		public virtual Vector2 GetSize() => default!;
		public virtual int GetWidth() => default!;
	}
	public class Theme : Resource
	{
		public Theme() { }
		public int DefaultFontSize { get; set; }
		/// <summary>
		/// This returns null and the setters drop their values; Godot stores theme items and
		/// returns them.
		/// </summary>
		public StyleBox GetStylebox(StringName name, StringName themeType) => default!;
		public void SetColor(StringName name, StringName themeType, Color color) { }
		public void SetConstant(StringName name, StringName themeType, int constant) { }
		public void SetFont(StringName name, StringName themeType, Font font) { }
		public void SetFontSize(StringName name, StringName themeType, int fontSize) { }
		public void SetStylebox(StringName name, StringName themeType, StyleBox texture) { }
		public void SetTypeVariation(StringName themeType, StringName baseType) { }
	}
}
