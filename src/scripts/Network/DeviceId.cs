/*
 * Produces a persistent device identifier for the login2 MAC fields. It first tries the engine's
 * unique ID, then on Windows the registry MachineGuid, then on Linux the machine-id files. If none
 * of these is usable, it falls back to a random install ID stored in a config file. The chosen
 * value is normalized, prefixed with a platform tag, and hashed to hex. The result is computed on
 * first access and cached for the rest of the process.
 */
using BeldeVex.Storage;
using Godot;
using System;
using System.IO;
using System.Runtime.Versioning;

namespace BeldeVex.Network;

/// <summary>
/// Stabilny identyfikator urządzenia wysyłany w polach MAC pakietu login2.
/// Priorytet: identyfikator platformy → trwały install ID; wynik to skrót z prefiksem platformy.
/// </summary>
public static class DeviceId
{
    private const string Section = "device";
    private const string InstallIdKey = "install_id";

    /// <summary>
    /// Null until Mac is first read; afterwards every read returns this cached value.
    /// </summary>
    private static string? _mac;

    public static string Mac =>
        _mac ??= ComputeMac();

    private static string ComputeMac()
    {
        var raw = ReadPlatformId();
        if (!IsUsable(raw))
        {
            raw = LoadOrCreateInstallId();
        }

        // The second check covers a raw value that passed IsUsable but still normalizes to
        // something unusable; the install ID is then used instead.
        var normalized = Normalize(raw);
        if (!IsUsable(normalized))
        {
            normalized = Normalize(LoadOrCreateInstallId());
        }

        return WireProtocol.ComputeMd5Hex($"{PlatformTag()}:{normalized}");
    }

    private static string ReadPlatformId()
    {
        var uniqueId = OS.GetUniqueId();
        if (IsUsable(uniqueId))
        {
            return uniqueId;
        }

        // Both checks are required: the engine feature selects the path at runtime, and
        // OperatingSystem.IsWindows lets the Windows-only registry call compile without platform
        // warnings.
        if (OS.HasFeature("windows") && OperatingSystem.IsWindows())
        {
            var fromRegistry = ReadWindowsMachineGuid();
            if (IsUsable(fromRegistry))
            {
                return fromRegistry!;
            }
        }

        if (OS.HasFeature("linux"))
        {
            var fromFile = ReadLinuxMachineId();
            if (IsUsable(fromFile))
            {
                return fromFile!;
            }
        }

        return "";
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadWindowsMachineGuid()
    {
        try
        {
            // Any exception, or a value that is not a string, produces null, so the caller moves
            // on to the next source.
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadLinuxMachineId()
    {
        // Paths are tried in order, and the first one with a usable trimmed value wins.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                var value = File.ReadAllText(path).Trim();
                if (IsUsable(value))
                {
                    return value;
                }
            }
            catch (Exception)
            {
                // Plik bez prawa odczytu — kolejna ścieżka.
            }
        }

        return null;
    }

    private static string LoadOrCreateInstallId()
    {
        // Runs the data migration before the config file is read.
        ClientDataMigration.EnsureMigrated();

        var config = new ConfigFile();
        var path = "user://client/login/device.cfg";
        if (config.Load(path) == Error.Ok)
        {
            var existing = config.GetValue(Section, InstallIdKey, "").AsString();
            if (IsUsable(existing))
            {
                return existing;
            }
        }

        // If saving fails, the generated ID is still returned but is not stored, so a later
        // process run will generate a different one.
        var generated = Guid.NewGuid().ToString("D");
        config.SetValue(Section, InstallIdKey, generated);
        ClientDataPaths.EnsureDirectory("user://client/login");
        var save = config.Save(path);
        if (save != Error.Ok)
        {
            GD.PrintErr($"Device id save failed: {save}");
        }

        return generated;
    }

    /// <summary>
    /// Checks go in a fixed order and the first matching feature wins. Both "macos" and "osx" map
    /// to the same tag.
    /// </summary>
    private static string PlatformTag()
    {
        if (OS.HasFeature("android"))
        {
            return "android";
        }

        if (OS.HasFeature("ios"))
        {
            return "ios";
        }

        if (OS.HasFeature("windows"))
        {
            return "windows";
        }

        if (OS.HasFeature("macos") || OS.HasFeature("osx"))
        {
            return "macos";
        }

        if (OS.HasFeature("linux"))
        {
            return "linux";
        }

        if (OS.HasFeature("freebsd"))
        {
            return "freebsd";
        }

        if (OS.HasFeature("web"))
        {
            return "web";
        }

        return "unknown";
    }

    private static string Normalize(string value)
    {
        // Strips surrounding whitespace and braces and lowercases, so "{ABC-12}" becomes "abc-12".
        return value.Trim().Trim('{', '}').Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Rejects null or blank values, anything under 5 characters after normalizing, the literal
    /// "null", and values made only of zeros, spaces, dashes and colons. For example "00-00-00-00"
    /// fails, while "abc12" passes.
    /// </summary>
    private static bool IsUsable(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = Normalize(value);
        if (normalized.Length < 5)
        {
            return false;
        }

        if (normalized.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (normalized is "00:00:00:00:00:00" or "00-00-00-00-00-00")
        {
            return false;
        }

        foreach (var ch in normalized)
        {
            if (ch is ' ' or '0' or '-' or ':')
            {
                continue;
            }

            return true;
        }

        return false;
    }
}
