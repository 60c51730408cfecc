using System;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// What a running Syderio does about the system folder appearing after it started.
    ///
    /// It looks every few minutes. When it finds the folder, it does not switch by itself: the
    /// people using Syderio are offered a restart instead. The server is never offered one.
    /// </summary>
    public static class FloSyncSystemSwitch
    {
        /// <summary>What Syderio says when the folder arrives.</summary>
        public const string Line = "Syderio's system folder is ready. Restart Syderio to use it.";

        /// <summary>The button beside it.</summary>
        public const string ButtonText = "Restart Syderio";

        /// <summary>How often to look.</summary>
        public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);

        /// <summary>Due to look: never looked yet, the clock went back, or
        /// <see cref="CheckEvery"/> has passed.</summary>
        public static bool Due(DateTime? lastCheckedUtc, DateTime nowUtc) =>
            lastCheckedUtc == null
            || nowUtc < lastCheckedUtc.Value
            || nowUtc - lastCheckedUtc.Value >= CheckEvery;

        /// <summary>Offer the restart: on a PC, when the folder is complete and Syderio is not
        /// using it yet. The server is never offered one.</summary>
        public static bool ShouldOfferRestart(bool isServer, bool usesSystemFolderNow, bool systemFolderComplete)
            => !isServer && !usesSystemFolderNow && systemFolderComplete;
    }

    /// <summary>
    /// The client's side of that: it keeps when it last looked and what it found, and answers
    /// from that between looks.
    /// </summary>
    public sealed class FloSyncSystemSwitchWatch
    {
        /// <summary>
        /// Every field is read and written under _lock, so two callers never both look in one
        /// window.
        /// </summary>
        private readonly bool _isServer;
        private readonly Func<bool> _usesSystemFolderNow;
        private readonly Func<bool> _systemFolderComplete;
        private readonly Func<DateTime> _clock;
        private DateTime? _checkedUtc;
        private bool _ready;
        private readonly object _lock = new object();

        public FloSyncSystemSwitchWatch(bool isServer, Func<bool> usesSystemFolderNow,
            Func<bool> systemFolderComplete, Func<DateTime>? clock = null)
        {
            _isServer = isServer;
            _usesSystemFolderNow = usesSystemFolderNow;
            _systemFolderComplete = systemFolderComplete;
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>How many times this has looked for the folder.</summary>
        public int Looks { get; private set; }

        /// <summary>True once the folder is there and Syderio is still using the old one.</summary>
        public bool Ready()
        {
            lock (_lock)
            {
                DateTime now = _clock();
                // Between looks the last answer is repeated, so the folder is checked at most once
                // every CheckEvery.
                if (!FloSyncSystemSwitch.Due(_checkedUtc, now))
                {
                    return _ready;
                }
                // The time is stored before the checks run, so a check that throws still waits a
                // full interval before the next try.
                _checkedUtc = now;
                try
                {
                    bool usesNow = _usesSystemFolderNow();
                    // Nothing to switch on the server, or when the system folder is already in use.
                    if (_isServer || usesNow)
                    {
                        _ready = false;
                        return false;
                    }
                    // Looks counts only real checks of the folder, not server or in-use returns.
                    Looks++;
                    _ready = FloSyncSystemSwitch.ShouldOfferRestart(_isServer, usesNow,
                        _systemFolderComplete());
                }
                catch
                {
                    _ready = false;
                }
                return _ready;
            }
        }
    }
}
