namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One entry in the saved state, keyed by its path relative to the
/// synchronized folder.
/// </summary>
public sealed class SavedKnown
{
    /// <summary>
    /// Compared and deduplicated ignoring case, after normalizing to backslash form with no empty
    /// or "." segments.
    /// </summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Matched against the disk with a 10 ms tolerance, so a small rounding of the stored time does
    /// not count as a change.
    /// </summary>
    public DateTime ModUtc { get; set; }
}

/// <summary>The state FloSync keeps across restarts, mirrored to disk as JSON.</summary>
public sealed class InPlaceSavedState
{
    /// <summary>File format version. Only 1 is read; any other value makes the file count as damaged.</summary>
    public int Version { get; set; } = 1;

    /// <summary>Files wanted on this device, by relative path.</summary>
    public List<string> Wanted { get; set; } = new();

    /// <summary>Folders being freed, by relative path.</summary>
    public List<string> Freeing { get; set; } = new();

    /// <summary>Deletions still pending.</summary>
    public List<SavedPending> PendingDeletes { get; set; } = new();

    /// <summary>Files moved out of the tree.</summary>
    public List<SavedMove> MovedOut { get; set; } = new();

    /// <summary>Deletions made on this device.</summary>
    public List<SavedDeleteHere> DeletedHere { get; set; } = new();

    /// <summary>Follow-on records.</summary>
    public List<SavedFollow> Follows { get; set; } = new();

    /// <summary>Folders wanted on this device, by relative path.</summary>
    public List<string> WantedDirs { get; set; } = new();

    /// <summary>
    /// What each file looked like on the disk when last seen, so a local change
    /// can be recognised.
    /// </summary>
    public List<SavedKnown> Known { get; set; } = new();

    /// <summary>Whether "keep new files off this device" was on. <c>null</c> in state saved before this was kept, which is unknown rather than either value.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public bool? PauseKeepCatchUp { get; set; }

    /// <summary>Folders known on the disk, by relative path.</summary>
    public List<string> KnownDirs { get; set; } = new();

    /// <summary>Files turned back, kept so they can be found again after a restart.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<SavedTurnedBack>? TurnedBack { get; set; }

    /// <summary>Files opened while paused, kept so they can be recognized after a restart.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<SavedPauseOpened>? PauseOpened { get; set; }
}
