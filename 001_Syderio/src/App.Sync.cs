/*
 * Part of the application class that handles startup and background data work. It checks a
 * downloaded update installer and launches it, and it runs sign-in reads from the cloud REST API.
 * Those reads fill tenant, company, ownership, staff, role, project-manager and farm-membership
 * state, and almost every failure falls back to a default instead of throwing. It builds two
 * project-folder lookups on ProjectResolver: a catalogue of client-parent folder names and a
 * background index of project names to local folders. Two timers keep the shared project and staff
 * data current: a self-heal retry after a failed startup load and a periodic freshness poll. Both
 * reload through one lock and then rebuild the folder index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.TimeTracker.Views;
using Syderio.Services;
using Syderio.Services.CompanyJoin;

namespace Syderio
{
    public partial class App : System.Windows.Application
    {
        // -------- Online update hand-off ------------------------------------
        private CloudHandOffResult StartVerifiedInstaller(CloudReleaseManifest manifest, string installerPath, ReleaseSource from)
        {
            // Returns Unverified when the installer cannot be opened or read, Rejected when a
            // required signature check fails, and Declined or Started depending on the elevation
            // prompt.
            try
            {
                // The stream stays open through hashing, the signature check and the launch.
                // FileShare.Read lets other processes read the file but not open it for writing
                // until the installer has been started.
                using (var stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // HashData reads the stream to its end, and stream.Length gives the byte
                    // count. Size and hash are checked together against the manifest, so a file
                    // that differs in either one is refused before anything else runs.
                    string sha256 = Convert.ToHexString(SHA256.HashData(stream));
                    if (!CloudReleasePolicy.MatchesManifest(manifest, stream.Length, sha256))
                        return CloudHandOffResult.Unverified;

                    // A signature check is made only when the policy asks for one for this build
                    // and this release source. When it is not required, the manifest hash is the
                    // only check.
                    if (InstallerSignature.RequiredFor(_farmOnly, from.Kind))
                    {
                        InstallerSignatureResult signature = InstallerSignature.Check(installerPath);
                        if (signature != InstallerSignatureResult.Trusted)
                        {
                            Logger.Warn("Online update refused: " + InstallerSignature.Describe(signature) + ".");
                            return CloudHandOffResult.Rejected;
                        }
                    }

                    // Writing the update log is best effort. A failure is only warned about and
                    // never stops the installer from launching.
                    try
                    {
                        string logPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Syderio", "update_log.txt");
                        // Each line records the timestamp, both versions, the installer path, its
                        // size and its SHA-256, so a run can be matched to the exact file that was
                        // verified.
                        File.AppendAllText(logPath,
                            $"{DateTime.Now:o} Online update from {AppVersion} to {manifest.Version}, setup: {installerPath} ({stream.Length} bytes, SHA-256 {sha256})\n");
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex.Message);
                    }

                    try
                    {
                        // Verb "runas" asks Windows to elevate the installer, and a Verb is only
                        // honoured when UseShellExecute is true. The switches ask for a silent
                        // install with no message boxes and no reboot.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = installerPath,
                            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS",
                            UseShellExecute = true,
                            Verb = "runas",
                        });
                    }
                    catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
                    {
                        // A Win32Exception with native code 1223 is treated as the user turning
                        // down elevation. Any other Win32Exception is not caught here or by the
                        // outer filter, so it reaches the caller.
                        Logger.Info("Online update declined at the administrator prompt.");
                        return CloudHandOffResult.Declined;
                    }
                    return CloudHandOffResult.Started;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors are mapped to Unverified. The caller then sees a file
                // that could not be checked in the same way as one that did not match.
                Logger.Warn("Online update installer could not be checked: " + ex.Message);
                return CloudHandOffResult.Unverified;
            }
        }

        // -------- Sign-in cloud reads ---------------------------------------
        private async Task LoadEnabledModulesAsync()
        {
            // EnabledModules uses null to mean no restriction, so every module is shown. Each
            // failure path sets null, so an outage shows everything rather than hiding modules.
            try
            {
                if (_supabase == null || !_supabase.IsSignedIn)
                {
                    EnabledModules = null;
                    return;
                }
                using (HttpClient http = _supabase.CreateAuthenticatedHttp())
                {
                    // The filter enabled=eq.true asks the server for enabled subscriptions only,
                    // and only the app_name column is selected.
                    var resp = await http.GetAsync("/rest/v1/tenant_app_subscriptions?select=app_name&enabled=eq.true");
                    if (!resp.IsSuccessStatusCode)
                    {
                        EnabledModules = null;
                        return;
                    }
                    using (var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()))
                    {
                        var modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // EnumerateArray throws when the root is not an array. The outer catch
                        // then sets EnabledModules to null.
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            string? appName = el.TryGetProperty("app_name", out var nameEl) ? nameEl.GetString() : null;
                            if (!string.IsNullOrWhiteSpace(appName)) modules.Add(appName);
                        }
                        // An empty result also becomes null, so no rows means all modules. For
                        // example, rows with "Invoice", "invoice" and " " give the set {Invoice},
                        // because matching ignores case and blank names are dropped.
                        EnabledModules = modules.Count > 0 ? modules : null;
                        Logger.Info("Module entitlement: " + (EnabledModules == null ? "all (default)" : string.Join(", ", modules)));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Module entitlement load failed (showing all): " + ex.Message);
                EnabledModules = null;
            }
        }

        private async Task LoadCompanyNameAsync()
        {
            try
            {
                if (_supabase == null || !_supabase.IsSignedIn)
                {
                    CompanyName = null;
                    return;
                }
                using (HttpClient http = _supabase.CreateAuthenticatedHttp())
                {
                    var resp = await http.GetAsync("/rest/v1/tenants?select=name");
                    if (!resp.IsSuccessStatusCode)
                    {
                        CompanyName = null;
                        return;
                    }
                    using (var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()))
                    {
                        // The first row with a non-blank name wins and any later rows are ignored.
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            string? name = el.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                CompanyName = name;
                                break;
                            }
                        }
                        Logger.Info("Company name: " + (CompanyName ?? "(none)"));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Company name load failed: " + ex.Message);
                CompanyName = null;
            }
        }

        private async Task LoadFarmMembershipAsync()
        {
            try
            {
                // Membership can only be looked up when a farm service exists and the user is
                // signed in. Otherwise it is cleared, and the log text shows this hides the
                // related button.
                if (_farmGent == null || _supabase == null || !_supabase.IsSignedIn)
                {
                    FarmMembership = null;
                    return;
                }
                FarmMembership = await _farmGent.LoadMembershipAsync();
                Logger.Info(FarmMembership == null
                    ? "FarmGent: no active farm membership"
                    : "FarmGent: member of " + FarmMembership.FarmName + " as " + FarmMembership.Role);
            }
            catch (Exception ex)
            {
                Logger.Warn("FarmGent membership load failed (button hidden): " + ex.Message);
                FarmMembership = null;
            }
        }

        private async Task LoadSignInCloudFlagsAsync()
        {
            // Every loader sets its own fields and catches its own errors. Running them with
            // WhenAll lets the reads go in parallel, and the same delegate can be run again by the
            // web-signup bootstrap and the company-join step.
            Func<Task> loadAll = () => Task.WhenAll(
                LoadEnabledModulesAsync(),
                LoadProductPlanAsync(),
                LoadCompanyNameAsync(),
                LoadCurrentTenantIdAsync(),
                LoadOwnerFlagAsync(),
                LoadCanAccessSensitiveAsync(),
                LoadAccessSnapshotAsync(),
                LoadRoleFlagsAsync(),
                LoadMyStaffIdAsync(),
                LoadFarmMembershipAsync());
            try
            {
                // The last delegate atomically sets _webSignupAttempted to 1 and returns true only
                // when it was 0 before. The web-signup path therefore gets one attempt while the
                // field stays at 1.
                await TenantBootstrap.LoadWithWebSignupAsync(
                    _supabase,
                    loadAll,
                    () => CurrentTenantId,
                    () => Interlocked.Exchange(ref _webSignupAttempted, 1) == 0);
            }
            catch (Exception ex)
            {
                Logger.Warn("[App] One or more sign-in cloud reads failed (offline?): " + ex.Message);
            }
            // This runs after the try block, so it is reached even when the bootstrap read throws,
            // for example when offline.
            await CompanyJoinStartup.RunAfterSignInAsync(this, loadAll);
        }

        private async Task LoadOwnerFlagAsync()
        {
            try
            {
                if (_supabase == null || !_supabase.IsSignedIn)
                {
                    IsTenantOwner = false;
                    return;
                }
                using (HttpClient http = _supabase.CreateAuthenticatedHttp())
                {
                    // The RPC takes an empty JSON object as its argument and is expected to answer
                    // with a bare JSON boolean.
                    var resp = await http.PostAsync("/rest/v1/rpc/is_tenant_owner",
                        new StringContent("{}", Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode)
                    {
                        IsTenantOwner = false;
                        return;
                    }
                    string body = (await resp.Content.ReadAsStringAsync()).Trim();
                    IsTenantOwner = body.Equals("true", StringComparison.OrdinalIgnoreCase);
                    Logger.Info($"Tenant owner (cloud): {IsTenantOwner}");
                    // Only a literal true or false is remembered. A body such as "null" or an
                    // error payload still sets IsTenantOwner to false, but that answer is not
                    // stored.
                    if (body.Equals("true", StringComparison.OrdinalIgnoreCase)
                        || body.Equals("false", StringComparison.OrdinalIgnoreCase))
                        RememberOwnerAnswer(IsTenantOwner);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Owner flag load failed (not owner): " + ex.Message);
                IsTenantOwner = false;
            }
        }

        private async Task LoadMyStaffIdAsync()
        {
            try
            {
                if (_supabase == null || !_supabase.IsSignedIn)
                {
                    MyStaffId = null;
                    return;
                }
                using (HttpClient http = _supabase.CreateAuthenticatedHttp())
                {
                    var resp = await http.PostAsync("/rest/v1/rpc/get_my_staff_id",
                        new StringContent("{}", Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode)
                    {
                        MyStaffId = null;
                        return;
                    }
                    // The RPC returns the id as a JSON string, so the surrounding quotes are
                    // trimmed before parsing. A body of null or any non-GUID text gives MyStaffId
                    // null.
                    string body = (await resp.Content.ReadAsStringAsync()).Trim().Trim('"');
                    MyStaffId = Guid.TryParse(body, out var staffId) ? staffId : (Guid?)null;
                    Logger.Info("MyStaffId resolved: " + (MyStaffId?.ToString() ?? "(none — owner without roster row?)"));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("LoadMyStaffIdAsync failed (offline?): " + ex.Message);
                MyStaffId = null;
            }
        }

        private async Task LoadCurrentTenantIdAsync()
        {
            try
            {
                // The id lookup is delegated, and a thrown exception leaves the tenant unknown,
                // set to null.
                CurrentTenantId = await TenantBootstrap.FetchMyTenantIdAsync(_supabase);
                Logger.Info("Current tenant (cloud): "
                    + (CurrentTenantId?.ToString() ?? "(unknown, nothing is saved to the cloud until it loads)"));
            }
            catch (Exception ex)
            {
                Logger.Warn("Tenant id load failed (no company, nothing is saved to the cloud until it loads): " + ex.Message);
                CurrentTenantId = null;
            }
        }

        // -------- Project folder catalogues ---------------------------------
        private void BuildClientParentFolderCatalogue()
        {
            // The fixed projects root is scanned one level deep, and each immediate subfolder name
            // counts as a known folder.
            const string projectsRoot = @"Q:\Projects";
            try
            {
                var projectNames = new List<string>();
                if (_sync != null)
                {
                    try
                    {
                        // This first read is described in the log as including inactive projects.
                        // When it throws or returns nothing, the plain shared project list is used
                        // as a fallback.
                        _sync.TryGetSharedProjectNames(out List<string> names, out string _, true);
                        if (names != null) projectNames.AddRange(names);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[Tally] inactive project names unavailable: " + ex.Message);
                    }
                    if (projectNames.Count == 0)
                        projectNames.AddRange(_sync.SharedProjectNames());
                }

                var folderNames = new List<string>();
                try
                {
                    if (!string.IsNullOrWhiteSpace(projectsRoot) && Directory.Exists(projectsRoot))
                    {
                        foreach (string dir in Directory.EnumerateDirectories(projectsRoot))
                        {
                            // TrimEnd removes a trailing separator so GetFileName returns the last
                            // folder segment instead of an empty string.
                            string folderName = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
                            if (!string.IsNullOrWhiteSpace(folderName)) folderNames.Add(folderName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[Tally] client-parent folder scan of {projectsRoot} failed: " + ex.Message);
                }

                // The catalogue is built from project names and folder names together and
                // published on the static ProjectResolver property. When the scan fails, it is
                // built from project names alone.
                IReadOnlyCollection<string> catalogue = ClientParentFolderCatalogue.Build(projectNames, folderNames);
                ProjectResolver.ClientParentCatalogue = catalogue;
                Logger.Info($"[Tally] client-parent Outlook folders: {catalogue.Count} known "
                    + $"(from {projectNames.Count} project name(s) incl. inactive + {folderNames.Count} folder(s) under {projectsRoot}).");
            }
            catch (Exception ex)
            {
                Logger.Warn("[Tally] client-parent folder catalogue build failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Bookable names are captured on the calling thread. Resolving them to folders is slow, so
        /// it runs on a background thread, and runHistoricCleanup adds one cleanup pass after the
        /// index is loaded.
        /// </summary>
        public void RebuildResolverIndex(bool runHistoricCleanup = false)
        {
            if (_db == null || _sync == null) return;

            // When a name lookup exists, names are filtered to bookable projects. Otherwise every
            // shared project name is indexed.
            List<string> namesIdx = _projectNameLookup != null
                ? _projectNameLookup.BookableOnly(_sync.SharedProjectNames())
                : new List<string>(_sync.SharedProjectNames());

            new Thread(() =>
            {
                try
                {
                    FolderTemplateService? templates = null;
                    int waited = 0;
                    // The thread polls once a second for up to 120 tries, about two minutes, for
                    // the folder template service. If it never appears, the index is skipped for
                    // this run.
                    while (waited < 120 && (templates = FolderTemplates) == null)
                    {
                        Thread.Sleep(1000);
                        waited++;
                    }
                    if (templates == null)
                    {
                        Logger.Warn("[Tally] main-folder index skipped — filing service never became ready (offline?). Retried next launch.");
                        return;
                    }

                    ProjectNameLookup? lookup = _projectNameLookup;
                    // KnownProjects is replaced only when there are names, so an empty list does
                    // not clear an index published earlier.
                    if (namesIdx.Count > 0)
                        ProjectResolver.KnownProjects = namesIdx;
                    Logger.Info($"[Tally] main-folder index: resolving {namesIdx.Count} projects to folders…");

                    var mapped = new List<(string, string)>();
                    var missing = new List<string>();
                    foreach (string name in namesIdx)
                    {
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        // When the name lookup fails or has no entry, Guid.Empty is passed to
                        // ResolveProjectRoot.
                        Guid projectId = Guid.Empty;
                        try
                        {
                            Guid? id = lookup?.TryGetIdByName(name);
                            if (id.HasValue) projectId = id.Value;
                        }
                        catch { }

                        string? folder = null;
                        try { folder = templates.ResolveProjectRoot(name, projectId); }
                        catch { }
                        // The known local folder is only tried when resolving the project root
                        // gives nothing or throws.
                        if (string.IsNullOrWhiteSpace(folder))
                        {
                            try { folder = templates.ResolveKnownLocalProjectFolder(name); }
                            catch { }
                        }

                        if (!string.IsNullOrWhiteSpace(folder)) mapped.Add((name, folder));
                        else missing.Add(name);
                    }

                    ProjectResolver.LoadProjectFolders(mapped);
                    Logger.Info($"[Tally] main-folder index built: {mapped.Count}/{namesIdx.Count} projects mapped to a folder on this machine.");
                    if (missing.Count > 0)
                    {
                        // At most 12 missing names are listed. For example, 15 missing gives the
                        // first 12 followed by ", +3 more".
                        string list = string.Join(", ", missing.Take(12));
                        if (missing.Count > 12) list += $", +{missing.Count - 12} more";
                        Logger.Warn($"[Tally] main-folder index missing {missing.Count} project folder(s): {list}");
                    }

                    if (runHistoricCleanup && _db != null)
                        HistoricAllocationCleanup.RunIfPending(_db);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[Tally] main-folder index build failed: " + ex.Message);
                }
            })
            {
                // As a background thread it does not keep the process alive at exit, and its
                // below-normal priority keeps the scan from competing with the UI.
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "TallyMainFolderIndex",
            }.Start();
        }

        // -------- Shared data self-heal and freshness -----------------------
        private void StartSharedDataRetryIfNeeded()
        {
            // Nothing happens when there is no sync, when startup loaded fine, or when a retry
            // loop is already running. This keeps a single retry timer.
            if (_sync == null || _sync.SharedDataLoadSucceeded) return;
            if (_sharedDataRetryTimer != null) return;

            Logger.Warn("Shared project/staff data did not fully load at startup — retrying in the background.");
            _sharedDataRetryAttempt = 0;
            // The timer is created with an infinite due time, so its callback cannot run before
            // the field is assigned. The first delay is then set by ScheduleNextSharedDataRetry.
            _sharedDataRetryTimer = new Timer(_ => RetrySharedDataLoad(), null,
                Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            ScheduleNextSharedDataRetry();
        }

        private void ScheduleNextSharedDataRetry()
        {
            // The attempt count goes up before the delay is looked up, so the first retry uses
            // attempt 1. Each firing is one-shot and rescheduled, so two retries never overlap.
            _sharedDataRetryAttempt++;
            TimeSpan delay = SharedDataRetryPolicy.DelayBeforeAttempt(_sharedDataRetryAttempt);
            try
            {
                // Change can race with Dispose after a successful retry. The resulting
                // ObjectDisposedException is ignored because the loop has already ended.
                _sharedDataRetryTimer?.Change(delay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException) { }
        }

        private void RetrySharedDataLoad()
        {
            try
            {
                if (_sync == null) return;

                // The same gate is used by the freshness poll, so a retry reload and a freshness
                // reload never run at once.
                lock (_sharedDataReloadGate)
                {
                    _sync.ReloadSharedData("self-heal retry after a failed startup load");
                    _personSync?.ReloadSharedData("self-heal retry after a failed startup load");
                }

                // On success the folder index is rebuilt and the timer is disposed. The early
                // return skips rescheduling, which ends the loop.
                if (_sync.SharedDataLoadSucceeded)
                {
                    Logger.Info("Shared project/staff data recovered from the Flo drive — refreshing the project list.");
                    RebuildResolverIndex(false);
                    _sharedDataRetryTimer?.Dispose();
                    _sharedDataRetryTimer = null;
                    return;
                }
                Logger.Warn("Shared project/staff data is still unavailable — will retry again shortly.");
            }
            catch (Exception ex)
            {
                Logger.Warn("Shared data self-heal retry failed: " + ex.Message);
            }
            // Reached both after a failed reload and after an exception, so the loop keeps going
            // until a load succeeds.
            ScheduleNextSharedDataRetry();
        }

        private void StartSharedDataFreshnessPoll()
        {
            if (_sync == null || _sharedDataFreshnessTimer != null) return;
            // A periodic timer that first fires after SharedDataFreshnessFirstCheck and then every
            // SharedDataFreshnessInterval.
            _sharedDataFreshnessTimer = new Timer(_ => PollSharedDataFreshness(), null,
                SharedDataFreshnessFirstCheck, SharedDataFreshnessInterval);
        }

        private void PollSharedDataFreshness()
        {
            // A periodic timer can start a callback while the previous one is still running. The
            // interlocked flag makes an overlapping tick return at once, and the finally block
            // clears the flag on every exit path, including early returns.
            if (Interlocked.Exchange(ref _sharedDataFreshnessRunning, 1) != 0) return;
            try
            {
                // _sync is read once into a local so every later step uses the same instance.
                TimesheetSync sync = _sync;
                if (sync == null) return;
                // Polling is skipped while a block edit window is open, so shared lists are not
                // reloaded under an edit in progress.
                if (Syderio.Modules.TimeTracker.Views.MainWindow.IsBlockEditOpen) return;

                WarnOnceIfSharedDataIsStale(sync);
                // While the self-heal retry loop is active, that loop owns reloading. The poll
                // then only gives the stale warning above.
                if (_sharedDataRetryTimer != null) return;

                SharedDataFileSnapshot previous = sync.LastLoadFileSnapshot;
                SharedDataFileSnapshot current = sync.CaptureSharedFileSnapshot();
                // The snapshot taken at the last load is compared with the files as they are now.
                // When no reload is needed, shared files not yet present on this PC are only
                // logged.
                if (!SharedDataFreshnessPolicy.ShouldReload(previous, current))
                {
                    IReadOnlyList<string> missing = SharedDataFreshnessPolicy.CollectMissing(current);
                    if (missing.Count > 0)
                        Logger.Warn("[SharedData] Not on this PC yet: " + string.Join(", ", missing) + ".");
                    return;
                }

                string changes = SharedDataFreshnessPolicy.DescribeChanges(previous, current);
                Logger.Info("[SharedData] Reloading the shared project, staff and assignment lists — " + changes + ".");
                // Reload both syncs under the shared gate, then rebuild the folder index from the
                // refreshed names.
                lock (_sharedDataReloadGate)
                {
                    sync.ReloadSharedData(changes);
                    _personSync?.ReloadSharedData(changes);
                }
                RebuildResolverIndex(false);
            }
            catch (Exception ex)
            {
                Logger.Warn("Shared data freshness check failed: " + ex.Message);
            }
            finally
            {
                Volatile.Write(ref _sharedDataFreshnessRunning, 0);
            }
        }

        private void WarnOnceIfSharedDataIsStale(TimesheetSync sync)
        {
            // The warning is shown at most once per run. The flag is set only after a non-blank
            // notice is built, so failed or clean checks keep trying on later polls.
            if (_sharedDataStaleNotified) return;

            string notice;
            try
            {
                SharedDataStatus status = sync.GetSharedDataStatus();
                notice = SharedDataStaleNotice.Build(status.StaleFileNames, sync.GlobalFolder);
            }
            catch
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(notice)) return;

            _sharedDataStaleNotified = true;
            Logger.Warn("[SharedData] " + notice);
            try
            {
                // The poll runs on a timer thread, so the tray balloon is marshalled to the UI
                // dispatcher. It shows for 20000 milliseconds.
                Dispatcher.BeginInvoke(new Action(() =>
                    _trayIcon?.ShowBalloonTip(20000, "Your project list may be out of date", notice,
                        System.Windows.Forms.ToolTipIcon.Warning)));
            }
            catch { }
        }

        // -------- Role and access flags -------------------------------------
        private async Task LoadRoleFlagsAsync()
        {
            try
            {
                // This returns without touching any flags when signed out, so earlier values stay
                // in place.
                if (_supabase == null || !_supabase.IsSignedIn || _sync == null) return;

                using (HttpClient http = _supabase.CreateAuthenticatedHttp())
                {
                    bool fin = false;
                    bool adm = false;
                    // Only assignments with no revoked_at are fetched. Roles other than finance
                    // and admin are ignored.
                    var resp = await http.GetAsync("/rest/v1/syderio_role_assignments?select=role&revoked_at=is.null");
                    if (resp.IsSuccessStatusCode)
                    {
                        using (var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()))
                        {
                            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var el in doc.RootElement.EnumerateArray())
                                {
                                    if (!el.TryGetProperty("role", out var roleEl)) continue;
                                    string? role = roleEl.GetString();
                                    if (string.Equals(role, "finance", StringComparison.OrdinalIgnoreCase)) fin = true;
                                    else if (string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase)) adm = true;
                                }
                            }
                        }
                    }

                    // A failed role request still reaches this point with both flags false, so
                    // access is removed rather than kept. A parse error skips these writes and
                    // goes to the outer catch.
                    _sync.IsFinance = fin;
                    _sync.IsAdmin = adm;
                    if (_personSync != null)
                    {
                        _personSync.IsFinance = fin;
                        _personSync.IsAdmin = adm;
                    }

                    // The timesheet-admin check has its own try, so a failure there leaves tsa
                    // false without undoing the finance and admin flags already set.
                    bool tsa = false;
                    try
                    {
                        var tsaResp = await http.PostAsync("/rest/v1/rpc/is_timesheet_admin",
                            new StringContent("{}", Encoding.UTF8, "application/json"));
                        if (tsaResp.IsSuccessStatusCode)
                        {
                            string body = await tsaResp.Content.ReadAsStringAsync();
                            tsa = body.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Timesheet-admin flag load failed: " + ex.Message);
                    }
                    _sync.IsTimesheetAdmin = tsa;
                    if (_personSync != null) _personSync.IsTimesheetAdmin = tsa;

                    Logger.Info($"Role flags (cloud): finance={fin}, admin={adm}, timesheetAdmin={tsa}");
                    // Project-manager grants are loaded after the role flags, inside the same try,
                    // so they are skipped when the role read throws.
                    await LoadCloudPmProjectsAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Role flags load failed: " + ex.Message);
            }
        }

        private async Task LoadCloudPmProjectsAsync()
        {
            try
            {
                if (_supabase == null || !_supabase.IsSignedIn || _sync == null) return;

                // The tenant comes from TenantContext.Current, not CurrentTenantId. When it has no
                // value, the grants are left as they are.
                Guid? tenant = TenantContext.Current;
                if (!tenant.HasValue) return;

                var membership = new ProjectMembershipSync(_supabase, tenant.Value);
                IReadOnlySet<Guid> ids = await membership.ListMyPmProjectIdsAsync(CancellationToken.None);
                var names = new List<string>();
                if (ids.Count > 0)
                {
                    try
                    {
                        // Names come first from the cloud project list. If that list fails, local
                        // projects below can still supply names for the granted ids.
                        foreach (ProjectCloudReference reference in await membership.ListCloudProjectsAsync(CancellationToken.None))
                        {
                            if (ids.Contains(reference.ProjectId)) names.Add(reference.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Cloud PM project names load failed: " + ex.Message);
                    }

                    if (_projectNameLookup != null)
                    {
                        // Local projects, including inactive ones, are added by id when their name
                        // is not already listed, ignoring case. Example: ids {A, B} with cloud
                        // name "Alpha" for A and a local "Beta" that looks up to B give names
                        // [Alpha, Beta].
                        foreach (SharedProject project in _sync.GetAllProjectsIncludingInactive())
                        {
                            Guid? id = _projectNameLookup.TryGetIdByName(project.Name);
                            if (id.HasValue && ids.Contains(id.Value)
                                && !names.Exists(n => n.Equals(project.Name, StringComparison.OrdinalIgnoreCase)))
                                names.Add(project.Name);
                        }
                    }
                }

                // This is called even with no ids, so an empty grant list clears earlier grants in
                // both syncs.
                _sync.SetCloudPmProjects(ids, names);
                _personSync?.SetCloudPmProjects(ids, names);
                Logger.Info($"Cloud PM grants: {ids.Count} project(s), {names.Count} named");
            }
            catch (Exception ex)
            {
                Logger.Warn("Cloud PM grants load failed: " + ex.Message);
            }
        }

        private async Task LoadCanAccessSensitiveAsync()
        {
            try
            {
                // Every failure path sets CanAccessSensitive to false, so an error never grants
                // access to sensitive HR data.
                if (_supabase == null || !_supabase.IsSignedIn)
                {
                    CanAccessSensitive = false;
                    return;
                }
                using (HttpClient http = _supabase.CreateAuthenticatedHttp())
                {
                    var resp = await http.PostAsync("/rest/v1/rpc/can_access_sensitive_hr",
                        new StringContent("{}", Encoding.UTF8, "application/json"));
                    if (!resp.IsSuccessStatusCode)
                    {
                        CanAccessSensitive = false;
                        return;
                    }
                    string body = (await resp.Content.ReadAsStringAsync()).Trim();
                    CanAccessSensitive = body.Equals("true", StringComparison.OrdinalIgnoreCase);
                    Logger.Info($"Can access Sensitive HR (cloud): {CanAccessSensitive}");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Sensitive-access check failed (locked out): " + ex.Message);
                CanAccessSensitive = false;
            }
        }
    }
}
