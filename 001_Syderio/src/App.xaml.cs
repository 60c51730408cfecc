using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Modules.Planner.Services;
using Syderio.Modules.Diary.Services;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.EmailArchive.Services;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloDrive.Views;
using Syderio.Modules.FarmGent.Services;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Shell;
using Syderio.Helpers;

namespace Syderio;

public partial class App : Application
{
    /// <summary>
    /// Set while the elevated FloDrive task repair runs, so only one repair
    /// runs at a time.
    /// </summary>
    private int _taskRepairRunning;

    /// <summary>
    /// The face this instance runs with and the plan the cloud last gave it:
    /// SydeRio or FloDrive. Null until it has been read, and when it could not
    /// be read.
    /// </summary>
    private ProductFaceState? _product;
    private DispatcherTimer? _productPlanTimer;
    private bool _productNoticeShowing;
    private bool _timeServicesStarted;

    /// <summary>The setting that keeps when a restart was last asked for, so a plan change cannot turn into a loop.</summary>
    internal const string ProductRestartSetting = "Product.LastRestartUtc";

    private int _shortcutPassRunning;

    private const string SingleInstanceMutexName = "Syderio.SingleInstance.F1D2A3B4-C5D6-7890-ABCD-EF1234567890";
    private const string ShowMainWindowEventName = "Syderio.ShowMainWindow.F1D2A3B4-C5D6-7890-ABCD-EF1234567890";
    private static System.Threading.Mutex? _instanceMutex;
    private static System.Threading.EventWaitHandle? _showWindowEvent;
    private static volatile bool _shuttingDown;
    private SyderioDatabase? _db;
    private Syderio.Services.TimesheetSync? _sync;
    private PlannerSync? _plannerSync;
    private Syderio.Services.SupabaseClient? _supabase;
    private DiaryReadService? _diaryRead;
    private DiaryWriteService? _diaryWrite;
    private FarmGentService? _farmGent;
    private bool _farmOnly;
    private bool _farmOnlyStartCheckPending;
    private bool _farmCheckSignInAsked;
    private CloudReleaseUpdater? _cloudUpdater;
    private bool _onlineUpdates;
    private bool _cloudCompanyForUpdates;
    private string? _updateSourceSetting;
    private bool _onlineUpdateOffered;
    private System.Threading.Timer? _farmOnlyReconnectTimer;
    private DiaryMirrorWorker? _diaryMirror;
    private DiaryAudioMirrorWorker? _diaryAudioMirror;
    private DiaryRegisterMirrorWorker? _diaryRegisterMirror;
    private InvoiceMirrorWorker? _invoiceMirror;
    private PlannerToastService? _plannerToast;
    private Modules.Chat.Services.ChatNotificationWorker? _chatNotifications;
    private FloIndexRepository? _floIndexRepo;
    private FloIndexingWorker? _floIndexWorker;
    private FloProjectSummaryService? _floSummary;
    private FloToolRegistry? _floToolRegistry;
    private FloNoticesWorker? _floNotices;
    private FloProjectMemory? _floProjectMemory;
    private FirefliesImporterWorker? _firefliesImporter;
    private AutomaticEmailBackupService? _automaticEmailBackup;
    private TemporaryTimesheetDiagnosticExporter? _timesheetDiagnosticExporter;
    private PermanentTimesheetAuditExporter? _permanentTimesheetAuditExporter;
    private bool _tuningCopyAllowed;
    private FloDriveLockWorker? _floDriveLocks;
    private FloSyncService? _floSync;
    private FloSyncTrayController? _floSyncTray;
    private FloDriveHealthMonitor? _floDriveHealth;
    private bool _floDriveStartupRecovering;
    private DateTimeOffset? _floDriveStartupUnhealthySinceUtc;
    private string? _floDriveLatestMountSummary;
    private FloDriveRepairWaitWindow? _floDriveRepairWindow;
    private QProjectPathMigrationMonitor? _qProjectPathMigration;
    private System.Threading.Timer? _sharedDataRetryTimer;
    private int _sharedDataRetryAttempt;
    private System.Threading.Timer? _sharedDataFreshnessTimer;
    private int _sharedDataFreshnessRunning;
    private bool _sharedDataStaleNotified;
    private ProjectNameLookup? _projectNameLookup;
    private ProjectStageService? _projectStageService;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private ShellWindow? _shellWindow;
    private bool _dataFolderMigratedThisLaunch;
    private TimesheetCloudReader? _timesheetCloudReader;
    private TimeEntriesCloudMirror? _timeEntriesCloudMirror;
    private bool _isTenantOwner;
    private Guid? _currentTenantId;
    private SyderioDatabase? _personDb;
    private Syderio.Services.TimesheetSync? _personSync;
    private string? _personName;
    private TimesheetSessionDecision _timesheetSession;
    private TimesheetSessionLedger? _sessionLedger;
    private System.Threading.Timer? _sessionHeartbeat;
    internal const string LastKnownOwnerSettingKey = "FloSync.LastKnownOwnerWindowsUser";
    private bool? _lastKnownOwnerHere;
    private int _webSignupAttempted;
    private bool _bootstrapSignInPrompted;
    private CompanyEngineAnswer _cloudJoinAnswer;
    private System.Threading.Timer? _updateRecheckTimer;
    private System.Threading.Timer? _evidencePruneTimer;
    private System.Threading.Timer? _sessionRestoreRetryTimer;
    private volatile bool _cloudServicesStarted;

