using BeldeVex.Domain;
using BeldeVex.Protocol;

namespace BeldeVex.Tests;

/// <summary>Login, the world, moving, chat and the auto-reconnect through GameSession, as the login and game screens drive it.</summary>
[Collection("engine")]
public class SessionTests
{
    [Fact]
    public void Login_fills_the_world_from_the_servers_packets()
    {
        using var game = new Game();

        Assert.Equal("Tester", game.World.Player.Name);
        Assert.Equal(100, game.World.Loc.ID);
        Assert.Equal("Square", game.World.Loc.Name);
        Assert.Contains(game.World.Inventory.Bags, s => s.Id == 500);
    }

    [Fact]
    public void A_wrong_password_ends_the_login_with_its_message_and_no_world()
    {
        // Without the automatic login, the test can start its own login and catch the result.
        using var game = new Game(login: false);
        (bool ok, string message)? result = null;
        game.Session.LoginCompleted += (ok, message) => result = (ok, message);

        game.Session.BeginLogin(Game.CodeAddress, game.Server.Port, "tester", BeldeVex.Network.WireProtocol.HashPassword("wrong"));
        // The result is checked by the assertions below rather than by this wait.
        game.Until(() => result != null);

        Assert.False(result!.Value.ok);
        Assert.False(string.IsNullOrEmpty(result.Value.message));
        Assert.False(game.World.HasEnteredWorld);
        // A refused login leaves the player's name empty.
        Assert.Equal("", game.World.Player.Name);
    }

    [Fact]
    public void A_move_takes_the_player_to_the_next_location_and_a_blocked_way_does_not()
    {
        using var game = new Game();

        game.Session.MoveTo(MoveDirection.Forward);
        Assert.True(game.Until(() => game.World.Loc.ID == 101));

        // From location 101 there is no way up; after the wait the player has not moved.
        game.Session.MoveTo(MoveDirection.Up);
        game.Wait(0.3);
        Assert.Equal(101, game.World.Loc.ID);
    }

    [Fact]
    public void A_chat_line_comes_back_into_the_chat_log()
    {
        using var game = new Game();

        game.Session.Say("hello all");

        Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.Contains("hello all"))));
        Assert.Equal("Tester", game.World.Chat.Lines.Last(l => l.Text.Contains("hello all")).SourceNick);
    }

    [Fact]
    public void A_dropped_connection_starts_the_auto_reconnect_and_the_world_comes_back()
    {
        using var game = new Game();
        bool reconnecting = false;
        // The OR keeps the flag true once reconnecting has started, even after it ends again.
        game.Session.ReconnectingChanged += (active, _, _, _) => reconnecting |= active;

        game.Server.DropConnections();

        Assert.True(game.Until(() => reconnecting));
        // A longer timeout of 20 leaves room for the reconnect delay and the new login.
        Assert.True(game.Until(() => game.World.HasEnteredWorld && game.World.Loc.ID == 100, 20));
        Assert.False(game.Session.IsReconnecting);
    }
}
