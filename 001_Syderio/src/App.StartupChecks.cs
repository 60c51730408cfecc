using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using System.Windows;
using Path = System.IO.Path;
using Microsoft.Data.Sqlite;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;

namespace Syderio;

public partial class App : Application
{
    private async Task LoadAccessSnapshotAsync()
    {
        try
        {
            // Signed out or no client gives an empty map, so every permission reads as absent
            // rather than keeping an older snapshot.
            if (_supabase == null || !_supabase.IsSignedIn) { AccessLevels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); return; }
            using var http = _supabase.CreateAuthenticatedHttp();
            var resp = await http.PostAsync("/rest/v1/rpc/my_access_snapshot",
                new StringContent("{}", Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode)
            {
                AccessLevels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Logger.Warn($"Access snapshot load failed ({(int)resp.StatusCode}).");
                return;
            }
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The map is swapped in whole only after parsing, so readers never see a half-filled
            // dictionary; a non-array body yields an empty map.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in doc.RootElement.EnumerateArray())
                {
                    // Rows without a key are dropped; a later row with the same key, in any
                    // casing, overwrites the earlier one.
                    var key = row.TryGetProperty("permission_key", out var pk) ? pk.GetString() : null;
                    var lvl = row.TryGetProperty("access_level", out var al) ? al.GetString() : null;
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    // Missing level -> treat as off (fail closed).
                    dict[key] = string.IsNullOrWhiteSpace(lvl) ? "off" : lvl;
                }
            }
            AccessLevels = dict;
            Logger.Info($"Access snapshot loaded: {dict.Count} permission(s).");
        }
        catch (Exception ex)
        {
            Logger.Warn("Access snapshot load failed: " + ex.Message);
            AccessLevels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // The Q: migration preconditions are the same on every signed-in path. Startup, the
    // identity gate, and the in-app first-sign-in path must all ensure them, instead of the
    // Q: path lines landing only inside StartInvoiceMirrorAsync.
    private async Task EnsureQPathMigrationDependenciesAsync()
    {
        if (_supabase?.IsSignedIn != true || _db == null) return;
        // Serialises concurrent callers so the folder templates and lookup are built once; the
        // gate is released in finally even when a step throws.
        await _qPathDependencyGate.WaitAsync();
        try
        {
        // Built only once per run and only when a tenant is known; a failed load leaves it null so
        // the next call tries again.
        if (FolderTemplates == null)
        {
            try
            {
                Guid? ftTenant = Syderio.Services.TenantContext.Current;
                if (ftTenant.HasValue)
                {
                    Guid ftTenantId = ftTenant.GetValueOrDefault();
                    var loadedTemplates = new FolderTemplateService(_supabase, _db, ftTenantId);
                    await loadedTemplates.LoadAsync();
                    // My own overrides before the migration below reads them.
                    await loadedTemplates.LoadMyProjectPathOverridesAsync();
                    FolderTemplates = loadedTemplates;
                }
            }
            catch (Exception ftEx) { Logger.Warn("Folder templates could not be loaded: " + ftEx.Message); }
        }
        if (_projectNameLookup == null) _projectNameLookup = new Modules.Invoice.Services.ProjectNameLookup(_supabase);
        await _projectNameLookup.PreloadAsync();
        // Captured in a local so the policy delegates keep this lookup even if the field is later
        // replaced.
        var guardLookup = _projectNameLookup;
        TimeBlockPolicy.KnownProjectLookup = name =>
        {
            var canonical = guardLookup.TryGetCanonicalName(name);
            // An unknown name that the sync store still knows asks the lookup to refresh, but this
            // call still returns null; the refreshed list only helps later calls.
            if (canonical == null && _sync?.FindProject(name) != null) guardLookup.RequestRefresh();
            return canonical;
        };
        TimeBlockPolicy.KnownProjectsLoaded = () => guardLookup.IsLoaded;
        try { if (_sync != null) ProjectResolver.KnownProjects = guardLookup.BookableOnly(_sync.SharedProjectNames()); }
        catch (Exception narrowEx) { Logger.Warn("Resolver project list not narrowed to cloud projects: " + narrowEx.Message); }
        }
        catch (Exception qEx)
        {
            Logger.Warn("Q: project-path dependencies are not ready yet: " + qEx.Message);
        }
        finally
        {
            _qPathDependencyGate.Release();
        }
    }

    /// <summary>
    /// Start mirroring invoice_batches from Supabase into local SQLite so
    /// the Invoice module's "pull from SQLite" path finds them.
    /// </summary>
    private async Task StartInvoiceMirrorAsync()
    {
        try
        {
        if (_supabase == null) return;
        await EnsureQPathMigrationDependenciesAsync();
        // Still null here means the dependencies step could not build the lookup, and every worker
        // below needs it.
        if (_projectNameLookup == null) return; // SupabaseClient never configured this run
        await LoadCloudPmProjectsAsync();
        _invoiceMirror = new Modules.Invoice.Services.InvoiceMirrorWorker(_projectNameLookup);
        _invoiceMirror.Start();
        Logger.Info("InvoiceMirrorWorker started.");

        // Mirror local TimeEntryBlock to Supabase. Face 2 only: Face 1 must
        // not write captured time into the shared store.
        if (_sync != null && FaceCapturesTime)
        {
            // A visitor signed in as a person writes to that person's OWN queue folder, so one
            // visitor never overwrites another's blocks. A visitor whose own store is not open
            // gets no mirror at all, so a visit never writes into the account owner's store.
            try
            {
                // The person id is only taken when the visitor's own sync instance is open.
                var visitorPerson = _personSync != null ? _timesheetSession?.PersonId : null;
                // A visitor is only mirrored when their own store is open; otherwise no mirror is
                // built, so their time cannot reach the owner's store.
                if (_timesheetSession?.IsVisitor == true && visitorPerson == null)
                {
                    // Never mirror an identified visit into the account owner's writer.
                    Logger.Warn("TimeEntriesCloudMirror not attached: the signed-in person's store could not be opened; their time is kept and moved at the next start.");
                }
                else
                {
                    // Null for the account owner, which gives the mirror its default queue folder.
                    var personQueueFolder = visitorPerson == null ? null
                        : Syderio.Modules.TimeTracker.Services.TimesheetPerson.PersonQueueFolder(
                            Syderio.Modules.TimeTracker.Services.TimesheetPerson.VisitorQueueRoot, visitorPerson);
                    _timeEntriesCloudMirror = new Modules.TimeTracker.Services.TimeEntriesCloudMirror(_supabase, _projectNameLookup,
                        personQueueFolder);
                    if (visitorPerson != null && _personSync != null)
                    {
                        _timeEntriesCloudMirror.SetPersonStore(visitorPerson,
                            Syderio.Modules.TimeTracker.Services.TimesheetPerson.VisitorBannerText(
                                _personSync.UserName, _sync.UserName));
                        // The user name is copied into a local so the failure report keeps naming
                        // this person even if the sync field changes later.
                        string visitorAuditUser = _personSync.UserName;
                        _timeEntriesCloudMirror.FailedDaysReport = rows =>
                            new Syderio.Services.CloudFailedDaysAudit(visitorAuditUser).Write(rows);
                        _personSync.AttachCloudMirror(_timeEntriesCloudMirror);
                        Logger.Info("TimeEntriesCloudMirror attached for the signed-in person's own store.");
                    }
                    else
                    {
                        ApplyTimesheetOwner(_timeEntriesCloudMirror);
                        string failedAuditUser = _sync.UserName;
                        _timeEntriesCloudMirror.FailedDaysReport = rows =>
                            new Syderio.Services.CloudFailedDaysAudit(failedAuditUser).Write(rows);
                        _timeEntriesCloudMirror.ReviewBanner =
                            Syderio.Modules.TimeTracker.Services.VisitorTimeMigration.ReviewBannerText(
                                Syderio.Modules.TimeTracker.Services.VisitorTimeMigration.ReadReviewDays(
                                    Syderio.Modules.TimeTracker.Services.VisitorTimeMigration.ReviewFolder),
                                DateTime.Today);
                        _sync.AttachCloudMirror(_timeEntriesCloudMirror);
                        // The owner attachment is recorded in the ledger only when uploads are not
                        // blocked.
                        if (!_timeEntriesCloudMirror.UploadsBlocked)
                            _sessionLedger?.MarkOwnerMirrorAttached();
                        Logger.Info("TimeEntriesCloudMirror attached.");
                    }
                    // Without a known tenant the flush is left for later; queued blocks stay in
                    // the queue.
                    if (Syderio.Services.TenantContext.IsKnown)
                        _timeEntriesCloudMirror.RequestFlush();
                }
            }
            catch (Exception tcwEx) { Logger.Warn("TimeEntriesCloudMirror attach failed: " + tcwEx.Message); }

            // Construct the cloud reader, then fire the staff-map fetch +
            // cloud→SQLite seed in the background.
            try
            {
                _timesheetCloudReader = new Modules.TimeTracker.Services.TimesheetCloudReader(_supabase, _projectNameLookup);
                // Fire and forget: exceptions inside this task are not caught here and do not
                // reach the catch below.
                _ = Task.Run(async () =>
                {
                    await _timesheetCloudReader.InitStaffMapAsync().ConfigureAwait(false);
                    // The session sync, not the account owner's: for a visit this seeds the
                    // visitor's own store, and nothing when that store is not open.
                    var seedSync = SessionTimesheetSync;
                    // Re-checked inside the task because the session may have changed since the
                    // mirror was attached.
                    bool visitorStoreMissing = _timesheetSession?.IsVisitor == true && _personSync == null;
                    // Seeding is skipped while uploads are blocked, so cloud rows are not pulled
                    // into a store that cannot push back.
                    if (seedSync != null && !visitorStoreMissing && _timeEntriesCloudMirror?.UploadsBlocked != true)
                        await seedSync.SeedLocalFromCloudAsync(_supabase, _projectNameLookup).ConfigureAwait(false);
                });
                Logger.Info("TimesheetCloudReader constructed; InitStaffMap + Seed running in background.");
            }
            catch (Exception tcrEx) { Logger.Warn("TimesheetCloudReader construction failed: " + tcrEx.Message); }

            // A visitor's cloud time is person-scoped, not account-scoped, so the account
            // owner's own CSVs must neither show as a verification candidate nor be reported
            // as lost.
            if (_timesheetSession?.IsVisitor != true)
            {
                StartCsvRepair();
                StartTimesheetRecovery();
                StartLostBlocksAudit();
            }
        }

        // Seed the pending-stage queue from anything left behind by a prior run/crash, then
        // drain queued stage changes to the cloud when the operator's userId is known.
        if (_db != null)
        {
            _projectStageService = new Modules.Invoice.Services.ProjectStageService(_supabase, _db, _plannerSync);
            try
            {
                // A user id that is not a GUID skips the drain; pending stage changes stay queued
                // for a later run.
                if (Guid.TryParse(_supabase.CurrentUser?.Id, out var stageUid))
                    await _projectStageService.DrainPendingAsync(stageUid);
            }
            catch (Exception dpsEx) { Logger.Warn("DrainPendingStageActions failed: " + dpsEx.Message); }
        }

        // Build the in-memory resolver index. Deferred to here so project-name
        // resolution sees the cloud mirror (not just the local seed), and
        // runHistoricCleanup:true so the start-up build also runs the pending
        // historic allocation cleanup once the index is in place.
        RebuildResolverIndex(runHistoricCleanup: true);

        // Email Archive: run the one-off migration if needed, then rebuild the cache.
        if (_db != null && FolderTemplates != null && _projectNameLookup != null)
        {
            Guid? archiveTenant = Syderio.Services.TenantContext.Current;
            if (archiveTenant.HasValue)
            {
                Guid archiveTenantId = archiveTenant.GetValueOrDefault();
                // The tenant id is copied before the task starts so a tenant switch mid-run cannot
                // change which tenant is migrated.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Migration runs before the rebuild so the cache is built from migrated
                        // data.
                        await Modules.EmailArchive.Services.EmailArchiveCacheRebuilder.RunMigrationIfNeededAsync(
                            _db, _supabase, FolderTemplates, _projectNameLookup, archiveTenantId, IsTenantOwner).ConfigureAwait(false);
                        await Modules.EmailArchive.Services.EmailArchiveCacheRebuilder.RebuildAsync(
                            _db, _supabase, FolderTemplates, _projectNameLookup, archiver: null, tenantId: archiveTenantId).ConfigureAwait(false);
                    }
                    catch (Exception ex) { Logger.Warn("EmailArchive cache bootstrap failed: " + ex.Message); }
                });
            }
        }
        }
        catch (Exception startEx)
        {
            Logger.Warn("InvoiceMirrorWorker start failed: " + startEx.Message);
        }
    }

    private static bool IsFloDriveQHealthy()
    {
        try
        {
            var state = Modules.FloDrive.Services.FloDriveMachineState.Load();
            // Only VHD mode counts as healthy; a missing state or native mode returns false, as
            // does any exception.
            if (state == null || !state.IsVhdMode) return false;
            var inspect = Modules.FloDrive.Services.FloDriveDriveMapper.InspectVhd(
                state.Letter, state.VhdPath, state.VolumeSerial);
            return inspect.IsFloDrive;
        }
        catch { return false; }
    }

    private static string FloDriveVhdPathForReport(string savedVhdPath)
    {
        try
        {
            var state = Modules.FloDrive.Services.FloDriveMachineState.Load();
            // The machine state wins over the saved path; the saved path is returned only when the
            // state could not be read as VHD or native.
            if (state != null && state.IsVhdMode && !string.IsNullOrWhiteSpace(state.VhdPath))
                return state.VhdPath;
            // The marker reset to Native: there is no VHDX path to report.
            if (state != null && !state.IsVhdMode) return null;
        }
        catch { return null; }
        return savedVhdPath;
    }

    /// <summary>Shows the Q: repair wait window, or brings the open one forward.</summary>
    private void ShowFloDriveRepairWaitWindow()
    {
        try
        {
            // At most one repair window; a second request just brings the open one forward.
            if (_floDriveRepairWindow != null) { _floDriveRepairWindow.Activate(); return; }
            var window = new Modules.FloDrive.Views.FloDriveRepairWaitWindow(
                new Modules.FloDrive.Services.FloDriveRepairWaitSession(
                    () => _floDriveStartupRecovering,
                    () => _floDriveStartupUnhealthySinceUtc,
                    () => _floDriveLatestMountSummary,
                    () =>
                    {
                        Modules.FloDrive.Services.FloDriveSystemHealthRuntime.QueueMountRequestFile(
                            @"C:\ProgramData\Syderio\FloDriveRequests\mount.request");
                        Logger.Warn("FloDrive protected mount request queued from the Q: repair window.");
                        return true;
                    }));
            // Clearing the field on close lets the next request open a fresh window.
            window.Closed += (_, _) => _floDriveRepairWindow = null;
            _floDriveRepairWindow = window;
            window.Show();
            window.Activate();
        }
        catch (Exception ex)
        {
            Logger.Warn("Q: repair window could not be shown: " + ex.Message);
        }
    }

    private static bool BackingRootExists(string vhdPath)
    {
        try
        {
            var root = Path.GetPathRoot(vhdPath);
            // A relative path has no root and counts as absent.
            return !string.IsNullOrWhiteSpace(root) && Directory.Exists(root);
        }
        catch { return false; }
    }

    private bool ShowFloDriveRepairEscapeHatch(bool backingConfirmedAbsent)
    {
        try
        {
            var result = MessageBox.Show(
                (backingConfirmedAbsent
                    ? "Syderio could not find your Flo drive's storage file. This usually means its disk was removed, renamed, or the wrong disk is now connected."
                    : "Syderio has been trying to bring your Flo drive back for a while without success.")
                + "\n\nFile syncing has been safely paused so nothing is lost while this is sorted out.\n\n"
                + "Yes = open the Flo drive repair tool\n"
                + "No = keep waiting\n"
                + "Cancel = exit Syderio",
                "Your Flo drive needs attention",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                Logger.Warn("User chose to exit Syderio from the Flo drive repair escape hatch.");
                // Returns false only on exit so the caller stops waiting; every other answer, and
                // any failure, keeps it waiting.
                ExitApplication();
                return false;
            }
            if (result == MessageBoxResult.Yes)
            {
                try { if (_db != null) FloDriveWindowForThisCompany().ShowDialog(); }
                catch (Exception ex) { Logger.Warn("Flo drive repair window failed to open: " + ex.Message); }
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("Flo drive repair escape hatch failed: " + ex.Message);
            return true;
        }
    }

    private void ShowDataFolderMigrationNoticeIfNeeded()
    {
        try
        {
            bool shown = _db?.GetSetting("DataFolder.MigratedToQNoticeShown") == "true";
            if (!Services.DataFolderPolicy.ShouldShowMigrationNotice(_dataFolderMigratedThisLaunch, shown))
                return;
            // Marked shown before the balloon is queued, so a failing balloon is never retried on
            // later launches.
            _db?.SetSetting("DataFolder.MigratedToQNoticeShown", "true");
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _trayIcon?.ShowBalloonTip(
                        20000,
                        "Your shared company folder has moved",
                        "Syderio now reads the shared company folder from Q:\\General\\SydeRio. Your project list and settings are current again.",
                        System.Windows.Forms.ToolTipIcon.Info);
                }
                catch { }
            }), DispatcherPriority.ApplicationIdle);
        }
        catch (Exception ex)
        {
            Logger.Warn("[DataFolder] migration notice could not be shown: " + ex.Message);
        }
    }

    // ========================================
    // DATA FOLDER DISCOVERY
    // ========================================

    /// <summary>
    /// Returns the data folder, or null when the person cannot or does not want to provide one
    /// (the caller must then exit — Syderio cannot run without the SydeRio folder).
    /// Order: saved setting -> one-off value saved under the old casing -> auto-detect under Q: ->
    /// guided first-run setup (cloud join or Flo drive setup, when the route calls for it) ->
    /// browse dialog with an explicit exit offer.
    /// </summary>
    private async Task<string> FindAndValidateDataFolderAsync()
    {
        var stored = _db.GetSetting("DataFolder");
        if (!string.IsNullOrWhiteSpace(stored) && stored.StartsWith(
                Modules.FloSync.Services.CompanyDrive.Current.RootWithSlash,
                StringComparison.OrdinalIgnoreCase))
        {
            var selectedState = Modules.FloDrive.Services.FloDriveMachineState.Load();
            // A saved Q: folder is trusted only if the drive root exists and, in VHD mode, is
            // either substituted or verified as the Flo drive.
            bool driveUnavailable = !System.IO.Directory.Exists(Modules.FloSync.Services.CompanyDrive.Current.RootWithSlash)
                || (selectedState != null && selectedState.IsVhdMode
                    && !Modules.FloDrive.Services.FloDriveDriveMapper.IsSubstConfigured(Modules.FloSync.Services.CompanyDrive.Current.Letter)
                    && !Modules.FloDrive.Services.FloDriveDriveMapper.InspectVhd(
                        selectedState.Letter, selectedState.VhdPath, selectedState.VolumeSerial).IsFloDrive);
            if (driveUnavailable)
            {
                MessageBox.Show(
                    "The Flo drive is temporarily unavailable.\n\nSyderio is protecting the shared files and Windows is trying to reconnect " + Modules.FloSync.Services.CompanyDrive.Current.Root + ". Your saved folder has not been changed. Please reopen Syderio once " + Modules.FloSync.Services.CompanyDrive.Current.Root + " appears in This PC.",
                    "Flo drive is reconnecting", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning null makes the caller exit, leaving the saved setting untouched rather
                // than falling into detection or setup.
                return null;
            }
        }

        // Named migration seam: the policy decides between the stored folder and the
        // canonical Q: folder, and reports when this PC is switched forward.
        var decision = Services.DataFolderPolicy.Choose(
            stored,
            !string.IsNullOrWhiteSpace(stored) && TimesheetSync.IsValidTimesheetsFolder(stored),
            AppConstants.FloDriveDataPath,
            TimesheetSync.IsValidTimesheetsFolder(AppConstants.FloDriveDataPath));
        if (decision.Folder != null)
        {
            _dataFolderSource = decision.Source;
            if (decision.Migrated)
            {
                _dataFolderMigratedThisLaunch = true;
                Logger.Info($"[DataFolder] switching this PC to the canonical company folder. " +
                            $"Old folder: {stored}. New folder: {decision.Folder}. " +
                            $"Reason: {decision.Reason}.");
            }
            // A migration here only sets the flag; the notice is shown later by
            // ShowDataFolderMigrationNoticeIfNeeded.
            return decision.Folder;
        }

        // Legacy key: a value that no longer validates falls through to detection.
        var legacy = _db.GetSetting("TimesheetsFolder");
        if (!string.IsNullOrWhiteSpace(legacy))
        {
            var legacyParent = System.IO.Path.GetDirectoryName(legacy);
            if (legacyParent != null)
            {
                // The legacy value pointed at a sibling of the data folder, so SydeRio is looked
                // up next to it. Example: Q:\General\Timesheets gives Q:\General\SydeRio.
                var legacyFolder = System.IO.Path.Combine(legacyParent, "SydeRio");
                if (TimesheetSync.IsValidTimesheetsFolder(legacyFolder))
                {
                    _dataFolderSource = "legacy";
                    return legacyFolder;
                }
            }
        }

        var detected = TimesheetSync.FindTimesheetsFolder();
        if (detected != null)
        {
            _dataFolderSource = "detected";
            return detected;
        }

        // If Q:\ exists but is not this PC's Flo drive, bootstrapping would create a Flo drive
        // this PC does not use; the setup policy then leaves the person to the browse dialog.
        bool qExists = System.IO.Directory.Exists(Modules.FloSync.Services.CompanyDrive.Current.RootWithSlash);
        bool qDataFolderValid = TimesheetSync.IsValidTimesheetsFolder(AppConstants.FloDriveDataPath);
        bool floDriveConfiguredHere = FloDriveBelongsToThisMachine();
        // Computed before asking for the route so the policy sees the same detection result that
        // just failed.
        bool needsSetup = Modules.FloDrive.Services.FirstRunBootstrapPolicy.NeedsFloDriveSetup(qExists, qDataFolderValid, detected);

        // No route means the company could not be checked and the person chose to close.
        var route = await WaitForFirstRunRouteAsync(qExists, qDataFolderValid, detected, floDriveConfiguredHere);
        if (route == null)
        {
            Logger.Info("First-run bootstrap: the company could not be checked and the person chose to close.");
            return null;
        }
        // A cloud join route overrides the Flo drive offer policy.
        bool cloudJoin = route == FirstRunRoute.CloudJoin;

        if (cloudJoin || Modules.FloDrive.Services.FirstRunBootstrapPolicy.ShouldOfferFloDriveSetup(needsSetup, qExists, floDriveConfiguredHere))
        {
            Logger.Info($"First-run bootstrap: no SydeRio data folder found (Q: exists = {qExists}, {AppConstants.FloDriveDataPath} valid = {qDataFolderValid}, Flo drive configured on this PC = {floDriveConfiguredHere}).");
            var (outcome, folder) = cloudJoin
                ? await RunCloudJoinFirstRunAsync(true)
                : await RunFirstRunFloDriveBootstrapAsync();
            switch (outcome)
            {
                case FirstRunBootstrapOutcome.Resolved when folder != null:
                    Logger.Info("First-run bootstrap resolved the data folder: " + folder);
                    _dataFolderSource = "bootstrap";
                    return folder;
                case FirstRunBootstrapOutcome.Exit:
                    Logger.Info("First-run bootstrap: user chose to exit Syderio.");
                    return null;
                // A cloud join that did not finish closes the app instead of opening the browser,
                // since a folder picked by hand would skip the join.
                case FirstRunBootstrapOutcome.ChooseManually when cloudJoin:
                    Logger.Info("First-run bootstrap: the cloud-join first run did not finish. Closing instead of the manual folder browser.");
                    MessageBox.Show(
                        Modules.FloDrive.Services.FirstRunBootstrapPolicy.CloudJoinNotFinishedText(ProductPlanPolicy.ProductName(CurrentFace)),
                        ProductPlanPolicy.ProductName(CurrentFace),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return null;
            }
            Logger.Info("First-run bootstrap: falling through to the manual folder browser.");
        }
        else if (needsSetup)
            Logger.Info("First-run bootstrap skipped: Q:\\ exists but this PC has no Flo drive of its own, so the letter belongs to something else. Using the manual folder browser.");

        // Loops until a valid folder is picked or the person confirms exit; cancelling the browser
        // only asks, it never exits by itself.
        while (true)
        {
            MessageBox.Show(
                "Syderio needs access to the shared SydeRio data folder.\n\n"
                + "Please select the folder (normally " + AppConstants.FloDriveDataPath + "):\n"
                + Modules.FloSync.Services.CompanyDrive.Current.ExplorerName + " > General > SydeRio\n\nThis folder must contain the 'Global' and 'Personel' subfolders.",
                "SydeRio Folder Required", MessageBoxButton.OK, MessageBoxImage.Information);

            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the shared SydeRio folder (normally " + AppConstants.FloDriveDataPath + ")"
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (TimesheetSync.IsValidTimesheetsFolder(dialog.SelectedPath))
                {
                    _dataFolderSource = "browse";
                    return dialog.SelectedPath;
                }

                MessageBox.Show(
                    "That folder is missing the 'Global' and 'Personel' subfolders.\n\nPlease select the correct SydeRio folder.",
                    "Invalid Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                var result = MessageBox.Show(
                    "Syderio cannot run without the SydeRio folder.\n\nDo you want to exit?",
                    "Exit Syderio?", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) break;
            }
        }

        // No valid data folder and the person chose not to re-select one.
        return null;
    }

    /// <summary>
    /// First-run Flo drive bootstrap: offer it, make sure the cloud client is ready, then either
    /// hand over to the cloud-join first run or run the Flo drive setup passes. Declining the
    /// offer steers the caller to the manual folder browser.
    /// </summary>
    private async Task<(FirstRunBootstrapOutcome outcome, string folder)> RunFirstRunFloDriveBootstrapAsync()
            {
        var setupChoice = MessageBox.Show(
            "This computer is not connected to the company Flo drive (Q:) yet.\n\n"
            + "Syderio will set it up now in three steps:\n"
            + "   1. Create the Flo drive (Q:) on this computer.\n"
            + "   2. Install and start Resilio, the program that does the file syncing.\n"
            + "   3. Connect your company folders (General is the one Syderio needs).\n\n"
            + "You will be asked to sign in so Syderio can fetch your folder list.\n\n"
            + "Yes = set up now (recommended)\nNo or Cancel = choose the shared folder manually instead\n(you can still exit Syderio from the manual folder step)",
            "Set up the Flo drive first", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
        // No, Cancel and Escape all lead to the manual browser, never to exit.
        if (setupChoice != MessageBoxResult.Yes)
        {
            Logger.Info($"First-run bootstrap: opening prompt answered {setupChoice}. Going to the manual " +
                        "folder browser (Cancel/Escape is treated as 'choose a folder manually').");
            return (FirstRunBootstrapOutcome.ChooseManually, null);
        }
        Logger.Info("First-run bootstrap: user chose 'Set up now'.");

        // Accepting setup is not the same as having a usable sync account, so make sure the
        // cloud client is ready before the route is decided again.
        await EnsureCloudClientForBootstrapAsync();
        // The route is decided again with fresh drive checks, because signing in may show that
        // this PC should join from the cloud instead.
        if (await DecideFirstRunRouteAsync(
                Directory.Exists(Modules.FloSync.Services.CompanyDrive.Current.RootWithSlash),
                TimesheetSync.IsValidTimesheetsFolder(AppConstants.FloDriveDataPath),
                TimesheetSync.FindTimesheetsFolder(),
                FloDriveBelongsToThisMachine(),
                false) == FirstRunRoute.CloudJoin)
        {
            return await RunCloudJoinFirstRunAsync(false);
        }

        return RunFloDriveSetupPasses();
    }

    /// <summary>
    /// Runs the Flo drive setup dialog and, when it closes without a usable data folder, asks
    /// what to do next: reopen the setup, choose the folder manually, or exit.
    /// </summary>
    private (FirstRunBootstrapOutcome outcome, string folder) RunFloDriveSetupPasses()
    {
        while (true)
        {
            // Declining or failing to open the setup dialog sends the person to the manual
            // browser.
            if (!OpenFloDriveSetupForBootstrap()) return (FirstRunBootstrapOutcome.ChooseManually, null);

            // Window closed. Check whether the data folder is already usable.
            var resolved = TimesheetSync.FindTimesheetsFolder();
            if (resolved != null)
            {
                Logger.Info($"First-run bootstrap: data folder ready straight after setup ({resolved}).");
                return (FirstRunBootstrapOutcome.Resolved, resolved);
            }

            string resolvedFolder = null;
            FirstRunSetupStep whatNow;
            // Without a Flo drive there is nothing to wait for, so the person is asked directly;
            // otherwise General is given time to sync.
            if (!FloDriveExistsAfterBootstrapSetup())
            {
                whatNow = AskWhatToDoWithoutAFloDrive();
            }
            else
            {
                var waited = WaitForGeneralFolderToSync();
                whatNow = waited.Step;
                resolvedFolder = waited.Path;
            }

            switch (whatNow)
            {
                case FirstRunSetupStep.Resolved when resolvedFolder != null:
                    return (FirstRunBootstrapOutcome.Resolved, resolvedFolder);
                case FirstRunSetupStep.ReopenSetup:
                    continue;
                case FirstRunSetupStep.Exit:
                    return (FirstRunBootstrapOutcome.Exit, null);
                default:
                    // ChooseManually, or Resolved without a usable folder: let the manual
                    // browser steer the person instead.
                    return (FirstRunBootstrapOutcome.ChooseManually, null);
            }
        }
    }

    /// <summary>
    /// Whether the Flo drive found on this machine is actually ours: a recorded FloDrive machine
    /// state, or else a ready drive whose volume label is a Flo volume label.
    /// </summary>
    private static bool FloDriveBelongsToThisMachine()
    {
        try
        {
            // A recorded machine state alone is enough; a load failure falls back to the volume
            // label check.
            if (Modules.FloDrive.Services.FloDriveMachineState.Load() != null) return true;
        }
        catch { }

        try
        {
            var info = new System.IO.DriveInfo(Modules.FloSync.Services.CompanyDrive.Current.Root);
            if (info.IsReady && Modules.FloDrive.Services.FloDriveDriveMapper.IsFloVolumeLabel(info.VolumeLabel))
                return true;
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Whether the Flo drive is present after the setup dialog closes. Used only to decide
    /// which follow-up the person gets.
    /// </summary>
    private static bool FloDriveExistsAfterBootstrapSetup()
    {
        bool rootExists = false, dataFolderExists = false;
        bool driveIsOurs = FloDriveBelongsToThisMachine();
        try { rootExists = Directory.Exists(Modules.FloSync.Services.CompanyDrive.Current.RootWithSlash); } catch { }
        // If the data path has no parent, the General folder under the drive root is checked
        // instead.
        try { dataFolderExists = Directory.Exists(System.IO.Path.GetDirectoryName(AppConstants.FloDriveDataPath) ?? Modules.FloSync.Services.CompanyDrive.Current.Root + @"\General"); } catch { }

        var present = Modules.FloDrive.Services.FirstRunBootstrapPolicy.FloDriveExistsAfterSetup(rootExists, driveIsOurs, dataFolderExists);
        Logger.Info($"First-run bootstrap: Flo drive present after setup = {present} (Q: exists = {rootExists}, " +
                    $"drive is ours = {driveIsOurs}, General folder = {dataFolderExists}).");
        return present;
    }
}
