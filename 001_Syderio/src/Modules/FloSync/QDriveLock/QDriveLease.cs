/*
 * Defines a device lease and turns it into a JSON payload that is signed with RSA-PSS and SHA-256.
 * The payload is then wrapped in JSON along with its signature and a fingerprint of the signer's
 * public key. Verify does the same steps in reverse. It checks the size, the fingerprint, the key
 * strength and the signature, and only then parses the payload bytes that were signed. The lease
 * is accepted only if it belongs to the expected device. Every failure returns null and never
 * throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.QDriveLock;

public sealed record QDriveLease(
    string Tenant,
    string Device,
    string Machine,
    long Serial,
    DateTime IssuedUtc,
    DateTime ExpiresUtc,
    bool LockEnabled,
    bool Revoked,
    string EscrowConfirmed,
    string ServerShareEnvelope)
{
    public byte[] ToPayloadBytes()
    {
        var json = new JsonObject
        {
            ["v"] = 1, ["tenant"] = Tenant, ["device"] = Device, ["machine"] = Machine,
            ["serial"] = Serial, ["issuedUtc"] = QDriveLockProtocol.Iso(IssuedUtc),
            ["expiresUtc"] = QDriveLockProtocol.Iso(ExpiresUtc),
            ["lockEnabled"] = LockEnabled, ["revoked"] = Revoked,
            ["escrowConfirmed"] = EscrowConfirmed, ["serverShare"] = ServerShareEnvelope,
        };
        // These exact bytes are what gets signed. Verify parses the received bytes and never
        // re-serializes them, so JSON key order does not have to be reproduced.
        return Encoding.UTF8.GetBytes(json.ToJsonString());
    }

    /// <summary>Parses the canonical lease payload; returns null when it is malformed.</summary>
    public static QDriveLease? FromPayloadBytes(byte[] payload)
    {
        try
        {
            if (JsonNode.Parse(Encoding.UTF8.GetString(payload)) is not JsonObject obj) return null;
            // Only version 1 is accepted. A missing field, a non-integer or any other number
            // rejects the whole payload.
            if (obj["v"] is not JsonValue v || !v.TryGetValue<int>(out var version) || version != 1) return null;
            var device = QDriveLockProtocol.NormalizeDeviceId(QDriveLockProtocol.Text(obj["device"]));
            if (device.Length == 0) return null;
            if (obj["serial"] is not JsonValue sv || !sv.TryGetValue<long>(out var serial) || serial < 0) return null;
            // Expiry equal to issuance is allowed. Build relies on this when it issues an
            // already-expired lease for a removed linked device.
            if (!QDriveLockProtocol.TryUtc(obj["issuedUtc"], out var issued)
                || !QDriveLockProtocol.TryUtc(obj["expiresUtc"], out var expires)
                || expires < issued) return null;
            // A missing or non-boolean lockEnabled becomes false.
            var lockEnabled = obj["lockEnabled"] is JsonValue b && b.TryGetValue<bool>(out var lv) && lv;
            // A missing or non-boolean revoked field becomes true, so a malformed flag counts as
            // revoked.
            var revoked = !(obj["revoked"] is JsonValue rv && rv.TryGetValue<bool>(out var rvv)) || rvv;
            return new QDriveLease(
                QDriveLockProtocol.Text(obj["tenant"]), device, QDriveLockProtocol.Text(obj["machine"]),
                serial, issued, expires, lockEnabled, revoked,
                QDriveLockProtocol.Text(obj["escrowConfirmed"]), QDriveLockProtocol.Text(obj["serverShare"]));
        }
        catch { return null; }
    }
}

public static class QDriveLeaseCodec
{
    /// <summary>Server side: sign the payload with the QDrive signing key (RSA-PSS, SHA-256).</summary>
    public static string Sign(QDriveLease lease, RSA serverPrivateKey, string serverPublicKeyBase64)
    {
        var payload = lease.ToPayloadBytes();
        // The signature covers the raw payload bytes, not the base64 text.
        var signature = serverPrivateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        var json = new JsonObject
        {
            ["payload"] = Convert.ToBase64String(payload),
            ["sig"] = Convert.ToBase64String(signature),
            ["kfp"] = QDriveEnvelope.Fingerprint(serverPublicKeyBase64),
        };
        return json.ToJsonString();
    }

    /// <summary>Client side: verify with the pinned server RSA key.
    /// Keys below 3072 bits are refused; tampering = rejected.</summary>
    public static QDriveLease? Verify(string signedLeaseJson, string pinnedServerPublicKeyBase64,
        string expectedDevice)
    {
        try
        {
            // Input longer than 65,536 characters is refused before any JSON parsing happens.
            if (string.IsNullOrWhiteSpace(signedLeaseJson) || signedLeaseJson.Length > 64 * 1024) return null;
            if (JsonNode.Parse(signedLeaseJson) is not JsonObject obj) return null;
            // Kid fingerprint must match the key this build trusts (detects wrong/old keys).
            if (QDriveLockProtocol.Text(obj["kfp"]) != QDriveEnvelope.Fingerprint(pinnedServerPublicKeyBase64))
                return null;
            // Missing fields become text that fails base64 decoding. The resulting exception is
            // caught below and turned into null.
            var payload = Convert.FromBase64String(QDriveLockProtocol.Text(obj["payload"]));
            var signature = Convert.FromBase64String(QDriveLockProtocol.Text(obj["sig"]));
            var rsa = RSA.Create();
            try
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pinnedServerPublicKeyBase64), out _);
                // Keys under 3072 bits are refused before the signature is checked. A 2048-bit key
                // fails here even if its signature is valid.
                if (rsa.KeySize < 3072) return null;
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    return null;
                // The payload is parsed only after its signature has been verified.
                var lease = QDriveLease.FromPayloadBytes(payload);
                if (lease is null) return null;
                // Device binding: a signed lease for device B is useless on device A.
                var expected = QDriveLockProtocol.NormalizeDeviceId(expectedDevice);
                // An empty or whitespace expected device normalizes to empty, which rejects every
                // lease.
                return expected.Length > 0 && string.Equals(lease.Device, expected, StringComparison.Ordinal)
                    ? lease : null;
            }
            finally { rsa.Dispose(); }
        }
        catch { return null; }
    }
}
