/*
 * Builds the radial menu for an item shown in chat, toggles per-character item favorites, closes
 * action menus, and maps inventory cells to equipment or bag stacks. It also shows a full-screen
 * reconnect overlay driven by session events, and opens or closes the shop slide panel as shop
 * state and location change. The handlers share the fields _inventoryItemActionMenu,
 * _reconnectOverlay, _shopUiBound and _slidePanels. Showing the reconnect overlay first hides
 * slide panels and closes every action menu, so nothing stays above or beside it.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.UI;
using BeldeVex.Storage;
using BeldeVex.Items;
using BeldeVex.Scenes.Radial;
using BeldeVex.Scenes.ContextMenu;

namespace BeldeVex.Scenes;

public partial class GameScreen : Control
{
	/// <summary>
	/// The primary entry copies the readable hint with its line breaks flattened: CRLF becomes " ::
	/// " and any lone LF or CR becomes ";", so "A\r\nB\nC" is copied as "A :: B;C". The secondary
	/// entry copies the compact tag code built from id, modif and durability instead.
	/// </summary>
	private static System.Collections.Generic.List<RadialMenuItem> BuildChatItemMenuItems(
		uint itemId, int modif, uint durability, ItemInfo info, string characterKey)
	{
		return new System.Collections.Generic.List<RadialMenuItem>
		{
			new RadialMenuItem(
				"copy",
				GameLocale.Tr("INV_MENU_COPY_HINT"),
				() => DisplayServer.ClipboardSet(
					ItemHintBuilder.Build(info, durability)
						.Replace("\r\n", " :: ").Replace('\n', ';').Replace('\r', ';')))
			{
				SecondaryIconId = "copy",
				SecondaryHint = GameLocale.Tr("INV_MENU_COPY_CODE_SHORT"),
				OnSecondaryActivated = () =>
					DisplayServer.ClipboardSet(
						ChatItemTagCache.FormatTag(itemId, modif, durability)),
			},
			TradeItemMenuBuilder.CreateFavoriteItem(characterKey, itemId,
				() => ToggleChatItemFavorite(characterKey, itemId)),
		};
	}

	private static void ToggleChatItemFavorite(string characterKey, uint itemId)
	{
		// A blank character key or an item id of 0 writes nothing.
		if (string.IsNullOrWhiteSpace(characterKey) || itemId == 0)
			return;

		// Reads the stored flag and writes its inverse, so two calls restore the original state.
		bool favorite = !InventoryCharacterPrefsStore.IsFavorite(characterKey, itemId);
		InventoryCharacterPrefsStore.SetFavorite(characterKey, itemId, favorite);
		WorldState world = GameSession.Instance.World;
		// Both the shop and the inn are told, so their views pick up the changed favorites.
		world.Shop.NotifyFavoritePrefsChanged();
		world.Inn.NotifyFavoritePrefsChanged();
	}

	private void CloseInventoryItemActionMenu()
	{
		if (_inventoryItemActionMenu == null)
			return;

		// Clearing the field before unsubscribing makes a repeated or nested call return at the
		// null guard.
		ActionMenu layer = _inventoryItemActionMenu;
		_inventoryItemActionMenu = null;
		layer.Closed -= OnInventoryItemActionMenuClosed;
		layer.DismissedOutside -= OnInventoryItemActionDismissedOutside;
		if (GodotObject.IsInstanceValid(layer))
		{
			// Checked before QueueFree: the full-screen region is hidden only when the menu was
			// hosted there rather than in a native window.
			bool usesOverlayHost = !ViewportOverlayHost.IsAttachedToNativeWindow(layer);
			layer.QueueFree();
			if (usesOverlayHost)
			{
				_mainLayout.HideOverlay(OverlayRegion.FullScreen);
			}
		}
	}

	// --- ActionMenu 薄包装 -----------

	private void CloseEntityRadialMenu()    => CloseEntityActionMenu();
	private void CloseChatRadialMenu(bool clearLineHighlight = true)
		=> CloseContextActionMenu(clearLineHighlight);
	private void CloseInventoryItemRadialMenu() => CloseInventoryItemActionMenu();

	private static bool TryGetInventoryStack(WorldState world, int inventoryCell, out ItemStack? stack)
	{
		stack = null;
		if (inventoryCell < 0)
			return false;
		// Cells 0 to 11 are equipment slots and succeed even when the slot holds no stack; 12 and
		// above are bags, so cell 15 is bag index 3. That index is valid only below both SlotCount
		// and Bags.Count.
		if (inventoryCell < 12)
		{
			stack = world.Inventory.Equipment[inventoryCell];
			return true;
		}

		int bagIndex = inventoryCell - 12;
		if (bagIndex >= world.Inventory.SlotCount || bagIndex >= world.Inventory.Bags.Count)
			return false;
		stack = world.Inventory.Bags[bagIndex];
		return true;
	}

	private void BindReconnectUi()
	{
		var session = GameSession.Instance;
		session.ReconnectingChanged += OnReconnectingChanged;
		session.LoginProgressChanged += OnReconnectLoginProgress;
		// When reconnecting had already begun before binding, its event has already fired, so the
		// overlay is rebuilt here.
		if (session.IsReconnecting)
			RestoreReconnectOverlay(session);
	}

	private void UnbindReconnectUi()
	{
		var session = GameSession.Instance;
		session.ReconnectingChanged -= OnReconnectingChanged;
		session.LoginProgressChanged -= OnReconnectLoginProgress;
		HideReconnectOverlay();
	}

	private void OnReconnectingChanged(
		bool active, int attempt, float nextDelaySeconds, string lastError)
	{
		if (!GodotObject.IsInstanceValid(this))
			return;

		// When reconnecting ends, the overlay is removed and the whole screen refreshed.
		if (!active)
		{
			HideReconnectOverlay();
			RefreshAll();
			return;
		}

		EnsureReconnectOverlay();
		if (_reconnectOverlay == null)
			return;

		// A non-empty error shows the failed attempt; otherwise only the countdown to the next
		// attempt is shown.
		if (!string.IsNullOrEmpty(lastError))
			_reconnectOverlay.SetAttemptFailed(attempt, lastError, nextDelaySeconds);
		else
			_reconnectOverlay.SetWaiting(attempt, nextDelaySeconds);
	}

	private void OnReconnectLoginProgress(int step, int total, string message)
	{
		// Progress never creates the overlay; it only updates one that is already shown during a
		// reconnect.
		if (!GodotObject.IsInstanceValid(this)
			|| !GameSession.Instance.IsReconnecting
			|| _reconnectOverlay == null)
			return;

		_reconnectOverlay.SetConnecting(
			GameSession.Instance.ReconnectAttempt, step, total, message);
	}

	private void RestoreReconnectOverlay(GameSession session)
	{
		EnsureReconnectOverlay();
		if (_reconnectOverlay == null)
			return;

		float next = session.ReconnectSecondsRemaining;
		_reconnectOverlay.SetWaiting(
			session.ReconnectAttempt,
			next > 0f ? next : 2f);
	}

	private void EnsureReconnectOverlay()
	{
		_slidePanels?.Hide(false, true);
		CloseInventoryItemRadialMenu();
		CloseEntityRadialMenu();
		CloseChatRadialMenu();
		// An existing live overlay is reused, so repeated events do not stack overlays.
		if (_reconnectOverlay != null && GodotObject.IsInstanceValid(_reconnectOverlay))
			return;

		_reconnectOverlay = new ReconnectOverlay();
		_mainLayout.ShowOverlay(OverlayRegion.FullScreen, _reconnectOverlay);
	}

	private void HideReconnectOverlay()
	{
		if (_reconnectOverlay == null)
			return;

		_mainLayout.HideOverlay(OverlayRegion.FullScreen);
		if (GodotObject.IsInstanceValid(_reconnectOverlay))
			_reconnectOverlay.QueueFree();
		_reconnectOverlay = null;
	}

	/// <summary>订阅 <see cref="ShopState"/> 变化，驱动商店滑动面板开关。</summary>
	private void BindShopUi()
	{
		// The flag keeps binding and unbinding idempotent, preventing double subscription.
		if (_shopUiBound)
			return;
		_shopUiBound = true;
		WorldState world = GameSession.Instance.World;
		world.ShopChanged += OnShopStateChanged;
		world.LocationChanged += OnShopLocationChanged;
	}

	private void UnbindShopUi()
	{
		if (!_shopUiBound)
			return;
		_shopUiBound = false;
		WorldState world = GameSession.Instance.World;
		world.ShopChanged -= OnShopStateChanged;
		world.LocationChanged -= OnShopLocationChanged;
	}

	private void OnShopLocationChanged()
	{
		// Moving while a shop is open closes both the panel and the shop state.
		if (!GameSession.Instance.World.Shop.IsOpen)
			return;
		CloseShopPanel();
		GameSession.Instance.World.Shop.Close();
	}

	private void OnShopStateChanged()
	{
		GameSession session = GameSession.Instance;
		ShopState shop = session.World.Shop;
		// Pending private-shop choices take priority: a valid autoIndex opens that shop directly;
		// otherwise the player picks one in a dialog. Either path marks a pending building enter,
		// which a later shop change consumes to open the panel.
		if (session.TryConsumePendingPrivateShopChoices(
			out PrivateShopChoice[] choices, out int autoIndex))
		{
			if (autoIndex >= 0)
			{
				PrivateShopChoice only = choices[autoIndex];
				shop.SetShopName(only.Name);
				session.SetPendingBuildingEnter();
				ShopCommands.OpenPrivateShop(session.ConnectDialog, only.Id);
				return;
			}

			SelectPrivateShopDialog.Show(GetTree().Root, choices, choice =>
			{
				shop.SetShopName(choice.Name);
				session.SetPendingBuildingEnter();
				ShopCommands.OpenPrivateShop(session.ConnectDialog, choice.Id);
			});
			return;
		}

		if (!shop.IsOpen)
		{
			if (_slidePanels.IsOpen("panel.shop"))
				_slidePanels.Hide("panel.shop");
			return;
		}

		// Public shops always take the location name; private shops keep their own name unless it
		// is blank.
		if (!shop.IsPrivateShop)
			shop.SetShopName(session.World.Loc.Name);
		else if (string.IsNullOrWhiteSpace(shop.ShopName))
			shop.SetShopName(session.World.Loc.Name);
		// If the panel is already open, only its title is refreshed.
		if (_slidePanels.IsOpen("panel.shop"))
		{
			FindOpenShopShell()?.SetTitle(ResolveShopTitle());
			return;
		}

		// The panel opens only when a building enter was pending, so other shop-open changes do
		// not pop it up.
		if (!session.ConsumePendingBuildingEnter())
			return;

		OpenShopPanel();
	}

	private void OpenShopPanel()
	{
		var descriptor = SlidePanelCatalog.Get("panel.shop");
		_slidePanels.Show(descriptor);
		// The title is set only if Show actually made the shop the open panel.
		if (_slidePanels.OpenPanelId == "panel.shop")
			FindOpenShopShell()?.SetTitle(ResolveShopTitle());
	}

	private void CloseShopPanel()
	{
		if (_slidePanels.IsOpen("panel.shop"))
			_slidePanels.Hide("panel.shop");
	}

	private SlidePanelShell? FindOpenShopShell() => _slidePanels.TryGetShell("panel.shop");

	private string ResolveShopTitle()
	{
		ShopState shop = GameSession.Instance.World.Shop;
		return !string.IsNullOrWhiteSpace(shop.ShopName)
			? shop.ShopName
			: GameLocale.Tr("SHOP_TITLE");
	}

	private bool TryCloseShopPanel()
	{
		// Returns false without touching any state when no shop is open; otherwise it closes both
		// the panel and the shop.
		if (!IsShopOpen)
			return false;
		CloseShopPanel();
		GameSession.Instance.World.Shop.Close();
		return true;
	}
}
