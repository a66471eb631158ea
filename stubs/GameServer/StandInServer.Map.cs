namespace BeldeVex.StandIn;

// Map: location info (info → li) and moves (mv → loc) are answered in StandInServer.cs; here the region dossier.
public sealed partial class StandInServer
{
    partial void RegisterMap()
    {
        // rgd regionId requestId: the dossier echoes both ids (RegionMapHint drops an answer to another request).
        _commands["rgd"] = (s, c, f) =>
        {
            if (f.Length > 2 && int.TryParse(f[1], out var regionId) && uint.TryParse(f[2], out var requestId))
            {
                s.Send(World.RegionDossier(regionId, requestId));
            }
        };
    }
}
