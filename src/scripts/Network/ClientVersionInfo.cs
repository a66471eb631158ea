/*
 * Converts between a version number packed into one int, one byte per part, and its dotted text
 * form "a.b.c.d". It also supplies the client's current version as display text.
 */
using System.Globalization;

namespace BeldeVex.Network;

/// <summary>
/// Wersja klienta spakowana w jednej liczbie (bajty: major.minor.patch.build), obecnie 0x05_00_00_06.
/// </summary>
public static class ClientVersionInfo
{
    public static string DisplayText => "v." + Format(0x05000006);

    public static string VersionName => Format(0x05000006);

    public static string Format(int packedVersion)
    {
        byte major = (byte)((packedVersion >> 24) & 0xFF);
        byte minor = (byte)((packedVersion >> 16) & 0xFF);
        byte patch = (byte)((packedVersion >> 8) & 0xFF);
        byte build = (byte)(packedVersion & 0xFF);
        return $"{major}.{minor}.{patch}.{build}";
    }

    public static bool TryParse(string text, out int packedVersion)
    {
        packedVersion = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Trim().Split('.');
        if (parts.Length != 4)
        {
            return false;
        }

        var packed = 0;
        foreach (var part in parts)
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                return false;
            }

            if (value is < 0 or > byte.MaxValue)
            {
                return false;
            }

            packed = (packed << 8) | value;
        }

        packedVersion = packed;
        return true;
    }
}
