/*
 * Identifies the item slot a gesture started on as a zone plus an index within that zone. Each
 * factory pairs one fixed zone with the index it is given, and the index is stored as passed with
 * no range check. A default instance holds the zone enum's zero value and index 0.
 */
namespace BeldeVex.UI;

public readonly struct ItemSlotGestureContext
{
  public ItemSlotGestureZone Zone { get; init; }
  public int Index { get; init; }

  public static ItemSlotGestureContext Equipment(int index) =>
    new() { Zone = ItemSlotGestureZone.Equipment, Index = index };

  public static ItemSlotGestureContext InventoryBag(int index) =>
    new() { Zone = ItemSlotGestureZone.InventoryBag, Index = index };

  public static ItemSlotGestureContext ShopCatalog(int index) =>
    new() { Zone = ItemSlotGestureZone.ShopCatalog, Index = index };

  public static ItemSlotGestureContext ShopBag(int index) =>
    new() { Zone = ItemSlotGestureZone.ShopBag, Index = index };

  public static ItemSlotGestureContext InnStorage(int index) =>
    new() { Zone = ItemSlotGestureZone.InnStorage, Index = index };

  public static ItemSlotGestureContext InnBag(int index) =>
    new() { Zone = ItemSlotGestureZone.InnBag, Index = index };

  public static ItemSlotGestureContext Flowers(int index) =>
    new() { Zone = ItemSlotGestureZone.Flowers, Index = index };
}
