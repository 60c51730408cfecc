/*
 * Two IQDriveSecretSealer implementations bind a secret to this machine, one with a machine-scoped
 * TPM key and one with machine-scope DPAPI. Each tags its output with its own four-byte marker, so
 * the other sealer rejects it. The TPM sealer makes an AES key per call, wraps it with the TPM RSA
 * key and hands both to QDriveSealFormat.Pack. Its Unseal gives Unpack a callback that unwraps the
 * key again. The AES keys and the framed DPAPI buffers are zeroed once used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Syderio.Modules.FloDrive.Services.QDriveLock;

// Sealing of secrets to this machine.
//
// The TPM cannot encrypt arbitrary-size data, so the secret is wrapped with a fresh random
// AES-256 key, which is in turn wrapped with the TPM RSA key. The sealed blob layout is:
//   magic(4) | wrappedKeyLen(2) | wrappedKey | nonce(12) | tag(16) | ciphertext
public sealed class QDriveTpmSealer : IQDriveSecretSealer
{
    public const string ProviderName = "Microsoft Platform Crypto Provider";
    /// <summary>
    /// Seal, Unseal and TryCreate all open or create this one machine key in the platform crypto
    /// provider.
    /// </summary>
    public const string KeyName = "Syderio-QDriveLock-Seal-v1";
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("QDT1");

    public string Kind => "tpm";

    public byte[] Seal(byte[] plain)
    {
        using var key = OpenOrCreate();
        using var rsa = new RSACng(key);
        // A fresh 256-bit key per Seal, so two seals of the same secret share no AES key.
        var aesKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            // OAEP with SHA-1 must match the padding in Unseal. With the 2048-bit key, the wrapped
            // key is 256 bytes.
            var wrapped = rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA1);
            return QDriveSealFormat.Pack(Magic, wrapped, aesKey, plain);
        }
        finally { CryptographicOperations.ZeroMemory(aesKey); }
    }

    public byte[] Unseal(byte[] sealedBytes)
    {
        using var key = OpenOrCreate();
        using var rsa = new RSACng(key);
        return QDriveSealFormat.Unpack(Magic, sealedBytes, wrapped => rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA1));
    }

    /// <summary>
    /// Succeeds when the TPM key can be opened or created. On any exception it returns false with a
    /// null sealer.
    /// </summary>
    public static bool TryCreate(out QDriveTpmSealer? sealer)
    {
        sealer = null;
        try
        {
            using var probe = OpenOrCreate();
            sealer = new QDriveTpmSealer();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static CngKey OpenOrCreate()
    {
        var provider = new CngProvider(ProviderName);
        // Opens the existing key first, so values sealed in earlier runs can still be unwrapped.
        if (CngKey.Exists(KeyName, provider, CngKeyOpenOptions.MachineKey))
        {
            return CngKey.Open(KeyName, provider, CngKeyOpenOptions.MachineKey);
        }
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            // Machine-scope and non-exportable: the key never leaves the TPM.
            // No software fallback.
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption,
        };
        // The Length property takes the bit size as the bytes of a 32-bit integer; 2048 bits give
        // a 256-byte RSA block.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters);
    }
}

public sealed class QDriveDpapiMachineSealer : IQDriveSecretSealer
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("QDD1");

    public string Kind => "dpapi-machine";

    public byte[] Seal(byte[] plain)
    {
        // The marker goes inside the protected data, so Unseal can tell a QDriveLock value from
        // other DPAPI output.
        var framed = new byte[Magic.Length + plain.Length];
        Magic.CopyTo(framed, 0);
        plain.CopyTo(framed, Magic.Length);
        try { return Syderio.Modules.FloSync.Services.Dpapi.Protect(framed, machineScope: true); }
        finally { CryptographicOperations.ZeroMemory(framed); }
    }

    public byte[] Unseal(byte[] sealedBytes)
    {
        var framed = Syderio.Modules.FloSync.Services.Dpapi.Unprotect(sealedBytes, machineScope: true);
        try
        {
            // Checked after decryption; a value too short to hold the marker, or with a different
            // one, is rejected.
            if (framed.Length < Magic.Length || !framed.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                throw new CryptographicException("Not a QDriveLock sealed value.");
            }
            // Copied out, so the returned secret survives the zeroing of framed below.
            return framed.AsSpan(Magic.Length).ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(framed);
        }
    }
}

public static class QDriveSealFormat
{
    public static byte[] Pack(byte[] magic, byte[] wrappedKey, byte[] aesKey, byte[] plain)
    {
        // A new 12-byte nonce for every call.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var gcm = new AesGcm(aesKey, 16))
        {
            // The magic is the associated data, so the tag covers it; a blob relabelled with
            // another marker fails to decrypt.
            gcm.Encrypt(nonce, plain, cipher, tag, magic);
        }
        // Example: a 256-byte wrapped key and a 10-byte secret give 4 + 2 + 256 + 12 + 16 + 10 =
        // 300 bytes.
        var output = new byte[magic.Length + 2 + wrappedKey.Length + 12 + 16 + cipher.Length];
        var pos = 0;
        magic.CopyTo(output, pos); pos += magic.Length;
        // Length is stored big-endian in two bytes: 256 becomes 0x01 0x00, and only lengths up to
        // 65535 fit.
        output[pos++] = (byte)(wrappedKey.Length >> 8);
        output[pos++] = (byte)wrappedKey.Length;
        wrappedKey.CopyTo(output, pos); pos += wrappedKey.Length;
        nonce.CopyTo(output, pos); pos += 12;
        tag.CopyTo(output, pos); pos += 16;
        cipher.CopyTo(output, pos);
        return output;
    }

    public static byte[] Unpack(byte[] magic, byte[] sealedBytes, Func<byte[], byte[]> unwrapKey)
    {
        // With a four-byte marker, 34 bytes is the floor: marker, length, nonce and tag with no
        // key or ciphertext.
        if (sealedBytes.Length < magic.Length + 2 + 12 + 16 || !sealedBytes.AsSpan(0, magic.Length).SequenceEqual(magic))
        {
            throw new CryptographicException("Not a QDriveLock sealed value.");
        }
        var pos = magic.Length;
        var wrappedLen = (sealedBytes[pos] << 8) | sealedBytes[pos + 1];
        pos += 2;
        // A zero length, or one that runs past room for the nonce and tag, is reported as damage
        // rather than as a foreign value.
        if (wrappedLen <= 0 || pos + wrappedLen + 12 + 16 > sealedBytes.Length)
        {
            throw new CryptographicException("Damaged QDriveLock sealed value.");
        }
        var wrappedKey = sealedBytes.AsSpan(pos, wrappedLen).ToArray(); pos += wrappedLen;
        var nonce = sealedBytes.AsSpan(pos, 12).ToArray(); pos += 12;
        var tag = sealedBytes.AsSpan(pos, 16).ToArray(); pos += 16;
        var cipher = sealedBytes.AsSpan(pos).ToArray();

        // The unwrap callback runs only after the layout checks pass.
        var aesKey = unwrapKey(wrappedKey);
        try
        {
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(aesKey, 16);
            // Decrypt throws if the tag does not match the ciphertext, nonce or marker, so an
            // altered blob returns no plaintext.
            gcm.Decrypt(nonce, cipher, tag, plain, magic);
            return plain;
        }
        finally
        {
            // The unwrapped key is zeroed whether decryption succeeds or throws.
            CryptographicOperations.ZeroMemory(aesKey);
        }
    }

}
