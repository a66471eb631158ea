// Part of the Godot engine stand-in: config files, files, images (decoded by ImageSharp) and TCP over real sockets.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using SixLabors.ImageSharp.Processing;
using Rgba32 = SixLabors.ImageSharp.PixelFormats.Rgba32;
using SharpImage = SixLabors.ImageSharp.Image;

namespace Godot
{
	/// <summary>Godot's text config format: <c>[section]</c>, then <c>key=value</c> lines in Godot's variant text.</summary>
	public class ConfigFile : RefCounted
	{
		private readonly List<string> _order = new();
		private readonly Dictionary<string, (List<string> Keys, Dictionary<string, Variant> Values)> _sections = new();

		public ConfigFile() { }

		public void EraseSection(string section)
		{
			if (_sections.Remove(section))
				_order.Remove(section);
		}

		public void EraseSectionKey(string section, string key)
		{
			if (!_sections.TryGetValue(section, out var s) || !s.Values.Remove(key))
				return;
			s.Keys.Remove(key);
			if (s.Keys.Count == 0)
				EraseSection(section);
		}

		public string[] GetSectionKeys(string section) => _sections.TryGetValue(section, out var s) ? s.Keys.ToArray() : System.Array.Empty<string>();
		public Variant GetValue(string section, string key, Variant @default = default) =>
			_sections.TryGetValue(section, out var s) && s.Values.TryGetValue(key, out var v) ? v : @default;
		public bool HasSection(string section) => _sections.ContainsKey(section);
		public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var s) && s.Values.ContainsKey(key);

		/// <summary>A null value erases the key (and the section once it is empty), as in Godot.</summary>
		public void SetValue(string section, string key, Variant value)
		{
			if (value.Obj == null)
			{
				EraseSectionKey(section, key);
				return;
			}
			if (!_sections.TryGetValue(section, out var s))
			{
				_sections[section] = s = (new List<string>(), new Dictionary<string, Variant>());
				_order.Add(section);
			}
			if (!s.Values.ContainsKey(key))
				s.Keys.Add(key);
			s.Values[key] = value;
		}

		/// <summary>Adds the file's values to those already held (as Godot does).</summary>
		public Error Load(string path)
		{
			string file = ProjectSettings.GlobalizePath(path);
			if (!System.IO.File.Exists(file))
				return Error.FileNotFound;
			string text;
			try { text = System.IO.File.ReadAllText(file); }
			catch (Exception) { return Error.CantOpen; }
			return Parse(text);
		}

