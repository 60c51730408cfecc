/*
 * Starts the desktop app in one of several ways and brings up the full session. Command-line
 * switches first pick one-shot helper modes that set an exit code and shut down, then
 * single-instance and share handling run, then global error logging is set up. After that the
 * local database is opened, setup is checked, the data folder is found and shared data is loaded.
 * Cloud sign-in is settled next, and the signed-in workers, the shell window, FloSync and the
 * timers start in that order. Later steps read fields set by earlier ones (_db, _sync,
 * _plannerSync, _supabase, _trayIcon), so the order of the steps matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.Diary.Services;
using Syderio.Modules.EmailArchive.Services;
using Syderio.Modules.FarmGent.Services;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloDrive.Services.QDriveLock;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.Planner;
using Syderio.Modules.Planner.Models;
using Syderio.Modules.Planner.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;
using Syderio.Shell;
using Syderio.Views;

namespace Syderio
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs as the application's startup handler. Every early exit calls Shutdown explicitly,
        /// and the main body is wrapped so that a failure after the database step ends the app with
        /// a message box instead of leaving it half started.
        /// </summary>
        private async Task OnStartupAsync(object? sender, StartupEventArgs e)
        {
            // Helper switches are checked in this order and match case-insensitively, so
            // "--FLOSYNC-TO-COMPUTER" also counts. The first one found runs alone and the app
            // exits, even if another Syderio process is already running, because these checks come
            // before the single-instance lock.
            if (e.Args.Any(a => string.Equals(a, "--flosync-to-computer", StringComparison.OrdinalIgnoreCase)))
            {
                // The command's own return value becomes the process exit code, and the same value
                // is passed to Shutdown so both agree.
                Environment.ExitCode = FloSyncToComputerCommand.Run();
                Shutdown(Environment.ExitCode);
                return;
            }
            if (e.Args.Any(a => string.Equals(a, "--repair-flodrive-tasks", StringComparison.OrdinalIgnoreCase)))
            {
                // The boolean result of the elevated repair is mapped to an exit code: true gives
                // 0 and false gives 1.
                Environment.ExitCode = FloDriveDriveMapper.RepairMachineTasksElevated() ? 0 : 1;
                Shutdown(Environment.ExitCode);
                return;
            }
            if (e.Args.Any(a => string.Equals(a, "--desktop-update", StringComparison.OrdinalIgnoreCase)))
            {
                // Gets the full argument list, so the updater can read its own extra arguments
                // beyond the switch itself.
                Environment.ExitCode = Services.DesktopUpdate.DesktopUpdater.Run(e.Args, null, null);
                Shutdown(Environment.ExitCode);
                return;
            }
            if (e.Args.Any(a => string.Equals(a, "--qdrive-lock-agent", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = QDriveLockEntry.RunAgent();
                Shutdown(Environment.ExitCode);
                return;
            }
            // A share request is handled before the single-instance check. When HandleSwitch
            // returns false, or no share path is given, normal startup carries on.
            string? sharePath = ShareRequestChannel.PathArgument(e.Args);
            if (sharePath != null && ShareRequestChannel.HandleSwitch(sharePath, ShowMainWindowEventName, null, null))
            {
                Environment.ExitCode = 0;
                Shutdown(0);
                return;
            }
            // Only the first process gets past this point. A second launch asks the running
            // instance to show its window and then quits without opening the database.
            if (!TryAcquireSingleInstance())
            {
                SignalRunningInstanceToShow();
                Shutdown();
                return;
            }
            // Runs before any window exists, together with the company drive settings read from
            // the machine file, so that later steps see them.
            ConfigureFloSyncPageHost();
            CompanyDriveBootstrap.ApplyFromMachineFile(null);
            try
            {
                // The WebView2 user data folder is set through an environment variable before any
                // browser control is created. Any error here is swallowed and startup carries on
                // without it.
                string webViewFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "WebView2");
                Directory.CreateDirectory(webViewFolder);
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webViewFolder);
            }
            catch
            {
            }
            // UI-thread exceptions are logged and shown with their stack trace. Setting Handled
            // keeps the app running instead of letting the dispatcher end it.
            DispatcherUnhandledException += (s, args) =>
            {
                Logger.Error("Unhandled UI exception", args.Exception);
                MessageBox.Show("Error: " + args.Exception.Message + "\n\n" + args.Exception.StackTrace, "Syderio Error", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };
            // Exceptions that reach the process level can only be logged here. A thrown
            // non-Exception object is wrapped so the logger still receives an Exception.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                Exception error = args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString());
                Logger.Error("Unhandled process exception", error);
            };
            // Faults from tasks nobody awaited are logged and then marked observed, so they are
            // not raised again later.
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Logger.Error("Unobserved background task exception", args.Exception);
                args.SetObserved();
            };

            // The remembered farm-only user id is read straight from the database file path,
            // before the database is opened at the normal step further down. Any non-blank id
            // marks this computer as farm-only.
            string? farmOnlyUserId = FarmOnlyComputer.PeekRememberedUserId(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "syderio.db"));
            bool farmOnlyComputer = !string.IsNullOrWhiteSpace(farmOnlyUserId);
            if (farmOnlyComputer)
                Logger.Info("[FarmOnly] this computer runs the farm-only desktop: the Q: installer check and the FloDrive recovery companion are skipped.");
            // Farm-only computers skip the installer update check. When CheckForUpdate returns
            // true, startup stops here.
            if (!farmOnlyComputer && CheckForUpdate())
                return;
            StartDesktopUpdateCloseWatcher();
            try
            {
                // The recovery companion starts only when the file exists, its FileVersion parses
                // and is at least 3.40.9. For example, 3.40.8 is skipped and 3.41.0 starts,
                // because Version compares part by part. A missing or unparsable version makes
                // TryParse fail and skips the launch.
                string companionPath = "C:\\ProgramData\\Syderio\\RestoreFloDrive.exe";
                if (!farmOnlyComputer
                    && File.Exists(companionPath)
                    && Version.TryParse(FileVersionInfo.GetVersionInfo(companionPath).FileVersion, out Version? companionVersion)
                    && companionVersion >= new Version(3, 40, 9))
                {
                    // Started hidden with "--watch-session" and not tracked further. If the launch
                    // fails, the catch below only logs a warning.
                    Process.Start(new ProcessStartInfo(companionPath, "--watch-session") { UseShellExecute = false, CreateNoWindow = true });
                }
            }
            catch (Exception companionEx)
            {
                Logger.Warn("FloDrive recovery companion could not start: " + companionEx.Message);
            }
            // Handlers run in the order they are added, so OnAppSessionEnding runs before the exit
            // marker below and can cancel the session end first.
            SessionEnding += OnAppSessionEnding;
            SessionEnding += (s, args) =>
            {
                try
                {
                    // When an earlier handler has cancelled the logoff or shutdown, no exit marker
                    // is written.
                    if (args.Cancel)
                        return;
                    // Logoff maps to WindowsLogoff, and any other session-ending reason is
                    // recorded as WindowsShutdown.
                    AppExitReason reason = args.ReasonSessionEnding == ReasonSessionEnding.Logoff
                        ? AppExitReason.WindowsLogoff
                        : AppExitReason.WindowsShutdown;
                    // Failures while recording the marker are ignored so that they can never block
                    // Windows from ending the session.
                    QuietMarkerRecorder.RecordExit(new QuietMarkerStore(QuietMarkerStore.DefaultFolder()), reason, DateTime.Now);
                }
                catch
                {
                }
            };

            try
            {
                string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio");
                Directory.CreateDirectory(appDataFolder);
                string dbPath = Path.Combine(appDataFolder, "syderio.db");
                // The backup check runs on the database file before this process opens it.
                SyderioDatabase.BackupIfNeeded(dbPath);
                // With explicit shutdown, closing the setup, sign-in or other dialogs does not end
                // the app. Only the Shutdown calls in this method and elsewhere do.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Everything from here onward reads settings and data through this one database
                // instance.
                _db = new SyderioDatabase(dbPath);
                QuietHoursHelper.Initialize(_db);
                InitProductFace();
                // When the farm-only path takes over the launch, the rest of the full desktop
                // startup is skipped.
                if (await TryStartFarmOnlyAsync(farmOnlyUserId))
                    return;

                // The setup screen is skipped when the company screens have already supplied the
                // name and email.
                if (!_db.IsSetupComplete && SkipFirstSetupScreen())
                {
                    Logger.Info("First setup: the company screens already gave the name and email, so the setup screen is not shown.");
                }
                else if (!_db.IsSetupComplete)
                {
                    // ShowDialog returns a nullable bool. Only true continues, so both a cancel
                    // (false) and a null result close the database and end the app.
                    bool? setupDone = new SetupWindow(_db, CurrentFace, TenantContext.IsPrilebexCompany).ShowDialog();
                    if (setupDone != true)
                    {
                        _db.Dispose();
                        Shutdown();
                        return;
                    }
                }
                // The tray icon is created here, before the workers and the migration monitor
                // below that take _trayIcon.
                SetupTrayIcon();
                try
                {
                    // A failed Q: lock request only logs a warning, and startup goes on.
                    QDriveLockEntry.OnSyderioStarting(null);
                }
                catch (Exception lockEx)
                {
                    Logger.Warn("Q: drive lock start request failed: " + lockEx.Message);
                }
                // The FloDrive health wait can end in an application shutdown. When the lifetime
                // token is cancelled, nothing else starts.
                await MonitorFloDriveStartupHealthAsync();
                if (_applicationLifetime.IsCancellationRequested)
                    return;

                // A null folder means no usable data folder was found or accepted, so the database
                // is closed and the app exits.
                string? dataFolder = await FindAndValidateDataFolderAsync();
                if (dataFolder == null)
                {
                    _db.Dispose();
                    Shutdown();
                    return;
                }
                // The chosen folder is saved, and TimesheetsFolder is cleared to an empty string
                // at the same time.
                _db.SetSetting("DataFolder", dataFolder);
                _db.SetSetting("TimesheetsFolder", "");
                // The canonical flag is true when the chosen folder counts as the FloDrive data
                // path under DataFolderPolicy. The status also carries the source recorded while
                // the folder was found.
                DataFolderState = new DataFolderStatus(dataFolder, DataFolderPolicy.IsCanonical(dataFolder, AppConstants.FloDriveDataPath), _dataFolderSource);
                string firstName = _db.GetSetting("FirstName") ?? "";
                string surname = _db.GetSetting("Surname") ?? "";
                // Joins first name and surname, then trims. "Ann" with an empty surname becomes
                // "Ann", and two empty settings give an empty name.
                string userName = (firstName + " " + surname).Trim();
                string email = _db.GetSetting("Email") ?? "";
                _sync = new TimesheetSync(dataFolder, userName, email);
                _sync.SetCloudOwner(IsTenantOwner);
                // Shared data must be loaded before the project prune and resolver setup below,
                // which read SharedProjectNames.
                _sync.LoadSharedData();
                // The two lambdas read _sync and DataFolderState each time they are called, so the
                // exporter always reports the current values, not the ones at construction.
                _timesheetDiagnosticExporter = new TemporaryTimesheetDiagnosticExporter(dbPath, userName, null, null, null,
                    () => _sync?.GetSharedDataStatus(),
                    () => DataFolderState);
                // Tuning copies are allowed only when the data folder is not a native company
                // folder.
                _tuningCopyAllowed = !NativeCompanyFolder.IsNativeDataFolder(dataFolder);
                _permanentTimesheetAuditExporter = new PermanentTimesheetAuditExporter(dbPath, userName, null, null, null, null);
                try
                {
                    // An owner switch-off is logged in place of any slot message. The interval
                    // message is logged separately, so both it and one of the first two can
                    // appear.
                    EffectiveCapture = ResolveEffectiveCaptureSettings();
                    if (EffectiveCapture?.CaptureDisabledByOwner ?? false)
                        Logger.Info("[CaptureSettings] time capture is switched OFF for this user (owner setting).");
                    else if (EffectiveCapture?.SlotSetByOwner ?? false)
                        Logger.Info($"[CaptureSettings] owner-set capture slot: {EffectiveCapture.SlotMinutes} min.");
                    if (EffectiveCapture?.CaptureIntervalSetByOwner ?? false)
                        Logger.Info($"[CaptureSettings] owner-set capture interval: {EffectiveCapture.CaptureIntervalSeconds} sec.");
                }
                catch (Exception captureEx)
                {
                    Logger.Warn("[CaptureSettings] resolve failed, using local behaviour: " + captureEx.Message);
                    // After any resolve error, EffectiveCapture is null and the local capture
                    // behaviour applies.
                    EffectiveCapture = null;
                }
                StartSharedDataRetryIfNeeded();
                ShowCloudJoinStatusIfNeeded(dataFolder);
                StartSharedDataFreshnessPoll();
                try
                {
                    // Local projects missing from the shared list are removed. For example, local
                    // A, B and C against shared A and C prunes one project.
                    int pruned = _db.PruneProjectsNotIn(_sync.SharedProjectNames());
                    if (pruned > 0)
                        Logger.Info($"Pruned {pruned} stale project(s) from local DB.");
                }
                catch (Exception pruneEx)
                {
                    Logger.Warn("Project prune failed: " + pruneEx.Message);
                }
                try
                {
                    // The resolver gets its own copy of the shared names, not the list returned by
                    // _sync.
                    ProjectResolver.KnownProjects = new List<string>(_sync.SharedProjectNames());
                    BuildClientParentFolderCatalogue();
                    try
                    {
                        // Each of the three rule cleanups has its own try, so a failure in one
                        // still lets the others run. Per the warnings, a failed cleanup runs again
                        // on the next launch.
                        _db.RunClientParentOutlookCleanup();
                    }
                    catch (Exception cleanupEx)
                    {
                        Logger.Warn("[Realloc] client-parent Outlook cleanup failed (retries next launch): " + cleanupEx.Message);
                    }
                    try
                    {
                        _db.RunPersonKeyedAllocationCleanup();
                    }
                    catch (Exception cleanupEx)
                    {
                        Logger.Warn("[Realloc] person-keyed rule cleanup failed (retries next launch): " + cleanupEx.Message);
                    }
                    try
                    {
                        _db.RunGenericWindowAllocationCleanup();
                    }
                    catch (Exception cleanupEx)
                    {
                        Logger.Warn("[Realloc] generic window rule cleanup failed (retries next launch): " + cleanupEx.Message);
                    }
                    // Allocation memory is built only after the three cleanups have run against
                    // the same database.
                    ProjectResolver.Learned = new AllocationMemory(_db);
                    Logger.Info($"[Tally] allocation memory loaded ({ProjectResolver.Learned.Count} learned), {ProjectResolver.KnownProjects.Count} known projects.");
                    try
                    {
                        string? overridesJson = _db.GetSetting("FolderProjectOverrides");
                        if (!string.IsNullOrWhiteSpace(overridesJson))
                        {
                            // The setting holds a JSON object of folder-to-project strings, for
                            // example {"A":"P1","B":"P2"}, which loads two overrides. A JSON null
                            // gives an empty dictionary, and malformed JSON is caught by the inner
                            // catch.
                            Dictionary<string, string> overrides = JsonSerializer.Deserialize<Dictionary<string, string>>(overridesJson) ?? new Dictionary<string, string>();
                            ProjectResolver.LoadFolderOverrides(overrides.Select(kv => (kv.Key, kv.Value)));
                            Logger.Info($"[Tally] {overrides.Count} folder→project override(s) loaded.");
                        }
                    }
                    catch (Exception overridesEx)
                    {
                        Logger.Warn("[Tally] folder overrides load failed: " + overridesEx.Message);
                    }
                }
                catch (Exception learningEx)
                {
                    Logger.Warn("[Tally] learning wire-up failed: " + learningEx.Message);
                }

                // PlannerSync loads from disk before the one-time planner fixes below, because
                // they read and change its tasks.
                _plannerSync = new PlannerSync(dataFolder, userName, _db);
                _plannerSync.RefreshFromDisk();
                AiProviderRegistry.SetClaudeDefaultOnce();
                // This cleanup runs once per database. The flag is set even when the cleanup
                // throws, so a failed run is not repeated.
                if (_db.GetSetting("SubbyTaskCleanupV1") != "true")
                {
                    try
                    {
                        int removed = 0;
                        foreach (PlannerTask plannerTask in _db.GetAllPlannerTasks())
                        {
                            // Matches titles by prefix, ignoring case, for example "pay subbies
                            // for invoice #1042". Tasks already marked Deleted are skipped, so the
                            // count includes only tasks this run soft-deleted.
                            if (plannerTask.Status != PlannerStatus.Deleted
                                && plannerTask.Title.StartsWith("Pay subbies for invoice #", StringComparison.OrdinalIgnoreCase))
                            {
                                _plannerSync.SoftDelete(plannerTask.Id);
                                removed++;
                            }
                        }
                        Logger.Info($"SubbyTaskCleanupV1: soft-deleted {removed} bogus 'Pay subbies' planner task(s).");
                    }
                    catch (Exception cleanupEx)
                    {
                        Logger.Warn("SubbyTaskCleanupV1 failed (non-fatal): " + cleanupEx.Message);
                    }
                    _db.SetSetting("SubbyTaskCleanupV1", "true");
                }
                // The re-fold also runs only once per database, and its flag is saved whether or
                // not the re-fold succeeds.
                if (_db.GetSetting("NoteDedupRefoldV1") != "true")
                {
                    try
                    {
                        _plannerSync.FullRefold();
                        Logger.Info("NoteDedupRefoldV1: re-folded planner logs to remove duplicated notes.");
                    }
                    catch (Exception refoldEx)
                    {
                        Logger.Warn("NoteDedupRefoldV1 failed (non-fatal): " + refoldEx.Message);
                    }
                    _db.SetSetting("NoteDedupRefoldV1", "true");
                }
                PlannerRepairMigration.TryRun(_db, _plannerSync, dataFolder);
                // Disk watching starts only after the repair migration and the one-time planner
                // changes are finished.
                _plannerSync.StartWatching();
                // Confirmed blocks are copied into the shared store only once. An empty list skips
                // the backfill call but still sets the flag, so the check does not run again.
                if (_db.GetSetting("CsvBackfillDone") != "true")
                {
                    var confirmedBlocks = _db.GetAllConfirmedBlocks();
                    if (confirmedBlocks.Count > 0)
                        _sync.BackfillFromDb(confirmedBlocks);
                    _db.SetSetting("CsvBackfillDone", "true");
                }

                // An existing client, if one was created earlier, is reused. A new client whose
                // InitializeAsync throws is kept anyway, and the session restore below still runs
                // on it.
                if (_supabase == null)
                {
                    _supabase = new SupabaseClient(_db);
                    try
                    {
                        await _supabase.InitializeAsync();
                    }
                    catch (Exception initEx)
                    {
                        Logger.Warn("Supabase init failed: " + initEx.Message);
                    }
                }
                // When the client is already signed in, the session counts as restored without
                // another restore call.
                SupabaseClient.SessionRestoreResult restore = _supabase.IsSignedIn
                    ? SupabaseClient.SessionRestoreResult.Restored
                    : await _supabase.RestoreSessionDetailedAsync();
                // With no token or an invalid one, the user is asked to sign in, unless the
                // bootstrap or farm-only check already asked during this launch.
                if (restore is SupabaseClient.SessionRestoreResult.NoToken or SupabaseClient.SessionRestoreResult.Invalid)
                {
                    if (_bootstrapSignInPrompted || _farmCheckSignInAsked)
                    {
                        Logger.Info(_farmCheckSignInAsked
                            ? "Sign-in prompt skipped: the farm-only login check already asked this launch."
                            : "Sign-in prompt skipped: the first-run bootstrap already asked this launch.");
                    }
                    else
                    {
                        // The dialog is told whether a refresh token was ever saved.
                        bool noSavedToken = string.IsNullOrWhiteSpace(_db.GetSetting("Supabase.RefreshToken"));
                        new SignInDialog(_supabase, noSavedToken, false, PrilebexOfficePc()).ShowDialog();
                    }
                }
                else if (restore == SupabaseClient.SessionRestoreResult.TransientFailure)
                {
                    Logger.Warn("Session restore transient-failed — keeping saved session, retrying in background.");
                    // A transient restore failure keeps the saved session and tries again in the
                    // background.
                    StartSessionRestoreRetry();
                }
                // The timesheet store is decided only after the sign-in outcome is known.
                if (FaceCapturesTime)
                    DecideTimesheetStore(dataFolder);

                // The workers in this block start only when signed in. In this method, _diaryRead,
                // _diaryWrite and _farmGent are set only here, so the shell gets them only when
                // the user is signed in.
                if (_supabase.IsSignedIn)
                {
                    _cloudServicesStarted = true;
                    _diaryRead = new DiaryReadService(_supabase, _db, _sync, email);
                    _diaryWrite = new DiaryWriteService(_supabase, _diaryRead);
                    _farmGent = new FarmGentService(_supabase);
                    _diaryMirror = new DiaryMirrorWorker(_supabase, userName);
                    _diaryMirror.Start();
                    _diaryAudioMirror = new DiaryAudioMirrorWorker(_supabase, userName);
                    _diaryAudioMirror.Start();
                    _diaryRegisterMirror = new DiaryRegisterMirrorWorker(_supabase, userName);
                    // Mail failure notices can come from any thread. They are moved onto the
                    // dispatcher before the tray balloon is shown for 15000 ms, which is 15
                    // seconds. The balloon is skipped if there is no tray icon.
                    RegisterMailFailures.Notify = (title, text) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _trayIcon?.ShowBalloonTip(15000, title, text, System.Windows.Forms.ToolTipIcon.Warning);
                        }));
                    };
                    _diaryRegisterMirror.Start();
                    // If the user id does not parse as a Guid, chatUserId stays Guid.Empty.
                    Guid.TryParse(_supabase.CurrentUser?.Id, out Guid chatUserId);
                    _chatNotifications = new Modules.Chat.Services.ChatNotificationWorker(_supabase, chatUserId, _trayIcon);
                    _chatNotifications.Start();
                    try
                    {
                        string? documentsRoot = null;
                        // First choice for the documents root: two levels above the data folder.
                        // For example, D:\Firm\Shared\App gives D:\Firm, and the candidate is
                        // D:\Firm\Projects - Documents. It is used only if that folder exists.
                        DirectoryInfo? companyFolder = new DirectoryInfo(dataFolder).Parent?.Parent;
                        if (companyFolder != null)
                        {
                            string candidate = Path.Combine(companyFolder.FullName, "Projects - Documents");
                            if (Directory.Exists(candidate))
                                documentsRoot = candidate;
                        }
                        if (documentsRoot == null)
                        {
                            // Second choice: the data folder's drive root, used only when it
                            // equals the company drive root (compared ignoring case) and exists.
                            string? driveRoot = Path.GetPathRoot(Path.GetFullPath(dataFolder));
                            if (string.Equals(driveRoot, CompanyDrive.Current.RootWithSlash, StringComparison.OrdinalIgnoreCase) && Directory.Exists(driveRoot))
                                documentsRoot = driveRoot;
                        }
                        if (documentsRoot == null)
                        {
                            // Last choice is a fixed synced folder under the user profile. If none
                            // of the three exist, documentsRoot stays null.
                            string syncedDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Prilebex Consulting", "Projects - Documents");
                            if (Directory.Exists(syncedDocuments))
                                documentsRoot = syncedDocuments;
                        }
                        // The Flo tools start only for product faces that capture time. Without a
                        // documents root the index worker is skipped, but the summary, tool
                        // registry, notices and importer still start, and the registry gets an
                        // empty root.
                        if (FaceCapturesTime)
                        {
                            var personalisation = new FloPersonalisationService();
                            _floIndexRepo = new FloIndexRepository(dbPath);
                            if (documentsRoot != null)
                            {
                                try
                                {
                                    _floIndexWorker = new FloIndexingWorker(_floIndexRepo, _sync, personalisation, documentsRoot, userName);
                                    _floIndexWorker.Start();
                                    Logger.Info("FloIndexingWorker started. Documents root: " + documentsRoot);
                                }
                                catch (Exception indexEx)
                                {
                                    Logger.Warn("FloIndexingWorker could not start; other Flo tools remain available: " + indexEx.Message);
                                }
                            }
                            else
                            {
                                Logger.Warn("FloIndexingWorker NOT started - couldn't resolve a local documents root. Other Flo tools remain available.");
                            }
                            _floSummary = new FloProjectSummaryService(_supabase, _floIndexRepo, _db, _projectNameLookup);
                            _floToolRegistry = new FloToolRegistry(_floIndexRepo, _floSummary, documentsRoot ?? "", _plannerSync, userName);
                            var checks = FloNoticesWorker.BuildDefaultChecks(_sync, _supabase, userName, email);
                            _floNotices = new FloNoticesWorker(_db, _plannerSync, checks, userName);
                            _floNotices.Start();
                            _floProjectMemory = new FloProjectMemory(email ?? "");
                            Logger.Info("Desktop project summaries are off; central server summaries are authoritative.");
                            _firefliesImporter = new FirefliesImporterWorker(_db, _floToolRegistry);
                            _firefliesImporter.Start();
                        }
                    }
                    catch (Exception floEx)
                    {
                        Logger.Warn("FloIndexingWorker start failed: " + floEx.Message);
                    }

                    // The current instances are copied into locals so that the background task
                    // keeps using them even if the fields are replaced later.
                    SupabaseClient supabaseRef = _supabase;
                    TimesheetSync syncRef = _sync;
                    // Runs on the thread pool without being awaited, and the task is kept so the
                    // roster push can wait on it.
                    Task projectSyncTask = Task.Run(() => SyncProjectsToCloudAsync(supabaseRef, syncRef));
                    await LoadSignInCloudFlagsAsync();
                    StartInvoiceMirrorAsync();
                    if (IsTenantOwner && _db != null && _sync != null)
                        AutoBackupRunner.MaybeRunAsync(_db, _sync, _supabase);
                    try
                    {
                        if (_supabase != null && _db != null && TenantContext.IsKnown)
                        {
                            // Folder templates are published to FolderTemplates only after both
                            // loads succeed. An offline or failed load leaves the property as it
                            // was.
                            var loadedTemplates = new FolderTemplateService(_supabase, _db, TenantContext.Require());
                            await loadedTemplates.LoadAsync();
                            await loadedTemplates.LoadMyProjectPathOverridesAsync();
                            FolderTemplates = loadedTemplates;
                        }
                    }
                    catch (Exception templateEx)
                    {
                        Logger.Warn("[App] FolderTemplateService init failed (offline?): " + templateEx.Message);
                    }
                    SupabaseClient rosterSupa = _supabase;
                    TimesheetSync rosterSync = _sync;
                    // The pushes form a chain. The roster push gets the project sync task, and the
                    // owner-only membership push gets the roster push task, so each can wait for
                    // the one before it.
                    Task rosterPushTask = Task.Run(() => PushRosterToCloudAsync(rosterSupa, rosterSync, projectSyncTask));
                    if (IsTenantOwner && _supabase != null && _sync != null && TenantContext.IsKnown)
                    {
                        SupabaseClient membershipSupa = _supabase;
                        TimesheetSync membershipSync = _sync;
                        var membershipTenant = TenantContext.Require();
                        Task.Run(() => PushMembershipToCloudAsync(membershipSupa, membershipSync, membershipTenant, rosterPushTask));
                    }
                    if (_supabase != null && _plannerSync != null)
                    {
                        var plannerCloud = new PlannerCloudSync(_supabase);
                        // The cloud sync is attached before the background recovery below, which
                        // uses it through the same PlannerSync.
                        _plannerSync.AttachCloudSync(plannerCloud, null);
                        PlannerSync plannerSyncForReconcile = _plannerSync;
                        Task.Run(async () =>
                        {
                            try
                            {
                                // Each pass tries to recover missing cloud tasks. After the first
                                // pass only, a full reconcile also runs. The retry policy then
                                // decides, from the outcome and attempt count, whether to wait and
                                // try again.
                                int attempts = 0;
                                PlannerRecoveryResult result;
                                while (true)
                                {
                                    result = await plannerSyncForReconcile.RecoverMissingCloudTasksAsync(default);
                                    attempts++;
                                    if (attempts == 1)
                                        await plannerSyncForReconcile.ReconcileAllToCloudAsync(default);
                                    if (!PlannerCloudRecoveryRetryPolicy.ShouldRetry(result.Outcome, attempts))
                                        break;
                                    // NextDelay is read with .Value only after ShouldRetry has
                                    // returned true, and the log reports the next attempt number
                                    // out of 8.
                                    TimeSpan delay = PlannerCloudRecoveryRetryPolicy.NextDelay(attempts).Value;
                                    Logger.Info("[PlannerSync] cloud recovery will try again in "
                                        + $"{delay.TotalMinutes:0} minute(s) (attempt {attempts + 1} "
                                        + "of 8).");
                                    await Task.Delay(delay);
                                }
                                // If the shared Planner files were still incomplete on the last
                                // pass, the recovery stops with no further reconcile.
                                if (result.Outcome == PlannerRecoveryOutcome.DeferredSourceIncomplete)
                                {
                                    Logger.Info("[PlannerSync] cloud recovery skipped: the shared "
                                        + $"Planner files were still incomplete after {attempts} "
                                        + "tries in this session.");
                                    return;
                                }
                                // A second reconcile runs only when a later pass recovered tasks.
                                // For example, pass 1 deferred and pass 2 recovered 3, which gives
                                // attempts 2 and Recovered 3, so reconcile runs again.
                                if (attempts > 1 && result.Recovered > 0)
                                    await plannerSyncForReconcile.ReconcileAllToCloudAsync(default);
                            }
                            catch (Exception reconcileEx)
                            {
                                Logger.Warn("Planner cloud reconcile failed: " + reconcileEx.Message);
                            }
                        });
                    }
                }

                // Time services start before the shell window is built.
                StartTimeServicesAfterPlan();
                _shellWindow = new ShellWindow(_db, _sync, _plannerSync, _supabase, _diaryRead, _diaryWrite, _farmGent, false);
                // The shell becomes MainWindow before Show, so code that looks up
                // Application.MainWindow finds it.
                MainWindow = _shellWindow;
                _shellWindow.Show();
                OnShellShownForProduct();
                ShowDataFolderMigrationNoticeIfNeeded();
                if (_db != null && FaceCapturesTime)
                {
                    // The backup service gets a lambda, so it reads _shellWindow when it needs the
                    // window, not at construction.
                    _automaticEmailBackup = new AutomaticEmailBackupService(this, _db, () => _shellWindow);
                    _automaticEmailBackup.Start();
                }
                if (_db != null && _sync != null && FaceCapturesTime)
                {
                    // The monitor gets lambdas for templates, the name lookup and the sign-in
                    // state, so it sees values that change after this point, such as templates
                    // loaded later. It is disposed when the Windows session ends.
                    _qProjectPathMigration = new QProjectPathMigrationMonitor(_db, _sync,
                        () => FolderTemplates,
                        () => _projectNameLookup,
                        () => _supabase?.IsSignedIn ?? false,
                        () => RebuildResolverIndex(false),
                        EnsureQPathMigrationDependenciesAsync,
                        _trayIcon, "Q:\\", null, null, null);
                    _qProjectPathMigration.Start();
                    SessionEnding += (_, _) =>
                    {
                        try
                        {
                            _qProjectPathMigration?.Dispose();
                        }
                        catch
                        {
                        }
                    };
                    Logger.Info("Q: project-path migration monitor started.");
                }
                if (_trayIcon != null && _plannerSync != null)
                {
                    _plannerToast = new PlannerToastService(_db, userName, email, _trayIcon);
                    _plannerToast.Start();
                }
                // When not signed in, userId stays Guid.Empty. The lock worker still starts and
                // logs that its cloud locks will start after sign-in.
                Guid.TryParse(_supabase?.CurrentUser?.Id, out Guid userId);
                // The null check keeps a lock worker created earlier from being replaced by a
                // second one.
                if (_trayIcon != null && _db != null && _floDriveLocks == null)
                {
                    _floDriveLocks = new FloDriveLockWorker(_supabase, _db, userName, userId, IsTenantOwner, _trayIcon);
                    _floDriveLocks.Start();
                    Logger.Info(userId == Guid.Empty
                        ? "FloDriveLockWorker started before the sign-in finished (cloud locks start as soon as it does)."
                        : "FloDriveLockWorker started.");
                    SessionEnding += (_, _) =>
                    {
                        try
                        {
                            _floDriveLocks?.Dispose();
                        }
                        catch
                        {
                        }
                    };
                }
                try
                {
                    // FloSync starts only on non-farm computers and only if no service exists yet.
                    // Its log calls go to the app Logger.
                    if (!_farmOnly && _floSync == null)
                    {
                        FloSyncLog.Info = Logger.Info;
                        FloSyncLog.Warn = Logger.Warn;
                        FloSyncNavigationPane.ApplyAtStart("FloSync");
                        if (FloSyncExplorerRegistrar.Enabled)
                            SyncRootShell.Registrar = new FloSyncExplorerRegistrar(FloSyncExplorerRegistrar.DefaultIcon());
                        FloSyncSite site = FloSyncSite.Desktop();
                        string? savedVhdPath = null;
                        try
                        {
                            // A failure reading the saved VHDX path leaves it null, and the
                            // backing path report gets null.
                            savedVhdPath = _db?.GetSetting("FloDrive.VhdxPath");
                        }
                        catch
                        {
                        }
                        // The phone store and list mirror get the cloud client only when
                        // PhonesOnRing is set. Otherwise both are null.
                        SupabaseClient? phoneSupabase = FloSyncConstants.PhonesOnRing ? _supabase : null;
                        bool cloudCompany = CloudCompanyForFloSync(dataFolder);
                        _cloudCompanyForUpdates = cloudCompany;
                        // The shares flag is switched off for companies that join through the
                        // cloud.
                        FloSyncFolders.ResilioSharesApply = !cloudCompany;
                        if (cloudCompany)
                            Logger.Info("[CloudJoin] FloSync starts for a company that joins through the cloud.");
                        RefreshCompanyFileSyncEngineAsync();
                        // Each cloud helper reads CurrentTenantId, IsTenantOwner and a fresh
                        // authenticated HttpClient through lambdas, so it uses the values current
                        // at each call. Cloud devices also need a cloud company, and the OAuth
                        // factory needs only a client.
                        _floSync = new FloSyncService(IsFloDriveQHealthy, site, new FloSyncServiceOptions
                        {
                            AppVersion = App.AppVersion,
                            AppKind = "desktop",
                            QBackingPath = () => FloDriveVhdPathForReport(savedVhdPath),
                            SystemFolderEnabled = true,
                            HistoryFolder = FloSyncHistory.FolderFor(site),
                            PhoneStore = phoneSupabase is { } sb
                                ? SupabasePhoneStore.ForDesktop(
                                    () => sb.CreateAuthenticatedHttp(),
                                    SupabaseClient.SupabaseUrl,
                                    () => CurrentTenantId,
                                    site,
                                    () => sb.ForceRefreshTokenAsync())
                                : null,
                            ListMirror = phoneSupabase is { } mb
                                ? SupabaseCloudListMirror.ForDesktop(
                                    () => mb.CreateAuthenticatedHttp(),
                                    SupabaseClient.SupabaseUrl,
                                    () => CurrentTenantId,
                                    () => IsTenantOwner,
                                    () => mb.ForceRefreshTokenAsync())
                                : null,
                            CloudDevices = cloudCompany && _supabase is { } cb
                                ? SupabaseCloudDevices.ForDesktop(
                                    () => cb.CreateAuthenticatedHttp(),
                                    SupabaseClient.SupabaseUrl,
                                    () => CurrentTenantId,
                                    site,
                                    () => cb.ForceRefreshTokenAsync())
                                : null,
                            CloudCompany = cloudCompany,
                            OAuthClient = _supabase is { } ob
                                ? new Func<CloudProvider, CloudOAuthClient>(SupabaseCloudOAuthClients.ForDesktop(
                                    () => ob.CreateAuthenticatedHttp(),
                                    SupabaseClient.SupabaseUrl,
                                    () => CurrentTenantId,
                                    site,
                                    () => ob.ForceRefreshTokenAsync()).For)
                                : null,
                            CompanyOwner = () => IsTenantOwner,
                            InPlaceTweak = FloSyncExplorerRegistrar.HeldAsPlaceholdersEnabled
                                ? new Func<InPlaceHostOptions, InPlaceHostOptions>(h => h with
                                {
                                    Tune = o => (h.Tune?.Invoke(o) ?? o) with { KeepHeldAsPlaceholders = true }
                                })
                                : null
                        });
                        // The owner check, actor source and write handler are wired before Start
                        // runs, so the first scan already uses them.
                        _floSync.OwnerCheck = () => FloSyncManagers.CanManage(IsTenantOwner, _sync?.IsAdmin ?? false);
                        _floSync.ActorSource = FloSyncActorNow;
                        FloSyncWrites.Handler = _floSync.ScanAfterWrite;
                        FloSyncService floSync = _floSync;
                        // Start runs on the thread pool so the UI thread does not wait for it. A
                        // failure there is only logged.
                        Task.Run(() =>
                        {
                            try
                            {
                                floSync.Start();
                            }
                            catch (Exception startEx)
                            {
                                Logger.Warn("[FloSync] start failed: " + startEx.Message);
                            }
                        });
                        if (floSync.Installed)
                        {
                            try
                            {
                                ProductFace face = CurrentFace;
                                // Holds three states: null when the tenant is not yet known,
                                // otherwise whether it is that company. The branding decides
                                // whether the main tray icon is shared.
                                bool? prilebexCompany = TenantContext.IsKnown ? TenantContext.IsPrilebexCompany : null;
                                FloSyncTrayBranding branding = FloSyncTrayBranding.For(face, prilebexCompany, cloudCompany);
                                _floSyncTray = new FloSyncTrayController(floSync, OpenFloSyncView, branding, branding.ShareMainIcon ? _trayIcon : null, null);
                                _floSyncTray.Start();
                            }
                            catch (Exception trayEx)
                            {
                                Logger.Warn("[FloSync] tray icon failed: " + trayEx.Message);
                            }
                        }
                        // At session end the tray controller is disposed before the service, each
                        // in its own try so that one failure does not skip the other.
                        SessionEnding += (_, _) =>
                        {
                            try
                            {
                                _floSyncTray?.Dispose();
                            }
                            catch
                            {
                            }
                            try
                            {
                                _floSync?.Dispose();
                            }
                            catch
                            {
                            }
                        };
                    }
                }
                catch (Exception floSyncEx)
                {
                    Logger.Warn("[FloSync] start-up failed: " + floSyncEx.Message);
                }
                StartShareExternal(userName);
                try
                {
                    FloDriveDriveMapper.EnsureFloDriveScriptsCurrent();
                }
                catch (Exception scriptEx)
                {
                    Logger.Warn("FloDrive script refresh failed: " + scriptEx.Message);
                }
                // The FloDrive task repair offer is queued at ApplicationIdle priority, so it runs
                // after the shell has finished its pending UI work.
                Dispatcher.BeginInvoke(new Action(OfferFloDriveTaskRepairIfNeeded), DispatcherPriority.ApplicationIdle);
                // The update recheck first runs after FirstPeriodicCheckDelay and then every
                // UpdateCheckEvery, on a thread-pool timer.
                _updateRecheckTimer = new System.Threading.Timer(_ => PeriodicUpdateCheck(), null, UpdateElevation.FirstPeriodicCheckDelay, UpdateElevation.UpdateCheckEvery);
                StartOnlineUpdatesIfNeeded();
                // Short-lived evidence is pruned first after one minute and then every thirty
                // minutes.
                _evidencePruneTimer = new System.Threading.Timer(_ => PruneShortLivedEvidence(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(30));
                // A 200 ms UI-thread timer hands itself to the tick handler, so the handler can
                // act on this same timer.
                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(200);
                timer.Tick += (_, _) => OnStartupTimerTick(timer);
                timer.Start();
            }
            catch (Exception ex)
            {
                // Only failures inside this block reach this handler. It shows the message and
                // stack trace, then ends the app, because with explicit shutdown mode it would not
                // close by itself.
                MessageBox.Show("Syderio failed to start:\n\n" + ex.Message + "\n\n" + ex.StackTrace, "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
