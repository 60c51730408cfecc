using System;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// For Ended, End is the last time the meeting was seen, not the time the close was observed.
/// </summary>
public sealed record MeetingLaneEvent(MeetingLaneEventKind Kind, MeetingSession Session, DateTime Start, DateTime End);

/// <summary>
/// The lane's open/close state. One mic-in-use probe is not a meeting and one absent probe is not
/// the end of one, so both flips are debounced.
/// </summary>
public sealed class MeetingLaneTracker
{
    /// <summary>
    /// A presence must persist this long from its first sighting before a session opens; the
    /// session is then backdated to that first sighting.
    /// </summary>
    public static readonly TimeSpan StartDebounce = TimeSpan.FromSeconds(55);
    public static readonly TimeSpan EndGrace = TimeSpan.FromMinutes(2);

    public MeetingSession? Current { get; private set; }
    private MeetingPresence? _candidate;

    public MeetingLaneEvent? Observe(DateTime now, MeetingPresence? presence)
    {
        // While the parallel lane is closed no probe opens a meeting, and debounced state is
        // dropped so it cannot carry one across.
        if (!TimeBlockPolicy.ParallelLaneOpen(now))
        {
            // Clearing Current here drops an open session without emitting Ended.
            _candidate = null;
            Current = null;
            return null;
        }

        if (presence != null)
        {
            if (Current == null)
            {
                // The first presence sets the start time and app. Later probes only advance the
                // clock, and the title comes from the latest probe.
                _candidate ??= presence;
                if (now - _candidate.ObservedAt < StartDebounce) return null;
                Current = new MeetingSession(_candidate.App, presence.Title, _candidate.ObservedAt) { LastSeen = now };
                _candidate = null;
                return new MeetingLaneEvent(MeetingLaneEventKind.Started, Current, Current.StartedAt, now);
            }
            Current.LastSeen = now;
            // A generic title never replaces a specific one already held, so a switch to an idle
            // view keeps the meeting name.
            if (!MeetingPresenceRule.IsGenericTitle(presence.Title, presence.App) && presence.Title != Current.Title)
                Current.Title = presence.Title;
            return new MeetingLaneEvent(MeetingLaneEventKind.Continued, Current, Current.StartedAt, now);
        }
        else
        {
            // A single absent probe resets the start debounce, so an opening needs an unbroken run
            // of presence.
            _candidate = null;
            // A probe that returns before the grace period runs out continues the same session,
            // which bridges short gaps.
            if (Current != null && now - Current.LastSeen >= EndGrace)
            {
                var closed = Current;
                Current = null;
                return new MeetingLaneEvent(MeetingLaneEventKind.Ended, closed, closed.StartedAt, closed.LastSeen);
            }
        }
        return null;
    }
}
