using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Syderio.Helpers;

namespace Syderio.Services.DesktopUpdate
{
    /// <summary>
    /// How fresh and how attributable a close request has to be. A request older than
    /// <see cref="FreshFor"/> is not acted on at all - one this old is more likely a
    /// file left behind by an earlier launch than a request aimed at this one.
    /// </summary>
    public static class DesktopUpdateCloseRequest
    {
        public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Whether one observed value of the request file is one the app should act on.
        /// Pure: the time, the owner check's answer, and the last write handled all come
        /// in as arguments, so the policy is pinned without a clock, without a file, and
        /// without administrative rights on this machine - the same split the attempt
        /// policy uses.
        /// </summary>
        public static bool ShouldAct(DateTime lastWriteUtc, DateTime nowUtc, bool ownerTrusted,
            DateTime? lastHandledWriteUtc)
        {
            if (!ownerTrusted)
            {
                return false;
            }
            // A small negative age (up to a minute) is tolerated: the clock and the
            // file system's timestamps are not the same source.
            TimeSpan age = nowUtc - lastWriteUtc;
            // For example, a file written 11 minutes ago, or 2 minutes in the future, is ignored.
            if (age < TimeSpan.FromMinutes(-1) || age > FreshFor)
            {
                return false;
            }
            // Only a newer write time than the last one handled counts, so one file causes at most
            // one close.
            if (lastHandledWriteUtc is { } handled && lastWriteUtc <= handled)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the request file's owner is SYSTEM or the local Administrators group.
        /// Any failure reading the owner counts as not trusted, so such a file is never
        /// acted on.
        /// </summary>
        public static bool OwnerIsSystemOrAdministrators(string path)
        {
            try
            {
                FileSystemSecurity security = new FileInfo(path).GetAccessControl();
                string? owner = (security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier)?.Value;
                // Only the SIDs are compared, so the result does not depend on the language of
                // account names.
                return owner is "S-1-5-18" or "S-1-5-32-544";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Watches for the close-request file, polling on a timer, and asks the app to
    /// close through the callback it was given when a fresh, attributable request
    /// lands. The owner check and the clock can be supplied for tests.
    /// </summary>
    public sealed partial class DesktopUpdateCloseWatcher : IDisposable
    {
        public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);

        private readonly DesktopUpdatePaths _paths;
        private readonly Action _onCloseRequested;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<string, bool> _ownerTrusted;
        private readonly object _gate = new object();
        private Timer? _timer;
        /// <summary>
        /// Remembers the write time already acted on, so a file that stays in place does not cause
        /// another close on each poll.
        /// </summary>
        private DateTime? _lastHandledWriteUtc;

        public DesktopUpdateCloseWatcher(DesktopUpdatePaths paths, Action onCloseRequested,
            Func<DateTime>? utcNow = null, Func<string, bool>? ownerTrusted = null)
        {
            _paths = paths;
            _onCloseRequested = onCloseRequested;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _ownerTrusted = ownerTrusted ?? DesktopUpdateCloseRequest.OwnerIsSystemOrAdministrators;
        }

        public void Start()
        {
            lock (_gate)
            {
                // ??= under the lock means calling Start again does not create a second timer; the
                // first poll comes after one interval.
                _timer ??= new Timer(_ => Poll(), null, PollEvery, PollEvery);
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Disposing the timer does not wait for a poll that is already running; that poll
                // can still run to the end.
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