    internal bool ShellIsBuilt => _shellWindow != null;

    /// <summary>
    /// On a clean PC that is signed in, runs the company screens: the web
    /// sign-up is completed once, then the join screens, then the company is
    /// read. The company found is kept as the current one. Any failure answers
    /// null and the start-up goes on as before.
    /// </summary>
    private async Task<Guid?> RunCompanyScreensOnCleanPcAsync()
    {
        try
        {
            Syderio.Services.SupabaseClient? supabase = _supabase;
            SyderioDatabase? db = _db;
            // Without a signed-in client and a database there is nothing to ask, so the clean PC
            // steps answer null and the start-up goes on.
            if (supabase == null || db == null || !supabase.IsSignedIn) return null;
            Guid? company = await CleanPcCompanyStep.RunAsync(
                async () =>
                {
                    // The web sign-up is tried at most once per run, even when the company screens
                    // run again; a second call answers null at once.
                    if (Interlocked.Exchange(ref _webSignupAttempted, 1) != 0) return null;
                    return await TenantBootstrap.TryCompleteWebSignupAsync(supabase);
                },
                () => Syderio.Services.CompanyJoin.CompanyJoinStartup.RunBeforeFirstRunAsync(this, supabase, db),
                () => TenantBootstrap.FetchMyTenantIdAsync(supabase));
            // Only a found company replaces the current one; a null answer leaves the current
            // company as it was.
            if (company.HasValue)
            {
                CurrentTenantId = company.Value;
                Logger.Info("[CompanyJoin] The clean PC now has a company. The first run goes on with it.");
            }
            return company;
        }
        catch (Exception ex)
        {
            Logger.Warn("[CompanyJoin] The company screens on a clean PC failed (" + ex.GetType().Name + "). Start-up goes on as before.");
            return null;
        }
    }

