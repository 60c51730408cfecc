namespace Syderio.Modules.FloSync.Services;

/// <summary>What the Files tab shows about where the data lives — for a
/// cloud drive, who elsewhere holds it.</summary>
public sealed record FloSyncFilesCloud(
    CloudProvider Provider,
    IReadOnlyList<CloudMember> Members,
    CloudAllocation? Allocation = null,
    HandoverStatus? RunnerStatus = null,
    bool HandoverPending = false,
    bool Installed = true);