		public Error Save(string path)
		{
			var sb = new StringBuilder();
			foreach (string section in _order)
			{
				if (sb.Length > 0)
					sb.Append('\n');
				if (section.Length > 0)
					sb.Append('[').Append(section.Replace("]", "\\]")).Append("]\n\n");
				var s = _sections[section];
				foreach (string key in s.Keys)
				{
					sb.Append(EncodeKey(key)).Append('=');
					WriteValue(sb, s.Values[key].Obj);
					sb.Append('\n');
				}
			}
			try { System.IO.File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString()); }
			catch (Exception) { return Error.CantOpen; }
			return Error.Ok;
		}

		/// <summary>Text of a value this stand-in does not model (e.g. <c>Transform2D(...)</c>); written back as it was read.</summary>
		private sealed class RawValue
		{
			public readonly string Text;
			public RawValue(string text) => Text = text;
			public override string ToString() => Text;
		}

		private static string EncodeKey(string key)
		{
			foreach (char c in key)
			{
				if (c == '=' || c == '"' || c == ';' || c == '[' || c == ']' || c < 33 || c > 126)
					return Quote(key);
			}
			return key;
		}

		private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

		private static string Real(double d, bool forceDot)
		{
			if (double.IsNaN(d)) return "nan";
			if (double.IsInfinity(d)) return d > 0 ? "inf" : "inf_neg";
			string s = d == 0 ? "0" : d.ToString("R", CultureInfo.InvariantCulture).Replace('E', 'e');
			return forceDot && !s.Contains('.') && !s.Contains('e') ? s + ".0" : s;
		}

		private static string Real(float f) => float.IsFinite(f) && f != 0 ? f.ToString("R", CultureInfo.InvariantCulture).Replace('E', 'e') : Real((double)f, false);

		private static void WriteValue(StringBuilder sb, object v)
		{
			switch (v)
			{
				case null: sb.Append("null"); break;
				case bool b: sb.Append(b ? "true" : "false"); break;
				case float f: { string s = Real(f); sb.Append(float.IsFinite(f) && !s.Contains('.') && !s.Contains('e') ? s + ".0" : s); break; }
				case double d: sb.Append(Real(d, true)); break;
				case StringName n: sb.Append('&').Append(Quote(n)); break;
				case string s: sb.Append(Quote(s)); break;
				case Enum e: sb.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture)); break;
				case ulong u: sb.Append(u); break;
				case sbyte or byte or short or ushort or int or uint or long: sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
				case Vector2 w: sb.Append("Vector2(").Append(Real(w.X)).Append(", ").Append(Real(w.Y)).Append(')'); break;
				case Vector2I w: sb.Append("Vector2i(").Append(w.X).Append(", ").Append(w.Y).Append(')'); break;
				case Rect2 r: sb.Append("Rect2(").Append(Real(r.Position.X)).Append(", ").Append(Real(r.Position.Y)).Append(", ").Append(Real(r.Size.X)).Append(", ").Append(Real(r.Size.Y)).Append(')'); break;
				case Color c: sb.Append("Color(").Append(Real(c.R)).Append(", ").Append(Real(c.G)).Append(", ").Append(Real(c.B)).Append(", ").Append(Real(c.A)).Append(')'); break;
				case string[] a: sb.Append("PackedStringArray(").Append(string.Join(", ", a.Select(Quote))).Append(')'); break;
				case byte[] a: sb.Append("PackedByteArray(").Append(string.Join(", ", a)).Append(')'); break;
				case Godot.Collections.Array a:
					sb.Append('[');
					for (int i = 0; i < a.Count; i++)
					{
						if (i > 0) sb.Append(", ");
						WriteValue(sb, a[i].Obj);
					}
					sb.Append(']');
					break;
				case Godot.Collections.Dictionary d:
					if (d.Count == 0) { sb.Append("{}"); break; }
					sb.Append("{\n");
					int count = 0;
					foreach (var pair in d)
					{
						if (count++ > 0) sb.Append(",\n");
						WriteValue(sb, pair.Key.Obj);
						sb.Append(": ");
						WriteValue(sb, pair.Value.Obj);
					}
					sb.Append("\n}");
					break;
				case RawValue r: sb.Append(r.Text); break;
				default: sb.Append(Quote(v.ToString())); break;
			}
		}

		private Error Parse(string text)
		{
			int p = 0;
			string section = "";
			while (true)
			{
				SkipBlank(text, ref p);
				if (p >= text.Length)
					return Error.Ok;
				if (text[p] == '[')
				{
					var name = new StringBuilder();
					for (p++; p < text.Length && text[p] != ']' && text[p] != '\n'; p++)
					{
						if (text[p] == '\\' && p + 1 < text.Length && text[p + 1] == ']')
							p++;
						name.Append(text[p]);
					}
					if (p >= text.Length || text[p] != ']')
						return Error.ParseError;
					p++;
					section = name.ToString();
					continue;
				}
				string key;
				if (text[p] == '"')
				{
					if (!ReadString(text, ref p, out key))
						return Error.ParseError;
				}
				else
				{
					int start = p;
					while (p < text.Length && text[p] != '=' && text[p] != '\n')
						p++;
					key = text[start..p].Trim();
				}
				SkipBlank(text, ref p);
				if (key.Length == 0 || p >= text.Length || text[p] != '=')
					return Error.ParseError;
				p++;
				if (!ReadValue(text, ref p, out object value))
					return Error.ParseError;
				SetValue(section, key, Variant.From(value));
			}
		}

		private static void SkipBlank(string s, ref int p)
		{
			while (p < s.Length)
			{
				if (char.IsWhiteSpace(s[p]))
					p++;
				else if (s[p] == ';')
					while (p < s.Length && s[p] != '\n') p++;
				else
					break;
			}
		}

		private static bool ReadString(string s, ref int p, out string value)
		{
			var sb = new StringBuilder();
			value = null;
			for (p++; p < s.Length; p++)
			{
				char c = s[p];
				if (c == '"')
				{
					p++;
					value = sb.ToString();
					return true;
				}
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}
				if (++p >= s.Length)
					return false;
				switch (s[p])
				{
					case 'n': sb.Append('\n'); break;
					case 't': sb.Append('\t'); break;
					case 'r': sb.Append('\r'); break;
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'u' when p + 4 < s.Length && int.TryParse(s.AsSpan(p + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code):
						sb.Append((char)code);
						p += 4;
						break;
					default: sb.Append(s[p]); break;
				}
			}
			return false;
		}

		private static bool ReadValue(string s, ref int p, out object value)
		{
			value = null;
			SkipBlank(s, ref p);
			if (p >= s.Length)
				return false;
			char c = s[p];
			if (c == '"' || ((c == '&' || c == '^') && p + 1 < s.Length && s[p + 1] == '"'))
			{
				if (c != '"')
					p++;
				bool ok = ReadString(s, ref p, out string str);
				// A ^"..." value is kept as a plain string in this stub. Godot reads that form as
				// a NodePath.
				value = c == '&' ? new StringName(str) : str;
				return ok;
			}
			if (c == '[' || c == '{')
			{
				var array = new Godot.Collections.Array();
				var dict = new Godot.Collections.Dictionary();
				char close = c == '[' ? ']' : '}';
				for (p++; ;)
				{
					SkipBlank(s, ref p);
					if (p < s.Length && s[p] == close)
					{
						p++;
						value = c == '[' ? array : dict;
						return true;
					}
					if (!ReadValue(s, ref p, out object item))
						return false;
					if (c == '{')
					{
						SkipBlank(s, ref p);
						if (p >= s.Length || s[p] != ':')
							return false;
						p++;
						if (!ReadValue(s, ref p, out object entry))
							return false;
						dict[Variant.From(item)] = Variant.From(entry);
					}
					else
						array.Add(Variant.From(item));
					SkipBlank(s, ref p);
					if (p < s.Length && s[p] == ',')
						p++;
					else if (p >= s.Length || s[p] != close)
						return false;
				}
			}
			int start = p;
			while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] is '_' or '.' or '+' or '-'))
				p++;
			string token = s[start..p];
			if (token.Length == 0)
				return false;
			if (p < s.Length && s[p] == '(')
			{
				var args = new List<object>();
				for (p++; ;)
				{
					SkipBlank(s, ref p);
					if (p < s.Length && s[p] == ')')
						break;
					if (!ReadValue(s, ref p, out object arg))
						return false;
					args.Add(arg);
					SkipBlank(s, ref p);
					if (p < s.Length && s[p] == ',')
						p++;
					else if (p >= s.Length || s[p] != ')')
						return false;
				}
				p++;
				value = Construct(token, args, s[start..p]);
				return true;
			}
			switch (token)
			{
				case "true": value = true; return true;
				case "false": value = false; return true;
				case "null" or "nil": return true;
				case "inf": value = double.PositiveInfinity; return true;
				case "inf_neg": value = double.NegativeInfinity; return true;
				case "nan": value = double.NaN; return true;
			}
			if (token.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
				value = l;
			else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
				value = d;
			else
				return false;
			return true;
		}

		private static object Construct(string type, List<object> args, string raw)
		{
			float F(int i) => Convert.ToSingle(args[i], CultureInfo.InvariantCulture);
			int I(int i) => Convert.ToInt32(args[i], CultureInfo.InvariantCulture);
			try
			{
				return type switch
				{
					"Vector2" when args.Count == 2 => new Vector2(F(0), F(1)),
					"Vector2i" when args.Count == 2 => new Vector2I(I(0), I(1)),
					"Rect2" when args.Count == 4 => new Rect2(F(0), F(1), F(2), F(3)),
					"Color" when args.Count is 3 or 4 => new Color(F(0), F(1), F(2), args.Count == 4 ? F(3) : 1f),
					"PackedStringArray" => args.Select(a => a?.ToString() ?? "").ToArray(),
					"PackedByteArray" when args.Count == 1 && args[0] is string b64 => Convert.FromBase64String(b64),
					"PackedByteArray" => args.Select(a => Convert.ToByte(a, CultureInfo.InvariantCulture)).ToArray(),
					_ => new RawValue(raw),
				};
			}
			catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
			{
				return new RawValue(raw);
			}
		}
	}

	/// <summary>Files under <c>res://</c>, <c>user://</c> (see <see cref="ProjectSettings.GlobalizePath"/>) or an absolute path.</summary>
	public class FileAccess : RefCounted
	{
		public static bool FileExists(string path) => System.IO.File.Exists(ProjectSettings.GlobalizePath(path));

		/// <summary>The file's bytes; empty when it cannot be read.</summary>
		public static byte[] GetFileAsBytes(string path)
		{
			try { return System.IO.File.ReadAllBytes(ProjectSettings.GlobalizePath(path)); }
			catch (Exception) { return System.Array.Empty<byte>(); }
		}
	}

	/// <summary>Pixels held as RGBA8, row by row; decoding and resampling are handed on to ImageSharp.</summary>
	public class Image : Resource
	{
		public enum Format
		{
			Rgba8 = 5,
		}
		public enum Interpolation
		{
			Bilinear = 1,
			Lanczos = 4,
		}

		// What Image.Load reads, as Godot's own loaders do (no GIF).
		private static readonly string[] LoadableExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tga" };

		private int _width;
		private int _height;
		private byte[] _data = System.Array.Empty<byte>();

		public Image() { }

		public static Image CreateEmpty(int width, int height, bool useMipmaps, Image.Format format) =>
			width > 0 && height > 0 ? new Image { _width = width, _height = height, _data = new byte[width * height * 4] } : null;

		public static Image LoadFromFile(string path)
		{
			var image = new Image();
			return image.Load(path) == Error.Ok ? image : null;
		}

		public new Resource Duplicate(bool subresources = false) => new Image { _width = _width, _height = _height, _data = (byte[])_data.Clone() };

		public int GetWidth() => _width;
		public int GetHeight() => _height;
		public bool IsEmpty() => _width == 0 || _height == 0;
		/// <summary>
		/// This stub always reports RGBA8, because every decode converts the pixels to it. Godot
		/// keeps a decoded file's own format, such as RGB8 for a JPEG.
		/// </summary>
		public Image.Format GetFormat() => Format.Rgba8;
		public byte[] GetData() => (byte[])_data.Clone();
		// Only RGBA8 is held.
		public void Convert(Image.Format format) { }

		public void SetData(int width, int height, bool useMipmaps, Image.Format format, byte[] data)
		{
			if (width <= 0 || height <= 0 || data == null || data.Length != width * height * 4)
			{
				GD.PushError($"Image.SetData: {data?.Length ?? 0} bytes do not make a {width}x{height} RGBA8 image.");
				return;
			}
			(_width, _height, _data) = (width, height, (byte[])data.Clone());
		}

		public Error Load(string path)
		{
			string file = ProjectSettings.GlobalizePath(path);
			if (!System.IO.File.Exists(file))
				return Error.FileNotFound;
			if (!LoadableExtensions.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
				return Error.Unavailable;
			byte[] bytes;
			try { bytes = System.IO.File.ReadAllBytes(file); }
			catch (Exception) { return Error.CantOpen; }
			return Decode(bytes, null);
		}

		public Error LoadJpgFromBuffer(byte[] buffer) => Decode(buffer, new SixLabors.ImageSharp.Formats.Jpeg.JpegDecoder());
		public Error LoadPngFromBuffer(byte[] buffer) => Decode(buffer, new SixLabors.ImageSharp.Formats.Png.PngDecoder());

		private Error Decode(byte[] bytes, SixLabors.ImageSharp.Formats.IImageDecoder decoder)
		{
			if (bytes == null || bytes.Length == 0)
				return Error.InvalidParameter;
			try
			{
				using var decoded = decoder == null ? SharpImage.Load<Rgba32>(bytes) : SharpImage.Load<Rgba32>(bytes, decoder);
				TakePixels(decoded);
				return Error.Ok;
			}
			catch (Exception)
			{
				return Error.ParseError;
			}
		}

		private void TakePixels(SixLabors.ImageSharp.Image<Rgba32> source)
		{
			var data = new byte[source.Width * source.Height * 4];
			source.CopyPixelDataTo(data);
			(_width, _height, _data) = (source.Width, source.Height, data);
		}

		public void Resize(int width, int height, Image.Interpolation interpolation = Image.Interpolation.Bilinear)
		{
			if (width <= 0 || height <= 0 || IsEmpty() || (width == _width && height == _height))
				return;
			using var image = SharpImage.LoadPixelData<Rgba32>(_data, _width, _height);
			var sampler = interpolation == Interpolation.Lanczos ? KnownResamplers.Lanczos3 : KnownResamplers.Triangle;
			image.Mutate(c => c.Resize(width, height, sampler));
			TakePixels(image);
		}

		public void Rotate90(ClockDirection direction)
		{
			var rotated = new byte[_data.Length];
			bool clockwise = direction == ClockDirection.Clockwise;
			for (int y = 0; y < _height; y++)
			{
				for (int x = 0; x < _width; x++)
				{
					int nx = clockwise ? _height - 1 - y : y, ny = clockwise ? x : _width - 1 - x;
					System.Array.Copy(_data, (y * _width + x) * 4, rotated, (ny * _height + nx) * 4, 4);
				}
			}
			(_width, _height, _data) = (_height, _width, rotated);
		}

		public Color GetPixel(int x, int y)
		{
			if (x < 0 || y < 0 || x >= _width || y >= _height)
				return default;
			int i = (y * _width + x) * 4;
			return new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f);
		}

		public void SetPixel(int x, int y, Color color)
		{
			if (x >= 0 && y >= 0 && x < _width && y < _height)
				Put((y * _width + x) * 4, color.R, color.G, color.B, color.A);
		}

		public void Fill(Color color)
		{
			for (int i = 0; i < _data.Length; i += 4)
				Put(i, color.R, color.G, color.B, color.A);
		}

		private void Put(int i, float r, float g, float b, float a)
		{
			static byte B(float v) => (byte)System.Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
			(_data[i], _data[i + 1], _data[i + 2], _data[i + 3]) = (B(r), B(g), B(b), B(a));
		}

		public void BlitRect(Image src, Rect2I srcRect, Vector2I dst) => CopyRect(src, srcRect, dst, false);

		/// <summary>Draws src over this image with alpha blending (Godot's Color.Blend).</summary>
		public void BlendRect(Image src, Rect2I srcRect, Vector2I dst) => CopyRect(src, srcRect, dst, true);

		private void CopyRect(Image src, Rect2I srcRect, Vector2I dst, bool blend)
		{
			if (src == null)
				return;
			int sx = srcRect.Position.X, sy = srcRect.Position.Y, w = srcRect.Size.X, h = srcRect.Size.Y, dx = dst.X, dy = dst.Y;
			if (sx < 0) { dx -= sx; w += sx; sx = 0; }
			if (sy < 0) { dy -= sy; h += sy; sy = 0; }
			if (dx < 0) { sx -= dx; w += dx; dx = 0; }
			if (dy < 0) { sy -= dy; h += dy; dy = 0; }
			w = System.Math.Min(w, System.Math.Min(src._width - sx, _width - dx));
			h = System.Math.Min(h, System.Math.Min(src._height - sy, _height - dy));
			if (w <= 0 || h <= 0)
				return;
			byte[] from = src == this ? (byte[])_data.Clone() : src._data;
			for (int y = 0; y < h; y++)
			{
				int si = ((sy + y) * src._width + sx) * 4, di = ((dy + y) * _width + dx) * 4;
				if (!blend)
				{
					System.Array.Copy(from, si, _data, di, w * 4);
					continue;
				}
				for (int x = 0; x < w; x++, si += 4, di += 4)
				{
					float oa = from[si + 3] / 255f;
					if (oa == 0)
						continue;
					float da = _data[di + 3] / 255f, keep = da * (1 - oa), a = keep + oa;
					float C(int k) => (_data[di + k] / 255f * keep + from[si + k] / 255f * oa) / a;
					Put(di, C(0), C(1), C(2), a);
				}
			}
		}
	}

	/// <summary>A texture made from an image; keeps its own copy of the pixels.</summary>
	public class ImageTexture : Texture2D
	{
		private Image _image = new();

		/// <summary>Null for a missing or empty image, as in Godot.</summary>
		public static ImageTexture CreateFromImage(Image image)
		{
			if (image == null || image.IsEmpty())
				return null;
			var texture = new ImageTexture();
			texture.Update(image);
			return texture;
		}

		public void Update(Image image)
		{
			if (image != null)
				_image = (Image)image.Duplicate();
		}

		public override int GetWidth() => _image.GetWidth();
		public override int GetHeight() => _image.GetHeight();
		public override Vector2 GetSize() => new(_image.GetWidth(), _image.GetHeight());
		public override Image GetImage() => (Image)_image.Duplicate();
	}

	public class StreamPeer : RefCounted
	{
		public virtual int GetAvailableBytes() => 0;

		/// <summary>Reads exactly <paramref name="bytes"/> bytes, waiting for them: <c>[Error, byte[]]</c>.</summary>
		public virtual Godot.Collections.Array GetData(int bytes) => Result(Error.Unavailable, System.Array.Empty<byte>());

		public Error PutData(ReadOnlySpan<byte> data) => PutData(data.ToArray());
		public virtual Error PutData(byte[] data) => Error.Unavailable;

		private protected static Godot.Collections.Array Result(Error error, byte[] data) => new() { (int)error, data };
	}

	/// <summary>Newer Godot's base of StreamPeerTcp; its Status is what GetStatus returns.</summary>
	public abstract class StreamPeerSocket : StreamPeer
	{
		public enum Status
		{
			None = 0,
			Connecting = 1,
			Connected = 2,
			Error = 3,
		}
	}

	/// <summary>A TCP client over a real socket, polled as in Godot: ConnectToHost starts, Poll advances the status.</summary>
	public class StreamPeerTcp : StreamPeerSocket
	{
		// Godot's network/limits/tcp/connect_timeout_seconds.
		private const ulong ConnectTimeoutMsec = 30_000;

		private TcpClient _client;
		private Task _connecting;
		private ulong _connectStartedMsec;
		private Status _status = Status.None;

		public StreamPeerTcp() { }

		public Error ConnectToHost(string host, int port)
		{
			// A second connect before DisconnectFromHost returns Failed here. Godot returns
			// ERR_ALREADY_IN_USE.
			if (_status != Status.None)
				return Error.Failed;
			if (string.IsNullOrEmpty(host) || port < 1 || port > 65535)
				return Error.InvalidParameter;
			_client = new TcpClient();
			// The host name is looked up inside the asynchronous connect here, so an unknown host
			// only shows up later as the Error status from Poll. Godot resolves the name first and
			// fails this call with ERR_CANT_RESOLVE.
			_connecting = _client.ConnectAsync(host, port);
			_connecting.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
			_connectStartedMsec = Time.GetTicksMsec();
			_status = Status.Connecting;
			return Error.Ok;
		}

		public void DisconnectFromHost()
		{
			_client?.Dispose();
			_client = null;
			_connecting = null;
			_status = Status.None;
		}

		public StreamPeerSocket.Status GetStatus() => _status;

		public Error Poll()
		{
			if (_status == Status.Connecting)
			{
				if (_connecting.IsCompletedSuccessfully)
					_status = Status.Connected;
				else if (_connecting.IsCompleted || Time.GetTicksMsec() - _connectStartedMsec > ConnectTimeoutMsec)
					return Fail();
				return Error.Ok;
			}
			if (_status != Status.Connected)
				return Error.Ok;
			try
			{
				var socket = _client.Client;
				if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
					DisconnectFromHost(); // the peer closed and everything it sent has been read
				else if (socket.Poll(0, SelectMode.SelectError))
					return Fail();
			}
			catch (Exception e) when (e is SocketException or ObjectDisposedException)
			{
				return Fail();
			}
			return Error.Ok;
		}

		public override int GetAvailableBytes()
		{
			try { return _status == Status.Connected ? _client.Available : 0; }
			catch (Exception e) when (e is SocketException or ObjectDisposedException) { return 0; }
		}

		public override Godot.Collections.Array GetData(int bytes) => Read(bytes, true);

		public override Error PutData(byte[] data)
		{
			if (_status != Status.Connected)
				return Error.Failed;
			try
			{
				if (data != null && data.Length > 0)
					_client.GetStream().Write(data, 0, data.Length);
				return Error.Ok;
			}
			catch (Exception e) when (e is System.IO.IOException or SocketException or ObjectDisposedException or InvalidOperationException)
			{
				DisconnectFromHost();
				return Error.Failed;
			}
		}

		private Godot.Collections.Array Read(int bytes, bool all)
		{
			if (bytes < 0)
				return Result(Error.InvalidParameter, System.Array.Empty<byte>());
			if (_status != Status.Connected)
				return Result(Error.Failed, System.Array.Empty<byte>());
			var buffer = new byte[bytes];
			int read = 0;
			try
			{
				int wanted = all ? bytes : System.Math.Min(bytes, _client.Available);
				var stream = _client.GetStream();
				while (read < wanted)
				{
					int n = stream.Read(buffer, read, wanted - read);
					if (n == 0)
					{
						DisconnectFromHost();
						return Result(Error.Failed, buffer[..read]);
					}
					read += n;
				}
			}
			catch (Exception e) when (e is System.IO.IOException or SocketException or ObjectDisposedException or InvalidOperationException)
			{
				Fail();
				return Result(Error.Failed, buffer[..read]);
			}
			return Result(Error.Ok, buffer[..read]);
		}

		private Error Fail()
		{
			DisconnectFromHost();
			_status = Status.Error;
			return Error.Failed;
		}
	}
}
