/*
 * Defines the read-only view data behind FloSync status: per-device and per-event records, plus a
 * snapshot object that gathers folder status, devices, events and many other lists, all set once
 * through init properties. It also holds the service's lookup of Syncthing folders that are shared
 * and not paused. That lookup reads the Syncthing config over the API and keeps the result for a
 * short time, so repeated calls within that window skip a new request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Every field after the first six is optional, so a view can be built from identity, connection
/// state and transfer rates alone. InRegistry defaults to true; the other extras default to empty
/// strings, null or false.
/// </summary>
public sealed record FloSyncDeviceView(string DeviceId, string Name, bool IsThisPc, bool Connected, double InBytesPerSec, double OutBytesPerSec,
    string Machine = "", string UserLabel = "", DateTime? LastSeenUtc = null, bool InRegistry = true, string? CustomName = null,
    bool KeepAll = false, string? AppVersion = null, string? AppKind = null, DateTime? AppVersionSinceUtc = null, FloSyncLockState? Locks = null,
    IReadOnlyList<DriveEncryptionEntry>? DriveEncryption = null, MachineLoad? Load = null, IReadOnlyList<ReportedProblem>? Problems = null,
    FloSyncHoldMark? Hold = null);

public sealed record FloSyncEventView(DateTime TimeLocal, string File, string Action, string? FolderName = null, string? FolderId = null);

/// <summary>
/// Collections default to empty instances rather than null, so readers can enumerate any list or
/// dictionary on a snapshot that left it unset. OnDemand, Takeover, Latest and the warning strings
/// stay null when absent.
/// </summary>
public sealed class FloSyncSnapshot
{
    public string FolderStatus { get; init; } = "";
    public string? Problem { get; init; }
    public string? Warning { get; init; }
    public double FolderPercent { get; init; }
    public long NeedBytes { get; init; }
    public List<FloSyncDeviceView> Devices { get; init; } = new();
    public List<FloSyncFolderView> Folders { get; init; } = new();
    public List<FloSyncEventView> Events { get; init; } = new();
    public List<CloudCopySnapshot> Cloud { get; init; } = new();
    public OnDemandSnapshot? OnDemand { get; init; }
    public TakeoverSnapshot? Takeover { get; init; }
    public FloSyncLatestVersions? Latest { get; init; }
    public string? DiskWarning { get; init; }
    public bool DiskWarningEarly { get; init; }
    public bool SystemFolderReady { get; init; }
    public string? SharedDiskWarning { get; init; }
    public List<FloSyncConflictCopy> ConflictCopies { get; init; } = new();
    public List<PcLink> Links { get; init; } = new();
    public IReadOnlyList<FloSyncRemovedPc> RemovedPcs { get; init; } = Array.Empty<FloSyncRemovedPc>();
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, AccessHolds.HoldWait>> LettingGo { get; init; } = new Dictionary<string, IReadOnlyDictionary<string, AccessHolds.HoldWait>>();
    public IReadOnlyCollection<string> NoFoldersYet { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, IReadOnlyList<AccessHolds.HoldRemoving>> Removing { get; init; } = new Dictionary<string, IReadOnlyList<AccessHolds.HoldRemoving>>();
    public IReadOnlyList<string> OrphanTicks { get; init; } = Array.Empty<string>();
    public List<FloSyncPhoneView> Phones { get; init; } = new();
    public IReadOnlyList<RemovalNotice> RemovalNotices { get; init; } = Array.Empty<RemovalNotice>();
    public IReadOnlyDictionary<string, FloSyncBusyList> Getting { get; init; } = new Dictionary<string, FloSyncBusyList>();
}

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>The folders Syncthing shares that are not paused, as (ID, path), read from its config and cached for a short while.</summary>
    private async Task<IReadOnlyList<(string Id, string Path)>> GetSyncedFoldersAsync(SyncthingApiClient api, CancellationToken ct)
    {
        // The cached list is reused only while it is both fresh and non-empty. An empty result,
        // such as one from a missing config, forces a new config read on every call.
        if (DateTime.UtcNow - _syncedFoldersReadUtc < SyncedFoldersCacheFor && _syncedFolders.Count > 0)
        {
            return _syncedFolders;
        }

        JsonObject? config = await api.GetConfigAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        List<(string Id, string Path)> list = new();
        // A null config, or one without a folders array, yields an empty list; array entries that
        // are not objects are skipped.
        if (config?["folders"] is JsonArray folders)
        {
            foreach (JsonObject folder in folders.OfType<JsonObject>())
            {
                string? id = folder["id"]?.ToString();
                string? path = folder["path"]?.ToString();
                // A missing or non-boolean paused entry counts as not paused, so such a folder is
                // kept.
                bool paused = folder["paused"] is JsonValue pausedValue && pausedValue.TryGetValue(out bool value) && value;
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(path) && !paused)
                {
                    list.Add((id, path));
                }
            }
        }

        // The list and its read time are stored together, so the freshness check above measures
        // age from this read.
        _syncedFolders = list;
        _syncedFoldersReadUtc = DateTime.UtcNow;
        return list;
    }
}
