using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.QDriveLock;

/// <summary>
/// The pieces of the Q: drive lock that the computer and the company server must spell the same
/// way: device ids, shares, time stamps, the tolerances on the clock and the unlock password made
/// from the two shares.
/// </summary>
public static class QDriveLockProtocol
{
    /// <summary>A lease may be dated this far ahead of the computer clock and still count.</summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(10);

    /// <summary>The clock may fall this far behind the last time seen before the lock closes.</summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(10);

    /// <summary>Each share and the code key are 32 random bytes.</summary>
    public const int ShareBytes = 32;

    public static string NewDeviceId() => "QD-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(10));

    public static byte[] NewShare() => RandomNumberGenerator.GetBytes(ShareBytes);

    /// <summary>
    /// Device ids compare upper-cased and trimmed, keeping only letters, digits and '-', so an id
    /// that holds nothing else becomes "".
    /// </summary>
    public static string NormalizeDeviceId(string device) =>
        new string((device ?? "").Trim().ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-').ToArray());

    /// <summary>UTC in the round-trip form with a trailing Z.</summary>
    public static string Iso(DateTime utc) =>
        DateTime.SpecifyKind(utc.ToUniversalTime(), DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);

    /// <summary>A JSON string's text, or "" for anything else.</summary>
    public static string Text(JsonNode node) =>
        node is JsonValue value && value.TryGetValue(out string text) && text != null ? text : "";

    /// <summary>Reads a time stamp written by <see cref="Iso"/>; anything else fails.</summary>
    public static bool TryUtc(JsonNode node, out DateTime utc)
    {
        utc = default;
        var text = Text(node);
        if (text.Length == 0) return false;
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)) return false;
        utc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        return true;
    }

    /// <summary>
    /// The BitLocker password that opens Q:. Neither share alone gives it: it is an HMAC of the
    /// server share keyed by the local share, 43 characters of base64url.
    /// </summary>
    public static string DeriveUnlockPassword(byte[] localShare, byte[] serverShare)
    {
        if (localShare is not { Length: ShareBytes } || serverShare is not { Length: ShareBytes })
            throw new CryptographicException("A Q: lock share has the wrong length.");
        var mac = HMACSHA256.HashData(localShare, Encoding.ASCII.GetBytes("syderio-qdrive-unlock-v1").Concat(serverShare).ToArray());
        try { return Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        finally { CryptographicOperations.ZeroMemory(mac); }
    }
}

/// <summary>
/// A secret sealed to one RSA key: a fresh AES-256-GCM key carries the secret and RSA-OAEP-SHA256
/// carries that key. The purpose and the device are authenticated, so an envelope made for one
/// purpose or device does not open as another.
/// </summary>
public static class QDriveEnvelope
{
    /// <summary>The SHA-256 of the key's SubjectPublicKeyInfo bytes, in hex.</summary>
    public static string Fingerprint(string publicKeyBase64)
    {
        try { return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64 ?? ""))); }
        catch (FormatException) { return ""; }
    }

    public static string Seal(byte[] plain, string recipientPublicKeyBase64, string purpose, string device)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientPublicKeyBase64), out _);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            using (var gcm = new AesGcm(key, 16))
                gcm.Encrypt(nonce, plain, cipher, tag, Associated(purpose, device));
            return new JsonObject
            {
                ["v"] = 1,
                ["kfp"] = Fingerprint(recipientPublicKeyBase64),
                ["key"] = Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256)),
                ["nonce"] = Convert.ToBase64String(nonce),
                ["tag"] = Convert.ToBase64String(tag),
                ["data"] = Convert.ToBase64String(cipher),
            }.ToJsonString();
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Opens an envelope with the recipient's private key; any change throws.</summary>
    public static byte[] Open(string envelope, RSA privateKey, string purpose, string device)
    {
        if (JsonNode.Parse(envelope) is not JsonObject obj)
            throw new CryptographicException("Not a Q: lock envelope.");
        var key = privateKey.Decrypt(Convert.FromBase64String(QDriveLockProtocol.Text(obj["key"])), RSAEncryptionPadding.OaepSHA256);
        try
        {
            var cipher = Convert.FromBase64String(QDriveLockProtocol.Text(obj["data"]));
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(Convert.FromBase64String(QDriveLockProtocol.Text(obj["nonce"])), cipher,
                Convert.FromBase64String(QDriveLockProtocol.Text(obj["tag"])), plain, Associated(purpose, device));
            return plain;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static byte[] Associated(string purpose, string device) =>
        Encoding.UTF8.GetBytes(purpose + "\n" + QDriveLockProtocol.NormalizeDeviceId(device));
}

/// <summary>
/// The BitLocker recovery password the owner keeps: eight groups of six digits, each group a
/// multiple of 11 below 720,896 as BitLocker requires.
/// </summary>
public static class QDriveRecoveryPassword
{
    public static string Generate()
    {
        var groups = new string[8];
        for (int i = 0; i < groups.Length; i++)
            groups[i] = (RandomNumberGenerator.GetInt32(65536) * 11).ToString("D6", CultureInfo.InvariantCulture);
        return string.Join("-", groups);
    }

    /// <summary>
    /// What the server confirms it holds: the SHA-256 of the password's digits, in hex, so the
    /// password itself never travels back in a lease.
    /// </summary>
    public static string EscrowHash(string recoveryPassword)
    {
        var digits = new string((recoveryPassword ?? "").Where(char.IsAsciiDigit).ToArray());
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("syderio-qdrive-recovery-v1:" + digits)));
    }
}

