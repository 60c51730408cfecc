namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The member-file keeper's write-health reporting after 3 consecutive failures. Pure and
/// clock-free: feed it the write outcome each refresh interval; it tells the caller what, if
/// anything, to log.
/// </summary>
public sealed class CloudMemberWriteReporter
{
    /// <summary>
    /// With one refresh every 5 minutes, three failures in a row means about 15 minutes of writes
    /// failing.
    /// </summary>
    private const int MinBeforeReporting = 3;

    /// <summary>
    /// The lock lets the refresh timer and a manual write feed results concurrently without losing
    /// a count.
    /// </summary>
    private readonly object _gate = new();
    private int _failures;
    private bool _reported;

    /// <summary>Feed a successful write. Returns the ONE recovery line when that
    /// write follows a reported breakdown; otherwise null.</summary>
    public string? Succeeded()
    {
        lock (_gate)
        {
            // The recovery line is returned only if a breakdown line was actually returned before,
            // so silent failures are never followed by an unexplained recovery.
            var recovered = _reported;
            _failures = 0;
            _reported = false;
            return recovered ? "cloud member file writes recovered" : null;
        }
    }

    /// <summary>Feed a failed write. Returns the ONE breakdown line on the third
    /// consecutive failure (not at the first - a single transient hiccup is not worth
    /// reporting); null otherwise and after the report fires until a success resets it.</summary>
    public string? Failed(string reason)
    {
        lock (_gate)
        {
            _failures++;
            // The counter keeps rising after the report, but no further line is returned until
            // Succeeded resets it.
            if (_reported || _failures < MinBeforeReporting) return null;
            _reported = true;
            return $"could not write the cloud member file, {_failures} times in a row: {reason}";
        }
    }
}
