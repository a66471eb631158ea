// Part of the Godot engine stand-in (see Godot.cs): canvas items and controls. Nothing is drawn; anchors are
// applied, containers do not lay out their children.
namespace Godot
{
	public class CanvasItem : Node
	{
		public enum TextureFilterEnum { Linear = 2 }
		public enum TextureRepeatEnum { Enabled = 2 }
		public enum OversamplingWithScaleEnum { Disabled = 0, Enabled = 1, Integer = 2, Oversample2X = 3 }
		public new class MethodName : Node.MethodName { }
		public new class SignalName : Node.SignalName
		{
			public static readonly StringName VisibilityChanged = "VisibilityChanged";
		}
		public new class PropertyName : Node.PropertyName { }

		public const long NotificationVisibilityChanged = 30;

		private bool _visible = true;
		public event Action VisibilityChanged;

		public bool Visible
		{
			get => _visible;
			// Only this item's own change fires VisibilityChanged here; Godot also emits
			// visibility_changed on descendants whose visibility in the tree changes with an
			// ancestor.
			set
			{
				if (_visible == value)
					return;
				_visible = value;
				_Notification((int)NotificationVisibilityChanged);
				VisibilityChanged?.Invoke();
			}
		}

		public void Show() => Visible = true;
		public void Hide() => Visible = false;

		public bool IsVisibleInTree()
		{
			if (!IsInsideTree())
				return false;
			for (Node n = this; n != null; n = n.GetParent())
			{
				if (n is CanvasItem c && !c.Visible)
					return false;
				if (n is CanvasLayer l && !l.Visible)
					return false;
				if (n is Window w && !w.Visible)
					return false;
			}
			return true;
		}

		public Color Modulate { get; set; } = Colors.White;
		public Color SelfModulate { get; set; } = Colors.White;
		public Material Material { get; set; }
		public bool ShowBehindParent { get; set; }
		public TextureFilterEnum TextureFilter { get; set; }
		public TextureRepeatEnum TextureRepeat { get; set; }
		public OversamplingWithScaleEnum OversamplingWithScale { get; set; }
		public bool TopLevel { get; set; }
		public bool ZAsRelative { get; set; } = true;
		public int ZIndex { get; set; }

		public virtual void _Draw() { }
		/// <summary>
		/// This does nothing, so _Draw is never called in this stub; in Godot it schedules a redraw
		/// that calls _Draw.
		/// </summary>
		public void QueueRedraw() { }
		public void MoveToFront()
		{
			var parent = GetParent();
			parent?.MoveChild(this, parent.GetChildCount() - 1);
		}

		internal virtual Vector2 CanvasPosition => Vector2.Zero;

		/// <summary>
		/// Adds only each CanvasItem ancestor's CanvasPosition, so rotation, scale and canvas layer
		/// transforms are left out, unlike Godot's result.
		/// </summary>
		public Transform2D GetGlobalTransformWithCanvas()
		{
			var origin = Vector2.Zero;
			for (Node n = this; n != null; n = n.GetParent())
				if (n is CanvasItem c)
					origin += c.CanvasPosition;
			return new Transform2D(new Vector2(1, 0), new Vector2(0, 1), origin);
		}

		public Transform2D GetScreenTransform() => GetGlobalTransformWithCanvas();
		public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();
		public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
		public Vector2 GetLocalMousePosition() => GetGlobalMousePosition() - GetGlobalTransformWithCanvas().Origin;

		public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
		public void DrawCircle(Vector2 position, float radius, Color color) { }
		public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
		public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
		public void DrawMultilineString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1, Color? modulate = null, TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
		public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
		public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
		public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
		public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
		public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
		public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
		public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
	}

	public class Node2D : CanvasItem
	{
		public new class MethodName : CanvasItem.MethodName { }
		public new class SignalName : CanvasItem.SignalName { }
		public new class PropertyName : CanvasItem.PropertyName { }
		public Vector2 Position { get; set; }
		public Vector2 Scale { get; set; } = Vector2.One;
		internal override Vector2 CanvasPosition => Position;
	}

