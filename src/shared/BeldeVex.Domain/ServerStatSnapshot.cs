/*
 * Keeps the latest server stat breakdown for stat ids 1..25 and replaces it as a whole from a
 * packet split into string fields. Field 1 must hold version 3, field 2 a record count, and each
 * record has seven fields: id, base, guild, equip, magic, present and total. Get returns a default
 * with Defined false for absent or out-of-range ids.
 */
namespace BeldeVex.Domain;

public sealed class ServerStatSnapshot
{
    /// <summary>
    /// Index 0 is unused, so stat ids 1..25 index the array directly.
    /// </summary>
    private readonly ServerStatVals[] _vals = new ServerStatVals[26];

    public ServerStatVals Get(int id)
    {
        if (id < 1 || id > 25)
            return default;

        return _vals[id];
    }

    public bool Has(int id) =>
        id >= 1 && id <= 25 && _vals[id].Defined;

    public bool TryReplaceFromPacket(string[] buffer, out int version)
    {
        // The version is set to 0 for short buffers, but to the parsed value when only the version
        // check fails.
        version = 0;
        if (buffer.Length < 3)
            return false;

        version = ParseInt(buffer[1]);
        if (version != 3)
            return false;

        int count = ParseInt(buffer[2]);
        if (count < 0)
            return false;

        // A count of 2 needs at least 3 + 14 = 17 fields.
        if (buffer.Length < 3 + count * 7)
            return false;

        // Filling a fresh snapshot means a rejected packet leaves current values intact, and stats
        // missing from an accepted packet become undefined.
        var next = new ServerStatSnapshot();
        for (int i = 0; i < count; i++)
        {
            int o = 3 + i * 7;
            int id = ParseInt(buffer[o]);
            // Out-of-range ids are skipped silently; a repeated id keeps the later record.
            if (id < 1 || id > 25)
                continue;

            next._vals[id] = new ServerStatVals
            {
                Base = ParseInt(buffer[o + 1]),
                Guild = ParseInt(buffer[o + 2]),
                Equip = ParseInt(buffer[o + 3]),
                Magic = ParseInt(buffer[o + 4]),
                Present = ParseInt(buffer[o + 5]),
                Total = ParseInt(buffer[o + 6]),
                Defined = true,
            };
        }

        for (int i = 0; i < _vals.Length; i++)
            _vals[i] = next._vals[i];

        return true;
    }

    private static int ParseInt(string value)
    {
        // Unparsable fields read as 0.
        return int.TryParse(value, out int n) ? n : 0;
    }
}

public readonly struct ServerStatVals
{
    public int Base { get; init; }
    public int Guild { get; init; }
    public int Equip { get; init; }
    public int Magic { get; init; }
    public int Present { get; init; }
    public int Total { get; init; }
    public bool Defined { get; init; }
}
