/*
 * Encrypts and decrypts short strings with AES-GCM under a 32-byte key kept in a file under user
 * data. Encrypt returns the "enc1:" prefix followed by base64 of nonce, tag and ciphertext.
 * TryDecrypt reverses this and returns unprefixed strings unchanged. It returns null for empty
 * input, bad base64, a payload too short to hold nonce and tag, or failed authentication. Each
 * call reads the key file, and a new random key is made and written when the file is missing or
 * not 32 bytes long.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BeldeVex.Storage;

namespace BeldeVex.Storage;

internal static class LoginCredentialCrypto
{
    /// <summary>
    /// The presence of this prefix is how TryDecrypt tells encrypted values from plaintext ones.
    /// </summary>
    private const string EncryptedPrefix = "enc1:";

    public static string Encrypt(string plaintext)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        // Each call gets a fresh random 12-byte nonce, so encrypting the same text twice gives
        // different output.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using var aes = new AesGcm(GetOrCreateKey(), tag.Length);
        aes.Encrypt(nonce, plain, cipher, tag);

        // Layout: the nonce is at 0, the 16-byte tag at 12, and the ciphertext from 28. TryDecrypt
        // slices at the same offsets, so the order must match.
        var packed = new byte[nonce.Length + tag.Length + cipher.Length];
        Buffer.BlockCopy(nonce, 0, packed, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, packed, nonce.Length, tag.Length);
        Buffer.BlockCopy(cipher, 0, packed, nonce.Length + tag.Length, cipher.Length);
        return EncryptedPrefix + Convert.ToBase64String(packed);
    }

    public static string? TryDecrypt(string stored)
    {
        if (string.IsNullOrEmpty(stored))
            return null;
        // A value without the prefix is treated as stored plaintext and returned as-is.
        if (!stored.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
            return stored;

        try
        {
            var packed = Convert.FromBase64String(stored[EncryptedPrefix.Length..]);
            var nonceLen = AesGcm.NonceByteSizes.MaxSize;
            var tagLen = AesGcm.TagByteSizes.MaxSize;
            // Fewer than 28 bytes cannot hold a nonce and a tag. Exactly 28 bytes decodes to an
            // empty string.
            if (packed.Length < nonceLen + tagLen)
                return null;

            var nonce = packed.AsSpan(0, nonceLen);
            var tag = packed.AsSpan(nonceLen, tagLen);
            var cipher = packed.AsSpan(nonceLen + tagLen);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(GetOrCreateKey(), tagLen);
            // This throws CryptographicException when the tag does not verify, for example after
            // the data changes or under a different key. The catch below turns that into null.
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[] GetOrCreateKey()
    {
        // The client data migration runs before the key file is touched.
        ClientDataMigration.EnsureMigrated();
        var keyPath = ClientDataPaths.Globalize("user://client/login/credentials.key");
        if (File.Exists(keyPath))
        {
            var existing = File.ReadAllBytes(keyPath);
            // A key file of any other length is overwritten with a new key. Values encrypted under
            // the old key then decrypt to null.
            if (existing.Length == 32)
                return existing;
        }

        var key = RandomNumberGenerator.GetBytes(32);
        var directory = Path.GetDirectoryName(keyPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllBytes(keyPath, key);
        return key;
    }
}