	public class AnimatedSprite2D : Node2D
	{
		public new class MethodName : Node2D.MethodName { }
		public new class SignalName : Node2D.SignalName { }
		public new class PropertyName : Node2D.PropertyName { }
		public AnimatedSprite2D() { }
		public bool Centered { get; set; } = true;
		public SpriteFrames SpriteFrames { get; set; }
		public StringName Animation { get; private set; } = "default";
		public bool IsPlaying() => _playing;
		private bool _playing;
		/// <summary>
		/// Only names the animation and sets the flag. Frames never advance, and customSpeed and
		/// fromEnd are ignored, unlike Godot, which steps frames as time passes.
		/// </summary>
		public void Play(StringName name = null, float customSpeed = 1f, bool fromEnd = false)
		{
			if (name != null && !name.IsEmpty)
				Animation = name;
			_playing = true;
		}
	}

	public class Control : CanvasItem
	{
		public enum CursorShape { Arrow = 0, PointingHand = 2, Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12 }
		public enum FocusModeEnum { None = 0, All = 2 }
		public enum GrowDirection { Begin = 0, End = 1 }
		public enum LayoutPreset { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15 }
		public enum LayoutPresetMode { Minsize = 0 }
		public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
		public enum TextDirection { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
		[Flags]
		public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
		public delegate void GuiInputEventHandler(InputEvent @event);
		public new class MethodName : CanvasItem.MethodName { }
		public new class SignalName : CanvasItem.SignalName
		{
			public static readonly StringName GuiInput = "GuiInput";
			public static readonly StringName MouseEntered = "MouseEntered";
			public static readonly StringName MouseExited = "MouseExited";
			public static readonly StringName Resized = "Resized";
			public static readonly StringName FocusEntered = "FocusEntered";
			public static readonly StringName FocusExited = "FocusExited";
		}
		public new class PropertyName : CanvasItem.PropertyName { }

		public const long NotificationResized = 40;
		public const long NotificationMouseEnter = 41;
		public const long NotificationMouseExit = 42;

		private readonly Dictionary<string, object> _themeOverrides = new();
		private Vector2 _size;
		private Vector2 _customMinimumSize;
		private Vector2 _position;
		private float _anchorLeft, _anchorTop, _anchorRight, _anchorBottom;
		private float _offsetLeft, _offsetTop, _offsetRight, _offsetBottom;
		private bool _anchored;

		public event Action FocusEntered;
		public event Action FocusExited;
		public event GuiInputEventHandler GuiInput;
		public event Action MouseEntered;
		public event Action MouseExited;
		public event Action Resized;

		public Control() { }

		public Vector2 Size
		{
			get => _size;
			set
			{
				var min = GetCombinedMinimumSize();
				var size = new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y));
				if (size == _size)
					return;
				_size = size;
				// As Godot: the resize is notified only inside the tree.
				if (IsInsideTree())
				{
					_Notification((int)NotificationResized);
					Resized?.Invoke();
					RaiseConnected(SignalName.Resized);
				}
				foreach (var child in Children)
					if (child is Control c)
						c.ApplyAnchors();
			}
		}

		public Vector2 Position
		{
			get => _position;
			set => _position = value;
		}

		/// <summary>
		/// TopLevel gives the same value either way, and every ancestor is still added; in Godot a
		/// top-level control ignores its parent's transform.
		/// </summary>
		internal override Vector2 CanvasPosition => TopLevel ? _position : _position;

		public Vector2 GlobalPosition
		{
			get => GetGlobalTransformWithCanvas().Origin;
			set => _position += value - GlobalPosition;
		}

