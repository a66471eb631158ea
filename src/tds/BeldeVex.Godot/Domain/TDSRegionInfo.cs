/*
 * Extracts region details (continent, kingdom, name, type and id) from the same split location
 * packets that TDSLoc reads, using different field positions for the full and short layouts. Both
 * readers return silently and keep the previous values when the buffer is too short. Optional
 * trailing fields are read only when present.
 */
namespace BeldeVex.Domain;

public sealed class TDSRegionInfo
{
    private const int FullKontinentIndex  = 12;
    private const int FullKingdomIndex    = 13;
    private const int FullNameIndex       = 14;
    private const int FullRegionTypeIndex = 22;
    private const int FullRegionIdIndex   = 25;
    private const int ShortNameIndex      = 14;
    private const int ShortKingdomIndex   = 15;
    private const int ShortKontinentIndex = 16;
    private const int ShortRegionIdIndex  = 17;

    public int ID { get; set; }
    public string Name { get; set; } = "";
    public string Kingdom { get; set; } = "";
    public string Kontinent { get; set; } = "";
    public int RegionType { get; set; }

    /// <summary>Full 'L' packet: continent, kingdom, name, …, region id.</summary>
    public void ReadFullLocPacket(string[] buffer)
    {
        // Requires at least 15 fields. RegionType resets to 0 when field 22 is missing, but ID
        // keeps its previous value when field 25 is missing.
        if (buffer.Length <= 14)
            return;

        Kontinent  = Field(buffer, 12);
        Kingdom    = Field(buffer, 13);
        Name       = Field(buffer, 14);
        RegionType = buffer.Length > 22 ? ParseInt(buffer[22]) : 0;
        if (buffer.Length > 25)
            ID       = ParseInt(buffer[25]);
    }

    /// <summary>Short 'LOC' packet: name, kingdom, continent, region id.</summary>
    public void ReadShortLocPacket(string[] buffer)
    {
        // Requires at least 17 fields, the same minimum as TDSLoc's short layout. Name, kingdom
        // and continent sit at fields 14–16, the reverse of their order in the full layout.
        // RegionType is left untouched.
        if (buffer.Length <= 16)
            return;

        Name     = Field(buffer, 14);
        Kingdom  = Field(buffer, 15);
        Kontinent = Field(buffer, 16);
        if (buffer.Length > 17)
            ID = ParseInt(buffer[17]);
    }

    public void CopyFrom(TDSRegionInfo other)
    {
        ID         = other.ID;
        Name       = other.Name;
        Kingdom    = other.Kingdom;
        Kontinent  = other.Kontinent;
        RegionType = other.RegionType;
    }

    /// <summary>
    /// An index past the end yields an empty string instead of throwing.
    /// </summary>
    private static string Field(string[] buffer, int index) =>
        index < buffer.Length ? buffer[index] : "";

    private static int ParseInt(string value) =>
        int.TryParse(value, out var result) ? result : 0;
}