/// <summary>
/// What an unlock code says: its number (each is accepted once), how many days it opens Q: for,
/// and the day it was issued, counted from 1 January 2020.
/// </summary>
public sealed record QDriveUnlockCodeInfo(int CodeNumber, int Days, int DayIndex)
{
    public DateTime IssuedUtc => QDriveUnlockCode.Epoch.AddDays(DayIndex);
}

/// <summary>
/// Unlock codes the owner reads out over the phone: 15 bytes (number, days, day, and ten bytes
/// of HMAC over them and the device, keyed by the code key) in 24 base-32 letters, grouped by
/// four: ABCD-EFGH-JKMN-PQRS-TVWX-YZ23. A code for one computer does not read on another.
/// </summary>
public static class QDriveUnlockCode
{
    public static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ0123456789";
    private const int MacBytes = 10;

    public static int DayIndex(DateTime utc) => (int)(utc.ToUniversalTime().Date - Epoch).TotalDays;

    public static string Create(byte[] codeKey, string device, QDriveUnlockCodeInfo info)
    {
        if (info.CodeNumber is < 0 or > 0xFFFF || info.Days is < 1 or > 255 || info.DayIndex is < 0 or > 0xFFFF)
            throw new ArgumentOutOfRangeException(nameof(info), "The unlock code is outside its range.");
        var body = new byte[]
        {
            (byte)(info.CodeNumber >> 8), (byte)info.CodeNumber, (byte)info.Days,
            (byte)(info.DayIndex >> 8), (byte)info.DayIndex
        };
        var code = body.Concat(Mac(codeKey, device, body)).ToArray();
        var text = ToBase32(code);
        return string.Join("-", Enumerable.Range(0, (text.Length + 3) / 4).Select(i => text.Substring(i * 4, Math.Min(4, text.Length - i * 4))));
    }

    /// <summary>
    /// Reads a typed code; spaces, dashes and case do not matter, and O/I/L/U read as 0/1/1/V.
    /// A wrong MAC, length or letter gives false.
    /// </summary>
    public static bool TryRead(string typed, byte[] codeKey, string device, out QDriveUnlockCodeInfo info)
    {
        info = null;
        var bytes = FromBase32((typed ?? "").ToUpperInvariant()
            .Where(c => c is not ('-' or ' '))
            .Select(c => c switch { 'O' => '0', 'I' or 'L' => '1', 'U' => 'V', _ => c })
            .ToArray());
        if (bytes is not { Length: 5 + MacBytes }) return false;
        var body = bytes.AsSpan(0, 5).ToArray();
        if (!CryptographicOperations.FixedTimeEquals(bytes.AsSpan(5), Mac(codeKey, device, body))) return false;
        info = new QDriveUnlockCodeInfo((body[0] << 8) | body[1], body[2], (body[3] << 8) | body[4]);
        return info.Days > 0;
    }

    private static byte[] Mac(byte[] codeKey, string device, byte[] body) =>
        HMACSHA256.HashData(codeKey, Encoding.UTF8.GetBytes("syderio-qdrive-code-v1\n" + QDriveLockProtocol.NormalizeDeviceId(device) + "\n")
            .Concat(body).ToArray()).AsSpan(0, MacBytes).ToArray();

    private static string ToBase32(byte[] data)
    {
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0) text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }

    private static byte[] FromBase32(char[] text)
    {
        var bytes = new System.Collections.Generic.List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text)
        {
            int value = Alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }
}

/// <summary>
/// What enrolment escrows with the server, sealed to the server key: the recovery password, the
/// server share and the code key, for one device.
/// </summary>
public sealed record QDriveEscrowPayload(string Device, string RecoveryPassword, byte[] ServerShare, byte[] CodeKey)
{
    public byte[] ToBytes() => Encoding.UTF8.GetBytes(new JsonObject
    {
        ["v"] = 1,
        ["device"] = Device,
        ["recoveryPassword"] = RecoveryPassword,
        ["serverShare"] = Convert.ToBase64String(ServerShare),
        ["codeKey"] = Convert.ToBase64String(CodeKey),
    }.ToJsonString());
}
