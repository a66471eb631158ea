// The stand-in game server: a plain local substitute for the game's server (which is not part of this project), so
// the client can log in and play its jobs here. Usage: GameServer [port]  (default 7777, the client's main port;
// 0 = a free port). Point the client at it with BELDEVEX_GAME_HOST=127.0.0.1.
using BeldeVex.StandIn;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 7777;
using var server = new StandInServer { Log = Console.WriteLine };
server.Start(port);
Console.WriteLine($"Stand-in game server on 127.0.0.1:{server.Port} (accounts: tester/secret, alice/secret). Ctrl+C stops it.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
