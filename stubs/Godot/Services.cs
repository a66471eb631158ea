// Part of the Godot engine stand-in: engine services answering as a Linux desktop with one 1920x1080 screen and no devices.
namespace Godot
{
	public static class DisplayServer
	{
		public enum CursorShape
		{
			Arrow = 0,
			Hsize = 10,
		}
		public enum ScreenOrientation
		{
			Landscape = 0,
			Portrait = 1,
			ReverseLandscape = 2,
		}
		public enum VirtualKeyboardType
		{
			Default = 0,
		}
		public enum WindowFlags
		{
			Transparent = 3,
		}
		public enum WindowMode
		{
			Minimized = 1,
			Windowed = 0,
		}
		public enum WindowResizeEdge
		{
			Bottom = 6,
			BottomLeft = 5,
			BottomRight = 7,
			Left = 3,
			Right = 4,
			Top = 1,
			TopLeft = 0,
			TopRight = 2,
		}

		/// <summary>Newer Godot's orientation_changed signal; a desktop never raises it.</summary>
		public delegate void OrientationChangedEventHandler(long orientation);
		public static event OrientationChangedEventHandler OrientationChanged;

		/// <summary>The stand-in's screen: a 1920x1080 desktop; a test may turn it, as a phone's screen turns.</summary>
		public static Vector2I ScreenSize { get; set; } = new(1920, 1080);
		private static WindowMode _windowMode = WindowMode.Windowed;
		private static string _clipboard = "";
		private static int _attentionRequests;

		public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
		public static void CursorSetShape(DisplayServer.CursorShape shape) { }
		public static Godot.Collections.Array<Rect2> GetDisplayCutouts() => new();
		public static Rect2I GetDisplaySafeArea() => new(0, 0, ScreenSize.X, ScreenSize.Y);
		public static int GetScreenCount() => 1;
		public static bool IsTouchscreenAvailable() => false;
		// The mouse, as the host's mouse events pushed through SceneTree.PushInput move it: screen position, held buttons.
		private static Vector2I _mousePosition;
		private static MouseButtonMask _mouseButtons;
		public static MouseButtonMask MouseGetButtonState() => _mouseButtons;
		public static Vector2I MouseGetPosition() => _mousePosition;

		internal static void TrackMouse(InputEventMouse mouse)
		{
			_mousePosition = WindowGetPosition() + new Vector2I((int)mouse.Position.X, (int)mouse.Position.Y);
			if (mouse is InputEventMouseButton { ButtonIndex: > 0 } button)
			{
				var bit = (MouseButtonMask)(1 << ((int)button.ButtonIndex - 1));
				_mouseButtons = button.Pressed ? _mouseButtons | bit : _mouseButtons & ~bit;
			}
		}
		public static DisplayServer.ScreenOrientation ScreenGetOrientation(int screen = -1) =>
			ScreenSize.Y > ScreenSize.X ? ScreenOrientation.Portrait : ScreenOrientation.Landscape;
		public static Vector2I ScreenGetPosition(int screen = -1) => new(0, 0);
		public static Vector2I ScreenGetSize(int screen = -1) => ScreenSize;
		public static int VirtualKeyboardGetHeight() => 0;
		public static void VirtualKeyboardShow(string existingText, Rect2? position = null, DisplayServer.VirtualKeyboardType type = DisplayServer.VirtualKeyboardType.Default, int maxLength = -1, int cursorStart = -1, int cursorEnd = -1) { }
		public static DisplayServer.WindowMode WindowGetMode(int windowId = 0) => _windowMode;
		public static void WindowSetMode(DisplayServer.WindowMode mode, int windowId = 0) => _windowMode = mode;

		/// <summary>The main window, sized from the project's viewport settings and centred on the screen.</summary>
		public static Vector2I WindowGetSize(int windowId = 0) =>
			new(ProjectSettings.GetSetting("display/window/size/viewport_width").AsInt32(), ProjectSettings.GetSetting("display/window/size/viewport_height").AsInt32());
		public static Vector2I WindowGetPosition(int windowId = 0)
		{
			var size = WindowGetSize(windowId);
			return new((ScreenSize.X - size.X) / 2, (ScreenSize.Y - size.Y) / 2);
		}
		public static void WindowMoveToForeground(int windowId = 0) { }
		public static void WindowRequestAttention(int windowId = 0) => System.Threading.Interlocked.Increment(ref _attentionRequests);
		/// <summary>How often WindowRequestAttention was called (for tests; Godot only requests it).</summary>
		public static int AttentionRequestCount => _attentionRequests;
		public static void WindowSetFlag(DisplayServer.WindowFlags flag, bool enabled, int windowId = 0) { }
	}

