/*
 * Builds and runs the radial menu for one inventory item. InventoryItemMenuBuilder.TryBuild takes
 * a MenuContext for the clicked cell, its stack and its item info. It appends RadialMenuItem
 * entries whose callbacks call into InventoryItemMenuActions. Both classes use one cell numbering:
 * cells below 12 are equipment slots, and cells from 12 up are bag slots at cell minus 12. Every
 * action method except FindFreeBagIndex first closes the menu, and every server request is
 * preceded by SyncSaltContext with the current player and location IDs.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;
using BeldeVex.Scenes;
using BeldeVex.Scenes.Radial;
using BeldeVex.Storage;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Действия радиального меню предметов: использование, экипировка, переплавка, копирование.
/// </summary>
internal sealed class InventoryItemMenuActions
{
    /// <summary>
    /// Parent for confirmation and info dialogs; its scene tree root also hosts the chest choice
    /// dialog.
    /// </summary>
    private readonly Node _dialogHost;
    private readonly WorldState _world;
    /// <summary>
    /// Key under which recipes and favorites are stored in InventoryCharacterPrefsStore.
    /// </summary>
    private readonly string _characterKey;
    /// <summary>
    /// Invoked at the start of each action, before the login and bounds checks, so the menu closes
    /// even when the action then sends nothing.
    /// </summary>
    private readonly Action _closeMenu;

    public InventoryItemMenuActions(
        Node dialogHost,
        WorldState world,
        string characterKey,
        Action closeMenu)
    {
        _dialogHost = dialogHost;
        _world = world;
        _characterKey = characterKey;
        _closeMenu = closeMenu;
    }

    /// <summary>
    /// Returns the first empty bag index, scanning up to the smaller of SlotCount and the Bags
    /// length, or -1 when none is free; callers add 12 to get a cell.
    /// </summary>
    public int FindFreeBagIndex()
    {
        int slots = _world.Inventory.SlotCount;
        for (int i = 0; i < slots && i < _world.Inventory.Bags.Count; i++)
        {
            if (_world.Inventory.Bags[i].IsEmpty)
                return i;
        }
        return -1;
    }

    public void UseBagItem(int bagIndex)
    {
        _closeMenu();
        if (!GameSession.Instance.ConnectDialog.IsLoggedIn)
            return;
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            return;
        // Indices at or beyond SlotCount are rejected even when Bags holds an entry there.
        if (bagIndex >= _world.Inventory.SlotCount)
            return;

        ItemStack stack = _world.Inventory.Bags[bagIndex];
        if (stack.IsEmpty)
            return;

        // Energy items are refused while the pet state blocks them for the current combat flag.
        if (PlayerPetBook.IsEnergyItem(stack.Id)
            && _world.Pets.BlocksEnergyItemUse(_world.InCombat))
            return;

        // Server cell number: bag index 3 becomes cell 15.
        int cell = 12 + bagIndex;
        // Target is 0 when nothing is selected.
        int targetPlayer = _world.FindSelectedInEntities()?.PersId ?? 0;

        // Without cached info the data is requested and nothing is sent for this click.
        if (!_world.Items.TryGet(stack.Id, stack.Modif, out var info) || info.IsEmpty)
        {
            _world.Items.GetOrRequest(stack.Id, stack.Modif);
            return;
        }

        // Type 12 items with a nonzero Sunduk take the chest path; everything else is sent with
        // ground item ID 0.
        if (info.ItemType == 12 && info.Sunduk > 0)
        {
            TryUseChestItem(bagIndex, stack, cell, targetPlayer, info);
            return;
        }

        SendUseItem(bagIndex, stack, cell, targetPlayer, 0);
    }

    /// <summary>
    /// Sunduk 1 opens a choice dialog and sends only on confirmation with an ID above 0; any other
    /// positive Sunduk sends 1 at once. If the dialog does not open, nothing is sent.
    /// </summary>
    private void TryUseChestItem(int bagIndex, ItemStack stack, int cell, int targetPlayer, ItemInfo info)
    {
        if (info.Sunduk == 1)
        {
            var choice = ChestChoiceDialog.TryOpen(_world, info, stack.Count, _dialogHost.GetTree().Root);
            if (choice == null)
                return;
            choice.Confirmed += (selectedItemId) =>
            {
                if (selectedItemId > 0)
                    SendUseItem(bagIndex, stack, cell, targetPlayer, selectedItemId);
            };
            return;
        }

        SendUseItem(bagIndex, stack, cell, targetPlayer, 1);
    }

    private void SendUseItem(int bagIndex, ItemStack stack, int cell, int targetPlayer, int groundItemId)
    {
        int location = _world.Loc.ID;
        int me = _world.Player.ID;
        GameSession.Instance.ConnectDialog.SyncSaltContext(me, location);
        GameSession.Instance.ConnectDialog.UseItem(cell, targetPlayer, groundItemId);
        // The local stack is cleared only for ground item ID 0, so chest uses leave it untouched
        // here.
        if (groundItemId == 0)
            stack.Clear();
        // Refreshes the quick access page after the use; GameScreen.Instance may be null.
        GameScreen.Instance?.QuickAccess.ForceRefreshPage();
    }

    /// <summary>
    /// Moves count items from srcCell to dstCell, or the whole source stack when count is null;
    /// nothing is sent if the source cell is invalid or empty.
    /// </summary>
    public void ReplaceItems(int srcCell, int dstCell, int? count = null)
    {
        _closeMenu();
        if (!GameSession.Instance.ConnectDialog.IsLoggedIn)
            return;
        if (!TryGetStackCount(srcCell, out uint fullCount))
            return;
        int amount = count ?? (int)fullCount;
        // A non-positive count is raised to 1, so count 0 sends 1.
        if (amount < 1)
            amount = 1;
        int location = _world.Loc.ID;
        int me = _world.Player.ID;
        GameSession.Instance.ConnectDialog.SyncSaltContext(me, location);
        GameSession.Instance.ConnectDialog.InventoryReplace(srcCell, dstCell, amount);
    }

    public void DropItem(int cell, uint count)
    {
        _closeMenu();
        // A zero count sends nothing.
        if (!GameSession.Instance.ConnectDialog.IsLoggedIn || count == 0)
            return;
        int location = _world.Loc.ID;
        int me = _world.Player.ID;
        GameSession.Instance.ConnectDialog.SyncSaltContext(me, location);
        GameSession.Instance.ConnectDialog.DropItem(cell, count);
    }

    public void CollisionEssence(int essenceCell, int partnerCell, uint essenceCount)
    {
        _closeMenu();
        if (!GameSession.Instance.ConnectDialog.IsLoggedIn)
            return;
        // Each request moves 2 essence: 5 essence gives 2 requests and leaves 1, and fewer than 2
        // gives none.
        int packs = (int)(essenceCount / 2u);
        if (packs <= 0)
            return;
        int location = _world.Loc.ID;
        int me = _world.Player.ID;
        GameSession.Instance.ConnectDialog.SyncSaltContext(me, location);
        // One InventoryReplace per pack, all after a single salt sync.
        for (int i = 0; i < packs; i++)
            GameSession.Instance.ConnectDialog.InventoryReplace(essenceCell, partnerCell, 2);
    }

    /// <summary>
    /// The text joins the shared question with a warning chosen by withBonuses; the login check
    /// runs in the confirm callback, at confirmation time.
    /// </summary>
    public void SmeltAll(bool withBonuses)
    {
        _closeMenu();
        string warningKey = withBonuses ? "INV_MENU_SMELT_ALL_WARNING" : "INV_MENU_SMELT_ALL_NO_BONUS_WARNING";
        string message = GameLocale.Tr("INV_MENU_CONFIRM_SMELT_QUESTION")
                         + "\n\n" + GameLocale.Tr(warningKey);
        FramedConfirmDialog.Show(
            _dialogHost,
            GameLocale.Tr("INV_MENU_CONFIRM_TITLE"),
            message,
            () =>
            {
                if (!GameSession.Instance.ConnectDialog.IsLoggedIn)
                    return;
                int location = _world.Loc.ID;
                int me = _world.Player.ID;
                GameSession.Instance.ConnectDialog.SyncSaltContext(me, location);
                if (withBonuses)
                    GameSession.Instance.ConnectDialog.SmeltAllInventory();
                else
                    GameSession.Instance.ConnectDialog.SmeltAllInventoryNoBonus();
            },
            minPanelWidth: 220);
    }

    /// <summary>
    /// Same confirmation flow as SmeltAll, with the evaporate warning under the shared question.
    /// </summary>
    public void EvaporateAll()
    {
        _closeMenu();
        string message = GameLocale.Tr("INV_MENU_CONFIRM_SMELT_QUESTION")
                         + "\n\n" + GameLocale.Tr("INV_MENU_EVAPORATE_ALL_WARNING");
        FramedConfirmDialog.Show(
            _dialogHost,
            GameLocale.Tr("INV_MENU_CONFIRM_TITLE"),
            message,
            () =>
            {
                if (!GameSession.Instance.ConnectDialog.IsLoggedIn)
                    return;
                int location = _world.Loc.ID;
                int me = _world.Player.ID;
                GameSession.Instance.ConnectDialog.SyncSaltContext(me, location);
                GameSession.Instance.ConnectDialog.EvaporateAllInventory();
            },
            minPanelWidth: 220);
    }

    public void ReadRecipe(int cell, ItemStack stack, ItemInfo info)
    {
        _closeMenu();
        // The recipe is stored before the message is built.
        InventoryCharacterPrefsStore.AddRecipe(_characterKey, stack.Id);

        // Uses #id when the item has no caption.
        string name = info.Caption ?? $"#{stack.Id}";
        string value;
        // Prefers server message 880 and falls back to the localized text when it does not format.
        if (!GameLocale.Instance.Messages.TryFormat(880, [name], out byte _, out value))
            value = GameLocale.TrFormat("INV_MENU_RECIPE_ADDED", name);

        ShowInfoDialog(value);
    }

    public void CopyHint(ItemInfo info, uint durability)
    {
        _closeMenu();
        // CRLF pairs are replaced before lone LF or CR, so a Windows line break yields " :: "
        // instead of two semicolons.
        string hint = ItemHintBuilder.Build(info, durability)
            .Replace("\r\n", " :: ")
            .Replace('\n', ';')
            .Replace('\r', ';');
        DisplayServer.ClipboardSet(hint);
    }

    public void CopyItemCode(ItemStack stack)
    {
        _closeMenu();
        // Copies ID, modifier and durability in braces joined by semicolons, e.g. {5;0;100}.
        DisplayServer.ClipboardSet($"{{{stack.Id};{stack.Modif};{stack.Durability}}}");
    }

    public void ToggleFavorite(uint itemId, bool favorite)
    {
        _closeMenu();
        InventoryCharacterPrefsStore.SetFavorite(_characterKey, itemId, favorite);
    }

    /// <summary>
    /// Uses the confirm dialog with an empty callback as a plain message box.
    /// </summary>
    private void ShowInfoDialog(string message)
    {
        FramedConfirmDialog.Show(
            _dialogHost,
            GameLocale.Tr("INV_MENU_INFO_TITLE"),
            message,
            () => { },
            minPanelWidth: 220);
    }

    /// <summary>
    /// Cells 0 to 11 read Equipment, bounded by its length; cells from 12 read Bags[cell - 12].
    /// Returns true only for a nonzero count, and count stays 0 on every rejected index.
    /// </summary>
    private bool TryGetStackCount(int cell, out uint count)
    {
        count = 0;
        if (cell < 0)
            return false;
        if (cell < 12)
        {
            if (cell >= _world.Inventory.Equipment.Length)
                return false;
            count = _world.Inventory.Equipment[cell].Count;
            return count > 0;
        }

        int bagIndex = cell - 12;
        if (bagIndex < 0 || bagIndex >= _world.Inventory.Bags.Count)
            return false;
        count = _world.Inventory.Bags[bagIndex].Count;
        return count > 0;
    }
}

/// <summary>
/// Сборка пунктов радиального меню предмета инвентаря.
/// </summary>
internal static class InventoryItemMenuBuilder
{
    /// <summary>
    /// Everything the builder needs for one click; InventoryCell uses the same equipment and bag
    /// numbering as the actions.
    /// </summary>
    public sealed class MenuContext
    {
        public required WorldState World { get; init; }
        public required int InventoryCell { get; init; }
        public required ItemStack Stack { get; init; }
        public required ItemInfo Info { get; init; }
        public required string CharacterKey { get; init; }
        public required InventoryItemMenuActions Actions { get; init; }
    }

    /// <summary>
    /// Entries are appended in fixed order: primary actions for a bag or equipment cell, then copy,
    /// drop and favorite. Those last three are always added, so any non-empty stack with info
    /// returns true.
    /// </summary>
    public static bool TryBuild(MenuContext context, out List<RadialMenuItem> items)
    {
        items = [];
        if (context.Stack.IsEmpty || context.Info.IsEmpty)
            return false;

        bool isBagCell = context.InventoryCell >= 12;
        int bagIndex = isBagCell ? context.InventoryCell - 12 : -1;

        if (isBagCell)
            BuildBagPrimaryActions(context, bagIndex, items);
        else
            BuildEquipmentPrimaryActions(context, items);
        BuildCopyActions(context, items);
        BuildDropAction(context, items);
        BuildFavoriteAction(context, items);

        return items.Count > 0;
    }

    /// <summary>
    /// Crafting entries come first. Item types 1 to 11 then get only equip entries, type 15 gets
    /// Read, type 16 gets nothing more, and any other type gets Use.
    /// </summary>
    private static void BuildBagPrimaryActions(
        MenuContext context,
        int bagIndex,
        List<RadialMenuItem> items)
    {
        ItemStack stack = context.Stack;
        ItemInfo info = context.Info;
        int cell = context.InventoryCell;
        var inventory = context.World.Inventory;
        var actions = context.Actions;

        TryAddCollisionEssence(context, cell, bagIndex, stack, inventory, actions, items);
        TryAddPererab(context, cell, bagIndex, stack, inventory, actions, items);
        TryAddEvaporator(actions, stack, items);
        TryAddFurnace(actions, stack, items);

        byte itemType = info.ItemType;
        if (itemType > 0 && itemType <= 11)
        {
            TryAddEquipActions(context, cell, info, actions, items);
            return;
        }

        if (info.ItemType == 15)
        {
            items.Add(new RadialMenuItem("examine",
                GameLocale.Tr("INV_MENU_READ"),
                () => actions.ReadRecipe(cell, stack, info)));
        }
        else if (info.ItemType != 16)
        {
            items.Add(new RadialMenuItem("trade",
                GameLocale.Tr("INV_MENU_USE"),
                () => actions.UseBagItem(bagIndex)));
        }
    }

    private static void BuildEquipmentPrimaryActions(
        MenuContext context,
        List<RadialMenuItem> items)
    {
        int equipIndex = context.InventoryCell;
        var actions = context.Actions;
        // The free slot is found at build time, so the unequip target is fixed when the menu
        // opens. With a full bag no unequip entry is offered.
        int freeBag = actions.FindFreeBagIndex();
        if (freeBag < 0)
            return;

        int dstCell = 12 + freeBag;
        items.Add(new RadialMenuItem("replace",
            GameLocale.Tr("INV_MENU_UNEQUIP"),
            () => actions.ReplaceItems(equipIndex, dstCell)));
    }

    private static void TryAddCollisionEssence(
        MenuContext context,
        int cell,
        int bagIndex,
        ItemStack stack,
        PlayerInventory inventory,
        InventoryItemMenuActions actions,
        List<RadialMenuItem> items)
    {
        // Only the essence item offers this entry, aimed at the first other bag slot that holds a
        // partner.
        if (stack.Id != InventoryItemMenuIds.CollisionEssenceId)
            return;

        for (int i = 0; i < inventory.Bags.Count && i < inventory.SlotCount; i++)
        {
            if (i == bagIndex)
                continue;

            ItemStack candidate = inventory.Bags[i];
            if (candidate.IsEmpty || !InventoryItemMenuIds.IsCollisionPartner(candidate.Id))
                continue;

            int partnerCell = 12 + i;
            items.Add(new RadialMenuItem("replace",
                GameLocale.Tr("INV_MENU_COLLISION_ESSENCE"),
                () => actions.CollisionEssence(cell, partnerCell, stack.Count)));
            break;
        }
    }

    private static void TryAddPererab(
        MenuContext context,
        int cell,
        int bagIndex,
        ItemStack stack,
        PlayerInventory inventory,
        InventoryItemMenuActions actions,
        List<RadialMenuItem> items)
    {
        // Offered for any bag item, including a furnace, when some other bag slot holds a furnace;
        // the whole stack goes to the first such furnace.
        for (int i = 0; i < inventory.Bags.Count && i < inventory.SlotCount; i++)
        {
            if (i == bagIndex)
                continue;

            ItemStack furnaceStack = inventory.Bags[i];
            if (furnaceStack.IsEmpty || !InventoryItemMenuIds.IsFurnace(furnaceStack.Id))
                continue;

            int furnaceCell = 12 + i;
            items.Add(new RadialMenuItem("replace",
                GameLocale.Tr("INV_MENU_SMELT_ONE"),
                () => actions.ReplaceItems(cell, furnaceCell, (int)stack.Count)));
            break;
        }
    }

    private static void TryAddEvaporator(
        InventoryItemMenuActions actions,
        ItemStack stack,
        List<RadialMenuItem> items)
    {
        // Evaporate-all appears on the evaporator item itself.
        if (!InventoryItemMenuIds.IsEvaporator(stack.Id))
            return;

        items.Add(new RadialMenuItem("replace",
            GameLocale.Tr("INV_MENU_EVAPORATE_ALL"),
            () => actions.EvaporateAll()));
    }

    private static void TryAddFurnace(
        InventoryItemMenuActions actions,
        ItemStack stack,
        List<RadialMenuItem> items)
    {
        // A furnace item gets two entries, with and without bonuses.
        if (!InventoryItemMenuIds.IsFurnace(stack.Id))
            return;

        items.Add(new RadialMenuItem("replace",
            GameLocale.Tr("INV_MENU_SMELT_ALL"),
            () => actions.SmeltAll(withBonuses: true)));
        items.Add(new RadialMenuItem("replace",
            GameLocale.Tr("INV_MENU_SMELT_ALL_NO_BONUS"),
            () => actions.SmeltAll(withBonuses: false)));
    }

    /// <summary>
    /// Types 11 and 6 can go to either of two slots (11 or 10, 6 or 5), each offered only if
    /// CanEquipToSlot allows it. Other types map to slot type minus 1, so type 3 goes to slot 2.
    /// </summary>
    private static void TryAddEquipActions(
        MenuContext context,
        int cell,
        ItemInfo info,
        InventoryItemMenuActions actions,
        List<RadialMenuItem> items)
    {
        if (info.ItemType == 11)
        {
            if (InventoryEquipRules.CanEquipToSlot(cell, 11, context.Stack, info, context.World.Player.Level))
            {
                items.Add(new RadialMenuItem("trade",
                    GameLocale.Tr("INV_MENU_EQUIP_LEFT"),
                    () => actions.ReplaceItems(cell, 11)));
            }

            if (InventoryEquipRules.CanEquipToSlot(cell, 10, context.Stack, info, context.World.Player.Level))
            {
                items.Add(new RadialMenuItem("trade",
                    GameLocale.Tr("INV_MENU_EQUIP_RIGHT"),
                    () => actions.ReplaceItems(cell, 10)));
            }
            return;
        }

        if (info.ItemType == 6)
        {
            if (InventoryEquipRules.CanEquipToSlot(cell, 6, context.Stack, info, context.World.Player.Level))
            {
                items.Add(new RadialMenuItem("trade",
                    GameLocale.Tr("INV_MENU_EQUIP_LEFT"),
                    () => actions.ReplaceItems(cell, 6)));
            }

            if (InventoryEquipRules.CanEquipToSlot(cell, 5, context.Stack, info, context.World.Player.Level))
            {
                items.Add(new RadialMenuItem("trade",
                    GameLocale.Tr("INV_MENU_EQUIP_RIGHT"),
                    () => actions.ReplaceItems(cell, 5)));
            }
            return;
        }

        int equipSlot = info.ItemType - 1;
        if (!InventoryEquipRules.CanEquipToSlot(cell, equipSlot, context.Stack, info, context.World.Player.Level))
            return;

        items.Add(new RadialMenuItem("trade",
            GameLocale.Tr("INV_MENU_EQUIP"),
            () => actions.ReplaceItems(cell, equipSlot)));
    }

    private static void BuildCopyActions(MenuContext context, List<RadialMenuItem> items)
    {
        var actions = context.Actions;
        ItemStack stack = context.Stack;
        ItemInfo info = context.Info;

        // One entry with two activations: the primary copies the hint text, and the secondary
        // copies the item code.
        items.Add(new RadialMenuItem("copy",
            GameLocale.Tr("INV_MENU_COPY_HINT"),
            () => actions.CopyHint(info, stack.Durability))
        {
            SecondaryIconId = "copy",
            SecondaryHint = GameLocale.Tr("INV_MENU_COPY_CODE_SHORT"),
            OnSecondaryActivated = () => actions.CopyItemCode(stack)
        });
    }

    private static void BuildDropAction(MenuContext context, List<RadialMenuItem> items)
    {
        // Drops the whole stack count, read when the entry is activated.
        items.Add(new RadialMenuItem("attack",
            GameLocale.Tr("INV_MENU_DROP"),
            () => context.Actions.DropItem(context.InventoryCell, context.Stack.Count)));
    }

    private static void BuildFavoriteAction(MenuContext context, List<RadialMenuItem> items)
    {
        uint itemId = context.Stack.Id;
        // Label and new value are fixed at build time from the current flag, so activating flips
        // it.
        bool isFavorite = InventoryCharacterPrefsStore.IsFavorite(context.CharacterKey, itemId);
        string label = isFavorite
            ? GameLocale.Tr("INV_MENU_FAVORITE_REMOVE")
            : GameLocale.Tr("INV_MENU_FAVORITE_ADD");

        items.Add(new RadialMenuItem("favorite", label,
            () => context.Actions.ToggleFavorite(itemId, !isFavorite)));
    }
}
