/*
 * Lists the fourteen statuses a recording session can hold, from Recording to Filed. The values
 * are implicit, 0 for Recording up to 13 for Filed, so inserting or moving a member renumbers
 * every member after it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.AiAssistant.Services
{
    public enum MeetingRecordingSessionStatus
    {
        Recording,
        Finalising,
        ChoosingOutputs,
        UploadingSharedCopy,
        SharedReady,
        Processing,
        ReadyToReview,
        Transcribing,
        TranscriptionFailed,
        TranscriptReady,
        DraftReady,
        FinalisingOutputs,
        NeedsAttention,
        Filed,
    }
}
