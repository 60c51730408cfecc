namespace Syderio.Modules.FloSync.QDriveLock;

public sealed record QDriveLockPolicy(
    string Device,
    bool LockEnabled,
    int RenewDays,
    DateTime? NoCheckUntilUtc);

public sealed record QDriveEscrowRecord(
    string Device,
    string Machine,
    string RecoveryPassword,
    byte[] ServerShare,
    byte[] CodeKey,
    string DeviceLockPublicKey,
    IReadOnlyList<string> LinkedFloSyncDeviceIds);

/// <summary>
/// Pure decision helpers for issuing leases and unlock codes. Everything here is
/// deterministic and therefore unit-testable.
/// </summary>
public static class QDriveLeaseIssuer
{
    /// <summary>
    /// Zero or negative means the 14-day default; larger values are capped at 90, e.g. 120 becomes
    /// 90 and 30 stays 30.
    /// </summary>
    public static int EffectiveRenewDays(int renewDays) =>
        renewDays <= 0 ? 14 : Math.Min(renewDays, 90);

    /// <summary>
    /// Builds the lease to be signed and delivered on the heartbeat. The server share is
    /// withheld when it was not requested or when a linked device has been removed.
    /// </summary>
    public static QDriveLease Build(
        string tenant,
        QDriveEscrowRecord escrow,
        QDriveLockPolicy? policy,
        IReadOnlyCollection<string> removedFloSyncDeviceIds,
        long serial,
        DateTime nowUtc,
        bool includeServerShare)
    {
        // Normalizes the clock to UTC so the issued and expiry times serialize consistently.
        nowUtc = DateTime.SpecifyKind(nowUtc.ToUniversalTime(), DateTimeKind.Utc);
        // Removed ids are trimmed and upper-cased with null treated as empty, matching how linked
        // ids are compared below.
        var removed = new HashSet<string>(removedFloSyncDeviceIds.Select(
            x => (x ?? "").Trim().ToUpperInvariant()), StringComparer.Ordinal);

        // The current linked-device list is re-checked at issuance; a removed FLOSYNC
        // device can never obtain the server-side share.
        var hasRemovedLink = escrow.LinkedFloSyncDeviceIds.Any(id => removed.Contains((id ?? "").Trim().ToUpperInvariant()));

        var lockEnabled = policy?.LockEnabled ?? false;
        var days = EffectiveRenewDays(policy?.RenewDays ?? 0);
        var expires = nowUtc.AddDays(days);
        // Example: 14 renew days with a grace date 400 days out gives expiry now+365; a grace date
        // 5 days out leaves now+14.
        if (policy?.NoCheckUntilUtc is { } noCheckUntil)
        {
            // Grace window can extend the lease, but is itself capped at one year so checks
            // can't be disabled forever.
            var cap = nowUtc.AddDays(365);
            var until = noCheckUntil.ToUniversalTime();
            if (until > cap) until = cap;
            if (until > expires) expires = until;
        }
        // Revocation overrides any renew period or grace window, so issued equals expiry.
        if (hasRemovedLink) expires = nowUtc; // explicit revocation: deliver an already-expired lease

        // A removed link suppresses the share even when it was requested.
        var deliverShare = !hasRemovedLink && includeServerShare;
        var serverShareEnvelope = deliverShare
            ? QDriveEnvelope.Seal(escrow.ServerShare, escrow.DeviceLockPublicKey,
                "syderio-qdrive-servershare-v1", escrow.Device)
            : "";

        return new QDriveLease(
            Tenant: tenant,
            Device: escrow.Device,
            Machine: escrow.Machine,
            Serial: serial,
            IssuedUtc: nowUtc,
            ExpiresUtc: expires,
            LockEnabled: lockEnabled,
            Revoked: hasRemovedLink,
            EscrowConfirmed: QDriveRecoveryPassword.EscrowHash(escrow.RecoveryPassword),
            ServerShareEnvelope: serverShareEnvelope);
    }

    /// <summary>Creates an unlock code for the escrowed device.</summary>
    public static string IssueCode(QDriveEscrowRecord escrow, int codeNumber, int days, DateTime nowUtc) =>
        QDriveUnlockCode.Create(escrow.CodeKey, escrow.Device,
            new QDriveUnlockCodeInfo(codeNumber, days, QDriveUnlockCode.DayIndex(nowUtc)));
}
