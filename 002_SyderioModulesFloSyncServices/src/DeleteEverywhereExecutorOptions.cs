namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Settings for the delete-everywhere executor; only SharedFolder, SiteRoot and CompanyFolders are
/// required.
/// </summary>
public sealed class DeleteEverywhereExecutorOptions
{
    public required string SharedFolder { get; init; }
    public required string SiteRoot { get; init; }

    /// <summary>Liefert die Abgleichordner.</summary>
    public required Func<IReadOnlyList<FloSyncFolder>> CompanyFolders { get; init; }

    /// <summary>
    /// Optional delegates left null are not supplied; how null is handled is up to the executor.
    /// </summary>
    public Func<IReadOnlyList<ICloudDeleter>>? Clouds { get; init; }
    public Func<string, DeletedBoxItem, DeletedBoxResult>? MoveToBox { get; init; }

    /// <summary>(folderId, rel, ct) — Scan dieser einen Datei.</summary>
    public Func<string, string, CancellationToken, Task>? Scan { get; init; }

    /// <summary>(folderId, relToRoot, ct) — Versionskennung oder null.</summary>
    public Func<string, string, CancellationToken, Task<string?>>? VersionOf { get; init; }

    /// <summary>(folderId, rel, ct) — globaler Datensatz: (Size, MtimeUtc) oder null, wenn es keinen gibt.</summary>
    public Func<string, string, CancellationToken, Task<(long Size, DateTime MtimeUtc)?>>? GlobalRecord { get; init; }
    /// <summary>
    /// Injectable clock so time-dependent behaviour can be tested with a fixed value.
    /// </summary>
    public Func<DateTime>? Now { get; init; }
    public ControlSigner? Signer { get; init; }
}
