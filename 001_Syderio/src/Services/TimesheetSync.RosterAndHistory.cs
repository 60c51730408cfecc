/*
 * Finds a user's recent weekdays that have no logged entry, merges stray per-person CSV files into
 * their canonical file, writes full-day entries, and loads the shared staff roster, project
 * assignments and historic hours. The roster and the assignments follow the same path: read the
 * shared Global CSV, parse it into fields, then snapshot it to the local cache folder. If the live
 * file is missing or unreadable and nothing is already held in memory, that snapshot is loaded
 * instead. The roster load also compares the fresh rows with the previous snapshot and writes back
 * rows that disappeared. Historic hours are read all-or-nothing on every request and filtered
 * afterwards, never cached, and LoadAssignments needs _sharedProjects loaded beforehand to turn
 * indices into project names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Syderio.Helpers;
using Syderio.Models;

namespace Syderio.Services
{
    public partial class TimesheetSync
    {
        /// <summary>
        /// Reports whether the current (non-manager) user has at least one logged entry for
        /// each of their last <paramref name="lookbackWorkingDays"/> working days (weekdays
        /// only — weekends are never required and never counted). Starts from the day before
        /// today: an employee can't be expected to have already logged time for the current,
        /// still-in-progress working day, so "yesterday" is the most-recent day checked. The
        /// range never reaches back before the user's own earliest-ever entry date. Days with
        /// no entries at all are treated as a missed timesheet — there's no explicit "leave
        /// recorded" marker, so an approved leave day shows up here just like any other
        /// unlogged weekday until the user or a manager acts on it; this is a deliberate
        /// reminder, not a claim the day is wrong.
        /// </summary>
        public bool TryGetMissingDaysForCurrentUser(int lookbackWorkingDays, out List<DateTime> missing, out string error)
        {
            // Set up front so that every early return, success or failure, hands back a non-null
            // list.
            missing = new List<DateTime>();

            // The earliest date is fetched first because it both bounds the look-back and
            // separates a brand-new user from a read failure.
            if (!TryGetEarliestEntryDate(_userName, out DateTime? earliest, out error))
            {
                return false; // propagated unchanged — NOT "no history" — so the caller can distinguish a read failure from an empty result
            }
            if (!earliest.HasValue)
            {
                // Genuinely no history at all — a brand-new employee, not an error.
                error = null;
                return true;
            }

            // Walks back from yesterday until lookbackWorkingDays weekdays are covered. Example:
            // today is Monday and lookback is 3; Sunday counts 0, Saturday 0, Friday 1, Thursday
            // 2, Wednesday 3, so cursor stops on Wednesday and Wednesday to Friday are checked. A
            // lookback of 0 or less leaves cursor on yesterday.
            DateTime yesterday = DateTime.Today.AddDays(-1);
            DateTime cursor = yesterday;
            // Yesterday counts toward the total only if it is a weekday. IsWeekday is a local
            // function declared further down, which C# allows to be called before its declaration.
            int weekdays = IsWeekday(cursor) ? 1 : 0;
            while (weekdays < lookbackWorkingDays)
            {
                cursor = cursor.AddDays(-1);
                if (IsWeekday(cursor)) weekdays++;
            }
            if (cursor < earliest.Value.Date) cursor = earliest.Value.Date; // never reach back before the user's own first-ever logged day

            // This happens only when the earliest entry falls on today or later, which pushes
            // cursor past yesterday.
            if (cursor > yesterday)
            {
                // The user's logged history starts after yesterday, so there is nothing
                // older to be missing.
                error = null;
                return true;
            }

            // A single read covers the whole range, both ends inclusive, rather than one query per
            // day.
            if (!TryGetTimeEntries(_userName, cursor, yesterday, out List<TimesheetEntry> entries, out error))
            {
                return false;
            }
            // Taking .Date strips any time part so entries match the midnight day values in the
            // loop below. Several entries on one day collapse into one key.
            HashSet<DateTime> loggedDays = entries.Select(e => e.Date.Date).ToHashSet();
            bool IsWeekday(DateTime d) => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday;

            // Weekends that fall inside the range are skipped. Every remaining day with no entry
            // is reported, oldest first.
            for (DateTime d = cursor.Date; d <= yesterday.Date; d = d.AddDays(1))
            {
                if (!IsWeekday(d)) continue;
                if (!loggedDays.Contains(d)) missing.Add(d);
            }

            error = null;
            return true;
        }
        /// <summary>
        /// Every exception is caught, including any from resolving the folder, and 0 is returned. A
        /// caller therefore can't tell a failure from having nothing to reconcile; only the log
        /// records the reason.
        /// </summary>
        public int ReconcileOrphanCsvsForCurrentUser()
        {
            try
            {
                return ReconcileOrphanCsvs(GetPersonFolder(_userName));
            }
            catch (Exception ex)
            {
                Logger.Warn("ReconcileOrphanCsvsForCurrentUser failed: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Cleans up *.csv filename duplicates in one person's folder. Backups are copied into
        /// an append-only _quarantine\ subfolder under that same person's folder — they're
        /// never deleted, and the originals always move out of their original location.
        /// </summary>
        private static int ReconcileOrphanCsvs(string personFolder)
        {
            // A person with no folder has nothing to reconcile.
            if (!Directory.Exists(personFolder)) return 0;

            // Group the .csv files in a person's folder by their canonical key, case-insensitively.
            // Where no canonical file exists yet, one of them is promoted to canonical before the
            // rest are reconciled.
            var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // GetFiles without a recursion option searches only the top directory, so files
            // already moved into _quarantine are never picked up again.
            foreach (string file in Directory.GetFiles(personFolder, "*.csv"))
            {
                // File names that don't match OrphanCsvPattern are ignored. Capture group 1
                // becomes the key, and the canonical file for that key is key + ".csv".
                Match m = OrphanCsvPattern.Match(Path.GetFileName(file));
                if (!m.Success) continue;
                string key = m.Groups[1].Value;
                if (!grouped.TryGetValue(key, out var list)) grouped[key] = list = new List<string>();
                list.Add(file);
            }
            if (grouped.Count == 0) return 0;

            int reconciled = 0;
            string quarantineFolder = Path.Combine(personFolder, "_quarantine");

            foreach (var (key, paths) in grouped)
            {
                // Keys are grouped case-insensitively, so files that differ only in case share one
                // canonical path.
                string canonicalPath = Path.Combine(personFolder, key + ".csv");
                var toMerge = paths;

                if (!File.Exists(canonicalPath))
                {
                    // No canonical file at all — promote the biggest orphan (most likely the
                    // real data) to canonical instead of merging it into something that doesn't
                    // exist, then reconcile whatever's left over the same way.
                    string biggest = paths.OrderByDescending(f => new FileInfo(f).Length).First();
                    // Ties in length keep GetFiles order because OrderByDescending is stable. If
                    // the move fails, the whole group is skipped and its files stay where they are
                    // for a later run.
                    try
                    {
                        File.Move(biggest, canonicalPath);
                        Logger.Info($"Promoted orphan '{Path.GetFileName(biggest)}' to canonical '{key}.csv'");
                        // The promoted file is now canonical and must not be merged into itself.
                        toMerge = paths
                            .Where(o => !string.Equals(o, biggest, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Could not promote orphan to canonical for {key}: {ex.Message}");
                        continue;
                    }
                }

                // Plain .bak copy of the original canonical file, taken lazily, once per
                // canonical file, right before its first merge appends rows to it.
                bool backedUp = false;

                // Each orphan is handled on its own: a failure is logged, that orphan stays in
                // place, and the loop moves to the next one.
                foreach (string orphan in toMerge)
                {
                    string orphanName = Path.GetFileName(orphan);
                    try
                    {
                        // Canonical is re-read on every iteration, so rows appended for an earlier
                        // orphan in this loop are already in existingKeys and aren't appended a
                        // second time for a later orphan.
                        var canonical = ReadCsvWithLock(canonicalPath).ToList();
                        var orphanRows = ReadCsvWithLock(orphan).ToList();

                        // A row's identity is its first two fields, trimmed and joined by a comma,
                        // compared case-insensitively. Split(',') is used rather than
                        // ParseCsvLine, so a comma inside quotes also acts as a separator.
                        // Starting at index 1 skips the header row.
                        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 1; i < canonical.Count; i++)
                        {
                            var parts = canonical[i].Split(',');
                            if (parts.Length >= 2)
                                existingKeys.Add(parts[0].Trim() + "," + parts[1].Trim());
                        }

                        var toAppend = new List<string>();
                        for (int i = 1; i < orphanRows.Count; i++)
                        {
                            string row = orphanRows[i];
                            var parts = row.Split(',');
                            // Orphan rows with fewer than two fields have no key and are never
                            // carried over.
                            if (parts.Length < 2) continue;
                            string rowKey = parts[0].Trim() + "," + parts[1].Trim();
                            // Add returns false for a key already seen, which also drops repeats
                            // inside the same orphan. Example: canonical row "X, Y,3" gives key
                            // "X,Y" and orphan row "x,y,5" gives "x,y". These match
                            // case-insensitively, so the orphan row is left out even though its
                            // third field differs.
                            if (existingKeys.Add(rowKey))
                                toAppend.Add(row);
                        }

                        // The quarantine folder is created only once some orphan gets this far.
                        Directory.CreateDirectory(quarantineFolder);

                        // Copy the canonical file first (a plain .bak of the original bytes, good
                        // for manual restore) the first time this run is about to modify that
                        // canonical file, before the append below.
                        if (!backedUp && toAppend.Count > 0)
                        {
                            // The timestamp has one-second resolution. If a backup with that exact
                            // name already exists, the copy is skipped rather than overwriting it.
                            string backupPath = Path.Combine(quarantineFolder, $"{key}.before-merge.{DateTime.Now:yyyyMMdd-HHmmss}.bak");
                            if (!File.Exists(backupPath)) File.Copy(canonicalPath, backupPath);
                            backedUp = true;
                        }

                        // An orphan with no new rows leaves canonical untouched but is still moved
                        // into quarantine below.
                        if (toAppend.Count > 0)
                        {
                            canonical.AddRange(toAppend);
                            // Throwing here sends control to the catch, so the orphan is neither
                            // moved nor counted and will be retried on a later run.
                            if (!WriteCsvWithLock(canonicalPath, canonical))
                                throw new IOException($"Could not write {canonicalPath}.");
                        }

                        string dest = Path.Combine(quarantineFolder, orphanName);
                        // The first choice is the orphan's own name inside quarantine.
                        if (File.Exists(dest))
                        {
                            // Name collisions are unlikely but possible — append a timestamp
                            // rather than failing the whole move.
                            string nameOnly = Path.GetFileNameWithoutExtension(orphanName);
                            string ext = Path.GetExtension(orphanName);
                            dest = Path.Combine(quarantineFolder, $"{nameOnly}.{DateTime.Now:yyyyMMdd-HHmmss}{ext}");
                        }
                        // If the timestamped name also exists, Move throws and the catch leaves
                        // this orphan in place.
                        File.Move(orphan, dest);
                        // Counts only orphans moved into quarantine; a promotion to canonical does
                        // not add to the count.
                        reconciled++;
                        Logger.Info($"Reconciled '{orphanName}': merged {toAppend.Count} unique row(s) into '{key}.csv'");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Failed to reconcile orphan '{orphanName}': {ex.Message}");
                    }
                }
            }

            return reconciled;
        }

        // Logs a full day against the selected project.
        public void WriteFullDayEntry(string date, string projectName, double hours = 8)
        {
            // The date string must parse once "T08:00:00" is added to it, as an ISO-style
            // yyyy-MM-dd value does; otherwise DateTime.Parse throws FormatException to the
            // caller. Start is fixed at 08:00 and End is Start plus hours, so the default 8 gives
            // 16:00 and 4.5 gives 12:30. More than 16 hours runs into the next day while Date
            // keeps the given string.
            TimeBlock block = new TimeBlock
            {
                Date = date,
                StartTime = DateTime.Parse($"{date}T08:00:00"),
                EndTime = DateTime.Parse($"{date}T08:00:00").AddHours(hours),
                ProjectName = projectName,
                Confidence = "Manual",
                IsConfirmed = true,
                Description = projectName.Equals("Leave", StringComparison.OrdinalIgnoreCase) ? "Leave" : "Full day",
                Machine = Environment.MachineName
            };
            // The block is marked confirmed and manual, so it goes through the same CSV writer as
            // any other block.
            WriteBlockToCsv(block);
        }

        /// <summary>
        /// Reads the roster strictly: one bad row fails the whole load, which leaves the roster
        /// already in memory in place rather than storing a partial list. IsManager is recomputed
        /// at the end whatever the outcome.
        /// </summary>
        private void LoadEmployees()
        {
            string filePath = SharedRead(Path.Combine("Global", "employees.csv"));
            // Captured before CacheEmployeesSnapshot() below overwrites the cache, so this still
            // holds the snapshot from the previous successful load, which is what the roster
            // self-heal needs to compare against.
            TryReadEmployeesCache(out _employeesCacheBeforeThisLoad);
            // A missing file gets a separate message when it is a placeholder that hasn't
            // downloaded yet.
            if (!File.Exists(filePath))
            {
                _employeesLoadSucceeded = false;
                _employeesLoadError = IsUndownloadedPlaceholder(filePath)
                    ? "the staff list is still downloading from the Flo drive"
                    : $"the staff list is unavailable at {filePath}";
                // This has no effect when a roster from an earlier load is already in memory.
                UseEmployeesCacheIfNothingBetter();
            }
            else
            {
                try
                {
                    string[] lines = ReadCsvWithLock(filePath);
                    if (lines.Length == 0)
                        throw new InvalidDataException("employees.csv is empty or could not be read");

                    string[] header = ParseCsvLine(lines[0]);
                    if (header.Length < 4 || !header[0].Trim().TrimStart('\uFEFF').Equals("Name", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("employees.csv has no valid header");

                    var employees = new List<EmployeeInfo>();
                    for (int i = 1; i < lines.Length; i++)
                    {
                        var parts = ParseCsvLine(lines[i]);
                        if (parts.Length < 4 || string.IsNullOrWhiteSpace(parts[0]))
                            throw CsvRowError(filePath, i + 1, "the required staff fields are incomplete");

                        // The Active column is optional and four-column rows count as active. When
                        // it is present it must be Yes or No, in any case.
                        string activeValue = parts.Length >= 5 ? parts[4].Trim() : "Yes";
                        if (!activeValue.Equals("Yes", StringComparison.OrdinalIgnoreCase) &&
                            !activeValue.Equals("No", StringComparison.OrdinalIgnoreCase))
                            throw CsvRowError(filePath, i + 1, $"invalid active value '{activeValue}'");
                        employees.Add(new EmployeeInfo
                        {
                            Name = parts[0].Trim(),
                            Email = parts[1].Trim(),
                            Department = parts[2].Trim(),
                            Role = parts[3].Trim(),
                            Active = activeValue.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                        });
                    }

                    // The heal runs against the previous snapshot before the new snapshot is
                    // written, so the new snapshot includes any restored rows.
                    _employees = HealRosterWipeIfNeeded(filePath, employees, _employeesCacheBeforeThisLoad);
                    _employeesLoadSucceeded = true;
                    _employeesLoadError = "";
                    _employeesSource = "live";
                    // The snapshot is overwritten only after a successful parse, so a bad file
                    // never replaces the last good copy.
                    CacheEmployeesSnapshot(_employees);
                }
                catch (Exception ex)
                {
                    _employeesLoadSucceeded = false;
                    _employeesLoadError = $"the staff list could not be read: {ex.Message}";
                    Logger.Error("Failed to load employees.csv", ex);
                    UseEmployeesCacheIfNothingBetter();
                }
            }

            // The name and the Manager role are matched case-insensitively against whatever roster
            // is held: live, cached or from an earlier load. An empty roster gives false.
            IsManager = _employees.Any(emp => emp.Name.Equals(_userName, StringComparison.OrdinalIgnoreCase) &&
                                               emp.Role.Equals("Manager", StringComparison.OrdinalIgnoreCase));
        }

        // If the live roster is missing several names that the last cached copy had, append
        // those rows back to the live file rather than leaving the damage in place.
        private List<EmployeeInfo> HealRosterWipeIfNeeded(
            string path, List<EmployeeInfo> loaded, List<EmployeeInfo> cache)
        {
            // The heal is best-effort: any exception is logged and the loaded list is returned
            // unchanged.
            try
            {
                // With no previous snapshot, such as on a first run or when the cache couldn't be
                // read, there is nothing to compare against.
                if (cache.Count == 0) return loaded;
                List<EmployeeInfo> missing = ComputeMissingCachedRows(loaded, cache);
                if (missing.Count == 0) return loaded;

                // The file is re-read and appended to, rather than rebuilt, so existing rows stay
                // exactly as written. An empty file gets the header first.
                var lines = new List<string>(ReadCsvWithLock(path));
                if (lines.Count == 0) lines.Add("Name,Email,Department,Role,Active");
                foreach (EmployeeInfo emp in missing)
                {
                    lines.Add($"{EscapeCsv(emp.Name)},{EscapeCsv(emp.Email)},{EscapeCsv(emp.Department)},{EscapeCsv(emp.Role)},{(emp.Active ? "Yes" : "No")}");
                }

                // On a failed write the live file is left as it was and the list without the
                // restored rows is returned.
                if (!WriteCsvWithLock(path, lines))
                {
                    Logger.Warn($"[SharedCache] Roster-wipe self-heal: could not write {missing.Count} restored staff row(s) back to employees.csv — will retry on the next successful load.");
                    return loaded;
                }
                Logger.Warn($"[SharedCache] Restored {missing.Count} staff row(s) that were missing from the shared roster — a reconnecting computer had damaged it.");

                // The result is a new list with the live rows first and the restored rows after
                // them.
                var healed = new List<EmployeeInfo>(loaded);
                healed.AddRange(missing);
                return healed;
            }
            catch (Exception ex)
            {
                Logger.Warn("[SharedCache] Roster-wipe self-heal failed: " + ex.Message);
                return loaded;
            }
        }

        /// <summary>
        /// Rows present in the last-known-good cache but absent (by name) from a freshly read
        /// live load. Returns an empty list unless at least 3 distinct names are missing.
        /// </summary>
        internal static List<EmployeeInfo> ComputeMissingCachedRows(
            IReadOnlyList<EmployeeInfo> live, IReadOnlyList<EmployeeInfo> cache)
        {
            // Names are trimmed, a null name counts as empty, and matching is case-insensitive.
            // Example: cache holds Ann, Bob, Cy and Di. If live holds Ann and bob, only Cy and Di
            // are missing; 2 is under the threshold, so the result is empty. If live holds only
            // Ann, Bob, Cy and Di are missing, and that 3 is returned. The count is of missing
            // cache rows.
            var liveNames = new HashSet<string>(live.Select(e => (e.Name ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            var missing = cache.Where(c => !liveNames.Contains((c.Name ?? "").Trim())).ToList();
            // Three or more distinct people in one gap is what a stale snapshot looks like;
            // never trigger the overwriting write for anything less.
            return missing.Count >= 3 ? missing : new List<EmployeeInfo>();
        }

        // Fall back to the last-known-good roster whenever a live read attempt left us
        // with nothing usable. No-op if a roster is already loaded, or if there is no cache.
        private void UseEmployeesCacheIfNothingBetter()
        {
            // A roster already in memory is preferred over the snapshot.
            if (_employees.Count > 0) return;
            if (TryReadEmployeesCache(out var cached))
            {
                _employees = cached;
                _employeesSource = "cache";
                // This appends to the error the caller has just set, so the caller must set
                // _employeesLoadError before calling.
                _employeesLoadError += " — using the last saved copy while the live file downloads";
                Logger.Warn($"[SharedCache] Loaded {cached.Count} staff record(s) from the last-known-good cache.");
            }
            else
            {
                _employeesSource = "none";
            }
        }

        /// <summary>
        /// The write's return value is ignored and exceptions are only logged, so a failed snapshot
        /// never fails the load.
        /// </summary>
        private void CacheEmployeesSnapshot(List<EmployeeInfo> employees)
        {
            try
            {
                Directory.CreateDirectory(_sharedCacheFolder);
                // The snapshot uses the same column layout as the live file, so the same row shape
                // can be parsed back.
                var lines = new List<string> { "Name,Email,Department,Role,Active" };
                foreach (var emp in employees)
                {
                    lines.Add($"{EscapeCsv(emp.Name)},{EscapeCsv(emp.Email)},{EscapeCsv(emp.Department)},{EscapeCsv(emp.Role)},{(emp.Active ? "Yes" : "No")}");
                }
                WriteCsvWithLock(Path.Combine(_sharedCacheFolder, EmployeesCacheFile), lines);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to cache the staff list: " + ex.Message);
            }
        }

        // Reads the snapshot written by CacheEmployeesSnapshot. Mirrors LoadEmployees's own
        // row parsing, but deliberately does NOT touch `_employeesLoadSucceeded` or the
        // role — this copy is stale data, not a fresh verification.
        private bool TryReadEmployeesCache(out List<EmployeeInfo> employees)
        {
            // Assigned first so the out value is non-null even on a false return.
            employees = new List<EmployeeInfo>();
            try
            {
                string cachePath = Path.Combine(_sharedCacheFolder, EmployeesCacheFile);
                if (!File.Exists(cachePath)) return false;
                // The header and blank lines are skipped. Short or nameless rows are dropped
                // instead of failing the read, which makes this more lenient than the live load.
                foreach (var line in ReadCsvWithLock(cachePath).Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    var parts = ParseCsvLine(line);
                    if (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[0]))
                    {
                        // Unlike the live load, any Active value other than Yes is read as
                        // inactive instead of being rejected.
                        string activeValue = parts.Length >= 5 ? parts[4].Trim() : "Yes";
                        employees.Add(new EmployeeInfo
                        {
                            Name = parts[0].Trim(),
                            Email = parts[1].Trim(),
                            Department = parts[2].Trim(),
                            Role = parts[3].Trim(),
                            Active = activeValue.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }
                // A snapshot holding only a header returns false, so callers treat it as no cache.
                return employees.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to read the cached staff list: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// On success both the in-memory roster and the snapshot are replaced. On failure both are
        /// left unchanged, the error is recorded and nothing is rethrown. IsManager is not
        /// recomputed here.
        /// </summary>
        public void SaveEmployees(List<EmployeeInfo> employees)
        {
            try
            {
                // Saving writes to the SharedWrite path, while loading reads from the SharedRead
                // path.
                string filePath = SharedWrite(Path.Combine("Global", "employees.csv"));
                var lines = new List<string> { "Name,Email,Department,Role,Active" };
                foreach (var emp in employees)
                {
                    string activeValue = emp.Active ? "Yes" : "No";
                    lines.Add($"{EscapeCsv(emp.Name)},{EscapeCsv(emp.Email)},{EscapeCsv(emp.Department)},{EscapeCsv(emp.Role)},{activeValue}");
                }
                if (!WriteCsvWithLock(filePath, lines))
                    throw new IOException($"Could not save {filePath}.");
                // ToList copies the list, so later additions or removals in the caller's list
                // don't change _employees.
                _employees = employees.ToList();
                // Refreshing the snapshot here puts deliberate removals into the baseline, so the
                // next heal comparison doesn't restore them.
                CacheEmployeesSnapshot(_employees);
                _employeesLoadSucceeded = true;
                _employeesLoadError = "";
            }
            catch (Exception ex)
            {
                _employeesLoadSucceeded = false;
                _employeesLoadError = $"the staff list could not be saved: {ex.Message}";
                Logger.Error("Failed to save employees.csv", ex);
            }
        }

        /// <summary>
        /// Row handling is lenient: malformed rows are skipped rather than failing the load.
        /// _sharedProjects must already be loaded or the current user's project names come out
        /// empty.
        /// </summary>
        private void LoadAssignments()
        {
            string filePath = SharedRead(Path.Combine("Global", "assignments.csv"));
            if (!File.Exists(filePath))
            {
                _assignmentsLoadSucceeded = false;
                _assignmentsLoadError = IsUndownloadedPlaceholder(filePath)
                    ? "the assignments list is still downloading from the Flo drive"
                    : $"the assignments list is unavailable at {filePath}";
                UseAssignmentsCacheIfNothingBetter();
                return;
            }
            try
            {
                // ToDictionary throws on a duplicate project Id, which fails the whole load
                // through the catch below. RebuildAssignedProjectNamesFromAssignments groups by Id
                // and keeps the first instead.
                var projectByIndex = _sharedProjects.ToDictionary(p => p.Id, p => p.Name);
                string[] lines = ReadCsvWithLock(filePath);
                // This map uses the default case-sensitive comparer, unlike the case-insensitive
                // one used when reading the snapshot.
                var map = new Dictionary<string, HashSet<int>>();
                var assignedNames = new HashSet<string>();
                // The first line is skipped as a header without being checked. Rows with fewer
                // than two fields or a non-integer index are silently dropped.
                foreach (var line in lines.Skip(1))
                {
                    var parts = ParseCsvLine(line);
                    if (parts.Length >= 2)
                    {
                        string name = parts[0].Trim();
                        if (int.TryParse(parts[1].Trim(), out int index))
                        {
                            if (!map.TryGetValue(name, out var idxSet))
                            {
                                idxSet = new HashSet<int>();
                                map[name] = idxSet;
                            }
                            // The set collapses rows that repeat the same person and index.
                            idxSet.Add(index);

                            // Only the current user's indices become project names, and an index
                            // with no matching project is left out.
                            if (name.Equals(_userName, StringComparison.OrdinalIgnoreCase) &&
                                projectByIndex.TryGetValue(index, out string? projName))
                            {
                                assignedNames.Add(projName);
                            }
                        }
                    }
                }
                _allAssignments = map;
                _assignedProjectNames = assignedNames;
                _assignmentsLoadSucceeded = true;
                _assignmentsLoadError = "";
                _assignmentsSource = "live";
                CacheAssignmentsSnapshot(map);
            }
            catch (Exception ex)
            {
                _assignmentsLoadSucceeded = false;
                _assignmentsLoadError = $"the assignments list could not be read: {ex.Message}";
                Logger.Error("Failed to load assignments.csv", ex);
                UseAssignmentsCacheIfNothingBetter();
            }
        }

        // See UseEmployeesCacheIfNothingBetter — same idea for assignments.csv.
        private void UseAssignmentsCacheIfNothingBetter()
        {
            // Assignments already in memory are kept over the snapshot.
            if (_allAssignments.Count > 0) return;
            if (TryReadAssignmentsCache(out var cached))
            {
                _allAssignments = cached;
                _assignmentsSource = "cache";
                // The snapshot stores only indices, so the user's project names have to be derived
                // again from _sharedProjects.
                RebuildAssignedProjectNamesFromAssignments();
                _assignmentsLoadError += " — using the last saved copy while the live file downloads";
                Logger.Warn($"[SharedCache] Loaded {cached.Count} assignment record(s) from the last-known-good cache.");
            }
            else
            {
                _assignmentsSource = "none";
            }
        }

        // Recomputes the current user's assigned project names from _allAssignments.
        private void RebuildAssignedProjectNamesFromAssignments()
        {
            _assignedProjectNames = new HashSet<string>();
            // The lookup follows _allAssignments' own comparer; it is case-insensitive when the
            // map came from the snapshot. A user with no entry gets an empty set.
            if (!_allAssignments.TryGetValue(_userName, out var indices)) return;
            var projectByIndex = _sharedProjects
                .GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);
            foreach (int idx in indices)
            {
                if (projectByIndex.TryGetValue(idx, out string? projName))
                    _assignedProjectNames.Add(projName);
            }
        }

        private void CacheAssignmentsSnapshot(Dictionary<string, HashSet<int>> assignments)
        {
            try
            {
                Directory.CreateDirectory(_sharedCacheFolder);
                // The write's return value is ignored, so a failed snapshot write goes unreported.
                WriteCsvWithLock(Path.Combine(_sharedCacheFolder, AssignmentsCacheFile), SerializeAssignments(assignments));
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to cache the assignments list: " + ex.Message);
            }
        }

        // Reads the snapshot written by CacheAssignmentsSnapshot. Mirrors LoadAssignments's
        // own row parsing, minus the assignedProjectNames bookkeeping (recomputed separately).
        private bool TryReadAssignmentsCache(out Dictionary<string, HashSet<int>> assignments)
        {
            // Names in the snapshot are matched case-insensitively.
            assignments = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string cachePath = Path.Combine(_sharedCacheFolder, AssignmentsCacheFile);
                if (!File.Exists(cachePath)) return false;
                foreach (var line in ReadCsvWithLock(cachePath).Skip(1))
                {
                    var parts = ParseCsvLine(line);
                    if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out int index))
                    {
                        string name = parts[0].Trim();
                        // Blank names are skipped here, although the live load keeps them.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        if (!assignments.TryGetValue(name, out var idxSet)) assignments[name] = idxSet = new HashSet<int>();
                        idxSet.Add(index);
                    }
                }
                // A snapshot with no usable rows counts as no cache.
                return assignments.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to read the cached assignments list: " + ex.Message);
                return false;
            }
        }
        public List<HistoricHoursEntry> LoadHistoricHours()
        {
            // A failure is only logged and the list returned is empty, so callers can't tell a
            // read failure from having no historic data.
            List<HistoricHoursEntry> loaded = ReadHistoricHours(out Exception? error);
            if (error is not null)
            {
                Logger.Error("Failed to load historic_hours.csv", error);
            }
            return loaded;
        }

        internal List<HistoricHoursEntry> ReadHistoricHours(out Exception? failure)
        {
            failure = null;
            var entries = new List<HistoricHoursEntry>();
            // An unreachable shared folder is reported as a failure rather than as empty data.
            if (!SharedFolderAvailable())
            {
                failure = new DirectoryNotFoundException($"The shared timesheet folder is unavailable: {_timesheetsFolder}");
                return entries;
            }

            string filePath = SharedRead(Path.Combine("Global", "historic_hours.csv"));
            // A missing file is not a failure: the result is an empty list with a null failure.
            if (!File.Exists(filePath))
                return entries;
            try
            {
                string[] lines = ReadCsvWithLock(filePath);
                if (lines.Length == 0)
                {
                    throw new InvalidDataException($"The historic-hours file is empty or could not be read: {filePath}");
                }
                string[] header = ParseCsvLine(lines[0]);
                string[] required = { "Employee", "Project", "Hours", "IsAdditional", "AdditionalDescription", "AsOfDate" };
                // The first six header columns must match these names in this order,
                // case-insensitively, with any byte-order mark trimmed. Extra columns after them
                // are allowed.
                if (header.Length < required.Length || required.Where((name, i) => !header[i].Trim().TrimStart('\uFEFF').Equals(name, StringComparison.OrdinalIgnoreCase)).Any())
                {
                    throw new InvalidDataException($"The historic-hours file has an invalid header: {filePath}");
                }
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = ParseCsvLine(lines[i]);
                    int line = i + 1;
                    if (parts.Length < 6)
                    {
                        throw CsvRowError(filePath, line, "fewer than the six required columns");
                    }
                    string employee = parts[0].Trim();
                    string project = parts[1].Trim();
                    if (employee.Length == 0)
                    {
                        throw CsvRowError(filePath, line, "the employee is blank");
                    }
                    if (project.Length == 0)
                    {
                        throw CsvRowError(filePath, line, "the project is blank");
                    }
                    // Zero and negative hours are accepted; only unparsable, NaN or infinite
                    // values are rejected.
                    if (!TryParseCsvDouble(parts[2], out double hours) || !double.IsFinite(hours))
                    {
                        throw CsvRowError(filePath, line, $"invalid hours '{parts[2].Trim()}'");
                    }
                    string additionalText = parts[3].Trim();
                    if (!additionalText.Equals("Yes", StringComparison.OrdinalIgnoreCase) &&
                        !additionalText.Equals("No", StringComparison.OrdinalIgnoreCase))
                    {
                        throw CsvRowError(filePath, line, $"invalid additional-hours value '{additionalText}'");
                    }
                    // The sixth column holds the as-of date. The fifth, the description, may be
                    // blank.
                    if (!TryParseCsvDate(parts[5], out DateTime asOf))
                    {
                        throw CsvRowError(filePath, line, $"invalid as-of date '{parts[5].Trim()}'");
                    }
                    entries.Add(new HistoricHoursEntry
                    {
                        Employee = employee,
                        Project = project,
                        Hours = hours,
                        IsAdditional = additionalText.Equals("Yes", StringComparison.OrdinalIgnoreCase),
                        AdditionalDescription = parts[4].Trim(),
                        AsOfDate = asOf
                    });
                }
            }
            catch (Exception ex)
            {
                // The read is all-or-nothing: one bad row clears every entry already parsed, so
                // callers never get a partial list.
                entries.Clear();
                failure = ex;
            }
            return entries;
        }

        /// <summary>
        /// Collects the distinct employee names in historic hours; spelling is taken from the first
        /// occurrence because Distinct compares case-insensitively.
        /// </summary>
        private IEnumerable<string> HistoricEmployeeNames()
        {
            try
            {
                // The catch also covers exceptions raised before ReadHistoricHours' own try, such
                // as the folder check or path lookup.
                return LoadHistoricHours()
                    .Select(h => h.Employee)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return Enumerable.Empty<string>();
            }
        }

        // Historic hours as-of a given date — every entry from `from` forward (no upper
        // bound; additional and plain alike). Pass an empty person or project to leave that
        // dimension unfiltered — e.g. a project alone for an employee-independent project's
        // own running total.
        public List<HistoricHoursEntry> GetHistoricHoursFor(string person, string project, DateTime from)
        {
            // An empty list on failure can't be told apart from having no matches;
            // TryGetHistoricHoursFor reports the difference.
            List<HistoricHoursEntry> entries = FilterHistoricHours(person, project, from, out Exception? error);
            if (error is not null)
            {
                Logger.Error("Failed to read historic hours", error);
            }
            return entries;
        }

        public bool TryGetHistoricHoursFor(string person, string project, DateTime from, out List<HistoricHoursEntry> entries, out string? error)
        {
            // On failure the entries list is empty and error carries the exception's message.
            entries = FilterHistoricHours(person, project, from, out Exception? failure);
            if (failure is null)
            {
                error = null;
                return true;
            }
            Logger.Error("Failed to read historic hours", failure);
            error = failure.Message;
            return false;
        }

        private List<HistoricHoursEntry> FilterHistoricHours(string person, string project, DateTime from, out Exception? failure)
        {
            List<HistoricHoursEntry> entries = ReadHistoricHours(out failure);
            if (failure is not null)
            {
                return entries;
            }
            // The lower bound is inclusive and compares the full DateTime, time part included.
            // There is no upper bound.
            IEnumerable<HistoricHoursEntry> filtered = entries.Where(h => from <= h.AsOfDate);
            // A null, empty or whitespace-only person or project leaves that filter off.
            if (!string.IsNullOrWhiteSpace(person))
                filtered = filtered.Where(h => h.Employee.Equals(person, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(project))
                filtered = filtered.Where(h => h.Project.Equals(project, StringComparison.OrdinalIgnoreCase));
            return filtered.ToList();
        }

    }
}
