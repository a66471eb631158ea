using System;
using Godot;
using BeldeVex.Domain;

namespace BeldeVex.UI;

// Enlaces de ordenes en el texto del chat: la meta del enlace lleva la orden
// escapada tras el esquema.
public static class ChatCommandLinks
{
    public const string Scheme = "chatcmd:";

    public static string ToMetaUrl(string command) => Scheme + Uri.EscapeDataString(command);

    public static bool TryParseMetaUrl(string meta, out string command)
    {
        command = "";
        if (string.IsNullOrEmpty(meta) || !meta.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        command = Uri.UnescapeDataString(meta.Substring(Scheme.Length));
        return command.Length > 0;
    }
}
