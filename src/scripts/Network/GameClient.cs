using System;
using System.Collections.Generic;
using System.Globalization;
using BeldeVex.Autoload;
using BeldeVex.Protocol;
using Godot;

namespace BeldeVex.Network;

/// <summary>
/// The game connection: logs in through <see cref="AuthClient"/>, then keeps its socket, frames the server's packets
/// and sends the game commands (wire format in <see cref="WireProtocol"/>). Polled from the main thread; the mobile
/// keep-alive thread may read through <see cref="PollWhileBackground"/>.
/// </summary>
public sealed class GameClient
{
    /// <summary>Overrides the game server host of every login (e.g. 127.0.0.1 for the stand-in server).</summary>
    public const string HostVariable = "BELDEVEX_GAME_HOST";

    /// <summary>Client → server command names (each sent as name, then its arguments).</summary>
    private static class Cmd
    {
        public const string Say = "say";
        public const string Group = "group";
        public const string Ally = "ally";
        public const string Clan = "clan";
        public const string Moder = "moder";
        public const string Say18 = "say18";
        public const string Trade = "trade";
        public const string Move = "mv";
        public const string Attack = "atk";
        public const string Examine = "exm";
        public const string Magic = "mag";
        public const string Protect = "prt";
        public const string RunAway = "run";
        public const string Info = "info";
        public const string Inventory = "inv";
        public const string ItemInfo = "ii";
        public const string Drop = "drop";
        public const string Replace = "rpl";
        public const string Use = "use";
        public const string SmeltAll = "smelt";
        public const string SmeltAllNoBonus = "smeltnb";
        public const string EvaporateAll = "evap";
        public const string DiscardAll = "discard";
        public const string TakeAll = "takeall";
        public const string Take = "take";
        public const string RegionDossier = "rgd";
        public const string Report = "rep";
        public const string QuestInfo = "qi";
        public const string QuestFilter = "qf";
        public const string QuestCancel = "qc";
        public const string QuestTrack = "qt";
        public const string QuestStart = "qs";
        public const string BarMission = "bm";
        public const string BarMissionsBuy = "bb";
    }

    private readonly object _sync = new();
    private readonly List<byte> _receiveBuffer = new();
    private readonly Queue<string[]> _backgroundPackets = new();
    private AuthClient? _auth;
    private StreamPeerTcp? _peer;
    private string? _lostReason;
    private int _connection;
    private int _sequence;
    private int _playerId;
    private int _locationId;
    // Kept with the salt context; the checksum itself uses the player, the location and the sequence.
    private int _serverTick;
    private volatile bool _isLoggedIn;
    private volatile bool _isActive;

    public event Action<string>? StatusChanged;

    public event Action<int, int, string>? AuthProgressChanged;

    /// <summary>Raw fields of each server packet, raised on the thread that calls <see cref="Poll"/>.</summary>
    public event Action<string[]>? PacketReceived;

    public event Action<bool, string>? LoginCompleted;

    /// <summary>A logged-in connection was lost; never raised by <see cref="Disconnect"/> or a failed login.</summary>
    public event Action<string>? Disconnected;

    public bool IsActive => _isActive;

    public bool IsLoggedIn => _isLoggedIn;

    public void ConnectAndLogin(string host, int port, string login, string passwordHash, string language)
    {
        Disconnect();
        var overrideHost = System.Environment.GetEnvironmentVariable(HostVariable);
        if (!string.IsNullOrEmpty(overrideHost))
        {
            host = overrideHost;
        }

        var auth = new AuthClient();
        auth.StatusChanged += (tag, message) => StatusChanged?.Invoke(tag + ": " + message);
        auth.ProgressChanged += (step, total, message) => AuthProgressChanged?.Invoke(step, total, message);
        auth.Completed += (success, message) => OnAuthCompleted(auth, success, message);
        _auth = auth;
        _isActive = true;
        auth.Start(host, port, login, passwordHash, language);
    }

    /// <summary>Called inside AuthClient's parse loop, so the socket and the bytes after login_result are taken now.</summary>
    private void OnAuthCompleted(AuthClient auth, bool success, string message)
    {
        if (_auth != auth)
        {
            return;
        }

        _auth = null;
        if (!success)
        {
            _isActive = false;
            LoginCompleted?.Invoke(false, message);
            return;
        }

        lock (_sync)
        {
            _peer = auth.TakeSocket();
            _receiveBuffer.Clear();
            _receiveBuffer.AddRange(auth.TakeReceiveBuffer());
            _sequence = 0;
            _lostReason = null;
            _isLoggedIn = true;
        }

        LoginCompleted?.Invoke(true, message);
    }

