using System;

namespace BeldeVex.UI;

/// <summary>
/// Отдаёт embedded-ресурсы смайлов без доступа к res://.
/// </summary>
internal static class EmbeddedSmileFiles
{
    private const string ResourcePrefix = "BeldeVex.assets.chat.smiles.";

    public static byte[] TryReadBytes(string resourcePath)
    {
        const string smilesRoot = "res://assets/chat/smiles/";
        if (!resourcePath.StartsWith(smilesRoot, StringComparison.Ordinal))
            return null;

        string fileName = resourcePath[smilesRoot.Length..];
        if (fileName.Length == 0)
            return null;

        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The remainder of the path is appended to the prefix unchanged.
        string manifestName = ResourcePrefix + fileName;
        using System.IO.Stream stream = assembly.GetManifestResourceStream(manifestName);
        if (stream == null)
            return null;

        using var buffer = new System.IO.MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
