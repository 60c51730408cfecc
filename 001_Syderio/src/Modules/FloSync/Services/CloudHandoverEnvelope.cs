using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The outcome of opening a handover file.</summary>
public sealed record HandoverOpenResult(
    bool Ok, HandoverMeta Meta, HandoverPayload Payload, string Error);

/// <summary>
/// The handover file: the sign-in, wrapped so only one computer can take it.
///
/// The sign-in is encrypted with AES-GCM under a fresh key, and that key is
/// wrapped with the receiving computer's RSA public key (OAEP with SHA-256).
/// The readable part of the file names the handover, the target computer and
/// the fingerprint of its key, the sender and the time. All of these are bound
/// to the encryption, so if any one of them is changed on its own, unwrapping
/// no longer works.
/// </summary>
public static class CloudHandoverEnvelope
{
    /// <summary>
    /// Written into every file and into the bound data; Open reads only files whose format and
    /// version match these exactly.
    /// </summary>
    public const string Format = "flosync-handover";
    public const int Version = 1;

    /// <summary>A new, random id for a handover.</summary>
    public static string NewHandoverId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// What the sign-in is bound to: from whom it is, for whom, for what. Anything
    /// that might have been changed is enough for unwrapping to stop working.
    /// </summary>
    private static string Aad(HandoverMeta m)
    {
        // Field order matters: Seal and Open must build this string the same way, or a file that
        // was never changed will not unwrap.
        const string S = "|";
        // The device ids are upper-cased and the time is written as UTC "o" text so that both
        // sides give the same bytes for the same handover.
        return string.Join(S, Format, Version,
            CloudProviderInfo.Key(m.Provider), m.HandoverId,
            m.TargetDeviceId.ToUpperInvariant(), m.TargetFingerprint,
            m.FromDeviceId.ToUpperInvariant(), m.FromName,
            m.CreatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>Lay the sign-in inside for the computer that the public key belongs to.</summary>
    public static string Seal(HandoverPayload payload, HandoverMeta meta,
                              string recipientPublicKeyBase64)
    {
        // Checked before any encryption so that a wrong key or fingerprint throws here and no file
        // is produced.
        if (!DeviceKeys.IsValidPublicKey(recipientPublicKeyBase64))
            throw new ArgumentException("not a valid public key");
        // The fingerprint stored in the file must be the one of the key the content key is wrapped
        // for; Open compares it against this computer's own key.
        if (!string.Equals(DeviceKeys.Fingerprint(recipientPublicKeyBase64),
                meta.TargetFingerprint, StringComparison.Ordinal))
            throw new ArgumentException("the fingerprint does not match the public key");

        var inner = new JsonObject
        {
            ["token"] = payload.Token,
            ["driveId"] = payload.Drive?.DriveId,
            ["driveType"] = payload.Drive?.DriveType,
            ["companyId"] = payload.CompanyId,
        };
        // Payload JSON is built in memory only; it is cleared in the finally block once it is
        // encrypted.
        var plain = Encoding.UTF8.GetBytes(inner.ToJsonString());

        // One fresh 32-byte AES-256 key and 12-byte nonce for each file, so a nonce is never
        // reused under a key.
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        try
        {
            byte[] wrapped;
            // The bound data is passed as associated data: it is not encrypted, but a change to
            // any field of it makes the tag check in Open fail.
            using (var aes = new AesGcm(key, 16))
                aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(Aad(meta)));

            using (var pub = RSA.Create())
            {
                pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientPublicKeyBase64), out _);
                // Only the 32-byte AES key goes through RSA; the payload itself can be any length.
                wrapped = pub.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
            }

            var file = new JsonObject
            {
                ["format"] = Format,
                ["version"] = Version,
                ["provider"] = CloudProviderInfo.Key(meta.Provider),
                ["handoverId"] = meta.HandoverId,
                ["targetDeviceId"] = meta.TargetDeviceId.ToUpperInvariant(),
                ["targetFingerprint"] = meta.TargetFingerprint,
                ["fromDeviceId"] = meta.FromDeviceId.ToUpperInvariant(),
                ["fromName"] = meta.FromName,
                ["createdUtc"] = meta.CreatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                ["wrappedKey"] = Convert.ToBase64String(wrapped),
                ["nonce"] = Convert.ToBase64String(nonce),
                ["tag"] = Convert.ToBase64String(tag),
                ["ciphertext"] = Convert.ToBase64String(cipher),
            };
            // The readable fields are written from the same meta that was bound, in the same
            // normalized form that ParseMeta reads back.
            return file.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        finally
        {
            // Cleared on both success and exception; the nonce, tag and cipher are public and are
            // not cleared.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// The readable part of the file: who it is for and who sent it, in order to
    /// name a handover that does not match at all clearly.
    /// </summary>
    public static HandoverMeta? ParseMeta(string json)
    {
        try
        {
            // Returns null rather than throwing for any input that is not a JSON object, including
            // null input.
            if (JsonNode.Parse(json ?? "") is not JsonObject o) return null;
            if (o["format"]?.GetValue<string>() != Format || o["version"]?.GetValue<int>() != Version) return null;

            var provider = CloudProviderInfo.FromKey(o["provider"]?.GetValue<string>());
            var handoverId = o["handoverId"]?.GetValue<string>();
            var targetId = o["targetDeviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var fingerprint = o["targetFingerprint"]?.GetValue<string>();
            var fromId = o["fromDeviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var fromName = o["fromName"]?.GetValue<string>() ?? "";

            // The length limits keep oversized values in a file from being taken into the meta.
            if (provider == null || string.IsNullOrEmpty(handoverId) || handoverId.Length > 64
                || fingerprint == null || fingerprint.Length > 32)
                return null;
            if (!FloSyncRegistry.IsValidDeviceId(targetId) || !FloSyncRegistry.IsValidDeviceId(fromId))
                return null;

            // A time without an offset is taken as UTC, so the rebuilt bound data matches the
            // sender's string.
            if (!DateTime.TryParse(o["createdUtc"]?.GetValue<string>(), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created))
                return null;

            return new HandoverMeta(provider.Value, handoverId, targetId!, fingerprint, fromId!, fromName,
                DateTime.SpecifyKind(created, DateTimeKind.Utc));
        }
        catch
        {
            // A wrong JSON value type makes GetValue throw; that case also ends here as "not
            // readable".
            return null;
        }
    }

    /// <summary>
    /// Open the handover with the key of this computer. If it was made for
    /// another computer, or if the file has been changed, it is not read and
    /// says why.
    /// </summary>
    public static HandoverOpenResult Open(string json, RSA privateKey, string myDeviceId)
    {
        var meta = ParseMeta(json);
        if (meta == null)
            return new HandoverOpenResult(false, null!, null!, "the handover file is not readable");

        // Compared without regard to case, because ParseMeta has already upper-cased the stored
        // id.
        if (!string.Equals(meta.TargetDeviceId, myDeviceId, StringComparison.OrdinalIgnoreCase))
            return new HandoverOpenResult(false, meta, null!, "the handover is addressed to another computer");

        // The computer's key must be the one the handover was made for.
        try
        {
            // Checked before decryption so that a file made for a replaced key gives a clear
            // message instead of a decryption failure.
            var fp = DeviceKeys.Fingerprint(Convert.ToBase64String(privateKey.ExportSubjectPublicKeyInfo()));
            if (!string.Equals(fp, meta.TargetFingerprint, StringComparison.Ordinal))
                return new HandoverOpenResult(false, meta, null!,
                    "the handover was made for an older key of this computer");
        }
        catch (Exception ex)
        {
            return new HandoverOpenResult(false, meta, null!, "this computer's key could not be read: " + ex.Message);
        }

        byte[] key;
        try
        {
            var file = (JsonObject)JsonNode.Parse(json)!;
            var wrapped = Convert.FromBase64String(file["wrappedKey"]!.GetValue<string>());
            // OAEP with SHA-256, matching Seal; a wrong key or a changed wrapped key throws here.
            key = privateKey.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
        }
        catch (Exception)
        {
            return new HandoverOpenResult(false, meta, null!, "the handover could not be decrypted on this computer");
        }

        try
        {
            var file = (JsonObject)JsonNode.Parse(json)!;
            var nonce = Convert.FromBase64String(file["nonce"]!.GetValue<string>());
            var tag = Convert.FromBase64String(file["tag"]!.GetValue<string>());
            var cipher = Convert.FromBase64String(file["ciphertext"]!.GetValue<string>());
            // The key size is checked here rather than after Decrypt because RSA gives back
            // whatever was wrapped.
            if (key.Length != 32 || nonce.Length != 12 || tag.Length != 16)
                throw new CryptographicException("bad sizes");

            var plain = new byte[cipher.Length];
            try
            {
                using (var aes = new AesGcm(key, 16))
                    aes.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(Aad(meta)));

                var inner = JsonNode.Parse(Encoding.UTF8.GetString(plain)) as JsonObject;
                var token = inner?["token"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(token))
                    return new HandoverOpenResult(false, meta, null!, "the handover holds no sign-in");
                var driveId = inner!["driveId"]?.GetValue<string>();
                var driveType = inner["driveType"]?.GetValue<string>();
                // The drive is kept only when both its id and its type are present.
                var drive = string.IsNullOrEmpty(driveId) || string.IsNullOrEmpty(driveType)
                    ? null : new CloudDriveInfo(driveId, driveType);
                return new HandoverOpenResult(true, meta,
                    new HandoverPayload(token, drive, inner["companyId"]?.GetValue<string>()), null!);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (Exception)
        {
            return new HandoverOpenResult(false, meta, null!,
                "the handover was damaged or changed and cannot be trusted");
        }
        finally
        {
            // Runs on every path once the key has been unwrapped, including the early return when
            // there is no token.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Open with this computer's own key. The result says why it does not open.</summary>
    public static HandoverOpenResult Open(string json, DeviceKeyStore keys, string myDeviceId)
    {
        try
        {
            using var key = keys.LoadPrivateKey();
            return Open(json, key, myDeviceId);
        }
        catch (Exception ex)
        {
            // Meta may be null here when the file itself is unreadable.
            return new HandoverOpenResult(false, ParseMeta(json)!, null!,
                "this computer's key could not be read: " + ex.Message);
        }
    }
}
