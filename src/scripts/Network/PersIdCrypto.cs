using System;
using System.Security.Cryptography;
using System.Text;

namespace BeldeVex.Network;

/// <summary>
/// Session cipher for PersIds in <c>pss</c>/<c>ms</c>, the <c>cap</c> value and the <c>capr</c> answer.
/// Key = SHA-256 of the key material from <c>sti</c> field 43; text = base64(16-byte IV + AES-256-CBC/PKCS7 of the
/// UTF-8 plain text). No key material → every call returns null and callers fall back to plain values.
/// </summary>
public static class PersIdCrypto
{
    private const int IvLength = 16;

    private static volatile byte[]? _key;

    public static void SetKeyMaterial(string material)
    {
        _key = string.IsNullOrEmpty(material) ? null : SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    public static void ClearKey()
    {
        _key = null;
    }

    public static string? TryDecryptBase64(string text)
    {
        var key = _key;
        if (key == null || string.IsNullOrEmpty(text))
        {
            return null;
        }

        var data = new byte[text.Length];
        if (!Convert.TryFromBase64String(text, data, out var length) || length < IvLength * 2 || length % IvLength != 0)
        {
            return null;
        }

        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            var plain = aes.DecryptCbc(data.AsSpan(IvLength, length - IvLength), data.AsSpan(0, IvLength));
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static string? TryEncryptBase64(string plain)
    {
        var key = _key;
        if (key == null || plain == null)
        {
            return null;
        }

        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(IvLength);
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), iv);
        var data = new byte[IvLength + cipher.Length];
        iv.CopyTo(data, 0);
        cipher.CopyTo(data, IvLength);
        return Convert.ToBase64String(data);
    }
}
