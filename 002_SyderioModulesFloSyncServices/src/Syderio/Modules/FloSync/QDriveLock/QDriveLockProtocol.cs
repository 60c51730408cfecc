using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.QDriveLock;

/// <summary>
/// The shared rules of the Q: drive lock: how device ids and times are written, how secrets are
/// made, and how the drive's unlock password comes from the two shares.
/// </summary>
public static class QDriveLockProtocol
{
    /// <summary>A clock this far behind the newest lease seen counts as turned back.</summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(10);

    /// <summary>A lease issued this far ahead of this computer's clock is still taken.</summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(10);

    public const int ShareBytes = 32;

    /// <summary>A time as the lease writes it: UTC, round-trip form.</summary>
    public static string Iso(DateTime utc) =>
        DateTime.SpecifyKind(utc.ToUniversalTime(), DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

    /// <summary>A device id in its one form: trimmed, upper case, letters, digits and dashes only; anything else gives "".</summary>
    public static string NormalizeDeviceId(string? id)
    {
        var s = (id ?? "").Trim().ToUpperInvariant();
        return s.Length is > 0 and <= 64 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? s : "";
    }

    /// <summary>A fresh id for a locked drive's computer.</summary>
    public static string NewDeviceId() => Guid.NewGuid().ToString("N").ToUpperInvariant();

    /// <summary>A fresh random secret.</summary>
    public static byte[] NewShare() => RandomNumberGenerator.GetBytes(ShareBytes);

    /// <summary>A JSON value's text, or "" when it is not text.</summary>
    public static string Text(JsonNode? n)
    {
        try { return n is JsonValue v && v.TryGetValue<string>(out var s) && s != null ? s : ""; }
        catch { return ""; }
    }

    /// <summary>A JSON text as a UTC time.</summary>
    public static bool TryUtc(JsonNode? n, out DateTime utc)
    {
        utc = default;
        if (!DateTime.TryParse(Text(n), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind, out var t))
            return false;
        utc = DateTime.SpecifyKind(t.ToUniversalTime(), DateTimeKind.Utc);
        return true;
    }

    /// <summary>
    /// The drive's unlock password: neither share alone gives it. HKDF-SHA256 over both, written
    /// as 64 hex characters.
    /// </summary>
    public static string DeriveUnlockPassword(byte[] localShare, byte[] serverShare)
    {
        if (localShare is not { Length: ShareBytes } || serverShare is not { Length: ShareBytes })
            throw new ArgumentException("a share has the wrong length");
        var both = new byte[ShareBytes * 2];
        try
        {
            localShare.CopyTo(both, 0);
            serverShare.CopyTo(both, ShareBytes);
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, both, 32, Encoding.ASCII.GetBytes("syderio-qdrive-lock"),
                Encoding.ASCII.GetBytes("syderio-qdrive-unlock-v1"));
            try { return Convert.ToHexString(key); }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        finally { CryptographicOperations.ZeroMemory(both); }
    }
}

/// <summary>
/// A secret sealed to one RSA key for one purpose and one device: the secret is encrypted with a
/// fresh AES-GCM key, which is wrapped with RSA-OAEP-SHA256. Purpose and device are bound in as
/// associated data, so an envelope cannot be used elsewhere.
/// </summary>
public static class QDriveEnvelope
{
    /// <summary>The SHA-256 of a public key's bytes, as hex; names the key without carrying it.</summary>
    public static string Fingerprint(string publicKeyBase64) =>
        Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64 ?? ""))).ToLowerInvariant();

    private static byte[] Bound(string purpose, string device) =>
        Encoding.UTF8.GetBytes(purpose + "\n" + QDriveLockProtocol.NormalizeDeviceId(device));

    public static string Seal(byte[] secret, string publicKeyBase64, string purpose, string device)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[secret.Length];
        var tag = new byte[16];
        try
        {
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, secret, cipher, tag, Bound(purpose, device));
            var wrapped = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
            return new JsonObject
            {
                ["v"] = 1,
                ["kfp"] = Fingerprint(publicKeyBase64),
                ["key"] = Convert.ToBase64String(wrapped),
                ["nonce"] = Convert.ToBase64String(nonce),
                ["data"] = Convert.ToBase64String(cipher),
                ["tag"] = Convert.ToBase64String(tag),
            }.ToJsonString();
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Opens an envelope with the private key; throws when it is not for this key, purpose and device.</summary>
    public static byte[] Open(string envelope, RSA privateKey, string purpose, string device)
    {
        if (JsonNode.Parse(envelope) is not JsonObject o || o["v"]?.GetValue<int>() != 1)
            throw new CryptographicException("not an envelope");
        var key = privateKey.Decrypt(Convert.FromBase64String(QDriveLockProtocol.Text(o["key"])), RSAEncryptionPadding.OaepSHA256);
        try
        {
            var cipher = Convert.FromBase64String(QDriveLockProtocol.Text(o["data"]));
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(Convert.FromBase64String(QDriveLockProtocol.Text(o["nonce"])), cipher,
                Convert.FromBase64String(QDriveLockProtocol.Text(o["tag"])), plain, Bound(purpose, device));
            return plain;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}

/// <summary>
/// The drive's recovery password, in the form Windows takes for a drive recovery key: 48 digits
/// in eight groups of six, each group a multiple of 11 below 720896.
/// </summary>
public static class QDriveRecoveryPassword
{
    public static string Generate()
    {
        var groups = new string[8];
        for (var i = 0; i < 8; i++)
            groups[i] = (RandomNumberGenerator.GetInt32(0, 65536) * 11).ToString("D6", CultureInfo.InvariantCulture);
        return string.Join("-", groups);
    }

    /// <summary>What the server keeps to confirm it holds the password: SHA-256 of its digits, hex.</summary>
    public static string EscrowHash(string? password)
    {
        var digits = new string((password ?? "").Where(char.IsAsciiDigit).ToArray());
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(digits))).ToLowerInvariant();
    }
}

