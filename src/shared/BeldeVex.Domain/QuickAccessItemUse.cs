/*
 * Turns a quick-access slot entry into server use-item calls. TryUseEntry checks login and the
 * entry kind: a single item decodes one reference, while a macro expands into several. Each
 * reference then goes through TryUseItemRef, which finds the item in the bag, applies the pet
 * energy rule, needs cached item info and picks the sendUseItem arguments. Nothing is sent when a
 * check fails, and the bool result reports whether something was used or what the dialog callback
 * returned.
 */
using BeldeVex.Protocol;

namespace BeldeVex.Domain;

/// <summary>
/// Разбор записи горячего слота и вызов серверного use item.
/// </summary>
public static class QuickAccessItemUse
{
    /// <summary>
    /// Receives the info and stack of a Sunduk 1 item and a callback taking the selected id; its
    /// return value becomes the use result.
    /// </summary>
    public delegate bool OpenChestDialogDelegate(
        ItemInfo info,
        ItemStack stack,
        Action<int> onConfirmed);

    public delegate void UseItemDelegate(int cell, int targetPlayer, ItemStack stack, int groundItemId);

    public static bool TryUseEntry(
        WorldState world,
        QuickAccessEntry entry,
        bool isLoggedIn,
        UseItemDelegate sendUseItem,
        OpenChestDialogDelegate? openChestDialog = null,
        bool allowInteractiveItems = true)
    {
        // Logged-out sessions and empty entries fail before the kind is read; kinds other than
        // Item and ItemMacro, such as Skill, also end in false.
        if (!isLoggedIn || entry.IsEmpty)
            return false;

        if (entry.Kind == QuickAccessEntryKind.Item)
            return TryUseSingle(world, entry, sendUseItem, openChestDialog, allowInteractiveItems);

        if (entry.Kind == QuickAccessEntryKind.ItemMacro)
            return TryUseMacro(world, entry, sendUseItem, openChestDialog, allowInteractiveItems);

        return false;
    }

    private static bool TryUseMacro(
        WorldState world,
        QuickAccessEntry entry,
        UseItemDelegate sendUseItem,
        OpenChestDialogDelegate? openChestDialog,
        bool allowInteractiveItems)
    {
        List<QuickAccessMacroItemRef> refs = [];
        if (!QuickAccessItemMacro.TryGetItemRefs(entry, refs))
            return false;

        // Every reference is tried even after one fails, so the result is true if at least one was
        // used; an empty reference list yields false.
        bool usedAny = false;
        foreach (QuickAccessMacroItemRef itemRef in refs)
        {
            if (TryUseItemRef(world, itemRef, sendUseItem, openChestDialog, allowInteractiveItems))
                usedAny = true;
        }

        return usedAny;
    }

    private static bool TryUseSingle(
        WorldState world,
        QuickAccessEntry entry,
        UseItemDelegate sendUseItem,
        OpenChestDialogDelegate? openChestDialog,
        bool allowInteractiveItems)
    {
        // The third decoded value is dropped, so the reference keeps the default CustomImageId of
        // 0.
        if (!QuickAccessItemRef.TryDecode(entry.Data, out uint itemId, out int modif, out _))
            return false;

        return TryUseItemRef(world, new QuickAccessMacroItemRef(itemId, modif), sendUseItem, openChestDialog,
            allowInteractiveItems);
    }

    private static bool TryUseItemRef(
        WorldState world,
        QuickAccessMacroItemRef itemRef,
        UseItemDelegate sendUseItem,
        OpenChestDialogDelegate? openChestDialog,
        bool allowInteractiveItems)
    {
        if (!QuickAccessItemRef.TryFindFirstInBag(world, itemRef.Id, itemRef.Modif, out int bagIndex, out ItemStack? stack) ||
            stack == null)
        {
            return false;
        }

        if (PlayerPetBook.IsEnergyItem(stack.Id) && world.Pets.BlocksEnergyItemUse(world.InCombat))
            return false;

        // Missing or empty item info is requested from world.Items and this attempt fails; nothing
        // here retries it.
        if (!world.Items.TryGet(stack.Id, stack.Modif, out ItemInfo info) || info.IsEmpty)
        {
            world.Items.GetOrRequest(stack.Id, stack.Modif);
            return false;
        }

        if (!CanUseWithoutBlocking(info, allowInteractiveItems))
            return false;

        // Bag positions are sent with an offset of 12, so bag index 0 becomes cell 12 and index 3
        // becomes cell 15.
        int cell = 12 + bagIndex;
        // The target is the selected entity's PersId, or 0 when nothing is selected.
        int targetPlayer = world.FindSelectedInEntities()?.PersId ?? 0;

        // Reached only when allowInteractiveItems is true, because CanUseWithoutBlocking rejects
        // these items otherwise.
        if (info.ItemType == 12 && info.Sunduk > 0)
        {
            if (openChestDialog == null)
                return false;

            // With Sunduk 1 the dialog decides the result. The use is sent later from the callback
            // only for a positive chosen id, with the cell, target and stack captured now.
            if (info.Sunduk == 1)
            {
                return openChestDialog(info, stack, selectedItemId =>
                {
                    if (selectedItemId > 0)
                        sendUseItem(cell, targetPlayer, stack, selectedItemId);
                });
            }

            // Any other positive Sunduk sends at once with 1 as the last argument.
            sendUseItem(cell, targetPlayer, stack, 1);
            return true;
        }

        sendUseItem(cell, targetPlayer, stack, 0);
        return true;
    }

    /// <summary>
    /// With interactive items disallowed, this rejects exactly the items that would take the Sunduk
    /// branch of TryUseItemRef.
    /// </summary>
    public static bool CanUseWithoutBlocking(ItemInfo info, bool allowInteractiveItems)
    {
        if (allowInteractiveItems)
            return true;

        return info.ItemType != 12 || info.Sunduk <= 0;
    }

    /// <summary>
    /// Checks presence only, without the pet, item-info or interactive checks that using applies,
    /// so an available item can still fail to be used.
    /// </summary>
    public static bool IsAvailableInBag(WorldState world, in QuickAccessMacroItemRef itemRef)
    {
        return QuickAccessItemRef.TryFindInBag(world, itemRef.Id, itemRef.Modif, out ItemStack? stack) && stack != null;
    }
}
