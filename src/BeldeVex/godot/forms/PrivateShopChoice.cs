/*
 * One private shop option; an Id of "0" marks it unavailable.
 */
namespace BeldeVex.Domain;

public readonly struct PrivateShopChoice
{
    public string Id { get; init; }
    public int BuildingType { get; init; }
    public string Name { get; init; }

    public bool IsAvailable => Id != "0";
}