/// <summary>What an unlock code says: its number, how many days it opens the drive for, and the day it was issued.</summary>
public sealed record QDriveUnlockCodeInfo(int CodeNumber, int Days, int DayIndex)
{
    public DateTime IssuedUtc => DateTime.UnixEpoch.AddDays(DayIndex);
}

/// <summary>
/// Unlock codes the owner reads out to a person whose computer cannot reach the server: the
/// code number, days and issue day, signed with the computer's own code key (HMAC-SHA256), in
/// four groups of five letters and digits.
/// </summary>
public static class QDriveUnlockCode
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int PayloadBytes = 5;
    private const int MacBytes = 7;

    public static int DayIndex(DateTime utc) => (int)(utc.ToUniversalTime() - DateTime.UnixEpoch).TotalDays;

    private static byte[] Mac(byte[] codeKey, string device, byte[] payload)
    {
        var data = Encoding.UTF8.GetBytes("syderio-qdrive-code-v1\n" + QDriveLockProtocol.NormalizeDeviceId(device) + "\n")
            .Concat(payload).ToArray();
        return HMACSHA256.HashData(codeKey, data)[..MacBytes];
    }

    public static string Create(byte[] codeKey, string device, QDriveUnlockCodeInfo info)
    {
        if (info.CodeNumber is < 0 or > 0xFFFF || info.Days is < 1 or > 255 || info.DayIndex is < 0 or > 0xFFFF)
            throw new ArgumentOutOfRangeException(nameof(info));
        var payload = new byte[]
        {
            (byte)(info.CodeNumber >> 8), (byte)info.CodeNumber, (byte)info.Days,
            (byte)(info.DayIndex >> 8), (byte)info.DayIndex,
        };
        var all = payload.Concat(Mac(codeKey, device, payload)).ToArray();
        var text = Encode(all);
        return string.Join("-", Enumerable.Range(0, text.Length / 5).Select(i => text.Substring(i * 5, 5)));
    }

    public static bool TryRead(string? typed, byte[] codeKey, string device, out QDriveUnlockCodeInfo? info)
    {
        info = null;
        var text = new string((typed ?? "").ToUpperInvariant().Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
        var all = Decode(text);
        if (all is null || all.Length != PayloadBytes + MacBytes) return false;
        var payload = all[..PayloadBytes];
        if (!CryptographicOperations.FixedTimeEquals(all[PayloadBytes..], Mac(codeKey, device, payload))) return false;
        info = new QDriveUnlockCodeInfo((payload[0] << 8) | payload[1], payload[2], (payload[3] << 8) | payload[4]);
        return info.Days > 0;
    }

    private static string Encode(byte[] bytes)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[]? Decode(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text)
        {
            var v = Alphabet.IndexOf(c);
            if (v < 0) return null;
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return bytes.ToArray();
    }
}
