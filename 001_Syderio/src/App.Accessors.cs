using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Services;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.EmailArchive.Services;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.FloSync.Views;
using Syderio.Modules.Planner.Services;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio;

public partial class App : System.Windows.Application
{
    private void ShowNextShareNotice()
    {
        // The timer is stopped once the queue is empty, so it does not keep firing with nothing to
        // show.
        if (_shareNoticeQueue.Count == 0)
        {
            _shareNoticeTimer?.Stop();
            return;
        }

        var n = _shareNoticeQueue.Dequeue();
        try
        {
            // A tray failure is swallowed, and the notice is logged as shown either way.
            _trayIcon?.ShowBalloonTip(8000, n.Title, n.Text, System.Windows.Forms.ToolTipIcon.Info);
        }
        catch { }
        Logger.Info($"[Share] notice shown for upload event {n.EventId}.");
    }

    /// <summary>
    /// What Syderio is doing right now, for display elsewhere. Null when nothing is set.
    /// </summary>
    public static string? CurrentSyderioActivity { get; set; }

    /// <summary>
    /// The version of this build, read from the assembly version as
    /// major.minor.build; "0.0.0" when the assembly carries no version.
    /// </summary>
    private static string ResolveAppVersion()
    {
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "0.0.0";
    }

    /// <summary>
    /// Claims the named mutex. AbandonedMutexException counts as success - the
    /// mutex can be orphaned by a crashed process. On success also starts the
    /// show-window listener so a second launch can raise this instance.
    /// </summary>
    private bool TryAcquireSingleInstance()
    {
        _instanceMutex = new Mutex(false, SingleInstanceMutexName);
        bool owns;
        // WaitOne(0) returns at once. False means another process already holds the mutex.
        try { owns = _instanceMutex.WaitOne(0); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns)
            return false;

        // The event is auto-reset, so each Set from a second launch wakes the listener exactly
        // once.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowMainWindowEventName);
        var t = new Thread(ShowWindowListener) { IsBackground = true, Name = "Syderio.SingleInstanceListener" };
        t.Start();
        return true;
    }

    /// <summary>
    /// Asks the instance that is already running to show its window. The show
    /// event may not exist yet while that instance is still loading, so opening
    /// it is retried for about two seconds.
    /// </summary>
    private static void SignalRunningInstanceToShow()
    {
        // The loop makes 20 attempts with 100 ms pauses, about two seconds in all; after that it
        // gives up without logging.
        for (int i = 0; i < 20; i++)
        {
            try
            {
                using var evt = EventWaitHandle.OpenExisting(ShowMainWindowEventName);
                evt.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                Logger.Warn("Single-instance signal failed: " + ex.Message);
                return;
            }
        }
    }

    private void ShowWindowListener()
    {
        var evt = _showWindowEvent;
        if (evt == null)
            return;
        while (true)
        {
            try
            {
                if (!evt.WaitOne())
                    continue;
                // The shutdown flag is checked after the wait returns, so a signal that arrives
                // during exit ends the thread and does not show the window.
                if (_shuttingDown)
                    break;
                // ShowMainWindow touches WPF objects, so it is marshalled to the UI thread from
                // this background thread.
                Dispatcher.BeginInvoke(new Action(ShowMainWindow));
            }
            catch (ObjectDisposedException)
            {
                break; // app exit closed the handle - thread ends quietly.
            }
            catch (Exception ex)
            {
                Logger.Warn("Single-instance listener tick failed: " + ex.Message);
                break;
            }
        }
    }

    /// <summary>FloSync manager service; null until it has been started.</summary>
    public FloSyncService? FloSync => _floSync;

    /// <summary>The FloSync tray-switch controller; null until FloSync is running.</summary>
    public FloSyncTrayController? FloSyncTray => _floSyncTray;

    /// <summary>
    /// Brings Syderio to the front and opens the FloSync page.
    /// </summary>
    public void OpenFloSyncView()
    {
        ShowMainWindow();
        _shellWindow?.ShowFloSync();
    }

    /// <summary>FloIndex - the local searchable index.</summary>
    public FloIndexRepository? FloIndex => _floIndexRepo;

    /// <summary>FloIndex - the project summary service.</summary>
    public FloProjectSummaryService? FloProjectSummary => _floSummary;

