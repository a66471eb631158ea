using BeldeVex.Protocol;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Tests;

/// <summary>The map jobs against the stand-in server's world: Square 100 (10,10) —forward→ Market 101 (10,9),
/// Square —left→ Old Road 102 (9,10); the map panel, route planning and auto-walk, the region dossier hint.</summary>
[Collection("engine")]
public class MapJobTests
{
    /// <summary>A cell is 30 px at the panel's default zoom (100 %).</summary>
    const float CellPx = 30;

    static readonly Vector2 CanvasSize = new(300, 300);

    static void Step(Game game, MoveDirection direction, int to)
    {
        game.Session.MoveTo(direction);
        Assert.True(game.Until(() => game.World.Loc.ID == to));
    }

    /// <summary>Square → Market → Square → Old Road.</summary>
    static void Tour(Game game)
    {
        Step(game, MoveDirection.Forward, 101);
        Step(game, MoveDirection.Back, 100);
        Step(game, MoveDirection.Left, 102);
    }

    /// <summary>The world map panel as SlidePanelCatalog creates it, in the tree, its canvas laid out and drawn.</summary>
    static WorldMapCanvas OpenWorldMap(Game game, out WorldMapPanel panel)
    {
        panel = (WorldMapPanel)SlidePanelCatalog.Get("panel.world_map").CreateContent();
        game.Tree.Root.AddChild(panel);
        game.Tree.Step();
        var canvas = panel.GetChildren().OfType<WorldMapCanvas>().Single();
        canvas.Size = CanvasSize;
        canvas._Draw(); // the engine draws the canvas before the player taps it
        return canvas;
    }

    /// <summary>Left click on the cell <paramref name="dx"/>, <paramref name="dy"/> away from the player's (drawn with
    /// its corner at the canvas centre).</summary>
    static void Tap(WorldMapCanvas canvas, int dx, int dy)
    {
        var at = CanvasSize * 0.5f + new Vector2((dx + 0.5f) * CellPx, (dy + 0.5f) * CellPx);
        canvas._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        canvas._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
    }

    [Fact]
    public void Visited_locations_are_on_the_map_where_the_server_places_them_and_the_map_panel_shows_them()
    {
        using var game = new Game();
        Tour(game);

        foreach (int id in new[] { 100, 101, 102 })
        {
            var served = game.Server.World.Locations[id];
            Assert.True(game.World.Map.TryGetCellByLocationId(id, out var cell));
            Assert.Equal((served.Name, served.X, served.Y), (cell.Name, cell.X, cell.Y));
        }

        var canvas = OpenWorldMap(game, out var panel);
        var hint = panel.GetChildren().OfType<TapHintPopup>().Single();
        foreach ((int dx, int dy, bool known) in new[] { (0, 0, true), (1, -1, true), (-1, 0, false), (1, 0, true) })
        {
            Tap(canvas, dx, dy);
            Assert.Equal(known, hint.IsHintVisible);
        }
    }

    [Fact]
    public void A_route_to_a_known_location_is_planned_on_the_map_and_walked_to_its_end()
    {
        using var game = new Game();
        Tour(game);
        var visited = new List<int>();
        game.World.LocationChanged += () => visited.Add(game.World.Loc.ID);

        Assert.True(game.Session.TryShowMapRouteTo(101));
        Assert.Equal([102, 100, 101], game.Session.MapRoute.OrderedPath);
        Assert.True(game.Session.TryStartMapRouteWalk());

        Assert.True(game.Until(() => game.World.Loc.ID == 101 && !game.Session.MapRouteWalker.IsWalking));
        Assert.Equal([100, 101], visited);
    }

    [Fact]
    public void A_route_to_an_unknown_location_asks_the_server_about_it_and_is_found_from_the_answer()
    {
        using var game = new Game();
        Assert.False(game.World.Map.LocExists(101));

        Assert.False(game.Session.TryShowMapRouteTo(101));

        Assert.True(game.Until(() => game.World.Map.LocExists(101)));
        Assert.Equal(100, game.World.Loc.ID);
        Assert.True(game.Session.TryShowMapRouteTo(101));
        Assert.Equal([100, 101], game.Session.MapRoute.OrderedPath);
    }

    [Fact]
    public void A_region_dossier_request_turns_the_waiting_hint_into_the_servers_dossier()
    {
        using var game = new Game();
        var canvas = OpenWorldMap(game, out var panel);
        var regionHint = panel.GetChildren().OfType<RegionMapHint>().Single();
        var card = regionHint.GetChildren().OfType<TapHintPopup>().Single().GetChildren().OfType<HintCard>().Single();
        string[]? dossier = null;
        game.World.RegionDossierReceived += parts => dossier = parts;

        regionHint.Request(game.World.Loc.RegionID, canvas.GetLocalMousePosition());
        float waiting = card.Size.Y;
        Assert.True(waiting > 0);

        Assert.True(game.Until(() => dossier != null));
        game.Tree.Step();
        // The dossier's sections (mobs, loot, buildings) make the card taller than the waiting line.
        Assert.True(regionHint.BlocksCellHint);
        Assert.True(card.Size.Y > waiting);
    }
}
