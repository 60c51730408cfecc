using System;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
///     The size of the VHDX file and how much is really in it at the same moment. <see cref="UsedBytes"/> is what
///     Q: knows about from the inside, and the gap between them is the space a shrink gives back.
/// </summary>
internal sealed record FloDriveShrinkSizes(long FileBytes, long UsedBytes);

    /// <summary>
    ///     What the background asks of the operating system, split out so the policy can be exercised without Windows
    ///     behind it.
    /// </summary>
    internal interface IFloDriveShrinkRuntime
    {
        DateTimeOffset UtcNow { get; }

        TimeSpan IdleTime();

        FloDriveShrinkSizes? ReadSizes(char letter, string vhdPath);

        bool RequestExists(string requestPath);

        void QueueRequest(string requestPath);

        FloDriveShrinkOutcome? ReadOutcome();

        bool MountScriptHandlesShrink();

        bool WatchdogHandlesReTrim();

        DateTimeOffset? LoadLastReTrimRequest();

        void SaveLastReTrimRequest(DateTimeOffset utc);

        void Log(string message);

        /// <summary>Whether Q: lives on the share of another PC - in which case no shrink is ever asked for.</summary>
        bool QIsSharedOverNetwork(char letter) => false;
    }

    /// <summary>
    ///     Keeps the VHDX file at the size Q: really needs. The deleted space gets a ReTrim first, and a shrink is
    ///     requested for the next Windows start only when there is a real gap to give back; the whole cycle backs off
    ///     when nothing is really being given back.
    /// </summary>
