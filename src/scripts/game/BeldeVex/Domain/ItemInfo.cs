/*
 * Holds one mutable catalog row for an item, identified by Id together with ModifId, with a fixed
 * Params array and type constants for ItemType. An Id of 0 marks the row as empty, and Empty is
 * one shared instance with that Id. Clone builds a new row whose Params array is its own, filled
 * through CopyParamsFrom.
 */
namespace BeldeVex.Domain;

using System;

/// <summary>Resolved catalog row for an (id, modif) pair.</summary>
public sealed class ItemInfo
{
    public const int ParamCount = 32;

    // Item type ids (ItemType) as the shop filters and the equip rules read them; 1-11 are equipment.
    public const byte TYPE_HELMET = 1;
    public const byte TYPE_NECKLACE = 2;
    public const byte TYPE_EARRINGS = 3;
    public const byte TYPE_ARMOR = 4;
    public const byte TYPE_GLOVES = 5;
    public const byte TYPE_WEAPON = 6;
    public const byte TYPE_SHIELD = 7;
    public const byte TYPE_WAIST = 8;
    public const byte TYPE_BOOKS = 9;
    public const byte TYPE_BOOTS = 10;
    public const byte TYPE_RINGS = 11;
    public const byte TYPE_CHEST = 12;

    public uint Id { get; set; }
    public string Caption { get; set; } = "";
    public int ModifId { get; set; }
    /// <summary>
    /// Params is created once with ParamCount slots and has no setter, so callers change its
    /// contents in place instead of replacing the array.
    /// </summary>
    public int[] Params { get; } = new int[ParamCount];
    public uint ImageId { get; set; }
    public byte ItemType { get; set; }
    public int Level { get; set; }
    public int Cost { get; set; }
    public int PlatinumCost { get; set; }
    public bool CashPlatinum { get; set; }
    public uint LastTime { get; set; }
    public uint MaxDurability { get; set; }
    public uint Weight { get; set; }
    public string SundukItems { get; set; } = "";
    public sbyte Sunduk { get; set; }
    public bool OldInfo { get; set; }

    public static ItemInfo Empty { get; } = new() { Id = 0, Caption = "", ImageId = 0 };

    public (uint, int) Key => (Id, ModifId);
    public bool IsEmpty => Id == 0;

    public void CopyParamsFrom(int[] source)
    {
        // A null or empty source leaves Params untouched. A source longer than ParamCount is cut
        // to its first 32 values, and a shorter one overwrites only the leading slots, so a
        // 10-value source leaves slots 10 to 31 as they were.
        if (source == null || source.Length == 0)
            return;
        Array.Copy(source, Params, Math.Min(source.Length, ParamCount));
    }

    public ItemInfo Clone()
    {
        var copy = new ItemInfo
        {
            Id = Id,
            ModifId = ModifId,
            Caption = Caption,
            ImageId = ImageId,
            ItemType = ItemType,
            Level = Level,
            Cost = Cost,
            PlatinumCost = PlatinumCost,
            CashPlatinum = CashPlatinum,
            LastTime = LastTime,
            MaxDurability = MaxDurability,
            Weight = Weight,
            Sunduk = Sunduk,
            SundukItems = SundukItems,
            OldInfo = OldInfo
        };
        copy.CopyParamsFrom(Params);
        return copy;
    }
}
