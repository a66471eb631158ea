/*
 * Stores an item's id, modif, durability and shop surface as Godot metadata on a Control, and
 * turns that metadata back into a sealed hint document. BindItem writes the keys. TryBuild reads
 * them back and calls BuildItem, which looks up item info in the session's world and shows a
 * loading line when that info is empty. AppendShop adds price rows when a shop is open. Clear
 * removes only the kind marker, which is enough to make TryBuild return false.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;

namespace BeldeVex.UI;

/// <summary>
/// Metadata binder for item hints — encodes item id/modif/durability and its shop
/// surface as metadata on a Control, and builds the hint document from it.
/// </summary>
public static class HintAnchors
{
    private const string Kind = "ds_hint_kind";
    private const string IdKey = "ds_item_id";
    private const string ModifKey = "ds_item_modif";
    private const string DurabilityKey = "ds_item_dur";
    private const string ShopKey = "ds_item_shop";

    public static void BindItem(
        Control control,
        uint id,
        int modif,
        uint durability,
        HintShopSurface shop = HintShopSurface.None)
    {
        control.SetMeta(Kind, "item");
        control.SetMeta(IdKey, id);
        control.SetMeta(ModifKey, modif);
        control.SetMeta(DurabilityKey, durability);
        control.SetMeta(ShopKey, (int)shop);
        // Empties TooltipText, so the control has no plain text tooltip alongside the metadata.
        control.TooltipText = "";
    }

    public static void Clear(Control control)
    {
        // A control that has already been freed is ignored.
        if (!GodotObject.IsInstanceValid(control)) return;
        // The id, modif, durability and shop keys stay on the control, but TryBuild ignores them
        // once the kind marker is gone.
        if (control.HasMeta(Kind)) control.RemoveMeta(Kind);
        control.TooltipText = "";
    }

    public static bool TryBuild(Control control, out HintDocument document)
    {
        // The out parameter gets an empty document first, so it is set even on the false return.
        document = new HintDocument();
        if (!control.HasMeta(Kind) ||
            control.GetMeta(Kind).AsString() != "item") return false;

        // Unsigned values are read as 64-bit integers before the cast, so ids above int.MaxValue
        // come back unchanged.
        uint id = (uint)control.GetMeta(IdKey).AsInt64();
        int modif = control.GetMeta(ModifKey).AsInt32();
        uint durability = (uint)control.GetMeta(DurabilityKey).AsInt64();
        var shop = (HintShopSurface)control.GetMeta(ShopKey).AsInt32();
        document = BuildItem(id, modif, durability, shop);
        // Returns true only when the built document has at least one piece.
        return document.Pieces.Count > 0;
    }

    public static HintDocument BuildItem(
        uint id,
        int modif,
        uint durability,
        HintShopSurface shop = HintShopSurface.None)
    {
        var world = GameSession.Instance.World;
        var info = world.Items.GetOrRequest(id, modif);
        var document = info.IsEmpty ? new HintDocument() : ItemHintComposer.Build(info, modif, durability);
        if (info.IsEmpty)
        {
            // Empty info gets a 400-wide placeholder with a centred loading line instead of
            // composed item details.
            document.FixedOuterWidth = 400.0f;
            document.AddText(GameLocale.Tr("ITEM_HINT_LOADING"), HintPalette.Secondary, 16, false, false, HintAlign.Center, 0.0f);
        }
        AppendShop(document, world, id, modif, durability, shop);
        // Sealing comes after the shop rows, so those rows are part of the finished document.
        document.Seal();
        return document;
    }

    private static void AppendShop(
        HintDocument document,
        WorldState world,
        uint id,
        int modif,
        uint durability,
        HintShopSurface shop)
    {
        var state = world.Shop;
        // Nothing is appended when no shop is open or the surface is None.
        if (!state.IsOpen || shop == HintShopSurface.None) return;
        if (shop == HintShopSurface.Catalog)
        {
            // Catalog prices need a matching active shop entry; if none matches, no price rows are
            // added.
            if (!TryFindEntry(state, id, modif, durability, out var entry)) return;
            ShopPriceHintBuilder.AppendCatalog(document, state, entry);
        }
        else
        {
            // Every surface other than Catalog builds a one-off stack from the hint's id, modif
            // and durability for the bag price rows.
            var stack = new ItemStack();
            stack.Set(id, modif, durability, 1u, 0, 0u);
            ShopPriceHintBuilder.AppendBag(document, state, stack, world.Items);
        }
    }

    private static bool TryFindEntry(
        ShopState shop,
        uint id,
        int modif,
        uint durability,
        out ShopItemEntry entry)
    {
        // The first active entry that matches wins.
        foreach (var candidate in shop.ActiveEntries)
        {
            if (candidate.Matches(id, modif, durability))
            {
                entry = candidate;
                return true;
            }
        }
        // Entry is null on the false path, so callers must check the return value before using it.
        entry = null!;
        return false;
    }
}
