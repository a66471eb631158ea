/*
 * Loads the four magic-level overlay textures together on the first valid request and caches them,
 * while levels outside 1–4 return null without loading anything.
 */
using Godot;

namespace BeldeVex.UI;

public static class ItemMagOverlayTextures
{
  const string BasePath = "res://assets/ui/inventory/magic_item_overlay_";
  static Texture2D[] _levels;

  public static Texture2D Get(int magLevel)
  {
    if (magLevel < 1 || magLevel > 4)
      return null;
    _levels ??= new[]
    {
      GD.Load<Texture2D>(BasePath + "1.png"),
      GD.Load<Texture2D>(BasePath + "2.png"),
      GD.Load<Texture2D>(BasePath + "3.png"),
      GD.Load<Texture2D>(BasePath + "4.png")
    };
    // Level 1 maps to index 0, and level 4 maps to index 3.
    return _levels[magLevel - 1];
  }
}
