/*
 * Runs a login handshake with the authorization server as a state machine that the caller advances
 * by calling Poll repeatedly. Start resets everything and opens a TCP connection. Once connected,
 * Poll sends a ver2 request, waits for a "version" reply carrying a random token, then sends
 * login2 built from the password hash and that token, and waits for "login_result". Progress,
 * status and the final outcome go out through events. After a successful Completed, the caller can
 * take over the connected socket and any bytes already received with TakeSocket and
 * TakeReceiveBuffer.
 */
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.Network;

/// <summary>
/// Łączy się z serwerem autoryzacji gry. Najpierw `ver2`, potem `login2`.
/// </summary>
public sealed class AuthClient
{
    /// <summary>
    /// Poll does nothing in Idle, Done and Failed, so only Connecting and the two waiting states do
    /// any work.
    /// </summary>
    private enum AuthState
    {
        Idle,
        Connecting,
        WaitingForVersion,
        WaitingForLoginResult,
        Done,
        Failed,
    }

    /// <summary>Sól przekazywana przy opakowywaniu pakietów autoryzacji.</summary>
    public const int AuthSalt = 30_000;

    /// <summary>
    /// Measured from the moment Start begins connecting, and checked only while the state is still
    /// Connecting.
    /// </summary>
    private const float ConnectTimeoutSeconds = 90f;

    /// <summary>
    /// Measured from the moment login2 is sent, and checked only while waiting for login_result.
    /// </summary>
    private const float LoginTimeoutSeconds = 90f;

    /// <summary>
    /// Replaced by a fresh unconnected instance in Start, Cancel and TakeSocket.
    /// </summary>
    private StreamPeerTcp _peer = new();
    private AuthState _state = AuthState.Idle;
    /// <summary>
    /// Bytes collect here across Poll calls. A partial packet stays here until its terminator
    /// arrives.
    /// </summary>
    private readonly System.Collections.Generic.List<byte> _receiveBuffer = new();
    private string _host = "";
    private int _port;
    private string _login = "";
    private string _passwordHash = "";
    /// <summary>
    /// Sent as-is as the language field of login2.
    /// </summary>
    private string _language = "1";
    /// <summary>
    /// Filled from the version reply, and must be non-empty before login2 is built.
    /// </summary>
    private string _randomToken = "";
    private ulong _connectStartedAtMs;
    /// <summary>
    /// Stays 0 until login2 has been sent; Poll checks for a value above 0 before applying the
    /// login timeout.
    /// </summary>
    private ulong _loginSentAtMs;

    /// <summary>
    /// The first argument is a short channel tag such as TCP, AUTH, SEND, RECV or FAIL, and the
    /// second is the text.
    /// </summary>
    public event System.Action<string, string>? StatusChanged;

    public const int ProgressTotalSteps = 4;

    /// <summary>UI progress: 1 connecting, 2 TCP, 3 version, 4 login credentials sent.</summary>
    public event System.Action<int, int, string>? ProgressChanged;

    /// <summary>
    /// The flag is true for a successful login; the string is the result or failure message.
    /// </summary>
    public event System.Action<bool, string>? Completed;

    /// <summary>
    /// Calls Cancel first, so any earlier attempt is dropped and its state and buffer are cleared
    /// before the new parameters are stored.
    /// </summary>
    public void Start(string host, int port, string login, string passwordHash, string language = "1")
    {
        Cancel();
        _host = host;
        _port = port;
        _login = login;
        _passwordHash = passwordHash;
        _language = language;
        _randomToken = "";
        _receiveBuffer.Clear();

        _peer = new StreamPeerTcp();
        _state = AuthState.Connecting;
        _connectStartedAtMs = Time.GetTicksMsec();
        ReportProgress(1, GameLocale.Tr("LOG_CONNECTING"));
        StatusChanged?.Invoke("TCP", GameLocale.Tr("LOG_CONNECTING"));

        // Busy is treated like Ok, meaning the connection is still in progress. Poll then watches
        // the status until it becomes Connected, fails, or times out.
        var err = _peer.ConnectToHost(host, port);
        if (err != Error.Ok && err != Error.Busy)
        {
            Fail(GameLocale.TrFormat("AUTH_CONNECT_HOST_ERROR", (int)err));
        }
    }

