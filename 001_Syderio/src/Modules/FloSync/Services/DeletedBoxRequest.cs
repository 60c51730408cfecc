/*
 * Immutable request pairing an entry id with a UTC time and the acting FloSyncActor.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record DeletedBoxRequest(
    string Id,
    string EntryId,
    DateTime WhenUtc,
    FloSyncActor By);
