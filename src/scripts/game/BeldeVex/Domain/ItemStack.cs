/*
 * Mutable contents of one slot: either an item (id, modifier, durability, count, mag level) or a
 * custom icon with no item id.
 */
namespace BeldeVex.Domain;

public sealed class ItemStack
{
    public uint Id { get; set; }
    public int Modif { get; set; }
    public uint Durability { get; set; }
    public uint Count { get; set; }
    public int MagLevel { get; set; }
    /// <summary>Non-item shortcut icon.</summary>
    public uint CustomImageId { get; set; }

    /// <summary>
    /// A slot counts as filled when it has an item id or a custom image id, so a shortcut icon with
    /// Id 0 is not empty.
    /// </summary>
    public bool IsEmpty => Id == 0 && CustomImageId == 0;
    /// <summary>True when the slot should be selectable/draggable even without an item id.</summary>
    public bool HasDisplayContent => !IsEmpty;
    public (uint id, int modif) CatalogKey => (Id, Modif);

    public void Clear()
    {
        Id = 0;
        Modif = 0;
        Durability = 0;
        Count = 0;
        MagLevel = 0;
        CustomImageId = 0u;
    }

    /// <summary>
    /// Set overwrites every field, and omitted optional arguments write 0, so setting an item also
    /// clears any earlier custom icon.
    /// </summary>
    public void Set(
        uint id,
        int modif,
        uint durab,
        uint count,
        int magLevel = 0,
        uint customImageId = 0u)
    {
        Id = id;
        Modif = modif;
        Durability = durab;
        Count = count;
        MagLevel = magLevel;
        CustomImageId = customImageId;
    }
}
