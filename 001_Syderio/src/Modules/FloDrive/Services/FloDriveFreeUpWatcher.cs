using System;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
///     Spots "Free up space" and the other drops in what Q: holds. A drop is only believed once it has settled,
///     and a small drop that never grows past the threshold is forgotten after a while.
/// </summary>
internal sealed class FloDriveFreeUpWatcher
    {
        private long? _last;
        private long _dropped;
        /// <summary>
        /// Time of the latest drop, so the settle and expiry waits count from when it stopped
        /// falling.
        /// </summary>
        private DateTimeOffset _lastDrop;

        /// <summary>
        /// True while drops of at least 1 GB add up but have not settled; the service holds back
        /// the shrink meanwhile.
        /// </summary>
        internal bool DropPending => _dropped >= FloDriveShrinkPolicy.FreeUpDropBytes;

        internal bool Observe(long usedBytes, DateTimeOffset now)
        {
            // The first reading only sets the baseline.
            if (_last is not { } previous)
            {
                _last = usedBytes;
                return false;
            }

            long shrank = previous - usedBytes;
            _last = usedBytes;

            // Drops add up across readings and any growth in between is ignored, so 600 MB then
            // 500 MB count as 1.1 GB.
            if (shrank > 0)
            {
                _dropped += shrank;
                _lastDrop = now;
                return false;
            }

            // Reports once, after 3 minutes without a further drop, then starts counting again.
            if (_dropped >= FloDriveShrinkPolicy.FreeUpDropBytes && now - _lastDrop >= FloDriveShrinkPolicy.FreeUpSettle)
            {
                _dropped = 0;
                return true;
            }

            // Drops under 1 GB are dropped after 30 minutes so small clean-ups never add up into a
            // trigger.
            if (_dropped > 0 && _dropped < FloDriveShrinkPolicy.FreeUpDropBytes && now - _lastDrop >= FloDriveShrinkPolicy.FreeUpDropExpiry)
            {
                _dropped = 0;
            }

            return false;
        }
    }
