/*
 * Shows a small tinted star in the bottom-right corner of an item icon when that item is a
 * favourite of the current character. Apply decides visibility by building a per-character key
 * from the session world's account login and player ID and asking the prefs store. With no session
 * or world it reports false, so the star stays hidden. ApplyLayout sizes and places the star for a
 * given icon side and scale, and the constructor starts at 75 and 1.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.UI;

public partial class ItemFavoriteStar : TextureRect
{
  public const float DesignSize = 14.666667f;
  public const float DesignInset = 2f;
  /// <summary>
  /// Channels above 1 make the modulated texture brighter than its source colors.
  /// </summary>
  static readonly Color StarColor = new Color(1.2f, 1.15f, 0.2f);

  public ItemFavoriteStar()
  {
    MouseFilter = MouseFilterEnum.Ignore;
    ExpandMode = ExpandModeEnum.IgnoreSize;
    StretchMode = StretchModeEnum.KeepAspectCentered;
    Visible = false;
    SelfModulate = StarColor;
    Texture = InventoryIconTextures.Favorite;
    ApplyLayout(75f, 1f);
  }

  public void ApplyLayout(float iconSide, float scale)
  {
    // At scale 1.5 the star is round(22.0) = 22 px, the inset is 3, and on a 75 px icon the star
    // sits at (50, 50).
    float px = Mathf.Max(1f, Mathf.Round(DesignSize * scale));
    float inset = Mathf.Max(0f, Mathf.Round(DesignInset * scale));
    var size = new Vector2(px, px);
    CustomMinimumSize = size;
    Size = size;
    Position = new Vector2(iconSide - px - inset, iconSide - px - inset);
  }

  public void Apply(uint itemId, bool eligible)
  {
    // Item ID 0 never shows the star, and neither does an ineligible slot, whatever the stored
    // favourites say.
    Visible = eligible && itemId != 0 && IsCurrentFavorite(itemId);
  }

  static bool IsCurrentFavorite(uint itemId)
  {
    WorldState world = GameSession.Instance?.World;
    if (world == null)
      return false;
    string key = ClientDataPaths.BuildCharacterKey(world.AccountLogin, world.Player.ID);
    return InventoryCharacterPrefsStore.IsFavorite(key, itemId);
  }
}
