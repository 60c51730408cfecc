/*
 * Holds the shared company reference data for timesheet sync and resolves where it lives:
 * projects, staff, assignments and departments, each with a success flag, an error text and a
 * source label. LoadSharedData and ReloadSharedData run the loaders in a fixed order and then
 * record the load time, the reason and a snapshot of the shared files, which GetSharedDataStatus
 * later compares with a fresh snapshot. Sign-in also registers the current user in
 * Global/employees.csv, subject to native-company, placeholder and sync-folder checks. Days synced
 * before a cloud mirror is attached are parked and handed to the mirror on attach, limited to a
 * recent window. CSV access goes through lock-tolerant read and write helpers that retry on
 * IOException.
 */
using System;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Services
{
    public partial class TimesheetSync
    {
        /// <summary>
        /// Root data folder; SharedRead, SharedWrite and SharedDirectories fall back to paths under
        /// it when _locations is null.
        /// </summary>
        private readonly string _timesheetsFolder;
        private SyderioDataLocations _locations;
        private readonly string _userName;
        private readonly string _userEmail;
        private readonly ConcurrentDictionary<string, List<TimeBlock>> _pendingCsvDays = new(StringComparer.Ordinal);
        private List<SharedProject> _sharedProjects = new();
        /// <summary>
        /// Default error text, reported by GetSharedDataStatus only while _projectsLoadSucceeded is
        /// false; the employee and assignment error fields work the same way.
        /// </summary>
        private string _projectsLoadError = "the project list has not been loaded";
        private List<EmployeeInfo> _employees = new();
        private string _employeesLoadError = "the staff list has not been loaded";
        /// <summary>
        /// Staff list from before the current load, passed to BuildSelfRegistrationRow so a user
        /// who is registered again keeps their earlier email, department, role and active state.
        /// </summary>
        private List<EmployeeInfo> _employeesCacheBeforeThisLoad = new();
        /// <summary>
        /// An empty set means no assignment filter, so GetAssignedProjects returns every active
        /// project.
        /// </summary>
        private HashSet<string> _assignedProjectNames = new();
        /// <summary>
        /// Employee name to assigned project ids; GetAllAssignments deep-copies it, while
        /// GetAssignmentsForEmployee returns the stored set itself.
        /// </summary>
        private Dictionary<string, HashSet<int>> _allAssignments = new();
        private string _assignmentsLoadError = "the assignments list has not been loaded";
        private List<CompanyDepartment> _companyDepartments = new();
        /// <summary>
        /// SharedDataLoadSucceeded needs only this flag and the employees flag; assignment failures
        /// are reported separately through AssignmentsLoadSucceeded.
        /// </summary>
        private bool _projectsLoadSucceeded;
        private bool _employeesLoadSucceeded;
        private bool _assignmentsLoadSucceeded;
        /// <summary>
        /// Source labels start at "none" and are passed through to the per-file status shown by
        /// GetSharedDataStatus.
        /// </summary>
        private string _projectsSource = "none";
        private string _employeesSource = "none";
        private string _assignmentsSource = "none";
        /// <summary>
        /// Project ids and names from the cloud on which this user is PM; names compare
        /// case-insensitively, and both sets feed RefreshProjectManagerFlag.
        /// </summary>
        private readonly HashSet<Guid> _cloudPmProjectIds = new();
        private readonly HashSet<string> _cloudPmProjectNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Days synced while no cloud mirror is attached, keyed by a "yyyy-MM-dd" day string, with
        /// the time each was parked stored in the companion dictionary; QueueDaysSyncedBeforeAttach
        /// drains both.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<TimeBlock>> _daysBeforeMirror = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, DateTime> _daysBeforeMirrorAt = new(StringComparer.Ordinal);
        /// <summary>
        /// Replaceable clock, machine-name and native-folder probes, so tests can fix today's date
        /// or the native check without touching the real environment.
        /// </summary>
        internal Func<DateTime> Today { get; set; } = () => DateTime.Today;
        internal Func<DateTime> Now { get; set; } = () => DateTime.Now;
        internal Func<string> MachineName { get; set; } = () => Environment.MachineName;
        internal Func<string, bool> NativeCompanyProbe { get; set; } = NativeCompanyFolder.IsNativeDataFolder;
        private readonly ConcurrentDictionary<string, List<TimeBlock>> _lastQueuedDay = new(StringComparer.Ordinal);
        private SharedDataFileSnapshot _lastLoadFileSnapshot;
        private DateTime? _lastSharedDataLoadUtc;
        private string _lastSharedDataReloadReason;
        /// <summary>
        /// Local cache folder for shared files; defaults to a "shared-cache" subfolder of the local
        /// data folder.
        /// </summary>
        private readonly string _sharedCacheFolder;
        private const string ProjectsCacheFile = "projects.cache.csv";
        private const string EmployeesCacheFile = "employees.cache.csv";
        private const string AssignmentsCacheFile = "assignments.cache.csv";
        /// <summary>
        /// Volatile, so a read of IsOwner or CanAccessSensitive on any thread sees the latest value
        /// written by SetCloudOwner.
        /// </summary>
        private volatile bool _cloudOwner;
        private Modules.TimeTracker.Services.TimeEntriesCloudMirror _cloudMirror;
        private readonly string _localDataFolder;
        /// <summary>
        /// Attach window in days: with today as day D, the horizon is D minus 35, and only day keys
        /// strictly before it are deferred, so a day 35 days back is still queued while one 36 days
        /// back is not.
        /// </summary>
        internal const int AttachQueueMaxDaysBack = 35;
        internal const int RosterWipeHealThreshold = 3;
        /// <summary>
        /// The monthly CSV has 13 columns; the lane variant below adds Lane as a 14th, last column.
        /// </summary>
        internal const string MonthlyCsvHeader = "Date,Start,End,Project,Description,Confidence,IsAdditionalTime,AdditionalPct,AdditionalReason,AdditionalInstructor,AdditionalDesc,Stage,Machine";
        internal const string MonthlyCsvHeaderWithLane = "Date,Start,End,Project,Description,Confidence,IsAdditionalTime,AdditionalPct,AdditionalReason,AdditionalInstructor,AdditionalDesc,Stage,Machine,Lane";
        public const string CaptureSettingsFileName = "capture-settings.json";
        // TEST-ONLY: inject a SyderioDataLocations so code that uses SharedRead/SharedWrite
        // lands on the Native drive-transition branches deterministically.
        internal void UseLocationsForTests(SyderioDataLocations locations) { _locations = locations; }
        // Resolves a general-subfolder file through the data locations; falls back to the
        // timesheets folder when no locations are set.
        internal string SharedRead(string generalRelative)
            => _locations?.ReadPath(generalRelative)
               ?? Path.Combine(_timesheetsFolder, generalRelative);
        /// <summary>
        /// Same fallback as SharedRead, but asks the locations for the write path, which need not
        /// match the read path for the same relative name.
        /// </summary>
        internal string SharedWrite(string generalRelative)
            => _locations?.WritePath(generalRelative)
               ?? Path.Combine(_timesheetsFolder, generalRelative);
        /// <summary>
        /// All existing Personel directories across locations, not one resolved path.
        /// </summary>
        internal IReadOnlyList<string> PersonelRoots() => SharedDirectories("Personel");
        // Every location a shared subfolder can be in. On Native it is project-relative, so a
        // single resolved path would lose the other projects' folders.
        internal IReadOnlyList<string> SharedDirectories(string generalRelative)
            => _locations?.ExistingDirectories(generalRelative)
               ?? (System.IO.Directory.Exists(Path.Combine(_timesheetsFolder, generalRelative))
                   ? new[] { Path.Combine(_timesheetsFolder, generalRelative) }
                   : System.Array.Empty<string>());
        public string UserName => _userName;
        public string TimesheetsFolder => _timesheetsFolder;
        /// <summary>
        /// True only when both projects and employees loaded; assignments are not part of this
        /// check.
        /// </summary>
        public bool SharedDataLoadSucceeded => _projectsLoadSucceeded && _employeesLoadSucceeded;
        // Exposes whether the assignments list loaded, so the UI can mark data that may be incomplete.
        public bool AssignmentsLoadSucceeded => _assignmentsLoadSucceeded;
        /// <summary>
        /// The Global folder is resolved through the read path, so snapshots and status look where
        /// data is read from.
        /// </summary>
        public string GlobalFolder => SharedRead("Global");
        public SharedDataFileSnapshot LastLoadFileSnapshot => _lastLoadFileSnapshot;
        public DateTime? LastSharedDataLoadUtc => _lastSharedDataLoadUtc;
        public string LastSharedDataReloadReason => _lastSharedDataReloadReason;
        public SharedDataFileSnapshot CaptureSharedFileSnapshot()
            => SharedDataFileSnapshot.Read(GlobalFolder);
        /// <summary>
        /// Null once assignments have loaded; otherwise the current assignments error text.
        /// </summary>
        internal string AssignmentsLoadErrorForTests => _assignmentsLoadSucceeded ? null : _assignmentsLoadError;
        public bool IsManager { get; private set; }
        public bool IsProjectManager { get; private set; }
        public bool IsOwner => _cloudOwner;
        // Ownership comes from the cloud; the local shared drive carries no role data.
        public void SetCloudOwner(bool isOwner) => _cloudOwner = isOwner;
        /// <summary>
        /// Sensitive data access follows the cloud owner flag alone, independent of the manager,
        /// finance and admin flags.
        /// </summary>
        public bool CanAccessSensitive => _cloudOwner;
        public bool IsFinance { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsTimesheetAdmin { get; set; }
        /// <summary>
        /// Any one of these roles grants company-wide hours; project managers instead go through
        /// CanViewTeamHoursOnProject.
        /// </summary>
        public bool CanViewAllStaffHours => IsManager || IsFinance || IsAdmin || IsTimesheetAdmin || IsOwner;
        /// <summary>
        /// The public constructor uses the default shared cache folder and local data folder.
        /// </summary>
        public TimesheetSync(string timesheetsFolder, string userName, string userEmail)
            : this(timesheetsFolder, userName, userEmail, null) { }
        internal TimesheetSync(string timesheetsFolder, string userName, string userEmail, string sharedCacheFolderOverride)
            : this(timesheetsFolder, userName, userEmail, sharedCacheFolderOverride, null) { }
        /// <summary>
        /// Order matters here: _localDataFolder is set first because the default shared cache path
        /// is built from it.
        /// </summary>
        internal TimesheetSync(string timesheetsFolder, string userName, string userEmail, string sharedCacheFolderOverride, string localDataFolderOverride)
        {
            // An explicit override wins, then the static test override, then LocalAppData\Syderio.
            _localDataFolder = !string.IsNullOrWhiteSpace(localDataFolderOverride)
                ? localDataFolderOverride
                : (DefaultLocalDataFolderOverride
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio"));
            _timesheetsFolder = timesheetsFolder;
            _locations = SyderioDataLocations.ForDataFolder(timesheetsFolder);
            _userName = userName;
            _userEmail = userEmail;
            _sharedCacheFolder = string.IsNullOrWhiteSpace(sharedCacheFolderOverride)
                ? Path.Combine(_localDataFolder, "shared-cache")
                : sharedCacheFolderOverride;
        }
        // TEST-ONLY: redirects local app data for every path built from _localDataFolder (shared
        // cache, pending drafts). Tests must never touch the developer's real AppData.
        internal static string DefaultLocalDataFolderOverride { get; set; }
        /// <summary>
        /// Stores the mirror, routes its phone-day callback into ApplyPhoneRowsToCsv, then flushes
        /// the days parked before the mirror existed.
        /// </summary>
        public void AttachCloudMirror(Modules.TimeTracker.Services.TimeEntriesCloudMirror mirror)
        {
            _cloudMirror = mirror;
            mirror.PhoneDayApplied = ApplyPhoneRowsToCsv;
            QueueDaysSyncedBeforeAttach(mirror);
        }
        /// <summary>
        /// Drains the parked days into the mirror, dropping days older than the attach window and
        /// days the mirror already holds in a newer version.
        /// </summary>
        private void QueueDaysSyncedBeforeAttach(Modules.TimeTracker.Services.TimeEntriesCloudMirror mirror)
        {
            // Bounded catch-up: only days inside the attach window are queued for the cloud.
            // Older days stay in the CSV.
            var attachHorizon = Today().Date.AddDays(-AttachQueueMaxDaysBack);
            int deferred = 0;
            // Iterates over a copy, so entries parked while the loop runs are not enumerated here;
            // TryRemove below makes sure each parked day is taken only once, even if another flush
            // runs at the same time.
            foreach (var kv in _daysBeforeMirror.ToArray())
            {
                if (!_daysBeforeMirror.TryRemove(kv.Key, out var blocks)) continue;
                _daysBeforeMirrorAt.TryRemove(kv.Key, out var queuedAt);
                // A key that does not parse as "yyyy-MM-dd" fails this test and is queued rather
                // than deferred.
                if (DateTime.TryParseExact(kv.Key, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var dayDate) && dayDate.Date < attachHorizon)
                {
                    deferred++;
                    continue;
                }
                // The same day may have been queued with newer blocks after this one was parked;
                // queueing the stale parked list would clobber them, so skip it.
                if (queuedAt != default && mirror.HasQueuedDayNewerThan(kv.Key, queuedAt))
                    continue;
                mirror.QueueDay(kv.Key, blocks);
            }
            if (deferred > 0)
                Logger.Info($"[TimesheetSync] {deferred} day(s) older than {AttachQueueMaxDaysBack} days were not queued for the cloud at attach (they stay in the CSV).");
        }
        /// <summary>
        /// Replaces, rather than merges, the cloud PM sets; Guid.Empty ids are dropped and names
        /// are trimmed with blanks skipped, then the PM flag is recomputed; projectIds must not be
        /// null, since Where is called on it.
        /// </summary>
        public void SetCloudPmProjects(IEnumerable<Guid> projectIds, IEnumerable<string> projectNames = null)
        {
            _cloudPmProjectIds.Clear();
            _cloudPmProjectIds.UnionWith(projectIds.Where(p => p != Guid.Empty));
            _cloudPmProjectNames.Clear();
            if (projectNames != null)
            {
                foreach (var name in projectNames)
                    if (!string.IsNullOrWhiteSpace(name)) _cloudPmProjectNames.Add(name.Trim());
            }
            RefreshProjectManagerFlag();
        }

        // Derived from cloud projects AND the CSV loader so the PM tab appears right away
        // when the legacy shared CSV names us, without waiting on the cloud round-trip.
        private void RefreshProjectManagerFlag()
            => IsProjectManager = _cloudPmProjectIds.Count > 0
                                  || _cloudPmProjectNames.Count > 0
                                  || _sharedProjects.Any(IsCsvProjectManagerOf);

        /// <summary>
        /// A CSV project makes the user its PM only if it is active, names a manager, and that name
        /// equals the user name ignoring case (untrimmed).
        /// </summary>
        private bool IsCsvProjectManagerOf(SharedProject project)
            => project.Active &&
               !string.IsNullOrWhiteSpace(project.ProjectManager) &&
               project.ProjectManager.Equals(_userName, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Broad roles see every project; otherwise a non-blank name must match, ignoring case, one
        /// of GetManagedProjects.
        /// </summary>
        public bool CanViewTeamHoursOnProject(string projectName)
        {
            if (CanViewAllStaffHours) return true;
            if (string.IsNullOrWhiteSpace(projectName)) return false;
            return GetManagedProjects().Any(p =>
                string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Opens with FileShare.ReadWrite so a file another process has open for writing can still
        /// be read; month files come back as parsed records, other files as non-blank lines split
        /// on CRLF or LF.
        /// </summary>
        private static string[] ReadCsvWithLock(string path)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(stream))
                    {
                        var text = reader.ReadToEnd();
                        if (TimesheetCsvRecords.IsMonthFile(path))
                        {
                            var parsed = TimesheetCsvRecords.Parse(text);
                            TimesheetCsvRecords.LogOnce(path, parsed);
                            return parsed.Records.ToArray();
                        }

                        return text
                            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                            .Where(l => !string.IsNullOrWhiteSpace(l))
                            .ToArray();
                    }
                }
                catch (IOException) when (i < 2)
                {
                    // Another process may hold the file briefly; wait and retry.
                    System.Threading.Thread.Sleep(200);
                }
            }

            Logger.Warn("Could not read CSV after 3 attempts: " + path);
            return Array.Empty<string>();
        }
        // Writes to a temporary file and moves it over the target, retrying on sharing conflicts.
        internal static bool WriteCsvWithLock(string path, IEnumerable<string> lines)
        {
            string tempPath = path + ".tmp";
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var writer = new StreamWriter(stream))
                    {
                        foreach (var line in lines)
                            writer.WriteLine(line);
                    }
                    // Overwriting move; only after it succeeds is the write reported to
                    // FloSyncWrites and true returned.
                    File.Move(tempPath, path, true);
                    FloSyncWrites.Written(path);
                    return true;
                }
                catch (IOException)
                {
                    // Pauses 300 ms between attempts but not after the last one; exceptions other
                    // than IOException are not caught and propagate.
                    if (i < 2) System.Threading.Thread.Sleep(300);
                }
            }

            // After three failures the leftover temp file is removed if possible, and any error in
            // removing it is ignored.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch { }
            Logger.Error("Could not write CSV after 3 attempts: " + path, null);
            return false;
        }
        /// <summary>
        /// Returns the first candidate that passes IsValidTimesheetsFolder, or null if none does;
        /// if scanning the profile fails, the two fixed candidates are still checked.
        /// </summary>
        public static string FindTimesheetsFolder()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // The candidates are checked in list order and the first valid folder wins. The fixed
            // paths therefore take priority over any OneDrive* or Prilebex* folder found in the
            // profile.
            var candidateFolders = new List<string>
            {
                AppConstants.FloDriveDataPath,
                System.IO.Path.Combine(
                    userProfile,
                    "Prilebex Consulting",
                    "General - Documents",
                    "SydeRio")
            };

            try
            {
                // Only top-level directories of the user profile whose names start with OneDrive
                // are scanned; each one adds "General - Documents\SydeRio" beneath it as a
                // candidate.
                var oneDriveFolders = System.IO.Directory.GetDirectories(
                    userProfile,
                    "OneDrive*");

                foreach (var folder in oneDriveFolders)
                {
                    candidateFolders.Add(
                        System.IO.Path.Combine(
                            folder,
                            "General - Documents",
                            "SydeRio"));
                }

                var prilebexFolders = System.IO.Directory.GetDirectories(
                    userProfile,
                    "Prilebex*");

                foreach (var folder in prilebexFolders)
                {
                    candidateFolders.Add(
                        System.IO.Path.Combine(
                            folder,
                            "General - Documents",
                            "SydeRio"));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Error scanning OneDrive folders: " + ex.Message);
            }

            foreach (var folder in candidateFolders)
            {
                if (IsValidTimesheetsFolder(folder))
                {
                    return folder;
                }
            }

            return null;
        }

        public static bool IsValidTimesheetsFolder(string path)
            => IsValidTimesheetsFolder(path, NativeCompanyFolder.IsNativeDataFolder);

        /// <summary>
        /// Accepts the classic layout, a folder holding both Global and Personel; otherwise defers
        /// to the native probe, treating any exception from it as not valid.
        /// </summary>
        internal static bool IsValidTimesheetsFolder(string path, Func<string, bool> isNativeCompanyFolder)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (System.IO.Directory.Exists(path) &&
                System.IO.Directory.Exists(System.IO.Path.Combine(path, "Global")) &&
                System.IO.Directory.Exists(System.IO.Path.Combine(path, "Personel")))
            {
                return true;
            }

            // A Native company folder has no `Global` or `Personel`; ask the native probe instead.
            try
            {
                return isNativeCompanyFolder(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The shared folder counts as available if it exists as a directory or the injectable
        /// native probe accepts it; a throwing probe means unavailable.
        /// </summary>
        internal bool SharedFolderAvailable()
        {
            if (Directory.Exists(_timesheetsFolder))
                return true;
            try
            {
                return NativeCompanyProbe(_timesheetsFolder);
            }
            catch
            {
                return false;
            }
        }

        // Native cloud members must not receive local roster seed writes. A cloud OWNER whose
        // roster file is absent may create it, so a brand-new Native company can seed its first
        // employee. Non-native companies are unaffected.
        internal static bool MayWriteRosterOnRegistration(bool nativeCompany, bool isCloudOwner, bool rosterFileExists)
            => !nativeCompany || (isCloudOwner && !rosterFileExists);
        /// <summary>
        /// EnsureUserRegistered reads _employeesLoadSucceeded, so it must run after LoadEmployees;
        /// registration happens only on this sign-in path.
        /// </summary>
        public void LoadSharedData()
        {
            LoadCompanyDepartments();
            LoadProjects();
            LoadEmployees();
            LoadAssignments();
            EnsureUserRegistered();
            RecordSharedDataLoad("initial load at sign-in");
        }

        /// <summary>
        /// Reloads company project, staff and assignment reference data from the shared drive.
        /// </summary>
        public void ReloadSharedData(string reason = null)
        {
            // Same loader order as LoadSharedData, but without user registration.
            LoadCompanyDepartments();
            LoadProjects();
            LoadEmployees();
            LoadAssignments();
            RecordSharedDataLoad(reason);
        }

        /// <summary>
        /// A blank reason is stored as "requested by the app"; a failed snapshot is ignored,
        /// leaving the previous snapshot in place.
        /// </summary>
        private void RecordSharedDataLoad(string reason)
        {
            _lastSharedDataLoadUtc = DateTime.UtcNow;
            _lastSharedDataReloadReason = string.IsNullOrWhiteSpace(reason)
                ? "requested by the app"
                : reason.Trim();
            try { _lastLoadFileSnapshot = CaptureSharedFileSnapshot(); }
            catch { }
        }

        /// <summary>
        /// Compares the files as they are now with the success flags, errors and sources from the
        /// last load, and adds counts of all projects and of assigned projects.
        /// </summary>
        public SharedDataStatus GetSharedDataStatus()
        {
            var files = CaptureSharedFileSnapshot();
            return new SharedDataStatus(
                BuildFileStatus(files.Projects, _projectsLoadSucceeded, _projectsLoadError, _projectsSource),
                BuildFileStatus(files.Employees, _employeesLoadSucceeded, _employeesLoadError, _employeesSource),
                BuildFileStatus(files.Assignments, _assignmentsLoadSucceeded, _assignmentsLoadError, _assignmentsSource),
                _sharedProjects.Count,
                GetAssignedProjects().Count,
                _lastSharedDataLoadUtc,
                _lastSharedDataReloadReason);
        }

        /// <summary>
        /// The error text is passed on only for a failed load; a successful one reports null.
        /// </summary>
        private static SharedDataFileStatus BuildFileStatus(
            SharedFileState state,
            bool succeeded,
            string error,
            string source)
            => new SharedDataFileStatus(
                state.FileName,
                succeeded,
                succeeded ? null : error,
                source,
                state.Exists,
                state.PlaceholderExists,
                state.LastWriteUtc,
                state.Length);
        // Registers the user in Global/employees.csv if not already present. Called from
        // LoadSharedData. Never throws.
        private void EnsureUserRegistered()
        {
            if (string.IsNullOrWhiteSpace(_userName)) return;

            try
            {
                // Ensure the person folder exists (idempotent).
                GetPersonFolder(_userName);

                // Open (or create) employees.csv and register this user if missing.
                string empPath = SharedWrite(System.IO.Path.Combine("Global", "employees.csv"));
                string globalFolder = System.IO.Path.GetDirectoryName(empPath);
                bool employeesExists = System.IO.File.Exists(empPath);

                // The native check comes before the placeholder and sync checks, so a native
                // non-owner returns without ever writing a header.
                bool nativeCompany = NativeCompanyProbe(_timesheetsFolder);
                if (!MayWriteRosterOnRegistration(nativeCompany, _cloudOwner, employeesExists))
                {
                    // Native non-owner: this PC must not write the local roster.
                    Logger.Info("Staff registration skipped: this company joins through the cloud, so this PC does not write the staff list.");
                    return;
                }

                // A missing file with a .rsls sibling is still downloading; creating a new roster
                // now would put a near-empty file in place of the real one.
                if (!employeesExists && IsUndownloadedPlaceholder(empPath))
                {
                    Logger.Warn("Skipped automatic staff registration — employees.csv is still downloading from the Flo drive.");
                    return;
                }

                if (!employeesExists && LooksLikeStillPopulatingSyncedShare(globalFolder))
                {
                    Logger.Warn("employees.csv not created — this looks like a synced company folder that is still downloading.");
                    return;
                }

                if (employeesExists)
                {
                    // If employees.csv exists but the last load did not succeed, no row is
                    // appended to it.
                    if (!_employeesLoadSucceeded)
                    {
                        Logger.Warn("Skipped automatic staff registration because employees.csv was not read safely.");
                        return;
                    }

                    var lines = ReadCsvWithLock(empPath);
                    // Skips the header row; a row matches when its first field, trimmed, equals
                    // the user name ignoring case.
                    foreach (var l in lines.Skip(1))
                    {
                        var f = ParseCsvLine(l);
                        if (f.Length >= 1 && f[0].Trim().Equals(_userName, StringComparison.OrdinalIgnoreCase))
                            return; // already registered
                    }
                }
                else
                {
                    // Create a fresh employees.csv with a proper header.
                    File.WriteAllText(empPath, "Name,Email,Department,Role,Active\r\n");
                }

                // Reuse the cached details for this user when known; otherwise register as an Engineer.
                var selfRegistration = BuildSelfRegistrationRow(
                    _userName,
                    _userEmail,
                    _employeesCacheBeforeThisLoad);
                // Each field is escaped through EscapeCsv, and Active is written as Yes or No,
                // ending with CRLF.
                string row = $"{EscapeCsv(selfRegistration.Name)},{EscapeCsv(selfRegistration.Email)},{EscapeCsv(selfRegistration.Department)},{EscapeCsv(selfRegistration.Role)},{(selfRegistration.Active ? "Yes" : "No")}\r\n";
                File.AppendAllText(empPath, row);
                FloSyncWrites.Written(empPath);
                // Reload so _employees is fresh.
                LoadEmployees();
            }
            catch (Exception ex)
            {
                // Registration failure must never block sign-in. Log and continue.
                Logger.Error("Failed to register user in employees.csv", ex);
            }
        }

        /// <summary>
        /// Looks up the trimmed name in the cache ignoring case; e.g., a cached entry for "Ann"
        /// with a blank email, department Design and role Lead yields Ann, the sign-in email,
        /// Design, Lead and the cached Active value; with no cache match it yields Engineering,
        /// Engineer and active.
        /// </summary>
        internal static EmployeeInfo BuildSelfRegistrationRow(
            string userName,
            string userEmail,
            IReadOnlyList<EmployeeInfo> cache)
        {
            var trimmedName = (userName ?? "").Trim();
            var existing = cache.FirstOrDefault(e =>
                (e.Name ?? "").Trim().Equals(trimmedName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return new EmployeeInfo
                {
                    Name = trimmedName,
                    Email = string.IsNullOrWhiteSpace(existing.Email) ? userEmail ?? "" : existing.Email,
                    Department = existing.Department,
                    Role = existing.Role,
                    Active = existing.Active
                };
            }

            return new EmployeeInfo
            {
                Name = trimmedName,
                Email = userEmail ?? "",
                Department = "Engineering",
                Role = "Engineer",
                Active = true
            };
        }

        /// <summary>
        /// True when the CSV is only a sync placeholder (path.csv.rsls)
        /// and the real file has not downloaded yet.
        /// </summary>
        private static bool IsUndownloadedPlaceholder(string path)
        {
            try
            {
                return !System.IO.File.Exists(path) && System.IO.File.Exists(path + ".rsls");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Either signal, a .sync folder above Global or other shared-file traces inside it, counts
        /// as still downloading.
        /// </summary>
        private static bool LooksLikeStillPopulatingSyncedShare(string globalFolder)
        {
            return HasSyncAncestor(globalFolder) || GlobalFolderHasOtherSharedFileTraces(globalFolder);
        }

        /// <summary>
        /// Walks from the Global folder up to the drive root looking for a ".sync" directory; an
        /// error at one level only skips that level.
        /// </summary>
        private static bool HasSyncAncestor(string globalFolder)
        {
            try
            {
                var dir = new System.IO.DirectoryInfo(globalFolder);
                while (dir != null)
                {
                    try
                    {
                        if (System.IO.Directory.Exists(System.IO.Path.Combine(dir.FullName, ".sync")))
                            return true;
                    }
                    catch { }

                    dir = dir.Parent;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Other shared CSVs or any .rsls placeholder in Global suggest the share has content whose
        /// roster has not arrived yet.
        /// </summary>
        private static bool GlobalFolderHasOtherSharedFileTraces(string globalFolder)
        {
            try
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(globalFolder, "projects.csv")))
                    return true;
                if (System.IO.File.Exists(System.IO.Path.Combine(globalFolder, "assignments.csv")))
                    return true;
                if (System.IO.Directory.Exists(globalFolder) &&
                    System.IO.Directory.EnumerateFiles(globalFolder, "*.rsls").Any())
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Assignment names are matched through the set's own comparer; with no assignment names,
        /// every active project is returned.
        /// </summary>
        public List<SharedProject> GetAssignedProjects()
        {
            if (_assignedProjectNames.Count == 0)
                return _sharedProjects.Where(p => p.Active).ToList();

            return _sharedProjects
                .Where(p => p.Active && _assignedProjectNames.Contains(p.Name))
                .ToList();
        }

        public List<SharedProject> GetAllActiveProjects()
        {
            return _sharedProjects.Where(p => p.Active).ToList();
        }

        public List<SharedProject> GetAllProjectsIncludingInactive()
        {
            return _sharedProjects.ToList();
        }

        /// <summary>
        /// Returns a new list, but the EmployeeInfo objects are the same ones held here.
        /// </summary>
        public List<EmployeeInfo> GetAllEmployees()
        {
            return _employees.ToList();
        }

        public List<EmployeeInfo> GetActiveEmployees()
        {
            return _employees.Where(e => e.Active).ToList();
        }

        /// <summary>
        /// The names list is filled from the current list even after a failed load; the return
        /// value and error tell the caller whether to trust it.
        /// </summary>
        public bool TryGetActiveEmployeeNames(out List<string> names, out string error)
        {
            names = _employees
                .Where(e => e.Active && !string.IsNullOrWhiteSpace(e.Name))
                .Select(e => e.Name.Trim())
                .ToList();
            error = _employeesLoadSucceeded ? null : _employeesLoadError;
            return _employeesLoadSucceeded;
        }
        /// <summary>
        /// Take(2) spots ambiguity: two active employees with the same name give null rather than a
        /// guess.
        /// </summary>
        public EmployeeInfo FindActiveEmployee(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var matches = _employees
                .Where(e => e.Active && e.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToList();
            return matches.Count == 1 ? matches[0] : null;
        }
        /// <summary>
        /// Includes inactive projects; the first case-insensitive match on the trimmed name wins.
        /// </summary>
        public SharedProject FindProject(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return _sharedProjects.FirstOrDefault(p =>
                p.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// An unknown name gets a new empty set that is not stored, so adding to it changes nothing
        /// here.
        /// </summary>
        public HashSet<int> GetAssignmentsForEmployee(string employeeName)
        {
            return _allAssignments.TryGetValue(employeeName, out var ids) ? ids : new HashSet<int>();
        }
        public Dictionary<string, HashSet<int>> GetAllAssignments()
        {
            return _allAssignments.ToDictionary(kv => kv.Key, kv => new HashSet<int>(kv.Value));
        }
        public List<SharedProject> GetSharedProjects() { return _sharedProjects.ToList(); }

        /// <summary>
        /// Permanently removes the CSV project with the given id. Routes through SaveProjects,
        /// passing the id as intentionally removed.
        /// </summary>

        public bool DeleteProject(int projectId)
        {
            var remaining = _sharedProjects.Where(p => p.Id != projectId).ToList();
            return SaveProjects(remaining, out _, new[] { projectId });
        }
        /// <summary>
        /// Convenience overload that discards the out value of the three-argument SaveProjects.
        /// </summary>
        public bool SaveProjects(List<SharedProject> projects,
            IReadOnlyCollection<int> intentionallyRemovedIds = null)
            => SaveProjects(projects, out _, intentionallyRemovedIds);
    }
}
