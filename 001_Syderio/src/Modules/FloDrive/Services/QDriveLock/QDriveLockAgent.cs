/*
 * Runs one pass of the per-machine Q: lock. RunOnce loads the protected state, merges what the
 * desktop app requested, and decides whether to unlock Q:, lock it or leave it alone. With no
 * state file it enrols instead: it creates a device key pair, a local share, a server share and a
 * code key, seals them through the sealer, and escrows the recovery password, server share and
 * code key to a pinned company key. WithUnlockPassword derives Q:'s unlock password from the local
 * and server shares together, so dropping the sealed server share on revocation stops unlocking
 * until a newly accepted lease brings it back. A full pass ends by saving the state and writing an
 * allowance and a status file.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Syderio.Modules.FloSync.QDriveLock;

namespace Syderio.Modules.FloDrive.Services.QDriveLock
{
    /// <summary>
    /// One pass of the machine-side Q: drive lock: enrols the computer, takes the requests the
    /// desktop app left behind, and opens or closes Q: according to the server's permission.
    /// </summary>
    public sealed class QDriveLockAgent
    {
        /// <summary>
        /// Added to the pass time to give the next-check time in every allowance this class writes,
        /// so a pass at 10:00 asks for another by 10:15.
        /// </summary>
        public static readonly TimeSpan AgentRecheck = TimeSpan.FromMinutes(15);

        private readonly bool _fleetEnabled;
        private readonly QDriveLockStore _store;
        private readonly IQDriveSecretSealer _sealer;
        private readonly IQDriveLockMachine _machine;
        /// <summary>
        /// Injectable clock; RunOnce treats whatever it returns as UTC.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Fingerprints an enrolment server key must match, compared case-insensitively; defaults
        /// to the QDriveLockSwitch list.
        /// </summary>
        private readonly string[] _pinnedServerFingerprints;

        public QDriveLockAgent(
            bool fleetEnabled,
            QDriveLockStore store,
            IQDriveSecretSealer sealer,
            IQDriveLockMachine machine,
            Func<DateTime> utcNow = null,
            string[] pinnedServerFingerprints = null)
        {
            _pinnedServerFingerprints = pinnedServerFingerprints ?? QDriveLockSwitch.PinnedServerKeyFingerprints;
            _fleetEnabled = fleetEnabled;
            _store = store;
            _sealer = sealer;
            _machine = machine;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// The early returns for a switched-off fleet, the server machine, a damaged state and
        /// enrolment all skip the lease, code and encryption steps below.
        /// </summary>
        public QDriveLockStatus RunOnce()
        {
            // SpecifyKind only relabels the value as UTC; it does not convert a local time.
            DateTime now = DateTime.SpecifyKind(_utcNow(), DateTimeKind.Utc);

            // Returned without writing to the store, unlike the later early exits, which go
            // through Report.
            if (!_fleetEnabled)
                return new QDriveLockStatus("off", "The Q: drive lock is switched off in this version.", "", "", false, null, now);

            if (_machine.IsServer())
                return Report(new QDriveLockStatus("server", "This is the FloDrive server; its Q: is never locked.", "", "", false, null, now), false);

            // Only the request part of the tuple is used; it may be null, hence the
            // null-conditional reads below.
            QDriveLockRequest request = _store.TakeRequests().Item1;
            QDriveLockState state = _store.LoadState();
            if (state == null)
            {
                // A state file that exists but loads as null is not re-enrolled, because Enrol
                // would save a fresh state with new shares over it.
                if (_store.StateFileExists)
                {
                    return Report(new QDriveLockStatus("damaged",
                        "The protected lock state could not be read; the owner's recovery key opens Q:.",
                        "", _sealer.Kind, false, null, now), false);
                }
                return Enrol(request, now);
            }

            // Existing IDs keep their place ahead of new ones, and the list is capped at 16, so
            // with 16 already linked no new ID gets in.
            if (request != null && request.FloSyncIds.Count > 0)
            {
                state.LinkedFloSyncIds = state.LinkedFloSyncIds
                    .Union(request.FloSyncIds)
                    .Distinct(StringComparer.Ordinal)
                    .Take(16)
                    .ToList();
            }

            // Null when no lease has been stored yet.
            QDriveLease lease = Verify(state, state.LeaseJson);
            // The high-water mark is raised with the current time even when no new lease arrives.
            state.HighWaterUtc = QDriveLockDecision.RaiseHighWater(state.HighWaterUtc, now, null);

            string notes = "";
            string signedLease = request?.SignedLease;
            if (signedLease != null)
            {
                QDriveLease offered = Verify(state, signedLease);
                // A null result from Verify means the lease did not check out against the enrolled
                // server key and device.
                if (offered == null)
                {
                    notes = "A permission that was not signed by the company server was ignored. ";
                }
                else if (QDriveLockDecision.TryAcceptLease(lease, offered, now, out string why))
                {
                    lease = offered;
                    state.LeaseJson = signedLease;
                    state.HighWaterUtc = QDriveLockDecision.RaiseHighWater(state.HighWaterUtc, now, offered);
                    RestoreServerShare(state, offered);
                }
                else
                {
                    notes = "A permission was ignored (" + why + "). ";
                }
            }

            // Recorded once, because RevokedUtc stays set. Dropping the sealed shares makes
            // WithUnlockPassword fail with code 50 and RedeemCode refuse codes.
            if (lease != null && lease.Revoked && !state.RevokedUtc.HasValue)
            {
                state.RevokedUtc = now;
                state.SealedServerShare = null;
                state.SealedCodeKey = null;
                notes += "The owner removed this computer; Q: is locked for good. ";
            }

            // Runs after the revocation step, so a code sent in the same pass as a revoking lease
            // finds the code key already gone.
            string code = request?.Code;
            if (code != null)
                notes += RedeemCode(state, lease, code, now);

            // Attempted only while the recovery password is still sealed; EncryptNow clears it on
            // success, so passes keep trying until one attempt works.
            if (!state.Encrypted
                && state.SealedRecoveryPassword != null
                && QDriveLockDecision.CanStartEncryption(lease, state.RecoveryHash, state.Encrypted, true, now))
            {
                QDriveProbeResult probe = _machine.Probe();
                if (probe.Available)
                    notes += EncryptNow(state);
                else
                    notes = notes + "Q: lock is not available here: " + probe.Reason + ". ";
            }

            // Saved before any machine unlock or lock, so lease, code and encryption changes
            // persist even if those calls fail.
            _store.SaveState(state);

            // Enrolled is passed as true, since an unenrolled machine has already returned through
            // Enrol.
            QDriveLockEvaluation evaluation = QDriveLockDecision.Evaluate(new QDriveLockFacts(
                true,
                lease,
                state.SealedServerShare != null,
                state.CodeAllowanceUntilUtc,
                state.HighWaterUtc,
                now,
                _machine.IsInstalledSyderioInteractive()));

            // Verdicts that neither allow unlocking nor say Revoked leave Q: as it is.
            if (state.Encrypted && evaluation.MayUnlock)
            {
                QDriveOpResult result = WithUnlockPassword(state, pw => _machine.Unlock(pw));
                if (!result.Ok)
                    notes = notes + "Q: could not be opened (" + result.ExitCode + "). ";
            }
            else if (state.Encrypted && evaluation.Verdict == QDriveLockVerdict.Revoked)
            {
                _machine.Lock(false);
            }

            // An unencrypted drive is never reported as enforced, whatever the evaluation says.
            bool enforced = state.Encrypted && evaluation.Enforced;
            // When unlocking is refused, the allowance carries no end time, except with no
            // interactive Syderio session, where the evaluated end time is still passed on.
            DateTime? allowedUntil = !evaluation.MayUnlock && evaluation.Verdict != QDriveLockVerdict.NoSyderioSession
                ? null
                : evaluation.AllowedUntilUtc;

            // When nothing is enforced, an open allowance is written with DateTime.MaxValue as its
            // end.
            if (enforced)
                _store.WriteAllowance(true, allowedUntil, now + AgentRecheck);
            else
                _store.WriteAllowance(false, DateTime.MaxValue, now + AgentRecheck);

            // Before encryption the verdict reports progress instead: no verified lease gives
            // WaitingForServer, and a lease gives NotEncryptedYet.
            string verdict = state.Encrypted
                ? evaluation.Verdict.ToString()
                : lease == null ? "WaitingForServer" : "NotEncryptedYet";

            // Each note ends in a space, so Trim removes the trailing one when the evaluation
            // reason is empty.
            _store.WriteStatus(new QDriveLockStatus(verdict, (notes + evaluation.Reason).Trim(), state.Device,
                state.Protection, state.Encrypted, evaluation.AllowedUntilUtc, now));
            // The fallback, used when the status cannot be read back, carries the evaluation
            // reason without this pass's notes.
            return _store.ReadStatus()
                   ?? new QDriveLockStatus(verdict, evaluation.Reason, state.Device, state.Protection,
                       state.Encrypted, evaluation.AllowedUntilUtc, now);
        }

        /// <summary>
        /// Store failures are swallowed, so the status is still returned to the caller;
        /// writeAllowance adds an open allowance due for a recheck 15 minutes after the status
        /// time.
        /// </summary>
        private QDriveLockStatus Report(QDriveLockStatus status, bool writeAllowance)
        {
            try
            {
                if (writeAllowance)
                    _store.WriteAllowance(false, DateTime.MaxValue, status.UpdatedUtc + AgentRecheck);
                _store.WriteStatus(status);
            }
            catch
            {
            }
            return status;
        }

        /// <summary>
        /// Refuses to enrol until the request carries a server key that parses as RSA of at least
        /// 3072 bits and whose fingerprint is pinned; nothing is saved in that case.
        /// </summary>
        private QDriveLockStatus Enrol(QDriveLockRequest request, DateTime now)
        {
            string serverKey = request?.ServerPublicKey;
            if (string.IsNullOrWhiteSpace(serverKey)
                || !IsStrongRsaKey(serverKey)
                || !_pinnedServerFingerprints.Contains(QDriveEnvelope.Fingerprint(serverKey), StringComparer.OrdinalIgnoreCase))
            {
                return Report(new QDriveLockStatus("NotEnrolled", "Waiting for Syderio to send the company server key.",
                    "", _sealer.Kind, false, null, now), false);
            }

            // Probed before any key is made, so an unsupported machine stays unenrolled and Enrol
            // runs again on the next pass.
            QDriveProbeResult probe = _machine.Probe();
            if (!probe.Available)
            {
                return Report(new QDriveLockStatus("NotAvailable", "Q: lock is not available here: " + probe.Reason + ".",
                    "", _sealer.Kind, false, null, now), false);
            }

            // The server share and code key go both into the sealed local state and into the
            // escrow for the server; the local share is kept only here.
            string device = QDriveLockProtocol.NewDeviceId();
            byte[] localShare = QDriveLockProtocol.NewShare();
            byte[] serverShare = QDriveLockProtocol.NewShare();
            byte[] codeKey = QDriveLockProtocol.NewShare();
            string recoveryPassword = QDriveRecoveryPassword.Generate();

            // The device key pair lets the server send the server share back later:
            // RestoreServerShare opens that envelope with the sealed private key.
            using (RSA deviceKey = RSA.Create(3072))
            {
                byte[] privateKey = deviceKey.ExportPkcs8PrivateKey();
                string publicKey = Convert.ToBase64String(deviceKey.ExportSubjectPublicKeyInfo());
                byte[] escrow = new QDriveEscrowPayload(device, recoveryPassword, serverShare, codeKey).ToBytes();
                try
                {
                    // Sealed to the pinned server key and bound to the escrow label and the device
                    // ID.
                    string escrowEnvelope = QDriveEnvelope.Seal(escrow, serverKey, "syderio-qdrive-escrow-v1", device);

                    var state = new QDriveLockState
                    {
                        Device = device,
                        Machine = _machine.MachineName,
                        Protection = _sealer.Kind,
                        ServerPublicKey = serverKey,
                        SealedLocalShare = SealB64(localShare),
                        SealedServerShare = SealB64(serverShare),
                        SealedCodeKey = SealB64(codeKey),
                        SealedDeviceLockKey = SealB64(privateKey),
                        DeviceLockPublicKey = publicKey,
                        SealedRecoveryPassword = SealB64(Encoding.UTF8.GetBytes(recoveryPassword)),
                        RecoveryHash = QDriveRecoveryPassword.EscrowHash(recoveryPassword),
                        EnrolledUtc = now,
                        HighWaterUtc = now,
                        LinkedFloSyncIds = request.FloSyncIds.ToList()
                    };
                    // Saved before the enrolment file is written, so the next pass finds state and
                    // does not enrol again even if that write throws.
                    _store.SaveState(state);

                    var floSyncIds = new JsonArray();
                    foreach (string id in state.LinkedFloSyncIds)
                        floSyncIds.Add(id);

                    _store.WriteEnrolment(new JsonObject
                    {
                        ["v"] = 1,
                        ["device"] = device,
                        ["machine"] = state.Machine,
                        ["protection"] = state.Protection,
                        ["deviceLockPublicKey"] = publicKey,
                        ["serverKeyFingerprint"] = QDriveEnvelope.Fingerprint(serverKey),
                        ["escrowEnvelope"] = escrowEnvelope,
                        ["floSyncIds"] = floSyncIds,
                        ["enrolledUtc"] = now.ToString("o")
                    }.ToJsonString());

                    _store.WriteAllowance(false, DateTime.MaxValue, now + AgentRecheck);
                    return Report(new QDriveLockStatus("WaitingForServer",
                        "Enrolled. Waiting for the server to confirm it holds the recovery key.",
                        device, _sealer.Kind, false, null, now), false);
                }
                finally
                {
                    // Key buffers are zeroed whether enrolment completes or throws.
                    CryptographicOperations.ZeroMemory(localShare);
                    CryptographicOperations.ZeroMemory(serverShare);
                    CryptographicOperations.ZeroMemory(codeKey);
                    CryptographicOperations.ZeroMemory(privateKey);
                    CryptographicOperations.ZeroMemory(escrow);
                }
            }
        }

        /// <summary>
        /// On failure the state is left as it was, so the next pass tries again; with no server
        /// share, WithUnlockPassword fails with code 50 before Enable is called.
        /// </summary>
        private string EncryptNow(QDriveLockState state)
        {
            byte[] sealedPassword = Unseal(state.SealedRecoveryPassword);
            try
            {
                string recoveryPassword = Encoding.UTF8.GetString(sealedPassword);
                QDriveOpResult result = WithUnlockPassword(state, pw => _machine.Enable(recoveryPassword, pw));
                if (!result.Ok)
                    return "Encryption did not start (" + result.ExitCode + "): " + result.Detail + ". ";

                state.Encrypted = true;
                // Dropping the sealed recovery password means RunOnce never starts encryption a
                // second time.
                state.SealedRecoveryPassword = null;
                return "Q: is now encrypted. ";
            }
            finally
            {
                CryptographicOperations.ZeroMemory(sealedPassword);
            }
        }

        /// <summary>
        /// Only unreadable or wrong codes count toward the hourly limit; a code that reads
        /// correctly but is refused by Redeem adds no failed attempt.
        /// </summary>
        private string RedeemCode(QDriveLockState state, QDriveLease lease, string typed, DateTime now)
        {
            // Attempts older than an hour are dropped first, so one made 61 minutes ago no longer
            // counts toward the block.
            state.FailedCodeAttemptsUtc = state.FailedCodeAttemptsUtc
                .Where(t => t > now - TimeSpan.FromHours(1))
                .ToList();

            if (QDriveLockDecision.CodeEntryBlocked(state.FailedCodeAttemptsUtc, now))
                return "Too many wrong codes; try again in an hour. ";

            // Null once a revoked lease has been recorded.
            if (state.SealedCodeKey == null)
                return "Codes no longer work on this computer. ";

            byte[] codeKey = Unseal(state.SealedCodeKey);
            try
            {
                if (!QDriveUnlockCode.TryRead(typed, codeKey, state.Device, out QDriveUnlockCodeInfo info) || info == null)
                {
                    state.FailedCodeAttemptsUtc.Add(now);
                    return "That code is not right for this computer. ";
                }

                QDriveCodeRedemption redemption = QDriveLockDecision.Redeem(
                    info, state.UsedCodeNumbers, state.CodeAllowanceUntilUtc, lease?.Revoked ?? false, now);
                if (!redemption.Ok)
                    return "Code not accepted: " + redemption.Reason + ". ";

                // The number is kept and passed to Redeem on later calls, along with the allowance
                // end it set.
                state.UsedCodeNumbers.Add(info.CodeNumber);
                state.CodeAllowanceUntilUtc = redemption.NewAllowanceUntilUtc;
                return "Code accepted. ";
            }
            finally
            {
                CryptographicOperations.ZeroMemory(codeKey);
            }
        }

        /// <summary>
        /// Runs only for a newly accepted, unrevoked lease with an envelope, when the share is
        /// missing. It opens the envelope with the sealed device key and keeps a 32-byte result,
        /// clearing RevokedUtc so a later revocation is recorded again; any exception leaves the
        /// share missing.
        /// </summary>
        private void RestoreServerShare(QDriveLockState state, QDriveLease lease)
        {
            if (lease.Revoked || state.SealedServerShare != null || string.IsNullOrEmpty(lease.ServerShareEnvelope))
                return;

            byte[] deviceLockKey = Unseal(state.SealedDeviceLockKey);
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportPkcs8PrivateKey(deviceLockKey, out _);
                    byte[] share = QDriveEnvelope.Open(lease.ServerShareEnvelope, rsa, "syderio-qdrive-servershare-v1", state.Device);
                    try
                    {
                        if (share.Length == 32)
                        {
                            state.SealedServerShare = SealB64(share);
                            state.RevokedUtc = null;
                        }
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(share);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                CryptographicOperations.ZeroMemory(deviceLockKey);
            }
        }

        /// <summary>
        /// Hands the derived unlock password to the callback and zeroes both share buffers after it
        /// returns; without a server share it returns failure code 50 without calling it.
        /// </summary>
        private QDriveOpResult WithUnlockPassword(QDriveLockState state, Func<string, QDriveOpResult> use)
        {
            if (state.SealedServerShare == null)
                return new QDriveOpResult(false, 50, "server share missing");

            byte[] localShare = Unseal(state.SealedLocalShare);
            byte[] serverShare = Unseal(state.SealedServerShare);
            try
            {
                return use(QDriveLockProtocol.DeriveUnlockPassword(localShare, serverShare));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(localShare);
                CryptographicOperations.ZeroMemory(serverShare);
            }
        }

        /// <summary>
        /// Checks a lease against the enrolled server key and device ID; a null input gives null.
        /// </summary>
        private static QDriveLease Verify(QDriveLockState state, string signed)
        {
            if (signed == null)
                return null;
            return QDriveLeaseCodec.Verify(signed, state.ServerPublicKey, state.Device);
        }

        private string SealB64(byte[] plain) => Convert.ToBase64String(_sealer.Seal(plain));

        private byte[] Unseal(string b64) => _sealer.Unseal(Convert.FromBase64String(b64));

        /// <summary>
        /// Accepts only a base64 SubjectPublicKeyInfo RSA key of at least 3072 bits; any parse
        /// error counts as not strong.
        /// </summary>
        private static bool IsStrongRsaKey(string b64)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(b64), out _);
                    return rsa.KeySize >= 3072;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