    public void Poll()
    {
        var auth = _auth;
        if (auth != null)
        {
            auth.Poll();
            return;
        }

        var packets = new List<string[]>();
        string? lost;
        int connection;
        lock (_sync)
        {
            if (_peer == null)
            {
                return;
            }

            while (_backgroundPackets.Count > 0)
            {
                packets.Add(_backgroundPackets.Dequeue());
            }

            lost = _lostReason ?? ReadPackets(packets);
            connection = _connection;
        }

        foreach (var parts in packets)
        {
            if (connection != _connection)
            {
                return;
            }

            PacketReceived?.Invoke(parts);
        }

        if (lost != null && connection == _connection)
        {
            Close();
            StatusChanged?.Invoke("FAIL: " + lost);
            Disconnected?.Invoke(lost);
        }
    }

    /// <summary>
    /// Reads on the keep-alive thread while the app is in background. Packets go to <paramref name="onPacket"/> and stay
    /// queued for the next <see cref="Poll"/>, which also reports a loss seen here.
    /// </summary>
    public void PollWhileBackground(Action<string[]> onPacket)
    {
        var packets = new List<string[]>();
        lock (_sync)
        {
            if (!_isLoggedIn || _peer == null || _lostReason != null)
            {
                return;
            }

            _lostReason = ReadPackets(packets);
            foreach (var parts in packets)
            {
                _backgroundPackets.Enqueue(parts);
            }
        }

        foreach (var parts in packets)
        {
            onPacket(parts);
        }
    }

    /// <summary>Under the lock: reads what arrived, frames complete packets; the loss reason, or null.</summary>
    private string? ReadPackets(List<string[]> into)
    {
        var peer = _peer!;
        peer.Poll();
        string? lost = null;
        if (peer.GetStatus() != StreamPeerSocket.Status.Connected)
        {
            lost = GameLocale.Tr("DISCONNECT_CONNECTION_LOST");
        }
        else
        {
            var available = peer.GetAvailableBytes();
            if (available > 0 && !StreamPeerRead.TryRead(peer, available, _receiveBuffer))
            {
                lost = GameLocale.Tr("DISCONNECT_CONNECTION_LOST");
            }
        }

        while (true)
        {
            var packetEnd = WireProtocol.FindPacketEnd(_receiveBuffer);
            if (packetEnd < 0)
            {
                break;
            }

            var packet = _receiveBuffer.GetRange(0, packetEnd).ToArray();
            _receiveBuffer.RemoveRange(0, packetEnd + 2);
            var parts = WireProtocol.SplitFields(WireProtocol.DecodePacket(packet));
            if (parts.Length > 0)
            {
                into.Add(parts);
            }
        }

        return lost;
    }

    /// <summary>Closes the connection or stops a login in progress, silently.</summary>
    public void Disconnect()
    {
        var auth = _auth;
        _auth = null;
        auth?.Cancel();
        Close();
    }

    private void Close()
    {
        lock (_sync)
        {
            if (_peer != null && _peer.GetStatus() == StreamPeerSocket.Status.Connected)
            {
                _peer.DisconnectFromHost();
            }

            _peer = null;
            _receiveBuffer.Clear();
            _backgroundPackets.Clear();
            _lostReason = null;
            _connection++;
            _sequence = 0;
            _playerId = 0;
            _locationId = 0;
            _serverTick = 0;
            _isLoggedIn = false;
            _isActive = false;
        }
    }

    public void SyncSaltContext(int playerId, int locationId)
    {
        lock (_sync)
        {
            _playerId = playerId;
            _locationId = locationId;
        }
    }

    public void SetServerTick(int tick) => _serverTick = tick;

    public void SetPlayerId(int playerId)
    {
        lock (_sync)
        {
            _playerId = playerId;
        }
    }

    public void SetLocationId(int locationId)
    {
        lock (_sync)
        {
            _locationId = locationId;
        }
    }

    /// <summary>Sends <paramref name="cmd"/> and its arguments as one packet; false when not logged in or on a write error.</summary>
    public bool AddCommand(string cmd, params string[] args)
    {
        var body = args.Length == 0 ? cmd : cmd + WireProtocol.FieldSeparator + string.Join(WireProtocol.FieldSeparator, args);
        lock (_sync)
        {
            if (!_isLoggedIn || _peer == null || _lostReason != null)
            {
                return false;
            }

            _sequence++;
            var wrapped = WireProtocol.WrapCommand(body, true, WireProtocol.GameSalt(_playerId, _locationId), _sequence);
            if (_peer.PutData(WireProtocol.EncodePacket(wrapped)) != Error.Ok)
            {
                // Reported as a loss by the next Poll, not from inside the caller's action.
                _lostReason = GameLocale.TrFormat("SEND_FAIL", cmd);
                return false;
            }
        }

        return true;
    }

