using BeldeVex.Domain;
using BeldeVex.Map;
using BeldeVex.Protocol;
using BeldeVex.Storage;

namespace BeldeVex.Tests;

[Collection("engine")]
public class MapTests
{
    // Square 100 (0,0) —fwd→ Gate 101 (0,-3) —left→ Road 102 (-1,-3); 101 also leads up to 103, never described.
    static readonly string[] CurrentLoc =
        "loc 100 Square 0 0 101 0 0 0 0 0 0 Cont King Harbour 0 1 0 0 0 0 0 0 0 0 7 0".Split(' ');
    /// <summary>
    /// Short-form li packets, read with ReadShortLocPacket rather than the full form used for the
    /// current location.
    /// </summary>
    static readonly string[] GateInfo = "li 101 Gate 103 0 0 100 102 0 0 -3 0 0 0 Harbour King Cont 7 0".Split(' ');
    static readonly string[] RoadInfo = "li 102 Road 0 0 0 0 0 101 -1 -3 0 0 0 Harbour King Cont 7 0".Split(' ');

    /// <summary>What GameCommandHandlers does with <c>loc</c> (current location) and <c>li</c> (map info).</summary>
    static void Feed(DSMap map)
    {
        var loc = new TDSLoc();
        loc.ReadLocPacket(CurrentLoc);
        var region = new TDSRegionInfo();
        region.ReadFullLocPacket(CurrentLoc);
        // In both parts of Feed, the region is stored before its location is read.
        map.StoreRegion(region);
        map.ReadLocation(loc);

        foreach (string[] info in new[] { GateInfo, RoadInfo })
        {
            var shortLoc = new TDSLoc();
            shortLoc.ReadLocPacket(info);
            var shortRegion = new TDSRegionInfo();
            shortRegion.ReadShortLocPacket(info);
            map.StoreRegion(shortRegion);
            map.ReadShortLoc(shortLoc);
        }
    }

    [Fact]
    public void Locations_read_from_loc_packets_are_known_and_routed_through()
    {
        var map = new DSMap();
        Feed(map);

        Assert.True(map.LocExists(101));
        // Location 103 is only named as a neighbour of the Gate and never described, so it is not
        // known, and no path reaches it.
        Assert.False(map.LocExists(103));
        Assert.True(map.TryGetRegionName(7, out string region));
        Assert.Equal("Harbour", region);
        // Cell (0,-2) lies between Square (0,0) and Gate (0,-3), and it is a vertical tube cell.
        Assert.True(map.FindCell(0, -2, 0, out TDSCell between));
        Assert.True(between.IsTube && between.FVertical);

        Assert.True(MapPathfinder.TryFindLocationPath(map, 100, 102, out List<int> path));
        Assert.Equal([100, 101, 102], path);
        Assert.True(MapPathSteps.TryBuildMoveDirections(map, path, out List<MoveDirection> steps));
        // Square to Gate is a step forward, and Gate to Road is a step to the left.
        Assert.Equal([MoveDirection.Forward, MoveDirection.Left], steps);
        Assert.False(MapPathfinder.TryFindLocationPath(map, 100, 103, out _));
    }

    [Fact]
    public void The_map_written_to_the_cache_loads_back_in_a_fresh_map()
    {
        using var engine = new Engine();
        var map = new DSMap();
        // The fresh folder has no cache yet; Flush after Feed then writes en.json, which the new
        // map loads.
        map.LoadFromCache("en");
        Feed(map);
        map.Flush();

        Assert.True(File.Exists(ClientDataPaths.Globalize("user://client/cache/world_map/en.json")));
        var restarted = new DSMap();
        restarted.LoadFromCache("en");
        Assert.True(restarted.TryGetCellByLocationId(102, out TDSCell road));
        Assert.Equal("Road", road.Name);
        Assert.True(restarted.TryGetRegionName(7, out string region));
        Assert.Equal("Harbour", region);
        Assert.True(MapPathfinder.TryFindLocationPath(restarted, 100, 102, out _));
    }
}
