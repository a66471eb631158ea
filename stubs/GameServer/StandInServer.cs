using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BeldeVex.Network;

namespace BeldeVex.StandIn;

/// <summary>
/// The stand-in game server (not the game's server, which this project does not have): listens on 127.0.0.1, speaks
/// the client's wire format (the shared <see cref="WireProtocol"/>), runs the auth dialogue (ver2, login2), pushes the
/// world after login and answers the client's commands from its own small in-memory <see cref="StandInWorld"/>.
/// Start it in-process with <see cref="Start"/>, or as a program (Program.cs).
/// </summary>
public sealed partial class StandInServer : IDisposable
{
    /// <summary>The client's AuthClient.AuthSalt: salt of the auth commands.</summary>
    public const int AuthSalt = 30_000;

    public const int TickMilliseconds = 2000;

    private readonly object _sync = new();
    private readonly List<Session> _sessions = new();
    private TcpListener? _listener;
    private Timer? _ticker;
    private int _tick;

    /// <summary>The commands each feature file (StandInServer.*.cs) answers, by command name.</summary>
    private readonly Dictionary<string, Action<Session, StandInWorld.Character, string[]>> _commands = new();

    public StandInServer()
    {
        RegisterMap();
        RegisterChat();
        RegisterInventory();
        RegisterTrade();
        RegisterCombat();
        RegisterQuests();
        RegisterCaptcha();
    }

    partial void RegisterMap();
    partial void RegisterChat();
    partial void RegisterInventory();
    partial void RegisterTrade();
    partial void RegisterCombat();
    partial void RegisterQuests();
    partial void RegisterCaptcha();

    // What each feature adds to the world pushed after login (before lf) and to the arrival at a location.
    partial void LoggedInMap(Session s, StandInWorld.Character c);
    partial void LoggedInChat(Session s, StandInWorld.Character c);
    partial void LoggedInInventory(Session s, StandInWorld.Character c);
    partial void LoggedInTrade(Session s, StandInWorld.Character c);
    partial void LoggedInCombat(Session s, StandInWorld.Character c);
    partial void LoggedInQuests(Session s, StandInWorld.Character c);
    partial void LoggedInCaptcha(Session s, StandInWorld.Character c);
    partial void ArrivedMap(Session s, StandInWorld.Character c, StandInWorld.Location to);
    partial void ArrivedChat(Session s, StandInWorld.Character c, StandInWorld.Location to);
    partial void ArrivedInventory(Session s, StandInWorld.Character c, StandInWorld.Location to);
    partial void ArrivedTrade(Session s, StandInWorld.Character c, StandInWorld.Location to);
    partial void ArrivedCombat(Session s, StandInWorld.Character c, StandInWorld.Location to);
    partial void ArrivedQuests(Session s, StandInWorld.Character c, StandInWorld.Location to);
    partial void ArrivedCaptcha(Session s, StandInWorld.Character c, StandInWorld.Location to);

    public StandInWorld World { get; } = new();

    public int Port { get; private set; }

