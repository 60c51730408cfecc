using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The Host's paths within one Local Collection on an On-Demand Mode Portal Folder:
/// V (the View Directory — the user's path, projected), S (the Content Store) and B (the Recycle Area).
/// The State Folder lives beside them, outside V, S and B.
/// </summary>
public sealed record OnDemandPaths(string ViewFolder, string StoreFolder, string RecycleFolder, string StateFolder,
    string FolderId, string? InternalRoot = null);

/// <summary>
/// Construction inputs for <see cref="OnDemandHost"/> (also usable by <see cref="OnDemandPortal"/> as its provider).
/// </summary>
public sealed class OnDemandHostOptions
{
    /// <summary>The provider's stable identity, stamped on every registered Sync Root.</summary>
    public static readonly Guid DefaultProviderId = new("5d1e5a3c-8b77-4b4c-9d3e-7c1f0a9e2f11");

    /// <summary>The engine's on-demand options, injected by the composition root.</summary>
    public OnDemandOptions Engine { get; init; }

    /// <summary>
    /// Defaults apply only when the initializer omits these; the Guid default is the shared
    /// DefaultProviderId.
    /// </summary>
    public string ProviderName { get; init; } = "FloSync";
    public Guid ProviderId { get; init; } = DefaultProviderId;

    /// <summary>Per-Sync Root Category gating — the same gates the service already holds.</summary>
    public Func<bool>? Healthy { get; init; }
    /// <summary>
    /// Gates are delegates, so they are read at each call rather than fixed when the options are
    /// built.
    /// </summary>
    public Func<bool>? Enabled { get; init; }
    public Func<bool>? KeepAll { get; init; }
    /// <summary>
    /// Each path predicate takes a folder path and decides whether that area is allowed; a null
    /// delegate means the gate was not supplied.
    /// </summary>
    public Func<string, bool>? StoreAllowed { get; init; }
    public Func<string, bool>? ViewAllowed { get; init; }
    public Func<string, bool>? RecycleAllowed { get; init; }

    /// <summary>
    /// When the User Folder is not its own Content Store, the Sync Root keeps its placeholders so the
    /// user's own folder still projects.
    /// </summary>
    public bool PlaceholdersAllowedInPlainFolder { get; init; }

    /// <summary>The gain-side extension's top directory, validated per root.</summary>
    public string? InternalRoot { get; init; }
    /// <summary>
    /// Called with a path to decide whether the InternalRoot may be used for that root; null leaves
    /// the decision to the consumer.
    /// </summary>
    public Func<string, bool>? InternalRootAllowed { get; init; }

    /// <summary>
    /// When set, registration always selects the single-folder registration mode.
    /// </summary>
    public bool TwoFolderModeRetired { get; init; } = true;

    /// <summary>Bounded total window for a pin/Fetch_Data hydration.</summary>
    public TimeSpan ReverseBudget { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Upper limit on how long a hydration may wait in total, kept apart from the shorter
    /// per-attempt ReverseBudget above.
    /// </summary>
    public TimeSpan ReverseWaitLimit { get; init; } = TimeSpan.FromHours(6);
    /// <summary>
    /// Count of failed reverse attempts allowed; no rule for zero or negative values is set here.
    /// </summary>
    public int ReverseMaxFailures { get; init; } = 3;

    /// <summary>Free space on a volume (bytes), injectable for tests.</summary>
    public Func<string, long>? FreeSpace { get; init; }

    /// <summary>How long a saturated reverse flow waits before re-offering.</summary>
    public Func<int, TimeSpan>? ReverseRetryAfter { get; init; }

    /// <summary>Bounds one provider fetch.</summary>
    public TimeSpan FetchTimeout { get; init; } = TimeSpan.FromMinutes(3);
}
