// Part of the Godot engine stand-in (see Godot.cs): the node tree, its lifecycle and the frame loop.
namespace Godot
{
	public class Node : GodotObject
	{
		public new class MethodName : GodotObject.MethodName
		{
			public static readonly StringName AddChild = "AddChild";
		}
		public new class SignalName : GodotObject.SignalName
		{
			public static readonly StringName TreeExiting = "TreeExiting";
			public static readonly StringName ChildEnteredTree = "ChildEnteredTree";
		}
		public new class PropertyName : GodotObject.PropertyName { }
		public delegate void ChildEnteredTreeEventHandler(Node node);
		public enum InternalMode { Disabled = 0 }
		public enum ProcessModeEnum { Always = 3, Disabled = 4 }

		public const long NotificationEnterTree = 10;
		public const long NotificationExitTree = 11;
		public const long NotificationReady = 13;
		public const long NotificationWMCloseRequest = 1006;
		public const long NotificationWMSizeChanged = 1008;
		public const long NotificationWMWindowFocusOut = 1005;
		public const long NotificationWMPositionChanged = 1012;
		public const long NotificationApplicationResumed = 2014;
		public const long NotificationApplicationPaused = 2015;
		public const long NotificationApplicationFocusIn = 2016;
		public const long NotificationApplicationFocusOut = 2017;

		private readonly List<Node> _children = new();
		private readonly HashSet<string> _groups = new();
		private StringName _name;
		private Node _parent;
		private SceneTree _tree;
		private bool _ready;
		private bool _queuedFree;
		internal bool ProcessEnabled = true;

		public event ChildEnteredTreeEventHandler ChildEnteredTree;
		public event Action ChildOrderChanged;
		public event Action TreeExiting;

		public StringName Name
		{
			get => _name ??= "@" + GetType().Name + "@" + GetInstanceId();
			set => _name = value;
		}

		public ProcessModeEnum ProcessMode { get; set; }

		public virtual void _EnterTree() { }
		public virtual void _ExitTree() { }
		public virtual void _Ready() { }
		public virtual void _Process(double delta) { }
		public virtual void _Input(InputEvent @event) { }
		public virtual void _UnhandledInput(InputEvent @event) { }
		public virtual void _UnhandledKeyInput(InputEvent @event) { }

		/// <summary>
		/// Unlike Godot, which prints an error and returns when the node already has a parent, this
		/// stub throws. It also ignores forceReadableName and the internal mode, and keeps a name
		/// that a sibling already has, where Godot renames the new child to a unique one.
		/// </summary>
		public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
		{
			if (node._parent != null)
				throw new InvalidOperationException($"{node.Name} already has a parent");
			node._parent = this;
			_children.Add(node);
			ChildOrderChanged?.Invoke();
			if (_tree != null)
			{
				node.PropagateEnter(_tree);
				ChildEnteredTree?.Invoke(node);
				node.PropagateReady();
			}
		}

		/// <summary>
		/// A node that is not a child of this one is skipped silently here, where Godot prints an
		/// error.
		/// </summary>
		public void RemoveChild(Node node)
		{
			if (node._parent != this)
				return;
			if (_tree != null)
				node.PropagateExit();
			_children.Remove(node);
			node._parent = null;
			ChildOrderChanged?.Invoke();
		}

		/// <summary>
		/// keepGlobalTransform is ignored, so no transform is kept, unlike Godot.
		/// </summary>
		public void Reparent(Node newParent, bool keepGlobalTransform = true)
		{
			_parent?.RemoveChild(this);
			newParent.AddChild(this);
		}

		public void MoveChild(Node childNode, int toIndex)
		{
			if (!_children.Remove(childNode))
				return;
			if (toIndex < 0)
				toIndex += _children.Count + 1;
			_children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
			ChildOrderChanged?.Invoke();
		}

		private void PropagateEnter(SceneTree tree)
		{
			_tree = tree;
			_Notification((int)NotificationEnterTree);
			_EnterTree();
			tree.OnNodeAdded(this);
			foreach (var child in _children.ToArray())
				child.PropagateEnter(tree);
		}

		private void PropagateReady()
		{
			foreach (var child in _children.ToArray())
				child.PropagateReady();
			if (_tree == null || _ready)
				return;
			_ready = true;
			_Notification((int)NotificationReady);
			_Ready();
			OnReadyInternal();
		}

		internal virtual void OnReadyInternal() { }

		private void PropagateExit()
		{
			TreeExiting?.Invoke();
			// As Godot: the children leave in reverse order, before their parent.
			foreach (var child in _children.ToArray().Reverse())
				child.PropagateExit();
			_ExitTree();
			_Notification((int)NotificationExitTree);
			_tree = null;
		}

