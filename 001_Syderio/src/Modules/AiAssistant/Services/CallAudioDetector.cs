/*
 * Polls every half second and samples two things: the audio sessions on the default playback
 * device and the list of running processes. Both are grouped by the family string from
 * CommunicationCallStateDetector.Family, and each family gets one observation that a
 * CallFamilyLivenessTracker uses to decide when a call starts or ends. Start runs the loop on the
 * thread pool, StopAsync cancels and awaits it, and Dispose cancels and waits briefly. The
 * optional DetectionGate probe and the CallDetected and CallEnded events run on the polling thread
 * while _gate is held. Errors from a poll or from the gate go to PollFaulted, and the loop keeps
 * running.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Syderio.Modules.AiAssistant.Services;

public sealed class CallAudioDetector : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// An active session whose peak is at or above this value counts as audible. A session peaking
    /// at 0.01 still counts as active audio, but it is not audible.
    /// </summary>
    private const float ActivePeakThreshold = 0.015f;

    /// <summary>
    /// Guards _pollTask and every use of _liveness.
    /// </summary>
    private readonly object _gate = new();
    private readonly CallFamilyLivenessTracker _liveness = new();
    /// <summary>
    /// Start replaces this source once it has been cancelled, so the detector can be restarted
    /// after StopAsync.
    /// </summary>
    private CancellationTokenSource _stop = new();
    private Task? _pollTask;
    private bool _disposed;

    public event EventHandler<CallAudioEventArgs>? CallDetected;
    public event EventHandler<CallAudioEventArgs>? CallEnded;
    public event EventHandler<Exception>? PollFaulted;
    /// <summary>
    /// Asked only when the tracker requests a call-control probe, and its answer becomes
    /// HasCallControl. When no gate is set, the probe reads as false, and the tracker detects a
    /// call only after a true probe.
    /// </summary>
    public Func<CallAudioEventArgs, bool>? DetectionGate { get; set; }

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(CallAudioDetector));
            // Calling Start while a loop is already running does nothing.
            if (_pollTask is not null) return;
            if (_stop.IsCancellationRequested)
            {
                _stop.Dispose();
                _stop = new CancellationTokenSource();
            }
            _pollTask = Task.Run(PollLoopAsync);
        }
    }

    public async Task StopAsync()
    {
        Task? task;
        lock (_gate)
        {
            task = _pollTask;
        }
        _stop.Cancel();
        // The await happens after the lock is released, because the loop's final PollOnce needs
        // _gate to finish.
        if (task is not null)
            await task.ConfigureAwait(false);
        // Clearing the task lets a later Start launch a new loop, and that Start also sees the
        // cancelled token and replaces it.
        lock (_gate) { _pollTask = null; }
    }

    private async Task PollLoopAsync()
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // The do-while polls once right away, before the first timer tick.
            do
            {
                try
                {
                    PollOnce(DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    // An exception from one poll is reported here and does not stop later ticks.
                    PollFaulted?.Invoke(this, ex);
                }
            }
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Builds the audio and process snapshots without the lock, then evaluates families under
    /// _gate. Families the tracker already knows are included, so a family whose audio and
    /// processes have vanished still gets an observation that can end its call.
    /// </summary>
    private void PollOnce(DateTime now)
    {
        var audioByFamily = new Dictionary<string, List<AudioObservation>>(StringComparer.Ordinal);

        using (var enumerator = new MMDeviceEnumerator())
        {
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                var pid = (int)session.GetProcessID;
                // Sessions without a positive process id are skipped.
                if (pid <= 0)
                    continue;

                string name;
                try
                {
                    // The process may exit between listing the session and this lookup. Any
                    // failure here skips the session.
                    using var process = Process.GetProcessById(pid);
                    name = process.ProcessName;
                }
                catch
                {
                    continue;
                }

                var family = CommunicationCallStateDetector.Family(name);
                // Only active sessions whose process name maps to a non-empty family are recorded.
                if (family.Length == 0 || session.State != AudioSessionState.AudioSessionStateActive)
                    continue;

                var peak = 0f;
                try
                {
                    // If reading the meter fails, the session is still recorded with peak 0, so it
                    // counts as active but not audible.
                    peak = session.AudioMeterInformation.MasterPeakValue;
                }
                catch
                {
                }

                if (!audioByFamily.TryGetValue(family, out var observations))
                {
                    observations = new List<AudioObservation>();
                    audioByFamily.Add(family, observations);
                }
                observations.Add(new AudioObservation(pid, name, peak));
            }
        }

        var processesByFamily = new Dictionary<string, List<ProcessObservation>>(StringComparer.Ordinal);
        foreach (var process in Process.GetProcesses())
        {
            // Each process from GetProcesses is disposed once its name and id have been read.
            using (process)
            {
                string name;
                try
                {
                    name = process.ProcessName;
                }
                catch
                {
                    continue;
                }

                var family = CommunicationCallStateDetector.Family(name);
                if (family.Length == 0)
                    continue;

                if (!processesByFamily.TryGetValue(family, out var observations))
                {
                    observations = new List<ProcessObservation>();
                    processesByFamily.Add(family, observations);
                }
                observations.Add(new ProcessObservation(process.Id, name));
            }
        }

        lock (_gate)
        {
            var families = _liveness.KnownFamilies
                .Concat(audioByFamily.Keys)
                .Concat(processesByFamily.Keys)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            foreach (var family in families)
            {
                audioByFamily.TryGetValue(family, out var audio);
                processesByFamily.TryGetValue(family, out var processes);

                // The loudest session supplies the event's process id, name and peak. For peaks of
                // 0.2 at pid 40 and 0.5 at pid 12, the event uses pid 12 with peak 0.5. Without
                // audio, the family's lowest process id is used, and without either, id 0 and the
                // family name.
                var loudest = audio?.OrderByDescending(item => item.Peak).FirstOrDefault();
                var firstProcess = processes?.OrderBy(item => item.ProcessId).FirstOrDefault();

                var processId = loudest?.ProcessId ?? firstProcess?.ProcessId ?? 0;
                var processName = loudest?.ProcessName ?? firstProcess?.ProcessName ?? family;
                var peak = loudest?.Peak ?? 0f;
                var hasActiveAudio = audio is { Count: > 0 };
                // Peaks of 0.01 and 0.02 make the family audible, because 0.02 ≥ 0.015.
                var hasAudibleAudio = audio?.Any(item => item.Peak >= ActivePeakThreshold) ?? false;

                var args = new CallAudioEventArgs(processId, processName, peak, now, true);
                // Stays null when no probe runs, and the tracker then reuses the last probe
                // result.
                bool? hasCallControl = null;
                if (_liveness.ShouldProbeCallControl(family, now, hasActiveAudio, hasAudibleAudio))
                {
                    try
                    {
                        hasCallControl = DetectionGate?.Invoke(args) ?? false;
                    }
                    catch (Exception ex)
                    {
                        PollFaulted?.Invoke(this, ex);
                        // A gate that throws is treated as reporting no call control.
                        hasCallControl = false;
                    }
                }

                var transition = _liveness.Observe(new CallFamilyObservation(
                    family,
                    args,
                    processes is { Count: > 0 },
                    hasActiveAudio,
                    hasAudibleAudio,
                    hasCallControl,
                    now));

                // Observe returns at most one transition per family per poll.
                if (transition is { } change)
                {
                    if (change.Kind == CallFamilyTransitionKind.Detected)
                        CallDetected?.Invoke(this, change.Event);
                    else
                        CallEnded?.Invoke(this, change.Event);
                }
            }
        }
    }

    /// <summary>
    /// Does not take _gate. It waits up to two seconds for the loop, ignores any error from that
    /// wait, and a second call returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        try { _pollTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _stop.Dispose();
    }

    private sealed record AudioObservation(int ProcessId, string ProcessName, float Peak);

    private sealed record ProcessObservation(int ProcessId, string ProcessName);
}
