using System.Threading;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Runs the release action for one reserved meeting review session at most once.
/// </summary>
internal sealed class MeetingReviewReservationLease
{
    private Action? _release;

    public MeetingReviewReservationLease(Action release)
    {
        _release = release ?? throw new ArgumentNullException(nameof(release));
    }

    public void Release()
    {
        // The exchange lets only the first caller get the action, so concurrent or repeated
        // releases run it at most once.
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
