using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>One uninterrupted stretch of a single person's time on a computer.</summary>
    internal sealed class TimesheetSessionEntry
    {
        public string Id { get; set; } = "";
        public string Machine { get; set; } = "";
        public string? PersonId { get; set; }
        public TimesheetStoreKind Store { get; set; }
        public DateTime StartLocal { get; set; }
        public DateTime LastSeenLocal { get; set; }
        public bool Ended { get; set; }

        /// <summary>The owner has acknowledged this session - it no longer needs watching.</summary>
        public bool OwnerMirrorAttached { get; set; }
        public bool Migrated { get; set; }
        public string? PersonName { get; set; }
        public string? PersonEmail { get; set; }
    }

    /// <summary>
    /// The session ledger. A session is one person's uninterrupted time on one computer, written as
    /// its own small file when it starts, when it ends, and at a slow heartbeat in between:
    /// {folder}\{yyyyMMddHHmmss}-{nonce}.json.
    ///
    /// Log-off is never explicit. A tidy log-off is one end time; a closed lid is a heartbeat that
    /// stopped. Past the heartbeat either way is right.
    /// </summary>
    internal sealed class TimesheetSessionLedger
    {
        private readonly string _folder;
        private TimesheetSessionEntry? _current;
        private readonly object _gate = new();
        /// <summary>
        /// The Id starts with the local start time to the second; the random 8-hex suffix keeps two
        /// sessions started in the same second from sharing a file.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

        public TimesheetSessionLedger(string folder) => _folder = folder;

        public static string DefaultFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio", "TimesheetSessions");

        public TimesheetSessionEntry? Current { get { lock (_gate) return _current; } }

        /// <summary>Open a session now. Writes the file at once, so a person signing in is on record
        /// even if the PC then goes to sleep.</summary>
        public TimesheetSessionEntry Start(string personId, TimesheetStoreKind store, DateTime nowLocal, string machine,
            string? personName = null, string? personEmail = null)
        {
            lock (_gate)
            {
                _current = new TimesheetSessionEntry
                {
                    Id = nowLocal.ToString("yyyyMMddHHmmss") + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
                    PersonId = TimesheetPerson.Normalise(personId),
                    Store = store,
                    StartLocal = nowLocal,
                    LastSeenLocal = nowLocal,
                    Machine = machine,
                    PersonName = personName,
                    PersonEmail = personEmail
                };
                // Saved before returning so the start is on disk even if no heartbeat ever
                // follows.
                Save(_current);
                return _current;
            }
        }

        /// <summary>Slow heartbeat. What ends a session whose person just walked away or lost power.</summary>
        public void Heartbeat(DateTime nowLocal)
        {
            lock (_gate)
            {
                // An ended session is never revived by a late heartbeat; its end time stays as
                // recorded.
                if (_current == null || _current.Ended) return;
                // LastSeenLocal only moves forward; an earlier clock reading, such as after a
                // clock change, is not written back.
                if (nowLocal > _current.LastSeenLocal) _current.LastSeenLocal = nowLocal;
                Save(_current);
            }
        }

        /// <summary>The owner copied this session into their own database - stop minding it.</summary>
        public void MarkOwnerMirrorAttached()
        {
            lock (_gate)
            {
                if (_current == null || _current.OwnerMirrorAttached) return;
                _current.OwnerMirrorAttached = true;
                Save(_current);
            }
        }

        /// <summary>
        /// Correct who the current session belongs to, part-way through it. Used when the identity
        /// settles after the session began: the app signs in asynchronously, so the first session
        /// of a launch is usually opened with no one signed in, and is attributed to the owner
        /// before any sign-in has resolved. Without the correction, a person's whole session would
        /// reach the owner's timesheet - exactly the bug per-person stores are there to prevent.
        /// </summary>
        public void CorrectPerson(string? personId, DateTime nowLocal, string? personName = null, string? personEmail = null)
        {
            lock (_gate)
            {
                // Unlike Heartbeat, this also applies to an ended session; a null or invalid id
                // clears PersonId rather than being rejected.
                if (_current == null) return;
                _current.PersonId = TimesheetPerson.Normalise(personId);
                _current.PersonName = personName;
                _current.PersonEmail = personEmail;
                if (nowLocal > _current.LastSeenLocal) _current.LastSeenLocal = nowLocal;
                Save(_current);
            }
        }

        /// <summary>A clean end - a different user signed in, or the app closed.</summary>
        public void End(DateTime nowLocal)
        {
            lock (_gate)
            {
                if (_current == null || _current.Ended) return;
                if (nowLocal > _current.LastSeenLocal) _current.LastSeenLocal = nowLocal;
                // LastSeenLocal is the end time; for a session never ended, the last heartbeat
                // stands in for it.
                _current.Ended = true;
                Save(_current);
            }
        }

        public void MarkMigrated(string id)
        {
            lock (_gate)
            {
                // Reads from disk, so a session from an earlier run can be marked; the in-memory
                // current entry is updated too so a later save does not write Migrated back to
                // false.
                var entry = ReadAll().FirstOrDefault(x => x.Id == id);
                if (entry == null) return;
                entry.Migrated = true;
                if (_current?.Id == id) _current.Migrated = true;
                Save(entry);
            }
        }

        /// <summary>Every session this PC has written, oldest first.</summary>
        public List<TimesheetSessionEntry> ReadAll()
        {
            var list = new List<TimesheetSessionEntry>();
            try
            {
                if (!Directory.Exists(_folder)) return list;
                foreach (string file in Directory.EnumerateFiles(_folder, "*.json"))
                {
                    try
                    {
                        // An unreadable file is skipped with a warning, so one corrupt session
                        // does not hide the others.
                        var e = JsonSerializer.Deserialize<TimesheetSessionEntry>(File.ReadAllText(file), Json);
                        if (e != null && !string.IsNullOrWhiteSpace(e.Id)) list.Add(e);
                    }
                    catch (Exception ex) { Logger.Warn($"[SessionLedger] {Path.GetFileName(file)} not read: {ex.Message}"); }
                }
            }
            catch (Exception ex) { Logger.Warn($"[SessionLedger] not read: {ex.Message}"); }
            // The Id breaks ties between sessions with the same start, keeping the order the same
            // between reads.
            return list.OrderBy(e => e.StartLocal).ThenBy(e => e.Id, StringComparer.Ordinal).ToList();
        }

        private void Save(TimesheetSessionEntry e)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                // temp + move: a reader must never see a half-written session
                string final = Path.Combine(_folder, e.Id + ".json");
                // A unique temp name lets two saves of the same session run without sharing a temp
                // file.
                string tmp = final + ".tmp-" + System.Guid.NewGuid().ToString("N");
                File.WriteAllText(tmp, JsonSerializer.Serialize(e, Json));
                // Overwrite replaces the previous snapshot of the same session, so each session is
                // always exactly one file.
                File.Move(tmp, final, overwrite: true);
            }
            catch (Exception ex) { Logger.Warn($"[SessionLedger] not saved: {ex.Message}"); }
        }
    }
}