    /// <summary>
    /// Must be called repeatedly, for example once per frame. While connecting it checks at most
    /// one status change. After that, it reads whatever has arrived and handles every complete
    /// packet.
    /// </summary>
    public void Poll()
    {
        if (_state == AuthState.Idle || _state is AuthState.Done or AuthState.Failed)
        {
            return;
        }

        // StreamPeerTcp refreshes its connection status and incoming data only when polled, so
        // GetStatus below needs this call first.
        _peer.Poll();
        var status = _peer.GetStatus();

        if (_state == AuthState.Connecting)
        {
            if (status == StreamPeerSocket.Status.Connected)
            {
                _state = AuthState.WaitingForVersion;
                ReportProgress(2, GameLocale.Tr("AUTH_TCP_CONNECTED"));
                StatusChanged?.Invoke("AUTH", GameLocale.Tr("AUTH_TCP_CONNECTED"));
                SendVersionRequest();
                return;
            }

            // None or Error means the attempt has ended; any other status keeps waiting until the
            // timeout.
            if (status is StreamPeerSocket.Status.None or StreamPeerSocket.Status.Error)
            {
                Fail(GameLocale.Tr("AUTH_CONNECT_FAILED"));
                return;
            }

            if (IsTimedOut(_connectStartedAtMs, ConnectTimeoutSeconds))
            {
                Fail(GameLocale.Tr("AUTH_CONNECT_TIMEOUT"));
            }

            return;
        }

        // Once past connecting, any status other than Connected means the link dropped while a
        // reply was still pending.
        if (status != StreamPeerSocket.Status.Connected)
        {
            Fail(GameLocale.Tr("DISCONNECT_CONNECTION_LOST"));
            return;
        }

        // Reading comes before parsing, so packets that arrive in this poll are handled right
        // away. Parsing may send login2 or end the handshake.
        ReadFromSocket();
        ParsePackets();

        // Only applies after login2 is out. A missing login_result after 90 seconds fails with a
        // hint appended.
        if (_state == AuthState.WaitingForLoginResult
            && _loginSentAtMs > 0
            && IsTimedOut(_loginSentAtMs, LoginTimeoutSeconds))
        {
            Fail(GameLocale.Tr("AUTH_NO_LOGIN_RESULT") + WireProtocol.GetLoginStuckHint());
        }
    }

    /// <summary>
    /// Raises no events. It only drops the connection and returns to Idle, so a later Poll does
    /// nothing until Start is called again.
    /// </summary>
    public void Cancel()
    {
        if (_peer.GetStatus() == StreamPeerSocket.Status.Connected)
        {
            _peer.DisconnectFromHost();
        }

        _peer = new StreamPeerTcp();
        _receiveBuffer.Clear();
        _state = AuthState.Idle;
    }

    /// <summary>Oddaje gniazdo wywołującemu i zastępuje je nowym.</summary>
    public StreamPeerTcp TakeSocket()
    {
        // After the swap, Cancel and Fail act on the fresh peer and so cannot disconnect the
        // socket that was handed out.
        var sock = _peer;
        _peer = new StreamPeerTcp();
        return sock;
    }

    public byte[] TakeReceiveBuffer()
    {
        // Returns bytes that arrived together with or after login_result and were not consumed as
        // packets, so the next reader can continue from them.
        var data = _receiveBuffer.ToArray();
        _receiveBuffer.Clear();
        return data;
    }

    /// <summary>
    /// The packed version is appended as a decimal number, because concatenating an int to a string
    /// uses its default ToString.
    /// </summary>
    private void SendVersionRequest()
    {
        // Format: "ver2" \x01 wersja klienta
        var body = "ver2\x01" + 0x05000006;
        SendPacket(body, "ver2");
    }

    /// <summary>
    /// The password field comes from the stored hash combined with the token from the version
    /// reply. The device identifier fills both MAC fields.
    /// </summary>
    private void SendLoginRequest()
    {
        var payload = WireProtocol.BuildLoginPassword(_passwordHash, _randomToken);
        var mac = DeviceId.Mac;
        // Format: "login2" \x01 login \x01 pass64 \x01 język \x01 MAC \x01 MAC \x01 0
        var body = "login2\x01" + _login + "\x01" + payload.Password64 + "\x01" + _language + "\x01" +
                   mac + "\x01" + mac + "\x01" + "0";
        StatusChanged?.Invoke(
            "AUTH",
            $"login2: RND={_randomToken}");
        SendPacket(body, "login2");
        // The waiting state and timestamp are set after sending, which starts the login timeout
        // from this point.
        _state = AuthState.WaitingForLoginResult;
        _loginSentAtMs = Time.GetTicksMsec();
        ReportProgress(4, GameLocale.Tr("LOGIN_PROGRESS_LOGIN"));
    }

    /// <summary>
    /// Each outgoing body is wrapped with AuthSalt and then encoded before writing. A write error
    /// ends the handshake through Fail.
    /// </summary>
    private void SendPacket(string body, string label)
    {
        var wrapped = WireProtocol.WrapCommand(body, true, AuthSalt, 0);
        var packet = WireProtocol.EncodePacket(wrapped);
        StatusChanged?.Invoke("SEND", GameLocale.TrFormat("SEND_BYTES", label, packet.Length));

        var err = _peer.PutData(packet);
        if (err != Error.Ok)
        {
            Fail(GameLocale.TrFormat("SEND_FAIL", label));
        }
    }

    /// <summary>
    /// Reads only the byte count the socket reports as available, so the call does not wait for
    /// more data.
    /// </summary>
    private void ReadFromSocket()
    {
        var available = _peer.GetAvailableBytes();
        if (available <= 0)
        {
            return;
        }

        if (!StreamPeerRead.TryRead(_peer, available, _receiveBuffer))
        {
            Fail(GameLocale.Tr("AUTH_READ_ERROR"));
        }
    }

