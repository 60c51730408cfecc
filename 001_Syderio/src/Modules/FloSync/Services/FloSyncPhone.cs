using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

// A phone as the hub records it: one small row per (user, phone).
public sealed record FloSyncPhone(
    string PhoneId,                     // the phone's own id, stable on the device
    string UserId,
    string? Label,                      // what the person named it, or null until they name it
    string PersonName,                  // whose phone this is
    string? Platform,                   // as the client sent it
    string? AppVersion,
    DateTime? LastSeenUtc,              // last announce, or null before the first
    int KeptFiles,                      // what the phone itself reports it kept
    long KeptBytes,
    int? KeepLimitMb,                   // the phone's own keep limit, in MB, or null when it reports none
    DateTime? LastTransferUtc,          // last big pull seen, or null
    long? LastTransferBytes,            // what that pull moved
    DateTime? RemovedUtc)               // stamped when the person removes it
{
    // The target identity: PHONE:{PhoneId}.
    public string TargetId => "PHONE:" + PhoneId;

    /// <summary>
    /// Removal is a stamp rather than a deleted row, so a removed phone still has its record; the
    /// stamp alone decides.
    /// </summary>
    public bool Removed => RemovedUtc is not null;
}
