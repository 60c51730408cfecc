using System;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Services;

internal static class SharedDataRetryPolicy
{
    /// <summary>
    /// One-based retry attempts after the initial failure: one minute, then three,
    /// five and ten, with fifteen minutes caring for any longer offline period.
    /// </summary>
    public static readonly TimeSpan[] Delays =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15)
    };

    /// <summary>
    /// Attempts at or below 1 get the first delay and attempts past the end reuse the last, e.g. 0
    /// gives 1 minute, 3 gives 5 minutes, 9 gives 15 minutes.
    /// </summary>
    public static TimeSpan DelayBeforeAttempt(int attemptNumber) =>
        Delays[Math.Min(Math.Max(0, attemptNumber - 1), Delays.Length - 1)];
}
