namespace BeldeVex.StandIn;

public sealed partial class StandInWorld
{
    /// <summary>Region type of an unknown region in a dossier.</summary>
    public const int MissingRegionType = -1;

    /// <summary>
    /// <c>rgd</c>, computed from the region's locations: [1] region id, [2] request id, [3] region type (as the full
    /// <c>loc</c> gives it, [22]), [4] safe zone (every location safe), then counted lists: mobs (id, name, war level,
    /// religion level, flags; the id is the NPC's kind, its persId negated), loot (id, name: what lies on the ground
    /// there), quests (id, name, source, department), buildings (location type, location id). An unknown region has
    /// type -1 and empty lists.
    /// </summary>
    public string[] RegionDossier(int regionId, uint requestId)
    {
        // Every location of this world lies in the one region.
        var locations = regionId == RegionId ? Locations.Values.OrderBy(l => l.Id).ToList() : new List<Location>();
        var f = new List<string>
        {
            "rgd", N(regionId), N(requestId), locations.Count > 0 ? "0" : N(MissingRegionType),
            B(locations.Count > 0 && locations.All(l => l.Safe)),
        };

        var mobs = locations.SelectMany(l => Npcs.GetValueOrDefault(l.Id) ?? new List<Npc>()).ToList();
        f.Add(N(mobs.Count));
        mobs.ForEach(m => f.AddRange(new[] { N(-m.PersId), m.Caption, N(m.Level), "0", "0" }));

        var loot = locations.SelectMany(l => Ground.GetValueOrDefault(l.Id) ?? new List<Stack>())
            .Select(s => s.Id).Distinct().Where(Items.ContainsKey).Select(id => Items[id]).ToList();
        f.Add(N(loot.Count));
        loot.ForEach(k => f.AddRange(new[] { N(k.Id), k.Caption }));

        f.Add("0");

        var buildings = locations.Where(l => l.HasBuilding).ToList();
        f.Add(N(buildings.Count));
        buildings.ForEach(l => f.AddRange(new[] { N(l.LocType), N(l.Id) }));
        return f.ToArray();
    }
}
