namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Settings for the delete-everywhere executor, set one by one; SharedFolder, SiteRoot and
/// CompanyFolders must be given.
/// </summary>
public sealed class DeleteEverywhereExecutorOptions
{
    public string SharedFolder { get; set; } = "";
    public string SiteRoot { get; set; } = "";

    /// <summary>Liefert die Abgleichordner.</summary>
    public Func<IReadOnlyList<FloSyncFolder>> CompanyFolders { get; set; } = null!;

    /// <summary>
    /// Optional delegates left null are not supplied; how null is handled is up to the executor.
    /// </summary>
    public Func<IReadOnlyList<ICloudDeleter>>? Clouds { get; set; }
    public Func<string, DeletedBoxItem, DeletedBoxResult>? MoveToBox { get; set; }

    /// <summary>(folderId, rel, ct) — Scan dieser einen Datei.</summary>
    public Func<string, string, CancellationToken, Task>? Scan { get; set; }

    /// <summary>(folderId, relToRoot, ct) — Versionskennung oder null.</summary>
    public Func<string, string, CancellationToken, Task<string?>>? VersionOf { get; set; }

    /// <summary>(folderId, rel, ct) — globaler Datensatz: (Size, MtimeUtc) oder null, wenn es keinen gibt.</summary>
    public Func<string, string, CancellationToken, Task<(long Size, DateTime MtimeUtc)?>>? GlobalRecord { get; set; }
    /// <summary>
    /// Injectable clock so time-dependent behaviour can be tested with a fixed value.
    /// </summary>
    public Func<DateTime>? Now { get; set; }
    public ControlSigner? Signer { get; set; }
}
