using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Context from the exact pending shared recording, carried into the worker
/// together with its processing claim.
/// </summary>
public sealed record MeetingSharedProcessingContext(
    SharedMeetingRecording Recording,
    SharedMeetingProcessingClaim Claim,
    MeetingSharedRecordingService Service,
    bool LocalRecorderOwnsSession);

/// <summary>
/// Bundles the finished local recording, its session metadata and the shared processing context
/// that travels on to the worker.
/// </summary>
public sealed record MeetingRecordingPlanResult(
    DesktopMeetingRecordingResult Recording,
    MeetingRecordingSessionMetadata Metadata,
    MeetingSharedProcessingContext ProcessingContext);
