/*
 * Holds an init-only description of a quantity request for the inventory shop, where Title and
 * Prompt are required and the rest default to zero, false or null.
 */
namespace BeldeVex.UI;

/// <summary>Описание запроса количества для магазина инвентаря.</summary>
public sealed class ShopItemCountRequest
{
    public required string Title { get; init; }
    public required string Prompt { get; init; }
    public uint MaxCount { get; init; }
    public bool UnlimitedQuantity { get; init; }
    public uint ItemId { get; init; }
    public int Modif { get; init; }
    public uint Durability { get; init; }
    public uint? InitialCount { get; init; }
}
