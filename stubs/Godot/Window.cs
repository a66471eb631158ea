// Part of the Godot engine stand-in (see Godot.cs): windows (the root window and the project's own) and tweens.
namespace Godot
{
	public class Window : Viewport
	{
		public enum ContentScaleAspectEnum { Expand = 4 }
		public enum ContentScaleModeEnum { Disabled = 0, CanvasItems = 1 }
		public enum ModeEnum { Windowed = 0 }
		public new class MethodName : Viewport.MethodName
		{
			public static readonly StringName GrabFocus = "GrabFocus";
		}
		public new class SignalName : Viewport.SignalName
		{
			public static readonly StringName CloseRequested = "CloseRequested";
		}
		public new class PropertyName : Viewport.PropertyName { }

		private static int _nextWindowId = 1;
		private readonly int _windowId = _nextWindowId++;
		private readonly Dictionary<string, object> _themeOverrides = new();
		private Vector2I _size = new(100, 100);
		private bool _visible = true;
		private bool _focused;

		public event Action CloseRequested;
		public event Action VisibilityChanged;

		public Window() { }

		public string Title { get; set; } = "";
		public Vector2I Position { get; set; }
		public Vector2I MinSize { get; set; }
		public ModeEnum Mode { get; set; }
		public bool AlwaysOnTop { get; set; }
		public bool Borderless { get; set; }
		public bool Exclusive { get; set; }
		public bool Transient { get; set; }
		public bool Transparent { get; set; }
		public bool Unresizable { get; set; }
		public bool WrapControls { get; set; }
		public int CurrentScreen { get; set; }
		public ContentScaleAspectEnum ContentScaleAspect { get; set; }
		public float ContentScaleFactor { get; set; } = 1f;
		public ContentScaleModeEnum ContentScaleMode { get; set; }
		public Vector2I ContentScaleSize { get; set; }

		public Vector2I Size
		{
			get => _size;
			set
			{
				var clamped = new Vector2I(Math.Max(value.X, MinSize.X), Math.Max(value.Y, MinSize.Y));
				if (clamped == _size)
					return;
				_size = clamped;
				RaiseSizeChanged();
				NotifyTree((int)NotificationWMSizeChanged);
			}
		}

		internal override Vector2 VisibleSize => new Vector2(_size.X, _size.Y);

		public bool Visible
		{
			get => _visible;
			set
			{
				if (_visible == value)
					return;
				_visible = value;
				VisibilityChanged?.Invoke();
			}
		}

		public void Show() => Visible = true;
		public void Hide() => Visible = false;

		public void Popup(Rect2I? rect = null)
		{
			if (rect is { } r)
			{
				Position = r.Position;
				Size = r.Size;
			}
			Show();
		}

		public void PopupCentered(Vector2I? minsize = null)
		{
			if (minsize is { } m)
				Size = new Vector2I(Math.Max(Size.X, m.X), Math.Max(Size.Y, m.Y));
			var screen = DisplayServer.ScreenGetSize();
			Position = new Vector2I((screen.X - Size.X) / 2, (screen.Y - Size.Y) / 2);
			Show();
		}

		public void ResetSize() => Size = new Vector2I((int)GetContentsMinimumSize().X, (int)GetContentsMinimumSize().Y);

		public Vector2 GetContentsMinimumSize()
		{
			var min = Vector2.Zero;
			foreach (var child in Children)
				if (child is Control c && c.Visible)
					min = new Vector2(Math.Max(min.X, c.GetCombinedMinimumSize().X), Math.Max(min.Y, c.GetCombinedMinimumSize().Y));
			return min;
		}

		public int GetWindowId() => _windowId;
		public void GrabFocus() => _focused = true;
		public bool HasFocus() => _focused;
		/// <summary>
		/// Both are empty; in Godot they hand an interactive move or resize of the window to the
		/// window manager.
		/// </summary>
		public void StartDrag() { }
		public void StartResize(DisplayServer.WindowResizeEdge edge) { }

		/// <summary>What the window manager does when the user closes the window.</summary>
		public void RequestClose()
		{
			CloseRequested?.Invoke();
			RaiseConnected(SignalName.CloseRequested);
		}

		public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
		public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
		public void AddThemeFontOverride(StringName name, Font font) => _themeOverrides["font/" + name] = font;
		public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
		public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;
	}

	public class Tweener : RefCounted
	{
		internal double Duration;
		internal double Elapsed;
		internal virtual void Apply(double t) { }
	}

	public class PropertyTweener : Tweener
	{
		private readonly GodotObject _target;
		private readonly System.Reflection.PropertyInfo _property;
		private readonly string _component;
		private readonly Variant _final;
		private object _from;
		internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
		{
			_target = target;
			string[] parts = property.Split(':');
			_property = target.GetType().GetProperty(GodotObject.ToPascal(parts[0]));
			_component = parts.Length > 1 ? parts[1] : null;
			_final = final;
			Duration = duration;
		}
		/// <summary>
		/// The argument is ignored here and on MethodTweener, while Godot uses it to pick the
		/// easing curve.
		/// </summary>
		public PropertyTweener SetEase(Tween.EaseType ease) => this;
		public PropertyTweener SetTrans(Tween.TransitionType trans) => this;