		internal void EnterAsRoot(SceneTree tree)
		{
			PropagateEnter(tree);
			PropagateReady();
		}

		public Node GetParent() => _parent;
		public T GetParent<T>() where T : class => _parent as T;
		public SceneTree GetTree() => _tree;
		public bool IsInsideTree() => _tree != null;
		public bool IsNodeReady() => _ready;
		public int GetChildCount(bool includeInternal = false) => _children.Count;
		/// <summary>
		/// An index out of range throws from the list here, where Godot prints an error and returns
		/// null.
		/// </summary>
		public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
		public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
		public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
		internal IReadOnlyList<Node> Children => _children;

		public Viewport GetViewport()
		{
			for (var n = _parent; n != null; n = n._parent)
				if (n is Viewport v)
					return v;
			return this as Viewport ?? _tree?.Root;
		}

		public Window GetWindow()
		{
			for (Node n = this; n != null; n = n._parent)
				if (n is Window w)
					return w;
			return _tree?.Root;
		}

		/// <summary>
		/// A missing node throws here and in GetNode(NodePath) below, where Godot's GetNode prints
		/// an error and returns null.
		/// </summary>
		public T GetNode<T>(NodePath path) where T : class =>
			GetNodeOrNull(path) as T ?? throw new InvalidOperationException($"Node not found: {path} (from {Name})");

		public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

		public Node GetNode(NodePath path) => GetNodeOrNull(path) ?? throw new InvalidOperationException($"Node not found: {path}");

		public Node GetNodeOrNull(NodePath path)
		{
			string p = path?.ToString() ?? "";
			if (p.Length == 0)
				return null;
			Node current = this;
			if (p.StartsWith('/'))
			{
				current = _tree?.Root;
				if (current == null)
					return null;
				p = p.TrimStart('/');
				if (p == "root")
					return current;
				if (p.StartsWith("root/"))
					p = p[5..];
				else
					return null;
			}
			foreach (string part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				if (part == ".")
					continue;
				if (part == "..")
					current = current._parent;
				else if (part.StartsWith('%'))
					current = current.FindUnique(part[1..]);
				else
					current = current._children.FirstOrDefault(c => c.Name == part);
				if (current == null)
					return null;
			}
			return current;
		}

