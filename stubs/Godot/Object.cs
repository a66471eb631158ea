// Part of the Godot engine stand-in (see Godot.cs): objects, names, variants, callables, signals by name,
// and the plain types that Godot's source generator output names.
using System.Reflection;

namespace Godot
{
	public class GodotObject : IDisposable
	{
		public class MethodName { }
		public class SignalName { }
		public class PropertyName { }

		private static ulong _nextId = 1;
		private readonly ulong _instanceId = _nextId++;
		private Dictionary<string, Variant> _meta;
		private Dictionary<string, List<Callable>> _connections;
		internal bool Freed;

		public const long NotificationPredelete = 1;

		public ulong GetInstanceId() => _instanceId;
		public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;
		public virtual bool IsQueuedForDeletion() => Freed;
		public virtual void _Notification(int what) { }

		public virtual void Free()
		{
			if (Freed)
				return;
			_Notification((int)NotificationPredelete);
			Freed = true;
		}

		/// <summary>
		/// Empty body: nothing is released, unlike Godot, where Dispose releases the native handle
		/// the C# object holds.
		/// </summary>
		public void Dispose() { }

		public Variant GetMeta(StringName name, Variant @default = default) =>
			_meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
		public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);
		public void RemoveMeta(StringName name) => _meta?.Remove(name);
		public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;

		/// <summary>
		/// The flags are ignored, so deferred and one-shot connections run at once and stay
		/// connected; Godot honours them.
		/// </summary>
		public Error Connect(StringName signal, Callable callable, uint flags = 0)
		{
			var list = (_connections ??= new()).TryGetValue(signal, out var l) ? l : _connections[signal] = new List<Callable>();
			if (list.Contains(callable))
				return Error.InvalidParameter;
			list.Add(callable);
			return Error.Ok;
		}

		/// <summary>
		/// A callable that is not connected is skipped silently here, where Godot prints an error.
		/// </summary>
		public void Disconnect(StringName signal, Callable callable)
		{
			if (_connections != null && _connections.TryGetValue(signal, out var list))
				list.Remove(callable);
		}

		/// <summary>
		/// Each entry has flags 0 and the signal as a plain string, where Godot gives the
		/// connection's flags and a Signal value.
		/// </summary>
		public Godot.Collections.Array<Godot.Collections.Dictionary> GetSignalConnectionList(StringName signal)
		{
			var result = new Godot.Collections.Array<Godot.Collections.Dictionary>();
			if (_connections != null && _connections.TryGetValue(signal, out var list))
			{
				foreach (var c in list)
					result.Add(new Godot.Collections.Dictionary { { "signal", (string)signal }, { "callable", c }, { "flags", 0 } });
			}
			return result;
		}

		/// <summary>Raises a signal by name: the project's generated [Signal] events, then every Connect-ed callable.</summary>
		public Error EmitSignal(StringName signal, params Variant[] args)
		{
			var native = new NativeInterop.godot_variant[args.Length];
			for (int i = 0; i < args.Length; i++)
				native[i] = new NativeInterop.godot_variant(args[i].Obj);
			RaiseGodotClassSignalCallbacks(new NativeInterop.godot_string_name(signal), new NativeInterop.NativeVariantPtrArgs(native));
			RaiseBuiltinEvent(signal, args);
			RaiseConnected(signal, args);
			// Always Ok, even for a signal that was never declared, where Godot returns
			// Error.Unavailable.
			return Error.Ok;
		}

		// The engine's own signals are C# events of the stand-in's classes: raise the one of that name.
		private void RaiseBuiltinEvent(string signal, Variant[] args)
		{
			for (var t = GetType(); t != null; t = t.BaseType)
			{
				if (t.Assembly != typeof(GodotObject).Assembly)
					continue;
				var field = t.GetField(signal, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
				if (field?.GetValue(this) is not Delegate handler)
					continue;
				var ps = handler.Method.GetParameters();
				var values = new object[ps.Length];
				for (int i = 0; i < ps.Length && i < args.Length; i++)
					values[i] = args[i].ConvertTo(ps[i].ParameterType);
				handler.DynamicInvoke(values);
				return;
			}
		}

		internal void RaiseConnected(StringName signal, params Variant[] args)
		{
			if (_connections == null || !_connections.TryGetValue(signal, out var list) || list.Count == 0)
				return;
			foreach (var c in list.ToArray())
				c.Call(args);
		}

		public Variant Call(StringName method, params Variant[] args) => InvokeByName(this, method, args);

		public Variant CallDeferred(StringName method, params Variant[] args)
		{
			SceneTree.Deferred(() => { if (IsInstanceValid(this)) InvokeByName(this, method, args); });
			return default;
		}

		public bool HasMethod(StringName method) => FindMethod(GetType(), method, -1) != null;

		public void Set(StringName property, Variant value)
		{
			var p = GetType().GetProperty(ToPascal(property), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			p?.SetValue(this, value.ConvertTo(p.PropertyType));
		}

		internal static string ToPascal(string name)
		{
			if (!name.Contains('_'))
				return name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..] : name;
			return string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(s => char.ToUpperInvariant(s[0]) + s[1..]));
		}