    /// <summary>
    /// Offers the FloDrive task repair when the policy says this version still
    /// needs it, at most once a day. A yes starts the hidden
    /// --repair-flodrive-tasks action with an administrator prompt and waits up
    /// to two minutes for it in the background. A declined prompt changes
    /// nothing and may be asked again the next day.
    /// </summary>
    private void OfferFloDriveTaskRepairIfNeeded()
    {
        try
        {
            if (_farmOnly || _db == null || _shuttingDown) return;
            string? marker = null;
            try
            {
                // The marker is read only to pass to the repair policy; a missing or unreadable
                // file leaves it null, which the policy treats as no successful repair for this
                // version.
                if (File.Exists(@"C:\ProgramData\Syderio\machine-task-repair.ok"))
                    marker = File.ReadAllText(@"C:\ProgramData\Syderio\machine-task-repair.ok");
            }
            catch (Exception ex)
            {
                Logger.Info("[FloDrive] the task repair marker could not be read: " + ex.Message);
            }
            DateTime now = DateTime.UtcNow;
            if (!FloDriveTaskRepairPolicy.ShouldOffer(FloDriveBelongsToThisMachine(), _farmOnly, marker, AppVersion,
                    _db.GetSetting("FloDrive.TaskRepairAskedUtc"), now))
                return;
            // The asked time is kept before the prompt is shown, so a declined or closed prompt
            // still counts as today's offer and the next offer waits for the policy's next day.
            _db.SetSetting("FloDrive.TaskRepairAskedUtc", now.ToString("o"));
            Logger.Warn("[FloDrive] the FloDrive task repair has not succeeded for this version. Offering it once today.");
            if (MessageBox.Show(
                    FloDriveTaskRepairPolicy.PromptText(ProductPlanPolicy.ProductName(CurrentFace)),
                    "Finish setting up FloDrive on this PC", MessageBoxButton.YesNo, MessageBoxImage.Information)
                != MessageBoxResult.Yes)
            {
                Logger.Info("[FloDrive] the task repair was put off until tomorrow.");
                return;
            }
            // The exchange takes the flag and reads the old value in one step, so two offers
            // answered yes close together start one elevated process, not two.
            if (Interlocked.Exchange(ref _taskRepairRunning, 1) == 1) return;  // one repair at a time
            // The path is read on this thread; an empty path makes Process.Start throw inside the
            // task, and that failure is logged as a repair that could not run.
            string exe = Environment.ProcessPath ?? "";
            Task.Run(() =>
            {
                try
                {
                    // The runas verb needs UseShellExecute set to true; without it Windows shows
                    // no administrator prompt and the repair runs unelevated.
                    var start = new ProcessStartInfo(exe, "--repair-flodrive-tasks")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using Process? repair = Process.Start(start);
                    if (repair == null)
                    {
                        Logger.Warn("[FloDrive] the task repair did not start.");
                        return;
                    }
                    // WaitForExit with a timeout returns false while the process still runs, and
                    // ExitCode is only read after a true answer, because reading it earlier would
                    // throw.
                    string line = !repair.WaitForExit(TimeSpan.FromMinutes(2))
                        ? "[FloDrive] the task repair is still running after two minutes."
                        : $"[FloDrive] the task repair ended with {repair.ExitCode} ({(repair.ExitCode == 0 ? "done" : "not done, asked again tomorrow")}).";
                    Logger.Info(line);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    Logger.Info("[FloDrive] the administrator prompt for the task repair was declined: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[FloDrive] the task repair could not run: " + ex.Message);
                }
                finally { Interlocked.Exchange(ref _taskRepairRunning, 0); }
            });
        }
        catch (Exception ex)
        {
            Logger.Warn("[FloDrive] the task repair check failed: " + ex.Message);
        }
    }

    public ProductFaceState? Product => _product;

    /// <summary>
    /// The face this running instance runs with. SydeRio until the signed-in
    /// start-up reads the plan, and on a FloDrive only install FloDrive. Views
    /// read it to choose wording; it does not decide what the database keeps.
    /// </summary>
    public ProductFace CurrentFace => _product?.Face ?? FaceWithoutState;

    /// <summary>SydeRio or FloDrive for the wording in a window that may open before the plan is read.</summary>
    internal static ProductFace FaceNow => (Current as App)?.CurrentFace ?? ProductFace.SydeRio;

    /// <summary>The name of the product as it runs now, for wording that is written elsewhere.</summary>
    internal static string ProductNameNow => ProductPlanPolicy.ProductName(FaceNow);

    /// <summary>
    /// The face before the plan has been read. A plain FloDrive only install
    /// starts as FloDrive, every other install starts as SydeRio.
    /// </summary>
    private static ProductFace FaceWithoutState =>
        FloDriveEdition.RunningInstallIsComplete ? ProductFace.SydeRio : ProductFace.FloDrive;

    /// <summary>Whether this instance runs time capture at all.</summary>
    internal bool FaceCapturesTime => _product?.CapturesTime
        ?? ProductPlanPolicy.CapturesTime(FaceWithoutState);

