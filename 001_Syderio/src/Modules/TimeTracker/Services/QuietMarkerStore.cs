using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// A single piece of inactivity evidence: at @Time an event of @Kind
    /// (for example "lock", "unlock", "suspend", "resume", "shutdown",
    /// "startup", "idle-start", "idle", "pause-start", "pause-end") was recorded.
    /// </summary>
    public sealed record QuietMarker(DateTime Time, string Kind);

    /// <summary>
    /// Small per-day log of inactivity evidence: one file per day, one line
    /// per event. Files older than two weeks are removed when the store is created.
    /// </summary>
    public sealed class QuietMarkerStore
    {
        private readonly string _folder;

        /// <summary>
        /// Per-user local data folder, so each Windows account keeps its own marker log.
        /// </summary>
        public static string DefaultFolder() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "quiet");

        public QuietMarkerStore(string folder)
        {
            _folder = folder;
            // A failure while pruning must not stop the store from being created, so any exception
            // is swallowed here.
            try { Prune(); } catch { /* retention is best-effort */ }
        }

        readonly object _gate = new();

        private string PathFor(DateTime day) =>
            Path.Combine(_folder, "quiet-" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");

        /// <summary>
        /// Never throws: a marker that cannot be written is logged and dropped, so callers in event
        /// handlers need no guard.
        /// </summary>
        public void Append(DateTime time, string kind)
        {
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(_folder);
                    // The file is picked by the event's own date, not today's, so an idle-start
                    // backdated over midnight lands in the previous day's file.
                    File.AppendAllText(PathFor(time), time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "|" + kind + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[QuietMarker] not written: " + ex.Message);
            }
        }

        public List<QuietMarker> Read(DateTime day)
        {
            var list = new List<QuietMarker>();
            try
            {
                var path = PathFor(day);
                string[] lines;
                // The lock covers only the file access, so parsing runs outside it; a missing file
                // yields an empty list.
                lock (_gate) { if (!File.Exists(path)) return list; lines = File.ReadAllLines(path); }
                foreach (var line in lines)
                {
                    var bar = line.IndexOf('|');
                    // Lines with no bar or a malformed time are skipped rather than failing the
                    // whole day.
                    if (bar < 0 || !TimeSpan.TryParseExact(line[..bar], @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var time)) continue;
                    list.Add(new QuietMarker(day.Date + time, line[(bar + 1)..].Trim()));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[QuietMarker] not read: " + ex.Message);
            }
            // Sorted by time because backdated idle-start lines can be appended after later
            // events.
            return list.OrderBy(m => m.Time).ToList();
        }

        /// <summary>
        /// The markers of a day, plus what carries in from the previous day:
        /// if the previous day's last event was a suspend or shutdown and this
        /// day has no marker at midnight, that state is repeated at 00:00.
        /// </summary>
        public List<QuietMarker> ReadWithCarry(DateTime day)
        {
            // Markers are returned in time order, so inserting at index 0 keeps the list sorted
            // when the inserted time is 00:00.
            var markers = Read(day);
            var prev = Read(day.Date.AddDays(-1));
            var last = prev.LastOrDefault();
            if (last != null
                && (last.Kind == "suspend" || last.Kind == "shutdown")
                && !markers.Any(m => m.Time <= day.Date))
                markers.Insert(0, new QuietMarker(day.Date, last.Kind));
            // Same treatment for an open pause that crossed midnight: if the
            // previous day ended with a pause still open and this day has no
            // pause event at midnight, prepend a pause-start at 00:00.
            var prevPause = prev.LastOrDefault(m => m.Kind == "pause-start" || m.Kind == "pause-end");
            // Only the last pause event of the previous day counts: a pause-start followed by a
            // pause-end closed before midnight.
            if (prevPause != null && prevPause.Kind == "pause-start"
                && !markers.Any(m => (m.Kind == "pause-start" || m.Kind == "pause-end") && m.Time <= day.Date))
                markers.Insert(0, new QuietMarker(day.Date, "pause-start"));
            return markers;
        }

        private void Prune()
        {
            if (!Directory.Exists(_folder)) return;
            // Age is judged by last write time, not by the date in the file name.
            foreach (var file in Directory.GetFiles(_folder, "quiet-*.log"))
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-14)) File.Delete(file);
        }
    }

    /// <summary>
    /// Feeds the quiet-marker store from live events and from periodic idle checks.
    /// </summary>
    public sealed class QuietMarkerRecorder
    {
        private readonly QuietMarkerStore _store;

        /// <summary>Idle is sampled, not reported: one marker when it opens, then one every period
        /// while it lasts.</summary>
        public static readonly TimeSpan IdleEvery = TimeSpan.FromMinutes(5);
        private bool _idleOpen;
        private DateTime _lastIdleWrite = DateTime.MinValue;

        public QuietMarkerRecorder(QuietMarkerStore store) { _store = store; }

        /// <summary>
        /// Periodic tick: keeps an idle interval evidenced while it lasts.
        /// </summary>
        public void Tick(DateTime now, bool idle, TimeSpan idleFor)
        {
            // Any non-idle tick closes the idle run, so the next idle tick starts a fresh
            // idle-start.
            if (!idle) { _idleOpen = false; return; }

            if (!_idleOpen)
            {
                _idleOpen = true;
                // The threshold passed a few minutes ago: the interval opened then, not now.
                var began = idleFor > TimeSpan.Zero ? now - idleFor : now;
                _store.Append(began, "idle-start");
                _lastIdleWrite = now;
                return;
            }

            // While idle lasts, a marker every 5 minutes keeps successive markers within
            // ContinuityGap (10 min), so the interval stays open.
            if (now - _lastIdleWrite >= IdleEvery) { _store.Append(now, "idle"); _lastIdleWrite = now; }
        }

        /// <summary>A Windows shutdown and a Windows logoff both leave a shutdown marker.</summary>
        public static bool ShutdownMarkerFor(AppExitReason reason) =>
            reason == AppExitReason.WindowsShutdown || reason == AppExitReason.WindowsLogoff;

        /// <summary>Records a shutdown marker for exits that announce a stop.
        /// Returns whether the mark was added.</summary>
        public static bool RecordExit(QuietMarkerStore store, AppExitReason reason, DateTime now)
        {
            if (!ShutdownMarkerFor(reason)) return false;
            store.Append(now, "shutdown");
            return true;
        }

        public void Event(DateTime time, string kind)
        {
            _store.Append(time, kind);
            // These kinds end the idle run, so idle seen after them is recorded as a new
            // idle-start.
            if (kind == "unlock" || kind == "resume" || kind == "startup" || kind == "pause-start" || kind == "pause-end") _idleOpen = false;
        }
    }
}
