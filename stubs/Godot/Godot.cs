// The stand-in of the Godot engine's C# API (namespace Godot), for building and running the BeldeVex client
// without the engine: no Godot engine for .NET can be installed here, and the client calls a newer Godot than
// any served GodotSharp package. It holds only the types and members the project calls, with plain bodies and
// the behaviour the jobs need headless: the node tree and its lifecycle, signals as C# events and by name, a
// frame loop (SceneTree.Step) for process, timers, tweens, deferred calls and QueueFree, real math in the value
// types, user:// as a folder, files, config files, images (decoded by ImageSharp) and TCP over real sockets.
// No rendering, no container layout, no input devices: tests and the host deliver events themselves (the mouse
// position and buttons that DisplayServer reports follow the mouse events pushed through SceneTree.PushInput).
namespace Godot
{
	public enum Error { Ok = 0, Failed = 1, Unavailable = 2, InvalidParameter = 31, CantOpen = 19, CantCreate = 20, FileNotFound = 7, ParseError = 43, Busy = 44 }
}