    /// <summary>
    /// Extracts every complete packet in the buffer in one pass and leaves any trailing partial
    /// packet in place.
    /// </summary>
    private void ParsePackets()
    {
        while (true)
        {
            var packetEnd = WireProtocol.FindPacketEnd(_receiveBuffer);
            if (packetEnd < 0)
            {
                return;
            }

            var packet = _receiveBuffer.GetRange(0, packetEnd).ToArray();
            // Removes the packet plus the two bytes after it, which the code treats as the packet
            // terminator.
            _receiveBuffer.RemoveRange(0, packetEnd + 2);

            var decoded = WireProtocol.DecodePacket(packet);
            var parts = WireProtocol.SplitFields(decoded);
            // A packet with no fields is dropped without raising RECV.
            if (parts.Length == 0)
            {
                continue;
            }

            StatusChanged?.Invoke("RECV", parts[0]);
            HandlePacket(parts);
        }
    }

    /// <summary>
    /// A packet that does not match the current waiting state is ignored after the RECV event. This
    /// includes packets that arrive after Fail has run.
    /// </summary>
    private void HandlePacket(string[] parts)
    {
        if (_state == AuthState.WaitingForVersion && parts[0] == "version")
        {
            HandleVersionResponse(parts);
            return;
        }

        if (_state == AuthState.WaitingForLoginResult && parts[0] == "login_result")
        {
            HandleLoginResult(parts);
        }
    }

    /// <summary>
    /// For example, fields "version", "1", "abc" store token "abc" and send login2. Fields
    /// "version", "x" fail as rejected, because a non-numeric flag counts as 0.
    /// </summary>
    private void HandleVersionResponse(string[] parts)
    {
        // Odpowiedź: "version" \x01 OK \x01 RND
        if (parts.Length < 2)
        {
            Fail(GameLocale.Tr("AUTH_VERSION_EMPTY"));
            return;
        }

        var okStr = parts[1];
        if (!int.TryParse(okStr, out var ok))
        {
            ok = 0;
        }

        if (ok == 0)
        {
            Fail(GameLocale.Tr("AUTH_VERSION_REJECTED"));
            return;
        }

        _randomToken = parts.Length > 2 ? parts[2] : "";
        if (string.IsNullOrEmpty(_randomToken))
        {
            Fail(GameLocale.Tr("AUTH_NO_RND"));
            return;
        }

        ReportProgress(3, GameLocale.Tr("LOGIN_PROGRESS_VERSION"));
        StatusChanged?.Invoke("AUTH", GameLocale.TrFormat("AUTH_VERSION_OK", _randomToken));
        SendLoginRequest();
    }

    private void HandleLoginResult(string[] parts)
    {
        // A missing or non-numeric code becomes 0, which gets its own message plus the stuck-login
        // hint. Code 1 is success, and any other code is turned into text by
        // WireProtocol.GetLoginResultMessage.
        var codeStr = parts.Length > 1 ? parts[1] : "0";
        var code = int.TryParse(codeStr, out var parsed) ? parsed : 0;

        if (code == 1)
        {
            _state = AuthState.Done;
            ReportProgress(4, GameLocale.Tr("LOGIN_PROGRESS_DONE"));
            StatusChanged?.Invoke("AUTH", GameLocale.Tr("AUTH_LOGIN_SUCCESS"));
            Completed?.Invoke(true, WireProtocol.GetLoginResultMessage(1));
            return;
        }

        var message = WireProtocol.GetLoginResultMessage(code);
        if (code == 0)
        {
            message = GameLocale.Tr("AUTH_NO_LOGIN_CODE") + WireProtocol.GetLoginStuckHint();
        }

        Fail(message);
    }

    /// <summary>
    /// Uses the engine's millisecond tick counter. With a 90-second limit, a start at 1000 ms times
    /// out once the counter passes 91000.
    /// </summary>
    private static bool IsTimedOut(ulong sinceMs, float limitSeconds)
    {
        return Time.GetTicksMsec() - sinceMs > (ulong)(limitSeconds * 1000);
    }

    /// <summary>
    /// Repeated calls after the first do nothing, so Completed(false) fires at most once per
    /// failure. Listeners receive the events before the socket is closed.
    /// </summary>
    private void Fail(string message)
    {
        if (_state == AuthState.Failed)
        {
            return;
        }

        _state = AuthState.Failed;
        StatusChanged?.Invoke("FAIL", message);
        Completed?.Invoke(false, message);

        if (_peer.GetStatus() == StreamPeerSocket.Status.Connected)
        {
            _peer.DisconnectFromHost();
        }
    }

    private void ReportProgress(int step, string message)
    {
        // The total is always ProgressTotalSteps, so listeners can show the step as a fraction of
        // 4.
        ProgressChanged?.Invoke(step, ProgressTotalSteps, message);
    }
}