		// No scenes are loaded here: a %Unique name is looked up among the descendants of the node's owner scope.
		private Node FindUnique(string name)
		{
			foreach (var child in _children)
			{
				if (child.Name == name)
					return child;
				var found = child.FindUnique(name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// The owned argument is ignored, so nodes without an owner match too; Godot skips those
		/// when owned is true.
		/// </summary>
		public Node FindChild(string pattern, bool recursive = true, bool owned = true)
		{
			foreach (var child in _children)
			{
				if (Matches(child.Name, pattern))
					return child;
				if (recursive && child.FindChild(pattern, true, owned) is { } found)
					return found;
			}
			return null;
		}

		private static bool Matches(string name, string pattern) =>
			System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

		public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
		public bool IsInGroup(StringName group) => _groups.Contains(group);

		public void SetProcess(bool enable) => ProcessEnabled = enable;
		/// <summary>
		/// Empty body: _Input is still called on this node, unlike Godot, where turning off input
		/// processing stops those calls.
		/// </summary>
		public void SetProcessInput(bool enable) { }

		public Tween CreateTween()
		{
			var tween = new Tween(this);
			SceneTree.Current?.AddTween(tween);
			return tween;
		}

		public void QueueFree()
		{
			if (_queuedFree || Freed)
				return;
			_queuedFree = true;
			if (SceneTree.Current != null)
				SceneTree.Current.QueueDelete(this);
			else
				Free();
		}

		public override bool IsQueuedForDeletion() => _queuedFree || Freed;

		public override void Free()
		{
			if (Freed)
				return;
			if (_parent != null)
				_parent.RemoveChild(this);
			else if (_tree != null)
				PropagateExit(); // the root: the whole tree leaves it, as when the engine quits
			foreach (var child in _children.ToArray())
				child.Free();
			base.Free();
		}

		internal void ProcessTree(double delta)
		{
			if (Freed)
				return;
			if (ProcessEnabled && ProcessMode != ProcessModeEnum.Disabled)
				_Process(delta);
			foreach (var child in _children.ToArray())
				if (child._parent == this)
					child.ProcessTree(delta);
		}

		internal void NotifyTree(int what)
		{
			_Notification(what);
			foreach (var child in _children.ToArray())
				child.NotifyTree(what);
		}

		/// <summary>
		/// Unlike Godot, which walks nodes in reverse tree order and stops at the node that calls
		/// SetInputAsHandled, this visits children first in forward order and keeps calling _Input
		/// on every remaining node; a handled event only skips the unhandled pass.
		/// </summary>
		internal void InputTree(InputEvent @event, bool unhandled)
		{
			foreach (var child in _children.ToArray())
				child.InputTree(@event, unhandled);
			if (Freed)
				return;
			if (unhandled)
			{
				_UnhandledInput(@event);
				if (@event is InputEventKey)
					_UnhandledKeyInput(@event);
			}
			else
			{
				_Input(@event);
			}
		}
	}

	public class MainLoop : GodotObject
	{
		public new class MethodName : GodotObject.MethodName { }
		public new class SignalName : GodotObject.SignalName { }
		public new class PropertyName : GodotObject.PropertyName { }
	}

	/// <summary>The scene tree and its frame loop. A test or the host creates it and steps frames with <see cref="Step"/>.</summary>
	public class SceneTree : MainLoop
	{
		public new class MethodName : MainLoop.MethodName
		{
			public static readonly StringName ChangeSceneToFile = "ChangeSceneToFile";
		}
		public delegate void NodeAddedEventHandler(Node node);

		internal static SceneTree Current;
		private static readonly Queue<Action> DeferredCalls = new();
		private readonly List<Tween> _tweens = new();
		private readonly List<SceneTreeTimer> _timers = new();
		private readonly List<Node> _deleteQueue = new();

		public event NodeAddedEventHandler NodeAdded;
		public Window Root { get; }
		public Node CurrentScene { get; set; }
		public ulong FrameCount { get; private set; }
		public bool QuitRequested { get; private set; }
		public int ExitCode { get; private set; }

		public SceneTree()
		{
			Current = this;
			Root = new Window { Name = "root" };
			Root.Size = DisplayServer.WindowGetSize();
			Root.EnterAsRoot(this);
		}

		internal void OnNodeAdded(Node node) => NodeAdded?.Invoke(node);

		internal static void Deferred(Action action)
		{
			lock (DeferredCalls)
				DeferredCalls.Enqueue(action);
		}

		internal void AddTween(Tween tween) => _tweens.Add(tween);
		internal void QueueDelete(Node node) => _deleteQueue.Add(node);

		public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
		{
			var timer = new SceneTreeTimer(timeSec);
			_timers.Add(timer);
			return timer;
		}

		public Godot.Collections.Array<Node> GetNodesInGroup(StringName group)
		{
			var result = new Godot.Collections.Array<Node>();
			void Walk(Node n)
			{
				if (n.IsInGroup(group))
					result.Add(n);
				foreach (var c in n.Children)
					Walk(c);
			}
			Walk(Root);
			return result;
		}

		public void Quit(int exitCode = 0)
		{
			QuitRequested = true;
			ExitCode = exitCode;
		}

		/// <summary>The scene file last asked for by <see cref="ChangeSceneToFile"/> (the stand-in's record).</summary>
		public string RequestedScene { get; private set; }

		/// <summary>Scenes are .tscn files that are not in the sources: a missing file is an error, as in Godot.</summary>
		public Error ChangeSceneToFile(string path)
		{
			RequestedScene = path;
			var scene = ResourceLoader.Load<PackedScene>(path);
			if (scene == null)
			{
				GD.PushError($"Cannot open scene {path}: the file is missing");
				return Error.CantOpen;
			}
			return ChangeSceneToPacked(scene);
		}

		public Error ChangeSceneToPacked(PackedScene scene)
		{
			var node = scene.Instantiate();
			if (node == null)
				return Error.CantCreate;
			CurrentScene?.QueueFree();
			Root.AddChild(node);
			CurrentScene = node;
			return Error.Ok;
		}

		/// <summary>Runs one frame: input is not polled (no devices); process, timers, tweens, deferred calls, deletions.</summary>
		public void Step(double delta = 1.0 / 60.0)
		{
			Current = this;
			FrameCount++;
			Engine.ProcessFrames++;
			Root.ProcessTree(delta);
			foreach (var timer in _timers.ToArray())
				if (timer.Advance(delta))
					_timers.Remove(timer);
			foreach (var tween in _tweens.ToArray())
				if (!tween.Advance(delta))
					_tweens.Remove(tween);
			FlushDeferred();
			foreach (var node in _deleteQueue.ToArray())
				node.Free();
			_deleteQueue.Clear();
		}

		public static void FlushDeferred()
		{
			for (int guard = 0; guard < 10000; guard++)
			{
				Action next;
				lock (DeferredCalls)
				{
					if (DeferredCalls.Count == 0)
						return;
					next = DeferredCalls.Dequeue();
				}
				next();
			}
		}

		/// <summary>Sends an input event down the tree as Godot does: _Input, then _UnhandledInput (a mouse event moves the
		/// mouse first).</summary>
		public void PushInput(InputEvent @event)
		{
			if (@event is InputEventMouse mouse)
				DisplayServer.TrackMouse(mouse);
			Root.InputTree(@event, false);
			if (!Root.InputHandled)
				Root.InputTree(@event, true);
			Root.InputHandled = false;
		}
	}

	public class SceneTreeTimer : RefCounted
	{
		private double _left;
		public event Action Timeout;
		internal SceneTreeTimer(double seconds) => _left = seconds;
		public double TimeLeft => Math.Max(0, _left);

		internal bool Advance(double delta)
		{
			_left -= delta;
			if (_left > 0)
				return false;
			Timeout?.Invoke();
			return true;
		}
	}

	public class Timer : Node
	{
		private double _left;
		private bool _running;
		public event Action Timeout;
		public bool Autostart { get; set; }
		public bool OneShot { get; set; }
		public double WaitTime { get; set; } = 1.0;
		public double TimeLeft => _running ? _left : 0;
		public bool IsStopped() => !_running;

		public void Start(double timeSec = -1)
		{
			if (timeSec > 0)
				WaitTime = timeSec;
			_left = WaitTime;
			_running = true;
		}

		public void Stop() => _running = false;

		internal override void OnReadyInternal()
		{
			if (Autostart)
				Start();
		}

		public override void _Process(double delta)
		{
			if (!_running)
				return;
			_left -= delta;
			if (_left > 0)
				return;
			if (OneShot)
				_running = false;
			else
				_left += WaitTime;
			Timeout?.Invoke();
			RaiseConnected("Timeout");
		}
	}

	public static class Engine
	{
		internal static ulong ProcessFrames;
		/// <summary>
		/// Nothing fills this table, so GetSingleton always gives null and HasSingleton false, even
		/// for names that are engine singletons in Godot.
		/// </summary>
		private static readonly Dictionary<string, GodotObject> Singletons = new();
		public static MainLoop GetMainLoop() => SceneTree.Current;
		public static ulong GetProcessFrames() => ProcessFrames;
		public static GodotObject GetSingleton(StringName name) => Singletons.GetValueOrDefault(name);
		public static bool HasSingleton(StringName name) => Singletons.ContainsKey(name);
	}

	public class Viewport : Node
	{
		public new class MethodName : Node.MethodName { }
		public new class SignalName : Node.SignalName
		{
			public static readonly StringName SizeChanged = "SizeChanged";
		}
		public new class PropertyName : Node.PropertyName { }

		internal bool InputHandled;
		internal Control FocusOwner;
		public event Action SizeChanged;
		public bool GuiEmbedSubwindows { get; set; }
		public bool TransparentBg { get; set; }

		internal void RaiseSizeChanged()
		{
			SizeChanged?.Invoke();
			RaiseConnected(SignalName.SizeChanged);
		}

		internal virtual Vector2 VisibleSize => Vector2.Zero;
		public Rect2 GetVisibleRect() => new Rect2(Vector2.Zero, VisibleSize);
		/// <summary>
		/// A fixed identity, where Godot returns the canvas transform in use.
		/// </summary>
		public Transform2D GetCanvasTransform() => Transform2D.Identity;
		// Every window lies on the main window's screen rect.
		public Transform2D GetScreenTransform() =>
			this is Window ? new Transform2D(0f, DisplayServer.WindowGetPosition()) : Transform2D.Identity;
		public Vector2 GetMousePosition() =>
			this is Window ? DisplayServer.MouseGetPosition() - DisplayServer.WindowGetPosition() : Vector2.Zero;
		public Control GuiGetFocusOwner() => FocusOwner != null && IsInstanceValid(FocusOwner) ? FocusOwner : null;
		/// <summary>
		/// Always null here; Godot returns the control under the mouse.
		/// </summary>
		public Control GuiGetHoveredControl() => null;
		public void SetInputAsHandled() => InputHandled = true;

		/// <summary>Sends an input event into this viewport, as the engine does for the window that has focus:
		/// _Input, then _UnhandledInput.</summary>
		public void PushInput(InputEvent @event, bool inLocalCoords = false)
		{
			InputTree(@event, false);
			if (!InputHandled)
				InputTree(@event, true);
			InputHandled = false;
		}
	}

	public class CanvasLayer : Node
	{
		public new class MethodName : Node.MethodName { }
		public new class SignalName : Node.SignalName { }
		public new class PropertyName : Node.PropertyName { }
		public CanvasLayer() { }
		public int Layer { get; set; } = 1;
		public bool Visible { get; set; } = true;
	}
}
