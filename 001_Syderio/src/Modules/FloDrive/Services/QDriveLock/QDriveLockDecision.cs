using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Modules.FloSync.QDriveLock;

namespace Syderio.Modules.FloDrive.Services.QDriveLock;

/// <summary>The outcome of a lock evaluation: the verdict, how long it holds, and why.</summary>
public sealed record QDriveLockEvaluation(
    QDriveLockVerdict       Verdict,
    DateTime?               AllowedUntilUtc,
    string                  Reason)
{
    /// <summary>
    /// Disabled may unlock too, because a switched-off lock puts no limit on access.
    /// </summary>
    public bool MayUnlock =>
        Verdict is QDriveLockVerdict.Allowed or QDriveLockVerdict.Disabled;
    /// <summary>
    /// Only an unenrolled computer or a switched-off lock escape enforcement; every other verdict,
    /// including NoLeaseYet, is enforced.
    /// </summary>
    public bool Enforced =>
        Verdict is not (QDriveLockVerdict.NotEnrolled or QDriveLockVerdict.Disabled);
}

/// <summary>What typing a code accomplished.</summary>
public sealed record QDriveCodeRedemption(
    bool      Ok,
    string    Reason,
    DateTime? NewAllowanceUntilUtc);

/// <summary>
/// The rules that decide, kept free of files and networks so they can be tested.
///
/// <para>Lease numbers keep climbing: <see cref="TryAcceptLease"/> refuses a
/// lower number than the last one seen, and two different leases with the same
/// number, so an old lease cannot be dressed up to look new.</para>
/// </summary>
public static class QDriveLockDecision
{
    /// <summary>How many wrong codes within one hour block further code entry.</summary>
    public const int MaxFailedCodesPerHour = 5;

    /// <summary>
    /// The whole answer to “does this computer get to use the data block right now?”.
    /// One question, one answer, with the reason kept for the screen and the log.
    /// </summary>
    public static QDriveLockEvaluation Evaluate(QDriveLockFacts f)
    {
        if (!f.Enrolled)
            return new(QDriveLockVerdict.NotEnrolled, null, "this computer is not enrolled");

        if (f.Lease is null)
            return new(QDriveLockVerdict.NoLeaseYet, null, "no permission from the server yet");

        // Checked before the lock-enabled flag, so a revoked computer stays locked even if the
        // lease also switches the lock off.
        if (f.Lease.Revoked)
            return new(QDriveLockVerdict.Revoked, f.NowUtc, "the owner removed this computer");

        if (!f.Lease.LockEnabled)
        {
            // Switched off -- but only while the key part is still here. With the
            // server share gone an off lock would still be unreadable. Say so now.
            if (!f.HasServerShare)
                return new(
                    QDriveLockVerdict.ShareMissing,
                    null,
                    "the lock is off but the server share is missing; use the recovery key");
            // DateTime.MaxValue marks an allowance with no end date while the lock is off.
            return new(QDriveLockVerdict.Disabled, DateTime.MaxValue,
                "the lock is switched off for this computer");
        }

        // Time went backwards: stay locked until the clock is put right or a
        // newer lease raises the recorded time.
        if (f.HighWaterUtc is { } hw
            && f.NowUtc < hw - QDriveLockProtocol.RollbackTolerance)
            return new(
                QDriveLockVerdict.ClockWentBack,
                null,
                "the computer clock is behind the last time Syderio saw; connect to renew");

        // Without the server's half of the key the data stays unreadable.
        if (!f.HasServerShare)
            return new(
                QDriveLockVerdict.ShareMissing,
                null,
                "the server share is missing; connect to renew or use the recovery key");

        // What counts is the later of the two dates: the duration on the server
        // and a code that somebody typed.
        var until = f.Lease.ExpiresUtc;
        // A typed code only matters when it reaches past the lease; a code allowance that ends
        // earlier than the lease never shortens it.
        if (f.CodeAllowanceUntilUtc is { } code && code > until)
            until = code;

        // The verdict still carries the end date so the screen can show when permission ran out;
        // reaching the deadline exactly already counts as expired.
        if (f.NowUtc >= until)
            return new(QDriveLockVerdict.Expired, until,
                "the permission ran out; connect to the company or ask the owner for a code");

        // Without a signed-in person running Syderio the data block stays closed.
        if (!f.SyderioInteractive)
            return new(QDriveLockVerdict.NoSyderioSession, until,
                "Syderio is not running for a signed-in person");

        // The end date is shown in UTC with minute precision, matching what is stored.
        return new(QDriveLockVerdict.Allowed, until,
            "allowed until " + until.ToString("yyyy-MM-dd HH:mm") + " UTC");
    }

