using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// Turns markers into the quiet intervals they describe.
    /// </summary>
    public static class QuietMarkers
    {
        /// <summary>
        /// Markers closer together than this continue the same quiet interval.
        /// </summary>
        public static readonly TimeSpan ContinuityGap = TimeSpan.FromMinutes(10);

        /// <summary>
        /// A shutdown followed by an unlock, resume or startup sooner than this
        /// yields no quiet interval.
        /// </summary>
        public static readonly TimeSpan MinShutdown = TimeSpan.FromMinutes(5);

        /// <summary>How far an idle or lock interval reaches past its last marker
        /// when nothing closes it sooner.</summary>
        public static readonly TimeSpan Period = TimeSpan.FromMinutes(5);

        /// <summary>Quiet intervals within [ ..horizon], minus paused intervals.
        /// Intervals fully covered by a pause are dropped, not trimmed.</summary>
        public static List<(DateTime Start, DateTime Close)> Intervals(IEnumerable<QuietMarker> markers, DateTime horizon)
        {
            // Markers are enumerated twice, once per pass, so a lazy sequence is materialised
            // first.
            var list = markers as IReadOnlyList<QuietMarker> ?? markers.ToList();
            var quiet = QuietIntervals(list, horizon);
            var paused = PausedIntervals(list, horizon);
            // With no pauses the quiet list is returned as is.
            return paused.Count == 0 ? quiet : Subtract(quiet, paused);
        }

        /// <summary>A pause-start with no matching pause-end yet (still held) is
        /// bounded by the horizon, same as an unclosed non-pause interval.</summary>
        public static List<(DateTime Start, DateTime Close)> PausedIntervals(IEnumerable<QuietMarker> markers, DateTime horizon)
        {
            var result = new List<(DateTime, DateTime)>();
            DateTime? start = null;
            foreach (var m in markers.OrderBy(x => x.Time))
            {
                // A repeated pause-start keeps the earliest start.
                if (m.Kind == "pause-start") { start ??= m.Time; }
                else if (m.Kind == "pause-end" && start is { } s)
                {
                    // A pause-end past the horizon is clipped to it; a pause-end with no open
                    // start is ignored.
                    var edge = m.Time < horizon ? m.Time : horizon;
                    if (edge > s) result.Add((s, edge));
                    start = null;
                }
            }
            if (start is { } open && horizon > open) result.Add((open, horizon));
            return result;
        }

        /// <summary>Source minus every cut; empty results (exactly covered)
        /// are dropped.</summary>
        public static List<(DateTime Start, DateTime Close)> Subtract(IEnumerable<(DateTime Start, DateTime Close)> source, IReadOnlyList<(DateTime Start, DateTime Close)> cut)
        {
            var result = new List<(DateTime, DateTime)>();
            foreach (var (s, e) in source)
            {
                var pieceStart = s;
                // Cuts are walked in start order so pieceStart only moves forward. Example:
                // 10:00–11:00 minus 10:15–10:30 gives 10:00–10:15 and 10:30–11:00.
                foreach (var (x0, x1) in cut.OrderBy(c => c.Start))
                {
                    if (x1 <= pieceStart || x0 >= e) continue;
                    if (x0 > pieceStart) result.Add((pieceStart, x0));
                    // A cut nested in an earlier, longer cut must not move pieceStart back.
                    if (x1 > pieceStart) pieceStart = x1;
                    if (pieceStart >= e) break;
                }
                if (pieceStart < e) result.Add((pieceStart, e));
            }
            return result;
        }

        private static List<(DateTime Start, DateTime Close)> QuietIntervals(IEnumerable<QuietMarker> markers, DateTime horizon)
        {
            var result = new List<(DateTime, DateTime)>();
            DateTime? start = null;
            var end = DateTime.MinValue;
            var suspended = false;
            var shutdown = false;

            void Close(DateTime edge)
            {
                // Every interval is clipped to the horizon, and empty or inverted ones are
                // dropped.
                var e = edge < horizon ? edge : horizon;
                if (start is { } s && e > s) result.Add((s, e));
                start = null;
                suspended = false;
                shutdown = false;
            }

            foreach (var m in markers.OrderBy(x => x.Time))
            {
                switch (m.Kind)
                {
                    case "unlock" or "resume" or "startup":
                        // A shutdown undone within the threshold leaves no interval.
                        if (start is not null && shutdown && m.Time - start.Value < MinShutdown) { start = null; suspended = false; shutdown = false; break; }
                        // After suspend or shutdown, or with the last idle marker at most 10
                        // minutes back, the interval ends at this event; otherwise it ends at the
                        // last marker plus Period.
                        if (start is { } ws) Close(suspended || m.Time - end <= ContinuityGap ? m.Time : end + Period);
                        break;
                    case "suspend" or "shutdown":
                        // A new suspend or shutdown closes any open interval before starting its
                        // own.
                        if (start is { } prev) Close(suspended || m.Time - end <= ContinuityGap ? m.Time : end + Period);
                        start = m.Time;
                        end = m.Time;
                        suspended = true;
                        shutdown = m.Kind == "shutdown";
                        break;
                    case "idle-start" or "idle" or "lock":
                        // A marker within the gap of the previous one extends the open interval;
                        // otherwise the open interval is closed and a new one begins.
                        if (start is not null && !suspended && m.Time - end <= ContinuityGap) end = m.Time;
                        else
                        {
                            // A suspended interval runs until this marker; an idle or lock
                            // interval is credited only Period past its last marker.
                            if (start is { } cut) Close(suspended ? m.Time : end + Period);
                            start = m.Time;
                            end = m.Time;
                            suspended = false;
                            shutdown = false;
                        }
                        break;
                }
            }

            // An open suspend or shutdown lasts up to the horizon, while idle or lock stops at its
            // last marker plus Period.
            if (start is { }) Close(suspended ? horizon : end + Period);
            return result;
        }
    }
}
