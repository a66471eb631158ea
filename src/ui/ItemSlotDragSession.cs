/*
 * Runs one item drag for an owner node: a canvas layer holds either a plain icon or a
 * caller-supplied ghost control, centered on the pointer and scaled for portrait layouts. Begin
 * turns on the owner's process and input callbacks and sets the shared drag flag. HandleInput then
 * moves the visual on left-button motion or touch drags, and FinishFromInput extracts the release
 * position. End or Cancel tears everything down, and End also passes the last pointer position to
 * a callback. PollCrossWindow keeps the visual following the mouse outside the owner's window
 * through CrossWindowDrag.
 */
using Godot;
using System;

namespace BeldeVex.UI;

public sealed class ItemSlotDragSession
{
  readonly Node _owner;
  /// <summary>
  /// The layer is created once and added as a child of the owner, and the icon and any ghost host
  /// live under it.
  /// </summary>
  readonly CanvasLayer _layer;
  readonly TextureRect _icon;
  /// <summary>
  /// _ghost is the caller's control, while _ghostHost is the wrapper this session creates and
  /// frees, and scaling and positioning are applied to the wrapper.
  /// </summary>
  Control _ghost;
  Control _ghostHost;
  /// <summary>
  /// Set once the global left button is seen held during a cross-window poll, and until then a
  /// released button is not treated as a drop.
  /// </summary>
  bool _crossDragArmed;

  public Vector2 PointerGlobal { get; private set; }
  public bool IsActive { get; private set; }

  public ItemSlotDragSession(Node owner, int canvasLayer = 90)
  {
    _owner = owner;
    _layer = new CanvasLayer { Layer = canvasLayer, Visible = true };
    owner.AddChild(_layer);
    _icon = new TextureRect
    {
      Visible = false,
      MouseFilter = Control.MouseFilterEnum.Ignore,
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
      CustomMinimumSize = new Vector2(75f, 75f)
    };
    _layer.AddChild(_icon);
  }

  public void Begin(Texture2D iconTexture, Vector2 globalStart, Control ghost = null)
  {
    if (!GodotObject.IsInstanceValid(_owner))
      return;
    IsActive = true;
    _crossDragArmed = false;
    ItemSlotDragState.SetDragActive(true);
    PointerGlobal = globalStart;
    AttachGhost(ghost);
    // When there is a ghost, the plain icon is blanked and hidden; otherwise the icon shows only
    // if a texture was given.
    _icon.Texture = ghost != null ? null : iconTexture;
    _icon.Visible = ghost == null && iconTexture != null;
    MoveIcon(globalStart);
    // These callbacks stay on for the length of the drag, and both End and Cancel switch them back
    // off.
    _owner.SetProcess(true);
    _owner.SetProcessInput(true);
  }

  public void Move(Vector2 globalPosition)
  {
    PointerGlobal = globalPosition;
    MoveIcon(globalPosition);
  }

  /// <summary>
  /// 창 밖으로 끌 때 전역 마우스 위치와 버튼 상태를 확인한다. 버튼을 떼면 놓기로 처리.
  /// </summary>
  public bool PollCrossWindow(out Vector2 ownerCanvas)
  {
    ownerCanvas = PointerGlobal;
    if (!IsActive || !CrossWindowDrag.Enabled)
      return false;

    Vector2 mouseScreen = CrossWindowDrag.ScreenMouse;
    Window layerWindow = _owner.GetWindow();
    Vector2 mouseCanvas = Vector2.Zero;
    bool mouseOverOwner = layerWindow != null
      && CrossWindowDrag.TryMouseCanvas(layerWindow, out mouseCanvas);
    // When the mouse is not over the owner's window, an off-canvas position is reported instead of
    // the last in-window point.
    ownerCanvas = mouseOverOwner ? mouseCanvas : new Vector2(-100000f, -100000f);

    // A false result means either the button was released after being seen held (a drop) or
    // polling doesn't apply, and a true result keeps the drag going.
    if (!CrossWindowDrag.LeftHeld)
    {
      // 버튼이 눌린 것을 한 번도 보지 못했다면 아직 놓기로 보지 않는다.
      return !_crossDragArmed;
    }

    _crossDragArmed = true;
    PointerGlobal = ownerCanvas;
    Control visual = _ghostHost ?? _icon;
    // Uses the ghost's laid-out size if it has one, then its minimum size, then the icon's minimum
    // size, with 75×75 as the fallback below 1 px.
    Vector2 dragSize = _ghostHost != null && _ghost != null && _ghost.Size.X > 1f
      ? _ghost.Size
      : _ghost?.CustomMinimumSize ?? _icon.CustomMinimumSize;
    if (dragSize.X < 1f || dragSize.Y < 1f)
      dragSize = new Vector2(75f, 75f);
    float dragScale = DragGhostScale;
    visual.Scale = new Vector2(dragScale, dragScale);
    // A 75 px visual at scale 1.2 gives a half-size of 45, so the visual's corner sits 45 px up
    // and left of the mouse.
    Vector2 half = dragSize * dragScale * 0.5f;
    if (mouseOverOwner)
    {
      // The visual may have been moved out of the layer or hidden while it was over another
      // window, so it is moved back first and revealed only in that case.
      bool revealFromHidden = !visual.Visible || visual.GetParent() != _layer;
      CrossWindowDrag.Restore(visual, _layer);
      if (revealFromHidden)
        CrossWindowDrag.Reveal(visual);
      visual.GlobalPosition = mouseCanvas - half;
    }
    else
    {
      CrossWindowDrag.Place(visual, _layer, mouseScreen, half);
    }
    return true;
  }

