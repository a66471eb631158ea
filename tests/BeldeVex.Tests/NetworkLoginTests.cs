extern alias server;
using server::BeldeVex.StandIn;
using BeldeVex.Network;
using BeldeVex.Protocol;

namespace BeldeVex.Tests;

/// <summary>GameClient's auth dialogue and game commands against the stand-in server, in-process on a free port.</summary>
[Collection("engine")]
public class NetworkLoginTests
{
    /// <summary>
    /// Polls every 5 ms until done holds or 10 s pass, without asserting; callers assert
    /// afterwards.
    /// </summary>
    private static void Pump(GameClient client, Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < deadline)
        {
            if (client.IsActive)
                client.Poll();
            System.Threading.Thread.Sleep(5);
        }
    }

    [Fact]
    public void A_login_at_the_codes_address_reaches_the_stand_in_gets_the_world_and_its_commands_are_answered()
    {
        using var engine = new Engine();
        using var stand = new StandInServer();
        // Port 0 lets the system pick a free port, and stand.Port then reports it.
        stand.Start(0);
        Environment.SetEnvironmentVariable(GameClient.HostVariable, "127.0.0.1");
        var client = new GameClient();
        bool? result = null;
        var lost = false;
        var packets = new List<string[]>();
        client.LoginCompleted += (ok, _) => result = ok;
        client.PacketReceived += packets.Add;
        client.Disconnected += _ => lost = true;

        client.ConnectAndLogin("203.0.113.10", stand.Port, "tester", WireProtocol.HashPassword("secret"), "2");
        Pump(client, () => packets.Any(p => p[0] == "lf"));

        Assert.True(result);
        // Sets the salt context before MoveTo, as the other tests do before sending game commands.
        client.SyncSaltContext(1001, 100);
        Assert.True(client.MoveTo(MoveDirection.Forward));
        Pump(client, () => packets.Any(p => p[0] == "loc" && p[1] == "101"));
        Assert.Contains(packets, p => p[0] == "loc" && p[1] == "101");

        stand.DropConnections();
        Pump(client, () => lost);
        Assert.True(lost);
        Assert.False(client.IsLoggedIn);
    }
}
