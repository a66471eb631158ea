/*
 * Encodes, decodes and normalizes quick-slot entries, each a kind plus a data string. A single
 * item uses the item:id:modif[:image] form handled by QuickAccessItemRef, while a macro stores two
 * or more id:modif[:image] refs joined by semicolons. QuickAccessItemMacro converts between
 * entries and ref lists, turning a one-ref list back into a plain item entry and an empty list
 * into Empty. QuickAccessItemRef also finds items in the world inventory bags and rewrites
 * bag_cell:N slots into item refs taken from the bag contents.
 */
using System;
using System.Collections.Generic;

namespace BeldeVex.Domain;

public readonly struct QuickAccessEntry
{
    public QuickAccessEntryKind Kind { get; init; }
    public string Data { get; init; }

    /// <summary>
    /// Kind None with empty data; IsEmpty is also true for any kind whose data is empty.
    /// </summary>
    public static QuickAccessEntry Empty => new()
    {
        Kind = QuickAccessEntryKind.None,
        Data = "",
    };

    public bool IsEmpty => Kind == QuickAccessEntryKind.None || string.IsNullOrEmpty(Data);
}

/// <summary>
/// One quick-slot macro: several item refs stacked in one cell.
/// </summary>
public static class QuickAccessItemMacro
{
    /// <summary>Minimum item refs before the slot becomes a macro.</summary>
    public const int MinCount = 2;

    /// <summary>Maximum item refs per macro slot.</summary>
    public const int MaxCount = 4;

    /// <summary>
    /// Separates refs inside macro data; each ref uses colons internally, so the two never clash.
    /// </summary>
    private const char RefSeparator = ';';

    /// <summary>
    /// True for non-empty single-item and macro slots; other kinds count as free.
    /// </summary>
    public static bool IsOccupied(QuickAccessEntry entry) =>
        !entry.IsEmpty
        && (entry.Kind == QuickAccessEntryKind.Item || entry.Kind == QuickAccessEntryKind.ItemMacro);

    /// <summary>
    /// Picks the entry form by count: none gives Empty, one gives a plain item entry, and two or
    /// more give a macro. The upper limit is checked by TryAddToMacro, not here.
    /// </summary>
    public static QuickAccessEntry CreateEntry(IReadOnlyList<QuickAccessMacroItemRef> items)
    {
        if (items.Count < MinCount)
        {
            if (items.Count == 1)
            {
                var only = items[0];
                return QuickAccessItemRef.CreateEntry(only.Id, only.Modif, only.CustomImageId);
            }
            return QuickAccessEntry.Empty;
        }
        return new QuickAccessEntry
        {
            Kind = QuickAccessEntryKind.ItemMacro,
            Data = Encode(items),
        };
    }

    /// <summary>
    /// Clears refs first. An item slot yields one ref unless it fails to decode or has both id and
    /// custom image 0; a macro slot is decoded ref by ref; any other kind gives false.
    /// </summary>
    public static bool TryGetItemRefs(
        QuickAccessEntry entry,
        List<QuickAccessMacroItemRef> refs)
    {
        refs.Clear();
        if (entry.IsEmpty)
            return false;
        if (entry.Kind == QuickAccessEntryKind.Item)
        {
            if (!QuickAccessItemRef.TryDecode(
                    entry.Data,
                    out var id,
                    out var modif,
                    out var customImageId)
                || (id == 0 && customImageId == 0))
                return false;
            refs.Add(new QuickAccessMacroItemRef(id, modif, customImageId));
            return true;
        }
        if (entry.Kind != QuickAccessEntryKind.ItemMacro)
            return false;
        return TryDecodeMacro(entry.Data, refs);
    }

    /// <summary>
    /// Counts distinct id and modif pairs, ignoring the custom image, by checking each ref against
    /// all earlier ones: refs (5,0), (5,0) with image 9, and (5,1) give 2.
    /// </summary>
    public static int CountDistinctTypes(IReadOnlyList<QuickAccessMacroItemRef> refs)
    {
        if (refs.Count <= 1)
            return refs.Count;
        var distinct = 0;
        for (var i = 0; i < refs.Count; i++)
        {
            var duplicate = false;
            for (var j = 0; j < i; j++)
            {
                if (refs[j].Id == refs[i].Id && refs[j].Modif == refs[i].Modif)
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate)
                distinct++;
        }
        return distinct;
    }

