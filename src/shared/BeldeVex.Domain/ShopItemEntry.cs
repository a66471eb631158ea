/*
 * Holds one shop line with its item identity, count, prices, limit and shop position. Matches
 * compares only Id, Modif and Durability, ignoring prices and Count, and AddCount increases Count.
 */
namespace BeldeVex.Domain;

public sealed class ShopItemEntry
{
    public uint Id { get; set; }

    public int Modif { get; set; }

    public uint Durability { get; set; }

    public uint Count { get; set; }

    public long Sale { get; set; }

    public long Purchase { get; set; }

    public long Limit { get; set; }

    public int ShopIndex { get; set; }

    public int MagLevel { get; set; }

    public bool Matches(uint id, int modif, uint durability) =>
        Id == id && Modif == modif && Durability == durability;

    public void AddCount(uint amount) => Count += amount;
}
