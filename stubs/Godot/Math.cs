// Part of the Godot engine stand-in (see Godot.cs): value types and math (Vector2, Rect2, Color, Transform2D, Mathf, GD).
using System.Globalization;

namespace Godot
{
	public struct Color : IEquatable<Color>
	{
		public float R;
		public float G;
		public float B;
		public float A;

		public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
		public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }

		// As Godot: an HTML code ("#rgb", "#rgba", "#rrggbb", "#rrggbbaa", '#' optional); otherwise a colour name,
		// of which this stand-in knows none, so it throws as Godot does for an unknown name.
		public Color(string code)
		{
			string hex = code != null && code.StartsWith('#') ? code[1..] : code;
			if (hex == null || !(hex.Length is 3 or 4 or 6 or 8) || !hex.All(Uri.IsHexDigit))
				throw new ArgumentOutOfRangeException(nameof(code), code, "Invalid HTML color code or unknown color name.");
			bool shortForm = hex.Length <= 4;
			int n = shortForm ? hex.Length : hex.Length / 2;
			float Part(int i) => shortForm
				? Convert.ToInt32(new string(hex[i], 2), 16) / 255f
				: Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f;
			R = Part(0); G = Part(1); B = Part(2); A = n == 4 ? Part(3) : 1f;
		}

		public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new Color(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

		public Color Lerp(Color to, float weight) => new Color(
			Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

		public static bool operator ==(Color left, Color right) => left.Equals(right);
		public static bool operator !=(Color left, Color right) => !left.Equals(right);
		public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
		public override bool Equals(object obj) => obj is Color other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(R, G, B, A);
		public override string ToString() => $"({Mathf.Str(R)}, {Mathf.Str(G)}, {Mathf.Str(B)}, {Mathf.Str(A)})";
	}

	public static class Colors
	{
		public static Color Black => new Color(0f, 0f, 0f, 1f);
		public static Color Red => new Color(1f, 0f, 0f, 1f);
		public static Color Transparent => new Color(1f, 1f, 1f, 0f);
		public static Color White => new Color(1f, 1f, 1f, 1f);
		public static Color Yellow => new Color(1f, 1f, 0f, 1f);
	}

	/// <summary>
	/// This stub writes only to the process's standard output and error, while Godot also shows
	/// these lines in the editor's Output panel and sends pushed errors and warnings to the
	/// debugger.
	/// </summary>
	public static class GD
	{
		public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
		public static void Print(string what) => Console.WriteLine(what);
		public static void PrintErr(string what) => Console.Error.WriteLine(what);
		public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
		public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
	}

	/// <summary>
	/// This stub holds only a subset of Godot's Mathf, and several double overloads are missing
	/// (Min, Abs, Floor and others), so such calls do not compile here.
	/// </summary>
	public static class Mathf
	{
		public const float Pi = 3.1415927f;
		public const float Tau = 6.2831855f;
		private const float Epsilon = 1e-06f;

		public static float Abs(float s) => Math.Abs(s);
		public static int Abs(int s) => Math.Abs(s);
		public static float AngleDifference(float from, float to)
		{
			float difference = (to - from) % Tau;
			return ((2f * difference) % Tau) - difference;
		}
		public static float Atan2(float y, float x) => MathF.Atan2(y, x);
		public static float Ceil(float s) => MathF.Ceiling(s);
		public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
		// Like GDScript's clamp: no exception when min > max (min wins then).
		public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
		public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
		public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
		public static float Cos(float s) => MathF.Cos(s);
		public static float DegToRad(float deg) => deg * (Pi / 180f);
		public static float Floor(float s) => MathF.Floor(s);
		public static int FloorToInt(float s) => (int)MathF.Floor(s);
		public static bool IsEqualApprox(float a, float b)
		{
			if (a == b)
				return true;
			float tolerance = Math.Max(Epsilon * Math.Abs(a), Epsilon);
			return Math.Abs(a - b) < tolerance;
		}
		public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
		public static double Max(double a, double b) => a > b ? a : b;
		public static float Max(float a, float b) => a > b ? a : b;
		public static int Max(int a, int b) => a > b ? a : b;
		public static float Min(float a, float b) => a < b ? a : b;
		public static int Min(int a, int b) => a < b ? a : b;
		public static float Pow(float x, float y) => MathF.Pow(x, y);
		public static float Round(float s) => MathF.Round(s);
		public static int RoundToInt(float s) => (int)MathF.Round(s);
		public static float Sin(float s) => MathF.Sin(s);
		public static float Sqrt(float s) => MathF.Sqrt(s);

		internal static string Str(float f) => f.ToString(CultureInfo.InvariantCulture);
	}

	public struct Rect2
	{
		public Rect2() { }
		public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
		public Rect2(float x, float y, float width, float height) { Position = new Vector2(x, y); Size = new Vector2(width, height); }

		public Vector2 Position { get; set; }
		public Vector2 Size { get; set; }
		public Vector2 End { get => Position + Size; set => Size = value - Position; }

		public Vector2 GetCenter() => Position + Size * 0.5f;
		public Rect2 Grow(float by) => new Rect2(Position.X - by, Position.Y - by, Size.X + by * 2f, Size.Y + by * 2f);

		public bool HasPoint(Vector2 point) =>
			point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

		public Rect2 Intersection(Rect2 b)
		{
			if (!Intersects(b))
				return new Rect2();
			var position = new Vector2(Math.Max(b.Position.X, Position.X), Math.Max(b.Position.Y, Position.Y));
			var end = new Vector2(Math.Min(b.End.X, End.X), Math.Min(b.End.Y, End.Y));
			return new Rect2(position, end - position);
		}

		public bool Intersects(Rect2 b, bool includeBorders = false)
		{
			if (includeBorders)
				return !(Position.X > b.End.X || End.X < b.Position.X || Position.Y > b.End.Y || End.Y < b.Position.Y);
			return !(Position.X >= b.End.X || End.X <= b.Position.X || Position.Y >= b.End.Y || End.Y <= b.Position.Y);
		}

		public override string ToString() => $"{Position}, {Size}";
	}

	/// <summary>
	/// This stub only stores position and size, while Godot's Rect2I also offers HasPoint,
	/// Intersects, Grow and the like.
	/// </summary>
	public struct Rect2I : IEquatable<Rect2I>
	{
		public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
		public Rect2I(int x, int y, int width, int height) { Position = new Vector2I(x, y); Size = new Vector2I(width, height); }

		public Vector2I Position { get; set; }
		public Vector2I Size { get; set; }
		public Vector2I End { get => Position + Size; set => Size = value - Position; }

		public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
		public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);
		public bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
		public override bool Equals(object obj) => obj is Rect2I other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(Position, Size);
		public override string ToString() => $"{Position}, {Size}";
	}

