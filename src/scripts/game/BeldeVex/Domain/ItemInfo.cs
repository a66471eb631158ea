namespace BeldeVex.Domain;

using System;

/// <summary>Resolved catalog row for an (id, modif) pair.</summary>
public sealed class ItemInfo
{
    public const int ParamCount = 32;

    public uint Id { get; set; }
    public string Caption { get; set; } = "";
    public int ModifId { get; set; }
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
