/*
 * Declares the shop panel's shared state: a reusable buffer of catalog entries, a character key,
 * and tap-tracking fields.
 */
using System.Collections.Generic;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

public partial class ShopPanel : Control, IUiResizeAware, ITradeSlotHost, IItemSlotGestureActions {
	private readonly List<ShopItemEntry> _visibleCatalogBuffer = new();
	private string _characterKey = "";
	private double _lastTapSec = -999;
	/// <summary>
	/// The index fields start at -1, before any tap is recorded.
	/// </summary>
	private int _lastTapIndex = -1;
	private int _singleTapPendingIndex = -1;
}