	public static class Input
	{
		public static bool IsMouseButtonPressed(MouseButton button) => false;
	}

	public static class OS
	{
		/// <summary>The platform's feature tags: a Linux desktop PC; a test may run as another platform by changing them.</summary>
		public static HashSet<string> Features { get; } = new() { "pc", "linux", "linuxbsd", "64", "x86_64" };
		private static string _uniqueId;

		public static string GetLocale() => "en_US";
		public static string GetLocaleLanguage() => "en";
		public static bool HasFeature(string tagName) => tagName != null && Features.Contains(tagName);
		/// <summary>Nothing is opened here.</summary>
		public static Error ShellOpen(string uri) => Error.Ok;

		/// <summary>As Godot on Linux: the machine id, or empty.</summary>
		public static string GetUniqueId()
		{
			if (_uniqueId == null)
			{
				try { _uniqueId = System.IO.File.ReadAllText("/etc/machine-id").Trim(); }
				catch (Exception) { _uniqueId = ""; }
			}
			return _uniqueId;
		}
	}

	/// <summary>Where <c>user://</c> and <c>res://</c> lie on disk, and the settings of <c>project.godot</c>.</summary>
	public static class ProjectSettings
	{
		private static readonly object Gate = new();
		// Engine defaults that callers read without the project setting them.
		private static readonly Dictionary<string, Variant> Defaults = new()
		{
			["display/window/size/viewport_width"] = 1152,
			["display/window/size/viewport_height"] = 648,
		};
		private static string _userDataDir;
		private static string _resourceRoot;
		private static string _ensuredUserDir;
		private static string _projectFile;
		private static ConfigFile _project;

