
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One cloud connection and the state it needs to render, including the device
/// that runs it and the progress of a transfer in flight.
/// </summary>
public sealed record CloudCopySnapshot(
    CloudProvider Provider,
    CloudCopyState State,
    bool Connected,
    int Members,
    DateTime? LastSyncUtc,
    string Message,
    bool Connecting,
    string Text,
    CloudAction Action,
    string? RunnerMachine = null,
    string? RunnerDeviceId = null,
    bool RunInProgress = false,
    CloudAllocationView? Allocation = null,
    bool Transferring = false,
    int TransferringFiles = 0,
    double BytesPerSec = 0,
    IReadOnlyList<CloudFolderResult>? Folders = null,
    long BytesDone = 0,
    long BytesTotal = 0,
    long FilesDone = 0,
    long FilesTotal = 0,
    int? StatusAgeMinutes = null,
    CloudRunFolder? CurrentFolder = null,
    CloudBandwidthLimit? SpeedLimit = null,
    IReadOnlyList<string>? TransferringNames = null)
{
    /// <summary>
    /// The display name is derived from Provider on each read, so it always follows the provider
    /// and is never stored in the record or compared separately by record equality.
    /// </summary>
    public string Name => CloudProviderInfo.DisplayName(Provider);
    /// <summary>
    /// True exactly when an Allocation view is attached; a null Allocation means no device has been
    /// chosen to run this connection, so runner and handover details do not apply.
    /// </summary>
    public bool Allocated => Allocation is not null;

    /// <summary>Same as <see cref="Connected"/>.</summary>
    public bool Linked => Connected;
}

/// <summary>The outcome of a device-code exchange.</summary>
public sealed record CloudConnectResult(bool Ok, string Message);

/// <summary>A device-sync allocation joined with the chosen runner's handover evidence.</summary>
public sealed record CloudAllocationView(
    CloudAllocation Allocation,
    string RunnerName,
    HandoverStatus? RunnerStatus,
    bool HandoverPending)
{
    /// <summary>
    /// The pending handover is current and the runner reports it failed. A
    /// failure recorded under another handover id does not count.
    /// </summary>
    public bool HandoverFailed =>
        HandoverPending && RunnerStatus is { IsFailed: true } &&
        (Allocation.HandoverId is null ||
         string.Equals(RunnerStatus.HandoverId, Allocation.HandoverId, StringComparison.Ordinal));
}
