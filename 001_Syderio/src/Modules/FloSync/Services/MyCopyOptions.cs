namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Everything a copy-back needs, decided before anything moves.
/// </summary>
public sealed class MyCopyOptions
{
    /// <summary>The staging folder's id — the registration key, lower-kebab-case.</summary>
    public required string FolderId { get; init; }

    /// <summary>Shown and used in names ("staging").</summary>
    public required string FolderName { get; init; }

    /// <summary>The users tree, read-only.</summary>
    public required string OldRoot { get; init; }

    /// <summary>The drive's own root folder.</summary>
    public required string DriveRoot { get; init; }

    /// <summary>The name under which what the user put out of the way is recorded, and used in clash names.</summary>
    public required string UserName { get; init; }

    /// <summary>FloSync's metadata area on the drive — a separate top-level folder like staging.</summary>
    public required string JournalFolder { get; init; }

    /// <summary>The drive's top-level holding folder.</summary>
    public required string HoldingRoot { get; init; }

    /// <summary>The drive's top-level removed-files folder.</summary>
    public required string RemovedRoot { get; init; }

    /// <summary>How this run copies.</summary>
    public MyCopyMode Mode { get; init; }

    /// <summary>Hooks into the actual work.</summary>
    public MyCopyHooks? Hooks { get; init; }

    /// <summary>The time now — injected so the tests are exact.</summary>
    public Func<DateTime>? Now { get; init; }

    /// <summary>If set, a listing of what would be done is written here.</summary>
    public string? ListFolder { get; init; }

    /// <summary>Which copy of a code-folder file wins when both ends hold one.</summary>
    public CodeFolderRule? CodeRule { get; init; }

    /// <summary>Lists a folder's contents; when unset, the default scan is used.</summary>
    public Func<string, CancellationToken, MyCopyScan>? Scanner { get; init; }

    /// <summary>The caller's not-shared test, read before the pass.</summary>
    public Func<string, bool> IsNotShared { get; init; } = _ => false;
}
