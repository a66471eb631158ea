/*
 * Keeps a process-wide flag for whether an item drag is active, and Changed fires only when the
 * value actually flips.
 */
using System;

namespace BeldeVex.UI;

public static class ItemSlotDragState
{
  public static bool IsDragActive { get; private set; }

  public static event Action Changed;

  public static void SetDragActive(bool active)
  {
    if (IsDragActive == active)
      return;
    IsDragActive = active;
    Changed?.Invoke();
  }
}