    /// <summary>
    /// On false, result stays the existing entry. Empty slots are refused because they yield no
    /// refs, and so are slots that already hold four refs; duplicates are allowed, and adding to a
    /// one-item slot turns it into a two-ref macro.
    /// </summary>
    public static bool TryAddToMacro(
        QuickAccessEntry existing,
        uint id,
        int modif,
        uint customImageId,
        out QuickAccessEntry result)
    {
        result = existing;
        if (id == 0 && customImageId == 0)
            return false;
        var refs = new List<QuickAccessMacroItemRef>();
        if (!TryGetItemRefs(existing, refs))
            return false;
        if (refs.Count >= MaxCount)
            return false;
        refs.Add(new QuickAccessMacroItemRef(id, modif, customImageId));
        result = CreateEntry(refs);
        return true;
    }

    /// <summary>
    /// Leaves non-macro and empty entries unchanged; a macro that fails to decode becomes Empty,
    /// and one with a single ref becomes a plain item entry.
    /// </summary>
    public static QuickAccessEntry NormalizeEntry(QuickAccessEntry entry)
    {
        if (entry.Kind != QuickAccessEntryKind.ItemMacro || entry.IsEmpty)
            return entry;
        var refs = new List<QuickAccessMacroItemRef>();
        if (!TryDecodeMacro(entry.Data, refs) || refs.Count == 0)
            return QuickAccessEntry.Empty;
        if (refs.Count == 1)
            return QuickAccessItemRef.CreateEntry(refs[0].Id, refs[0].Modif, refs[0].CustomImageId);
        if (refs.Count < MinCount)
            return QuickAccessEntry.Empty;
        return entry;
    }

    /// <summary>
    /// Two refs (5, 0) and (7, 2, image 3) encode as "5:0;7:2:3"; an empty list gives an empty
    /// string.
    /// </summary>
    public static string Encode(IReadOnlyList<QuickAccessMacroItemRef> items)
    {
        if (items.Count == 0)
            return "";
        var parts = new string[items.Count];
        for (var i = 0; i < items.Count; i++)
            parts[i] = EncodeRef(items[i]);
        return string.Join(RefSeparator, parts);
    }

    private static bool TryDecodeMacro(string data, List<QuickAccessMacroItemRef> refs)
    {
        refs.Clear();
        if (string.IsNullOrWhiteSpace(data))
            return false;
        // Empty segments and surrounding spaces are dropped, so "5:0;;7:2 " still yields two refs,
        // but a single bad or invalid segment fails the whole macro.
        var segments = data.Split(RefSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var segment in segments)
        {
            if (!TryDecodeRef(segment, out var itemRef) || !itemRef.IsValid)
                return false;
            refs.Add(itemRef);
        }
        return refs.Count > 0;
    }

    private static string EncodeRef(in QuickAccessMacroItemRef itemRef)
    {
        // The image part is written only when it is nonzero, so image 0 and no image encode the
        // same way.
        if (itemRef.CustomImageId > 0)
            return $"{itemRef.Id}:{itemRef.Modif}:{itemRef.CustomImageId}";
        return $"{itemRef.Id}:{itemRef.Modif}";
    }

    /// <summary>
    /// Accepts "id:modif" or "id:modif:image"; a fourth part fails because "3:4" is not a number,
    /// and a negative id or image fails the unsigned parse.
    /// </summary>
    private static bool TryDecodeRef(string segment, out QuickAccessMacroItemRef itemRef)
    {
        itemRef = default;
        var colon = segment.IndexOf(':');
        if (colon < 0)
            return false;
        if (!uint.TryParse(segment.AsSpan(0, colon), out var id))
            return false;
        var rest = segment.AsSpan(colon + 1);
        var colon2 = rest.IndexOf(':');
        if (colon2 < 0)
        {
            if (!int.TryParse(rest, out var modif))
                return false;
            itemRef = new QuickAccessMacroItemRef(id, modif, 0);
            return true;
        }
        if (!int.TryParse(rest[..colon2], out var modif2))
            return false;
        if (!uint.TryParse(rest[(colon2 + 1)..], out var customImageId))
            return false;
        itemRef = new QuickAccessMacroItemRef(id, modif2, customImageId);
        return true;
    }
}

/// <summary>
/// Item quick slot encoded as <c>item:&lt;id&gt;:&lt;modif&gt;[:&lt;customImageId&gt;]</c>. Uses
/// <see cref="QuickAccessEntryKind.Item"/>.
/// </summary>
public static class QuickAccessItemRef
{
    private const string ItemPrefix = "item:";
    private const string BagCellPrefix = "bag_cell:";

