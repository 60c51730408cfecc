using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Host settings built once with init-only members; Healthy is required, and the state folder,
/// keep file, unregister and pin members left unset fall back to the host's own defaults.
/// </summary>
public sealed record InPlaceHostOptions
{
    public required Func<bool> Healthy { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a host that supplies no folders syncs nothing.
    /// </summary>
    public Func<IReadOnlyList<FloSyncFolder>> Folders { get; init; } =
        () => Array.Empty<FloSyncFolder>();

    public Func<bool> PcKeepAll { get; init; } = () => false;

    public Func<bool> CloudRunnerHere { get; init; } = () => false;

    public Func<FloSyncFolder, bool> CloudFetchHere { get; init; } = _ => false;

    public Func<FloSyncFolder, IReadOnlyCollection<string>> FreeUpHolders { get; init; } =
        _ => Array.Empty<string>();

    /// <summary>
    /// Unlike the other folder checks, this defaults to true, so every folder may run unless the
    /// host says otherwise.
    /// </summary>
    public Func<FloSyncFolder, bool> MayRun { get; init; } = _ => true;

    public Func<FloSyncFolder, IReadOnlyList<string>> ImportedIgnore { get; init; } =
        _ => Array.Empty<string>();

    public string? StateFolder { get; init; }

    public string? KeepFoldersFile { get; init; }

    /// <summary>
    /// Null leaves the derived options unchanged.
    /// </summary>
    public Func<InPlaceOptions, InPlaceOptions>? Tune { get; init; }

    public Func<string, string>? Unregister { get; init; }

    public Func<FloSyncFolder, IReadOnlyList<string>> PinFolders { get; init; } =
        _ => Array.Empty<string>();

    public Func<FloSyncFolder, bool> PlainHere { get; init; } = _ => false;

    public Func<string, bool>? Pin { get; init; }

    public Func<string, bool>? IsPinned { get; init; }

    public Func<string, bool>? Unpin { get; init; }
}
