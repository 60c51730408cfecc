using System;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Health check for the AI link. It records whether the last AI request succeeded and offers a
    /// notice once failing has gone on long enough that it is a service question rather than a blip.
    /// "Let Ai Allocate tries again" re-runs everything that came up blank, so a recorded gap has
    /// a way to close.
    /// </summary>
    public sealed class AiServiceHealth
    {
        /// <summary>
        /// How long Flo may be failing before the notice goes up. Long enough that one slow
        /// request or a wifi wobble does not warn anybody; short enough that nobody loses
        /// a day before it surfaces.
        /// </summary>
        public static readonly TimeSpan NoticeAfter = TimeSpan.FromMinutes(30);

        /// <summary>
        /// One instance per process; the failure clock resets when the app restarts.
        /// </summary>
        public static AiServiceHealth Shared { get; } = new();

        private readonly object _gate = new();
        private DateTime? _failingSinceUtc;
        private DateTime? _outOfCreditUntilUtc;
        private long _successes;

        /// <summary>How many requests have succeeded since this process started.</summary>
        public long SuccessCount { get { lock (_gate) return _successes; } }

        /// <summary>UTC: when the current run of failures began, or null when healthy.</summary>
        public DateTime? FailingSinceUtc { get { lock (_gate) return _failingSinceUtc; } }

        /// <summary>
        /// When (UTC) the failing provider's credit hold is expected to run out, or null when it is not
        /// known to be out of credit. Set together with a failure; read by the notice and by the
        /// allocate pass so neither has to parse an exception message.
        /// </summary>
        public DateTime? OutOfCreditUntilUtc { get { lock (_gate) return _outOfCreditUntilUtc; } }

        /// <summary>
        /// A request failed because the provider could not answer. The first failure of a run
        /// starts the clock; later ones leave it where it is.
        ///
        /// <paramref name="outOfCreditUntilUtc"/> is supplied only when the failure was specifically a
        /// provider credit error (<see cref="AiCreditState.IsOutOfCredit(Syderio.Services.SyderioApiException)"/>);
        /// it lets the notice say when the service comes back, instead of guessing.
        /// </summary>
        public void RecordServiceFailure(DateTime nowUtc, DateTime? outOfCreditUntilUtc = null)
        {
            lock (_gate)
            {
                // Only the first failure of a run sets the start time. The credit time is replaced
                // on every failure, so a later failure with no credit time clears it.
                _failingSinceUtc ??= nowUtc;
                _outOfCreditUntilUtc = outOfCreditUntilUtc;
            }
        }

        /// <summary>A request succeeded: Flo is healthy again, the next failure starts a fresh clock.</summary>
        public void RecordSuccess()
        {
            lock (_gate)
            {
                // A single success clears both the failure clock and any credit hold shown in the
                // notice.
                _failingSinceUtc = null;
                _outOfCreditUntilUtc = null;
                _successes++;
            }
        }

        /// <summary>
        /// The notice to show, or null when there is nothing to say yet. Times are converted to
        /// local because they are shown to the user.
        /// </summary>
        public string? Notice(DateTime nowUtc, Func<DateTime, DateTime>? toLocal = null) =>
            NoticeText(FailingSinceUtc, nowUtc, toLocal, OutOfCreditUntilUtc);

        /// <summary>
        /// The notice as a pure function of (failing-since, now), so the threshold and the wording are
        /// provable without standing up the singleton. <paramref name="toLocal"/> defaults to converting
        /// the UTC value to local time; tests pass their own converter.
        /// </summary>
        public static string? NoticeText(DateTime? failingSinceUtc, DateTime nowUtc,
            Func<DateTime, DateTime>? toLocal = null, DateTime? outOfCreditUntilUtc = null)
        {
            toLocal ??= utc => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

            // A known credit hold supersedes the generic message: it says WHEN the service is expected
            // back. It is shown straight away, without waiting for the threshold.
            if (failingSinceUtc.HasValue && outOfCreditUntilUtc.HasValue && outOfCreditUntilUtc.Value > nowUtc)
            {
                var backAt = toLocal(outOfCreditUntilUtc.Value);
                return $"AI suggestions are paused because the AI account is out of credit" +
                       $" (until {backAt.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture)}" +
                       $" unless it is topped up). Blocks stay red until then." +
                       $" Let Ai Allocate tries again.";
            }

            // The notice needs strictly more than NoticeAfter of failing. Example: failing since
            // 09:00 shows nothing at 09:30 and shows the notice from 09:30 plus a tick onwards.
            if (!failingSinceUtc.HasValue || nowUtc - failingSinceUtc.Value <= NoticeAfter) return null;

            var sinceLocal = toLocal(failingSinceUtc.Value);
            var nowLocal = toLocal(nowUtc);
            // The date is shown only when the failure began on an earlier local day than today.
            var sinceText = sinceLocal.Date == nowLocal.Date
                ? sinceLocal.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : sinceLocal.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);

            return "AI suggestions are not available right now (the Syderio service has answered with an error since " +
                   $"{sinceText}). Blocks stay red until it is back. " +
                   $"Let Ai Allocate tries again.";
        }
    }
}
