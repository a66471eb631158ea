using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BeldeVex.Network;

/// <summary>
/// Wire format of the game connection (the stand-in server in stubs/GameServer compiles this same file).
/// A packet is UTF-8 text ended by the two bytes 00 00; its fields are joined by U+0001, field 0 is the command
/// name. A command the client sends carries one more field, its checksum: the first 8 lower-case hex digits of
/// MD5("salt:sequence:body"). Auth commands use salt 30000 and sequence 0; game commands use
/// <see cref="GameSalt"/> of the player and location ids and count their sequence from 1 on each connection.
/// </summary>
public static partial class WireProtocol
{
    public const char FieldSeparator = '\u0001';

    public const int ChecksumLength = 8;

    private static readonly byte[] Terminator = { 0, 0 };

    public sealed record LoginPassword(string Password64);

    /// <summary>Index where the first packet's 2-byte terminator starts, or -1 when no packet is complete.</summary>
    public static int FindPacketEnd(List<byte> buffer)
    {
        for (var i = 0; i + 1 < buffer.Count; i++)
        {
            if (buffer[i] == Terminator[0] && buffer[i + 1] == Terminator[1])
            {
                return i;
            }
        }

        return -1;
    }

    public static string DecodePacket(byte[] packet) => Encoding.UTF8.GetString(packet);

    public static string[] SplitFields(string decoded) =>
        string.IsNullOrEmpty(decoded) ? Array.Empty<string>() : decoded.Split(FieldSeparator);

    /// <summary>The wire carries command names as <c>ServerCommands</c> spells them: nothing to map.</summary>
    public static string[] NormalizeIncomingParts(string[] parts) => parts;

    /// <summary>The body, plus its checksum field when <paramref name="withChecksum"/> is set.</summary>
    public static string WrapCommand(string body, bool withChecksum, int salt, int sequence) =>
        withChecksum ? body + FieldSeparator + Checksum(body, salt, sequence) : body;

    /// <summary>Server side of <see cref="WrapCommand"/>: the body when the checksum field matches.</summary>
    public static bool TryUnwrapCommand(string wrapped, int salt, int sequence, out string body)
    {
        body = "";
        var cut = wrapped.LastIndexOf(FieldSeparator);
        if (cut < 0)
        {
            return false;
        }

        body = wrapped[..cut];
        return wrapped[(cut + 1)..] == Checksum(body, salt, sequence);
    }

    public static string Checksum(string body, int salt, int sequence) =>
        ComputeMd5Hex(salt.ToString(CultureInfo.InvariantCulture) + ":" +
                      sequence.ToString(CultureInfo.InvariantCulture) + ":" + body)[..ChecksumLength];

    /// <summary>Salt of game commands: the player's id and the id of the location he stands in.</summary>
    public static int GameSalt(int playerId, int locationId) => unchecked(playerId * 31 + locationId);

    /// <summary>UTF-8 bytes and the terminator; a NUL in the text would end the packet, so none is sent.</summary>
    public static byte[] EncodePacket(string wrapped)
    {
        var text = Encoding.UTF8.GetBytes(wrapped.Replace("\0", ""));
        var packet = new byte[text.Length + Terminator.Length];
        text.CopyTo(packet, 0);
        Terminator.CopyTo(packet, text.Length);
        return packet;
    }

    /// <summary>What the client keeps of a password: its MD5 (hex).</summary>
    public static string HashPassword(string password) => ComputeMd5Hex(password);

    /// <summary>The password field of <c>login2</c>: base64 of MD5(password hash + the server's RND).</summary>
    public static LoginPassword BuildLoginPassword(string passwordHash, string rnd) =>
        new(Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(passwordHash + rnd))));

    public static string ComputeMd5Hex(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
