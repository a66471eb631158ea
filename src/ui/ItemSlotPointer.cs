using Godot;

namespace BeldeVex.UI;

/// <summary>터치 화면에서는 에뮬레이트된 마우스 이벤트(Device=-1)를 하드웨어 마우스로 보지 않는다.</summary>
public static class ItemSlotPointer
{
  public static bool IsHardwareMouse(InputEventMouse mouse)
  {
    return !DisplayServer.IsTouchscreenAvailable() || mouse.Device != -1;
  }
}
