namespace BeldeVex.Domain;

/// <summary>Affect/spell metadata from <c>0magiclst.csv</c> (Pascal <c>TMagicInfo</c>).</summary>
public sealed class AffectInfo
{
    public uint Id { get; init; }
    public string Name { get; set; } = "";
}
