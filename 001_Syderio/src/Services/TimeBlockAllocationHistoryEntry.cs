namespace Syderio.Services;

/// <summary>
/// One row of the time-block allocation history.
/// </summary>
public sealed record TimeBlockAllocationHistoryEntry(
    long Id,
    string LogicalBlockId,
    string DecisionChainId,
    long? SupersedesHistoryId,
    string TxGroupId,
    string OccurredUtc,
    string MutationKind,
    string EventSource,
    string ActorType,
    string ActorId,
    string BasisType,
    string BasisKey,
    string Date,
    string StartTime,
    string EndTime,
    string? ProjectName,
    string? Confidence,
    bool IsConfirmed,
    long? PhysicalBlockRowId,
    string MetadataJson,
    string? Description = null);