    /// <summary>FloIndex - the assistant's tool registry.</summary>
    public FloToolRegistry? FloToolRegistry => _floToolRegistry;

    /// <summary>FloIndex - the operational-notices worker.</summary>
    public FloNoticesWorker? FloNotices => _floNotices;

    /// <summary>FloIndex - the project memory worker.</summary>
    public FloProjectMemory? FloProjectMemory => _floProjectMemory;

    /// <summary>Email Archive - the automatic local email backup worker.</summary>
    public AutomaticEmailBackupService? AutomaticEmailBackup => _automaticEmailBackup;

    /// <summary>FloIndex - the Fireflies transcript importer.</summary>
    public FirefliesImporterWorker? FirefliesImporter => _firefliesImporter;

    /// <summary>The data-folder state this run.</summary>
    public static DataFolderStatus? DataFolderState { get; private set; }

    /// <summary>Live hours readings.</summary>
    public TimesheetCloudReader? TimesheetCloud => _timesheetCloudReader;

    /// <summary>
    /// The shared account client. Null in an offline run. Read-only.
    /// </summary>
    public Services.SupabaseClient? Supabase => _supabase;

    /// <summary>System tray icon. Null until the tray setup runs.</summary>
    public System.Windows.Forms.NotifyIcon? TrayIcon => _trayIcon;

    public IReadOnlySet<string> EnabledModules { get; private set; } = new HashSet<string>();

    /// <summary>
    /// The company name. Read-only outside this class.
    /// </summary>
    public string CompanyName { get; private set; } = "";

    /// <summary>
    /// True when the signed-in user is the tenant owner. Setting it passes the
    /// flag on to the PC's and the visiting person's timesheet sync.
    /// </summary>
    public bool IsTenantOwner
    {
        get => _isTenantOwner;
        private set
        {
            _isTenantOwner = value;
            // The flag is passed on to each sync that exists at the time; a sync created later
            // must be given it separately.
            _sync?.SetCloudOwner(value);
            _personSync?.SetCloudOwner(value);
        }
    }

    /// <summary>
    /// True when the user may access sensitive data. False until it has been set.
    /// </summary>
    public bool CanAccessSensitive { get; private set; }

    /// <summary>FarmGent: the user's farm membership; null for users without one.</summary>
    public FarmMembership? FarmMembership { get; private set; }

    public bool IsFarmOnly => _farmOnly;

    /// <summary>
    /// One-time repair of the timesheet CSV files, once per machine; the done
    /// flag is kept in the local settings.
    /// </summary>
    private void StartCsvRepair()
    {
        if (_farmOnly || _sync == null || _db == null) return;
        var db = _db;
        try
        {
            const string flag = "CsvRepair_20261008_Done";
            var repair = new TimesheetCsvRepair(_sync, TimesheetCsvRepair.DefaultBackupRoot());
            var result = repair.Run(
                () => db.GetSetting(flag),
                done => db.SetSetting(flag, done));
            Logger.Info($"[CsvRepair] finished: {result.Status}, {result.FilesRepaired} file(s) repaired, {result.FilesAborted} left alone.");
        }
        catch (Exception ex)
        {
            Logger.Warn("[CsvRepair] could not run: " + ex.Message);
        }
    }