internal sealed class FloDriveShrinkService
    {
        private readonly IFloDriveShrinkRuntime _runtime;
        private readonly char _letter;
        private readonly string _vhdPath;

        private DateTimeOffset? _lastReTrimRequest;
        private bool _loadedState;
        private bool _reTrimHandled;
        private bool _shrinkHandled;
        private readonly FloDriveFreeUpWatcher _freeUp = new();
        /// <summary>
        /// Starts at the minimum so the first tick always looks.
        /// </summary>
        private DateTimeOffset _nextLook = DateTimeOffset.MinValue;
        private DateTimeOffset _lastFailureLogged = DateTimeOffset.MinValue;
        private DateTimeOffset _scriptsCheckedAt = DateTimeOffset.MinValue;

        private static readonly TimeSpan FailureLogEvery = TimeSpan.FromHours(6);

        private static readonly TimeSpan ScriptCheckEvery = TimeSpan.FromMinutes(10);

        internal FloDriveShrinkService(IFloDriveShrinkRuntime runtime, char letter, string vhdPath)
        {
            _runtime = runtime;
            _letter = letter;
            _vhdPath = vhdPath;
        }

        internal static FloDriveShrinkService? CreateDefault(FloDriveMachineState state)
        {
            if (!state.IsVhdMode || string.IsNullOrWhiteSpace(state.VhdPath))
            {
                return null;
            }

            return new FloDriveShrinkService(new FloDriveShrinkSystemRuntime(), state.Letter, state.VhdPath);
        }

        /// <summary>One pass, called from the drive loop. Never throws - it runs on that loop and nothing here is allowed to break it.</summary>
        internal void Tick()
        {
            try
            {
                DateTimeOffset now = _runtime.UtcNow;
                // Ticks come more often than this; only one look every 2 minutes does work.
                if (now < _nextLook)
                {
                    return;
                }
                _nextLook = now + FloDriveShrinkPolicy.CheckEvery;

                // The last ReTrim time is read once and then kept in memory; it is saved on each
                // request.
                if (!_loadedState)
                {
                    _lastReTrimRequest = _runtime.LoadLastReTrimRequest();
                    _loadedState = true;
                }

                FloDriveShrinkSizes? sizes = _runtime.ReadSizes(_letter, _vhdPath);
                // No sizes means the drive could not be read this time; nothing is decided, and
                // the next look is still 2 minutes away.
                if (sizes is null)
                {
                    return;
                }

                // Called after the size check, so the watchdog and mount script are only asked
                // about while sizes can be read.
                CheckDeployedScripts(now);

                // Observed on every look, even when ReTrim is not handled, so the drop baseline
                // stays current.
                bool freedUp = _freeUp.Observe(sizes.UsedBytes, now);

                if (_reTrimHandled)
                {
                    if (freedUp)
                    {
                        RequestReTrim(now, "Q: now holds less (Free up space or a clean-up finished)");
                    }
                    else if (FloDriveShrinkPolicy.DailyReTrimDue(_lastReTrimRequest, now, SafeIdle()))
                    {
                        RequestReTrim(now, "the daily ReTrim while the PC is idle");
                    }
                }

                // Waits while a large drop is still settling, so the shrink is judged on the size
                // after the clean-up.
                if (_shrinkHandled && !_freeUp.DropPending)
                {
                    EvaluateShrink(now, sizes);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    DateTimeOffset now = _runtime.UtcNow;
                    // Repeated failures are logged at most once every 6 hours so a lasting fault
                    // does not fill the log.
                    if (now - _lastFailureLogged >= FailureLogEvery)
                    {
                        _lastFailureLogged = now;
                        _runtime.Log("Q: disk file shrink check failed: " + ex.Message);
                    }
                }
                catch
                {
                    // Logging must not throw out of the tick either.
                }
            }
        }

        /// <summary>
        ///     <c>Free up space</c> has just finished. ReTrim right away, so the TRIM has nearly caught up by the time
        ///     Windows next shrinks the file.
        /// </summary>
        internal bool NotifyFreeUpFinished()
        {
            try
            {
                DateTimeOffset now = _runtime.UtcNow;
                if (!_loadedState)
                {
                    _lastReTrimRequest = _runtime.LoadLastReTrimRequest();
                    _loadedState = true;
                }

                CheckDeployedScripts(now);
                // False when the watchdog cannot do a ReTrim or one was requested in the last 10
                // minutes.
                return _reTrimHandled && RequestReTrim(now, "Free up space finished");
            }
            catch (Exception ex)
            {
                try
                {
                    _runtime.Log("Q: ReTrim request failed: " + ex.Message);
                }
                catch
                {
                }
                return false;
            }
        }

        // Asking what the deployed scripts can do is done now and then rather than on every short tick. Until the
        // first check this stays off, so the shrink is not queued for a watchdog that may not be able to do a ReTrim first.
        private void CheckDeployedScripts(DateTimeOffset now)
        {
            // Starts at the minimum, so the first call always asks.
            if (now - _scriptsCheckedAt < ScriptCheckEvery)
            {
                return;
            }

            _scriptsCheckedAt = now;
            _reTrimHandled = _runtime.WatchdogHandlesReTrim();
            _shrinkHandled = _runtime.MountScriptHandlesShrink();
        }

        private bool RequestReTrim(DateTimeOffset now, string why)
        {
            if (!FloDriveShrinkPolicy.ReTrimAllowed(_lastReTrimRequest, now))
            {
                return false;
            }

            _runtime.QueueRequest(FloDriveShrinkSystemRuntime.ReTrimRequest);
            // Kept in memory and saved, so the 10-minute and daily gaps hold across restarts.
            _lastReTrimRequest = now;
            _runtime.SaveLastReTrimRequest(now);
            _runtime.Log($"Q: ReTrim requested ({why}). The SYSTEM watchdog runs Optimize-Volume -ReTrim, never a defragmentation.");
            return true;
        }

        private void EvaluateShrink(DateTimeOffset now, FloDriveShrinkSizes sizes)
        {
            // The shrink is only judged once the ReTrim has run and settled, so the used size
            // reflects the freed space.
            bool retrimStillQueued = _runtime.RequestExists(FloDriveShrinkSystemRuntime.ReTrimRequest);
            if (!FloDriveShrinkPolicy.ReTrimSettled(_lastReTrimRequest, now, retrimStillQueued))
            {
                return;
            }

            FloDriveShrinkDecision decision = FloDriveShrinkPolicy.Decide(sizes.FileBytes, sizes.UsedBytes);
            bool requestWaiting = _runtime.RequestExists(FloDriveShrinkSystemRuntime.ShrinkRequest);
            // Only asked when the shrink would be worth it, saving the network check otherwise.
            bool shared = decision.Worth && SafeShared();
            if (!FloDriveShrinkPolicy.ShouldRequestShrink(decision, requestWaiting, _runtime.ReadOutcome(), sizes.FileBytes, now, shared))
            {
                return;
            }

            _runtime.QueueRequest(FloDriveShrinkSystemRuntime.ShrinkRequest);
            _runtime.Log("Q: disk file shrink requested for the next Windows start. " +
                         $"The file is {FloDriveShrinkPolicy.FormatGb(sizes.FileBytes)} and Q: holds {FloDriveShrinkPolicy.FormatGb(sizes.UsedBytes)} ({decision.Reason})");
        }

        private bool SafeShared()
        {
            try
            {
                return _runtime.QIsSharedOverNetwork(_letter);
            }
            catch (Exception)
            {
                // When sharing cannot be told, it counts as shared, so no shrink is requested.
                return true;
            }
        }

        private TimeSpan SafeIdle()
        {
            try
            {
                return _runtime.IdleTime();
            }
            catch (Exception)
            {
                // An unknown idle time counts as not idle, so no daily ReTrim runs.
                return TimeSpan.Zero;
            }
        }

        // What the Files page adds for the disk file, or nothing. Never throws: the page is what shows when there is
        // no VHDX at all, and that has to stay the case.
        internal static string PageLine(IFloDriveShrinkRuntime runtime, char letter, string vhdPath)
        {
            try
            {
                FloDriveShrinkSizes? sizes = runtime.ReadSizes(letter, vhdPath);
                // Shown as waiting only if the mount script will act on it at the next start.
                bool waiting = runtime.RequestExists(FloDriveShrinkSystemRuntime.ShrinkRequest) && runtime.MountScriptHandlesShrink();
                // Unknown sizes pass as 0 and -1, which makes the waiting line leave out the
                // sizes.
                return FloDriveShrinkPolicy.PageLine(waiting, sizes?.FileBytes ?? 0, sizes?.UsedBytes ?? -1, runtime.ReadOutcome(), runtime.UtcNow);
            }
            catch (Exception)
            {
                return "";
            }
        }

        internal static string PageLine(char letter, string vhdPath)
        {
            return PageLine(new FloDriveShrinkSystemRuntime(), letter, vhdPath);
        }
    }
