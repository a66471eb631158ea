using Godot;

namespace BeldeVex.UI;

/// <summary>Shared press-hold + drag/scroll gesture for any item icon grid.</summary>
public interface IItemSlotGestureSource
{
  Control Control { get; }
  ItemSlotGestureContext Context { get; }
  IScrollDeltaHost ScrollHost { get; }
  bool AllowScrollGesture { get; }
  bool CanBeginGesture { get; }
  bool CanBeginDrag => CanBeginGesture;
  LongPressProgressRing HoldRing { get; }
  Texture2D GetDragIcon();
  void OnGestureEnded();
}