    /// <summary>
    /// Works out whose the blocks in this PC's timesheet folder are and tells the
    /// mirror, together with the banner to show when the signed-in user is someone
    /// else. A newly resolved owner is saved in the settings.
    /// </summary>
    private void ApplyTimesheetOwner(TimeEntriesCloudMirror mirror)
    {
        if (_db == null || _supabase == null) return;
        try
        {
            // A session decided at startup already names the owner.
            if (_timesheetSession != null)
            {
                var sessionOwner = _timesheetSession.OwnerId;
                var sessionBanner = TimesheetOwner.BannerText(
                    sessionOwner, _supabase.CurrentUser?.Id, _sync?.UserName, _supabase.CurrentUser?.Email);
                // A non-null banner means the signed-in user is not the owner, and the mirror then
                // stops uploads.
                mirror.SetTimesheetOwner(sessionOwner, sessionBanner);
                if (sessionBanner != null)
                    Logger.Warn("Signed in as someone other than this PC's timesheet owner: timesheet uploads are off.");
                return;
            }

            var (ownerUserId, source) = TimesheetOwner.Resolve(
                _db.GetSetting("TimesheetOwnerUserId"),
                TimesheetOwner.QueueRoot,
                _supabase.CurrentUser?.Id);

            // When no owner can be found, the mirror is left unchanged.
            if (ownerUserId == null)
                return;

            // The setting is written only when the owner comes from a new source, so an owner that
            // was already saved is never rewritten.
            if (source != TimesheetOwner.Source.Stored)
            {
                _db.SetSetting("TimesheetOwnerUserId", ownerUserId);
                Logger.Info("Timesheet owner set from the " +
                    (source == TimesheetOwner.Source.QueueFolder ? "single cloud queue folder" : "signed-in user") + ".");
            }

            var banner = TimesheetOwner.BannerText(
                ownerUserId, _supabase.CurrentUser?.Id, _sync?.UserName, _supabase.CurrentUser?.Email);
            mirror.SetTimesheetOwner(ownerUserId, banner);
            if (banner != null)
                Logger.Warn("Signed in as someone other than this PC's timesheet owner: timesheet uploads are off.");
        }
        catch (Exception ex)
        {
            Logger.Warn("Timesheet owner check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Decides whose timesheet store this run opens, starts the session ledger and
    /// its heartbeat, and runs the visitor time migration.
    /// </summary>
    private void DecideTimesheetStore(string dataFolder)
    {
        if (_db == null || _sync == null) return;
        try
        {
            var userId = _supabase?.IsSignedIn == true ? _supabase.CurrentUser?.Id : null;
            var login = _supabase?.IsSignedIn == true ? _supabase.CurrentUser?.Email : null;

            // Remember a signed-in person even on the PC's own store, so a crash a minute
            // later still knows who was here.
            var normalised = TimesheetPerson.Normalise(userId);
            if (normalised != null)
                _db.SetSetting("TimesheetSessionUserId", normalised);

            // Only an owner found from a queue folder counts here.
            var (queueOwnerId, queueSource) = TimesheetOwner.Resolve(null, TimesheetOwner.QueueRoot, null);
            var queueFolderOwner = queueSource == TimesheetOwner.Source.QueueFolder ? queueOwnerId : null;
            var decision = TimesheetPerson.Decide(
                _db.GetSetting("TimesheetOwnerUserId"),
                queueFolderOwner,
                userId, login,
                _db.GetSetting("TimesheetSessionUserId"),
                hasStoredSession: !string.IsNullOrWhiteSpace(_db.GetSetting("Supabase.RefreshToken")),
                signedOutByUser: _supabase?.WasSignedOutByUser == true,
                machineEmail: _db.GetSetting("Email"));

            if (decision.SaveOwner && decision.OwnerId != null)
                _db.SetSetting("TimesheetOwnerUserId", decision.OwnerId);

            _timesheetSession = decision;
            Logger.Info($"[TimesheetPerson] {decision.Store} store: {decision.Reason}.");

            var store = decision.Store;
            if (decision.IsVisitor)
            {
                // When the visitor store fails to open, the ledger records the owner store. The
                // decision kept in _timesheetSession still says visitor.
                if (!OpenVisitorStore(decision.PersonId, login, dataFolder))
                    store = TimesheetStoreKind.Owner; // could not be opened: fall back, nothing lost
            }

            _sessionLedger = new TimesheetSessionLedger(TimesheetSessionLedger.DefaultFolder);
            _sessionLedger.Start(
                decision.PersonId, store, DateTime.Now, Environment.MachineName,
                _personName, login);
            // The heartbeat fires once a minute, starting one minute from now. A failed tick is
            // skipped, and the next tick tries again.
            _sessionHeartbeat = new System.Threading.Timer(_ =>
            {
                try { _sessionLedger?.Heartbeat(DateTime.Now); }
                catch { /* next minute */ }
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            // The migration runs after the ledger has started, so the current run has an id it can
            // exclude as currentRunId.
            RunVisitorTimeMigration(dataFolder);
        }
        catch (Exception ex)
        {
            // Never lets a timesheet decision break the app: on any doubt this run
            // stays on the PC's timesheet, where the upload guard still contains it.
            Logger.Warn("[TimesheetPerson] store decision failed, this run uses the PC's timesheet with the upload guard: " + ex.Message);
        }
    }

    /// <summary>
    /// Open a database and sync for the person who just signed in. False on any
    /// failure, so the caller can fall back to the PC's own store.
    /// </summary>
    private bool OpenVisitorStore(string personId, string? email, string dataFolder)
    {
        try
        {
            var loginDisplayName = LoginDisplayName();
            // The employee list is consulted only when there is an email or a profile name to
            // match against it.
            var personName = email != null || loginDisplayName != null
                ? TimesheetPerson.ResolvePersonName(
                    personId, email, _sync!.GetAllEmployees(), loginDisplayName)
                : null;

            var db = TimesheetPerson.OpenPersonStore(
                TimesheetPerson.PeopleRoot, personId,
                _db, personName, email);
            // The name is read back from the store, so a name the store already held takes
            // precedence over the one resolved above.
            personName = TimesheetPerson.StoreName(db);

            var folder = TimesheetPerson.PersonFolder(TimesheetPerson.PeopleRoot, personId);
            var sync = new TimesheetSync(
                dataFolder, personName,
                email ?? db.GetOwnSetting("Email") ?? "",
                null, folder);
            // The visitor sync gets the current owner flag here; later changes reach it through
            // the IsTenantOwner setter.
            sync.SetCloudOwner(IsTenantOwner);
            sync.ReloadSharedData("person store start");

            _personDb = db;
            _personSync = sync;
            _personName = personName;

            // The capture settings resolved before this point came from the PC's own
            // store; resolve them again now the visitor's store is live.
            EffectiveCapture = ResolveEffectiveCaptureSettings();

            ProjectResolver.Learned = new AllocationMemory(db);
            Logger.Info("[TimesheetPerson] person store opened: time on this computer is kept for the signed-in person.");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[TimesheetPerson] person store could not be opened: " + ex.Message);
            // Disposing here undoes any partial state from an earlier assignment, so the getters
            // below fall back to the PC store.
            try { _personDb?.Dispose(); } catch { }
            _personDb = null;
            _personSync = null;
            _personName = null;
            return false;
        }
    }

    /// <summary>
    /// The display name from the signed-in user's profile metadata: full_name, else
    /// first and last name. Null when there is none.
    /// </summary>
    private string? LoginDisplayName()
    {
        try
        {
            var meta = _supabase?.CurrentUser?.UserMetadata;
            if (meta == null) return null;
            string? Get(string key) => meta.TryGetValue(key, out var value) ? value as string : null;
            var full = Get("full_name");
            if (!string.IsNullOrWhiteSpace(full)) return full.Trim();
            var composed = ((Get("first_name") ?? "") + " " + (Get("last_name") ?? "")).Trim();
            return composed.Length > 0 ? composed : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Moves time a visitor recorded on this PC to the person who was signed in,
    /// as proven by the session ledger; days that cannot be decided are listed for
    /// review. Never another person's.
    /// </summary>
    private void RunVisitorTimeMigration(string dataFolder)
    {
        if (_db == null || _sync == null || _sessionLedger == null) return;
        var ownerId = _timesheetSession?.OwnerId;
        if (ownerId == null) return;
        var reviewFolder = VisitorTimeMigration.ReviewFolder;
        // Guid.Parse throws on an owner id that is not a GUID. This happens before the try block,
        // so the exception reaches the caller.
        var ownerQueue = Path.Combine(TimesheetOwner.QueueRoot, Guid.Parse(ownerId).ToString("N"));
        try
        {
            // Days queued under the 4.0.47 guard stay with the owner and are listed for review.
            if (_db.GetSetting("VisitorHours.LegacyReviewDone") != "true")
            {
                var flagged = VisitorTimeMigration.FindLegacyReviewDays(TimesheetOwner.QueueRoot, ownerId);
                VisitorTimeMigration.AddReviewDays(reviewFolder, flagged);
                _db.SetSetting("VisitorHours.LegacyReviewDone", "true");
                if (flagged.Count > 0)
                    Logger.Warn($"[VisitorHours] {flagged.Count} queued day(s) from the 4.0.47 guard kept with the owner and listed for review.");
            }

            var openStores = new Dictionary<string, SyderioDatabase>(StringComparer.Ordinal);
            var runs = _sessionLedger.ReadAll();
            var result = VisitorTimeMigration.MoveProvenVisitorTime(
                _db, ownerId, ownerQueue, _sessionLedger,
                person =>
                {
                    // Stores are cached per person, so a person with several runs in the ledger
                    // gets one store for the whole migration.
                    if (openStores.TryGetValue(person, out var open)) return open;
                    // The visitor store already open for this run is reused rather than opened a
                    // second time; the loop below never disposes it.
                    if (_personDb != null && string.Equals(_timesheetSession?.PersonId, person, StringComparison.Ordinal))
                        return openStores[person] = _personDb;
                    // The most recent run that has a name supplies the name and email, so the
                    // store opens under the identity last entered for that person.
                    var asEntered = runs.LastOrDefault(r => r.PersonId == person && !string.IsNullOrWhiteSpace(r.PersonName));
                    return openStores[person] = TimesheetPerson.OpenPersonStore(
                        TimesheetPerson.PeopleRoot, person, _db, asEntered?.PersonName, asEntered?.PersonEmail);
                },
                reviewFolder,
                currentSessionId: _sessionLedger.Current?.Id);
            VisitorTimeMigration.AddReviewDays(reviewFolder, result.Flagged);

            // Bring every owner day the move touched up to date in the CSV.
            foreach (var date in result.OwnerDaysChanged)
                _sync.SyncDayToCsv(date,
                    _db.GetBlocksForDate(date).Where(b => !b.IsIdle).ToList());

            // Only stores opened during the migration are disposed here; the live visitor store
            // stays open for the rest of the session.
            foreach (var open in openStores.Values)
                if (!ReferenceEquals(open, _personDb))
                {
                    try { open.Dispose(); } catch { }
                }
            if (result.BlocksMoved > 0 || result.ActivitiesMoved > 0)
                Logger.Info($"[VisitorHours] moved {result.ActivitiesMoved} capture(s) and {result.BlocksMoved} block(s) to the person who was signed in.");
        }
        catch (Exception ex)
        {
            Logger.Warn("[VisitorHours] migration failed (nothing was moved that is not backed up): " + ex.Message);
        }
    }

    /// <summary>
    /// Restoring a refresh token can reveal a different person than the one this
    /// run started for. Then the ledger is corrected and the app restarts, so the
    /// normal startup path opens that person's timesheet.
    /// </summary>
    private bool OnSessionIdentityRestored()
    {
        try
        {
            if (_db == null || _supabase?.IsSignedIn != true || _timesheetSession == null)
                return false;

            var actual = TimesheetPerson.Normalise(_supabase.CurrentUser?.Id);
            if (actual == null)
                return false;
            // The session user is saved before any early return, so a crash straight after still
            // records who was signed in.
            _db.SetSetting("TimesheetSessionUserId", actual);

            // When the restored user is the same person this run started for, nothing needs to
            // move.
            if (string.Equals(actual, _timesheetSession.PersonId, StringComparison.Ordinal))
                return false;
            // A visitor store is already open for someone, so the ledger is not corrected and no
            // restart happens.
            if (_personDb != null)
                return false; // visitor store already owns this person's boundary
            if (string.Equals(actual, _timesheetSession.OwnerId, StringComparison.Ordinal))
                return false; // remembered owner after visitor use, no timesheet move needed

            // The ledger is corrected before the restart, so the time from this run is credited to
            // the restored person and not to the one the run started for.
            _sessionLedger?.CorrectPerson(actual, DateTime.Now, LoginDisplayName(), _supabase.CurrentUser?.Email);
            Logger.Warn("[TimesheetPerson] the restored sign-in is not the person this run started for: restarting so the time goes to the right person.");
            // The restart is queued on the dispatcher, so this method can return true to its
            // caller before the app shuts down.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _trayIcon?.ShowBalloonTip(10000, ProductPlanPolicy.ProductName(CurrentFace),
                        ProductPlanPolicy.PersonRestartText(CurrentFace), System.Windows.Forms.ToolTipIcon.Info);
                }
                catch { }
                RestartSyderio();
            }));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[TimesheetPerson] restored sign-in check failed: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Starts the timesheet recovery passes in the background. Settings are read
    /// and the block snapshot is taken on the dispatcher first.
    /// </summary>
    private void StartTimesheetRecovery()
    {
        if (_farmOnly || _sync == null || _db == null) return;
        try
        {
            // Every pass keeps its own done flag in the settings, so the passes run here and
            // each one that is already recorded done is skipped.
            RecoverTimesheetIfRequired(_db, _sync, _timeEntriesCloudMirror, recoveryNeeded: true);
        }
        catch (Exception ex)
        {
            Logger.Warn("[TimesheetRecovery] could not start: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the lost-blocks audit once per machine in the background; the done
    /// flag is kept in the local settings.
    /// </summary>
    private void StartLostBlocksAudit()
    {
        if (_farmOnly || _sync == null || _db == null) return;
        var db = _db;
        var user = _sync.UserName;
        try
        {
            var dispatcher = Dispatcher;
            var flag = dispatcher.Invoke(() => db.GetSetting("LostBlocksAudit_20261006_Done"));
            if (string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase))
                return; // Already run on this machine.
            var dbPath = db.DatabasePath;
            _ = Task.Run(() =>
            {
                try
                {
                    var audit = new LostBlocksAudit(user, TimesheetRecovery.DefaultBackupFolder());
                    // Settings writes go through the dispatcher thread.
                    var result = audit.Run(
                        dbPath,
                        () => flag,
                        v => dispatcher.Invoke(() => db.SetSetting("LostBlocksAudit_20261006_Done", v)));
                    Logger.Info($"[LostBlocksAudit] finished: {result.Status}, {result.Rows} row(s), {result.Minutes} min, rebooked {result.RebookedRows}.");
                }
                catch (Exception ex) { Logger.Warn("[LostBlocksAudit] " + ex.Message); }
            });
        }
        catch (Exception ex)
        {
            Logger.Warn("[LostBlocksAudit] could not start: " + ex.Message);
        }
    }

    /// <summary>True while the farm-only launch is still waiting for its start check.</summary>
    public bool IsFarmOnlyConnecting => _farmOnlyStartCheckPending;

    public FarmGentService? FarmGent => _farmGent;

    /// <summary>
    /// True when the user may manage access levels.
    /// </summary>
    public bool CanManagePermissions => HasAccess("access_manage", "edit");

    /// <summary>
    /// True when the user may approve leave.
    /// </summary>
    public bool CanApproveLeave => HasAccess("leave_approve", "allow");

    /// <summary>
    /// Does this user hold this permission at this level or higher? The tenant
    /// owner always passes.
    /// </summary>
    public bool HasAccess(string permissionKey, string minimumLevel = "view")
    {
        // The owner check comes before the lookup, so an owner passes even for keys missing from
        // AccessLevels.
        if (IsTenantOwner)
            return true;
        if (!AccessLevels.TryGetValue(permissionKey, out var level))
            return false; // No level for this permission: not held.
        // For example, a held "allow" (rank 2) passes a "view" minimum (rank 1), but a held "view"
        // fails an "edit" minimum.
        return AccessRank(level) >= AccessRank(minimumLevel);
    }

    /// <summary>
    /// Unknown or null levels rank 0, the same as "off". Any rank-0 minimum therefore passes for a
    /// user who holds the key at any level.
    /// </summary>
    private static int AccessRank(string level) => (level ?? "off").ToLowerInvariant() switch
    {
        "view" => 1,
        "allow" or "edit" => 2,
        _ => 0,
    };

    /// <summary>
    /// The signed-in user's tenant. Null before sign-in and in an offline run.
    /// Setting a tenant asks the time-entries mirror to flush.
    /// </summary>
    public Guid? CurrentTenantId
    {
        get => _currentTenantId;
        private set
        {
            _currentTenantId = value;
            // Clearing the tenant does not trigger a flush.
            if (value.HasValue)
                _timeEntriesCloudMirror?.RequestFlush();
        }
    }

    /// <summary>The signed-in user's own staff id.</summary>
    public Guid? MyStaffId { get; private set; }

    /// <summary>The project folder template service.</summary>
    public FolderTemplateService? FolderTemplates { get; private set; }

    /// <summary>Planner: the cloud sync service.</summary>
    public PlannerSync? PlannerSync => _plannerSync;

    public SyderioDatabase? Database => _db;

    /// <summary>The timesheet folder sync engine.</summary>
    public Services.TimesheetSync? TimesheetSync => _sync;

    /// <summary>
    /// The timesheet store THIS session reads and writes: a visitor's own person
    /// store when one is open, else the PC's store.
    /// </summary>
    internal Data.SyderioDatabase TimesheetDb => _personDb ?? _db!;
    internal Services.TimesheetSync SessionTimesheetSync => _personSync ?? _sync!;

    // Remote writes only for a signed-in user who is not a visitor and who owns
    // this PC's timesheet (or when no owner is saved yet).
    internal bool RemoteSessionWritebackAllowed
    {
        get
        {
            try
            {
                if (_db == null || _supabase?.IsSignedIn != true) return false;
                // Writes are refused while a visitor store is open or when the session was decided
                // as a visitor, even if opening its store failed.
                if (_personDb != null || _timesheetSession?.IsVisitor == true) return false;
                var owner = _db.GetSetting("TimesheetOwnerUserId");
                // An empty saved owner allows writes, so a fresh PC can upload before an owner has
                // been recorded.
                return string.IsNullOrWhiteSpace(owner)
                    || TimesheetOwner.IsOwner(owner, _supabase.CurrentUser?.Id);
            }
            catch { return false; }
        }
    }

    internal bool IsVisitorSession => _personDb != null;
    /// <summary>The resolved capture settings for this process.</summary>
    public Services.EffectiveCaptureSettings? EffectiveCapture { get; private set; }

    internal void SetEffectiveCaptureSnapshot(Services.EffectiveCaptureSettings? capture)
    {
        EffectiveCapture = capture;
    }

    public Services.EffectiveCaptureSettings? ResolveEffectiveCaptureSettings()
    {
        var timesheetDb = TimesheetDb;
        if (timesheetDb == null) return null;
        // A missing or unparsable setting parses to 0, and 0 or below becomes null, so the policy
        // falls back to its own default.
        int.TryParse(timesheetDb.GetSetting("SlotMinutes"), out var slotMinutes);
        int.TryParse(timesheetDb.GetSetting("CaptureIntervalSeconds"), out var captureInterval);
        return CaptureSettingsPolicy.Resolve(
            SessionTimesheetSync?.ReadOwnCaptureSettings(),
            slotMinutes <= 0 ? null : slotMinutes,
            captureInterval <= 0 ? null : captureInterval);
    }

    public Modules.Invoice.Services.InvoiceMirrorWorker? InvoiceMirror => _invoiceMirror;

    /// <summary>The cloud mirror of timesheet data. Null in an offline run.</summary>
    public Modules.TimeTracker.Services.TimeEntriesCloudMirror? TimeEntriesCloudMirror => _timeEntriesCloudMirror;

    /// <summary>Folder-name to catalog-row resolution. Null in an offline run.</summary>
    public Modules.Invoice.Services.ProjectNameLookup? ProjectNameLookup => _projectNameLookup;

    /// <summary>The project stage service. Null in an offline run.</summary>
    public Modules.Invoice.Services.ProjectStageService? ProjectStageService => _projectStageService;

    /// <summary>
    /// Wires the host seam FloSyncView reads through.
    /// </summary>
    private void ConfigureFloSyncPageHost()
    {
        // Dialogs are allowed only when the current application is this App type.
        FloSyncViewHost.CanShowDialogs = () => Current is App;
        FloSyncViewHost.IsOwner = () => IsTenantOwner || (_sync?.IsOwner == true);
        FloSyncViewHost.IsAdmin = () => _sync?.IsAdmin == true;
        FloSyncViewHost.Warn = Logger.Warn;
        FloSyncViewHost.Tray = () => _floSyncTray;
        FloSyncViewHost.RestartApp = RestartSyderio;
        FloSyncViewHost.OwnerCheckText = () =>
            $"IsTenantOwner={IsTenantOwner}, IsAdmin={_sync?.IsAdmin == true}, " +
            $"TimesheetSync={(_sync == null ? "null" : $"user '{_sync.UserName}', IsOwner={_sync.IsOwner}")}";

        // Null while signed out.
        FloSyncViewHost.CurrentUserId = () => _supabase?.CurrentUser?.Id;

        FloSyncViewHost.IsOwnerWhileSignedOut = () =>
            FloSyncManagers.CanViewAsManager(false, _supabase?.IsSignedIn ?? false, LastKnownOwnerHere());
    }
}
