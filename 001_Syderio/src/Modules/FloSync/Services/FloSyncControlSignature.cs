/*
 * Signs control files with detached JSON signatures and checks them again. Sign hashes the file,
 * builds a canonical string from a fixed domain, version, purpose, sequence, timestamp and hash,
 * signs it with RSA-PSS over SHA-256, and stores those fields with the signer's key fingerprint.
 * Verify rebuilds the same string from the stored text. It checks, in this order, shape, server
 * key, pin, fingerprint, signature, purpose, file hash and sequence, and returns the first failure
 * as a ControlCheck. ServerPublicKey picks the key that Verify is given from device entries.
 * ControlSequence hands out the increasing sequence numbers, stored in a JSON file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Seq is 0 whenever the signature could not be read far enough to know its sequence.
/// </summary>
public sealed record ControlCheck(ControlVerdict Verdict, string Reason, long Seq)
{
    public bool Valid => Verdict == ControlVerdict.Valid;
}

public static class FloSyncControlSignature
{
    public const int Version = 1;
    public const string SigSuffix = ".sig";
    public const int MinKeyBits = 3072;
    /// <summary>
    /// 16 × 1024 = 16384 characters, checked before the text is parsed.
    /// </summary>
    public const int MaxSigChars = 16 * 1024;
    private const string Domain = "flosync-control";

    public static readonly bool Enforce = false;

    public static readonly IReadOnlyList<string> PinnedServerKeys =
    [
        "739C50EF2745D4660D5511CA3724803A94A6193ED9689D7664157DFBAF3EF8F3"
    ];

    public const string PurposeAccess = "access";
    public const string PurposeFolders = "folders";
    public const string PurposeTombstones = "tombstones";

    private const string PurposeResultPrefix = "delete-result:";

    /// <summary>
    /// One tombstone's answer from the server. The request's id goes into the
    /// purpose, so a signed answer cannot be read as the answer to another one.
    /// </summary>
    public static string PurposeResult(string requestId) => PurposeResultPrefix + requestId;

    /// <summary>
    /// For example "folders.json" gets its signature in "folders.json.sig".
    /// </summary>
    public static string SigFileOf(string file) => file + SigSuffix;

    public static bool IsSigFile(string name) =>
        name != null && name.EndsWith(SigSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hashes the decoded key bytes, which Verify imports as SubjectPublicKeyInfo. This gives the
    /// same 64-character uppercase hex that Sign writes as kfp. Bad base64 throws.
    /// </summary>
    public static string KeyHash(string publicKeyBase64) =>
        Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64)));

    public static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// '|' is not allowed, so a purpose cannot add separators to the canonical string. ':' is
    /// allowed so that PurposeResult values pass, but the request id must keep the whole purpose
    /// within 100 of these characters.
    /// </summary>
    public static bool IsValidPurpose(string purpose) =>
        !string.IsNullOrEmpty(purpose)
        && purpose.Length <= 100
        && purpose.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':');

    /// <summary>
    /// Fields are joined by '|'. Purpose "access" with seq 7 gives "flosync-control|v1|access|7|"
    /// followed by the stamp and the hash. Verify passes the stored issuedUtc text as it is, so the
    /// stamp must be kept verbatim.
    /// </summary>
    public static string Canonical(string purpose, long seq, string issuedUtc, string sha256Hex) =>
        Domain + "|v" + Version.ToString(CultureInfo.InvariantCulture) + "|" + purpose + "|"
        + seq.ToString(CultureInfo.InvariantCulture) + "|" + issuedUtc + "|" + sha256Hex;

    public static string Sign(byte[] fileBytes, string purpose, long seq, DateTime issuedUtc, RSA privateKey)
    {
        if (!IsValidPurpose(purpose))
            throw new ArgumentException("not a valid purpose", nameof(purpose));
        if (seq < 0)
            throw new ArgumentOutOfRangeException(nameof(seq));
        if (privateKey.KeySize < MinKeyBits)
            throw new ArgumentException(
                "the key is shorter than " + MinKeyBits + " bits", nameof(privateKey));

        // An Unspecified time is taken as already UTC rather than converted from local time; the
        // "o" format of a UTC value ends in Z.
        var issued = issuedUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(issuedUtc, DateTimeKind.Utc)
            : issuedUtc.ToUniversalTime();
        var stamp = issued.ToString("o", CultureInfo.InvariantCulture);
        var hash = Sha256Hex(fileBytes);
        // Same hash as KeyHash of the exported public key, so Verify can match the signer against
        // the server key before doing any RSA work.
        var kfp = Convert.ToHexString(SHA256.HashData(privateKey.ExportSubjectPublicKeyInfo()));

        var signature = privateKey.SignData(
            Encoding.UTF8.GetBytes(Canonical(purpose, seq, stamp, hash)),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);

        return new JsonObject
        {
            ["v"] = Version,
            ["purpose"] = purpose,
            ["seq"] = seq,
            ["issuedUtc"] = stamp,
            ["sha256"] = hash,
            ["kfp"] = kfp,
            ["sig"] = Convert.ToBase64String(signature),
        }.ToJsonString();
    }

    public static ControlCheck Verify(
        byte[] fileBytes,
        string? sigJson,
        string expectedPurpose,
        string? serverPublicKeyBase64,
        IEnumerable<string>? pinnedKeyHashes = null,
        long? lastSeenSeq = null)
    {
        try
        {
            // Gives Missing rather than Unreadable, so an absent signature can be told apart from
            // a broken one.
            if (string.IsNullOrWhiteSpace(sigJson))
                return new ControlCheck(ControlVerdict.Missing, "there is no signature", 0);

            if (sigJson.Length > MaxSigChars)
                return new ControlCheck(ControlVerdict.Unreadable,
                    "the signature file is too big", 0);

            JsonObject? obj;
            try
            {
                obj = JsonNode.Parse(sigJson) as JsonObject;
            }
            catch
            {
                obj = null;
            }
            if (obj is null)
                return new ControlCheck(ControlVerdict.Unreadable, "the signature file is not valid JSON", 0);

            // The version must be a JSON number equal to 1.
            if (!TryInt(obj["v"], out var version) || version != Version)
                return new ControlCheck(ControlVerdict.Unreadable,
                    "the signature has an unknown version", 0);

            var purpose = Text(obj["purpose"]);
            var issuedUtc = Text(obj["issuedUtc"]);
            var sha = Text(obj["sha256"]);
            var kfp = Text(obj["kfp"]);
            var sigText = Text(obj["sig"]);

            // Text gives "" for a missing or non-string field, so such fields fail here. Seq must
            // be a whole number of at least 0, and issuedUtc only has to parse as a date.
            var wellFormed = TryLong(obj["seq"], out var seq) && seq >= 0
                && IsValidPurpose(purpose)
                && IsHex64(sha) && IsHex64(kfp)
                && sigText.Length > 0
                && DateTime.TryParse(
                    issuedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _);
            if (!wellFormed)
                return new ControlCheck(ControlVerdict.Unreadable,
                    "a field of the signature is missing or not valid", 0);

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(sigText);
            }
            catch
            {
                return new ControlCheck(ControlVerdict.Unreadable,
                    "the signature is not base64", seq);
            }

            // From here on the parsed seq is reported with each verdict.
            if (string.IsNullOrWhiteSpace(serverPublicKeyBase64))
                return new ControlCheck(ControlVerdict.WrongKey,
                    "there is no server key in the devices folder", seq);

            string myHash;
            try
            {
                myHash = KeyHash(serverPublicKeyBase64);
            }
            catch
            {
                return new ControlCheck(ControlVerdict.WrongKey,
                    "the server's key in the devices folder is not valid", seq);
            }

            // Blank entries are dropped and the rest are trimmed and compared without regard to
            // case; an empty list makes every key WrongKey.
            var pinned = (pinnedKeyHashes ?? PinnedServerKeys)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .ToList();
            if (!pinned.Contains(myHash, StringComparer.OrdinalIgnoreCase))
                return new ControlCheck(ControlVerdict.WrongKey,
                    "the devices entry claiming Server is not the pinned server key ("
                    + Short(myHash) + ")", seq);

            // A fingerprint mismatch is found by comparing strings, before any signature math.
            if (!string.Equals(kfp, myHash, StringComparison.OrdinalIgnoreCase))
                return new ControlCheck(ControlVerdict.WrongKey,
                    "signed by another key (" + Short(kfp) + "), not the server's (" + Short(myHash) + ")", seq);

            using (var rsa = RSA.Create())
            {
                // Bad key data throws here and ends in the outer catch as Unreadable with seq 0.
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(serverPublicKeyBase64), out _);
                if (rsa.KeySize < MinKeyBits)
                    return new ControlCheck(ControlVerdict.WrongKey,
                        "the server key is shorter than " + MinKeyBits + " bits", seq);

                var signed = rsa.VerifyData(
                    Encoding.UTF8.GetBytes(Canonical(purpose, seq, issuedUtc, sha)),
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pss);
                if (!signed)
                    return new ControlCheck(ControlVerdict.BadSignature,
                        "the signature does not verify with the server key", seq);
            }

            // Checked only after the signature holds, so a genuine signature made for another file
            // is reported as WrongPurpose. The comparison is case-sensitive.
            if (!string.Equals(purpose, expectedPurpose, StringComparison.Ordinal))
                return new ControlCheck(ControlVerdict.WrongPurpose,
                    "signed for \"" + purpose + "\", not \"" + expectedPurpose + "\"", seq);

            // Compares the hash signed then with the hash of the bytes passed now.
            if (!string.Equals(sha, Sha256Hex(fileBytes), StringComparison.OrdinalIgnoreCase))
                return new ControlCheck(ControlVerdict.HashMismatch,
                    "the file changed after it was signed", seq);

            // Only a strictly lower seq fails; an equal one passes, and a null lastSeenSeq skips
            // the check.
            if (lastSeenSeq is { } last && seq < last)
                return new ControlCheck(ControlVerdict.OlderSequence,
                    "sequence " + seq + " is older than " + last + " seen before", seq);

            return new ControlCheck(ControlVerdict.Valid, "verified", seq);
        }
        catch (Exception e)
        {
            return new ControlCheck(ControlVerdict.Unreadable,
                "the signature could not be checked: " + e.Message, 0);
        }
    }

    /// <summary>
    /// Does this entry claim to be the server?
    /// </summary>
    public static bool ClaimsServer(FloSyncDeviceEntry e) =>
        string.Equals(e.UserName, "Server", StringComparison.OrdinalIgnoreCase)
        || string.Equals(
            FloSyncAppKinds.Normalize(e.AppKind),
            "server",
            StringComparison.Ordinal);

    /// <summary>
    /// The public key of an entry claiming to be the server, preferring one
    /// whose hash is pinned over the newest one. Null when no entry claims it
    /// with a valid key.
    /// </summary>
    public static string? ServerPublicKey(
        IEnumerable<FloSyncDeviceEntry>? entries,
        IEnumerable<string>? pinnedKeyHashes = null)
    {
        if (entries is null) return null;

        var pinned = (pinnedKeyHashes ?? PinnedServerKeys).ToList();
        // Ordered newest first by UpdatedUtc, so the fallback below is the newest claim.
        var claims = entries
            .Where(e => e is not null
                && ClaimsServer(e)
                && DeviceKeys.IsValidPublicKey(e.PublicKey))
            .OrderByDescending(e => e.UpdatedUtc)
            .ToList();

        // A pinned one wins, even when another entry is newer.
        foreach (var entry in claims)
        {
            // A key whose hash cannot be computed is skipped rather than ending the search.
            try
            {
                if (pinned.Contains(KeyHash(entry.PublicKey), StringComparer.OrdinalIgnoreCase))
                    return entry.PublicKey;
            }
            catch
            {
            }
        }

        // The newest claim is returned even when it is not pinned; Verify then gives WrongKey and
        // names its hash.
        var newest = claims.FirstOrDefault();
        return newest is null ? null : newest.PublicKey;
    }

    /// <summary>
    /// Reads seq without checking the signature at all. Null input parses as "", which throws, so
    /// it returns null, as it does for a missing or non-integer seq.
    /// </summary>
    public static long? SeqOf(string? sigJson)
    {
        try
        {
            return JsonNode.Parse(sigJson ?? "") is JsonObject o && TryLong(o["seq"], out var seq)
                ? seq
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Groups the first 16 hex characters in fours: "ABCDEF0123456789…" becomes
    /// "ABCD-EF01-2345-6789".
    /// </summary>
    private static string Short(string hex) =>
        hex.Length >= 16 ? (hex[..4] + "-" + hex[4..8] + "-" + hex[8..12] + "-" + hex[12..16]) : hex;

    /// <summary>
    /// Exactly 64 hex digits, in either case.
    /// </summary>
    private static bool IsHex64(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);

    private static string Text(JsonNode? n)
    {
        try
        {
            // The try covers TryGetValue throwing on a value it cannot convert.
            return n is JsonValue v && v.TryGetValue<string>(out var s) && s is not null ? s : "";
        }
        catch
        {
            return "";
        }
    }

    private static bool TryLong(JsonNode? n, out long value)
    {
        value = 0;
        try
        {
            return n is JsonValue v && v.TryGetValue(out value);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryInt(JsonNode? n, out int value)
    {
        value = 0;
        try
        {
            return n is JsonValue v && v.TryGetValue(out value);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// The counter behind a signature's seq, one per counter name, kept in a
/// JSON file on this machine.
/// </summary>
public sealed class ControlSequence
{
    public const string FileName = "control-seq.json";

    private readonly string _file;
    /// <summary>
    /// Serializes the read-increment-write steps of Next on this instance.
    /// </summary>
    private readonly object _lock = new();

    public ControlSequence(string file) => _file = file;

    public string File => _file;

    /// <summary>
    /// Returns null on any failure instead of throwing. An unreadable file or a negative counter
    /// gives null and nothing is written.
    /// </summary>
    public long? Next(string counter)
    {
        lock (_lock)
        {
            try
            {
                JsonObject root;
                if (System.IO.File.Exists(_file))
                {
                    if (JsonNode.Parse(System.IO.File.ReadAllText(_file)) is not JsonObject o)
                        return null;
                    root = o;
                }
                else
                {
                    root = new JsonObject();
                }

                // A missing counter starts from 0, so its first value is 1; {"access":4} gives 5
                // for "access".
                long current = 0;
                if (root[counter] is JsonValue old)
                {
                    if (!old.TryGetValue<long>(out current) || current < 0)
                        return null;
                }

                // Checked, so going past long.MaxValue throws and ends as null.
                var next = checked(current + 1);
                root[counter] = next;

                var folder = Path.GetDirectoryName(_file);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // The JSON is written to a temporary file and then moved over the real one, so the
                // file is replaced in one step.
                var tmp = _file + ".tmp";
                System.IO.File.WriteAllText(
                    tmp, root.ToJsonString(), new System.Text.UTF8Encoding(false));
                System.IO.File.Move(tmp, _file, overwrite: true);
                return next;
            }
            catch
            {
                return null;
            }
        }
    }
}