		internal static MethodInfo FindMethod(Type type, string name, int argCount)
		{
			const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
			for (var t = type; t != null; t = t.BaseType)
			{
				foreach (var m in t.GetMethods(all | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name && m.Name != ToPascal(name))
						continue;
					var ps = m.GetParameters();
					if (argCount < 0 || ps.Length == argCount || (ps.Length > argCount && ps.Skip(argCount).All(p => p.HasDefaultValue)))
						return m;
				}
			}
			return null;
		}

		internal static Variant InvokeByName(object target, string method, Variant[] args)
		{
			// A method that is not found throws MissingMethodException here, where Godot's Call
			// prints an error and returns a null Variant.
			var m = FindMethod(target.GetType(), method, args.Length)
				?? throw new MissingMethodException(target.GetType().Name, method);
			var ps = m.GetParameters();
			var values = new object[ps.Length];
			for (int i = 0; i < ps.Length; i++)
				values[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : ps[i].DefaultValue;
			try
			{
				return Variant.From(m.Invoke(m.IsStatic ? null : target, values));
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		// What Godot's source generator overrides.
		protected virtual bool InvokeGodotClassMethod(in NativeInterop.godot_string_name method, NativeInterop.NativeVariantPtrArgs args, out NativeInterop.godot_variant ret)
		{
			ret = default;
			return false;
		}
		protected virtual bool HasGodotClassMethod(in NativeInterop.godot_string_name method) => false;
		protected virtual void RaiseGodotClassSignalCallbacks(in NativeInterop.godot_string_name signal, NativeInterop.NativeVariantPtrArgs args) { }
		protected virtual bool HasGodotClassSignal(in NativeInterop.godot_string_name signal) => false;
		protected virtual bool SetGodotClassPropertyValue(in NativeInterop.godot_string_name name, in NativeInterop.godot_variant value) => false;
		protected virtual bool GetGodotClassPropertyValue(in NativeInterop.godot_string_name name, out NativeInterop.godot_variant value)
		{
			value = default;
			return false;
		}
		protected virtual void SaveGodotObjectData(Bridge.GodotSerializationInfo info) { }
		protected virtual void RestoreGodotObjectData(Bridge.GodotSerializationInfo info) { }
	}

	public class RefCounted : GodotObject { }

	public sealed class StringName : IEquatable<StringName>
	{
		private readonly string _value;
		public StringName() : this("") { }
		public StringName(string name) => _value = name ?? "";
		public override string ToString() => _value;
		public bool IsEmpty => _value.Length == 0;
		public bool Equals(StringName other) => other is not null && other._value == _value;
		public override bool Equals(object obj) => obj is StringName s && Equals(s);
		public override int GetHashCode() => _value.GetHashCode();
		public static bool operator ==(StringName left, StringName right) => left is null ? right is null : left.Equals(right);
		public static bool operator !=(StringName left, StringName right) => !(left == right);
		public static implicit operator string(StringName from) => from?._value;
		public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
	}

	public sealed class NodePath
	{
		private readonly string _path;
		public NodePath() : this("") { }
		public NodePath(string path) => _path = path ?? "";
		public override string ToString() => _path;
		public bool IsEmpty => _path.Length == 0;
		public static implicit operator NodePath(string from) => new NodePath(from);
		public static implicit operator string(NodePath from) => from?._path;
	}

	/// <summary>A value of any type, as Godot passes them; holds the boxed value.</summary>
	public struct Variant
	{
		/// <summary>
		/// Only these kinds are told apart: any other value, such as a Color, an array or a
		/// dictionary, reports Object here, while Godot gives each its own type.
		/// </summary>
		public enum Type { Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Object = 24 }

		internal object Obj;
		public Variant() { Obj = null; }
		private Variant(object obj) { Obj = obj; }
		public Type VariantType => Obj switch
		{
			null => Type.Nil, bool => Type.Bool, int or long or uint or ulong or short or byte => Type.Int,
			float or double => Type.Float, string or StringName => Type.String, Vector2 => Type.Vector2, _ => Type.Object,
		};
		public static Variant From<T>(T value) => new Variant(value);
		internal static Variant From(object value) => value is Variant v ? v : new Variant(value);

		public bool AsBool() => Obj switch { bool b => b, null => false, string s => s.Length > 0, _ => Convert.ToDouble(Obj) != 0 };
		public Callable AsCallable() => Obj is Callable c ? c : default;
		public int AsInt32() => Obj switch { null => 0, bool b => b ? 1 : 0, string s => int.TryParse(s, out int i) ? i : 0, _ => Convert.ToInt32(Obj) };
		public long AsInt64() => Obj switch { null => 0, bool b => b ? 1 : 0, string s => long.TryParse(s, out long i) ? i : 0, _ => Convert.ToInt64(Obj) };
		public float AsSingle() => Obj switch { null => 0, bool b => b ? 1 : 0, string s => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 0, _ => Convert.ToSingle(Obj) };
		public double AsDouble() => Obj switch { null => 0, bool b => b ? 1 : 0, string s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double f) ? f : 0, _ => Convert.ToDouble(Obj) };
		public string AsString() => Obj switch
		{
			null => "", bool b => b ? "true" : "false",
			IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
			_ => Obj.ToString(),
		};
		public T As<T>() => (T)ConvertTo(typeof(T));
		public static Variant CreateFrom<T>(T value) => From(value);
		public T[] AsGodotObjectArray<T>() where T : GodotObject => Obj as T[];
		public override string ToString() => AsString();

		internal object ConvertTo(System.Type type)
		{
			if (type == typeof(Variant)) return this;
			if (Obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type.IsInstanceOfType(Obj)) return Obj;
			if (type == typeof(string)) return AsString();
			if (type == typeof(StringName)) return new StringName(AsString());
			if (type == typeof(NodePath)) return new NodePath(AsString());
			if (type == typeof(bool)) return AsBool();
			if (type.IsEnum) return Enum.ToObject(type, AsInt64());
			if (Obj is IConvertible) return Convert.ChangeType(Obj, type, System.Globalization.CultureInfo.InvariantCulture);
			return Obj;
		}

		public static implicit operator Variant(Color from) => new Variant(from);
		public static implicit operator Variant(GodotObject from) => new Variant(from);
		public static implicit operator Variant(Vector2 from) => new Variant(from);
		public static implicit operator Variant(Vector2I from) => new Variant(from);
		public static implicit operator Variant(Rect2 from) => new Variant(from);
		public static implicit operator Variant(bool from) => new Variant(from);
		public static implicit operator Variant(float from) => new Variant(from);
		public static implicit operator Variant(double from) => new Variant(from);
		public static implicit operator Variant(int from) => new Variant(from);
		public static implicit operator Variant(long from) => new Variant(from);
		public static implicit operator Variant(uint from) => new Variant(from);
		public static implicit operator Variant(ulong from) => new Variant(from);
		public static implicit operator Variant(string from) => new Variant(from);
		public static implicit operator Variant(StringName from) => new Variant(from);
		public static implicit operator Variant(NodePath from) => new Variant(from);
		public static implicit operator Variant(Callable from) => new Variant(from);
		public static implicit operator Variant(byte[] from) => new Variant(from);
		public static implicit operator Variant(string[] from) => new Variant(from);
		public static implicit operator Variant(Godot.Collections.Array from) => new Variant(from);
		public static implicit operator Variant(Godot.Collections.Dictionary from) => new Variant(from);
		public static explicit operator bool(Variant v) => v.AsBool();
		public static explicit operator int(Variant v) => v.AsInt32();
		public static explicit operator long(Variant v) => v.AsInt64();
		public static explicit operator float(Variant v) => v.AsSingle();
		public static explicit operator double(Variant v) => v.AsDouble();
		public static explicit operator string(Variant v) => v.AsString();
	}

	/// <summary>A method of an object (by name) or a C# delegate.</summary>
	public readonly struct Callable : IEquatable<Callable>
	{
		private readonly Delegate _delegate;
		public GodotObject Target { get; }
		public StringName Method { get; }

		public Callable(GodotObject target, StringName method)
		{
			Target = target;
			Method = method;
			_delegate = null;
		}

		private Callable(Delegate d)
		{
			_delegate = d;
			Target = d.Target as GodotObject;
			Method = d.Method.Name;
		}

		public static Callable From(Action action) => new Callable(action);
		public static Callable From<T0>(Action<T0> action) => new Callable(action);
		public static Callable From<T0, T1>(Action<T0, T1> action) => new Callable(action);
		public static Callable From<TResult>(Func<TResult> func) => new Callable(func);

		public Variant Call(params Variant[] args)
		{
			if (_delegate != null)
			{
				var ps = _delegate.Method.GetParameters();
				var values = new object[ps.Length];
				for (int i = 0; i < ps.Length && i < args.Length; i++)
					values[i] = args[i].ConvertTo(ps[i].ParameterType);
				return Variant.From(_delegate.DynamicInvoke(values));
			}
			return Target != null ? GodotObject.InvokeByName(Target, Method, args) : default;
		}

		public void CallDeferred(params Variant[] args)
		{
			var self = this;
			SceneTree.Deferred(() => self.Call(args));
		}

		public bool Equals(Callable other) => Equals(_delegate, other._delegate) && Target == other.Target && Method == other.Method;
		public override bool Equals(object obj) => obj is Callable c && Equals(c);
		public override int GetHashCode() => HashCode.Combine(_delegate, Target, Method);
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
	}

	[AttributeUsage(AttributeTargets.Delegate)]
	public class SignalAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public class GlobalClassAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class ScriptPathAttribute : Attribute
	{
		public ScriptPathAttribute(string path) => Path = path;
		public string Path { get; }
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public class AssemblyHasScriptsAttribute : Attribute
	{
		public AssemblyHasScriptsAttribute(Type[] scriptTypes) { }
	}

	public enum PropertyUsageFlags { None = 0, Default = 6 }
	[Flags]
	public enum MethodFlags { Normal = 1 }
}

namespace Godot.Collections
{
	public class Array : List<Variant> { }

	public class Array<T> : List<T>
	{
		public Array() { }
		public Array(IEnumerable<T> items) : base(items) { }
	}

	public class Dictionary : Dictionary<Variant, Variant>
	{
		public Dictionary() : base(new VariantComparer()) { }

		private sealed class VariantComparer : IEqualityComparer<Variant>
		{
			public bool Equals(Variant a, Variant b) => Object.Equals(a.Obj, b.Obj) || a.AsString() == b.AsString() && a.VariantType == b.VariantType;
			public int GetHashCode(Variant v) => v.AsString().GetHashCode();
		}
	}
}

// The plain types that the output of Godot's source generator (Godot.SourceGenerators) names.
namespace Godot.NativeInterop
{
	public readonly struct godot_string_name
	{
		internal readonly StringName Name;
		public godot_string_name(StringName name) => Name = name;
		public static bool operator ==(in godot_string_name left, StringName right) => left.Name == right;
		public static bool operator !=(in godot_string_name left, StringName right) => left.Name != right;
		public override bool Equals(object obj) => obj is godot_string_name n && n.Name == Name;
		public override int GetHashCode() => Name?.GetHashCode() ?? 0;
	}

	public struct godot_variant
	{
		internal object Obj;
		public godot_variant(object obj) => Obj = obj;
	}

	public readonly ref struct NativeVariantPtrArgs
	{
		private readonly godot_variant[] _args;
		public NativeVariantPtrArgs(godot_variant[] args) => _args = args;
		public int Count => _args.Length;
		public ref godot_variant this[int index] => ref _args[index];
	}

	public static class VariantUtils
	{
		public static T ConvertTo<T>(in godot_variant variant) => (T)Variant.From(variant.Obj).ConvertTo(typeof(T));
		public static godot_variant CreateFrom<T>(in T from) => new godot_variant(from);
		public static godot_variant CreateFromSystemArrayOfGodotObject<T>(T[] from) where T : GodotObject => new godot_variant(from);
		public static T[] ConvertToSystemArrayOfGodotObject<T>(in godot_variant variant) where T : GodotObject => variant.Obj as T[];
	}
}

namespace Godot.Bridge
{
	public struct PropertyInfo
	{
		public PropertyInfo(Variant.Type type, StringName name, PropertyHint hint, string hintString, PropertyUsageFlags usage, bool exported, StringName className = null) { }
	}

	public sealed class GodotSerializationInfo
	{
		private readonly Dictionary<string, object> _values = new();
		public void AddProperty(StringName name, Variant value) => _values[name] = value;
		public bool TryGetProperty(StringName name, out Variant value)
		{
			bool found = _values.TryGetValue(name, out var v);
			value = found ? (Variant)v : default;
			return found;
		}
		public void AddSignalEventDelegate(StringName name, Delegate eventDelegate) => _values[name] = eventDelegate;
		public bool TryGetSignalEventDelegate<T>(StringName name, out T value) where T : Delegate
		{
			value = _values.TryGetValue(name, out var v) ? v as T : null;
			return value != null;
		}
	}

	public struct MethodInfo
	{
		public MethodInfo(StringName name, PropertyInfo returnVal, MethodFlags flags, List<PropertyInfo> arguments, List<Variant> defaultArguments) { }
	}
}
