namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The payload envelope packed into the provider handover key and restored on the target.
/// </summary>
public sealed record HandoverPayload(
    string Token,
    CloudDriveInfo Drive,
    string? CompanyId);

/// <summary>
/// The metadata of a signed handover request: the provider, the handover id, the target device and its
/// key fingerprint, and the device that made the request.
/// </summary>
public sealed record HandoverMeta(
    CloudProvider Provider,
    string HandoverId,
    string TargetDeviceId,
    string TargetFingerprint,
    string FromDeviceId,
    string FromName,
    DateTime CreatedUtc);