		// As Godot: a control is never smaller than its minimum size.
		public Vector2 CustomMinimumSize { get => _customMinimumSize; set { _customMinimumSize = value; Size = _size; } }
		public Vector2 CustomMaximumSize { get; set; }
		public Vector2 PivotOffset { get; set; }
		public float Rotation { get; set; }
		public float RotationDegrees { get => Rotation * 180f / MathF.PI; set => Rotation = value * MathF.PI / 180f; }
		public Vector2 Scale { get; set; } = Vector2.One;
		public bool ClipContents { get; set; }
		public FocusModeEnum FocusMode { get; set; }
		public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
		public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
		public CursorShape MouseDefaultCursorShape { get; set; }
		public MouseFilterEnum MouseFilter { get; set; }
		public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
		public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
		public float SizeFlagsStretchRatio { get; set; } = 1f;
		public Theme Theme { get; set; }
		public StringName ThemeTypeVariation { get; set; } = "";
		public string TooltipText { get; set; } = "";

		public float AnchorLeft { get => _anchorLeft; set { _anchorLeft = value; Anchored(); } }
		public float AnchorTop { get => _anchorTop; set { _anchorTop = value; Anchored(); } }
		public float AnchorRight { get => _anchorRight; set { _anchorRight = value; Anchored(); } }
		public float AnchorBottom { get => _anchorBottom; set { _anchorBottom = value; Anchored(); } }
		public float OffsetLeft { get => _offsetLeft; set { _offsetLeft = value; Anchored(); } }
		public float OffsetTop { get => _offsetTop; set { _offsetTop = value; Anchored(); } }
		public float OffsetRight { get => _offsetRight; set { _offsetRight = value; Anchored(); } }
		public float OffsetBottom { get => _offsetBottom; set { _offsetBottom = value; Anchored(); } }

		private void Anchored()
		{
			_anchored = true;
			ApplyAnchors();
		}

		private Vector2? ParentAreaSize() => GetParent() switch
		{
			Control c => c.Size,
			Viewport v => v.GetVisibleRect().Size,
			_ => null,
		};

		/// <summary>
		/// Anchors apply only after an anchor, offset or preset setter has run. A size clamped up
		/// to the minimum always grows right and down, whatever GrowHorizontal and GrowVertical
		/// say, which Godot honours.
		/// </summary>
		internal void ApplyAnchors()
		{
			if (!_anchored || ParentAreaSize() is not { } area)
				return;
			var topLeft = new Vector2(_anchorLeft * area.X + _offsetLeft, _anchorTop * area.Y + _offsetTop);
			var bottomRight = new Vector2(_anchorRight * area.X + _offsetRight, _anchorBottom * area.Y + _offsetBottom);
			_position = topLeft;
			Size = bottomRight - topLeft;
		}

		internal override void OnReadyInternal() => ApplyAnchors();

		public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
		{
			(float l, float t, float r, float b) = preset switch
			{
				LayoutPreset.TopLeft => (0f, 0f, 0f, 0f),
				LayoutPreset.TopRight => (1f, 0f, 1f, 0f),
				LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
				LayoutPreset.BottomRight => (1f, 1f, 1f, 1f),
				LayoutPreset.CenterLeft => (0f, 0.5f, 0f, 0.5f),
				LayoutPreset.CenterTop => (0.5f, 0f, 0.5f, 0f),
				LayoutPreset.CenterRight => (1f, 0.5f, 1f, 0.5f),
				LayoutPreset.CenterBottom => (0.5f, 1f, 0.5f, 1f),
				LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
				LayoutPreset.LeftWide => (0f, 0f, 0f, 1f),
				LayoutPreset.TopWide => (0f, 0f, 1f, 0f),
				LayoutPreset.RightWide => (1f, 0f, 1f, 1f),
				LayoutPreset.BottomWide => (0f, 1f, 1f, 1f),
				LayoutPreset.VcenterWide => (0f, 0.5f, 1f, 0.5f),
				LayoutPreset.HcenterWide => (0.5f, 0f, 0.5f, 1f),
				_ => (0f, 0f, 1f, 1f),
			};
			_anchorLeft = l; _anchorTop = t; _anchorRight = r; _anchorBottom = b;
			if (!keepOffsets)
				_offsetLeft = _offsetTop = _offsetRight = _offsetBottom = 0;
			Anchored();
		}

