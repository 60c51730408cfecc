/*
 * Loads and saves the shared company/department and project lists, reads per-person monthly
 * timesheet CSVs, and builds staff lists and missing-day reports from them. Project loading checks
 * the whole live file before it replaces the in-memory list. It records success, error text and
 * source, writes a local snapshot on success, and uses that snapshot only when nothing is loaded.
 * Time-entry reads go through ReadTimeEntries, which checks the header and every row strictly and
 * returns an empty list plus an exception on failure, so each caller chooses whether to log or
 * surface it. The cross-person queries combine the staff folder list, each person's earliest entry
 * date and those reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Syderio.Helpers;
using Syderio.Models;

namespace Syderio.Services
{
    /// <summary>
    /// Handles reading/writing of the shared timesheet system on the network drive.
    /// 
    /// Structure:
    ///   {TimesheetsFolderPath}\
    ///     Global\projects.csv
    ///     Global\companies.csv
    ///     Administration\{Person}\2026-04.csv
    /// </summary>
    public partial class TimesheetSync
    {
        /// <summary>
        /// Returns department names, limited to one company matched case-insensitively when one is
        /// given; a null or blank company means every company. Example: rows (Acme, Design), (acme,
        /// design), (Beta, Build) with company "ACME" give just "Design", because the case-only
        /// duplicate collapses to its first spelling.
        /// </summary>
        public List<string> GetDepartments(string? company = null)
        {
            var filtered = !string.IsNullOrWhiteSpace(company)
                ? _companyDepartments.Where(cd => cd.Company.Equals(company, StringComparison.OrdinalIgnoreCase))
                : _companyDepartments;
            return filtered
                .Select(cd => cd.Department)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(d => d)
                .ToList();
        }

        /// <summary>
        /// Rewrites companies.csv from the given list, with a Company,Department header and escaped
        /// values, and only then replaces the in-memory list. When the write throws, the error is
        /// logged and the previously loaded list stays in place.
        /// </summary>
        public void SaveCompanyDepartments(List<CompanyDepartment> items)
        {
            try
            {
                string path = SharedWrite(Path.Combine("Global", "companies.csv"));
                List<string> lines = new() { "Company,Department" };
                foreach (var item in items)
                    lines.Add(EscapeCsv(item.Company) + "," + EscapeCsv(item.Department));
                WriteCsvWithLock(path, lines);
                // Copied with ToList so later changes to the caller's list do not alter the loaded
                // data.
                _companyDepartments = items.ToList();
            }
            catch (Exception ex)
            {
                Logger.Error("CSV operation failed", ex);
            }
        }

        /// <summary>
        /// Rebuilds the company/department list from companies.csv, skipping the header and any row
        /// with fewer than two fields. Because the list is cleared first, a missing file leaves it
        /// empty; an exception partway through is logged, and the rows added before it stay loaded.
        /// </summary>
        private void LoadCompanyDepartments()
        {
            _companyDepartments.Clear();
            string path = SharedRead(Path.Combine("Global", "companies.csv"));
            if (!File.Exists(path)) return;

            try
            {
                var lines = ReadCsvWithLock(path);
                foreach (var line in lines.Skip(1))
                {
                    var parts = ParseCsvLine(line);
                    if (parts.Length >= 2)
                        _companyDepartments.Add(new CompanyDepartment
                        {
                            Company = parts[0].Trim(),
                            Department = parts[1].Trim()
                        });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load companies.csv", ex);
            }
        }

        /// <summary>
        /// Loads projects.csv into _sharedProjects and sets the status fields that describe the
        /// attempt. The live list is replaced only after every row has parsed, so one bad row
        /// rejects the whole file and keeps whatever list was loaded before; the cache fallback
        /// applies only when that earlier list is empty.
        /// </summary>
        private void LoadProjects()
        {
            string path = SharedRead(Path.Combine("Global", "projects.csv"));

            if (!File.Exists(path))
            {
                // A missing file counts as a failure; the message tells a path that
                // IsUndownloadedPlaceholder flags apart from one that is simply absent.
                _projectsLoadSucceeded = false;
                _projectsLoadError = IsUndownloadedPlaceholder(path)
                    ? "the project list is still downloading from the Flo drive"
                    : $"the project list is unavailable at {path}";
                UseProjectsCacheIfNothingBetter();
                // RefreshProjectManagerFlag runs on this early return as well as at the end of the
                // method, so it follows every load attempt.
                RefreshProjectManagerFlag();
                return;
            }

            try
            {
                var lines = ReadCsvWithLock(path);
                // The header check only needs the text Name somewhere in the first line. An empty
                // file is treated as invalid and handled by the catch below.
                if (lines.Length == 0 ||
                    !lines[0].Contains("Name", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("projects.csv has no valid header");

                var projects = new List<SharedProject>();
                // Blank lines are skipped here, so trailing empty lines do not fail the load.
                foreach (var line in lines.Skip(1).Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    var parts = ParseCsvLine(line);
                    // Columns are Id, Name, Department, Active, then optional Company and
                    // ProjectManager. A row is rejected when it has fewer than four fields, a
                    // non-integer Id, a blank Name, or an Active value other than Yes/No in any
                    // case. Example: "12,Bridge,Civil,yes" loads as active with empty Company and
                    // ProjectManager, while "12,Bridge,Civil,Y" aborts the load.
                    if (parts.Length < 4 ||
                        !int.TryParse(parts[0], out int projectId) ||
                        string.IsNullOrWhiteSpace(parts[1]) ||
                        (!parts[3].Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase) &&
                         !parts[3].Trim().Equals("No", StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException("projects.csv contains a malformed project row");

                    projects.Add(new SharedProject
                    {
                        Id = projectId,
                        Name = parts[1].Trim(),
                        Department = parts[2].Trim(),
                        Active = parts[3].Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase),
                        Company = parts.Length > 4 ? parts[4].Trim() : "",
                        ProjectManager = parts.Length > 5 ? parts[5].Trim() : ""
                    });
                }
                _sharedProjects = projects;
                _projectsLoadSucceeded = true;
                _projectsLoadError = "";
                _projectsSource = "live";
                // The snapshot is written only after a successful parse, so the cache holds the
                // last list that passed these checks.
                CacheProjectsSnapshot(projects);
            }
            catch (Exception ex)
            {
                // _sharedProjects is not touched on this path, so a list from an earlier
                // successful load is still served.
                _projectsLoadSucceeded = false;
                _projectsLoadError = $"the project list could not be read: {ex.Message}";
                Logger.Error("Failed to load projects.csv", ex);
                UseProjectsCacheIfNothingBetter();
            }
            RefreshProjectManagerFlag();
        }

        // If the live projects.csv read gave us nothing, fall back to this machine's last-known-good
        // copy rather than leaving every shared-data-entry window empty/inert.
        private void UseProjectsCacheIfNothingBetter()
        {
            if (_sharedProjects.Count > 0) return; // a previous successful load is still the best data we have

            if (TryReadProjectsCache(out var cached))
            {
                _sharedProjects = cached;
                _projectsSource = "cache";
                // The cache note is appended to the reason LoadProjects already set, so the
                // message says both why the live read failed and that cached data is in use.
                _projectsLoadError = $"{_projectsLoadError} — using the last saved copy while the live file downloads";
                Logger.Warn($"[SharedCache] Loaded {cached.Count} project(s) from the last-known-good cache.");
            }
            else
            {
                // Reached only with no earlier data and no usable cache, so the list stays empty.
                // When earlier data was kept above, _projectsSource keeps its previous value.
                _projectsSource = "none";
            }
        }

        /// <summary>
        /// Writes the loaded projects to the local cache folder in the column order
        /// TryReadProjectsCache expects, with Active written as Yes or No. Failures are only warned
        /// about and do not change the load status, because the live data is already in memory.
        /// </summary>
        private void CacheProjectsSnapshot(List<SharedProject> projects)
        {
            try
            {
                Directory.CreateDirectory(_sharedCacheFolder);
                var lines = new List<string>() { "Id,Name,Department,Active,Company,ProjectManager" };
                foreach (var p in projects)
                    lines.Add($"{p.Id},{EscapeCsv(p.Name)},{EscapeCsv(p.Department)},{(p.Active ? "Yes" : "No")},{EscapeCsv(p.Company)},{EscapeCsv(p.ProjectManager)}");
                WriteCsvWithLock(Path.Combine(_sharedCacheFolder, ProjectsCacheFile), lines);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to cache the project list: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the local snapshot more leniently than the live file: rows with fewer than four
        /// fields or a non-integer Id are skipped instead of failing the read, and any Active value
        /// other than Yes counts as inactive. Returns true only when at least one project was read.
        /// After an exception it returns false, and projects holds the rows parsed before it.
        /// </summary>
        private bool TryReadProjectsCache(out List<SharedProject> projects)
        {
            projects = new List<SharedProject>();
            try
            {
                string cachePath = Path.Combine(_sharedCacheFolder, ProjectsCacheFile);
                if (!File.Exists(cachePath)) return false;
                foreach (var line in ReadCsvWithLock(cachePath).Skip(1).Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    var p = ParseCsvLine(line);
                    if (p.Length >= 4 && int.TryParse(p[0], out int id))
                        projects.Add(new SharedProject
                        {
                            Id = id,
                            Name = p[1].Trim(),
                            Department = p[2].Trim(),
                            Active = p[3].Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase),
                            Company = p.Length > 4 ? p[4].Trim() : "",
                            ProjectManager = p.Length > 5 ? p[5].Trim() : ""
                        });
                }
                return projects.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to read the cached project list: " + ex.Message);
                return false;
            }
        }

        // Projects where the current user is the Project Manager, from either source:
        // the shared project list or the user's own cloud projects.
        public List<SharedProject> GetManagedProjects()
        {
            // Deduplicates by project name, ignoring case. Shared-list entries are added first, so
            // a project found in both sources keeps its full shared record instead of the bare
            // entry built below.
            var managed = new List<SharedProject>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in _sharedProjects)
            {
                bool csvPm = IsCsvProjectManagerOf(p);
                bool cloudPm = _cloudPmProjectNames.Contains(p.Name);
                if (!csvPm && !cloudPm) continue;
                if (seen.Add(p.Name)) managed.Add(p);
            }

            // A manager project that exists in Supabase but not (yet) in the shared projects.csv.
            foreach (var name in _cloudPmProjectNames)
            {
                // These entries set only Name, Active and ProjectManager, with the current user as
                // manager.
                if (seen.Add(name))
                    managed.Add(new SharedProject { Name = name, Active = true, ProjectManager = _userName });
            }

            return managed;
        }

        /// <summary>Every inactive shared project (for viewing existing inactive projects in Configure).</summary>
        public List<SharedProject> GetInactiveProjects()
            => _sharedProjects.Where(p => !p.Active).OrderBy(p => p.Name).ToList();

        /// <summary>Read all time entries for a person within a date range.</summary>
        public List<TimesheetEntry> GetTimeEntries(string personName, DateTime from, DateTime to)
        {
            // For callers that only need data: a failure is logged and the empty list is returned,
            // which looks the same as a range with no entries.
            var entries = ReadTimeEntries(personName, from, to, out Exception? error);
            if (error != null)
                Logger.Error("Failed to read time entries", error);
            return entries;
        }

        /// <summary>
        /// Same read, but failure shows in the return value and the exception message, so callers
        /// can tell an unreadable file from an empty range.
        /// </summary>
        public bool TryGetTimeEntries(string personName, DateTime from, DateTime to,
            out List<TimesheetEntry> entries, out string? error)
        {
            // The exception is logged.
            entries = ReadTimeEntries(personName, from, to, out Exception? failure);
            if (failure == null)
            {
                error = null;
                return true;
            }

            entries.Clear();
            Logger.Error("Failed to read time entries", failure); // Exception seam
            error = failure.Message;
            return false;
        }

        /// <summary>Read only the unallocated-time rows for a person in a range.</summary>
        public List<TimesheetEntry> GetUnallocatedEntries(string personName, DateTime from, DateTime to)
        {
            // Only rows whose project TimeBlockPolicy treats as unallocated are returned.
            var entries = ReadTimeEntries(personName, from, to, out Exception? error, UnallocatedRows.Only);
            if (error != null)
                Logger.Error("Failed to read unallocated entries", error);
            return entries;
        }

        /// <summary>Private Work project rows are personal declarations, not company project time. Exclude them from
        /// normal timesheet reads, but expose them here so Profile/WorkCalendar can check declared time against hours
        /// actually worked.</summary>
        public List<TimesheetEntry> GetPrivateWorkEntries(string personName, DateTime from, DateTime to)
        {
            var entries = ReadTimeEntries(personName, from, to, out Exception? error, UnallocatedRows.PrivateWorkOnly);
            if (error != null)
                Logger.Error("Failed to read private work entries", error);
            return entries;
        }

        /// <summary>
        /// Core reader behind the public entry methods. It opens one monthly file per calendar
        /// month the range touches, checks every row in each file, including rows outside the
        /// range, and keeps the rows within from..to that pass the row-kind filter. Any bad row or
        /// IO error clears the result and hands the exception back through failure, so a caller
        /// never receives a partial set.
        /// </summary>
        internal List<TimesheetEntry> ReadTimeEntries(string personName, DateTime from, DateTime to,
            out Exception? failure, UnallocatedRows unallocated = UnallocatedRows.Exclude)
        {
            failure = null;
            var entries = new List<TimesheetEntry>();
            // Reading someone else's folder requires the shared drive. The signed-in user's own CSV fallback remains
            // available offline; other people's time never substitutes local/empty data when the folder is unavailable.
            if (!personName.Equals(_userName, StringComparison.OrdinalIgnoreCase))
            {
                // This availability check is skipped for the signed-in user, so only other
                // people's reads need the shared folder.
                if (!SharedFolderAvailable())
                {
                    failure = new DirectoryNotFoundException("The shared timesheet folder is unavailable: " + _timesheetsFolder);
                    return entries;
                }
            }
            string personFolder;
            // GetPersonFolder errors are captured in failure instead of thrown, keeping the
            // out-parameter contract.
            try { personFolder = GetPersonFolder(personName); }
            catch (Exception error) { failure = error; return entries; }
            // A person with no folder yields an empty list and no failure.
            if (!Directory.Exists(personFolder)) return entries;

            try
            {
                // Steps from the first of from's month to the first of to's month inclusive.
                // Example: a range from mid-March to early May reads the March, April and May
                // files; the date filter near the end then drops rows outside the range.
                for (var month = new DateTime(from.Year, from.Month, 1);
                     month <= new DateTime(to.Year, to.Month, 1);
                     month = month.AddMonths(1))
                {
                    string file = Path.Combine(personFolder,
                        $"{month:yyyy-MM}.csv");
                    // A month with no file is skipped and is not a failure.
                    if (!File.Exists(file)) continue;

                    var lines = ReadCsvWithLock(file);
                    ValidateMonthlyHeader(lines, file);

                    // Starts at 1 to skip the header. Every remaining line is checked even when
                    // its date is outside the range, so a malformed row anywhere in a touched
                    // month fails the whole read.
                    for (int lineNumber = 1; lineNumber < lines.Length; lineNumber++)
                    {
                        string line = lines[lineNumber];
                        var parts = ParseCsvLine(line);
                        // Row numbers in messages are 1-based and count the header, so lines[1] is
                        // reported as row 2.
                        var rowNumber = lineNumber + 1;
                        if (parts.Length < 6) throw CsvRowError(file, rowNumber, "fewer than the six required columns");
                        if (!TryParseCsvDate(parts[0], out var rowDate)) throw CsvRowError(file, rowNumber, $"invalid date '{parts[0].Trim()}'");
                        // A row must belong to the month named by its file; a date from another
                        // month is an error instead of being read from the wrong file.
                        if (rowDate.Year != month.Year || rowDate.Month != month.Month)
                            throw CsvRowError(file, rowNumber, $"date {rowDate:yyyy-MM-dd} does not belong in {month:yyyy-MM}.csv");
                        var startText = parts[1].Trim();
                        var endText = parts[2].Trim();
                        if (!TimeSpan.TryParse(startText, CultureInfo.InvariantCulture, out var start))
                            throw CsvRowError(file, rowNumber, $"invalid start time '{startText}'");
                        if (!TimeSpan.TryParse(endText, CultureInfo.InvariantCulture, out var end))
                            throw CsvRowError(file, rowNumber, $"invalid end time '{endText}'");
                        // Hours come from Start and End through TimesheetDuration.HoursBetween. A
                        // result that is not finite, is zero or negative, or exceeds 24 rejects
                        // the row.
                        var computedHours = TimesheetDuration.HoursBetween(start, end);
                        if (!double.IsFinite(computedHours) || computedHours <= 0 || computedHours > 24)
                            throw CsvRowError(file, rowNumber, $"invalid duration from {startText} to {endText}");

                        // Employee is set from the requested name, not from the file, and
                        // Confidence is normalised so a blank cell reads as Imported.
                        var entry = new TimesheetEntry
                        {
                            Date = rowDate,
                            Start = startText,
                            End = endText,
                            Project = parts[3].Trim(),
                            Description = parts[4].Trim(),
                            Confidence = NormalizeImportedConfidence(parts[5]),
                            Employee = personName,
                            Hours = computedHours
                        };
                        // The CSV has no explicit duration column, so the row must encode complete Start and End
                        // times.

                        // Additional Time columns added after the initial timesheets were created.
                        // Older CSV rows end after Confidence, so these reads deliberately stay optional.
                        if (parts.Length == 7)
                            throw CsvRowError(file, rowNumber, "an incomplete additional-time field pair");
                        // Columns seven and eight are the additional-time flag and percentage. A
                        // blank flag reads as false and a blank percentage leaves AdditionalPct
                        // unset. Otherwise the flag must be Yes or No in any case, and the
                        // percentage must parse to a finite number through
                        // InvariantNumber.TryParseLenient.
                        if (parts.Length >= 8)
                        {
                            string additionalText = parts[6].Trim();
                            if (additionalText.Length > 0
                                && !additionalText.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                                && !additionalText.Equals("No", StringComparison.OrdinalIgnoreCase))
                                throw CsvRowError(file, rowNumber, $"invalid additional-time value '{additionalText}'");
                            entry.IsAdditionalTime = additionalText.Equals("Yes", StringComparison.OrdinalIgnoreCase);
                            string additionalPctText = parts[7].Trim();
                            if (additionalPctText.Length > 0)
                            {
                                if (!TryParseCsvDouble(additionalPctText, out var additionalPct) || !double.IsFinite(additionalPct))
                                    throw CsvRowError(file, rowNumber, $"invalid additional percentage '{additionalPctText}'");
                                entry.AdditionalPct = additionalPct;
                            }
                        }
                        // The reason, instructor and description columns are free text; quote
                        // characters left at either end after trimming are removed.
                        if (parts.Length >= 9)
                            entry.AdditionalReason = parts[8].Trim().Trim('"');
                        if (parts.Length >= 10)
                            entry.AdditionalInstructor = parts[9].Trim().Trim('"');

                        if (parts.Length >= 11)
                            entry.AdditionalDescription = parts[10].Trim().Trim('"');

                        if (parts.Length >= 12)
                        {
                            // A blank stage leaves Stage unset; a non-blank value must be an
                            // integer in invariant culture.
                            string stageText = parts[11].Trim();
                            if (stageText.Length > 0)
                            {
                                if (!int.TryParse(stageText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int stageNum))
                                    throw CsvRowError(file, rowNumber, $"invalid project stage '{stageText}'");
                                entry.Stage = stageNum;
                            }
                        }

                        if (parts.Length >= 13)
                        {
                            // Machine is set only when the cell has non-blank text, so a blank
                            // cell keeps the entry's default.
                            string machineText = parts[12].Trim().Trim('"');
                            if (!string.IsNullOrWhiteSpace(machineText))
                                entry.Machine = machineText;
                        }

                        // The lane column is read only when TimeBlockPolicy.ParallelLaneOpen
                        // accepts the row's start moment, its date plus start time. Otherwise the
                        // column is ignored and Lane keeps its default.
                        if (parts.Length >= 14 && TimeBlockPolicy.ParallelLaneOpen(rowDate + start))
                            entry.Lane = TimeBlockLane.Normalize(parts[13].Trim().Trim('"'));

                        // The filter chooses which kind of row is returned: the default Exclude
                        // drops both unallocated and private-work rows, Only keeps just
                        // unallocated ones, and PrivateWorkOnly keeps just private-work ones.
                        bool unallocatedRow = TimeBlockPolicy.IsUnallocatedProjectName(entry.Project);
                        bool privateWorkRow = TimeBlockPolicy.IsPrivateWorkName(entry.Project);
                        bool rowMatchesFilter = unallocated switch
                        {
                            UnallocatedRows.Only => unallocatedRow,
                            UnallocatedRows.PrivateWorkOnly => privateWorkRow,
                            _ => !unallocatedRow && !privateWorkRow,
                        };

                        // Only dates are compared, so times of day on from and to do not narrow
                        // the range.
                        if (entry.Date >= from.Date && entry.Date <= to.Date
                            && rowMatchesFilter)
                            entries.Add(entry);
                    }
                }
            }
            catch (Exception error)
            {
                // Cleared so that rows read before the error are not returned alongside a failure.
                entries.Clear();
                failure = error;
            }

            return entries;
        }

        /// <summary>
        /// Requires the six base columns Date, Start, End, Project, Description, Confidence in that
        /// order. Each is compared case-insensitively after trimming and removing a leading
        /// byte-order mark, and extra columns after them are allowed.
        /// </summary>
        private static void ValidateMonthlyHeader(string[] lines, string path)
        {
            if (lines.Length == 0)
                throw new InvalidDataException("The timesheet file is empty or could not be read: " + path);
            var header = ParseCsvLine(lines[0]);
            var expected = new[] { "Date", "Start", "End", "Project", "Description", "Confidence" };
            if (header.Length < expected.Length ||
                expected.Where((name, index) => !header[index].Trim().TrimStart('\uFEFF')
                    .Equals(name, StringComparison.OrdinalIgnoreCase)).Any())
                throw new InvalidDataException("The timesheet file has an invalid header: " + path);
        }

        /// <summary>
        /// Only the exact yyyy-MM-dd form in invariant culture is accepted; a month or day without
        /// zero padding fails.
        /// </summary>
        private static bool TryParseCsvDate(string text, out DateTime date)
            => DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);

        private static bool TryParseCsvDouble(string text, out double value)
            => InvariantNumber.TryParseLenient(text, out value);

        /// <summary>
        /// Names only the file, not its folder, with the 1-based row number and the reason.
        /// </summary>
        private static InvalidDataException CsvRowError(string path, int row, string detail)
            => new($"The timesheet file {Path.GetFileName(path)} has a malformed row {row}: {detail}.");

        /// <summary>
        /// Returns the trimmed confidence, so " High " becomes "High"; null, empty or whitespace
        /// becomes Imported.
        /// </summary>
        internal static string NormalizeImportedConfidence(string? confidence)
        {
            if (!string.IsNullOrWhiteSpace(confidence))
                return confidence.Trim();

            // A row with no confidence is backfilled as Imported.
            return "Imported";
        }

        /// <summary>Get all employee folder names — from the timesheet folders plus historic employee names,
        /// falling back to employees.csv when no folders are found.
        ///
        /// Strictly a dropdown-population source; never a lookup seam. Failure is
        /// logged (Logger.Warn — local diagnostic log only) but never rethrown.</summary>
        public List<string> GetAllPersonFolders()
        {
            // A read failure becomes a warning and the partial or empty list is still returned.
            var people = ReadAllPersonFolders(out var failure);
            if (failure != null)
                Logger.Warn("Failed to read the staff timesheet list: " + failure.Message);
            return people;
        }

        /// <summary>Reads the staff folder contract, reporting folder-liveness failures to callers that can warn
        /// immediately, so an offline/unmounted Employees folder is not mistaken for an
        /// empty team; the plain method above remains log-only for lookup-only callers.</summary>
        public bool TryGetAllPersonFolders(out List<string> people, out string? error)
        {
            people = ReadAllPersonFolders(out var failure);
            if (failure == null)
            {
                error = null;
                return true;
            }

            Logger.Warn("Failed to read the staff timesheet list: " + failure.Message);
            error = failure.Message;
            return false;
        }

        /// <summary>
        /// Collects people from PersonelRoots: each subfolder holding at least one .csv file, whose
        /// name does not start with an underscore, deduplicated ignoring case. Historic names are
        /// merged in only when at least one such folder exists. When there are no roots or no
        /// qualifying folders, the names from _employees are used instead. Any exception returns an
        /// empty list and the exception through failure.
        /// </summary>
        private List<string> ReadAllPersonFolders(out Exception? failure)
        {
            failure = null;
            try
            {
                var roots = PersonelRoots().ToList();
                if (roots.Count > 0)
                {
                    var people = roots
                        .SelectMany(Directory.GetDirectories)
                        .Where(d => Directory.EnumerateFiles(d, "*.csv").Any())
                        .Select(Path.GetFileName)
                        .Where(n => !string.IsNullOrWhiteSpace(n) && !n!.StartsWith("_"))
                        .Select(n => n!)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (people.Count > 0)
                    {
                        foreach (var member in HistoricEmployeeNames())
                        {
                            // The case-insensitive check keeps a historic name that differs from a
                            // folder only by case from being added twice.
                            if (!people.Contains(member, StringComparer.OrdinalIgnoreCase))
                                people.Add(member);
                        }

                        return people.OrderBy(n => n).ToList();
                    }
                }

                // Fallback list: every non-blank name in _employees, sorted; historic names are
                // not added on this path.
                return _employees
                    .Where(e => !string.IsNullOrWhiteSpace(e.Name))
                    .Select(e => e.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch (Exception error)
            {
                failure = error;
                return new List<string>();
            }
        }

        /// <summary>Active staff — the folders from GetAllPersonFolders whose employees.csv record is Active.
        /// A folder with no employees.csv row is dropped as well. Same dropdown-population-source rule as
        /// GetAllPersonFolders above.</summary>
        public List<string> GetActivePersonFolders()
        {
            // Matching ignores case, and a folder with no Active employees record is dropped.
            // Example: folders Ann, bob and Cy with Active records ann and Bob return Ann and bob,
            // in the folder spellings.
            var activeNames = _employees
                .Where(e => e.Active)
                .Select(e => e.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return GetAllPersonFolders()
                .Where(n => activeNames.Contains(n))
                .ToList();
        }

        /// <summary>Date of the person's OLDEST timesheet entry, or null if they have
        /// none or the files could not be read.</summary>
        private DateTime? GetEarliestEntryDate(string personName)
        {
            // GetPersonFolder sits outside the try, so an exception from it reaches the caller
            // instead of becoming null.
            string personFolder = GetPersonFolder(personName);
            if (!Directory.Exists(personFolder)) return null;
            DateTime? earliest = null;
            try
            {
                // Only files named as four digits, a dash and two digits with a .csv extension are
                // scanned; other CSVs in the folder are ignored. Every row of every matching file
                // is read, so the cost grows with the whole archive.
                foreach (var filePath in Directory.GetFiles(personFolder, "*.csv")
                    .Where(path => System.Text.RegularExpressions.Regex.IsMatch(
                        Path.GetFileName(path), @"^\d{4}-\d{2}\.csv$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    .OrderBy(f => Path.GetFileNameWithoutExtension(f))
                    .ToArray())
                {
                    var lines = ReadCsvWithLock(filePath);
                    ValidateMonthlyHeader(lines, filePath);
                    for (int lineNumber = 1; lineNumber < lines.Length; lineNumber++)
                    {
                        var parts = ParseCsvLine(lines[lineNumber]);
                        // An unreadable date anywhere fails the whole lookup, and the catch below
                        // turns that into null.
                        if (parts.Length < 1 || !TryParseCsvDate(parts[0], out var entryDate))
                            throw CsvRowError(filePath, lineNumber + 1,
                                parts.Length < 1 ? "the date column is missing" : $"invalid date '{parts[0].Trim()}'");
                        // Individual files are day-sorted, but one month's earliest row is not
                        // an assumption we can defend across legacy/imported data.
                        if (!earliest.HasValue || entryDate < earliest.Value)
                            earliest = entryDate;
                    }
                }
            }
            catch (Exception ex)
            {
                // Fail the person closed instead of seeding from a later month.
                Logger.Warn($"Error reading earliest entry date: {ex.Message}");
                return null;
            }
            return earliest;
        }

        /// <summary>Variant of GetEarliestEntryDate that surfaces an unreadable archive as
        /// a failure instead of a false-negative "no entries at all".</summary>
        internal bool TryGetEarliestEntryDate(string personName, out DateTime? earliest, out string? error)
        {
            // Returns true with earliest null when the folder is missing or holds no rows. Returns
            // false with the message when any file or row is invalid; here GetPersonFolder errors
            // also land in the catch.
            earliest = null;
            try
            {
                string personFolder = GetPersonFolder(personName);
                if (!Directory.Exists(personFolder)) { error = null; return true; }
                foreach (var filePath in Directory.GetFiles(personFolder, "*.csv")
                    .Where(path => System.Text.RegularExpressions.Regex.IsMatch(
                        Path.GetFileName(path), @"^\d{4}-\d{2}\.csv$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    .OrderBy(f => Path.GetFileNameWithoutExtension(f))
                    .ToArray())
                {
                    var lines = ReadCsvWithLock(filePath);
                    ValidateMonthlyHeader(lines, filePath);
                    for (int lineNumber = 1; lineNumber < lines.Length; lineNumber++)
                    {
                        var parts = ParseCsvLine(lines[lineNumber]);
                        if (parts.Length < 1 || !TryParseCsvDate(parts[0], out var entryDate))
                            throw CsvRowError(filePath, lineNumber + 1,
                                parts.Length < 1 ? "the date column is missing" : $"invalid date '{parts[0].Trim()}'");
                        if (!earliest.HasValue || entryDate < earliest.Value) earliest = entryDate;
                    }
                }
                error = null;
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        // ------------------------------------------------------------------
        // Cross-person queries (missing-timesheet nudges)
        // ------------------------------------------------------------------

        /// <summary>Weekdays up to <paramref name="to"/> (and not after today), not before each Active
        /// roster member's own earliest entry, on which that person has no timesheet entry.
        /// Nothing here generates notifications.</summary>
        public List<UnallocatedDay> GetUnallocatedDays(DateTime from, DateTime to)
        {
            var days = new List<UnallocatedDay>();

            foreach (var person in GetActivePersonFolders())
            {
                // People with no entries, or whose archive could not be read, contribute no days.
                var earliest = GetEarliestEntryDate(person);
                if (!earliest.HasValue) continue;
                // Each person's window starts at the later of from and their earliest entry; if
                // that start is after to, the person is skipped.
                var personFrom = from.Date < earliest.Value.Date ? earliest.Value.Date : from.Date;
                if (personFrom > to.Date) continue;

                // Uses the default filter, so a day covered only by unallocated or private-work
                // rows still counts as missing. On a read failure the person is skipped instead of
                // having every day reported as missing.
                var personEntries = ReadTimeEntries(person, personFrom, to, out Exception? readFailure);
                if (readFailure != null)
                {
                    Logger.Error("Failed to read time entries", readFailure);
                    continue;
                }
                var personDays = personEntries
                    .Select(e => e.Date.Date)
                    .ToHashSet();
                // Weekends and dates after today are skipped; today itself is included when it is
                // a weekday.
                for (var date = personFrom; date <= to.Date; date = date.AddDays(1))
                {
                    if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday) continue;
                    if (date > DateTime.Today) continue;
                    if (personDays.Contains(date)) continue;
                    days.Add(new UnallocatedDay { Employee = person, Date = date });
                }
            }

            // Sorted by employee name, then by date.
            return days
                .OrderBy(d => d.Employee)
                .ThenBy(d => d.Date)
                .ToList();
        }

        /// <summary>How many distinct people have logged time against the project since
        /// <paramref name="since"/>, matched by exact (case-insensitive) project name.</summary>
        public int CountDistinctEmployeesOnProjectSince(string projectName, DateTime since)
        {
            // A null or blank project name returns 0 without reading any files.
            if (string.IsNullOrWhiteSpace(projectName)) return 0;
            var distinctPeople = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var person in GetAllPersonFolders())
                {
                    // The default read excludes unallocated and private-work rows. A person whose
                    // files fail to read is logged by GetTimeEntries and is not counted.
                    var entries = GetTimeEntries(person, since.Date, DateTime.Today);
                    if (entries.Any(e => e.Project.Equals(projectName, StringComparison.OrdinalIgnoreCase)))
                        distinctPeople.Add(person);
                }
            }
            catch (Exception ex) { Logger.Warn("CountDistinctEmployeesOnProjectSince failed: " + ex.Message); }
            return distinctPeople.Count;
        }

        /// <summary>Past dates (not before the user's earliest entry, not today) the current user has no timesheet
        /// entry for, among the last <paramref name="lookbackWorkingDays"/> weekdays. The caller filters
        /// further (already-nudged dates); nothing here generates notifications.</summary>
        public List<DateTime> GetMissingDaysForCurrentUser(int lookbackWorkingDays = 20)
        {
            var days = new List<DateTime>();
            var earliest = GetEarliestEntryDate(_userName);
            if (earliest == null) return days;

            // Finds the window start by walking back from yesterday until lookbackWorkingDays
            // weekdays are counted, yesterday included when it is a weekday. Example: with 20, the
            // window covers twenty weekdays ending at the latest weekday on or before yesterday. A
            // value of zero or less leaves the window at yesterday alone.
            var yesterday = DateTime.Today.AddDays(-1);
            var date = yesterday;
            int counted = IsWeekday(date) ? 1 : 0;
            while (counted < lookbackWorkingDays)
            {
                date = date.AddDays(-1);
                if (IsWeekday(date)) counted++;
            }
            // The window never starts before the user's first entry.
            if (date < earliest.Value.Date) date = earliest.Value.Date;
            // When the earliest entry is today or later, there is nothing to check.
            if (date > yesterday) return days;

            // The default filter applies, so days with only unallocated or private-work rows count
            // as missing.
            var filled = GetTimeEntries(_userName, date, yesterday)
                .Select(e => e.Date.Date)
                .ToHashSet();

            // C# local functions are in scope throughout the method, which is why IsWeekday can be
            // used above this declaration.
            bool IsWeekday(DateTime d) => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday;
            // Runs through yesterday, so today is never reported.
            for (var d = date.Date; d <= yesterday.Date; d = d.AddDays(1))
                if (IsWeekday(d) && !filled.Contains(d)) days.Add(d);

            return days;
        }
    }
}
