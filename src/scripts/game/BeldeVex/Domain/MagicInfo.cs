namespace BeldeVex.Domain;

/// <summary>Catalog row from #MAGIC (keyed by binary magic id).</summary>
public sealed class MagicInfo
{
    public uint Id { get; set; }
    public string Caption { get; set; } = "";
    public bool IsWarMagic { get; set; }
    public bool OffLineTick { get; set; }

    /// <summary>Highest catalog level seen for this magic.</summary>
    public int Level { get; set; }

    public bool IsKnown => Level > 0;
}
