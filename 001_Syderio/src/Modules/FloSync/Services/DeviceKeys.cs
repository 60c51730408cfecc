/*
 * Validates base64-encoded RSA public keys and derives a short grouped fingerprint from them.
 */
using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

public static class DeviceKeys
{
    private const int KeyStoreBits = 3072;

    public static bool IsValidPublicKey(string? base64)
    {
        // Input is capped at 2048 characters before decoding, and keys smaller than 3072 bits are
        // rejected after import.
        if (string.IsNullOrWhiteSpace(base64) || base64.Length > 2048) return false;
        try
        {
            byte[] der = Convert.FromBase64String(base64);
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(der, out _);
            return rsa.KeySize >= KeyStoreBits;
        }
        catch { return false; }
    }

    public static string Fingerprint(string publicKeyBase64)
    {
        // The first 8 bytes of the SHA-256 hash give 16 uppercase hex characters, split into four
        // groups such as "1A2B-3C4D-5E6F-7081"; invalid base64 throws.
        string hex = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64)), 0, 8);
        return hex[..4] + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
    }
}
