/*
 * Lets the desktop app hand requests to the machine agent through files and read back what the
 * agent wrote. Both request methods do nothing and return false when the lock is off or this is
 * the server machine. Otherwise they create the folder, write the file and return whether the
 * write succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syderio.Helpers;

namespace Syderio.Modules.FloDrive.Services.QDriveLock
{
    /// <summary>
    /// The desktop app's side of the Q: drive lock: leaves requests for the agent and reads back
    /// what it reported.
    /// </summary>
    public sealed class QDriveLockClient
    {
        private readonly QDriveLockLocations _paths;
        private readonly bool _fleetEnabled;

        /// <summary>
        /// Without an explicit flag the client stays off, so every request is refused.
        /// </summary>
        public QDriveLockClient(QDriveLockLocations paths = null, bool? fleetEnabled = null)
        {
            _paths = paths ?? QDriveLockLocations.Machine;
            _fleetEnabled = fleetEnabled ?? false;
        }

        public bool RequestUnlock(string signedLease, string code, string serverPublicKey, IEnumerable<string> floSyncIds)
        {
            if (!_fleetEnabled || QDriveLockSwitch.IsServerMachine(null))
                return false;

            // A blank code becomes null so the agent skips code redemption; blank IDs are dropped
            // and at most 16 are kept, matching the agent's cap.
            var request = new QDriveLockRequest(
                signedLease,
                string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
                serverPublicKey,
                floSyncIds.Where(x => !string.IsNullOrWhiteSpace(x)).Take(16).ToList());

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_paths.UnlockRequest));
                // WriteAllText replaces a request file left by an earlier call.
                File.WriteAllText(_paths.UnlockRequest, request.ToJson());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Q: drive lock: the unlock request could not be written: " + ex.Message);
                return false;
            }
        }

        public bool RequestLock()
        {
            if (!_fleetEnabled || QDriveLockSwitch.IsServerMachine(null))
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_paths.LockRequest));
                File.WriteAllText(_paths.LockRequest, DateTime.UtcNow.ToString("o"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads through a new store on each call, so the client holds no cached status.
        /// </summary>
        public QDriveLockStatus ReadStatus() => new QDriveLockStore(_paths).ReadStatus();

        public string ReadEnrolment()
        {
            try
            {
                // Null both when no enrolment file exists yet and when it cannot be read.
                return File.Exists(_paths.EnrolmentFile) ? File.ReadAllText(_paths.EnrolmentFile) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
