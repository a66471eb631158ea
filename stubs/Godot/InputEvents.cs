// Part of the Godot engine stand-in (see Godot.cs): input events, keys and mouse buttons.
namespace Godot
{
	public class InputEvent : Resource
	{
		public int Device { get; set; }
	}
	public class InputEventGesture : InputEventWithModifiers
	{
		public Vector2 Position { get; set; }
	}
	public class InputEventKey : InputEventWithModifiers
	{
		public bool Echo { get; set; }
		public Key Keycode { get; set; }
		public Key PhysicalKeycode { get; set; }
		public bool Pressed { get; set; }
	}
	public class InputEventMagnifyGesture : InputEventGesture
	{
		public float Factor { get; set; }
	}
	public class InputEventMouse : InputEventWithModifiers
	{
		public MouseButtonMask ButtonMask { get; set; }
		public Vector2 GlobalPosition { get; set; }
		public Vector2 Position { get; set; }
	}
	public class InputEventMouseButton : InputEventMouse
	{
		public MouseButton ButtonIndex { get; set; }
		public bool DoubleClick { get; set; }
		public bool Pressed { get; set; }
	}
	/// <summary>
	/// Empty in this stub, while Godot's InputEventMouseMotion carries Relative, Velocity and
	/// Pressure.
	/// </summary>
	public class InputEventMouseMotion : InputEventMouse
	{
	}
	public class InputEventScreenDrag : InputEvent
	{
		public int Index { get; set; }
		public Vector2 Position { get; set; }
	}
	public class InputEventScreenTouch : InputEvent
	{
		public int Index { get; set; }
		public Vector2 Position { get; set; }
		public bool Pressed { get; set; }
	}
	public class InputEventWithModifiers : InputEvent
	{
		public bool AltPressed { get; set; }
		public bool CtrlPressed { get; set; }
		public KeyModifierMask GetModifiersMask() =>
			(ShiftPressed ? KeyModifierMask.MaskShift : 0) | (AltPressed ? KeyModifierMask.MaskAlt : 0) |
			(MetaPressed ? KeyModifierMask.MaskMeta : 0) | (CtrlPressed ? KeyModifierMask.MaskCtrl : 0);
		public bool MetaPressed { get; set; }
		public bool ShiftPressed { get; set; }
	}
	/// <summary>
	/// The values follow Godot 4, but only a handful of its keys are defined here, so code that
	/// names any other Godot key does not compile against this stub.
	/// </summary>
	public enum Key
	{
		A = 65,
		D = 68,
		Down = 4194322,
		Enter = 4194309,
		Escape = 4194305,
		F = 70,
		I = 73,
		Key0 = 48,
		Key1 = 49,
		Key2 = 50,
		Key3 = 51,
		Key4 = 52,
		Key5 = 53,
		Key6 = 54,
		Key7 = 55,
		Key8 = 56,
		Key9 = 57,
		Kp0 = 4194438,
		Kp1 = 4194439,
		Kp2 = 4194440,
		Kp3 = 4194441,
		Kp4 = 4194442,
		Kp5 = 4194443,
		Kp6 = 4194444,
		Kp7 = 4194445,
		Kp8 = 4194446,
		Kp9 = 4194447,
		KpEnter = 4194310,
		Left = 4194319,
		M = 77,
		None = 0,
		P = 80,
		Pagedown = 4194324,
		Pageup = 4194323,
		Q = 81,
		Quoteleft = 96,
		R = 82,
		Right = 4194321,
		S = 83,
		Tab = 4194306,
		U = 85,
		Up = 4194320,
	}
	[Flags]
	public enum KeyModifierMask
	{
		MaskShift = 33554432,
		MaskAlt = 67108864,
		MaskMeta = 134217728,
		MaskCtrl = 268435456,
	}
	public enum MouseButton
	{
		Left = 1,
		Right = 2,
		WheelDown = 5,
		WheelUp = 4,
	}
	[Flags]
	public enum MouseButtonMask
	{
		Left = 1,
	}
}
