using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloDrive.Views;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;
using Syderio.Services.DesktopUpdate;
using Syderio.Views;

namespace Syderio
{
    /// <summary>
    /// The Flo drive bootstrap that runs on the first launch, plus the cloud client it needs first,
    /// the short-lived evidence sweep, and the desktop update routing.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Asked when the first run bootstrap ended without a Flo drive: try the setup again,
        /// choose a folder manually, or exit (confirmed once more before exiting).
        /// </summary>
        private static App.FirstRunSetupStep AskWhatToDoWithoutAFloDrive()
        {
            Logger.Warn("First-run bootstrap: the setup window closed without creating the Flo drive.");
            MessageBoxResult answer = MessageBox.Show(
                "The Flo drive was not set up.\n\n"
                + "Syderio still needs the shared SydeRio folder before it can start. You can try again, "
                + "choose the shared folder manually, or exit.\n\n"
                + "Yes = try again (reopens the Flo drive setup)\nNo = choose a folder manually\nCancel = exit Syderio",
                "The Flo drive was not set up",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Yes)
            {
                Logger.Info("First-run bootstrap: user asked to run the Flo drive setup again.");
                return App.FirstRunSetupStep.ReopenSetup;
            }
            if (answer == MessageBoxResult.No)
            {
                Logger.Info("First-run bootstrap: no Flo drive, user chose the manual folder browser.");
                return App.FirstRunSetupStep.ChooseManually;
            }
            MessageBoxResult confirm = MessageBox.Show(
                "Exit Syderio now?\n\nNothing has been changed on this computer. You can run the Flo drive "
                + "setup again next time you open Syderio.",
                "Exit Syderio?", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                Logger.Info("First-run bootstrap: user confirmed exit with no Flo drive set up.");
                return App.FirstRunSetupStep.Exit;
            }
            Logger.Info("First-run bootstrap: exit cancelled, going to the manual folder browser.");
            return App.FirstRunSetupStep.ChooseManually;
        }

        /// <summary>
        /// Prepare the cloud database client the bootstrap reads the company from: open it,
        /// silently restore a saved session, and ask for the sign-in once when there is none.
        /// Skipped inside a farm-only launch, which already asked the same question.
        /// </summary>
        private async Task EnsureCloudClientForBootstrapAsync()
        {
            try
            {
                if (_supabase == null)
                {
                    _supabase = new SupabaseClient(_db);
                    try { await _supabase.InitializeAsync(); }
                    catch (Exception ex) { Logger.Warn("First-run bootstrap: Supabase init failed: " + ex.Message); }
                }
                if (!_supabase.IsSignedIn && _farmCheckSignInAsked)
                {
                    // The farm-only login check already asked once this launch: asking again
                    // in the same breath would be a double prompt.
                    Logger.Info("First-run bootstrap: sign-in skipped, the farm-only login check already asked this launch.");
                }
                else if (!_supabase.IsSignedIn)
                {
                    var restore = await _supabase.RestoreSessionDetailedAsync();
                    var transientRestoreFailure = restore == SupabaseClient.SessionRestoreResult.NoToken
                                                 || restore == SupabaseClient.SessionRestoreResult.Invalid;
                    if (transientRestoreFailure)
                    {
                        var firstEverInstall = string.IsNullOrWhiteSpace(
                            _db.GetSetting("Supabase.RefreshToken"));
                        var signIn = new SignInDialog(_supabase, firstEverInstall,
                                                      false, PrilebexOfficePc()).ShowDialog();
                        _bootstrapSignInPrompted = FirstRunBootstrapPolicy.ShouldSuppressLaterSignInPrompt(
                                                       true, signIn.GetValueOrDefault()
                                                             && _supabase.IsSignedIn);
                        if (!_bootstrapSignInPrompted)
                            Logger.Info("First-run bootstrap: sign-in was not completed. Startup will ask again.");
                    }
                }
                Logger.Info($"First-run bootstrap: cloud client ready (signed in = {_supabase.IsSignedIn}).");
            }
            catch (Exception ex)
            {
                Logger.Warn("First-run bootstrap: could not prepare the cloud client: " + ex.Message);
            }
        }

