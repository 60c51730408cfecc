/*
 * Runs the application's entry point, its update checks and its two ways of exiting. Main builds
 * App and runs it, and the constructor routes Startup to OnStartupAsync. CheckForUpdate (at
 * launch) and PeriodicUpdateCheck pass through the same gates: a FloSync pause, a needed
 * installer, the silent update service and an active meeting recording. They then start the
 * elevated installer, tear the app down through PrepareForUpdateExit and end the process. A user
 * exit from the tray goes through ExitApplication, which calls Shutdown and so leads into OnExit.
 * The shared _shuttingDown flag stops a second exit and any update check after teardown has begun.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;
using Syderio.Shell;
using Forms = System.Windows.Forms;

namespace Syderio
{
    public partial class App : Application
    {
        private readonly Queue<ShareNotice> _shareNoticeQueue = new Queue<ShareNotice>();
        /// <summary>
        /// Initial and maximum count are both 1, so this gate and the next each admit one holder at
        /// a time.
        /// </summary>
        private readonly SemaphoreSlim _farmOnlyConnectGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _qPathDependencyGate = new SemaphoreSlim(1, 1);
        private readonly object _sharedDataReloadGate = new object();
        /// <summary>
        /// Cancelled by ExitApplication, PrepareForUpdateExit and OnExit, but disposed only at the
        /// end of OnExit; the Cancel calls in PrepareForUpdateExit and OnExit tolerate
        /// ObjectDisposedException.
        /// </summary>
        private readonly CancellationTokenSource _applicationLifetime = new CancellationTokenSource();
        private string _dataFolderSource = "unknown";

        /// <summary>
        /// Keys compare case-insensitively, so "Admin" and "admin" find the same entry; the
        /// dictionary starts empty and only App can replace it.
        /// </summary>
        public IReadOnlyDictionary<string, string> AccessLevels { get; private set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Groups the desktop update close watcher, which both exit paths dispose, with the time of
        /// the last check ask.
        /// </summary>
        private readonly DesktopUpdateState _desktopUpdate = new DesktopUpdateState();

        public App()
        {
            // The async lambda is an async void handler, so Startup returns at the first await
            // inside OnStartupAsync, and an exception thrown after that point surfaces on the
            // dispatcher instead of here.
            Startup += async (sender, e) => await OnStartupAsync(sender, e);
        }

        /// <summary>
        /// WPF windows and the Windows Forms NotifyIcon both need a single-threaded apartment on
        /// the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new App();
            // Run blocks until Shutdown is called, which also raises OnExit.
            app.Run();
        }

        /// <summary>
        /// Resolved once, when the type is initialised.
        /// </summary>
        public static string AppVersion { get; } = ResolveAppVersion();

        /// <summary>
        /// Static initialisers run in text order, so this must stay below AppVersion; moved above
        /// it, Format would receive null.
        /// </summary>
        public static string AppVersionDisplay { get; } = VersionDisplay.Format(AppVersion);

        /// <summary>
        /// By their names, shared data freshness is first checked after 60 seconds and then every 5
        /// minutes.
        /// </summary>
        internal static readonly TimeSpan SharedDataFreshnessFirstCheck = TimeSpan.FromSeconds(60);
        internal static readonly TimeSpan SharedDataFreshnessInterval = TimeSpan.FromMinutes(5);
        internal static readonly WorkingDayRetentionPolicy ConversationEvidenceRetention = new WorkingDayRetentionPolicy(5, null, null);
        internal static readonly TimeSpan AiBlockNoteRetention = TimeSpan.FromDays(14);

        /// <summary>
        /// Writes an audit line, then starts the installer elevated. It returns true once
        /// Process.Start has launched the installer, which says nothing of whether the install
        /// later succeeds. A failure while logging, including FileInfo.Length throwing when
        /// setupPath no longer exists, is only a warning and never stops the launch attempt.
        /// </summary>
        private bool StartUpdateInstaller(string setupPath)
        {
            try
            {
                // Resolves to the user's local application data folder under Syderio;
                // AppendAllText throws if that folder does not exist, and the catch below absorbs
                // it.
                string logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Syderio",
                    "update_log.txt");
                File.AppendAllText(logPath, $"{DateTime.Now:o} Auto-updating from {AppVersion}, setup: {setupPath} ({new FileInfo(setupPath).Length} bytes)\n");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            try
            {
                // The "runas" verb needs UseShellExecute = true, which shows the UAC prompt.
                // /NOCLOSEAPPLICATIONS leaves closing Syderio to this process, so its own
                // shutdown path runs first.
                Process.Start(new ProcessStartInfo
                {
                    FileName = setupPath,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS",
                    UseShellExecute = true,
                    Verb = "runas"
                });
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The user cancelled the elevation prompt.
                Logger.Info("Update declined at the administrator prompt; Syderio asks again at the next check.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn("Update installer could not be started: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike the launch check, this re-checks _shuttingDown and skips users who cannot
        /// elevate. All of its failures end in a warning, so a later tick can try again.
        /// </summary>
        private void PeriodicUpdateCheck()
        {
            try
            {
                if (_shuttingDown)
                    return;

                // A value means FloSync has paused updates until that time, so the check is logged
                // and skipped.
                DateTime? pausedUntil = FloSyncPauseUpdateGate.PausedUntil(null, null);
                if (pausedUntil.HasValue)
                {
                    Logger.Info("Periodic update check: " + FloSyncPauseUpdateGate.LogLine(pausedUntil.Value));
                    return;
                }

                // Null means no newer installer is needed.
                string setupPath = FindNeededInstaller();
                if (setupPath == null)
                    return;

                // When the silent update service takes over, this process neither prompts nor
                // exits.
                if (SilentUpdateServiceHandles("periodic check"))
                    return;

                // False is passed as the first argument here, and the log states that
                // non-administrators are offered the update at next launch; CheckForUpdate has no
                // such gate.
                if (!UpdateElevation.ShouldPromptNow(false, UpdateElevation.CurrentUserCanElevate()))
                {
                    Logger.Info("Update found; this user is not an administrator, so it is offered at the next launch.");
                    return;
                }

                if (MeetingRecordingCoordinator.Instance.HasActiveRecording)
                {
                    Logger.Info("Periodic auto-update postponed until meeting recording, transcription and review are complete.");
                    return;
                }

                Logger.Info("Periodic check found a newer build; starting the installer.");
                // If the installer could not be started or elevation was declined, the app simply
                // keeps running.
                if (!StartUpdateInstaller(setupPath))
                    return;

                // The exit steps run through the dispatcher so they touch windows and the tray
                // icon on the UI thread, whatever thread calls this method.
                Dispatcher.Invoke(() =>
                {
                    // The user may have chosen Exit between the installer start and this dispatch,
                    // and that teardown must not run twice.
                    if (_shuttingDown)
                        return;
                    if (!PrepareForUpdateExit())
                        return;
                    // Environment.Exit ends the process without going through Shutdown, which is
                    // why PrepareForUpdateExit does the teardown first.
                    Environment.Exit(0);
                });
            }
            catch (Exception ex)
            {
                Logger.Warn("Periodic update check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Launch-time check. Every gate or failure returns false so startup continues; the only
        /// other path ends the process in Environment.Exit, which does not return.
        /// </summary>
        private bool CheckForUpdate()
        {
            try
            {
                DateTime? pausedUntil = FloSyncPauseUpdateGate.PausedUntil(null, null);
                if (pausedUntil.HasValue)
                {
                    Logger.Info("Update check at launch: " + FloSyncPauseUpdateGate.LogLine(pausedUntil.Value));
                    return false;
                }

                string setupPath = FindNeededInstaller();
                if (setupPath == null)
                    return false;

                if (SilentUpdateServiceHandles("launch"))
                    return false;

                if (MeetingRecordingCoordinator.Instance.HasActiveRecording)
                {
                    Logger.Info("Auto-update postponed because a meeting recording is active or still being finalised.");
                    return false;
                }

                if (!StartUpdateInstaller(setupPath))
                    return false;

                if (!PrepareForUpdateExit())
                    return false;

                Environment.Exit(0);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Update check failed", ex);
            }
            return false;
        }

        /// <summary>
        /// Tries ProductVersion first and then FileVersion, and returns the first one that
        /// TryParseNormalizedVersion accepts. For example, if ProductVersion is null or rejected
        /// and FileVersion parses, FileVersion is returned. It returns null when neither parses or
        /// when reading the file's version info throws.
        /// </summary>
        private static string ReadVersionMetadata(string path)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                foreach (string candidate in new[] { info.ProductVersion, info.FileVersion })
                {
                    if (UpdateVersionPolicy.TryParseNormalizedVersion(candidate, out Version _))
                        return candidate;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Double-clicking the icon and choosing the bold Open item both call ShowMainWindow, and
        /// Exit calls ExitApplication. The tooltip and Open text come from ProductPlanPolicy for
        /// CurrentFace.
        /// </summary>
        private void SetupTrayIcon()
        {
            _trayIcon = new Forms.NotifyIcon();
            _trayIcon.Text = ProductPlanPolicy.TrayText(CurrentFace);
            _trayIcon.Visible = true;
            _trayIcon.Icon = LoadAppIcon();
            _trayIcon.DoubleClick += (s, e) => ShowMainWindow();

            var menu = new Forms.ContextMenuStrip();

            var openItem = new Forms.ToolStripMenuItem(ProductPlanPolicy.TrayOpenText(CurrentFace));
            // A bold item marks the default action, which matches what double-clicking does.
            openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);
            openItem.Click += (s, e) => ShowMainWindow();
            menu.Items.Add(openItem);

            menu.Items.Add(new Forms.ToolStripSeparator());

            var exitItem = new Forms.ToolStripMenuItem("Exit");
            exitItem.Click += (s, e) => ExitApplication();
            menu.Items.Add(exitItem);

            _trayIcon.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Returns a 32×32 icon built from the packed flo.ico. It falls back to the stock
        /// application icon when the resource stream is null or any step throws.
        /// </summary>
        private static System.Drawing.Icon LoadAppIcon()
        {
            try
            {
                var resource = GetResourceStream(new Uri("pack://application:,,,/Modules/FloDrive/Resources/flo.ico"));
                if (resource != null)
                {
                    // The source icon is disposed once the sized icon has been built from it.
                    using (var icon = new System.Drawing.Icon(resource.Stream))
                    {
                        return new System.Drawing.Icon(icon, 32, 32);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not load app icon: " + ex.Message);
            }
            return System.Drawing.SystemIcons.Application;
        }

        /// <summary>
        /// Without a sync service and outside farm-only mode, this shows the FloDrive repair window
        /// if ShouldShowInsteadOfIgnoring allows it, and otherwise only an offline balloon. In
        /// every other case it lazily creates one ShellWindow and reuses it on later calls.
        /// </summary>
        public void ShowMainWindow()
        {
            if (_sync == null && !_farmOnly)
            {
                if (FloDriveRepairWaitSession.ShouldShowInsteadOfIgnoring(_sync != null, _farmOnly, _floDriveStartupRecovering))
                {
                    Logger.Info("Tray 'Open Syderio' while Q: is being repaired: showing the repair window.");
                    ShowFloDriveRepairWaitWindow();
                    return;
                }

                Logger.Info("Tray 'Open Syderio' ignored: startup has no shared data folder yet.");
                try
                {
                    // The balloon shows for 5000 ms; a failure to show it is swallowed because the
                    // call has already been ignored and logged.
                    _trayIcon?.ShowBalloonTip(
                        5000,
                        "FloDrive is offline",
                        ProductPlanPolicy.DriveOfflineText(CurrentFace, CompanyDrive.Current.Root),
                        Forms.ToolTipIcon.Info);
                }
                catch
                {
                }
                return;
            }

            try
            {
                if (_shellWindow == null)
                {
                    // Farm-only mode passes null for the sync, planner and diary services and true
                    // as the last argument.
                    _shellWindow = _farmOnly
                        ? new ShellWindow(_db, null, null, _supabase, null, null, _farmGent, true)
                        : new ShellWindow(_db, _sync, _plannerSync, _supabase, _diaryRead, _diaryWrite, _farmGent, false);
                }

                _shellWindow.Show();
                _shellWindow.WindowState = WindowState.Normal;
                // Setting Topmost briefly lifts the window above other applications, and clearing
                // it afterwards stops the window from staying pinned on top.
                _shellWindow.Topmost = true;
                _shellWindow.Activate();
                _shellWindow.Focus();
                _shellWindow.Topmost = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening window: " + ex.Message, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Exit is refused, with nothing torn down, while the meeting recorder cannot be preserved
        /// or its check throws; only past that point is _shuttingDown set. Shutdown at the end
        /// raises OnExit, which disposes most of these objects again, so each Dispose here must
        /// tolerate a second call.
        /// </summary>
        private void ExitApplication()
        {
            if (_shuttingDown)
                return;

            try
            {
                if (!MeetingRecordingCoordinator.Instance.PreserveForShutdown(null))
                {
                    MessageBox.Show(
                        "Flo is still finalising a meeting recording and will remain open so the audio is not lost. Try Exit again shortly.",
                        "Meeting recording",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Meeting recording shutdown preserve failed: " + ex.Message);
                return;
            }

            _shuttingDown = true;
            // Cancelling first signals work tied to the application lifetime before the objects it
            // uses are disposed.
            _applicationLifetime.Cancel();
            try
            {
                _desktopUpdate.Watcher?.Dispose();
            }
            catch
            {
            }
            _cloudUpdater?.Dispose();
            _farmOnlyReconnectTimer?.Dispose();
            _trayIcon?.Dispose();
            _shellWindow?.ForceClose();
            _timeEntriesCloudMirror?.Dispose();
            _diaryMirror?.Dispose();
            _diaryAudioMirror?.Dispose();
            _diaryRegisterMirror?.Dispose();
            _invoiceMirror?.Dispose();
            _plannerToast?.Dispose();
            _chatNotifications?.Dispose();
            _qProjectPathMigration?.Dispose();
            _sharedDataRetryTimer?.Dispose();
            _sharedDataFreshnessTimer?.Dispose();
            _floDriveLocks?.Dispose();
            try
            {
                _floSyncTray?.Dispose();
            }
            catch
            {
            }
            _floSync?.Dispose();
            _floDriveHealth?.Dispose();
            _floIndexWorker?.Dispose();
            _floIndexRepo?.Dispose();
            _floNotices?.Dispose();
            _firefliesImporter?.Dispose();
            _automaticEmailBackup?.Dispose();
            _plannerSync?.Dispose();
            // The database is disposed last, after the mirrors and sync services that were
            // disposed above it.
            _db?.Dispose();
            Shutdown();
        }

        /// <summary>
        /// Reserves an idle meeting recorder so no recording can start during the update exit; a
        /// refusal or exception returns false and leaves the app untouched. After that, each
        /// disposal sits in its own try, so one failure cannot skip the rest. It returns true
        /// regardless of disposal failures.
        /// </summary>
        private bool PrepareForUpdateExit()
        {
            try
            {
                if (!MeetingRecordingCoordinator.Instance.TryReserveAutomaticUpdateExitWithoutStoppingMeeting())
                {
                    Logger.Info("Automatic update postponed because a meeting recording, finalisation, transcription or review became active.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Automatic update could not reserve an idle meeting recorder: " + ex.Message);
                return false;
            }

            // Set before teardown so PeriodicUpdateCheck and ExitApplication return early from
            // here on.
            _shuttingDown = true;
            try
            {
                _applicationLifetime.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            try
            {
                _cloudUpdater?.Dispose();
            }
            catch
            {
            }
            try
            {
                _farmOnlyReconnectTimer?.Dispose();
            }
            catch
            {
            }
            try
            {
                // This is the only step here whose failure is logged, under a message naming the
                // timesheet flush.
                _shellWindow?.ForceClose();
            }
            catch (Exception ex)
            {
                Logger.Warn("Update timesheet flush failed: " + ex.Message);
            }
            try
            {
                _automaticEmailBackup?.Dispose();
            }
            catch
            {
            }
            try
            {
                _timesheetDiagnosticExporter?.Dispose();
            }
            catch
            {
            }
            try
            {
                _permanentTimesheetAuditExporter?.Dispose();
            }
            catch
            {
            }
            try
            {
                _timeEntriesCloudMirror?.Dispose();
            }
            catch
            {
            }
            try
            {
                _qProjectPathMigration?.Dispose();
            }
            catch
            {
            }
            try
            {
                _sharedDataRetryTimer?.Dispose();
            }
            catch
            {
            }
            try
            {
                _sharedDataFreshnessTimer?.Dispose();
            }
            catch
            {
            }
            try
            {
                _floDriveLocks?.Dispose();
            }
            catch
            {
            }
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
            try
            {
                _floDriveHealth?.Dispose();
            }
            catch
            {
            }
            try
            {
                // The database goes last, after every service disposed above it.
                _db?.Dispose();
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Runs on every Shutdown, including the one ExitApplication makes, so it sets
        /// _shuttingDown itself and repeats the disposals.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            _shuttingDown = true;
            try
            {
                Modules.FloDrive.Services.QDriveLock.QDriveLockEntry.OnSyderioExiting();
            }
            catch
            {
            }
            try
            {
                _desktopUpdate.Watcher?.Dispose();
            }
            catch
            {
            }
            try
            {
                _applicationLifetime.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            try
            {
                // The recorder coordinator is disposed before the services below, inside its own
                // try so a failure cannot block the rest of exit.
                MeetingRecordingCoordinator.Instance.Dispose();
            }
            catch
            {
            }
            _cloudUpdater?.Dispose();
            _farmOnlyReconnectTimer?.Dispose();
            _trayIcon?.Dispose();
            _timeEntriesCloudMirror?.Dispose();
            try
            {
                // The heartbeat is stopped before the ledger session is ended, and End receives
                // local time.
                _sessionHeartbeat?.Dispose();
                _sessionLedger?.End(DateTime.Now);
            }
            catch
            {
            }
            _diaryMirror?.Dispose();
            _diaryAudioMirror?.Dispose();
            _diaryRegisterMirror?.Dispose();
            _invoiceMirror?.Dispose();
            _plannerToast?.Dispose();
            _chatNotifications?.Dispose();
            _qProjectPathMigration?.Dispose();
            _sharedDataRetryTimer?.Dispose();
            _sharedDataFreshnessTimer?.Dispose();
            _floDriveLocks?.Dispose();
            try
            {
                _floSyncTray?.Dispose();
            }
            catch
            {
            }
            _floSync?.Dispose();
            _floDriveHealth?.Dispose();
            _floIndexWorker?.Dispose();
            _floIndexRepo?.Dispose();
            _floNotices?.Dispose();
            _firefliesImporter?.Dispose();
            _automaticEmailBackup?.Dispose();
            _timesheetDiagnosticExporter?.Dispose();
            _permanentTimesheetAuditExporter?.Dispose();
            _plannerSync?.Dispose();
            _db?.Dispose();
            try
            {
                // Setting the event before disposing it wakes any thread still waiting on it.
                _showWindowEvent?.Set();
            }
            catch
            {
            }
            try
            {
                _showWindowEvent?.Dispose();
            }
            catch
            {
            }
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; that case is
                // swallowed so exit continues.
                _instanceMutex?.ReleaseMutex();
            }
            catch
            {
            }
            try
            {
                _instanceMutex?.Dispose();
            }
            catch
            {
            }
            // Disposed only after every Cancel call above, then the base class finishes exit.
            _applicationLifetime.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// A value type with generated equality; Decision defaults to FarmOnlyDecision.Unknown when
        /// not given.
        /// </summary>
        private readonly record struct FarmOnlyStartCheck(
            bool Answered,
            bool FarmOnly,
            bool SignInClosed,
            FarmOnlyDecision Decision = FarmOnlyDecision.Unknown);

        private sealed class DesktopUpdateState
        {
            public Services.DesktopUpdate.DesktopUpdateCloseWatcher Watcher;
            /// <summary>
            /// Starts at DateTime.MinValue.
            /// </summary>
            public DateTime LastCheckAskUtc = DateTime.MinValue;
        }
    }
}
