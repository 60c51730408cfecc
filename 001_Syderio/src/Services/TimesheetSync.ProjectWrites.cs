/*
 * Writes the shared project catalogue and the employee-to-project assignment CSVs under the Global
 * folder, and keeps this service's in-memory caches in step with what was written. Each writer
 * takes one of two in-process gates: ProjectWriteGate for projects, AssignmentWriteGate for
 * assignments. Under the gate it re-reads the file through a strict reader, changes it and writes
 * it back with WriteCsvWithLock; the add and remove methods then re-read once more to verify
 * before caching. The strict readers throw on a missing file, an empty read, a bad header,
 * malformed rows or (for projects) duplicate ids or names, so a damaged share stops the operation
 * instead of yielding an empty model. Project writes refresh _sharedProjects, clear the load error
 * and call CacheProjectsSnapshot; assignment writes go through ReplaceAssignmentCache, which
 * resolves names from _sharedProjects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Syderio.Helpers;

namespace Syderio.Services
{
    public partial class TimesheetSync
    {
        // Concurrent-update safety: save the COMPLETE project list. The
        // caller owns a full working copy it read from the share and edited in place.
        // This method only guards the lost-update hazard: under an exclusive lock it
        // re-reads the share and merges back any rows that exist on disk but are
        // absent from the caller's copy (almost always another machine added them
        // while this window was open) before persisting. It deliberately does NOT run
        // the add-only AddProjectStrict save guard, so deletions stay possible.
        public bool SaveProjects(List<SharedProject> projects, out string error,
                                 IReadOnlyCollection<int> intentionallyRemovedIds = null)
        {
            // Cleared first so a successful return leaves error null; on failure the catch below
            // fills it with the exception message instead of rethrowing.
            error = null;
            try
            {
                string projectsPath = SharedWrite(Path.Combine("Global", "projects.csv"));
                lock (ProjectWriteGate)
                {
                    // ToList gives a new list, so appending disk rows and re-sorting never change
                    // the caller's list; the SharedProject objects inside are the same references,
                    // not clones.
                    List<SharedProject> merged = projects.ToList();

                    // Existence is sampled once inside the lock, and both branches below act on
                    // this single reading.
                    bool diskExists = File.Exists(projectsPath);
                    if (!diskExists)
                    {
                        // Don't let a full save "create fresh" a file the OneDrive client is still
                        // registering this session (that would be data loss — rows gone on disk),
                        // or the same on a per-machine sync root. A genuine save proceeds.
                        if (IsUndownloadedPlaceholder(projectsPath)
                            || LooksLikeStillPopulatingSyncedShare(Path.GetDirectoryName(projectsPath)))
                            throw new IOException("the shared project list is still downloading on this computer — try again in a minute");
                    }

                    if (diskExists)
                    {
                        // Retry once after a brief pause: the first read can run while the
                        // OneDrive client is still materialising this session's files. A
                        // still-unreadable file fails the save LOUDLY rather than being treated
                        // as empty (a blanket overwrite would destroy every project).
                        List<SharedProject> onDisk = null;
                        Exception lastReadError = null;
                        // At most two reads, and the loop stops as soon as one succeeds. Each
                        // failed attempt waits 300 ms, the second one included.
                        for (int attempt = 0; attempt < 2 && onDisk == null; attempt++)
                        {
                            try { onDisk = ReadProjectsStrict(projectsPath); }
                            catch (Exception readError)
                            {
                                lastReadError = readError;
                                System.Threading.Thread.Sleep(300);
                            }
                        }
                        if (onDisk == null)
                            throw new IOException("the current shared file could not be re-read before saving (" +
                                (lastReadError?.Message ?? "unknown") + ")");
                        // Rows in the caller's copy win when ids match: a disk row is added only
                        // when its id is neither in the copy nor listed as intentionally removed.
                        // Example: the caller holds ids {1,2} and disk has {1,2,3}. With no
                        // removed list, row 3 is appended; with removed {3}, the deletion stands
                        // and row 3 is dropped.
                        var mergedIds = new HashSet<int>(merged.Select(p => p.Id));
                        // A null list becomes empty, so the Contains below needs no null check and
                        // every disk row missing from the copy is preserved.
                        IReadOnlyCollection<int> removed = intentionallyRemovedIds ?? Array.Empty<int>();
                        foreach (SharedProject diskProject in onDisk)
                        {
                            if (mergedIds.Contains(diskProject.Id) || removed.Contains(diskProject.Id)) continue;
                            merged.Add(diskProject);
                            Logger.Warn($"[Projects] preserved row {diskProject.Id} '{diskProject.Name}' — it exists on disk " +
                                "but was missing from this session's snapshot (another machine added it).");
                        }
                        // Re-sorts so appended disk rows land in id order, e.g. [1,2,5] plus disk
                        // row 3 gives [1,2,3,5].
                        merged = merged.OrderBy(p => p.Id).ToList();
                    }

                    // Validation lives here (not only in the add flow): a save may rename an
                    // archived row onto an active one, and the two-writer race would let a
                    // second machine save a colliding name without this backstop.
                    var dupName = merged.GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                                        .FirstOrDefault(g => g.Count() > 1);
                    // Names are compared after Trim and ignoring case, so 'Alpha ' and 'alpha'
                    // collide. The check runs after the merge, so a preserved disk row whose name
                    // matches a renamed row fails the whole save.
                    if (dupName != null)
                        throw new InvalidOperationException($"two projects would share the name '{dupName.Key}' " +
                            "(one may be archived — use a different name, or reactivate the archived one instead)");
                    // Disk rows are only appended for ids not already in the copy, and the disk
                    // read itself rejects repeats, so a duplicate id here comes from the caller's
                    // own list.
                    var dupId = merged.GroupBy(p => p.Id).FirstOrDefault(g => g.Count() > 1);
                    if (dupId != null)
                        throw new InvalidOperationException($"two projects would share id {dupId.Key}");

                    // Same header and column order as SerializeProjects, so ReadProjectsStrict can
                    // read this back; Active is written as Yes or No.
                    var lines = new List<string> { "Id,Name,Department,Active,Company,ProjectManager" };
                    foreach (var p in merged)
                        lines.Add($"{p.Id},{EscapeCsv(p.Name)},{EscapeCsv(p.Department)},{(p.Active ? "Yes" : "No")},{EscapeCsv(p.Company)},{EscapeCsv(p.ProjectManager)}");
                    // Retry-aware lock: if some OTHER process holds the workbook (an admin with
                    // it open), fail the save loudly rather than dropping it silently.
                    if (!WriteCsvWithLock(projectsPath, lines))
                        throw new IOException("Could not save " + projectsPath + ".");

                    // The cache changes only after the write succeeded, and takes the merged list
                    // rather than a re-read or the caller's list.
                    _sharedProjects = merged;
                    _projectsLoadSucceeded = true;
                    _projectsLoadError = "";
                    CacheProjectsSnapshot(merged);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Validation errors, unreadable shares and write refusals all end here as a false
                // return. The cache is untouched, because its assignments run only after the
                // write.
                error = ex.Message;
                Logger.Error("Failed to save projects.csv", ex);
                return false;
            }
        }

        /// <summary>
        /// Overwrites the whole assignments file with the caller's dictionary, with no re-read or
        /// merge, so rows written by another machine since the caller loaded are lost. Failures are
        /// logged and rethrown to the caller, and the cache keeps its old contents.
        /// </summary>
        public void SaveAssignments(Dictionary<string, HashSet<int>> assignments)
        {
            try
            {
                lock (AssignmentWriteGate)
                {
                    // Resolved inside the gate; no read of the existing file happens before the
                    // overwrite.
                    string path = SharedWrite(Path.Combine("Global", "assignments.csv"));
                    List<string> lines = SerializeAssignments(assignments);
                    if (!WriteCsvWithLock(path, lines))
                        throw new IOException("Could not save " + path + ".");
                    // ReplaceAssignmentCache copies each set, so later edits to the caller's
                    // dictionary do not leak into the cache.
                    ReplaceAssignmentCache(assignments);
                }
            }
            catch (Exception ex) { Logger.Error("Failed to save assignments.csv", ex); throw; }
        }

        /// <summary>
        /// Appends one active project under the project gate and returns its new id. Unlike
        /// AddProjectsStrict it cannot start a catalogue: ReadProjectsStrict throws when the file
        /// is missing.
        /// </summary>
        public int AddProjectStrict(string name, string department, string company, string projectManager)
        {
            // Both input checks run before any file access, so invalid input never takes the lock
            // or touches the share.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Project name is required.", nameof(name));
            if (TimeBlockPolicy.IsUnallocatedProjectName(name))
                throw new ArgumentException("'Unallocated' is a reserved name and cannot be a project.", nameof(name));
            string path = SharedWrite(Path.Combine("Global", "projects.csv"));
            lock (ProjectWriteGate)
            {
                // Re-read under the lock, so the name check and the next id reflect the share now,
                // not the cached _sharedProjects.
                List<SharedProject> projects = ReadProjectsStrict(path);
                // Archived rows are matched too, so a name cannot be reused while an inactive
                // project still holds it.
                if (projects.Any(project => project.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"A project named '{name.Trim()}' already exists.");
                // The next id is one past the highest on disk, and gaps are not refilled. Example:
                // ids {1,4,7} give 8, and a file with only a header gives 1. checked makes an
                // overflow at int.MaxValue throw OverflowException instead of wrapping to a
                // negative id.
                int nextId = projects.Count == 0 ? 1 : checked(projects.Max(project => project.Id) + 1);
                projects.Add(new SharedProject
                {
                    Id = nextId, Name = name.Trim(), Department = department?.Trim() ?? "",
                    Active = true, Company = company?.Trim() ?? "", ProjectManager = projectManager?.Trim() ?? ""
                });
                if (!WriteCsvWithLock(path, SerializeProjects(projects)))
                    throw new IOException("Could not save " + path + ".");
                // The re-read must contain the new id carrying the requested name; otherwise the
                // call throws even though the write reported success.
                List<SharedProject> verified = ReadProjectsStrict(path);
                SharedProject saved = verified.SingleOrDefault(project => project.Id == nextId);
                if (saved == null || !saved.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The saved project could not be verified in the shared project list.");
                // The cache is taken from the verified re-read, so it holds exactly the rows on
                // disk.
                _sharedProjects = verified;
                _projectsLoadSucceeded = true;
                _projectsLoadError = "";
                CacheProjectsSnapshot(verified);
                return nextId;
            }
        }

        /// <summary>
        /// Import-time bulk add: assigns new ids upfront (re-using the id of any row
        /// with the same name, active or archived) and writes ONCE with a full
        /// verify-after-write instead of the per-row strict save. A genuine write
        /// failure throws and nothing is cached, mirroring AddProjectStrict.
        /// </summary>
        public IReadOnlyList<(string Name, int Id, bool AlreadyExisted)> AddProjectsStrict(
            IReadOnlyList<(string Name, string Department, string Company, string ProjectManager)> rows)
        {
            // The whole batch is validated before locking, so one blank or reserved name rejects
            // every row and nothing is written.
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.Name)) throw new ArgumentException("Project name is required.", nameof(rows));
                if (TimeBlockPolicy.IsUnallocatedProjectName(row.Name))
                    throw new ArgumentException("'Unallocated' is a reserved name and cannot be a project.", nameof(rows));
            }

            string path = SharedWrite(Path.Combine("Global", "projects.csv"));
            lock (ProjectWriteGate)
            {
                // No-file-create contract: refuse to create the workbook from scratch when
                // the company data folder itself has not arrived yet; only the project
                // folder is created beneath an existing sync root.
                List<SharedProject> projects;
                // A zero-length file is handled like a missing one and starts an empty catalogue,
                // instead of failing ReadProjectsStrict's empty-read check.
                if (File.Exists(path) && new FileInfo(path).Length > 0) projects = ReadProjectsStrict(path);
                else
                {
                    string folderPath = Path.GetDirectoryName(path);
                    // For <root>\Global\projects.csv, folderPath is <root>\Global and syncRoot is
                    // <root>. <root> must already exist, and only Global may be created. When
                    // folderPath has no parent, syncRoot is null and that check is skipped.
                    string syncRoot = string.IsNullOrEmpty(folderPath) ? null : Path.GetDirectoryName(folderPath);
                    if (string.IsNullOrEmpty(folderPath) || (syncRoot != null && !Directory.Exists(syncRoot)))
                        throw new DirectoryNotFoundException($"The company data folder for {path} is not there yet.");
                    Directory.CreateDirectory(folderPath);
                    projects = new List<SharedProject>();
                }
                var results = new List<(string Name, int Id, bool AlreadyExisted)>(rows.Count);
                var added = new List<SharedProject>();
                // Same next-id rule as AddProjectStrict, incremented only for rows actually
                // created.
                int nextId = projects.Count == 0 ? 1 : checked(projects.Max(p => p.Id) + 1);
                foreach (var row in rows)
                {
                    string name = row.Name.Trim();
                    // The lookup runs against projects, which grows as rows are created, so a name
                    // repeated within the batch maps to the id just assigned. Example: disk {1
                    // 'A', 2 'B'} and rows 'b','C','c' give (b,2,true), (C,3,false), (c,3,true).
                    // The returned Name is the trimmed input, not the stored casing.
                    var existing = projects.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        results.Add((name, existing.Id, true));
                        continue;
                    }
                    var created = new SharedProject
                    {
                        Id = nextId++, Name = name, Department = row.Department?.Trim() ?? "",
                        Active = true, Company = row.Company?.Trim() ?? "", ProjectManager = row.ProjectManager?.Trim() ?? ""
                    };
                    projects.Add(created);
                    added.Add(created);
                    results.Add((name, created.Id, false));
                }
                // The ids of the matched rows are still returned, and neither the file nor the
                // cache is touched.
                if (added.Count == 0) return results;   // every row already existed: no write at all
                if (!WriteCsvWithLock(path, SerializeProjects(projects)))
                    throw new IOException("Could not save " + path + ".");
                List<SharedProject> verified = ReadProjectsStrict(path);
                // Only created rows are checked, since matched rows were not written by this call.
                foreach (SharedProject addedRow in added)
                {
                    SharedProject saved = verified.SingleOrDefault(p => p.Id == addedRow.Id);
                    if (saved == null || !saved.Name.Equals(addedRow.Name, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("The saved projects could not be verified in the shared project list.");
                }
                _sharedProjects = verified;
                _projectsLoadSucceeded = true;
                _projectsLoadError = "";
                CacheProjectsSnapshot(verified);
                return results;
            }
        }

        /// <summary>
        /// Adds an already-existing project to just ITS participants' assignment
        /// rows while preserving every other employee. The general merge helpers
        /// are intentionally sweeps over the supplied visible employees, so Import
        /// must not pass partial import participant scopes to them.
        /// </summary>
        public void AddProjectAssignmentsStrict(int projectId, IReadOnlyCollection<string> participants)
        {
            // Ids of zero or below are rejected up front; ReadProjectsStrict never accepts such
            // ids in the catalogue either.
            if (projectId <= 0) throw new ArgumentOutOfRangeException(nameof(projectId));
            // Blank names are dropped and case-insensitive repeats collapse, e.g. ['Ann', ' ann ',
            // ''] becomes ['Ann'].
            var names = participants
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count == 0) throw new InvalidOperationException("At least one project participant is required.");

            string path = SharedWrite(Path.Combine("Global", "assignments.csv"));
            lock (AssignmentWriteGate)
            {
                // The dictionary compares keys ignoring case, so 'ann' finds an existing 'Ann'
                // entry and keeps the stored casing; an employee without a row gets a fresh set.
                Dictionary<string, HashSet<int>> assignments = ReadAssignmentsStrict(path);
                foreach (string name in names)
                {
                    if (!assignments.TryGetValue(name, out HashSet<int> projects))
                        assignments[name] = projects = new HashSet<int>();
                    // HashSet.Add ignores an id already present, so repeating the call writes the
                    // same content again.
                    projects.Add(projectId);
                }
                if (!WriteCsvWithLock(path, SerializeAssignments(assignments)))
                    throw new IOException("Could not save " + path + ".");
                // The re-read must show projectId for every requested name before the cache is
                // replaced with what is on disk.
                Dictionary<string, HashSet<int>> verified = ReadAssignmentsStrict(path);
                foreach (string name in names)
                {
                    if (!verified.TryGetValue(name, out HashSet<int> projects) || !projects.Contains(projectId))
                        throw new IOException($"The project assignment for {name} could not be verified.");
                }
                ReplaceAssignmentCache(verified);
            }
        }

        /// <summary>
        /// Reverses AddProjectAssignmentsStrict for the named employees only, leaving every other
        /// employee and project as they are, then verifies. Unlike the add, an empty participant
        /// list is accepted and the file is still rewritten.
        /// </summary>
        public void RemoveProjectAssignmentsStrict(int projectId, IReadOnlyCollection<string> participants)
        {
            if (projectId <= 0) throw new ArgumentOutOfRangeException(nameof(projectId));
            var names = participants.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim())
                                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string path = SharedWrite(Path.Combine("Global", "assignments.csv"));
            lock (AssignmentWriteGate)
            {
                var assignments = ReadAssignmentsStrict(path);
                foreach (string name in names)
                    if (assignments.TryGetValue(name, out HashSet<int> ids)) ids.Remove(projectId);
                if (!WriteCsvWithLock(path, SerializeAssignments(assignments)))
                    throw new IOException("Could not roll back " + path + ".");
                var verified = ReadAssignmentsStrict(path);
                // An employee missing from the re-read passes the check, which is the expected
                // outcome when a last id was removed.
                foreach (string name in names)
                    if (verified.TryGetValue(name, out HashSet<int> ids) && ids.Contains(projectId))
                        throw new IOException($"The project assignment for {name} could not be rolled back.");
                ReplaceAssignmentCache(verified);
            }
        }

        /// <summary>
        /// Removes one project row by id, but only while that row still carries the expected name,
        /// then verifies the row is gone and refreshes the project cache.
        /// </summary>
        public void RemoveProjectStrict(int projectId, string projectName)
        {
            if (projectId <= 0) throw new ArgumentOutOfRangeException(nameof(projectId));
            // A null name becomes "", which no stored name can equal because ReadProjectsStrict
            // rejects blank names. So a null name always throws below whenever the id exists.
            string expectedName = projectName?.Trim() ?? "";
            string path = SharedWrite(Path.Combine("Global", "projects.csv"));
            lock (ProjectWriteGate)
            {
                List<SharedProject> projects = ReadProjectsStrict(path);
                SharedProject existing = projects.SingleOrDefault(project => project.Id == projectId);
                // If the id is already absent, the method returns without writing or refreshing
                // the cache, so a second removal does nothing.
                if (existing == null) return;
                // New ids are one past the highest, so an id can be handed out again. For example,
                // after the highest id 9 is deleted elsewhere, the next add reuses 9. The name
                // check stops this call from deleting that different project.
                if (!existing.Name.Equals(expectedName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        $"Project id {projectId} now belongs to '{existing.Name}', so it was not removed.");
                projects.Remove(existing);
                if (!WriteCsvWithLock(path, SerializeProjects(projects)))
                    throw new IOException("Could not roll back " + path + ".");
                List<SharedProject> verified = ReadProjectsStrict(path);
                if (verified.Any(project => project.Id == projectId))
                    throw new IOException("The failed project could not be removed from the shared catalogue.");
                _sharedProjects = verified;
                _projectsLoadSucceeded = true;
                _projectsLoadError = "";
                CacheProjectsSnapshot(verified);
            }
        }

        /// <summary>
        /// Rewrites one project's membership for the employees the caller showed: every visible
        /// employee first loses projectId, then every selected employee gains it, and everyone else
        /// keeps their rows. Example with projectId 4: visible {Ann, Bob}, selected {Bob}, file
        /// Ann{4}, Bob{}, Cy{4} gives Ann{}, Bob{4}, Cy{4}. Selected names need not be visible, so
        /// an unknown selected name gets a new row.
        /// </summary>
        public void MergeVisibleProjectAssignments(int projectId, IReadOnlyCollection<string> visibleEmployees,
            IReadOnlyCollection<string> selectedEmployees)
        {
            var previous = visibleEmployees.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim())
                                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var selected = selectedEmployees.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim())
                                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string path = SharedWrite(Path.Combine("Global", "assignments.csv"));
            lock (AssignmentWriteGate)
            {
                // Strict: a malformed/locked file must fail this operation rather than be
                // replaced with an empty assignment model during conflict recovery.
                Dictionary<string, HashSet<int>> assignments = ReadAssignmentsStrict(path);
                // Removing before adding means an employee who is both visible and selected ends
                // with projectId.
                foreach (string employee in previous)
                    if (assignments.TryGetValue(employee, out HashSet<int> ids)) ids.Remove(projectId);
                foreach (string employee in selected)
                {
                    if (!assignments.TryGetValue(employee, out HashSet<int> ids))
                        assignments[employee] = ids = new HashSet<int>();
                    ids.Add(projectId);
                }
                if (!WriteCsvWithLock(path, SerializeAssignments(assignments)))
                    throw new IOException("Could not save " + path + ".");
                // The cache comes from the in-memory dictionary just written, not from a re-read.
                ReplaceAssignmentCache(assignments);
            }
        }

        public void MergeVisibleEmployeeAssignments(string employeeName,
            IReadOnlyCollection<int> visibleProjectIds, IReadOnlyCollection<int> selectedProjectIds)
        {
            if (string.IsNullOrWhiteSpace(employeeName))
                throw new ArgumentException("Employee name is required.", nameof(employeeName));
            string employee = employeeName.Trim();
            HashSet<int> visible = visibleProjectIds.ToHashSet();
            // Selection is limited to the visible ids, so hidden projects can be neither added nor
            // removed. Example: visible {3,5}, selected {5,9}, file {1,3}. Selected becomes {5},
            // ExceptWith leaves {1}, and UnionWith gives {1,5}.
            HashSet<int> selected = selectedProjectIds.Where(visible.Contains).ToHashSet();
            string path = SharedWrite(Path.Combine("Global", "assignments.csv"));
            lock (AssignmentWriteGate)
            {
                Dictionary<string, HashSet<int>> assignments = ReadAssignmentsStrict(path);
                // A new employee with nothing selected gets an empty set, which serializes to no
                // line, so the file gains no row for them.
                if (!assignments.TryGetValue(employee, out HashSet<int> ids))
                    assignments[employee] = ids = new HashSet<int>();
                ids.ExceptWith(visible);
                ids.UnionWith(selected);
                if (!WriteCsvWithLock(path, SerializeAssignments(assignments)))
                    throw new IOException("Could not save " + path + ".");
                ReplaceAssignmentCache(assignments);
            }
        }

        /// <summary>
        /// Parses assignments.csv into a case-insensitive map from employee to project ids,
        /// throwing rather than skipping on any structural problem.
        /// </summary>
        private static Dictionary<string, HashSet<int>> ReadAssignmentsStrict(string path)
        {
            // No-create rule: a missing/unreadable assignment file is a LOCK or share problem, never an
            // invitation to synthesise an empty one — that would later overwrite everyone's assignments.
            if (!File.Exists(path))
                throw new FileNotFoundException("The shared assignments file is missing.", path);

            string[] lines = ReadCsvWithLock(path);
            // Zero lines means not even a header, which is treated as unreadable rather than as an
            // empty file.
            if (lines.Length == 0) throw new IOException("Could not read a valid assignments file at " + path + ".");
            string[] header = ParseCsvLine(lines[0]);
            // A leading U+FEFF byte-order mark is stripped from the first cell, so a file saved
            // with a UTF-8 BOM still matches 'Employee'. Columns beyond the first two are allowed.
            if (header.Length < 2 || !header[0].Trim().TrimStart('\uFEFF').Equals("Employee", StringComparison.OrdinalIgnoreCase)
                || !header[1].Trim().Equals("ProjectId", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The assignments file header is invalid at " + path + ".");
            var result = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                string[] parts = ParseCsvLine(line);
                string employee = parts.Length > 0 ? parts[0].Trim() : "";
                // A single bad row fails the whole read instead of being dropped, so a later
                // rewrite cannot silently lose it.
                if (parts.Length < 2 || string.IsNullOrWhiteSpace(employee) || !int.TryParse(parts[1].Trim(), out int id))
                    throw new InvalidDataException("The assignments file contains a malformed row: " + line);
                // Repeated rows collapse into one id. Employee keys match ignoring case, and the
                // first-seen casing is kept.
                if (!result.TryGetValue(employee, out HashSet<int> ids)) result[employee] = ids = new HashSet<int>();
                ids.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Parses projects.csv into SharedProject rows in file order, enforcing positive unique ids
        /// and unique names.
        /// </summary>
        private static List<SharedProject> ReadProjectsStrict(string path)
        {
            // No-create rule: see ReadAssignmentsStrict — a missing projects file is never synthesised empty.
            if (!File.Exists(path))
                throw new FileNotFoundException("The shared projects file is missing.", path);

            string[] lines = ReadCsvWithLock(path);
            if (lines.Length == 0) throw new IOException("Could not read a valid projects file at " + path + ".");
            string[] header = ParseCsvLine(lines[0]);
            // At least four header columns are required, but only the names of the first two are
            // checked.
            if (header.Length < 4 || !header[0].Trim().TrimStart('\uFEFF').Equals("Id", StringComparison.OrdinalIgnoreCase)
                || !header[1].Trim().Equals("Name", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The projects file header is invalid at " + path + ".");
            var result = new List<SharedProject>();
            var ids = new HashSet<int>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                string[] parts = ParseCsvLine(line);
                // A row needs at least four fields, a positive integer id, a non-blank name, and
                // Active equal to Yes or No in any case. Company and ProjectManager are optional
                // trailing fields read as "" when absent.
                if (parts.Length < 4 || !int.TryParse(parts[0].Trim(), out int id) || id <= 0 || string.IsNullOrWhiteSpace(parts[1])
                    || (!parts[3].Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase) && !parts[3].Trim().Equals("No", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("The projects file contains a malformed row: " + line);
                // HashSet.Add returns false on a repeat, so the file is rejected at the second
                // occurrence. Names are trimmed and compared ignoring case, as in the add checks.
                if (!ids.Add(id) || !names.Add(parts[1].Trim()))
                    throw new InvalidDataException("The projects file contains a duplicate id or name: " + line);
                result.Add(new SharedProject
                {
                    Id = id, Name = parts[1].Trim(), Department = parts[2].Trim(),
                    Active = parts[3].Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase),
                    Company = parts.Length > 4 ? parts[4].Trim() : "",
                    ProjectManager = parts.Length > 5 ? parts[5].Trim() : ""
                });
            }
            return result;
        }

        /// <summary>
        /// Output is sorted by id whatever the input order, so rewrites of the same catalogue
        /// produce the same line order.
        /// </summary>
        private static List<string> SerializeProjects(IEnumerable<SharedProject> projects)
        {
            var lines = new List<string> { "Id,Name,Department,Active,Company,ProjectManager" };
            lines.AddRange(projects.OrderBy(project => project.Id).Select(project =>
                $"{project.Id},{EscapeCsv(project.Name)},{EscapeCsv(project.Department)},{(project.Active ? "Yes" : "No")}," +
                $"{EscapeCsv(project.Company)},{EscapeCsv(project.ProjectManager)}"));
            return lines;
        }

        private static List<string> SerializeAssignments(IReadOnlyDictionary<string, HashSet<int>> assignments)
        {
            var lines = new List<string> { "Employee,ProjectId" };
            // One line per employee and id pair, with ids ascending and employees in dictionary
            // order; an employee with an empty set produces no line.
            foreach (var (employee, ids) in assignments)
                foreach (int id in ids.OrderBy(id => id)) lines.Add($"{EscapeCsv(employee)},{id}");
            return lines;
        }

        /// <summary>
        /// Rebuilds the assignment cache and the current user's list of assigned project names.
        /// </summary>
        private void ReplaceAssignmentCache(IReadOnlyDictionary<string, HashSet<int>> assignments)
        {
            // Each set is copied, so later changes to the source dictionary do not alter the
            // cache.
            _allAssignments = assignments.ToDictionary(
                pair => pair.Key,
                pair => new HashSet<int>(pair.Value),
                StringComparer.OrdinalIgnoreCase);
            _assignedProjectNames.Clear();
            // GroupBy with First tolerates a duplicate id in _sharedProjects instead of throwing
            // inside ToDictionary.
            var namesById = _sharedProjects.GroupBy(project => project.Id)
                                           .ToDictionary(group => group.Key, group => group.First().Name);
            // If the current user has no row, _assignedProjectNames stays empty after the Clear
            // above.
            if (!_allAssignments.TryGetValue(_userName, out HashSet<int> ids)) return;
            foreach (int id in ids)
                if (namesById.TryGetValue(id, out string name)) _assignedProjectNames.Add(name);
        }

        public int GetNextProjectId()
        {
            // Computed from the cached snapshot, not from disk, so it can differ from the id
            // AddProjectStrict assigns after its re-read; the addition here is not checked for
            // overflow.
            return _sharedProjects.Count > 0 ? _sharedProjects.Max(p => p.Id) + 1 : 1;
        }

        /// <summary>The company/department rows the service last loaded.</summary>
        public List<CompanyDepartment> GetCompanyDepartments()
        {
            // Returns a new list, so callers can add or remove items without altering the cached
            // one; the CompanyDepartment objects themselves are shared.
            return new List<CompanyDepartment>(_companyDepartments);
        }

        /// <summary>Distinct, sorted company names drawn from the in-memory catalogue
        /// snapshot.</summary>
        public List<string> GetCompanies()
        {
            // Distinct keeps the first-seen casing of each company, and OrderBy uses the default
            // culture-sensitive string comparison.
            return _companyDepartments.Select(cd => cd.Company)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c)
                .ToList();
        }
    }
}