		internal override void Apply(double t)
		{
			if (_property == null || !GodotObject.IsInstanceValid(_target))
				return;
			if (_component == null)
			{
				_from ??= _property.GetValue(_target);
				_property.SetValue(_target, Tween.Interpolate(_from, _final.ConvertTo(_property.PropertyType), t));
				return;
			}
			object whole = _property.GetValue(_target);
			_from ??= Component(whole);
			float value = (float)Tween.Interpolate(_from, _final.AsSingle(), t);
			// Only r, g, b and a of a Color and x and y of a Vector2 are written; any other type
			// keeps its value, while Godot also tweens indexed subproperties of other types.
			_property.SetValue(_target, whole switch
			{
				Color c => _component switch { "r" => new Color(value, c.G, c.B, c.A), "g" => new Color(c.R, value, c.B, c.A), "b" => new Color(c.R, c.G, value, c.A), _ => new Color(c.R, c.G, c.B, value) },
				Vector2 v => _component == "x" ? new Vector2(value, v.Y) : new Vector2(v.X, value),
				_ => whole,
			});
		}

		private object Component(object whole) => whole switch
		{
			Color c => _component switch { "r" => c.R, "g" => c.G, "b" => c.B, _ => c.A },
			Vector2 v => _component == "x" ? v.X : v.Y,
			_ => 0f,
		};
	}

	public class MethodTweener : Tweener
	{
		private readonly Callable _method;
		private readonly Variant _from;
		private readonly Variant _to;
		internal MethodTweener(Callable method, Variant from, Variant to, double duration)
		{
			_method = method;
			_from = from;
			_to = to;
			Duration = duration;
		}
		public MethodTweener SetEase(Tween.EaseType ease) => this;
		public MethodTweener SetTrans(Tween.TransitionType trans) => this;
		internal override void Apply(double t) => _method.Call(Variant.From(Tween.Interpolate(_from.Obj, _to.Obj, t)));
	}

	public class CallbackTweener : Tweener
	{
		private readonly Callable _callback;
		internal CallbackTweener(Callable callback) => _callback = callback;
		internal override void Apply(double t)
		{
			if (t >= 1)
				_callback.Call();
		}
	}

	public class IntervalTweener : Tweener
	{
		internal IntervalTweener(double time) => Duration = time;
	}

	/// <summary>Steps run in sequence; steps added in parallel run together. Values interpolate linearly.</summary>
	public class Tween : RefCounted
	{
		public enum EaseType { In = 0, Out = 1, InOut = 2 }
		public enum TransitionType { Linear = 0, Sine = 1, Quad = 4, Cubic = 7, Back = 10 }

		private readonly Node _owner;
		private readonly List<List<Tweener>> _steps = new();
		private bool _parallel;
		private bool _nextParallel;
		private bool _killed;
		private int _loops = 1;
		private int _step;
		public event Action Finished;

		internal Tween(Node owner) => _owner = owner;

		public bool IsValid() => !_killed;
		public void Kill() => _killed = true;
		public Tween SetEase(EaseType ease) => this;
		public Tween SetTrans(TransitionType trans) => this;
		public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
		public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
		public Tween Parallel() { _nextParallel = true; return this; }
		public Tween Chain() { _nextParallel = false; _steps.Add(new List<Tweener>()); return this; }

		private T Append<T>(T tweener) where T : Tweener
		{
			if ((_parallel || _nextParallel) && _steps.Count > 0)
				_steps[^1].Add(tweener);
			else
				_steps.Add(new List<Tweener> { tweener });
			_nextParallel = false;
			return tweener;
		}

		public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
			Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));
		public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) => Append(new MethodTweener(method, from, to, duration));
		public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
		public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

		/// <summary>Advances by one frame; false once finished or killed.</summary>
		internal bool Advance(double delta)
		{
			if (_killed || (_owner != null && !IsInstanceValid(_owner)))
				return false;
			while (_step < _steps.Count)
			{
				var step = _steps[_step];
				bool done = true;
				foreach (var tw in step)
				{
					tw.Elapsed += delta;
					double t = tw.Duration <= 0 ? 1 : Math.Min(1, tw.Elapsed / tw.Duration);
					tw.Apply(t);
					if (t < 1)
						done = false;
				}
				if (!done)
					return true;
				_step++;
				// Time left over after a step ends is dropped. With two 0.3 s steps and a 0.5 s
				// frame, the first step ends and the second is applied at t = 0. The second step
				// then waits for the next frame's delta instead of starting 0.2 s in. Godot
				// carries the remainder into the next step.
				delta = 0;
			}
			if (_loops != 1 && _steps.Count > 0)
			{
				if (_loops > 1)
					_loops--;
				_step = 0;
				foreach (var tw in _steps.SelectMany(s => s))
					tw.Elapsed = 0;
				return true;
			}
			_killed = true;
			Finished?.Invoke();
			return false;
		}

		/// <summary>
		/// Only float, double, int, Vector2 and Color pairs blend. Any other pair, such as Vector3
		/// or mismatched types, holds the start value and jumps to the end at t = 1, while Godot
		/// blends more Variant types.
		/// </summary>
		internal static object Interpolate(object from, object to, double t)
		{
			float f = (float)t;
			return (from, to) switch
			{
				(float a, float b) => a + (b - a) * f,
				(double a, double b) => a + (b - a) * t,
				(int a, int b) => (int)Math.Round(a + (b - a) * t),
				(Vector2 a, Vector2 b) => a + (b - a) * f,
				(Color a, Color b) => new Color(a.R + (b.R - a.R) * f, a.G + (b.G - a.G) * f, a.B + (b.B - a.B) * f, a.A + (b.A - a.A) * f),
				_ => t >= 1 ? to : from,
			};
		}
	}
}