    public static QuickAccessEntry CreateEntry(uint id, int modif, uint customImageId = 0)
    {
        return new QuickAccessEntry
        {
            Kind = QuickAccessEntryKind.Item,
            Data = Encode(id, modif, customImageId),
        };
    }

    public static string Encode(uint id, int modif, uint customImageId = 0)
    {
        if (customImageId > 0)
            return $"{ItemPrefix}{id}:{modif}:{customImageId}";
        return $"{ItemPrefix}{id}:{modif}";
    }

    /// <summary>
    /// Outputs start at 0. Data must start exactly with item:; two-part data needs a nonzero id or
    /// modif, and three-part data a nonzero id or image, so "item:0:0" is rejected.
    /// </summary>
    public static bool TryDecode(string data, out uint id, out int modif, out uint customImageId)
    {
        id = 0;
        modif = 0;
        customImageId = 0;
        if (!data.StartsWith(ItemPrefix, StringComparison.Ordinal))
            return false;
        var rest = data.AsSpan(ItemPrefix.Length);
        var colon = rest.IndexOf(':');
        if (colon < 0)
            return false;
        if (!uint.TryParse(rest[..colon], out id))
            return false;
        var modifRest = rest[(colon + 1)..];
        var colon2 = modifRest.IndexOf(':');
        if (colon2 < 0)
            return int.TryParse(modifRest, out modif) && (id > 0 || modif != 0);
        if (!int.TryParse(modifRest[..colon2], out modif))
            return false;
        return uint.TryParse(modifRest[(colon2 + 1)..], out customImageId)
            && (id > 0 || customImageId != 0);
    }

    public static bool TryFindInBag(WorldState world, uint id, int modif, out ItemStack stack) =>
        TryFindFirstInBag(world, id, modif, out _, out stack);

    /// <summary>
    /// Scans bag slots up to both the slot count and the bag list length, and returns the first
    /// stack with display content whose id and modif match; the custom image is not compared.
    /// bagIndex stays -1 when nothing matches.
    /// </summary>
    public static bool TryFindFirstInBag(
        WorldState world,
        uint id,
        int modif,
        out int bagIndex,
        out ItemStack stack)
    {
        stack = null;
        bagIndex = -1;
        var slotCount = world.Inventory.SlotCount;
        for (var i = 0; i < slotCount && i < world.Inventory.Bags.Count; i++)
        {
            var candidate = world.Inventory.Bags[i];
            if (!candidate.HasDisplayContent || candidate.Id != id || candidate.Modif != modif)
                continue;
            bagIndex = i;
            stack = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Upgrades legacy <c>bag_cell:N</c> slots to <c>item:</c> refs; item slots that cannot
    /// be resolved are cleared.
    /// </summary>
    public static QuickAccessEntry NormalizeEntry(QuickAccessEntry entry, WorldState world)
    {
        if (entry.Kind != QuickAccessEntryKind.Item || entry.IsEmpty)
            return entry;
        // Data already in item: form is kept as it is.
        if (TryDecode(entry.Data, out var id, out var modif, out var customImageId))
            return entry;
        // Anything else must be a bag_cell token that resolves to a stack with display content, or
        // the slot is cleared.
        if (!TryDecodeBagCell(entry.Data, out var bagCell)
            || !TryResolveBagStack(world, bagCell, out var stack) || stack == null)
            return QuickAccessEntry.Empty;
        return CreateEntry(stack.Id, stack.Modif, stack.CustomImageId);
    }

    /// <summary>
    /// Legacy <c>bag_cell:N</c> quick-slot token.
    /// </summary>
    private static bool TryDecodeBagCell(string data, out int bagCell)
    {
        bagCell = -1;
        if (!data.StartsWith(BagCellPrefix, StringComparison.Ordinal))
            return false;
        if (!int.TryParse(data.AsSpan(BagCellPrefix.Length), out bagCell))
            return false;
        return bagCell >= 0;
    }

    private static bool TryResolveBagStack(WorldState world, int bagCell, out ItemStack stack)
    {
        stack = null;
        // Cells below 12 never resolve; cell 15 maps to bag index 3, which must also fall within
        // both the slot count and the bag list.
        if (bagCell < 12)
            return false;
        var index = bagCell - 12;
        if (index < 0 || index >= world.Inventory.SlotCount || index >= world.Inventory.Bags.Count)
            return false;
        stack = world.Inventory.Bags[index];
        return stack.HasDisplayContent;
    }
}
