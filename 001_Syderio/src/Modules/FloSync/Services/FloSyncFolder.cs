using System;

namespace Syderio.Modules.FloSync.Services;

// one folder entry as the FloSync cloud creates and lists it. ServerCopy is the creator's choice
// of what the cloud mirror holds ('full' or 'placeholders').
public sealed record FloSyncFolder(string Id, string Name, string RelativePath, string CreatedBy = "",
    DateTime? CreatedUtc = default, string? ForDeviceId = null, bool Takeover = false,
    string? TakeoverFrom = null, string ServerCopy = "full")
{
    /// <summary>
    /// The match on this id is ordinal, so the case must match exactly.
    /// </summary>
    public bool IsTrial => string.Equals(Id, "flosync-test", StringComparison.Ordinal);

    /// <summary>
    /// A null or padded value is read as 'placeholders' only after trimming, and the case is
    /// ignored. Any other value means a full copy.
    /// </summary>
    public bool ServerKeepsPlaceholdersOnly =>
        string.Equals((ServerCopy ?? "").Trim(), "placeholders", StringComparison.OrdinalIgnoreCase);

    // an entry that belongs to a single device
    public bool IsDeviceEntry => !string.IsNullOrEmpty(ForDeviceId);

    public LocalPathMap? LocalPaths { get; init; }

    // the local path a device keeps this folder at, or null when none is recorded.
    public string? LocalPathFor(string deviceId)
    {
        // A device entry never maps local paths. The device id is trimmed before lookup, and a
        // blank stored path is treated as none recorded.
        if (IsDeviceEntry || LocalPaths == null || string.IsNullOrWhiteSpace(deviceId)
            || !LocalPaths.TryGetValue(deviceId.Trim(), out var path) || string.IsNullOrWhiteSpace(path))
            return null;
        return path;
    }

    public string CloudName => Name;

    public bool IsTakeover => Takeover;

    public bool Removed { get; init; }

    public DateTime? RemovedUtc { get; init; }

    public FolderSkip? Skip { get; init; }

    public FolderCodeTree? CodeTree { get; init; }

    public FolderKeepList? KeepOnEveryPc { get; init; }

    public JsonExtras? Extra { get; init; }
}
