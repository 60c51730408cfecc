/*
 * Ties one fault handler to one recorder for this object's lifetime. The handler is attached in
 * the constructor and detached on dispose.
 */
using System.Threading;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Subscribes a handler to the recorder's fault event and unsubscribes it once on dispose.
/// </summary>
internal sealed class MeetingCaptureFaultSubscription : IDisposable
{
    private DesktopMeetingRecorder? _recorder;
    private EventHandler<RecorderFaultEventArgs>? _handler;

    public MeetingCaptureFaultSubscription(
        DesktopMeetingRecorder recorder,
        EventHandler<RecorderFaultEventArgs> handler)
    {
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        recorder.Faulted += handler;
    }

    public void Dispose()
    {
        // Both fields are swapped to null atomically, so only the first Dispose sees them and
        // detaches the handler. Later or concurrent calls do nothing.
        var recorder = Interlocked.Exchange(ref _recorder, null);
        var handler = Interlocked.Exchange(ref _handler, null);
        if (recorder is not null && handler is not null)
            recorder.Faulted -= handler;
    }
}
