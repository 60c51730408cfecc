namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Settings for on-demand syncing; each default here applies when the caller leaves the value
/// unset.
/// </summary>
public sealed class OnDemandOptions
{
    /// <summary>Where the saved state lives, or null to keep it in memory only.</summary>
    public string? StatePath { get; init; }

    /// <summary>An id tying saved state to this configuration.</summary>
    public string? MigrationId { get; init; }

    /// <summary>Where files are put when they are recycled, or null.</summary>
    public string? RecycleRoot { get; init; }

    /// <summary>Asked before a file is recycled; false holds the action off. Unset, nothing extra is asked.</summary>
    public Func<bool>? RecycleAllowed { get; init; }

    /// <summary>Asked whether things are healthy enough to go on. Unset, nothing extra is asked.</summary>
    public Func<bool>? Healthy { get; init; }

    /// <summary>How long a hydration waits for its file to be fully present before giving up.</summary>
    public TimeSpan HydrateTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>How often a waiting hydration re-checks the file.</summary>
    public TimeSpan HydratePoll { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>How often the tree is reconciled while idle.</summary>
    public TimeSpan ReconcileInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a burst of folder changes must settle before one reconcile runs.</summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>How long a changed file must be unwritten before it is acted on.</summary>
    public TimeSpan QuietPeriod { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>The site's ignore patterns, in Syncthing's .stignore syntax.</summary>
    public IReadOnlyList<string> SitePatterns { get; init; } = FloSyncService.IgnorePatterns;

    /// <summary>How long a deletion may stay pending before a warning says so.</summary>
    public TimeSpan DeleteWarnAfter { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Fewest files in one reconcile that count as a mass deletion.</summary>
    public int MassDeleteFloor { get; init; } = 50;
}