	// The 2x3 affine matrix: columns X and Y (the basis) and Origin (the translation).
	public struct Transform2D
	{
		public Vector2 X;
		public Vector2 Y;
		public Vector2 Origin;

		public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
		public Transform2D(float rotation, Vector2 origin)
		{
			float sin = MathF.Sin(rotation), cos = MathF.Cos(rotation);
			X = new Vector2(cos, sin); Y = new Vector2(-sin, cos); Origin = origin;
		}

		public static Transform2D Identity => new Transform2D(new Vector2(1f, 0f), new Vector2(0f, 1f), Vector2.Zero);

		public Transform2D AffineInverse()
		{
			float det = X.X * Y.Y - X.Y * Y.X;
			if (det == 0f)
				throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
			float idet = 1f / det;
			var inv = new Transform2D(new Vector2(Y.Y * idet, -X.Y * idet), new Vector2(-Y.X * idet, X.X * idet), Vector2.Zero);
			inv.Origin = inv.BasisXform(-Origin);
			return inv;
		}

		private Vector2 BasisXform(Vector2 v) => new Vector2(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);

		public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;

		public override string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
	}

	public struct Vector2 : IEquatable<Vector2>
	{
		public float X;
		public float Y;

		public Vector2(float x, float y) { X = x; Y = y; }

		public static Vector2 Zero => new Vector2(0f, 0f);
		public static Vector2 One => new Vector2(1f, 1f);
		public static Vector2 Up => new Vector2(0f, -1f);
		public static Vector2 Down => new Vector2(0f, 1f);
		public static Vector2 Left => new Vector2(-1f, 0f);
		public static Vector2 Right => new Vector2(1f, 0f);

		public float this[int index]
		{
			get => index switch { 0 => X, 1 => Y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
			set
			{
				switch (index)
				{
					case 0: X = value; break;
					case 1: Y = value; break;
					default: throw new ArgumentOutOfRangeException(nameof(index));
				}
			}
		}

		public float Length() => MathF.Sqrt(X * X + Y * Y);
		public float DistanceTo(Vector2 to) => (this - to).Length();
		public float DistanceSquaredTo(Vector2 to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);
		public bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);

		public Vector2 Normalized()
		{
			float lengthsq = X * X + Y * Y;
			if (lengthsq == 0f)
				return Zero;
			float length = MathF.Sqrt(lengthsq);
			return new Vector2(X / length, Y / length);
		}

		public Vector2 Rotated(float angle)
		{
			float sin = MathF.Sin(angle), cos = MathF.Cos(angle);
			return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
		}

		public static Vector2 operator +(Vector2 left, Vector2 right) => new Vector2(left.X + right.X, left.Y + right.Y);
		public static Vector2 operator -(Vector2 left, Vector2 right) => new Vector2(left.X - right.X, left.Y - right.Y);
		public static Vector2 operator -(Vector2 vec) => new Vector2(-vec.X, -vec.Y);
		public static Vector2 operator *(Vector2 vec, float scale) => new Vector2(vec.X * scale, vec.Y * scale);
		public static Vector2 operator *(float scale, Vector2 vec) => new Vector2(vec.X * scale, vec.Y * scale);
		public static Vector2 operator /(Vector2 vec, float divisor) => new Vector2(vec.X / divisor, vec.Y / divisor);
		public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
		public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

		public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
		public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => $"({Mathf.Str(X)}, {Mathf.Str(Y)})";
	}

	/// <summary>
	/// This stub has only addition, subtraction, equality and conversion to Vector2, while Godot's
	/// Vector2I also multiplies, divides and converts explicitly from Vector2.
	/// </summary>
	public struct Vector2I : IEquatable<Vector2I>
	{
		public int X;
		public int Y;

		public Vector2I(int x, int y) { X = x; Y = y; }

		public static Vector2I Zero => new Vector2I(0, 0);

		public static Vector2I operator +(Vector2I left, Vector2I right) => new Vector2I(left.X + right.X, left.Y + right.Y);
		public static Vector2I operator -(Vector2I left, Vector2I right) => new Vector2I(left.X - right.X, left.Y - right.Y);
		public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
		public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
		public static implicit operator Vector2(Vector2I value) => new Vector2(value.X, value.Y);

		public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
		public override bool Equals(object obj) => obj is Vector2I other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => $"({X}, {Y})";
	}
}
