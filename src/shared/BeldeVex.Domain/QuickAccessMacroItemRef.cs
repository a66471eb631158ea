/*
 * Identifies a macro item by Id and Modif with an optional CustomImageId. IsValid also accepts
 * image-only references with Id 0, and Matches requires all three fields to be equal.
 */
namespace BeldeVex.Domain;

public readonly struct QuickAccessMacroItemRef
{
    public QuickAccessMacroItemRef(uint id, int modif, uint customImageId = 0)
    {
        Id = id;
        Modif = modif;
        CustomImageId = customImageId;
    }

    public uint Id { get; init; }

    public int Modif { get; init; }

    public uint CustomImageId { get; init; }

    public bool IsValid => Id > 0 || CustomImageId != 0;

    public bool Matches(in QuickAccessMacroItemRef other) =>
        Id == other.Id && Modif == other.Modif && CustomImageId == other.CustomImageId;
}
