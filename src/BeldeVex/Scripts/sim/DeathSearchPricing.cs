namespace BeldeVex.Domain;

/// <summary>Gold cost for searching a fallen party member's body (<c>DoSearchDead</c>).</summary>
public readonly struct DeathSearchPartyInfo
{
    /// <summary>Remaining free searches this period, or empty when Ruby options are unknown.</summary>
    public string FreeUsesRemaining { get; init; }

    /// <summary>Gold for the next search (empty if unknown).</summary>
    public string NextUseCost { get; init; }
}