		/// <summary>The folder behind <c>user://</c>; settable by tests and hosts. Default as Godot on Linux:
		/// <c>$XDG_DATA_HOME/godot/app_userdata/&lt;application/config/name&gt;</c>. Created when first used.</summary>
		public static string UserDataDir
		{
			get => _userDataDir ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify) is { Length: > 0 } data ? data : System.IO.Path.GetTempPath(),
				"godot", "app_userdata", GetSetting("application/config/name", "[unnamed project]").AsString());
			set => _userDataDir = value;
		}

		/// <summary>The folder behind <c>res://</c> (the one holding <c>project.godot</c>); settable, default the current directory.</summary>
		public static string ResourceRoot
		{
			get => _resourceRoot ?? System.IO.Directory.GetCurrentDirectory();
			set => _resourceRoot = value;
		}

		/// <summary><c>user://x</c> and <c>res://x</c> as paths on disk; other paths are returned as they are.</summary>
		public static string GlobalizePath(string path)
		{
			if (path == null)
				return "";
			if (path.StartsWith("res://", StringComparison.Ordinal))
				return ResourceRoot.TrimEnd('/') + path[5..];
			if (!path.StartsWith("user://", StringComparison.Ordinal))
				return path;
			string root = UserDataDir;
			if (root != _ensuredUserDir)
			{
				System.IO.Directory.CreateDirectory(root);
				_ensuredUserDir = root;
			}
			return root.TrimEnd('/') + path[6..];
		}

		/// <summary>A setting of <c>project.godot</c> under <see cref="ResourceRoot"/> (<c>section/key</c>), else the engine default, else <paramref name="defaultValue"/>.</summary>
		public static Variant GetSetting(string name, Variant defaultValue = default)
		{
			int slash = name.IndexOf('/');
			string section = slash < 0 ? "" : name[..slash], key = name[(slash + 1)..];
			var project = Project();
			if (project.HasSectionKey(section, key))
				return project.GetValue(section, key);
			return Defaults.TryGetValue(name, out var value) ? value : defaultValue;
		}

		private static ConfigFile Project()
		{
			string file = System.IO.Path.Combine(ResourceRoot, "project.godot");
			lock (Gate)
			{
				if (_project == null || _projectFile != file)
				{
					var project = new ConfigFile();
					project.Load(file);
					(_project, _projectFile) = (project, file);
				}
				return _project;
			}
		}
	}

	public static class ResourceLoader
	{
		public enum CacheMode
		{
			Reuse = 1,
		}

		private static readonly string[] TextureExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tga" };
		private static readonly Dictionary<string, Resource> Cache = new();

		public static bool Exists(string path, string typeHint = "") => System.IO.File.Exists(ProjectSettings.GlobalizePath(path));

		/// <summary>Image files load as an ImageTexture; nothing else loads here (scenes and other resources are absent): null.</summary>
		public static Resource Load(string path, string typeHint = "", ResourceLoader.CacheMode cacheMode = ResourceLoader.CacheMode.Reuse)
		{
			string file = ProjectSettings.GlobalizePath(path);
			lock (Cache)
			{
				if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(file, out var cached))
					return cached;
			}
			if (!TextureExtensions.Contains(System.IO.Path.GetExtension(file).ToLowerInvariant()))
				return null;
			var texture = ImageTexture.CreateFromImage(Image.LoadFromFile(file));
			if (texture != null && cacheMode == CacheMode.Reuse)
			{
				lock (Cache)
					Cache[file] = texture;
			}
			return texture;
		}

		public static T Load<T>(string path, string typeHint = null, ResourceLoader.CacheMode cacheMode = ResourceLoader.CacheMode.Reuse) where T : class =>
			Load(path, typeHint ?? "", cacheMode) as T;
	}

	public static class ThemeDB
	{
		private static Font _fallbackFont;
		public static Font FallbackFont { get => _fallbackFont ??= new SystemFont(); set => _fallbackFont = value; }
	}

	public static class Time
	{
		// Ticks count from the start of the process, as Godot's count from the engine's start.
		private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
		private static readonly ulong StartOffsetMsec = ProcessAgeMsec();

		public static ulong GetTicksMsec() => StartOffsetMsec + (ulong)Clock.ElapsedMilliseconds;

		private static ulong ProcessAgeMsec()
		{
			try { return (ulong)System.Math.Max(0, (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds); }
			catch (Exception) { return 0; }
		}
	}

	public class Translation : Resource
	{
		private readonly Dictionary<string, StringName> _messages = new();

		public Translation() { }
		public string Locale { get; set; } = "en";
		// As Godot's plain Translation, the context is not kept.
		public void AddMessage(StringName srcMessage, StringName xlatedMessage, StringName context = null) => _messages[srcMessage ?? ""] = xlatedMessage;
		/// <summary>The translated message, or an empty name when there is none.</summary>
		public StringName GetMessage(StringName srcMessage, StringName context = null) =>
			_messages.TryGetValue(srcMessage ?? "", out var message) && message != null ? message : "";
	}

	public static class TranslationServer
	{
		private const string FallbackLocale = "en";
		private static readonly List<Translation> Translations = new();
		private static string _locale = OS.GetLocale();

		public static void AddTranslation(Translation translation)
		{
			if (translation != null && !Translations.Contains(translation))
				Translations.Add(translation);
		}

		/// <summary>Newer Godot: the translations of a locale, exactly or by language.</summary>
		public static Godot.Collections.Array<Translation> FindTranslations(string locale, bool exact)
		{
			var found = new Godot.Collections.Array<Translation>();
			foreach (var t in Translations)
			{
				if (exact ? t.Locale == locale : Match(locale, t.Locale) > 0)
					found.Add(t);
			}
			return found;
		}

		public static void SetLocale(string locale) => _locale = locale ?? FallbackLocale;

		/// <summary>The message in the current locale, else in the fallback locale (en), else the message itself.</summary>
		public static StringName Translate(StringName message, StringName context = null) =>
			message == null ? null : Find(message, _locale) ?? Find(message, FallbackLocale) ?? message;

		private static StringName Find(StringName message, string locale)
		{
			StringName best = null;
			int bestScore = 0;
			foreach (var t in Translations)
			{
				int score = Match(locale, t.Locale);
				if (score == 0 || score < bestScore)
					continue;
				var text = t.GetMessage(message);
				if (string.IsNullOrEmpty(text))
					continue;
				(best, bestScore) = (text, score);
				if (score == 10)
					break;
			}
			return best;
		}

		// 10 for the same locale, 5 for the same language ("en" and "en_US"), 0 otherwise.
		private static int Match(string a, string b)
		{
			if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
				return 0;
			a = a.Replace('-', '_').ToLowerInvariant();
			b = b.Replace('-', '_').ToLowerInvariant();
			if (a == b)
				return 10;
			return a.Split('_')[0] == b.Split('_')[0] ? 5 : 0;
		}
	}
}
