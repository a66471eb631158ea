/*
 * Checks WireProtocol's framing, field splitting, command checksum and login password, and also
 * PersIdCrypto. The first test writes three encoded packets over a loopback TCP connection to a
 * Godot StreamPeerTcp in two chunks, cut inside a two-byte UTF-8 letter. TakePackets then rebuilds
 * whole packets from whatever has arrived. The other tests call WireProtocol and PersIdCrypto
 * directly.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BeldeVex.Network;
using Godot;

namespace BeldeVex.Tests;

[Collection("engine")]
public class NetworkTests
{
    /// <summary>Frames what arrived as the clients do: up to each 2-byte terminator, decoded, split.</summary>
    private static List<string[]> TakePackets(List<byte> buffer)
    {
        var packets = new List<string[]>();
        int end;
        // FindPacketEnd gives a negative value while no terminator is buffered, so only complete
        // packets are taken and a partial tail stays in the buffer.
        while ((end = WireProtocol.FindPacketEnd(buffer)) >= 0)
        {
            var packet = buffer.GetRange(0, end).ToArray();
            // Removes the packet together with its 2-byte terminator.
            buffer.RemoveRange(0, end + 2);
            packets.Add(WireProtocol.SplitFields(WireProtocol.DecodePacket(packet)));
        }

        return packets;
    }

    [Fact]
    public void Packets_split_across_reads_and_joined_in_one_read_come_out_whole()
    {
        // Port 0 picks a free port; the listener is stopped once its one client is accepted.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var peer = new StreamPeerTcp();
        peer.ConnectToHost("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = listener.AcceptTcpClient();
        listener.Stop();
        var bytes = WireProtocol.EncodePacket("msg\u0001Привет").Concat(WireProtocol.EncodePacket("hp\u000150\u000125"))
            .Concat(WireProtocol.EncodePacket("t\u00017")).ToArray();
        // "msg" is 3 bytes, the separator 1, and "При" 6, giving 10; adding 1 cuts after the first
        // byte of "в".
        var cut = Encoding.UTF8.GetByteCount("msg\u0001При") + 1; // inside a two-byte letter

        var buffer = new List<byte>();
        var packets = new List<string[]>();
        foreach (var chunk in new[] { bytes[..cut], bytes[cut..] })
        {
            server.GetStream().Write(chunk);
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Reads until all bytes of this chunk have arrived, or gives up after 5 s.
            var expected = buffer.Count + chunk.Length;
            while (buffer.Count < expected && DateTime.UtcNow < deadline)
            {
                peer.Poll();
                var available = peer.GetAvailableBytes();
                if (available > 0)
                    Assert.True(StreamPeerRead.TryRead(peer, available, buffer));
            }

            packets.AddRange(TakePackets(buffer));
            // After the first chunk nothing is complete, because the first packet is cut.
            if (chunk.Length == cut)
                Assert.Empty(packets);
        }

        Assert.Equal(new[] { "msg", "Привет" }, packets[0]);
        Assert.Equal(new[] { "hp", "50", "25" }, packets[1]);
        Assert.Equal(new[] { "t", "7" }, packets[2]);
        // No bytes are left behind the last terminator.
        Assert.Empty(buffer);
        peer.DisconnectFromHost();
    }

    [Fact]
    public void Fields_split_on_u0001_keep_empty_fields_and_an_empty_packet_has_none()
    {
        // Two adjacent separators give an empty field, which is kept.
        Assert.Equal(new[] { "inv", "0", "", "10" }, WireProtocol.SplitFields("inv\u00010\u0001\u000110"));
        Assert.Empty(WireProtocol.SplitFields(""));
    }

    [Fact]
    public void A_command_checksum_holds_only_for_its_salt_and_sequence()
    {
        var salt = WireProtocol.GameSalt(1001, 100);
        var wrapped = WireProtocol.WrapCommand("mv\u00012", true, salt, 3);

        // The command unwraps only with the salt and sequence number it was wrapped with: a
        // different salt, sequence 4, or salt 30000 with sequence 0 all fail.
        Assert.True(WireProtocol.TryUnwrapCommand(wrapped, salt, 3, out var body));
        Assert.Equal("mv\u00012", body);
        Assert.False(WireProtocol.TryUnwrapCommand(wrapped, WireProtocol.GameSalt(1001, 101), 3, out _));
        Assert.False(WireProtocol.TryUnwrapCommand(wrapped, salt, 4, out _));
        Assert.False(WireProtocol.TryUnwrapCommand(wrapped, 30_000, 0, out _));
    }

    [Fact]
    public void The_login_password_is_the_md5_hash_salted_with_the_server_token()
    {
        var hash = WireProtocol.HashPassword("secret");

        Assert.Equal("5ebe2294ecd0e0f08eab7690d2a6ee69", hash);
        // Different server tokens give different passwords, and each decodes to 16 bytes, the size
        // of an MD5 digest.
        Assert.NotEqual(WireProtocol.BuildLoginPassword(hash, "RND1").Password64, WireProtocol.BuildLoginPassword(hash, "RND2").Password64);
        Assert.Equal(16, Convert.FromBase64String(WireProtocol.BuildLoginPassword(hash, "RND1").Password64).Length);
    }

    [Fact]
    public void PersIdCrypto_round_trips_with_a_key_and_gives_null_otherwise()
    {
        PersIdCrypto.SetKeyMaterial("session-key");
        try
        {
            var encrypted = PersIdCrypto.TryEncryptBase64("1001");
            Assert.NotEqual("1001", encrypted);
            Assert.Equal("1001", PersIdCrypto.TryDecryptBase64(encrypted!));
            // A plain id and a string that is not base64 both give null rather than an exception.
            Assert.Null(PersIdCrypto.TryDecryptBase64("1001")); // a plain id, as sent without a key
            Assert.Null(PersIdCrypto.TryDecryptBase64("not base64!"));

            // Once the key is cleared, both directions give null. The finally block clears the
            // static key again, so no other test inherits it.
            PersIdCrypto.ClearKey();
            Assert.Null(PersIdCrypto.TryDecryptBase64(encrypted!));
            Assert.Null(PersIdCrypto.TryEncryptBase64("1001"));
        }
        finally
        {
            PersIdCrypto.ClearKey();
        }
    }
}
