/*
 * Two event-argument types check their payload when constructed, so handlers always get a non-null
 * recording that is either reviewable or has a non-empty id.
 */
using System;
using System.Windows;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.AiAssistant.Views;

public sealed class MeetingRecordingReviewRequestedEventArgs : EventArgs
{
    public MeetingRecordingReviewRequestedEventArgs(MeetingRecordingSession session)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        // The null check above runs first, so Session is never null here; sessions whose CanReview
        // is false are rejected.
        if (!Session.CanReview)
        {
            throw new ArgumentException(
                "This meeting recording does not yet have a safe transcription copy.",
                nameof(session));
        }
    }

    public MeetingRecordingSession Session { get; }
}

public sealed class SharedMeetingProcessingRequestedEventArgs : EventArgs
{
    public SharedMeetingProcessingRequestedEventArgs(SharedMeetingRecording recording)
    {
        Recording = recording ?? throw new ArgumentNullException(nameof(recording));
        // A Guid.Empty id counts as missing and is rejected.
        if (Recording.Id == Guid.Empty)
        {
            throw new ArgumentException("The shared meeting recording id is missing.", nameof(recording));
        }
    }

    public SharedMeetingRecording Recording { get; }
}