  public void End(Action<Vector2> onFinish)
  {
    if (!IsActive)
      return;
    IsActive = false;
    ItemSlotDragState.SetDragActive(false);
    _owner.SetProcess(false);
    _owner.SetProcessInput(false);
    // The visual is put back under the layer before the ghost host is freed.
    ParkVisual();
    _icon.Visible = false;
    _icon.Texture = null;
    ReleaseGhost();
    // Called only after all teardown, with the last tracked pointer position.
    onFinish(PointerGlobal);
  }

  public void Cancel()
  {
    if (!IsActive)
      return;
    IsActive = false;
    ItemSlotDragState.SetDragActive(false);
    _owner.SetProcess(false);
    _owner.SetProcessInput(false);
    ParkVisual();
    _icon.Visible = false;
    _icon.Texture = null;
    ReleaseGhost();
  }

  /// <summary>
  /// Returns true only for moves it consumes, while left-button and touch releases return false
  /// like unrelated events.
  /// </summary>
  public bool HandleInput(InputEvent @event)
  {
    if (!IsActive)
      return false;
    switch (@event)
    {
      case InputEventMouseMotion motion when motion.ButtonMask.HasFlag(MouseButtonMask.Left):
        Move(motion.GlobalPosition);
        _owner.GetViewport().SetInputAsHandled();
        return true;
      case InputEventScreenDrag drag:
        Move(_owner.GetViewport().GetCanvasTransform() * drag.Position);
        _owner.GetViewport().SetInputAsHandled();
        return true;
      case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }:
      case InputEventScreenTouch { Pressed: false }:
        return false;
    }
    return false;
  }

  /// <summary>
  /// Returns the drop position for a left-button or touch release and null for anything else, and
  /// it does not check IsActive.
  /// </summary>
  public Vector2? FinishFromInput(InputEvent @event)
  {
    switch (@event)
    {
      case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mouse:
        return mouse.GlobalPosition;
      case InputEventScreenTouch { Pressed: false } touch:
        return _owner.GetViewport().GetCanvasTransform() * touch.Position;
    }
    return null;
  }

  void ParkVisual()
  {
    Control visual = _ghostHost ?? (Control)_icon;
    // Nothing to do if the visual is already gone or already under the layer.
    if (!GodotObject.IsInstanceValid(visual) || visual.GetParent() == _layer)
      return;
    if (GodotObject.IsInstanceValid(_layer) && _layer.IsInsideTree())
      CrossWindowDrag.Restore(visual, _layer);
  }

  void AttachGhost(Control ghost)
  {
    // Any previous ghost host is freed first, so at most one ghost exists at a time.
    ReleaseGhost();
    if (ghost == null)
      return;
    _ghost = ghost;
    ghost.MouseFilter = Control.MouseFilterEnum.Ignore;
    _ghostHost = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
    _layer.AddChild(_ghostHost);
    _ghostHost.AddChild(ghost);
  }

  void ReleaseGhost()
  {
    if (_ghostHost != null && GodotObject.IsInstanceValid(_ghostHost))
      _ghostHost.QueueFree();
    _ghostHost = null;
    _ghost = null;
  }

  void MoveIcon(Vector2 globalPosition)
  {
    float scale = DragGhostScale;
    // With a 60×60 ghost at scale 1.5, the host is placed 45 px up and left of the pointer; the
    // zero pivot makes the scale grow from the top-left, which this offset accounts for.
    if (_ghostHost != null && _ghost != null
      && GodotObject.IsInstanceValid(_ghostHost) && GodotObject.IsInstanceValid(_ghost))
    {
      Vector2 size = _ghost.Size;
      if (size.X < 1f || size.Y < 1f)
        size = _ghost.CustomMinimumSize;
      _ghostHost.PivotOffset = Vector2.Zero;
      _ghostHost.Scale = new Vector2(scale, scale);
      _ghostHost.GlobalPosition = globalPosition - (size * scale) * 0.5f;
      return;
    }
    Vector2 iconSize = _icon.CustomMinimumSize;
    _icon.PivotOffset = Vector2.Zero;
    _icon.Scale = new Vector2(scale, scale);
    _icon.GlobalPosition = globalPosition - (iconSize * scale) * 0.5f;
  }

  /// <summary>
  /// Portrait layouts scale the drag visual by the content scale, and all others use 1.
  /// </summary>
  float DragGhostScale =>
    PortraitUi.IsPortraitLayout(_owner)
      ? PortraitUi.ContentScaleFor(_owner)
      : 1f;
}