        /// <summary>
        /// Open the Flo drive setup window as part of the first run bootstrap. False when the
        /// window could not be opened.
        /// </summary>
        private bool OpenFloDriveSetupForBootstrap()
        {
            bool engineeringCompany = TenantContext.IsPrilebexCompany;
            try
            {
                FloDriveWindowForThisCompany().ShowDialog();
                Logger.Info("First-run bootstrap: FloDrive setup window closed.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("First-run bootstrap: FloDrive setup window failed to open: " + ex.Message);
                MessageBox.Show(
                    FirstRunBootstrapPolicy.SetupWindowFailedText(engineeringCompany, ProductPlanPolicy.ProductName(CurrentFace)),
                    "Flo drive setup unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private Window FloDriveWindowForThisCompany()
        {
            if (!FirstRunBootstrapPolicy.UsesEngineeringFloDriveWindow(TenantContext.IsPrilebexCompany))
                return new FloDriveSimpleWindow(_db, _floSync, false);
            return new FloDriveSetupWindow(_db);
        }

        /// <summary>
        /// The Flo drive setup finished but the data folder is not usable yet: pause the
        /// bootstrap on the General wait dialog until the folder has synced.
        /// </summary>
        private (App.FirstRunSetupStep Step, string Path) WaitForGeneralFolderToSync()
        {
            Logger.Info("First-run bootstrap: Flo drive setup finished but the SydeRio data folder is not usable yet. Waiting for the General folder to sync.");
            var (startedAtUtc, aboutAgainCount) = FirstRunBootstrapPolicy.StartWaitAfterSetupPass(DateTime.UtcNow);
            while (true)
            {
                Func<bool> generalSynced = () => TimesheetSync.FindTimesheetsFolder() != null;
                var outcome = FloDriveWaitForGeneralDialog.Show(
                    generalSynced,
                    () => DateTime.UtcNow - startedAtUtc,
                    FirstRunBootstrapPolicy.GeneralSyncWaitLimit,
                    FirstRunBootstrapPolicy.GeneralSyncPollInterval);
                switch (outcome)
                {
                    case FloDriveWaitForGeneralDialog.WaitOutcome.Ready:
                        string settled = TimesheetSync.FindTimesheetsFolder();
                        if (settled != null)
                        {
                            Logger.Info($"First-run bootstrap: General finished syncing after {(DateTime.UtcNow - startedAtUtc).TotalMinutes:F1} min, data folder = {settled}.");
                            return (App.FirstRunSetupStep.Resolved, settled);
                        }
                        Logger.Warn("First-run bootstrap: data folder disappeared right after it was found. Still waiting.");
                        if (++aboutAgainCount >= 3)
                        {
                            Logger.Warn("First-run bootstrap: data folder kept appearing and vanishing. Handing over to the manual folder browser.");
                            return (App.FirstRunSetupStep.ChooseManually, null);
                        }
                        break;
                    case FloDriveWaitForGeneralDialog.WaitOutcome.OpenSetupAgain:
                        Logger.Info("First-run bootstrap: user asked to reopen the Flo drive setup window while waiting.");
                        return (App.FirstRunSetupStep.ReopenSetup, null);
                    case FloDriveWaitForGeneralDialog.WaitOutcome.Exit:
                        Logger.Info("First-run bootstrap: user chose to exit Syderio while waiting for General.");
                        return (App.FirstRunSetupStep.Exit, null);
                    default:
                        Logger.Info("First-run bootstrap: user chose the manual folder browser while waiting for General.");
                        return (App.FirstRunSetupStep.ChooseManually, null);
                }
            }
        }

        /// <summary>
        /// The route decision for a first run with no Flo drive and no data folder, including
        /// the wait for a company the cloud cannot confirm right now. A saved sign-in is
        /// restored before the first cloud question, because the cloud scopes its answers to
        /// who is asking.
        /// </summary>
        private Task<FirstRunRoute> DecideFirstRunRouteAsync(bool qExists, bool qDataFolderValid,
                                                             string detected, bool floDriveConfiguredHere,
                                                             bool tryStoredSignIn)
        {
            return CloudJoinGate.DecideAsync(
                qExists, qDataFolderValid, detected, floDriveConfiguredHere,
                async () =>
                {
                    if (tryStoredSignIn) await TrySilentSignInForCloudJoinAsync();
                    return _supabase != null && _supabase.IsSignedIn;
                },
                async () =>
                {
                    Guid? known = CurrentTenantId ?? await TenantBootstrap.FetchMyTenantIdAsync(_supabase);
                    if (known != null && known.Value != Guid.Empty && CurrentTenantId == null)
                        CurrentTenantId = known;
                    return known;
                },
                (company) => CompanyFileSyncEngine.FetchAsync(_supabase, company),
                (company, answer) =>
                {
                    // Save the company's own answer before anything else decides, so the drive
                    // setup inside this same launch already knows it.
                    _db?.SetSetting(CompanyFileSyncEngine.SettingKey(company), answer.Engine);
                    Logger.Info("[CloudJoin] company file-sync engine: " + answer.Engine + ".");
                    _cloudJoinAnswer = answer;
                    CompanyDriveBootstrap.ApplyAnswer(_db, company, answer);
                });
        }

        /// <summary>
        /// Decide the first run route, and while the company cannot be checked yet offer the
        /// sign-in once, then ask whether to check again. Null when the person stops waiting.
        /// </summary>
        private async Task<FirstRunRoute?> WaitForFirstRunRouteAsync(bool qExists, bool qDataFolderValid,
                                                                     string detected, bool floDriveConfiguredHere)
        {
            bool signInOffered = false;
            while (true)
            {
                FirstRunRoute route = await DecideFirstRunRouteAsync(
                    qExists, qDataFolderValid, detected, floDriveConfiguredHere, tryStoredSignIn: true);
                if (route != FirstRunRoute.WaitForCloud) return route;
                if (!signInOffered && (_supabase == null || !_supabase.IsSignedIn))
                {
                    signInOffered = true;
                    Logger.Info("First-run bootstrap: not signed in, so the company is not known. Asking for the sign-in first.");
                    await EnsureCloudClientForBootstrapAsync();
                    continue;
                }
                Logger.Info("First-run bootstrap: the company could not be checked yet. Asking to check again.");
                if (MessageBox.Show(FirstRunBootstrapPolicy.CloudCheckWaitText(ProductPlanPolicy.ProductName(CurrentFace)),
                                    "Checking your company",
                                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                    return null;
                if (_supabase == null || !_supabase.IsSignedIn) await EnsureCloudClientForBootstrapAsync();
            }
        }

        /// <summary>
        /// Restore a stored sign-in without any window before the first cloud question: only when
        /// nobody is signed in yet and a refresh token is saved on this PC.
        /// </summary>
        private async Task TrySilentSignInForCloudJoinAsync()
        {
            try
            {
                if (_supabase != null && _supabase.IsSignedIn) return;
                if (string.IsNullOrWhiteSpace(_db?.GetSetting("Supabase.RefreshToken"))) return;
                if (_supabase == null)
                {
                    _supabase = new SupabaseClient(_db);
                    try { await _supabase.InitializeAsync(); }
                    catch (Exception ex) { Logger.Warn("[CloudJoin] Supabase init failed: " + ex.Message); }
                }
                var restore = await _supabase.RestoreSessionDetailedAsync();
                Logger.Info($"[CloudJoin] stored sign-in restore before the first question: {restore}.");
            }
            catch (Exception ex)
            {
                Logger.Warn("[CloudJoin] stored sign-in could not be restored: " + ex.Message);
            }
        }

        /// <summary>
        /// The cloud-join branch of the first-run bootstrap: make sure the company drive and its
        /// system folder exist, opening the drive setup window when the drive is missing.
        /// </summary>
        private async Task<(App.FirstRunBootstrapOutcome Outcome, string DataPath)> RunCloudJoinFirstRunAsync(bool askFirst)
        {
            Logger.Info("[CloudJoin] this company joins through the cloud: no Resilio, no wait for the General folder.");
            if (!await RunCompanyDriveLetterStepAsync())
                return (App.FirstRunBootstrapOutcome.Exit, null);
            if (askFirst && !System.IO.Directory.Exists(CompanyDrive.Current.RootWithSlash))
            {
                var openPrompt = MessageBox.Show(
                    FirstRunBootstrapPolicy.CloudJoinPromptTextFor(CompanyDrive.Current,
                                                                   ProductPlanPolicy.ProductName(CurrentFace)),
                    FirstRunBootstrapPolicy.CloudJoinPromptTitleFor(CompanyDrive.Current),
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
                if (openPrompt != MessageBoxResult.Yes)
                {
                    Logger.Info($"[CloudJoin] opening prompt answered {openPrompt}. Going to the manual folder browser.");
                    return (App.FirstRunBootstrapOutcome.ChooseManually, null);
                }
            }
            if (askFirst) await EnsureCloudClientForBootstrapAsync();
            string root = CompanyDrive.Current.DesktopRoot;
            string sysRoot = SyderioSystemLayout.SystemRoot(root);
            int fixPasses = 0;
            while (true)
            {
                bool driveReady = System.IO.Directory.Exists(CompanyDrive.Current.RootWithSlash);
                bool onThisMachine = driveReady && FloDriveBelongsToThisMachine();
                bool systemFolderReady = driveReady && System.IO.Directory.Exists(sysRoot)
                                         && NativeCompanyFolder.IsNativeSite(root, null, null);
                FirstRunBootstrapPolicy.CloudJoinStep step
                    = FirstRunBootstrapPolicy.NextCloudJoinStep(driveReady, onThisMachine, systemFolderReady);
                if (step == FirstRunBootstrapPolicy.CloudJoinStep.Done)
                {
                    Logger.Info("[CloudJoin] the Flo drive and the company system folder are ready. Starting without waiting for General.");
                    return (App.FirstRunBootstrapOutcome.Resolved, AppConstants.FloDriveDataPath);
                }
                if (step == FirstRunBootstrapPolicy.CloudJoinStep.MakeSystemFolder)
                {
                    string sysFailure = ++fixPasses > 2 ? "the system folder could not be confirmed" : MakeCloudJoinSystemFolder();
                    if (sysFailure == null) continue;
                    Logger.Warn("[CloudJoin] system folder step failed: " + sysFailure);
                    MessageBox.Show("Syderio could not prepare your company's folder on the Flo drive (" + CompanyDrive.Current.Root + ").\n\n"
                                    + sysFailure + "\n\nSyderio will close. Open it again to retry.",
                                    "Could not prepare the company folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return (App.FirstRunBootstrapOutcome.Exit, null);
                }
                if (step == FirstRunBootstrapPolicy.CloudJoinStep.CreateFloDrive)
                {
                    if (!OpenFloDriveSetupForBootstrap())
                        return (App.FirstRunBootstrapOutcome.ChooseManually, null);
                    if (System.IO.Directory.Exists(CompanyDrive.Current.RootWithSlash)
                        && FloDriveBelongsToThisMachine()) continue;
                }
                FirstRunSetupStep dismissed = AskWhatToDoWithoutAFloDrive();
                if (dismissed == App.FirstRunSetupStep.ReopenSetup) continue;
                return (dismissed == App.FirstRunSetupStep.Exit
                    ? App.FirstRunBootstrapOutcome.Exit
                    : App.FirstRunBootstrapOutcome.ChooseManually, null);
            }
        }

        /// <summary>
        /// Create the company system folder on the drive and mark the drive as the company's
        /// native site. Returns null on success, otherwise the reason it failed.
        /// </summary>
        private static string MakeCloudJoinSystemFolder()
        {
            string root = CompanyDrive.Current.DesktopRoot;
            string soft = SyderioSystemFolder.EnsureCreated(root);
            if (!System.IO.Directory.Exists(SyderioSystemLayout.SystemRoot(root)))
                return soft ?? "the system folder was not made";
            if (soft != null) Logger.Warn("[CloudJoin] system folder: " + soft);
            return NativeCompanyFolder.Mark(root);
        }

        /// <summary>Whether this drive's company is cloud-only, for FloSync, from the saved engine answer and the data folder.</summary>
        private bool CloudCompanyForFloSync(string dataFolder)
        {
            try
            {
                return CompanyFileSyncEngine.UseCloudCompany(
                    CurrentTenantId is Guid t
                        ? _db?.GetSetting(CompanyFileSyncEngine.SettingKey(t))
                        : null,
                    NativeCompanyFolder.IsNativeDataFolder(dataFolder));
            }
            catch { return false; }
        }

        /// <summary>
        /// The company's own file-sync engine, refreshed at every start so a change made in the
        /// cloud is picked up instead of staying on whatever it was at first join.
        /// </summary>
        private async Task RefreshCompanyFileSyncEngineAsync()
        {
            try
            {
                if (CurrentTenantId is not Guid tenant) return;
                CompanyEngineAnswer answer = await CompanyFileSyncEngine.FetchAsync(_supabase, tenant);
                if (!answer.Known) return; // cloud unreadable: keep the saved answer
                string key = CompanyFileSyncEngine.SettingKey(tenant);
                if (string.Equals(_db?.GetSetting(key), answer.Engine, StringComparison.Ordinal)) return;
                _db?.SetSetting(key, answer.Engine);
                Logger.Info("[CloudJoin] the company's file-sync engine is now " + answer.Engine
                            + ". FloSync follows it at the next start.");
            }
            catch (Exception ex) { Logger.Info("[CloudJoin] the company's file-sync engine could not be refreshed: " + ex.Message); }
        }

        /// <summary>
        /// Explain the wait in the tray balloon while a cloud-joined install has not received
        /// the company's project and employee lists yet.
        /// </summary>
        private void ShowCloudJoinStatusIfNeeded(string dataFolder)
        {
            try
            {
                if (!NativeCompanyFolder.IsNativeDataFolder(dataFolder))
                {
                    return;
                }
                TimesheetSync sync = _sync;
                bool companyReady = sync != null &&
                    (System.IO.File.Exists(sync.SharedRead(System.IO.Path.Combine("Global", "projects.csv"))) ||
                     System.IO.File.Exists(sync.SharedRead(System.IO.Path.Combine("Global", "employees.csv"))));
                string line = FirstRunBootstrapPolicy.CloudJoinStatus(true, companyReady);
                if (line == null) return;
                Logger.Info("[CloudJoin] " + line);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { _trayIcon?.ShowBalloonTip(20_000, "Joining your company", line, System.Windows.Forms.ToolTipIcon.Info); }
                    catch { }
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                Logger.Warn("[CloudJoin] status notice could not be shown: " + ex.Message);
            }
        }

        /// <summary>Shared-workflow evidence root for the current data folder, or null on a farm-only
        /// PC or when the data folder is not the canonical shared one.</summary>
        internal static string SharedWorkflowEvidenceRoot()
        {
            App app = Application.Current as App;
            if (app == null || app._farmOnly) return null;
            DataFolderStatus status = DataFolderState;
            if (status == null || !status.IsCanonical) return null;
            return SharedWorkflowEvidence.RootFor(status.Path);
        }

        private void PruneSharedWorkflowEvidence()
        {
            try
            {
                TimesheetSync sync = _sync;
                string root = SharedWorkflowEvidenceRoot();
                if (sync == null || root == null) return;

                bool owner = IsTenantOwner || sync.IsOwner;
                int removed = SharedWorkflowEvidence.RunRetention(
                    root, sync.UserName, Environment.MachineName, DateTimeOffset.UtcNow, owner);
                if (removed > 0)
                    Syderio.Helpers.Logger.Info($"[WorkflowEvidence] removed {removed} old shared audit file(s).");
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn("[WorkflowEvidence] retention failed: " + ex.Message);
            }
        }

        private void PruneShortLivedEvidence()
        {
            PruneSharedWorkflowEvidence();
            try
            {
                SyderioDatabase db = _db;
                if (db == null) return;
                DateTime cutoffUtc = ConversationEvidenceRetention.GetCutoffUtc(DateTimeOffset.UtcNow).UtcDateTime;
                int chat = db.PruneConversationEvidenceBefore(cutoffUtc);
                int screen = db.PruneActivityDeepContextBefore(cutoffUtc);
                int blockNotes = db.PruneAiBlockNotesBefore(DateTime.UtcNow - AiBlockNoteRetention);
                int slotOutcomes = db.PruneAiSlotOutcomesBefore(DateTime.UtcNow - AiBlockNoteRetention);

                // Every Person has their own private local evidence store, swept the same way.
                Syderio.Modules.TimeTracker.Services.TimesheetPerson.ForEachPersonStore(
                    Syderio.Modules.TimeTracker.Services.TimesheetPerson.PeopleRoot, _personDb, person =>
                    {
                        chat += person.PruneConversationEvidenceBefore(cutoffUtc);
                        screen += person.PruneActivityDeepContextBefore(cutoffUtc);
                        blockNotes += person.PruneAiBlockNotesBefore(DateTime.UtcNow - AiBlockNoteRetention);
                        slotOutcomes += person.PruneAiSlotOutcomesBefore(DateTime.UtcNow - AiBlockNoteRetention);
                    });
                if (slotOutcomes > 0) Logger.Info($"[AiSlotOutcomes] removed {slotOutcomes} old slot outcome(s).");
                if (chat > 0 || blockNotes > 0)
                    Logger.Info($"[ConversationEvidence] removed {chat} old chat capture(s) and {blockNotes} old block description(s).");
                if (screen > 0) Logger.Info($"[ConversationEvidence] cleared old screen context from {screen} activity row(s).");
            }
            catch (Exception ex)
            {
                Logger.Warn("[ConversationEvidence] sweep failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Watch for the silent update service asking Syderio to save and close for a newer build.
        /// </summary>
        private void StartDesktopUpdateCloseWatcher()
        {
            try
            {
                if (_desktopUpdate.Watcher == null)
                    _desktopUpdate.Watcher = new DesktopUpdateCloseWatcher(
                        DesktopUpdatePaths.Production, () => Dispatcher.BeginInvoke(new Action(OnDesktopUpdateCloseRequested)), null, null);
                _desktopUpdate.Watcher.Start();
            }
            catch (Exception ex)
            {
                Logger.Warn("[DesktopUpdate] the close watcher could not start: " + ex.Message);
            }
        }

        /// <summary>
        /// The update service is ready to install a newer build than this one. Save, clean up, and
        /// close, so the service can put the new version on. If something keeps Syderio open (a
        /// meeting still recording, a move of files under way), it is left running and the service
        /// asks again on its next run.
        /// </summary>
        private void OnDesktopUpdateCloseRequested()
        {
            if (_shuttingDown) return;
            Logger.Info("[DesktopUpdate] the silent update service asked Syderio to save and close for an update.");
            // A move still under way would be abandoned half made: decline now, the service asks
            // again at its next run.
            if (_floSync?.UpdateHeldBy() is string busyProject)
            {
                Logger.Info("[DesktopUpdate] Syderio stays open: the move of \"" + busyProject
                            + "\" is under way on this PC and a restart would start its count again. The service asks again at its next run.");
                return;
            }
            if (!PrepareForUpdateExit())
            {
                // A meeting recording is still being written.
                Logger.Info("[DesktopUpdate] Syderio stays open: a meeting recording is not finished. The service asks again at its next run.");
                return;
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// True when the silent update service is present and will take care of a newer build, so
        /// Syderio should NOT also put up the Windows "Update available" window.
        /// </summary>
        private bool SilentUpdateServiceHandles(string when)
        {
            try
            {
                DesktopUpdatePaths paths = DesktopUpdatePaths.Production;
                DesktopUpdateDecision decision = DesktopUpdateRouting.Decide(
                    DesktopUpdateTaskProbe.Probe("Syderio - Desktop Update", "\\"),
                    DesktopUpdateRouting.ReadLastRunUtc(paths),
                    DateTime.UtcNow);

                if (decision.Route != DesktopUpdateRoute.WaitForService)
                {
                    Logger.Info($"[DesktopUpdate] {when}: no silent update service on this PC ({decision.Health}), the Windows prompt is used.");
                    return false;
                }

                Logger.Info($"[DesktopUpdate] {when}: a newer build is on offer and the silent update service installs it ({decision.Health}).");
                // Ask the service to look now, at most once every few minutes.
                if (DateTime.UtcNow - _desktopUpdate.LastCheckAskUtc >= TimeSpan.FromMinutes(5))
                {
                    _desktopUpdate.LastCheckAskUtc = DateTime.UtcNow;
                    AskForUpdateCheck(paths);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("[DesktopUpdate] the update service could not be checked, the Windows prompt is used: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Leave a request for the update service to look for a newer build now, instead of
        /// waiting for its next run. Nothing depends on it landing.
        /// </summary>
        private static void AskForUpdateCheck(DesktopUpdatePaths paths)
        {
            try
            {
                if (Directory.Exists(Path.GetDirectoryName(paths.CheckRequestInbox)))
                    File.WriteAllText(paths.CheckRequestInbox, "check");
            }
            catch (Exception ex)
            {
                Logger.Info("[DesktopUpdate] the check request could not be left in the inbox: " + ex.Message);
            }
        }

        /// <summary>
        /// The installer file in the shared update folder this PC needs, or null when the update
        /// source does not use the folder, the installer is missing or suspicious, or this PC is
        /// already current.
        /// </summary>
        private string FindNeededInstaller()
        {
            if (UpdateSourceNow() == UpdateSource.Bucket) return null;
            if (!UpdateSourcePolicy.UseFolderInstaller(UpdateSourceNow(), UpdateFallbackNow(), null, null)) return null;
            string folder = _sync?.GetUpdateFolder();
            // _sync may not exist yet, so fall back to the shared installer location directly.
            if (folder == null && _sync == null)
            {
                try { folder = AppConstants.BestInstallerFolder(); } catch { folder = null; }
            }
            if (folder == null) return null;
            string sharedInstaller = Path.Combine(folder, "Syderio-Setup.exe");
            if (!File.Exists(sharedInstaller)) return null;
            long sharedSize = new FileInfo(sharedInstaller).Length;
            if (sharedSize < 1000000L || sharedSize > 500000000L)
            {
                Logger.Warn($"Update file rejected: suspicious size {sharedSize} bytes");
                return null;
            }
            string candidateVersion = ReadVersionMetadata(sharedInstaller);
            if (!UpdateSourcePolicy.UseFolderInstaller(UpdateSourceNow(), UpdateFallbackNow(),
                                                       _cloudUpdater?.PrimaryVersion, candidateVersion))
                return null;
            var running = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (string.IsNullOrEmpty(running) || !File.Exists(running)) return null;
            if (!UpdateVersionPolicy.ShouldUpdate(
                    candidateVersion,
                    FloDriveEdition.EffectiveInstalledVersion(
                        ReadVersionMetadata(running) ?? AppVersion,
                        FloDriveEdition.RunningInstallIsComplete),
                    File.GetLastWriteTime(sharedInstaller),
                    File.GetLastWriteTime(running))) return null;
            return sharedInstaller;
        }
    }
}