    public Action<string>? Log { get; set; }

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0 = a free port, then read <see cref="Port"/>).</summary>
    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop(_listener);
        _ticker = new Timer(_ => Tick(), null, TickMilliseconds, TickMilliseconds);
    }

    /// <summary>Drops every connection, as a network failure would.</summary>
    public void DropConnections()
    {
        List<Session> all;
        lock (_sync)
        {
            all = _sessions.ToList();
        }

        all.ForEach(s => s.Close());
    }

    public void Dispose()
    {
        _ticker?.Dispose();
        _listener?.Stop();
        DropConnections();
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }

            var session = new Session(this, client);
            lock (_sync)
            {
                _sessions.Add(session);
            }

            Log?.Invoke($"connection from {client.Client.RemoteEndPoint}");
            new Thread(session.Run) { IsBackground = true, Name = "StandInSession" }.Start();
        }
    }

    private void Tick()
    {
        lock (_sync)
        {
            _tick++;
            foreach (var s in _sessions.Where(s => s.Character != null))
            {
                s.Send("t", _tick.ToString(CultureInfo.InvariantCulture));
            }

            TickCombat();
        }
    }

    // Combat's turn of each tick: affects run out, fights go a round.
    partial void TickCombat();

    private IEnumerable<StandInWorld.Character> OnlineCharacters() =>
        _sessions.Where(s => s.Character != null).Select(s => s.Character!);

    private IEnumerable<Session> SessionsAt(int locationId) =>
        _sessions.Where(s => s.Character?.LocationId == locationId);

    private void Closed(Session session)
    {
        lock (_sync)
        {
            _sessions.Remove(session);
            if (session.Character is { } c)
            {
                Log?.Invoke($"{c.Name} left");
                foreach (var other in _sessions.Where(s => s.Character != null))
                {
                    other.Send("ld", c.Id.ToString(CultureInfo.InvariantCulture));
                }

                SendEntities(c.LocationId);
            }
        }
    }

    /// <summary>One packet from a session, already unwrapped; runs under the world lock.</summary>
    private void Handle(Session s, string[] f)
    {
        var c = s.Character;
        if (c == null)
        {
            HandleAuth(s, f);
            return;
        }

        switch (f[0])
        {
            case "lur":
                s.Send("msg", "\u00020Welcome to the stand-in server, " + c.Name + ".");
                break;
            case "inv":
                s.Send(World.InventoryPacket(c));
                s.Send(World.EquipmentPacket(c));
                s.Send(World.Weight(c));
                break;
            case "ii":
                Log?.Invoke($"{c.Name}: item info for {(f.Length - 1) / 2} items");
                for (var i = 1; i + 1 < f.Length; i += 2)
                {
                    if (uint.TryParse(f[i], out var id) && int.TryParse(f[i + 1], out var modif) &&
                        World.ItemInfo(id, modif) is { } info)
                    {
                        s.Send(info);
                    }
                }

                break;
            case "mv":
                Move(s, c, f.Length > 1 && int.TryParse(f[1], out var dir) ? dir : -1);
                break;
            case "info":
                if (f.Length > 1 && int.TryParse(f[1], out var locId) && World.Locations.TryGetValue(locId, out var loc))
                {
                    s.Send(World.ShortLocation(loc));
                }

                break;
            case "say":
                Say(s, c, f.Length > 1 ? f[1] : "");
                break;
            default:
                if (_commands.TryGetValue(f[0], out var handler))
                {
                    handler(s, c, f);
                }
                else
                {
                    Log?.Invoke($"{c.Name}: no answer for '{f[0]}'");
                }

                break;
        }

        SendOnlineChanges();
    }

    private void HandleAuth(Session s, string[] f)
    {
        switch (f[0])
        {
            case "ver2":
                s.Rnd = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                s.Send("version", "1", s.Rnd);
                break;
            case "login2" when f.Length > 2 && s.Rnd != null:
                if (!World.Accounts.TryGetValue(f[1], out var c) ||
                    f[2] != WireProtocol.BuildLoginPassword(WireProtocol.HashPassword(c.Password), s.Rnd).Password64)
                {
                    Log?.Invoke($"login refused for '{f[1]}'");
                    s.Send("login_result", "2");
                    s.Close();
                    return;
                }

                foreach (var old in _sessions.Where(o => o.Character == c).ToList())
                {
                    old.Close();
                }

                s.Character = c;
                c.PersIdKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                s.Send("login_result", "1");
                Log?.Invoke($"{c.Name} logged in");
                PushWorld(s, c);
                break;
        }
    }

    /// <summary>The world after login: sti first, lf last (the client answers lf with lur).</summary>
    private void PushWorld(Session s, StandInWorld.Character c)
    {
        var loc = World.Locations[c.LocationId];
        s.Send(World.PlayerInfo(c));
        s.Send(World.Experience(c));
        s.Send(World.HpMp());
        s.Send(World.Stats());
        s.Send(World.CurrencyList(c));
        s.Send(World.CurrencyValues(c));
        s.Send(World.FullLocation(loc));
        s.Send(World.GroundList(loc.Id));
        SendEntities(loc.Id);
        s.Send(World.EquipmentPacket(c));
        s.Send(World.InventoryPacket(c));
        s.Send(World.Weight(c));
        LoggedInMap(s, c);
        LoggedInChat(s, c);
        LoggedInInventory(s, c);
        LoggedInTrade(s, c);
        LoggedInCombat(s, c);
        LoggedInQuests(s, c);
        LoggedInCaptcha(s, c);
        s.Send(World.OnlineList(OnlineCharacters()));
    }

    /// <summary>Sends each character at the location the others standing there.</summary>
    private void SendEntities(int locationId)
    {
        foreach (var viewer in SessionsAt(locationId).ToList())
        {
            var others = SessionsAt(locationId).Select(o => o.Character!).Where(o => o != viewer.Character);
            viewer.Send(World.Entities(locationId, viewer.Character!, others));
        }
    }

    private void Move(Session s, StandInWorld.Character c, int direction)
    {
        var from = World.Locations[c.LocationId];
        var target = direction is >= 0 and < 6 ? from.Exits[direction] : 0;
        if (target <= 0 || !World.Locations.TryGetValue(target, out var to))
        {
            s.Send("ng");
            s.Send("msg", "\u0002BYou cannot go that way.");
            return;
        }

        c.PreviousLocationId = c.LocationId;
        c.LocationId = to.Id;
        s.Send(World.FullLocation(to));
        s.Send(World.GroundList(to.Id));
        SendEntities(from.Id);
        SendEntities(to.Id);
        ArrivedMap(s, c, to);
        ArrivedChat(s, c, to);
        ArrivedInventory(s, c, to);
        ArrivedTrade(s, c, to);
        ArrivedCombat(s, c, to);
        ArrivedQuests(s, c, to);
        ArrivedCaptcha(s, c, to);
    }

    /// <summary>Chat: <c>[Nick]: text</c> is a whisper (to the recipient and back to the sender), <c>\cmd</c> a slash
    /// command, anything else is said to everyone at the location, the speaker included.</summary>
    private void Say(Session s, StandInWorld.Character c, string text)
    {
        if (text.StartsWith('\\'))
        {
            // A feature answers its slash command when it registered it under its name (e.g. "\\gpu").
            var slash = text.Split(' ', 2);
            if (_commands.TryGetValue(slash[0], out var answer))
            {
                answer(s, c, slash);
                return;
            }

            s.Send("msg", "\u0002BUnknown command " + text);
            return;
        }

        var end = text.IndexOf("]:", StringComparison.Ordinal);
        if (text.StartsWith('[') && end > 1)
        {
            var nick = text[1..end];
            var body = text[(end + 2)..].TrimStart();
            var to = _sessions.FirstOrDefault(o =>
                string.Equals(o.Character?.Name, nick, StringComparison.OrdinalIgnoreCase));
            if (to == null)
            {
                s.Send("msg", "\u0002B" + nick + " is not online.");
                return;
            }

            var line = $"\u00022[{c.Name}]: [{to.Character!.Name}]: {body}";
            to.Send("msg", line);
            if (to != s)
            {
                s.Send("msg", line);
            }

            return;
        }

        foreach (var listener in SessionsAt(c.LocationId))
        {
            listener.Send("msg", $"\u00021[{c.Name}]: {text}");
        }
    }

    /// <summary>One client connection: reads packets on its own thread and hands them to the server under its lock.</summary>
    private sealed class Session
    {
        private readonly StandInServer _server;
        private readonly TcpClient _client;
        private readonly object _sendLock = new();
        private int _sequence;
        private int _closed;

        public Session(StandInServer server, TcpClient client)
        {
            _server = server;
            _client = client;
        }

        public StandInWorld.Character? Character { get; set; }

        public string? Rnd { get; set; }

        public void Run()
        {
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            try
            {
                var stream = _client.GetStream();
                while (true)
                {
                    var n = stream.Read(chunk, 0, chunk.Length);
                    if (n <= 0)
                    {
                        break;
                    }

                    buffer.AddRange(chunk.AsSpan(0, n).ToArray());
                    int end;
                    while ((end = WireProtocol.FindPacketEnd(buffer)) >= 0)
                    {
                        var packet = buffer.GetRange(0, end).ToArray();
                        buffer.RemoveRange(0, end + 2);
                        Receive(WireProtocol.DecodePacket(packet));
                    }
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
            }

            Close();
        }

        private void Receive(string wrapped)
        {
            lock (_server._sync)
            {
                if (_closed != 0 || !Unwrap(wrapped, out var body))
                {
                    return;
                }

                var fields = WireProtocol.SplitFields(body);
                if (fields.Length > 0)
                {
                    _server.Handle(this, fields);
                }
            }
        }

        /// <summary>Checks the checksum field: auth salt before login; after it the player's id with his location
        /// (or the one he just left, for a command sent before the new <c>loc</c> arrived) and the next sequence.</summary>
        private bool Unwrap(string wrapped, out string body)
        {
            var c = Character;
            if (c == null)
            {
                return WireProtocol.TryUnwrapCommand(wrapped, AuthSalt, 0, out body);
            }

            _sequence++;
            if (WireProtocol.TryUnwrapCommand(wrapped, WireProtocol.GameSalt(c.Id, c.LocationId), _sequence, out body) ||
                WireProtocol.TryUnwrapCommand(wrapped, WireProtocol.GameSalt(c.Id, c.PreviousLocationId), _sequence, out body))
            {
                return true;
            }

            _server.Log?.Invoke($"{c.Name}: bad checksum, dropped: {body}");
            return false;
        }

        public void Send(params string[] fields)
        {
            var packet = WireProtocol.EncodePacket(string.Join(WireProtocol.FieldSeparator, fields));
            lock (_sendLock)
            {
                try
                {
                    _client.GetStream().Write(packet);
                }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
                {
                }
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            try
            {
                _client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
            }

            _client.Dispose();
            _server.Closed(this);
        }
    }
}