		/// <summary>
		/// resizeMode is ignored and the margin sets the offsets for every preset, so Center gives
		/// a zero-size rect clamped to the minimum; Godot's Minsize mode sizes such presets to the
		/// minimum size.
		/// </summary>
		public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
		{
			SetAnchorsPreset(preset);
			_offsetLeft = _offsetTop = margin;
			_offsetRight = _offsetBottom = -margin;
			Anchored();
		}

		public Rect2 GetRect() => new Rect2(_position, _size);
		public Rect2 GetGlobalRect() => new Rect2(GlobalPosition, _size);
		public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
		public Vector2 GetMinimumSize() => _GetMinimumSize();
		public Vector2 GetCombinedMinimumSize()
		{
			var own = GetMinimumSize();
			return new Vector2(Math.Max(own.X, CustomMinimumSize.X), Math.Max(own.Y, CustomMinimumSize.Y));
		}
		public void UpdateMinimumSize() { }
		public void ResetSize() => Size = GetCombinedMinimumSize();

		public virtual void _GuiInput(InputEvent @event) { }
		public virtual bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero, _size).HasPoint(point);
		public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

		/// <summary>Delivers a GUI input event to this control, as the engine does for the control under the pointer.</summary>
		public void DeliverGuiInput(InputEvent @event)
		{
			_GuiInput(@event);
			GuiInput?.Invoke(@event);
			RaiseConnected(SignalName.GuiInput, @event);
		}

		/// <summary>
		/// FocusMode is not checked and no focus notification is sent; Godot refuses focus to a
		/// control whose mode is None.
		/// </summary>
		public void GrabFocus()
		{
			var viewport = GetViewport();
			if (viewport == null || viewport.FocusOwner == this)
				return;
			var old = viewport.GuiGetFocusOwner();
			viewport.FocusOwner = this;
			old?.FocusExited?.Invoke();
			FocusEntered?.Invoke();
		}

		public void ReleaseFocus()
		{
			var viewport = GetViewport();
			if (viewport?.FocusOwner != this)
				return;
			viewport.FocusOwner = null;
			FocusExited?.Invoke();
		}

		public bool HasFocus() => GetViewport()?.GuiGetFocusOwner() == this;

		public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
		public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
		public void AddThemeFontOverride(StringName name, Font font) => _themeOverrides["font/" + name] = font;
		public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
		public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;
		public void RemoveThemeColorOverride(StringName name) => _themeOverrides.Remove("color/" + name);
		public bool HasThemeFontSizeOverride(StringName name) => _themeOverrides.ContainsKey("font_size/" + name);

		/// <summary>
		/// Only local overrides are read: Theme, ThemeTypeVariation and themeType are ignored, and
		/// misses give 0, 16, an empty style box or the fallback font, where Godot searches the
		/// theme chain.
		/// </summary>
		private T Themed<T>(string key, T fallback) => _themeOverrides.TryGetValue(key, out var v) && v is T t ? t : fallback;
		public int GetThemeConstant(StringName name, StringName themeType = null) => Themed("constant/" + name, 0);
		public Font GetThemeFont(StringName name, StringName themeType = null) => Themed("font/" + name, ThemeDB.FallbackFont);
		public int GetThemeFontSize(StringName name, StringName themeType = null) => Themed("font_size/" + name, 16);
		public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => Themed<StyleBox>("stylebox/" + name, new StyleBoxEmpty());
		public Font GetThemeDefaultFont() => ThemeDB.FallbackFont;
	}
}