    /// <summary>
    /// May this candidate lease replace what is stored? It is rejected if it was
    /// issued in the future, if its serial is lower than the stored one, or if it
    /// has the stored serial but a different issue time.
    /// </summary>
    public static bool TryAcceptLease(QDriveLease current, QDriveLease candidate,
                                      DateTime nowUtc, out string reason)
    {
        // Checked first, so a far-future lease is refused even when there is nothing stored to
        // compare against.
        if (candidate.IssuedUtc > nowUtc + QDriveLockProtocol.FutureTolerance)
        {
            reason = "lease issued in the future";
            return false;
        }
        if (current is not null && candidate.Serial < current.Serial)
        {
            reason = "lease serial went down";
            return false;
        }
        // Same serial and same issue time counts as the stored lease arriving again and is
        // accepted, so a repeat delivery is harmless.
        if (current is not null && candidate.Serial == current.Serial
            && candidate.IssuedUtc != current.IssuedUtc)
        {
            reason = "two different leases with one serial";
            return false;
        }
        reason = "accepted";
        return true;
    }

    /// <summary>
    /// The clock only ever moves forward in what we record. The stored value is
    /// never lowered: if the clock is wrong for a while, <see cref="Evaluate"/>
    /// stays locked until it is corrected or a lease arrives that was issued
    /// after that point. A lease dated too far in the future is ignored.
    /// </summary>
    public static DateTime RaiseHighWater(
        DateTime? highWaterUtc, DateTime nowUtc, QDriveLease lease)
    {
        // With nothing stored yet the current time becomes the first recorded mark.
        var hw = highWaterUtc ?? DateTime.MinValue;
        // Only ever raised: a clock set backwards leaves the stored mark where it was.
        if (nowUtc > hw) hw = nowUtc;
        if (lease is not null
            && lease.IssuedUtc > hw
            && lease.IssuedUtc <= nowUtc + QDriveLockProtocol.FutureTolerance)
            hw = lease.IssuedUtc;
        // Utc, never Unspecified or Local: the value goes into a JSON string with
        // a trailing 'Z', and a system-zone conversion would move the deadline.
        return DateTime.SpecifyKind(hw, DateTimeKind.Utc);
    }

    /// <summary>
    /// Code entry is blocked once the failed attempts within the last hour reach
    /// <see cref="MaxFailedCodesPerHour"/>.
    /// </summary>
    public static bool CodeEntryBlocked(
        IEnumerable<DateTime> failedAttemptsUtc, DateTime nowUtc)
        => failedAttemptsUtc.Count(
            t => t > nowUtc - TimeSpan.FromHours(1)
                 && t <= nowUtc + TimeSpan.FromMinutes(1))
           >= MaxFailedCodesPerHour;

    /// <summary>
    /// Checks run cheapest-refusal first: removal, reuse, then the code's date window; only then is
    /// a new allowance end worked out from now plus the code's days.
    /// </summary>
    public static QDriveCodeRedemption Redeem(
        QDriveUnlockCodeInfo code,
        IReadOnlyCollection<int> usedCodeNumbers,
        DateTime? currentAllowanceUtc,
        bool revoked,
        DateTime nowUtc)
    {
        if (revoked)
            return new(false, "this computer was removed; codes no longer work", null);

        // A code number may be redeemed once; the caller must record it in the used set after a
        // successful redemption or the same code could be typed again.
        if (usedCodeNumbers.Contains(code.CodeNumber))
            return new(false, "this code was already used", null);

        // A code is refused more than a day ahead of its date and more than
        // eight days after it was issued.
        var issuedUtc = code.IssuedUtc;
        // Up to one day ahead is tolerated, allowing for a clock that is slightly behind the
        // issuer's.
        if (issuedUtc > nowUtc + TimeSpan.FromDays(1))
            return new(false, "this code is dated in the future", null);
        // Compares the gap from issue time to now, so a code issued eight days and one minute ago
        // is refused while one issued exactly eight days ago is still accepted.
        if (nowUtc - issuedUtc > TimeSpan.FromDays(8))
            return new(false, "this code is too old; ask for a new one", null);

        var newUntil = nowUtc.AddDays(code.Days);
        // An earlier code that reaches further wins: a 1-day code typed while a 5-day allowance is
        // running keeps the 5-day end, so typing a short code can never cut time off.
        if (currentAllowanceUtc is { } cur && cur > newUntil) newUntil = cur;  // never shorten
        return new(true, "code accepted",
            DateTime.SpecifyKind(newUntil, DateTimeKind.Utc));
    }

    /// <summary>
    /// May encryption start? Only when the drive is not yet encrypted, BitLocker
    /// is available, the lease allows locking, is not revoked and still in force,
    /// and the lease confirms escrow of this recovery hash.
    /// </summary>
    public static bool CanStartEncryption(
        QDriveLease lease, string? recoveryHash, bool alreadyEncrypted,
        bool bitLockerAvailable, DateTime nowUtc)
        => !alreadyEncrypted
           && bitLockerAvailable
           && lease is not null
           && lease.LockEnabled
           && !lease.Revoked
           && nowUtc < lease.ExpiresUtc
           && !string.IsNullOrEmpty(recoveryHash)
           && string.Equals(lease.EscrowConfirmed, recoveryHash,
                            StringComparison.OrdinalIgnoreCase);
}
