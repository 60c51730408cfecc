namespace Syderio.Modules.FloSync.Services;

public sealed record StoreStatus(bool Complete, string Message, long LocalFiles = 0, long LocalDirectories = 0);

public sealed record RescanStatus(bool Finished, bool Clean, string Message, DateTime? RequestedUtc = null);

public sealed record ReversalResult(ReversalOutcome Outcome, string Message)
{
    /// <summary>True when the plain (view) folder was locked by another process.
    /// The caller can retry after closing the blocker.</summary>
    public bool PlainFolderInUse => Outcome is ReversalOutcome.ViewInUse or ReversalOutcome.OldInUse;

    public string? Note { get; init; }
}

/// <summary>Derived paths for one reversal.</summary>
public sealed record ReversalPaths(string View, string Store, string Recycle, string InternalRoot)
{
    public string StagingParent => Path.Combine(InternalRoot, "plain");
    /// <summary>
    /// TrimEnd drops a trailing backslash first, since Path.GetFileName returns an empty name for a
    /// path ending in a separator; for example "D:\Docs\" gives staging folder "plain\Docs".
    /// </summary>
    public string Staging => Path.Combine(StagingParent, Path.GetFileName(View.TrimEnd('\\')));
    public string Old => Path.Combine(InternalRoot, "view-old");
    public string LegacyCloudVersions => Path.Combine(InternalRoot, "cloud-versions");
    /// <summary>
    /// Lies inside the view folder itself, unlike the other derived paths, which sit under
    /// InternalRoot.
    /// </summary>
    public string CloudVersionsTarget => Path.Combine(View, ".stversions", "flosync-cloud");
}

/// <summary>Persistent journal.</summary>
public sealed class ReversalState
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Each new journal gets a fresh 32-character hex id, because format "N" leaves out the
    /// hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Starts in "Idle" until a phase is recorded.
    /// </summary>
    public string Phase { get; set; } = "Idle";

    public string View { get; set; } = "";
    public string Store { get; set; } = "";
    public string Stamp { get; set; } = "";
    public DateTime ArchiveUtc { get; set; }

    public long ExpectedFiles { get; set; }
    public long ExpectedDirectories { get; set; }
    /// <summary>True once the pre-rename scan reached a stable answer.</summary>
    public bool ExpectedExact { get; set; }

    /// <summary>Time of the last rescan request.</summary>
    public DateTime? ScanRequestedUtc { get; set; }

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public int FailCount { get; set; }
    public string? LastError { get; set; }
}

public sealed class ReversalOptions
{
    /// <summary>The sync service is up and its Syncthing API is serving.</summary>
    public Func<bool>? Healthy { get; init; }
    public Action<string>? Log { get; init; }
    /// <summary>Bytes available for new files on the given volume.</summary>
    public Func<string, long>? FreeSpace { get; init; }
    /// <summary>Account-scope check for the internal root.</summary>
    public Func<string, bool>? InternalRootAllowed { get; init; }

    public TimeSpan RescanPoll { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// With the default one-second poll, this allows about 600 polls before the limit is reached.
    /// </summary>
    public TimeSpan RescanLimit { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>Extra free space required on top of the data being moved.</summary>
    public long SpaceMargin { get; init; } = 1L << 30;
}

/// <summary>A volume ran out of space.</summary>
public sealed class InsufficientSpaceException(string message) : IOException(message);