    private static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Flag(bool value) => value ? "1" : "0";

    public bool Say(string text) => AddCommand(Cmd.Say, text);

    /// <summary>A private line: <c>say</c> with the recipient prefix <c>[Nick]: </c> in front of the text.</summary>
    public bool SayWhisper(string nickPrefix, string message) => AddCommand(Cmd.Say, nickPrefix + message);

    public bool SayGroup(string text) => AddCommand(Cmd.Group, text);

    public bool SayAlly(string text) => AddCommand(Cmd.Ally, text);

    public bool SayClan(string text) => AddCommand(Cmd.Clan, text);

    public bool SayModer(string text) => AddCommand(Cmd.Moder, text);

    public bool Say18(string text) => AddCommand(Cmd.Say18, text);

    public bool TradeSay(string text) => AddCommand(Cmd.Trade, text);

    /// <summary>Exit index 0-5: up, down, forward, back, left, right.</summary>
    public bool MoveTo(MoveDirection direction) => AddCommand(Cmd.Move, Num((int)direction));

    public bool AttackTarget(int persId) => AddCommand(Cmd.Attack, Num(persId));

    public bool ExamineTarget(int persId) => AddCommand(Cmd.Examine, Num(persId));

    public bool UseMagic(int magicId, int targetPersId) => AddCommand(Cmd.Magic, Num(magicId), Num(targetPersId));

    public bool ProtectTarget(int persId) => AddCommand(Cmd.Protect, Num(persId));

    public bool RunAway() => AddCommand(Cmd.RunAway);

    public bool GetInfo(int locationId) => AddCommand(Cmd.Info, Num(locationId));

    public bool RequestInventory() => AddCommand(Cmd.Inventory);

    /// <summary>One packet for the batch: id and modif of each item in turn.</summary>
    public bool RequestItemInfos(uint[] ids, int[] modifs)
    {
        if (ids.Length == 0)
        {
            return false;
        }

        var args = new string[ids.Length * 2];
        for (var i = 0; i < ids.Length; i++)
        {
            args[i * 2] = Num(ids[i]);
            args[i * 2 + 1] = Num(i < modifs.Length ? modifs[i] : 0);
        }

        return AddCommand(Cmd.ItemInfo, args);
    }

    public bool DropItem(int cell, uint count) => AddCommand(Cmd.Drop, Num(cell), Num(count));

    public bool InventoryReplace(int srcCell, int dstCell, int count) =>
        AddCommand(Cmd.Replace, Num(srcCell), Num(dstCell), Num(count));

    public bool UseItem(int cell, int targetPlayer, int groundItemId) =>
        AddCommand(Cmd.Use, Num(cell), Num(targetPlayer), Num(groundItemId));

    public bool SmeltAllInventory() => AddCommand(Cmd.SmeltAll);

    public bool SmeltAllInventoryNoBonus() => AddCommand(Cmd.SmeltAllNoBonus);

    public bool EvaporateAllInventory() => AddCommand(Cmd.EvaporateAll);

    public bool DiscardAllInventory() => AddCommand(Cmd.DiscardAll);

    public bool PickUpAllGround() => AddCommand(Cmd.TakeAll);

    /// <summary>A corpse has a negative id.</summary>
    public bool PickUpGroundEntry(int id, int modif, uint durability) =>
        AddCommand(Cmd.Take, Num(id), Num(modif), Num(durability));

    /// <summary>The answer <c>rgd</c> echoes both ids.</summary>
    public bool RequestRegionDossier(int regionId, uint requestId) =>
        AddCommand(Cmd.RegionDossier, Num(regionId), Num(requestId));

    public bool ReportMessage(string payload) => AddCommand(Cmd.Report, payload);

    public bool RequestQuestInfo(uint questId) => AddCommand(Cmd.QuestInfo, Num(questId));

    public bool SetQuestFilter(bool hideCompleted) => AddCommand(Cmd.QuestFilter, Flag(hideCompleted));

    public bool CancelQuest(uint questId) => AddCommand(Cmd.QuestCancel, Num(questId));

    public bool ToggleQuestTrack(uint questId) => AddCommand(Cmd.QuestTrack, Num(questId));

    public bool RequestQuestStart(uint questId) => AddCommand(Cmd.QuestStart, Num(questId));

    public bool AcceptBarMission(int missionId) => AddCommand(Cmd.BarMission, Num(missionId));

    public bool BuyBarMissions(int rewardType) => AddCommand(Cmd.BarMissionsBuy, Num(rewardType));
}
