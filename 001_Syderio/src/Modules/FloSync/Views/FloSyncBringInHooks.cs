/*
 * Holds swappable delegates for bring-in work; running, resuming, undoing and folder picking may
 * be null, while scanning and backgrounding have defaults.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Views;

public sealed class FloSyncBringInHooks
{
    public Func<BringInRequest, IProgress<MoveProgress>, CancellationToken, Task<BringInResult>>? Run { get; init; }
    public Func<string, IProgress<MoveProgress>, CancellationToken, Task<BringInResult>>? Resume { get; init; }
    public Func<string, BringInResult>? Undo { get; init; }
    public Func<string>? PickFolder { get; init; }
    /// <summary>
    /// By default, scans through FloSyncService.ScanFolder.
    /// </summary>
    public Func<string, BringInMode, CancellationToken, MoveScan> Scan { get; init; } =
        (path, mode, ct) => FloSyncService.ScanFolder(path, mode, ct);
    /// <summary>
    /// By default, runs the scan on the thread pool via Task.Run.
    /// </summary>
    public Func<Func<MoveScan>, Task<MoveScan>> Background { get; init; } = f => Task.Run(f);

}
