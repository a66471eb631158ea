/*
 * Gesture contracts and tuning for item slots: callbacks for double click, tap, context menu and
 * long-press drag, hosts for scroll deltas and catalog readiness, and the zones where slots live.
 */
using Godot;

namespace BeldeVex.UI;

public interface IItemSlotGestureActions
{
	void OnSlotDoubleClick(ItemSlotGestureContext context);

	void OnSlotSingleTap(ItemSlotGestureContext context, Vector2 slotCenterGlobal);

	void OnSlotContextMenu(ItemSlotGestureContext context, Vector2 slotCenterGlobal);

	void OnSlotLongPressDrag(ItemSlotGestureContext context, Vector2 globalStart);
}

public interface IScrollDeltaHost
{
	void ApplyScrollDelta(float deltaPixels);

	void CancelPanGesture();
}

public interface ITradeSlotHost
{
	bool IsCatalogReadyForGestures { get; }
}

public static class ItemSlotGestureSettings
{
	/// <summary>
	/// Distances rise from 4 px of drag slop to 14 px for a tap and 16 px for scroll dominance.
	/// Times rise from a 0.32 s double-tap window to a 0.38 s tap and a 0.5 s long press.
	/// </summary>
	public const float TapMaxMovePx = 14f;
	public const float ImmediateDragSlopPx = 4f;
	public const float TapMaxDurationSec = 0.38f;
	public const float ScrollDominancePx = 16f;
	public const float LongPressSec = 0.5f;
	public const float DoubleTapReleaseWindowSec = 0.32f;
	public const float DragEdgeScrollZonePx = 56f;
	public const float DragEdgeScrollSpeedPxPerSec = 360f;
}

public enum ItemSlotGestureZone
{
	Equipment,
	InventoryBag,
	ShopCatalog,
	ShopBag,
	InnStorage,
	InnBag,
	Flowers,
}
