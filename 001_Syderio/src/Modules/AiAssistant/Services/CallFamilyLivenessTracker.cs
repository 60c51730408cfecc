/*
 * Keeps per-family state that turns raw poll observations into call start and end transitions. A
 * call is detected once audible audio has lasted through the detect debounce and a probe reports
 * call control. It ends when the family's processes have been gone long enough, or when audio and
 * call control have both been absent long enough. State is created only on audible active audio
 * and is dropped when a call ends or when an undetected family has neither process nor audio. All
 * timing uses the timestamps the caller passes in.
 */
namespace Syderio.Modules.AiAssistant.Services;

internal sealed class CallFamilyLivenessTracker
{
    /// <summary>
    /// Audible audio counts from its first audible observation. If it starts at t=0 and polls come
    /// every 0.5 s, the earliest detection is the poll at t=6 that also gets a true probe.
    /// </summary>
    internal static readonly TimeSpan DetectDebounce = TimeSpan.FromSeconds(6);
    /// <summary>
    /// After detection, the call ends once no family process has been seen for this long.
    /// </summary>
    internal static readonly TimeSpan NoProcessEndDebounce = TimeSpan.FromSeconds(5);
    /// <summary>
    /// After detection, the call ends once active audio and call control have both been absent
    /// without a break for this long.
    /// </summary>
    internal static readonly TimeSpan NoAudioAndControlEndDebounce = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The minimum gap between two call-control probes for the same family.
    /// </summary>
    private static readonly TimeSpan ControlProbeInterval = TimeSpan.FromSeconds(2);

    private readonly Dictionary<string, FamilyState> _families =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns a copy, so the caller can enumerate it while Observe removes entries.
    /// </summary>
    public IEnumerable<string> KnownFamilies => _families.Keys.ToArray();

    public bool ShouldProbeCallControl(
        string family,
        DateTime now,
        bool hasActiveAudio,
        bool hasAudibleAudio)
    {
        // For an unknown family, a probe is requested only for audible active audio. The result is
        // recorded, but it cannot detect a call yet, because the debounce starts at that same
        // observation.
        if (!_families.TryGetValue(family, out var state))
            return hasActiveAudio && hasAudibleAudio;

        // DateTime.MinValue means the family has never been probed.
        if (state.LastControlProbeUtc != DateTime.MinValue &&
            now - state.LastControlProbeUtc < ControlProbeInterval)
            return false;

        // Before detection, a probe is allowed only once audio has stayed audible for the full
        // debounce. After detection, a probe runs at every interval so that losing call control is
        // noticed.
        if (!state.Detected)
        {
            return hasActiveAudio && hasAudibleAudio &&
                   state.FirstAudibleUtc is { } firstAudibleUtc &&
                   now - firstAudibleUtc >= DetectDebounce;
        }

        return true;
    }

    public CallFamilyTransition? Observe(CallFamilyObservation observation)
    {
        if (string.IsNullOrWhiteSpace(observation.Family))
            return null;

        if (!_families.TryGetValue(observation.Family, out var state))
        {
            // Families not seen before are stored only when their audio is both active and
            // audible.
            if (!observation.HasActiveAudio || !observation.HasAudibleAudio)
                return null;
            state = new FamilyState(observation.Event, observation.ObservedUtc);
            _families.Add(observation.Family, state);
        }

        state.LastEvent = observation.Event;
        if (observation.HasFamilyProcess)
            state.LastProcessSeenUtc = observation.ObservedUtc;
        if (observation.HasActiveAudio)
            state.LastActiveAudioUtc = observation.ObservedUtc;
        if (observation.HasCallControl is { } hasCallControl)
        {
            state.LastControlProbeUtc = observation.ObservedUtc;
            state.LastControlWasPresent = hasCallControl;
            if (hasCallControl)
                state.LastControlSeenUtc = observation.ObservedUtc;
        }

        if (!state.Detected)
        {
            if (observation.HasActiveAudio && observation.HasAudibleAudio)
            {
                // ??= keeps the earliest timestamp across a run of audible polls, and any
                // non-audible poll resets it.
                var firstAudibleUtc = state.FirstAudibleUtc ??= observation.ObservedUtc;
                if (observation.ObservedUtc - firstAudibleUtc >= DetectDebounce &&
                    observation.HasCallControl is true)
                {
                    state.Detected = true;
                    // Clears any silence timer left from before detection.
                    state.NoAudioAndControlSinceUtc = null;
                    return new CallFamilyTransition(CallFamilyTransitionKind.Detected, state.LastEvent);
                }
            }
            else
            {
                state.FirstAudibleUtc = null;
            }

            // An undetected family with neither a process nor audio is dropped, so KnownFamilies
            // does not keep growing.
            if (!observation.HasFamilyProcess && !observation.HasActiveAudio)
                _families.Remove(observation.Family);
            return null;
        }

        // The process check runs before the silence check. If a process was last seen at t=10 and
        // none is seen at t=15, the call ends.
        if (!observation.HasFamilyProcess &&
            observation.ObservedUtc - state.LastProcessSeenUtc >= NoProcessEndDebounce)
        {
            _families.Remove(observation.Family);
            return new CallFamilyTransition(CallFamilyTransitionKind.Ended, state.LastEvent);
        }

        // Without a probe this poll, the last probe result is used, and it stays false until a
        // probe returns true.
        var callControlPresent = observation.HasCallControl ?? state.LastControlWasPresent;
        if (!observation.HasActiveAudio && !callControlPresent)
        {
            // The timer starts at the first poll with neither audio nor control, and any poll with
            // either one clears it. If it starts at t=100, the call ends at the first such poll at
            // t ≥ 160.
            var noAudioAndControlSinceUtc = state.NoAudioAndControlSinceUtc ??= observation.ObservedUtc;
            if (observation.ObservedUtc - noAudioAndControlSinceUtc >= NoAudioAndControlEndDebounce)
            {
                _families.Remove(observation.Family);
                return new CallFamilyTransition(CallFamilyTransitionKind.Ended, state.LastEvent);
            }
        }
        else
        {
            state.NoAudioAndControlSinceUtc = null;
        }

        return null;
    }

    private sealed class FamilyState
    {
        /// <summary>
        /// Created only on an audible active observation, so the debounce and the last-seen times
        /// all start at the creation time.
        /// </summary>
        public FamilyState(CallAudioEventArgs initialEvent, DateTime now)
        {
            LastEvent = initialEvent;
            FirstAudibleUtc = now;
            LastProcessSeenUtc = now;
            LastActiveAudioUtc = now;
        }

        public CallAudioEventArgs LastEvent { get; set; }
        public DateTime? FirstAudibleUtc { get; set; }
        public DateTime LastProcessSeenUtc { get; set; }
        public DateTime LastActiveAudioUtc { get; set; }
        public DateTime LastControlSeenUtc { get; set; }
        public DateTime LastControlProbeUtc { get; set; }
        public bool LastControlWasPresent { get; set; }
        public DateTime? NoAudioAndControlSinceUtc { get; set; }
        public bool Detected { get; set; }
    }
}