    /// <summary>
    /// The product this PC says it has, in the words a new company is created
    /// with. Read from the installer just like the plan, so a FloDrive installer
    /// that creates a company of its own makes a FloDrive company.
    /// </summary>
    public string ProductForNewCompany =>
        ProductPlanPolicy.ProductArgument(_product?.Installer
            ?? InstallerProduct.Read(@"Software\Syderio"));

    /// <summary>
    /// Whether this is the Prilebex office PC: the cloud marks the company as
    /// Prilebex, or the local data folder is not a native company folder but a
    /// valid timesheets folder. Any read problem answers no.
    /// </summary>
    internal bool PrilebexOfficePc()
    {
        try
        {
            // The cloud mark wins. The folder test below only runs when the cloud does not already
            // say Prilebex.
            if (TenantContext.IsPrilebexCompany) return true;
            // A data folder chosen in this run is preferred to the one saved in the database.
            string? folder = DataFolderState?.Path ?? _db?.GetSetting("DataFolder");
            return !string.IsNullOrWhiteSpace(folder)
                && !NativeCompanyFolder.IsNativeDataFolder(folder)
                && TimesheetSync.IsValidTimesheetsFolder(folder);
        }
        catch { return false; }
    }

    /// <summary>
    /// Whether the first-setup thank-you screen must not block this start-up:
    /// the sign-in itself carried every value the screen asks for, and those
    /// values are saved here. Any read problem shows the screen.
    /// </summary>
    private bool SkipFirstSetupScreen()
    {
        try
        {
            if (_db == null) return false;
            string? display = LoginDisplayName();
            string? email = _supabase?.CurrentUser?.Email;
            // The policy decides from the company flags and the sign-in values; only when it
            // agrees may the name below be split, which is why display is used as not null.
            if (!FirstSetupPolicy.SkipScreen(TenantContext.IsPrilebexCompany,
                    TenantContext.IsKnown, display, email))
                return false;
            var (first, surname) = TimesheetPerson.SplitName(display!);
            // The values saved here stand in for the answers the screen would have taken, so the
            // screen is not needed on this start-up.
            FirstSetupPolicy.Save(_db,
                new FirstSetupValues(first, surname, email, null, 1, "5", "5"),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[FirstSetup] the setup could not be taken from the sign-in, showing the screen: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads the face from the installer and the last answer, before the first
    /// window is built. An unreadable database is not a reason to stop: the
    /// full app opens as it always has.
    /// </summary>
    private void InitProductFace()
    {
        try
        {
            SyderioDatabase? db = _db;
            // The getter and setter read _db through the captured local, so the state keeps using
            // the database that was open when the face was read.
            _product = new ProductFaceState(
                key => db?.GetSetting(key),
                (key, value) => db?.SetSetting(key, value),
                InstallerProduct.Read(@"Software\Syderio"),
                FloDriveEdition.RunningInstallIsComplete);
            Logger.Info(
                $"[Product] plan {_product.Plan}, face {_product.Face}, installer {_product.Installer}, " +
                $"notice owed {_product.SwitchNoticeOwed}. Time capture {(_product.CapturesTime ? "may run" : "does not run")}.");
            if (!FloDriveEdition.RunningInstallIsComplete)
                Logger.Info("[Product] this is the small FloDrive install. The SydeRio face waits until the full installer has run (the silent update does it).");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Product] could not read the product face, the full app runs as before: {ex.Message}");
            // A null state makes every face question fall back to FaceWithoutState, which starts
            // the full app.
            _product = null;
        }
    }

    /// <summary>
    /// Starts the timesheet exporters and the meeting reminder, but only once
    /// and only on a face that captures time. On FloDrive they stay off, which
    /// is the rule that FloDrive never books time.
    /// </summary>
    private void StartTimeServicesAfterPlan()
    {
        // The flag is set only after the face check, so a PC that begins as FloDrive and later
        // reads a SydeRio plan can still start the services.
        if (_timeServicesStarted) return;           // once only, however often the plan is read
        if (!FaceCapturesTime)
        {
            Logger.Info("[Product] FloDrive face: the timesheet exporters and the meeting monitor are not started.");
            return;
        }
        _timeServicesStarted = true;
        if (_tuningCopyAllowed)
        {
            try { _timesheetDiagnosticExporter?.Start(); }
            catch (Exception ex) { Logger.Warn($"Timesheet diagnostic exporter could not start: {ex.Message}"); }
        }
        else
        {
            Logger.Info("[Product] The temporary timesheet tuning copy is not started on this PC (not allowed here, for example a company that joined through the cloud).");
        }
        try { _permanentTimesheetAuditExporter?.Start(); }
        catch (Exception ex) { Logger.Warn($"Timesheet audit exporter could not start: {ex.Message}"); }
        try { MeetingRecordingCoordinator.Instance.StartMonitoring(); }
        catch (Exception ex) { Logger.Warn($"Meeting monitoring could not start: {ex.Message}"); }
    }

    /// <summary>
    /// A PC that moves to FloDrive stops writing what only SydeRio shows: the
    /// FloIndex, the notices and the Fireflies import. Nothing is stopped while
    /// the face still captures time.
    /// </summary>
    private void StopFloAiWorkersForFloDrive()
    {
        // On a face that captures time this returns at once; the workers are only stopped for
        // FloDrive.
        if (FaceCapturesTime) return;
        try { _floIndexWorker?.Dispose(); } catch { }
        try { _floNotices?.Dispose(); } catch { }
        try { _firefliesImporter?.Dispose(); } catch { }
        // The fields are cleared after disposal so later code finds no worker and does not use one
        // that has been disposed.
        _floIndexWorker = null;
        _floNotices = null;
        _firefliesImporter = null;
    }

    /// <summary>
    /// Reads the plan from the cloud. The request does not hold up the window;
    /// the answer is applied back on the window's thread. An answer that could
    /// not be read says nothing, and the last known plan stays.
    /// </summary>
    private async Task LoadProductPlanAsync()
    {
        try
        {
            // Without a face state there is nothing to apply the plan to, and without a signed-in
            // client the request could not be authenticated.
            if (_product == null || _supabase == null || !_supabase.IsSignedIn) return;
            using var http = _supabase.CreateAuthenticatedHttp();
            var response = await http.GetAsync("/rest/v1/tenant_app_subscriptions?select=app_name,enabled");
            if (!response.IsSuccessStatusCode)
            {
                Logger.Info($"[Product] the plan could not be read ({(int)response.StatusCode}), the last known plan stays.");
                return;
            }
            string body = await response.Content.ReadAsStringAsync();
            var plan = ProductPlanPolicy.FromJson(body);
            // The plan is applied through the dispatcher because the tray, the shortcuts and the
            // window belong to the UI thread.
            await Dispatcher.InvokeAsync(() => ApplyProductPlanOnUi(plan));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Product] the plan could not be read, the last known plan stays: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies the cloud's answer on the window's thread: the tray wording, the
    /// SydeRio only workers, the shortcut names and the open window follow the
    /// face.
    /// </summary>
    private void ApplyProductPlanOnUi(PlanProduct plan)
    {
        ProductFaceState? state = _product;
        if (state == null) return;
        // The face is kept before ApplyCloud changes it, so a move from SydeRio to FloDrive can
        // be told apart from a face that was FloDrive already.
        ProductFace before = state.Face;
        ProductChange change = state.ApplyCloud(plan);
        Logger.Info($"[Product] cloud plan {plan}. Face {state.Face}, change {change}, notice owed {state.SwitchNoticeOwed}.");
        // A farm-only start has no tray or window, so only the state is updated.
        if (_farmOnly) return;                      // no window, nothing to restart from here
        ApplyProductBranding();
        if (before == ProductFace.SydeRio && state.Face == ProductFace.FloDrive)
            StopFloAiWorkersForFloDrive();
        RenameShortcutsForPlan(plan);               // after the face decision, so a switch is seen as itself
        ReconcileShellWithProduct();
    }

    /// <summary>
    /// Keeps the SydeRio shortcut names in step with a plan change that happens
    /// after the window is open, since the start-up pass only sees the first
    /// answer. 'Unknown' never renames. The pass runs once per change in the
    /// background, and a run that failed is asked again on the next cloud
    /// answer, not only at the next restart.
    /// </summary>
    private void RenameShortcutsForPlan(PlanProduct plan)
    {
        // Unknown means the cloud gave no usable answer, so the names are left as they are.
        if (plan == PlanProduct.Unknown) return;
        try
        {
            // The database and the setting are read on the UI thread; the background pass only
            // writes the done mark.
            SyderioDatabase? db = _db;                 // read on this thread
            string desired = ProductPlanPolicy.ToSetting(plan);
            string? mark = null;
            try { mark = db?.GetSetting("Product.ShortcutsDoneFor"); }
            catch { /* no remembered state is asked again */ }
            // The done mark is compared with the plan, so a pass already done for this plan is
            // skipped; a missing or unreadable mark runs the pass.
            if (!ProductShortcuts.PassNeeded(plan, mark)) return;
            // Only one shortcut pass runs at a time; an answer that comes during a pass is skipped
            // and is checked again on the next cloud answer.
            if (Interlocked.Exchange(ref _shortcutPassRunning, 1) == 1) return;  // one pass at a time
            Task.Run(() =>
            {
                try
                {
                    IReadOnlyList<ShortcutPassItem> done = ProductShortcuts.Run(
                        plan,
                        ProductShortcuts.DefaultFolders(),
                        Environment.ProcessPath ?? "",
                        ShellShortcut.TargetOf,
                        ProductShortcuts.NotifyShellOfRename);
                    foreach (ShortcutPassItem item in done)
                        Logger.Info($"[Shortcuts] {item.Outcome}: {System.IO.Path.Combine(item.Folder, item.From)} to {item.To}" +
                                    (item.Detail == null ? "" : " (" + item.Detail + ")") + ".");
                    Logger.Info($"[Shortcuts] plan {plan}, {done.Count(i => i.Outcome == ShortcutOutcome.Renamed)} renamed, {done.Count(i => i.Outcome != ShortcutOutcome.Renamed)} left as they were.");
                    // The mark is written only after the pass has ended without an exception, so a
                    // failed pass is tried again on the next answer.
                    db?.SetSetting("Product.ShortcutsDoneFor", desired);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[Shortcuts] the shortcut names could not be checked: {ex.Message}");
                }
                finally { Interlocked.Exchange(ref _shortcutPassRunning, 0); }
            });
        }
        catch (Exception ex) { Logger.Warn("[Shortcuts] " + ex.Message); }
    }

    /// <summary>
    /// The tray wording follows the face. The icon itself is one image for both
    /// products.
    /// </summary>
    private void ApplyProductBranding()
    {
        if (_farmOnly) return;
        try
        {
            if (_trayIcon == null) return;
            _trayIcon.Text = ProductPlanPolicy.TrayText(CurrentFace);
            var menu = _trayIcon.ContextMenuStrip;
            // The first menu item is taken to be the open command, so its text follows the face.
            if (menu != null && menu.Items.Count > 0)
                menu.Items[0].Text = ProductPlanPolicy.TrayOpenText(CurrentFace);
        }
        catch (Exception ex) { Logger.Warn("[Product] tray text: " + ex.Message); }
    }

    /// <summary>
    /// Starts asking for the plan while the shell shows, so a plan that says
    /// FloDrive reaches a PC that is already running: nothing of SydeRio stays
    /// on screen or working after the change. The screen is brought in step
    /// once the window is idle.
    /// </summary>
    private void OnShellShownForProduct()
    {
        if (_farmOnly || _product == null) return;
        // The timer is made once; later shows of the shell only ask for the reconcile.
        if (_productPlanTimer == null)
        {
            _productPlanTimer = new DispatcherTimer { Interval = ProductPlanPolicy.ReadEvery };
            _productPlanTimer.Tick += async (_, _) => await LoadProductPlanAsync();
            _productPlanTimer.Start();
        }
        // ApplicationIdle lets the shell finish drawing before a notice or restart may take over.
        Dispatcher.BeginInvoke(new Action(ReconcileShellWithProduct), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Brings the open window in step with the face. A switch to SydeRio shows
    /// its one-time notice and restarts once the notice is kept as read; a
    /// switch to FloDrive tells the person and restarts.
    /// </summary>
    private void ReconcileShellWithProduct()
    {
        ProductFaceState? state = _product;
        ShellWindow? shell = _shellWindow;
        // A notice that is already up blocks a second one, since MessageBox.Show runs a nested
        // message loop in which timer ticks can call this method again.
        if (state == null || shell == null || _farmOnly || _shuttingDown || _productNoticeShowing) return;
        // A notice still owed is shown even if the window already shows SydeRio, so the one-time
        // notice is never skipped.
        if (state.SwitchNoticeOwed ||
            (shell.FaceShown == ProductFace.FloDrive && state.Face == ProductFace.SydeRio))
        {
            _productNoticeShowing = true;
            try
            {
                MessageBox.Show(
                    "Your company now uses SydeRio. SydeRio books your hours from the files you work on. You can see and change every entry.",
                    "SydeRio", MessageBoxButton.OK, MessageBoxImage.Information);
                // The restart waits for the acknowledgement to be kept. If it cannot be kept, no
                // restart happens, so the notice can be shown again without a restart loop.
                if (state.AcknowledgeSwitch())
                    RestartForProduct("the one-time SydeRio notice was read");
                else
                    Logger.Warn("[Product] the notice answer could not be kept, so it is shown again at the next start and the FloDrive face stays.");
            }
            finally { _productNoticeShowing = false; }
            return;
        }
        if (shell.FaceShown == ProductFace.SydeRio && state.Face == ProductFace.FloDrive)
        {
            _productNoticeShowing = true;
            try
            {
                MessageBox.Show(
                    "Your company now uses FloDrive only. FloDrive does not book hours, so time capture stops now. The app restarts once to finish the change.",
                    "FloDrive", MessageBoxButton.OK, MessageBoxImage.Information);
                RestartForProduct("the plan no longer has timesheets");
            }
            finally { _productNoticeShowing = false; }
        }
    }

    /// <summary>
    /// Restarts for a product change, unless the restart policy says a restart
    /// was already done a moment ago.
    /// </summary>
    private void RestartForProduct(string reason)
    {
        try
        {
            // The last restart time is checked first, so a plan that keeps changing cannot restart
            // the app over and over within the policy window.
            if (!ProductRestartPolicy.MayRestart(_db?.GetSetting(ProductRestartSetting), DateTime.UtcNow))
            {
                Logger.Warn($"[Product] a restart was already done a moment ago, not restarting again ({reason}).");
                return;
            }
            // The time is kept before restarting; if it cannot be kept, the restart still happens
            // and only the loop guard is lost for this time.
            _db?.SetSetting(ProductRestartSetting, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex) { Logger.Warn("[Product] the restart time could not be kept: " + ex.Message); }
        Logger.Info("[Product] restarting because " + reason + ".");
        RestartSyderio();
    }
    /// <summary>
    /// This PC's half of Share external with FloDrive. Null before it is
    /// started, on a farm-only start and when the start failed.
    /// </summary>
    private Syderio.Modules.FloSync.Services.ShareExternalHost? _shareHost;
    internal Syderio.Modules.FloSync.Services.ShareExternalHost? ShareHost => _shareHost;

    private DispatcherTimer? _shareNoticeTimer;

    private void StartShareExternal(string? userName)
    {
        try
        {
            // The host is started at most once per run, and never without a database and a cloud
            // client.
            if (_farmOnly || _db == null || _supabase == null || _shareHost != null) return;

            // The signed-in client and its authenticated requests, refreshing
            // the token when it has run out.
            Syderio.Services.SupabaseClient sb = _supabase;
            var cloud = Syderio.Modules.FloSync.Services.ShareCloudRest.ForDesktop(
                () => sb.CreateAuthenticatedHttp(),
                Syderio.Services.SupabaseClient.SupabaseUrl,
                () => CurrentTenantId,
                () => sb.ForceRefreshTokenAsync());

            // An empty name is the last fallback when neither the sync nor the start-up gave one.
            string fallbackName = userName ?? "";
            var host = new Syderio.Modules.FloSync.Services.ShareExternalHost(
                cloud,
                new Syderio.Modules.FloSync.Services.SyderioShareTokenStore(_db),
                new Syderio.Modules.FloSync.Services.SyderioShareNoticeMark(_db),
                () => ShareActorNow(fallbackName),
                () => Syderio.Modules.FloSync.Services.ShareExternalHost.CompanyFoldersOf(_floSync),
                Syderio.Modules.FloSync.Services.ShareExternalHost.PersonalStorageOfThisPc,
                path => Dispatcher.BeginInvoke(new Action(() => OpenShareCard(path))),
                notice => Dispatcher.BeginInvoke(new Action(() => QueueShareNotice(notice))),
                wanted => Syderio.Modules.FloSync.Services.ShareExplorerEntry.Apply(
                    wanted, Environment.ProcessPath, Syderio.Modules.FloSync.Services.CompanyDrive.Current.Letter),
                Syderio.Helpers.Logger.Info,
                thisPcName: () => _floSync?.ThisPcName());
            // The field is set before Start, so OpenShareCard can find the host as soon as the
            // host calls back.
            _shareHost = host;

            // The views reach the host through FloSyncViewHost.
            Syderio.Modules.FloSync.Views.FloSyncViewHost.Share = () => host;
            Syderio.Modules.FloSync.Views.FloSyncViewHost.MayShareNow = () => host.MayShareNow;
            host.Start();

            // The host is disposed when the Windows session ends.
            SessionEnding += (_, _) => { try { _shareHost?.Dispose(); } catch { } };
            Syderio.Helpers.Logger.Info("[Share] Share external with FloDrive is wired on this PC.");
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[Share] start-up failed: " + ex.Message);
        }
    }

    /// <summary>Who this PC is, right now: the signed-in account, the company,
    /// the person's name, the owner and admin flags and the machine name.</summary>
    private Syderio.Modules.FloSync.Services.ShareActor ShareActorNow(string fallbackName)
    {
        Syderio.Services.SupabaseClient? sb = _supabase;
        bool signedIn = sb?.IsSignedIn ?? false;
        Guid? userId = null;
        string? raw = sb?.CurrentUser?.Id;
        // An account id that does not parse as a GUID leaves the user id null and does not fail.
        if (Guid.TryParse(raw, out Guid g)) userId = g;
        string name = !string.IsNullOrWhiteSpace(_sync?.UserName) ? _sync!.UserName!
                                                                   : fallbackName;

        return new Syderio.Modules.FloSync.Services.ShareActor(
            SignedIn: signedIn,
            TenantId: CurrentTenantId,
            UserId: userId,
            Name: name,
            IsOwner: IsTenantOwner,
            IsAdmin: _sync?.IsAdmin ?? false,
            Machine: Environment.MachineName);
    }

    internal void OpenShareCard(string path)
    {
        var host = _shareHost;
        if (host == null || _shuttingDown) return;
        try
        {
            // The shell is used as owner only when it is visible and not minimised, so the card is
            // not hidden behind a window that cannot be seen.
            System.Windows.Window? owner =
                _shellWindow != null && _shellWindow.IsVisible &&
                    _shellWindow.WindowState != System.Windows.WindowState.Minimized
                        ? _shellWindow : null;
            Syderio.Modules.FloSync.Views.ShareExternalWindow.Open(host, path, owner);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[Share] the share card could not open: " + ex.Message);
        }
    }

    private void QueueShareNotice(Syderio.Modules.FloSync.Services.ShareNotice notice)
    {
        _shareNoticeQueue.Enqueue(notice);
        // The timer is created on first use and is then reused for every later notice.
        if (_shareNoticeTimer == null)
        {
            _shareNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            _shareNoticeTimer.Tick += (_, _) => ShowNextShareNotice();
        }
        // A notice that comes while one is up waits in line; each notice
        // stands for 7 seconds.
        if (!_shareNoticeTimer.IsEnabled)
        {
            ShowNextShareNotice();
            _shareNoticeTimer.Start();
        }
    }
}
