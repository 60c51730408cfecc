namespace Syderio.Modules.FloSync.Services;

/// <summary>One tick of progress reporting — what the UI shows while this runs.</summary>
public sealed record MoveProgress(
    string Phase,
    long FilesDone, long FilesTotal,
    long BytesDone, long BytesTotal,
    string? CurrentFile = null);

/// <summary>
/// The single source of truth for an in-flight move. Persisted under
/// <see cref="MoveOptions.DefaultJournalFolder"/> so that a later launch can
/// read it and decide how to continue.
/// </summary>
public sealed class MoveJournal
{
    /// <summary>
    /// Format version of the saved journal, written with each save so a later launch can tell which
    /// layout it is reading.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// The phase is stored by name rather than number, so reordering the MovePhase members does not
    /// change how saved journals read back.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public MovePhase Phase { get; set; } = MovePhase.Planned;

    public string Id { get; set; } = "";

    public string Source { get; set; } = "";
    public string Destination { get; set; } = "";
    public string Staging { get; set; } = "";
    public string Mode { get; set; } = "copy";
    public List<string> Suspect { get; set; } = [];
    public string Name { get; set; } = "";
    public string ServerCopy { get; set; } = "";
    public string? EntryId { get; set; }

    public DateTime StartedUtc { get; set; }
    public long Files { get; set; }
    public long Bytes { get; set; }

    /// <summary>The done-marker: set once the server has recorded the move.</summary>
    public bool Added { get; set; }
    public string Message { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFinished => Phase == MovePhase.RolledBack
        || (Phase == MovePhase.Done && Added);
}

/// <summary>
/// Seams for tests: each hook is called at one step of the move, so a test can
/// inject a side effect at exactly that point.
/// </summary>
public sealed class MoveHooks
{
    /// <summary>After each file is fully written to the staging folder.</summary>
    public Action<string>? AfterFileCopied { get; init; }
    public Action? BeforeVerify { get; init; }
    public Action? AfterVerify { get; init; }
    /// <summary>Just before the server save that records the new location.</summary>
    public Action? BeforeSwitch { get; init; }
    public Action? BeforeDelete { get; init; }
    public Action<string>? BeforeFileDeleted { get; init; }
}

public sealed class MoveOptions
{
    public static string DefaultJournalFolder
        => Path.Combine(FloSyncStateRoot.Folder, "bring-in");

    /// <summary>
    /// Defaults to the folder that later launches read, so overriding it keeps journals out of the
    /// normal resume path.
    /// </summary>
    public string JournalFolder { get; init; } = DefaultJournalFolder;

    /// <summary>Test seam: same-volume check (rename vs copy). Null = real drives.</summary>
    public Func<string, string, bool>? SameVolume { get; init; }

    /// <summary>Test seam: shrink the reported free space to exercise the pre-check.</summary>
    public Func<string, long?>? FreeSpace { get; init; }

    public MoveHooks? Hooks { get; init; }

    /// <summary>Flush each copied file to disk before the move advances.</summary>
    public bool FlushEachFile { get; init; } = true;

    /// <summary>Progress callback cadence (milliseconds).</summary>
    public int ProgressEveryMs { get; init; } = 150;
}

/// <summary>What the scanner found under the source — and what it refused.</summary>
public sealed class MoveScan
{
    /// <summary>
    /// Each entry holds the path, the size in bytes and the last-modified time in ticks.
    /// </summary>
    public List<(string Rel, long Size, long Ticks)> Files { get; } = [];
    public List<string> Dirs { get; } = [];
    public List<MoveProblem> Problems { get; } = [];
    /// <summary>
    /// Total is recomputed from Files on every read; it is zero for an empty scan and counts only
    /// accepted files, not those listed in Problems.
    /// </summary>
    public long Bytes => Files.Sum(f => f.Size);
}
