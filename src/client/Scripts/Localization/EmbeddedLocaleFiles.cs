using System.IO;
using System.Reflection;

namespace BeldeVex.Localization;

/// <summary>
/// Данные из сборки, если пакет ресурсов неполный.
/// </summary>
internal static class EmbeddedLocaleFiles
{
    private const string ResourcePrefix = "BeldeVex.localization.";

    public static byte[]? TryReadBytes(string resourcePath)
    {
        string? manifest = MapResourcePath(resourcePath);
        if (manifest is null)
        {
            return null;
        }

        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifest);
        if (stream is null)
        {
            return null;
        }

        using MemoryStream ms = new();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The match is on the exact path string, so only the four listed paths resolve and any other
    /// spelling or locale returns null.
    /// </summary>
    private static string? MapResourcePath(string resourcePath)
    {
        return resourcePath switch
        {
            "res://localization/mes/ru.mes.lng" => ResourcePrefix + "mes.ru.mes.lng",
            "res://localization/mes/en.mes.lng" => ResourcePrefix + "mes.en.mes.lng",
            "res://localization/mes/uk.mes.lng" => ResourcePrefix + "mes.uk.mes.lng",
            "res://localization/strings.csv" => ResourcePrefix + "strings.csv",
            _ => null,
        };
    }
}
