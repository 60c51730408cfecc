/*
 * Runs the main application window: a sidebar of module buttons, a settings menu, and one
 * ContentArea that shows a single module view at a time. The constructor decides once which
 * buttons and menu items are visible, from the product face, farm-only mode, roles, enabled
 * modules and sign-in state; the join watcher can later re-run the settings-menu gating. Each
 * module view is built on its first switch and kept in a field. The Activate methods swap that
 * view into ContentArea, set the capture label and mark the sidebar button active. The Time module
 * is a separate hidden window whose content is lifted into ContentArea, and many settings items
 * are routed through it. Clicking X only hides the window; ForceClose is the path that closes it
 * and releases the planner sync and the Time window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Services;
using Syderio.Modules.AiAssistant.Views;
using Syderio.Modules.Diary.Services;
using Syderio.Modules.Diary.Views;
using Syderio.Modules.EmailArchive.Views;
using Syderio.Modules.FarmGent.Services;
using Syderio.Modules.FarmGent.Views;
using Syderio.Modules.Personnel.Views;
using Syderio.Modules.Planner.Services;
using Syderio.Modules.Planner.Views;
using Syderio.Modules.FloDrive.Views;
using Syderio.Modules.FloSync.Views;
using Syderio.Modules.Tally.Views;
using Syderio.Modules.TimeTracker.Views;

namespace Syderio.Shell
{
    public partial class ShellWindow : Window
    {
        /// <summary>
        /// Local datastore passed in by the caller. It holds this PC's own settings, such as the
        /// landing note, the FloBooks address, the saved refresh token and the first name, and it
        /// is handed on to dialogs and to the Planner view.
        /// </summary>
        private readonly SyderioDatabase _db;
        /// <summary>
        /// Sync passed in by the caller. Its role flags (manager, project manager, owner, admin,
        /// sensitive access) drive the menu gating, and its user name labels several windows; every
        /// read is null-conditional, so a missing value counts as no role.
        /// </summary>
        private readonly TimesheetSync _sync;
        /// <summary>
        /// Null when sign-in failed at start. ActivatePlanner, OpenAlternatingLanding and
        /// OpenScreenFromFlo all check it before Tasks is shown, and it is disposed when the window
        /// closes.
        /// </summary>
        private readonly PlannerSync _plannerSync;
        /// <summary>
        /// Cloud client. When it is null or signed out, cloud-only buttons stay hidden and the
        /// account-related menu items show a sign-in prompt instead of opening their window.
        /// </summary>
        private readonly SupabaseClient? _supabase;
        /// <summary>
        /// The Diary needs both this and the write service, plus the cloud client. If any one of
        /// them is null, ActivateDiary shows a sign-in message and stays on the current screen.
        /// </summary>
        private readonly DiaryReadService? _diaryRead;
        private readonly DiaryWriteService? _diaryWrite;
        /// <summary>
        /// Outside farm-only mode ActivateFarmGent uses only this field. In farm-only mode it falls
        /// back to the App's FarmGent service when this field is null.
        /// </summary>
        private readonly FarmGentService? _farmGent;
        /// <summary>
        /// Built once, on the first successful ActivateFarmGent, and reused after that; it is also
        /// queried for unsaved changes before the window closes.
        /// </summary>
        private FarmGentView? _farmGentView;
        /// <summary>
        /// Fixed for the life of the window. When true, the sidebar is reduced to FarmGent and none
        /// of the role, entitlement or unpinned gating runs.
        /// </summary>
        private readonly bool _farmOnly;
        /// <summary>
        /// The waiting state ShowFarmOnlyState last drew, or Ready once the FarmGent view has been
        /// shown. It is compared on each call so the same waiting panel is not rebuilt.
        /// </summary>
        private FarmOnlyConnectState? _farmOnlyShown;
        /// <summary>
        /// Read once in the constructor from the running App and never changed afterwards.
        /// </summary>
        private readonly ProductFace _faceShown;

        /// <summary>
        /// Exposes the face chosen at construction to code outside the window.
        /// </summary>
        public ProductFace FaceShown => _faceShown;
        /// <summary>
        /// Farm-only wins over the face, so a farm-only window is never treated as FloDrive. Many
        /// handlers return early when this is true, because EnsureTimesheetView throws for this
        /// face.
        /// </summary>
        private bool IsFloDriveFace => !_farmOnly && _faceShown == ProductFace.FloDrive;

        // Flo AI, Time Slivers and Diary stay off the sidebar until each
        // module is unpinned after testing. The landing page is always Time.
        private static readonly bool FloAiUnpinned = true;
        /// <summary>
        /// When a flag here is true, ApplyUnpinnedModules collapses that module's button.
        /// DiaryUnpinned also makes OpenScreenFromFlo refuse the diary screen before any other
        /// check.
        /// </summary>
        private static readonly bool SliversUnpinned = true;
        private static readonly bool DiaryUnpinned = true;
        /// <summary>
        /// True sends the Loaded handler straight to ActivateTimesheet. OpenAlternatingLanding and
        /// the stored landing setting are then not used at startup.
        /// </summary>
        private static readonly bool AlwaysLandOnTime = true;

        // Timesheet module — created on demand, embedded on button click
        private Syderio.Modules.TimeTracker.Views.MainWindow? _timesheetView;
        /// <summary>
        /// Created in the Loaded handler only for shells that are neither farm-only nor FloDrive.
        /// It fires once an hour.
        /// </summary>
        private DispatcherTimer? _pendingProjectsTimer;
        /// <summary>
        /// The Time window's root element after it has been detached. This is what ContentArea
        /// shows for Time; it is null if the Time window had no UIElement content.
        /// </summary>
        private UIElement? _timesheetContent;

        // Planner module — created on first switch
        private PlannerView? _plannerView;

        // FloSync module — created on first switch
        private FloSyncView? _floSyncView;

        // Tally module - quick timer to tally sliver fragments
        private TallyView? _tallyView;

        // Diary module - created on first switch
        private ContentControl? _diaryHost;

        // Invoice module - created on first switch
        private Syderio.Modules.Invoice.Views.InvoiceView? _invoiceView;

        // AI Assistant - created on first switch
        private AssistantView? _assistantView;


        // Which landing this PC showed last, so the landings can take turns.
        // A single note in this PC's own settings. Never synced, so
        // another PC opening the shared company datastore cannot change it.
        internal const string LastLandingSettingKey = "Shell.LastLanding";


        // FloBooks ledger module - created on first switch
        private Syderio.Modules.FloBooks.Views.FloBooksView? _floBooksView;

        /// <summary>
        /// Stores the services, fixes the face and farm-only mode, then sets up the badge, sidebar
        /// visibility, drag-and-drop, company name and logo. The first screen is not chosen here
        /// but in the Loaded handler registered at the end.
        /// </summary>
        public ShellWindow(SyderioDatabase db, TimesheetSync sync, PlannerSync plannerSync, SupabaseClient? supabase = null, DiaryReadService? diaryRead = null, DiaryWriteService? diaryWrite = null, FarmGentService? farmGent = null, bool farmOnly = false)
        {
            // Must run first: it creates every named element (buttons, menus, ContentArea) that
            // the lines below touch.
            InitializeComponent();
            _db = db;
            // Made visible for every shell here. ApplyModuleEntitlement or ApplyFarmOnlySidebar
            // may collapse it again a few lines later.
            BtnModuleFloSync.Visibility = Visibility.Visible;
            _sync = sync;
            _plannerSync = plannerSync;
            _supabase = supabase;
            _diaryRead = diaryRead;
            _diaryWrite = diaryWrite;
            _farmGent = farmGent;
            _farmOnly = farmOnly;
            // The face comes from the running App, with SydeRio when no App is found. It is fixed
            // for the life of this window.
            _faceShown = (System.Windows.Application.Current as App)?.CurrentFace ?? ProductFace.SydeRio;

            // Show first name initial in the user badge
            var firstName = TimesheetDbForView.GetSetting("FirstName") ?? "";
            // An empty or missing name leaves the badge initial as it was. Otherwise the first
            // character is upper-cased, so a name starting with "r" shows "R".
            if (firstName.Length > 0)
                TxtUserInitial.Text = firstName[0].ToString().ToUpper();

            // Cloud peek 017i: keep the sign-in email in this PC's settings
            var shellUser = _supabase?.CurrentUser;
            var cloudEmail = shellUser?.Email;
            // Only a value containing '@' is stored. A missing or malformed cloud email never
            // overwrites the email already saved on this PC.
            if (cloudEmail != null && cloudEmail.Contains('@'))
                TimesheetDbForView.SetSetting("Email", cloudEmail);

            if (_farmOnly)
            {
                // Collapses every module button except FarmGent. Because of the branch, no role,
                // entitlement or signed-out gating runs for farm-only shells.
                ApplyFarmOnlySidebar();
            }
            else
            {
                // Order matters, because each step may overwrite visibility set by an earlier one.
                // For example, entitlement can show the Assistant button, signed-out gating then
                // hides it, and ApplyUnpinnedModules runs last so its collapses always stand. The
                // FloDrive face goes after all of these, renaming the FloSync button and trimming
                // the settings menu.
                ApplySettingsMenuRoleGating();
                ApplyModuleEntitlement();
                ApplySignedOutModuleGating();
                ApplyUnpinnedModules();
                // Only normal shells get the join-request strip and its watcher subscriptions;
                // farm-only shells skip it.
                InitJoinBanner();
                if (IsFloDriveFace)
                    ApplyFloDriveFace();
            }
            ((HeaderedItemsControl)MnuFloDrive).Header = "FloDrive";

            // Drop a file anywhere on the shell while the Flo AI screen is showing.
            AddHandler(DragDrop.PreviewDragEnterEvent, new DragEventHandler(Shell_FileDragEnter), true);
            // All four handlers are registered with handledEventsToo set to true, so the shell
            // sees the preview drag events even after a child has marked them handled. Each
            // handler still ignores the event unless Flo AI is showing and the data is a file
            // list.
            AddHandler(DragDrop.PreviewDragOverEvent, new DragEventHandler(Shell_FileDragOver), true);
            AddHandler(DragDrop.PreviewDragLeaveEvent, new DragEventHandler(Shell_FileDragLeave), true);
            AddHandler(DragDrop.PreviewDropEvent, new DragEventHandler(Shell_FileDrop), true);

            // Put the company name under the logo - the farm in a FarmGent
            // company, the business name everywhere else (cloud-peek 017)
            var firstCompanyName = _farmOnly
                ? (System.Windows.Application.Current as App)?.FarmMembership?.FarmName
                : (System.Windows.Application.Current as App)?.CompanyName;
            // A null or blank name leaves the label hidden. Farm-only shells show the farm name
            // from the membership; other shells show the company name.
            if (!string.IsNullOrWhiteSpace(firstCompanyName))
            {
                TxtCompanyName.Text = firstCompanyName;
                TxtCompanyName.Visibility = Visibility.Visible;
            }

            // The logo under "Syderio" is the company's own, shown in every
            // shell that is not farm-only (cloud-peek 018).
            if (!_farmOnly)
            {
                // Shows the logo now and again each time the logo cache raises Changed.
                ShowCompanyLogo();
                Services.OwnerSetup.CompanyLogoCache.Changed += OnCompanyLogoChanged;
                // Changed is a static event, so it would keep this window referenced after it
                // closes. Removing the handler on Closed ends that reference.
                Closed += (_, _) => Services.OwnerSetup.CompanyLogoCache.Changed -= OnCompanyLogoChanged;
            }

            Loaded += (s, e) =>
            {
                // Sets the badge colour, tooltip and the sign-in/out menu text from the current
                // cloud state before any screen is chosen.
                UpdateSignInIndicators();
                if (_farmOnly)
                {
                    // Farm-only shells go to FarmGent when it is ready, or to a waiting panel
                    // otherwise. The timer and startup jobs below are not set up for them.
                    ShowFarmOnlyHome();
                }
                else
                {
                    if (IsFloDriveFace)
                    {
                        // The FloDrive face lands on FloSync and returns. No Time view, startup
                        // maintenance or hourly project check is set up, since EnsureTimesheetView
                        // throws for this face.
                        BtnModuleFloSync_Click(this, new RoutedEventArgs());
                        return;
                    }
                    // Create the timesheet view immediately so sync runs in background
                    try
                    {
                        // Built before the landing is chosen so its sync starts. A failure here is
                        // swallowed, and ActivateTimesheet below calls EnsureTimesheetView again.
                        EnsureTimesheetView();
                    }
                    catch { /* non-fatal */ }
                    if (AlwaysLandOnTime)
                        ActivateTimesheet();
                    else
                        OpenAlternatingLanding();

                    // Both jobs are queued at ApplicationIdle, which runs after pending input and
                    // rendering, so the first screen appears before the check and the maintenance
                    // start.
                    Dispatcher.BeginInvoke(new Action(RunPendingProjectsCheckSafe),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Returns the same instance created above, or builds it now if that
                            // earlier attempt failed. Any exception is logged as a warning and
                            // startup continues.
                            var mainWindow = EnsureTimesheetView();
                            mainWindow.RunStartupMaintenance();
                        }
                        catch (Exception ex)
                        {
                            Syderio.Helpers.Logger.Warn($"Timesheet startup maintenance failed: {ex.Message}");
                        }
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                    // Each hourly tick goes through RunPendingProjectsCheckSafe, so a failing
                    // check is logged and the timer keeps running.
                    _pendingProjectsTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
                    _pendingProjectsTimer.Tick += (_, _) => RunPendingProjectsCheckSafe();
                    _pendingProjectsTimer.Start();
                }
            };
        }

        /// <summary>
        /// Prefers the App's session timesheet database and falls back to the one passed to the
        /// constructor when there is no App or it has none.
        /// </summary>
        private SyderioDatabase TimesheetDbForView =>
            (System.Windows.Application.Current as App)?.TimesheetDb ?? _db;

        /// <summary>
        /// Same fallback as TimesheetDbForView, applied to the App's session sync.
        /// </summary>
        private TimesheetSync TimesheetSyncForView =>
            (System.Windows.Application.Current as App)?.SessionTimesheetSync ?? _sync;

        /// <summary>
        /// Creates the Time window at most once and returns it. Every later call returns the same
        /// instance; it throws on the FloDrive face, so callers either check IsFloDriveFace first
        /// or catch the exception.
        /// </summary>
        private MainWindow EnsureTimesheetView()
        {
            if (IsFloDriveFace)
                throw new InvalidOperationException("The Time view is not part of the FloDrive face.");

            if (_timesheetView == null)
            {
                _timesheetView = new MainWindow(TimesheetDbForView, TimesheetSyncForView);
                // Creates the window's native handle without showing it, so the Time window exists
                // as a real window while only its content is displayed in the shell.
                new System.Windows.Interop.WindowInteropHelper(_timesheetView).EnsureHandle();

                // Move its content into a tab (if it has one) so it isn't shown as a separate window
                _timesheetContent = _timesheetView.Content as UIElement;
                // Setting Content to null detaches the element from the hidden window, because a
                // WPF element can have only one logical parent; ContentArea can then host it. If
                // the content is not a UIElement, _timesheetContent stays null and
                // ActivateTimesheet shows the Time window on its own.
                if (_timesheetContent != null)
                    _timesheetView.Content = null;
            }

            return _timesheetView;
        }

        /// <summary>
        /// The comparison is trimmed and ignores case. So " Planner " gives "time", while null, ""
        /// or "time" all give "planner".
        /// </summary>
        internal static string NextLanding(string? lastLanding) =>
            string.Equals((lastLanding ?? "").Trim(), "planner", StringComparison.OrdinalIgnoreCase)
                ? "time"
                : "planner";

        /// <summary>
        /// Alternates the startup screen between Tasks and Time and records which one was shown. It
        /// is only reached when AlwaysLandOnTime is false.
        /// </summary>
        private void OpenAlternatingLanding()
        {
            string last;
            // Despite its name, last holds the landing to open now. If reading the setting fails,
            // Time is used.
            try { last = NextLanding(_db.GetSetting(LastLandingSettingKey)); }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"[Shell] landing setting read: {ex.Message}");
                last = "time";
            }

            // If this PC has no PlannerSync (sign-in failed at start), Tasks
            // is a dead end, so Timesheet is the only sensible landing.
            var plannerOpen = _plannerSync is not null
                && BtnModulePlanner.Visibility == Visibility.Visible;

            // Tasks opens only when it is due and both a planner sync and a visible Planner button
            // exist. In every other case Time is shown.
            if (last == "planner" && plannerOpen)
                ActivatePlanner();
            else
            {
                ActivateTimesheet();
                // Records "time" whenever Time was shown, even if Tasks was due, so the next start
                // tries Tasks again.
                last = "time";
            }

            // A failed write is only logged. The next start then alternates from whatever value is
            // still stored.
            try { _db.SetSetting(LastLandingSettingKey, last); }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[Shell] landing setting write: {ex.Message}"); }
        }

        /// <summary>
        /// Wraps the project check so that any exception, including EnsureTimesheetView's throw on
        /// the FloDrive face, is logged and never reaches the timer or the dispatcher.
        /// </summary>
        private void RunPendingProjectsCheckSafe()
        {
            try   { EnsureTimesheetView().RunPendingProjectsCheck(); }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[Shell] pending-projects check: {ex.Message}"); }
        }

        /// <summary>
        /// Writes a static label on App naming the screen now shown. Each Activate method calls it
        /// with its own "[Syderio] ..." text.
        /// </summary>
        private static void SetCapture(string activity)
        {
            App.CurrentSyderioActivity = activity;
        }

        private void ActivateTimesheet()
        {
            EnsureTimesheetView();   // Create on demand, sync starts in background
            // Embeds the detached content when there is some; otherwise the Time window is shown
            // as a separate window.
            if (_timesheetContent != null)
                ContentArea.Content = _timesheetContent;
            else
                _timesheetView?.Show();
            SetCapture("[Syderio] Time Tracker");
            
            SetActiveButton(BtnModuleTimesheet);
        }

        private void ApplySettingsMenuRoleGating()
        {
            // Local helper: true maps to Visible, false to Collapsed (removed from layout).
            static Visibility Vis(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

            var isManager = _sync?.IsManager ?? false;
            var isProjectManager = _sync?.IsProjectManager ?? false;
            var app = System.Windows.Application.Current as App;
            // Owner status comes from either the App tenant flag or the sync's owner flag; either
            // one is enough.
            var isOwner = app?.IsTenantOwner == true || (_sync?.IsOwner ?? false);
            var canPermissions = isOwner || app?.CanManagePermissions == true;
            var canSensitive = isOwner || app?.CanAccessSensitive == true || (_sync?.CanAccessSensitive ?? false);

            var canProjects = isManager || isProjectManager;
            var canAssignments = isManager || isProjectManager;
            // Personnel shows for managers, for anyone who can manage permissions, and for anyone
            // with sensitive access. Owners get it through the last two.
            var canPersonnel = isManager || canPermissions || canSensitive;

            MnuProjects.Visibility = Vis(canProjects);
            MnuAssignments.Visibility = Vis(canAssignments);
            MnuPersonnel.Visibility = Vis(canPersonnel);
            MnuPermissions.Visibility = Vis(canPermissions);
            // The separator is shown only when at least one of the four items above it is visible.
            MnuSepManage.Visibility = Vis(canProjects || canAssignments || canPersonnel || canPermissions);

            // Admin section - backup is for owners and managers
            var canAi = isOwner || isManager;
            MnuSensitive.Visibility = Vis(canSensitive);
            MnuCompanySettings.Visibility = Vis(isOwner);
            MnuFloDrive.Visibility = Vis(true);
            // Invite shows for owners, sync admins, or when the join watcher reports a manager. A
            // null watcher counts as no.
            MnuInviteStaff.Visibility = Vis(isOwner || (_sync?.IsAdmin ?? false) || Services.CompanyJoin.CompanyJoinStartup.Watcher?.IsManager == true);
            MnuBackup.Visibility = Vis(canAi);
            MnuSepAdmin.Visibility = Vis(true);
            // My Profile needs a signed-in cloud client and is never shown in farm-only or
            // FloDrive shells.
            MnuMyProfile.Visibility = Vis((_supabase?.IsSignedIn ?? false) && !_farmOnly && !IsFloDriveFace);
            // Re-applied here because this method runs again whenever the join watcher changes.
            // Without it, a FloDrive shell would get back menu items that the filter had
            // collapsed.
            if (IsFloDriveFace)
                ApplyFloDriveSettingsFilter();
        }
        private void ApplyModuleEntitlement()
        {
            static Visibility Vis(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

            var app = System.Windows.Application.Current as App;
            // The FarmGent button is allowed only when the App has a farm membership and this
            // shell has a FarmGent service.
            var showFarmGent = app?.FarmMembership != null && _farmGent != null;
            // The policy returns one visibility flag per module button, worked out from the face,
            // the App's enabled modules and FarmGent availability.
            var map = ShellMenuPolicy.Modules(_faceShown, app?.EnabledModules, showFarmGent, true);
            BtnModuleFarmGent.Visibility = Vis(map.FarmGent);
            BtnModuleFloSync.Visibility = Vis(map.FloSync);
            BtnModuleAssistant.Visibility = Vis(map.Assistant);
            BtnModuleTimesheet.Visibility = Vis(map.Timesheet);
            BtnModulePlanner.Visibility = Vis(map.Planner);
            BtnModuleDiary.Visibility = Vis(map.Diary);
            BtnModuleInvoice.Visibility = Vis(map.Invoice);
            MnuEmailStatus.Visibility = Vis(map.EmailBackupItem);
        }
        /// <summary>
        /// Rebrands a normal shell for the FloDrive face: title, sidebar name, and FloSync shown as
        /// FloDrive, with Tally and the Assistant separator hidden.
        /// </summary>
        private void ApplyFloDriveFace()
        {
            Title = ProductPlanPolicy.WindowTitle(_faceShown, App.AppVersionDisplay);
            TxtBrandName.Text = ProductPlanPolicy.SidebarName(_faceShown);
            BtnModuleTally.Visibility = Visibility.Collapsed;
            SepAboveAssistant.Visibility = Visibility.Collapsed;
            // Clears the Time button's Tag, so it is not marked as the active module in a face
            // that never shows Time.
            BtnModuleTimesheet.Tag = null;
            BtnModuleFloSync.ToolTip = "FloDrive";
            TxtModuleFloSync.Text = "FloDrive";
            try
            {
                // If the pack resource fails to load, the warning is logged and the button keeps
                // whatever image it had.
                ImgModuleFloSync.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/FloDrive-Mark-128.png", UriKind.Absolute));
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"[Shell] FloDrive menu icon: {ex.Message}");
            }
            ApplyFloDriveSettingsFilter();
        }

        /// <summary>
        /// Goes through each settings item and collapses those the policy rejects for this face; it
        /// never makes anything visible. Both separators are always collapsed in this face.
        /// </summary>
        private void ApplyFloDriveSettingsFilter()
        {
            foreach (var (tag, menu) in new (string Tag, UIElement Item)[]
            {
                ("Preferences",   MnuPreferences),
                ("Reports",       MnuReports),
                ("AiUsage",       MnuAiUsage),
                ("AiEngine",      MnuAiEngine),
                ("ConnectM365",   MnuConnectM365),
                ("EmailBackup",   MnuEmailStatus),
                ("Projects",      MnuProjects),
                ("Assignments",   MnuAssignments),
                ("Personnel",     MnuPersonnel),
                ("Permissions",   MnuPermissions),
                ("Sensitive",     MnuSensitive),
                ("Backup",        MnuBackup),
            })
            {
                if (!ShellMenuPolicy.SettingsItemAllowed(_faceShown, tag))
                    menu.Visibility = Visibility.Collapsed;
            }
            MnuSepManage.Visibility = Visibility.Collapsed;
            MnuSepAdmin.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Must run after ApplyModuleEntitlement, because it overrides what the entitlement showed.
        /// </summary>
        private void ApplySignedOutModuleGating()
        {
            // Items that need a cloud account stay hidden until someone is
            // signed in. The settings half of that list is handled by
            // ApplySettingsMenuRoleGating.

            BtnModuleFloBooks.Visibility = (_supabase?.IsSignedIn ?? false) && !IsFloDriveFace
                ? Visibility.Visible : Visibility.Collapsed;

            // Signed in: Assistant and FarmGent keep whatever entitlement set. Signed out: both
            // are collapsed regardless.
            if (_supabase?.IsSignedIn ?? false)
                return;

            BtnModuleAssistant.Visibility = Visibility.Collapsed;
            BtnModuleFarmGent.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Flo AI, Time Slivers and Diary stay off the sidebar until they
        /// are unpinned.
        /// Called last, so it beats the role and edition rules above.
        /// </summary>
        private void ApplyUnpinnedModules()
        {
            // Flo AI is also hidden whenever the policy marks Flo chat as retired, whatever this
            // flag says.
            if (FloAiUnpinned || ShellMenuPolicy.FloChatRetired)
            {
                BtnModuleAssistant.Visibility = Visibility.Collapsed;
                SepAboveAssistant.Visibility = Visibility.Collapsed;
            }

            if (SliversUnpinned)
                BtnModuleTally.Visibility = Visibility.Collapsed;

            if (DiaryUnpinned)
                BtnModuleDiary.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Opens the settings context menu beside the button instead of below it.
        /// </summary>
        private void BtnSettingsMenu_Click(object sender, System.Windows.RoutedEventArgs e)
            => OpenButtonMenu(BtnSettingsMenu);

        /// <summary>
        /// Returns on the FloDrive face, since EnsureTimesheetView throws there. The other
        /// Time-backed items below follow the same pattern.
        /// </summary>
        private void MnuPreferences_Click(object sender, RoutedEventArgs e)
        {
            if (IsFloDriveFace)
                return;
            EnsureTimesheetView().OpenSettings();
        }

        private void MnuReports_Click(object sender, RoutedEventArgs e)
        {
            if (IsFloDriveFace)
                return;
            EnsureTimesheetView().OpenReports();
        }

        /// <summary>
        /// The usage dialog gets sensitive access for tenant owners and for accounts with the
        /// sensitive flag on the App. The sync's flags are not consulted here.
        /// </summary>
        private void MnuAiUsage_Click(object sender, RoutedEventArgs e)
        {
            var app = System.Windows.Application.Current as App;
            var sensitive = app?.IsTenantOwner == true || (app?.CanAccessSensitive ?? false);
            new Modules.AiAssistant.Views.UsageDialog(sensitive) { Owner = this }.ShowDialog();
        }

        private void MnuAiEngine_Click(object sender, RoutedEventArgs e)
            => new Modules.AiAssistant.Views.AiProviderDialog { Owner = this }.ShowDialog();

        /// <summary>
        /// Skips silently when there is no datastore to give the dialog.
        /// </summary>
        private void MnuConnectM365_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null) return;
            new Modules.AiAssistant.Views.ConnectM365Dialog(_db) { Owner = this }.ShowDialog();
        }

        private void MnuEmailStatus_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null)
                return;

            var dialog = new EmailLinksOverviewWindow(_db)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void MnuProjects_Click(object sender, RoutedEventArgs e)
        {
            if (IsFloDriveFace)
                return;
            EnsureTimesheetView().OpenProjects();
        }

        private void MnuAssignments_Click(object sender, RoutedEventArgs e)
        {
            if (IsFloDriveFace)
                return;
            EnsureTimesheetView().OpenAssignments();
        }

        /// <summary>
        /// Tries the stand-alone Personnel window first. If building or showing it throws, the
        /// error is logged and the Time window's personnel screen opens instead, except on
        /// FloDrive, where nothing more happens.
        /// </summary>
        private void MnuPersonnel_Click(object sender, RoutedEventArgs e)
        {
            // 017n: Personnel opens its own window now, no Timesheet needed,
            // so the same item works on FloDrive too.
            try
            {
                new PersonnelWindow(_supabase, _sync?.UserName ?? "") { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"[Shell] MnuPersonnel: {ex.Message}");
                // Last resort: the time tracker's old personnel window
                if (!IsFloDriveFace)
                    EnsureTimesheetView().OpenPersonnel();
            }
        }

        /// <summary>
        /// Needs a non-null, signed-in client; otherwise an information box explains why and
        /// nothing opens.
        /// </summary>
        private void MnuPermissions_Click(object sender, RoutedEventArgs e)
        {
            if (_supabase == null || !_supabase.IsSignedIn)
            {
                System.Windows.MessageBox.Show(
                    "Please sign in to manage permissions.",
                    "Permissions", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            new PermissionsWindow(_supabase)
            {
                Owner = this
            }.ShowDialog();
        }

        private void MnuBackup_Click(object sender, RoutedEventArgs e)
        {
            if (IsFloDriveFace)
                return;
            EnsureTimesheetView().OpenBackup();
        }

        /// <summary>
        /// The same menu item both signs in and signs out; UpdateSignInIndicators switches its
        /// header. When signed out it hands sign-in to the App and returns.
        /// </summary>
        private async void MnuSignOut_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCloudSignedIn)
            {
                if (System.Windows.Application.Current is App app)
                    await app.SignInFromShellAsync(this);
                return;
            }

            SignOutFromShell();
        }

        /// <summary>
        /// FloDrive signs out through the App, which restarts; the task is started and not awaited.
        /// Other faces sign out through the Time window.
        /// </summary>
        private void SignOutFromShell()
        {
            if (IsFloDriveFace)
            {
                if (System.Windows.Application.Current is App floApp)
                    _ = floApp.SignOutAndRestartAsync();
                return;
            }
            EnsureTimesheetView().SignOut();
        }

        /// <summary>
        /// Uses this shell's client and falls back to the App's client when the field is null; no
        /// client at all counts as signed out.
        /// </summary>
        private bool IsCloudSignedIn
        {
            get
            {
                var cloud = _supabase ?? (System.Windows.Application.Current as App)?.Supabase;
                return cloud?.IsSignedIn == true;
            }
        }

        /// <summary>
        /// Badge colour, tooltip and menu text all follow the one IsCloudSignedIn value, so the
        /// three always agree when this runs.
        /// </summary>
        private void UpdateSignInIndicators()
        {
            var signedIn = IsCloudSignedIn;

            UserBadge.Background = signedIn
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6B, 0x72, 0x80));

            UserBadge.ToolTip = signedIn
                ? "Your account"
                : "Not signed in. Click to sign in.";

            MnuSignOut.Header = signedIn ? "↪ Sign out" : "↪ Sign in";
        }
        /// <summary>
        /// Needs only that a cloud client exists, signed in or not. The two trailing constructor
        /// arguments are passed as null.
        /// </summary>
        private void MnuSensitive_Click(object sender, RoutedEventArgs e)
        {
            if (_supabase == null)
            {
                System.Windows.MessageBox.Show(
                    "Please sign in to open the Sensitive area.",
                    "Sensitive", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            new SensitiveWindow(_supabase, _sync?.UserName ?? "", null, null)
            {
                Owner = this
            }.ShowDialog();
        }

        /// <summary>
        /// Needs a non-null, signed-in client, like Permissions and My Profile.
        /// </summary>
        private void MnuCompanySettings_Click(object sender, RoutedEventArgs e)
        {
            if (_supabase == null || !_supabase.IsSignedIn)
            {
                System.Windows.MessageBox.Show(
                    "Please sign in to open Company settings.",
                    "Company settings", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            new Syderio.Views.CompanySettingsWindow(_supabase)
            {
                Owner = this
            }.ShowDialog();
        }

        /// <summary>
        /// Opens the simple FloDrive window with the local datastore, the App's FloSync service
        /// (null when there is no App) and a tenant flag from TenantContext.
        /// </summary>
        private void MnuFloDrive_Click(object sender, RoutedEventArgs e)
        {
            var app = System.Windows.Application.Current as App;
            new Syderio.Modules.FloDrive.Views.FloDriveSimpleWindow(
                    _db,
                    app?.FloSync,
                    Syderio.Services.TenantContext.IsPrilebexCompany)
            {
                Owner = this
            }.ShowDialog();
        }

        /// <summary>
        /// Lets Flo AI open a screen by key and returns a sentence describing what happened. Role
        /// checks repeat the settings-menu gating, so Flo cannot open what the menus hide.
        /// </summary>
        public string OpenScreenFromFlo(string screen)
        {
            // Called from another thread, it runs itself synchronously on the UI thread and
            // returns that result, so every check below reads controls on their own thread.
            if (!Dispatcher.CheckAccess())
                return Dispatcher.Invoke(() => OpenScreenFromFlo(screen));

            // Keys are trimmed and lower-cased, so " Reports " matches "reports". A null screen
            // becomes an empty key and falls through to the unknown-screen reply.
            var key = (screen ?? "").Trim().ToLowerInvariant();

            // FloDrive builds hide Tasks, Diary and the others from the
            // sidebar, but Flo must not be able to walk around them.
            if (IsFloDriveFace)
                return "That screen is not part of FloDrive; I did not open it.";

            var app = System.Windows.Application.Current as App;
            var isOwner = app?.IsTenantOwner == true || (_sync?.IsOwner ?? false);
            var isManager = _sync?.IsManager ?? false;
            var isProjectManager = _sync?.IsProjectManager ?? false;
            var canPermissions = isOwner || app?.CanManagePermissions == true;
            var canSensitive = isOwner || app?.CanAccessSensitive == true || (_sync?.CanAccessSensitive ?? false);

            // The action is queued with BeginInvoke, so the reply string returns before the screen
            // opens. The window is also shown, restored if minimised, and activated first.
            void Do(Action action) => Dispatcher.BeginInvoke(new Action(() =>
            {
                Show();
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
                action();
            }));

            switch (key)
            {
                case "reports":
                    Do(() => EnsureTimesheetView().OpenReports());
                    return "Opening Reports.";

                case "projects":
                    if (!isManager && !isProjectManager)
                        return "Projects is available only to managers and project managers; I did not open it.";
                    Do(() => EnsureTimesheetView().OpenProjects());
                    return "Opening Projects.";

                case "assignments":
                    if (!isManager && !isProjectManager)
                        return "Assignments is available only to managers and project managers; I did not open it.";
                    Do(() => EnsureTimesheetView().OpenAssignments());
                    return "Opening Assignments.";

                case "personnel":
                    if (!isManager && !canPermissions && !canSensitive)
                        return "Personnel is not available for this account; I did not open it.";
                    Do(() => MnuPersonnel_Click(this, new RoutedEventArgs()));
                    return "Opening Personnel.";

                // Checks the Planner button's visibility before the sync, so a company without
                // Tasks gets the "not enabled" reply even on a PC where the sync is missing.
                case "planner":
                    if (BtnModulePlanner.Visibility != Visibility.Visible)
                        return "Tasks is not enabled for this company; I did not open it.";
                    if (_plannerSync == null)
                        return "Tasks is not ready on this PC; I did not open it.";
                    Do(() => ActivatePlanner());
                    return "Opening Tasks.";

                case "diary":
                    // While DiaryUnpinned is true, this case returns here before the other checks.
                    if (DiaryUnpinned)
                        return "Diary is switched off for now; I did not open it.";
                    if (BtnModuleDiary.Visibility != Visibility.Visible)
                        return "Diary is not enabled for this company; I did not open it.";
                    // Mirrors ActivateDiary's needs, and additionally requires the client to be
                    // signed in.
                    if (_diaryRead == null || _diaryWrite == null || _supabase?.IsSignedIn != true)
                        return "Diary needs a signed-in connection and is not ready right now; I did not open it.";
                    Do(() => ActivateDiary());
                    return "Opening Diary.";

                case "invoice":
                    if (BtnModuleInvoice.Visibility != Visibility.Visible)
                        return "Invoice is not enabled for this company; I did not open it.";
                    Do(() => ActivateInvoice());
                    return "Opening Invoice.";

                case "email_archive":
                    if (MnuEmailStatus.Visibility != Visibility.Visible)
                        return "Email backup is not enabled for this company; I did not open it.";
                    Do(() => MnuEmailStatus_Click(this, new RoutedEventArgs()));
                    return "Opening Email backup.";

                case "settings":
                    Do(() => EnsureTimesheetView().OpenSettings());
                    return "Opening Settings.";

                default:
                    // The reply repeats the normalised key, so an input of "Foo " is echoed back
                    // as "foo".
                    return "Unknown screen \"" + key + "\". Try one of: reports, projects, assignments, personnel, planner, diary, invoice, email_archive, settings.";
            }
        }

        /// <summary>
        /// Needs a non-null, signed-in client, then opens the profile window as a modal dialog.
        /// </summary>
        private void MnuMyProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_supabase == null || !_supabase.IsSignedIn)
            {
                System.Windows.MessageBox.Show(
                    "Please sign in to view your profile.",
                    "My Profile", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            new Syderio.Modules.Personnel.Views.MyProfileWindow(_supabase)
            {
                Owner = this
            }.ShowDialog();
        }

        private async void UserBadge_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Outside farm-only mode only this shell's client is used. Farm-only mode falls back
            // to the App's client.
            var supabase = _supabase ?? (_farmOnly ? (System.Windows.Application.Current as App)?.Supabase : null);
            var signedInEmail = supabase?.CurrentUser?.Email;
            // The change-account option is offered on every face except FloDrive.
            var dialog = new Syderio.Views.AccountDialog(_db, signedInEmail, supabase, _farmOnly,
                                                          offerChangeAccount: !IsFloDriveFace)
            {
                Owner = this
            };
            dialog.ShowDialog();

            // Refresh initial in the badge in case name changed
            var name = _db.GetSetting("FirstName") ?? "";
            // A blank or whitespace-only name leaves the initial unchanged. The name is read from
            // _db after the dialog closes, so a name edited in the dialog shows straight away.
            if (!string.IsNullOrWhiteSpace(name))
                TxtUserInitial.Text = name[0].ToString().ToUpper();

            // Acts on the choice the dialog recorded. OpenProfile needs a client; SignIn goes
            // through the App and then refreshes the badge.
            if (dialog.Action == Syderio.Views.AccountAction.OpenProfile && supabase != null)
            {
                new Syderio.Modules.Personnel.Views.MyProfileWindow(supabase)
                {
                    Owner = this
                }.ShowDialog();
            }
            else if (dialog.Action == Syderio.Views.AccountAction.SignIn)
            {
                if (System.Windows.Application.Current is App app)
                    await app.SignInFromShellAsync(this);
                UpdateSignInIndicators();
            }
            else if (dialog.Action == Syderio.Views.AccountAction.SignOut)
            {
                // Farm-only and FloDrive shells sign out through the App, which restarts. Other
                // shells sign out through the Time window.
                if (_farmOnly || IsFloDriveFace)
                {
                    if (System.Windows.Application.Current is App app)
                        await app.SignOutAndRestartAsync();
                }
                else
                {
                    EnsureTimesheetView().SignOut();
                }
            }
        }
        /// <summary>
        /// The menu opens People on its invite side; the join banner opens it on the requests side.
        /// </summary>
        private void MnuInviteStaff_Click(object sender, RoutedEventArgs e) => OpenPeople(false);

        /// <summary>
        /// Section 016d: the one door to People - see what join requests are
        /// waiting and invite people to the company.
        /// </summary>
        private void OpenPeople(bool onRequests)
        {
            // Two gates apply in turn: a cloud client, then a current tenant. If either is
            // missing, an information box is shown and People does not open.
            if (_supabase == null)
            {
                System.Windows.MessageBox.Show(
                    "Please sign in to manage people.",
                    "People", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (TenantContext.Current == null)
            {
                System.Windows.MessageBox.Show(
                    new NoCompanyException().Message, "People",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Services.CompanyJoin.CompanyJoinStartup.OpenPeople(this, _supabase, onRequests);
        }

        // The strip under the menu: join requests waiting, click to see them.
        // Off-cloud it stays hidden (cloud-peek section 016d).
        private void InitJoinBanner()
        {
            try
            {
                // This shell owns its own follow of the watcher, so it is
                // dropped from the static watcher's follow list when the
                // shell closes. End or leave a company meanwhile and the
                // join requests count, the banner and this menu catch up.
                var follow = new JoinWatcherFollower(() =>
                    Dispatcher.BeginInvoke(new Action(ApplySettingsMenuRoleGating)));
                // A watcher that starts after the shell arrives through WatcherStarted. The
                // follower and banner move to it on the UI thread, and the settings menu is gated
                // again so manager-only items catch up.
                Action<Services.CompanyJoin.JoinRequestWatcher> onWatcherStarted = started =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        follow.Follow(started);
                        JoinBanner.Attach(started, () => OpenPeople(onRequests: true));
                        ApplySettingsMenuRoleGating();
                    }));
                Services.CompanyJoin.CompanyJoinStartup.WatcherStarted += onWatcherStarted;

                // Attaches to whatever watcher exists right now. The handler above covers any that
                // starts later.
                var watcher = Services.CompanyJoin.CompanyJoinStartup.Watcher;
                JoinBanner.Attach(watcher, () => OpenPeople(onRequests: true));
                follow.Follow(watcher);

                // The reminder after leaving a company with none left:
                // a strip up top until someone joins a company or starts one.
                void UpdateNote()
                {
                    if (Services.CompanyJoin.CompanyJoinStartup.LeftWithoutCompany)
                        JoinBanner.ShowNoCompanyNote(() => _ = Services.CompanyJoin
                            .CompanyJoinStartup.ReopenNoCompanyFlowAsync());
                    else
                        JoinBanner.ClearNoCompanyNote();
                }
                // Runs once now, then again on the UI thread each time NoCompanyNoteChanged fires,
                // so the note appears or clears without a restart.
                UpdateNote();
                Action onNoteChanged = () => Dispatcher.BeginInvoke(new Action(UpdateNote));
                Services.CompanyJoin.CompanyJoinStartup.NoCompanyNoteChanged += onNoteChanged;

                // Closed is the point where this shell stops following: the follower is disposed
                // and both static events are unsubscribed.
                Closed += (_, _) =>
                {
                    follow.Dispose();
                    Services.CompanyJoin.CompanyJoinStartup.WatcherStarted -= onWatcherStarted;
                    Services.CompanyJoin.CompanyJoinStartup.NoCompanyNoteChanged -= onNoteChanged;
                };
            }
            catch (Exception ex)
            {
                // A failure anywhere in the setup is only logged. The shell then runs without the
                // join strip.
                Syderio.Helpers.Logger.Warn($"[Shell] Join banner: {ex.Message}");
            }
        }
        /// <summary>Open one of this window's dropdown buttons beside it.</summary>
        static void OpenButtonMenu(Button b)
        {
            // A button with no context menu is ignored. Otherwise the menu is anchored to the
            // button and opens to its right.
            if (b.ContextMenu is null) return;
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            b.ContextMenu.IsOpen = true;
        }
        /// <summary>
        /// Shows a warning and stays on the current screen when there is no planner sync. Otherwise
        /// the view is built once, from _db, _sync and the planner sync, and reused.
        /// </summary>
        private void ActivatePlanner()
        {
            // PlannerSync can be null here when sign-in failed at start.
            if (_plannerSync == null)
            {
                System.Windows.MessageBox.Show(
                    "Planner sync is not initialised.",
                    "Planner", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_plannerView == null)
                _plannerView = new PlannerView(_db, _sync, _plannerSync);

            ContentArea.Content = _plannerView;
            SetCapture("[Syderio] Planner");
            SetActiveButton(BtnModulePlanner);
        }

        /// <summary>
        /// Marks one button as active by its Tag and clears the Tag on all the others. SetFloUnread
        /// reads that Tag to tell whether Flo AI is the open screen.
        /// </summary>
        private void SetActiveButton(Button activeBtn)
        {
            foreach (var btn in new[] { BtnModuleAssistant, BtnModuleTimesheet, BtnModuleTally, BtnModulePlanner, BtnModuleDiary,
                                         BtnModuleInvoice, BtnModuleFloBooks, BtnModuleFarmGent, BtnModuleFloSync })
            {
                // A button not in this list, such as Tally, keeps its old Tag when passed in.
                btn.Tag = btn == activeBtn ? "Active" : null;
            }

            // Opening Flo AI marks every chat read (the window does that on show),
            // so drop the badge straight away.
            if (activeBtn == BtnModuleAssistant && FloUnreadBadge != null)
                FloUnreadBadge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Show the unread total on the Flo AI button; hide it when it is zero or
        /// Flo AI is the open screen. Called from Flo's own refresh.
        /// </summary>
        public void SetFloUnread(int total)
        {
            // Returns quietly if the badge elements do not exist.
            if (FloUnreadBadge == null || TxtFloUnread == null) return;
            // The Assistant counts as open when SetActiveButton last tagged it "Active".
            var flowOpen = BtnModuleAssistant.Tag as string == "Active";
            if (total > 0 && !flowOpen && !ShellMenuPolicy.FloChatRetired)
            {
                // Counts above 99 are capped: 150 shows "99+", while 5 shows "5". A total of zero
                // or less hides the badge.
                TxtFloUnread.Text = total > 99 ? "99+" : total.ToString();
                FloUnreadBadge.Visibility = Visibility.Visible;
            }
            else
            {
                FloUnreadBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Built once, on the session timesheet database when there is one.
        /// </summary>
        private void ActivateTally()
        {
            if (_tallyView == null)
                _tallyView = new TallyView(TimesheetDbForView);

            ContentArea.Content = _tallyView;
            SetCapture("[Syderio] Time Slivers");
            SetActiveButton(BtnModuleTally);
        }

        private void BtnModuleTally_Click(object sender, RoutedEventArgs e)
            => ActivateTally();
        /// <summary>
        /// Needs the read service, the write service and a cloud client; if any is missing, a
        /// sign-in message is shown.
        /// </summary>
        private void ActivateDiary()
        {
            if (_diaryRead == null || _diaryWrite == null || _supabase == null)
            {
                System.Windows.MessageBox.Show(
                    "Please sign in to use the Diary module.",
                    "Sign in required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The site list is wrapped in a ContentControl that is created once. The host, not the
            // list, is what DescribeCurrentScreen compares against.
            if (_diaryHost == null)
            {
                _diaryHost = new ContentControl();
                _diaryHost.Content = new SiteListView(_diaryRead, _diaryWrite, _supabase);
            }

            ContentArea.Content = _diaryHost;
            SetCapture("[Syderio] Diary");
            SetActiveButton(BtnModuleDiary);
        }

        private void BtnModuleTimesheet_Click(object sender, RoutedEventArgs e)
            => ActivateTimesheet();

        private void BtnModulePlanner_Click(object sender, RoutedEventArgs e)
            => ActivatePlanner();

        private void BtnModuleDiary_Click(object sender, RoutedEventArgs e)
            => ActivateDiary();

        private void BtnModuleInvoice_Click(object sender, RoutedEventArgs e)
            => ActivateInvoice();

        private async void BtnModuleFloBooks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Seed the FloBooks server address once, if not
                // already set, so the module is ready - reads the real setting.
                try
                {
                    // Writes a default server address only when the setting is blank, so an
                    // address already set is never replaced.
                    if (string.IsNullOrWhiteSpace(_db.GetSetting("flobooks.url")))
                        _db.SetSetting("flobooks.url", "https://flobooks-server.example:5180");
                }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloBooks] setting: {ex.Message}"); }

                // Captured before the view is built, because the field is no longer null after
                // that.
                var firstOpen = _floBooksView == null;
                if (_floBooksView == null)
                    _floBooksView = new Syderio.Modules.FloBooks.Views.FloBooksView(() =>
                    {
                        // The delegate reads the setting on every call, so a changed address is
                        // used without rebuilding the view. A failed read is logged and yields
                        // null.
                        try { return _db.GetSetting("flobooks.url"); }
                        catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloBooks] setting: {ex.Message}"); return null; }
                    });

                ContentArea.Content = _floBooksView;
                SetCapture("[Syderio] FloBooks");
                SetActiveButton(BtnModuleFloBooks);
                // On first creation no LoadAsync is called from here. On later switches it runs
                // with force false.
                if (!firstOpen) await _floBooksView.LoadAsync(force: false);
            }
            catch (Exception ex)
            {
                // Any exception here, including one from LoadAsync, is logged and followed by a
                // warning box about reaching the server.
                Syderio.Helpers.Logger.Warn($"[FloBooks] open: {ex.Message}");
                System.Windows.MessageBox.Show(this,
                    "FloBooks can't be reached. Check you're on the office network or Tailscale is switched on.",
                    "FloBooks", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Public route into FloSync for code outside the window. It behaves exactly like clicking
        /// the sidebar button.
        /// </summary>
        public void ShowFloSync() => BtnModuleFloSync_Click(this, new RoutedEventArgs());

        /// <summary>
        /// The view is built once with the App's FloSync service, which is null when there is no
        /// App.
        /// </summary>
        private void BtnModuleFloSync_Click(object sender, RoutedEventArgs e)
        {
            var app = System.Windows.Application.Current as App;
            if (_floSyncView == null)
                _floSyncView = new FloSyncView(app?.FloSync);
            ContentArea.Content = _floSyncView;
            SetCapture("[Syderio] FloSync");
            SetActiveButton(BtnModuleFloSync);
        }
        /// <summary>
        /// In farm-only mode the button goes through ShowFarmOnlyHome, which can show a waiting
        /// panel instead of the farm view.
        /// </summary>
        private void BtnModuleFarmGent_Click(object sender, RoutedEventArgs e)
        {
            if (_farmOnly)
            {
                ShowFarmOnlyHome();
                return;
            }

            ActivateFarmGent();
        }

        /// <summary>
        /// Shows the FarmGent view when a service, a cloud client, a farm membership and a user id
        /// in GUID form are all present.
        /// </summary>
        private void ActivateFarmGent()
        {
            var app = System.Windows.Application.Current as App;
            var membership = app?.FarmMembership;
            var farmGent = _farmGent ?? (_farmOnly ? app?.FarmGent : null);
            var cloud = _supabase ?? (_farmOnly ? app?.Supabase : null);
            // A user id that does not parse as a GUID is treated the same as a missing login.
            if (farmGent == null || cloud == null || membership == null
                || !Guid.TryParse(cloud.CurrentUser?.Id, out var userId))
            {
                // Farm-only shells get the waiting panel for their current state. Other shells get
                // an information box and stay on their screen.
                if (_farmOnly) { ShowFarmOnlyState(FarmOnlyWaitingState(cloud)); return; }
                System.Windows.MessageBox.Show(
                    "FarmGent needs a signed-in Syderio login that is a member of the farm. Sign in again, or ask the farm owner for access.",
                    "FarmGent", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The view keeps the membership and user id from its first build. Later calls only put
            // it back into ContentArea.
            if (_farmGentView == null)
            {
                var name = _sync?.UserName ?? "";
                // Uses the sync's user name when it is not blank, and the saved first name
                // otherwise.
                if (string.IsNullOrWhiteSpace(name))
                    name = _db.GetSetting("FirstName") ?? "";
                // The view is built once and keeps the membership and user it was first given.
                // Outside farm-only the company's Q folder tab is shown.
                _farmGentView = new FarmGentView(farmGent, membership, userId, name, showQFolder: !_farmOnly);
            }

            ContentArea.Content = _farmGentView;
            SetCapture("[Syderio] FarmGent");
            SetActiveButton(BtnModuleFarmGent);
            // Farm-only shells record Ready and show the farm name under the logo. A blank farm
            // name hides that label.
            if (_farmOnly) { _farmOnlyShown = FarmOnlyConnectState.Ready; TxtCompanyName.Text = membership.FarmName; TxtCompanyName.Visibility = string.IsNullOrWhiteSpace(membership.FarmName) ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// Collapses every module button, the settings menu and the separators, then shows FarmGent
        /// alone.
        /// </summary>
        private void ApplyFarmOnlySidebar()
        {
            foreach (var element in new UIElement[]
            {
                BtnModuleTimesheet, BtnModuleTally, BtnModulePlanner, BtnModuleDiary, BtnModuleInvoice,
                BtnModuleAssistant, BtnSettingsMenu, SepAboveAssistant, SepAboveSettings, BtnModuleFloSync
            })
                element.Visibility = Visibility.Collapsed;
            BtnModuleFarmGent.Visibility = Visibility.Visible;
            // Clears the Time button's Tag, so it is not marked active in a shell that never shows
            // Time.
            BtnModuleTimesheet.Tag = null;
        }

        /// <summary>
        /// Opens FarmGent straight away when signed in, with a membership and a service; otherwise
        /// it shows the waiting state.
        /// </summary>
        private void ShowFarmOnlyHome()
        {
            var app = System.Windows.Application.Current as App;
            var cloud = _supabase ?? app?.Supabase;
            // ActivateFarmGent also requires the user id to be a GUID; if it is not, it falls back
            // to the waiting panel itself.
            if (cloud?.IsSignedIn == true && app?.FarmMembership != null && (_farmGent ?? app.FarmGent) != null) { ActivateFarmGent(); return; }
            ShowFarmOnlyState(FarmOnlyWaitingState(cloud));
        }

        /// <summary>
        /// Works out which waiting state to show from three facts: whether the App is connecting,
        /// whether the client is signed in, and whether a refresh token is saved.
        /// </summary>
        private FarmOnlyConnectState FarmOnlyWaitingState(SupabaseClient? supabase)
        {
            var trying = (System.Windows.Application.Current as App)?.IsFarmOnlyConnecting == true;
            bool hasSaved;
            // A failed settings read counts as no saved token.
            try { hasSaved = !string.IsNullOrWhiteSpace(_db.GetSetting("Supabase.RefreshToken")); }
            catch { hasSaved = false; }
            return FarmOnlyPolicy.WaitingState(trying, supabase?.IsSignedIn == true, hasSaved);
        }

        // Whether a shared FarmGent edit (a task note, say) is not saved yet -
        // FarmOnlyApp asks this so the window asks before it closes (035i).
        public bool HasUnsavedFarmGentChanges => _farmGentView?.HasUnsavedChanges == true;

        // FarmGent-only builds do not carry the rest of Syderio. Never show an
        // empty shell and pretend Farm is unavailable while it is connecting.
        public void ShowFarmOnlyState(FarmOnlyConnectState state)
        {
            // Busy and CompanyLogin never change the screen, and non-farm-only shells ignore every
            // state.
            if (!_farmOnly || state == FarmOnlyConnectState.Busy || state == FarmOnlyConnectState.CompanyLogin)
                return;

            var app = System.Windows.Application.Current as App;
            // Ready shows the FarmGent view when a membership exists and shows Offline otherwise.
            // If the view is already on screen, nothing changes.
            if (state == FarmOnlyConnectState.Ready)
            {
                if (_farmGentView != null && ContentArea.Content == _farmGentView)
                    return;
                if (app?.FarmMembership != null)
                {
                    ActivateFarmGent();
                    return;
                }
                state = FarmOnlyConnectState.Offline;
            }

            // The same state with its panel already showing is skipped. Rebuilding the panel would
            // otherwise reset the status text and the button under the user.
            if (_farmOnlyShown == state && ContentArea.Content is System.Windows.Controls.Border { Tag: "FarmOnlyWaiting" })
                return;
            _farmOnlyShown = state;

            var message = FarmOnlyPolicy.WaitingMessage(state);
            // NeedsSignIn gives a "Sign in" button. Every other state gives "Try again".
            bool signIn = state == FarmOnlyConnectState.NeedsSignIn;
            var muted = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9C, 0xA3, 0xAF));
            var status = new System.Windows.Controls.TextBlock
            {
                Foreground = muted,
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var button = new System.Windows.Controls.Button
            {
                Content = signIn ? "Sign in" : "Try again",
                Padding = new Thickness(22, 8, 22, 8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x3A, 0xED)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Disables the button while the App connects and re-enables it in finally, so a failed
            // or thrown attempt still leaves it clickable.
            button.Click += async (_, _) =>
            {
                if (System.Windows.Application.Current is not App farmOnlyApp)
                    return;
                button.IsEnabled = false;
                status.Text = signIn ? "" : "Trying...";
                try
                {
                    var result = await farmOnlyApp.ConnectFarmOnlyAsync(signIn);
                    // Busy means a connect is already running. Getting the same state back from a
                    // retry means it is still unreachable. Any other result leaves the status text
                    // as it was.
                    if (result == FarmOnlyConnectState.Busy)
                        status.Text = "Already trying, one moment.";
                    else if (result == state && !signIn)
                        status.Text = "Still not reachable. Syderio keeps trying.";
                }
                finally { button.IsEnabled = true; }
            };

            var panel = new System.Windows.Controls.StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/icon-farmgent.png")),
                Width = 72,
                Height = 72,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "FarmGent",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = message,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 460,
                Margin = new Thickness(0, 12, 0, 18)
            });
            // The Connecting state shows only the message and status, with no button.
            if (state != FarmOnlyConnectState.Connecting)
                panel.Children.Add(button);
            panel.Children.Add(status);

            // The Tag marks this Border as the waiting panel, which is how the dedupe check above
            // recognises it.
            ContentArea.Content = new System.Windows.Controls.Border
            {
                Tag = "FarmOnlyWaiting",
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x2E)),
                Child = panel
            };
            // The waiting panel counts as the FarmGent screen for the capture label and the active
            // button.
            SetCapture("[Syderio] FarmGent");
            SetActiveButton(BtnModuleFarmGent);
        }

        private void BtnModuleAssistant_Click(object sender, RoutedEventArgs e)
            => ActivateAssistant();

        // Drag a file anywhere over the window and release to import it, without
        // aiming at any one control. Only while the Flo AI screen is active, and only
        // files, so a drop never lands on the other screens' forms.
        private bool IsAssistantActive => _assistantView != null && ContentArea.Content == _assistantView;

        /// <summary>
        /// The same two-part guard appears in all four handlers: Flo AI must be showing and the
        /// data must carry a file list. Anything else passes through untouched.
        /// </summary>
        private void Shell_FileDragEnter(object sender, DragEventArgs e)
        {
            if (!IsAssistantActive || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            Syderio.Helpers.Logger.Info("[Flo file drop] Enter: " + string.Join(", ", e.Data.GetFormats()));
            _assistantView!.SetExternalFileDropActive(true);
            // Copy, together with Handled, shows the copy cursor and keeps the event from reaching
            // the control under the pointer.
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void Shell_FileDragOver(object sender, DragEventArgs e)
        {
            if (!IsAssistantActive || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            _assistantView!.SetExternalFileDropActive(true);
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        /// <summary>
        /// Leave only clears the drop highlight. It does not mark the event handled.
        /// </summary>
        private void Shell_FileDragLeave(object sender, DragEventArgs e)
        {
            if (!IsAssistantActive || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            _assistantView!.SetExternalFileDropActive(false);
        }

        /// <summary>
        /// Clears the highlight first, then hands the dropped paths to Flo AI.
        /// </summary>
        private async void Shell_FileDrop(object sender, DragEventArgs e)
        {
            if (!IsAssistantActive || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            _assistantView!.SetExternalFileDropActive(false);
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;

            // The FileDrop format can be present without a string array behind it; that case is
            // logged and the drop is ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            {
                Syderio.Helpers.Logger.Warn("[Flo file drop] FileDrop was present but no path array was supplied.");
                return;
            }

            // Only file names are logged, not full paths. For example, a drop of two files logs "2
            // path(s)" followed by their names joined by " | ".
            Syderio.Helpers.Logger.Info($"[Flo file drop] Drop: {paths.Length} path(s). " +
                                        string.Join(" | ", paths.Select(System.IO.Path.GetFileName)));
            await _assistantView!.HandleExternalFileDropAsync(paths);
        }

        /// <summary>
        /// Retired Flo chat hides the button and returns. Signed-out users get a message and are
        /// sent to Time.
        /// </summary>
        private void ActivateAssistant()
        {
            // Retired Flo chat is not in the shell at all.
            if (ShellMenuPolicy.FloChatRetired)
            {
                BtnModuleAssistant.Visibility = Visibility.Collapsed;
                return;
            }
            if (_supabase?.IsSignedIn != true)
            {
                System.Windows.MessageBox.Show(
                    "Please sign in to use Flo AI.",
                    "Sign in required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                ActivateTimesheet();
                return;
            }

            // Built once. The database path, tenant, roles, user name and email are all captured
            // at first open and not refreshed later.
            if (_assistantView == null)
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dbPath = Path.Combine(appData, "Syderio", "syderio.db");
                var app = System.Windows.Application.Current as App;
                var tenantName = app?.CompanyName;
                var isOwner = app?.IsTenantOwner == true || (_sync?.IsOwner ?? false);
                var isManager = _sync?.IsManager ?? false;
                var userName = _sync?.UserName;
                var userEmail = _db.GetSetting("Email");
                _assistantView = new AssistantView(dbPath, userName, userEmail, tenantName, isOwner, isManager, _supabase);
            }

            // Read before ContentArea is replaced, so it names the screen the user came from
            // rather than Flo AI itself.
            _assistantView.CurrentScreen = DescribeCurrentScreen();

            ContentArea.Content = _assistantView;
            SetCapture("[Syderio] Flo AI");
            SetActiveButton(BtnModuleAssistant);
            // Called after the view is in ContentArea and marked active.
            _assistantView.OnShown();
        }

        /// <summary>
        /// The name of the screen showing in the content area, for Flo AI.
        /// Null when nothing or an unnamed screen is showing.
        /// </summary>
        private string DescribeCurrentScreen()
        {
            // Matches the current content by reference against the kept views. FloSync, Tally,
            // FloBooks, the farm waiting panel and Flo AI itself all fall through to null.
            var content = ContentArea.Content;
            if (content == null) return null!;
            if (content == _timesheetContent) return "Time (Timesheet)";
            if (content == _plannerView) return "Tasks (Planner)";
            if (content == _diaryHost) return "Diary";
            if (content == _invoiceView) return "Invoice";
            if (content == _farmGentView) return "FarmGent";
            return null!;
        }

        /// <summary>
        /// Marks the button before the view exists. The view needs no services and is built once.
        /// </summary>
        private void ActivateInvoice()
        {
            SetActiveButton(BtnModuleInvoice);
            if (_invoiceView == null)
                _invoiceView = new Modules.Invoice.Views.InvoiceView();
            ContentArea.Content = _invoiceView;
            SetCapture("[Syderio] Invoice");
        }

        /// <summary>
        /// A logo saved for this company, somewhere (cloud-peek 018), shows
        /// here the next time the shell looks. Always on the UI thread:
        /// something off it just asks the dispatcher for another go.
        /// </summary>
        private void OnCompanyLogoChanged()
            => Dispatcher.BeginInvoke(new Action(ShowCompanyLogo));

        /// <summary>
        /// Loads the current tenant's cached logo and shows it. A missing tenant or image hides the
        /// logo, and any exception is logged with its type name only.
        /// </summary>
        internal void ShowCompanyLogo()
        {
            try
            {
                var tenant = (System.Windows.Application.Current as App)?.CurrentTenantId;
                // With no tenant id the image is null. Otherwise whatever ToImage returns for the
                // cached data, null included, is shown.
                var image = tenant.HasValue
                    ? Services.OwnerSetup.CompanyLogoImage.ToImage(
                          Services.OwnerSetup.CompanyLogoCache.TryLoad(tenant.Value))
                    : (System.Windows.Media.Imaging.BitmapImage?)null;
                ImgCompanyLogo.Source = image;
                ImgCompanyLogo.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                // A logo that will not draw is not worth more than a line.
                Syderio.Helpers.Logger.Info(
                    $"[Shell] The company logo could not be shown ({ex.GetType().Name}).");
            }
        }

        /// <summary>
        /// Ctrl with Z, and no other modifier, only acts while the Time content is the screen
        /// shown.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+Z on the Time screen = undo the last timesheet delete
            if (_timesheetView != null
                && e.Key == System.Windows.Input.Key.Z
                && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
                && ContentArea.Content == _timesheetContent)
            {
                    // Looks up a non-public instance method named Undo on the Time window's
                    // runtime type and calls it with no arguments. If none is found, nothing runs.
                    var undo = _timesheetView.GetType().GetMethod("Undo",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    undo?.Invoke(_timesheetView, null);
                // The key is marked handled either way, so Ctrl+Z on the Time screen never reaches
                // the focused control.
                e.Handled = true;
            }
        }

        // X hides the window so the user can't accidentally quit.
        // Only ForceClose() really closes it.
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_forcing)
            {
                // Cancelling keeps the window and all its module views alive for the next Show.
                // Closed handlers registered elsewhere in this window wait for a close that gets
                // through.
                e.Cancel = true;
                Hide();
            }
            else
            {
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Releases the planner sync and closes the Time window once the shell has really closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _plannerSync?.Dispose();
            _timesheetView?.ForceClose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Set only by ForceClose and never reset; while false, OnClosing turns every close into a
        /// hide.
        /// </summary>
        private bool _forcing;

        /// <summary>
        /// The flag must be set before Close, so OnClosing lets this close through. The planner
        /// sync and Time window are released before Close, and OnClosed releases them again.
        /// </summary>
        public void ForceClose()
        {
            _forcing = true;
            _plannerSync?.Dispose();
            _timesheetView?.ForceClose();
            Close();
        }
    }
}
