/*
 * Describes the source, actor and basis of a time block mutation.
 */
namespace Syderio.Services;

public sealed record TimeBlockMutationContext(
    string EventSource,
    string ActorType,
    string ActorId,
    string BasisType,
    string BasisKey,
    string? MetadataJson = null,
    string? TxGroupId = null);
