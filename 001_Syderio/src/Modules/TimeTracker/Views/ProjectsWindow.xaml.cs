/*
 * Drives a WPF window with three tabs over the shared project list: Projects (a filtered grid with
 * create, edit, archive, delete, filing setup, personal folders and a Flo-PM toggle per row),
 * Assignments (per-employee project checkboxes) and, for managers only, Personnel (active/inactive
 * toggles). Local data comes from TimesheetSync, and after each local edit LoadProjects rebuilds
 * _allItems, reapplies the filter and starts background refreshes of the filing badges and the
 * Flo-PM column. Cloud authority loads after the window is shown. RefreshCloudProjectAccessAsync
 * fills the unique-name maps and the caller's PM project ids, then UpdateButtons reads them, so
 * per-project editing stays disabled until that check confirms it. An assignment save writes the
 * changed employee/project pairs to the shared file first and then mirrors only those pairs to
 * cloud project membership.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.TimeTracker.ProjectSetup.Views;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;
namespace Syderio.Modules.TimeTracker.Views;
public partial class ProjectsWindow : Window
{
    /// <summary>
    /// Runs a yes/no confirmation on the UI thread. When the caller is already on the dispatcher
    /// thread, the delegate runs at once and its bool is wrapped in a completed task. Otherwise the
    /// delegate is queued with InvokeAsync and that operation's task is returned. The Flo-PM
    /// workflow uses it so its message box is shown on the dispatcher, whichever thread invokes the
    /// confirm callback.
    /// </summary>
    internal static Task<bool> ConfirmOnDispatcherAsync(
        System.Windows.Threading.Dispatcher dispatcher,
        Func<bool> confirmation)
    {
        if (dispatcher.CheckAccess())
            return Task.FromResult(confirmation());
        return dispatcher.InvokeAsync(confirmation).Task;
    }

    private readonly TimesheetSync _sync;
    private readonly SyderioDatabase _db;
    /// <summary>
    /// Holds every local project row, active and archived. ApplyFilter hands the grid a filtered,
    /// sorted list of these same objects, so later writes to a row's CloudId, Flo-PM or filing
    /// fields land on the objects the grid holds.
    /// </summary>
    private List<ProjectDisplayItem> _allItems = new();
    /// <summary>
    /// Maps each employee name to the set of local project ids assigned to them. The checkboxes
    /// edit it in place, and it is replaced with a fresh read after each successful local save.
    /// </summary>
    private Dictionary<string, HashSet<int>> _assignments = new();
    /// <summary>
    /// Name picked in the Assignments combo. It stays null until the first selection, and every
    /// assignment handler returns early while it is null.
    /// </summary>
    private string? _selectedEmployee;
    /// <summary>
    /// Each (employee, project) pair touched since the last load or the last successful cloud sync.
    /// A check followed by an uncheck still leaves the pair here, and saving sends only these
    /// pairs.
    /// </summary>
    private readonly HashSet<AssignmentChangeKey> _dirtyAssignmentChanges = new();
    // Cloud id per unique project-row name. A name shared by two project rows
    // is absent and remains fail-closed.
    private Dictionary<string, Guid> _cloudProjectIdsByUniqueName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an employee name to one cloud profile id, built from the assignable-employee list. The
    /// cloud membership step refuses any changed employee missing from this map.
    /// </summary>
    private Dictionary<string, Guid> _cloudProfileIdsByUniqueName = new(StringComparer.OrdinalIgnoreCase);
    // Element ids of the cloud projects YOU are the PM for — decides whether
    // you may edit that project's people.
    private HashSet<Guid> _cloudPmProjectIds = new();
    /// <summary>
    /// True only after both the cloud project list and the caller's PM grants were read.
    /// CanManageProjectTeam and CanManageLocalProject ignore _cloudPmProjectIds while it is false.
    /// </summary>
    private bool _cloudProjectAccessLoaded;
    // Advanced in every control-state transition, including ordinary sign-out,
    // so no older access request can repopulate the cache.
    private int _cloudAccessRefreshGeneration;
    /// <summary>
    /// Drives the status strip, the Retry button and the disabled-button tooltips. It starts at
    /// SignedOut because that is the enum's first, default member.
    /// </summary>
    private CloudAccessLoadState _cloudAccessLoadState;
    // A Flo-PM write currently in flight, by cloud project id: a second click
    // for the same project can't race the first.
    private readonly HashSet<Guid> _floPmWriteInFlight = new();
    // Duplicate-project-name detection (ProjectDuplicateFinder). Cached for the
    // "Find duplicates" button + badge; refreshed on every LoadProjects().
    private List<List<string>> _dupGroups = new();

    /// <summary>
    /// Builds the window in a fixed order: company filter and data first, then tab visibility and
    /// selection, then event handlers. initialTab means 0 = Projects, 1 = Assignments and 2 =
    /// Personnel, and an out-of-range value leaves the XAML's default tab selected. With
    /// singleTabOnly the other tabs are collapsed and the title names the tab that remains. For
    /// example, a non-manager asking for tab 2 is first clamped to 0, so only Projects remains and
    /// the title is Projects.
    /// </summary>
    public ProjectsWindow(
        TimesheetSync sync,
        SyderioDatabase db,
        int initialTab = 0,
        bool singleTabOnly = false)
    {
        InitializeComponent();
        _sync = sync;
        _db = db;

        // PreviewKeyDown tunnels from the window down, so Escape closes the window even while a
        // child control has focus.
        PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

        // The filter combo is filled before LoadProjects so the first filter pass sees (All)
        // selected. At this point the cloud project map is still empty, so every row starts with
        // no CloudId until RefreshCloudProjectAccessAsync fills it.
        LoadCompanyFilter();
        LoadProjects();
        LoadAssignmentsTab();

        // The Personnel tab is shown and loaded only for managers. For anyone else _personnelList
        // stays empty and the tab stays hidden.
        if (_sync.IsManager)
        {
            TabPersonnel.Visibility = Visibility.Visible;
            LoadPersonnelTab();
        }

        // Callers may request the Personnel tab, but it is exposed only to
        // managers. Clamp requests from non-managers to Projects.
        if (initialTab == 2 && !_sync.IsManager)
            initialTab = 0;

        // The range check uses the tab control's item count, so a stray index such as 5 or -1
        // selects nothing new rather than throwing.
        if (initialTab >= 0 && initialTab < ProjectsTabs.Items.Count)
            ProjectsTabs.SelectedIndex = initialTab;

        if (singleTabOnly)
        {
            if (initialTab != 0)
                TabProjects.Visibility = Visibility.Collapsed;
            if (initialTab != 1)
                TabAssignments.Visibility = Visibility.Collapsed;
            if (initialTab != 2)
                TabPersonnel.Visibility = Visibility.Collapsed;
            // The title follows the already-clamped initialTab, so any value other than 1 or 2
            // titles the window Projects.
            Title = initialTab switch { 1 => "Assignments", 2 => "Personnel", _ => "Projects" };
        }

        // Edit, archive, filing, PM and reactivate state all depend on the selected row, so each
        // selection change recomputes them.
        ProjectsGrid.SelectionChanged += (_, _) => UpdateButtons();
        // The grid should open on active projects. Filter_Changed ignores radio events before
        // IsLoaded, so after forcing the Active radio on, this handler applies the filter itself.
        Loaded += (_, _) =>
        {
            if (rbActive.IsChecked != true)
            {
                rbActive.IsChecked = true;
                ApplyFilter();
            }
        };
        // The cloud check starts only once the window is loaded. Until it finishes, buttons that
        // need confirmed cloud PM authority stay disabled and the status strip explains why.
        Loaded += async (_, _) => await RefreshCloudProjectAccessAsync();
    }

    /// <summary>
    /// Puts (All) first and selects it, which resets any previous company choice. ApplyFilter
    /// treats that exact literal as "no company filter".
    /// </summary>
    private void LoadCompanyFilter()
    {
        var filterItems = new List<string> { "(All)" };
        filterItems.AddRange(_sync.GetCompanies());
        cmbFilterCompany.ItemsSource = filterItems;
        cmbFilterCompany.SelectedIndex = 0;
    }

    /// <summary>
    /// Rebuilds _allItems from every local project with a per-project assignment count, then
    /// refreshes the grid, the duplicate badge and the two background columns. Counts come from
    /// tallying every employee's assigned ids. If Ann holds {3, 5} and Ben holds {5}, project 5
    /// gets 2, project 3 gets 1, and a project nobody holds gets 0.
    /// </summary>
    private void LoadProjects()
    {
        var all = _sync.GetAllProjectsIncludingInactive();

        // Get assignment counts per project
        var allAssignments = _sync.GetAllAssignments();
        var assignmentCounts = new Dictionary<int, int>();
        foreach (var kvp in allAssignments)
        {
            foreach (var pid in kvp.Value)
            {
                // For an id seen for the first time, TryGetValue leaves c at 0, so the tally
                // starts at 1.
                assignmentCounts.TryGetValue(pid, out int c);
                assignmentCounts[pid] = c + 1;
            }
        }

        _allItems = all.Select(p => new ProjectDisplayItem
        {
            Id = p.Id,
            Name = p.Name,
            Company = p.Company,
            Department = p.Department,
            ProjectManager = p.ProjectManager,
            CloudId = _cloudProjectIdsByUniqueName.TryGetValue(p.Name, out var cloudId) ? cloudId : null,
            Active = p.Active,
            AssignedCount = assignmentCounts.TryGetValue(p.Id, out int aoCount) ? aoCount : 0
        }).ToList();

        ApplyFilter();
        UpdateDuplicateBadge();
        // Neither background refresh is awaited. Each one catches and logs its own failures, and
        // writes into the row objects only as it progresses.
        RefreshFilingStatusBadgesAsync(); // fire-and-forget: per-project re-apply status
        RefreshFloPmColumnAsync(); // fire-and-forget: Flo-PM flag per cloud project
    }

    /// <summary>
    /// Refresh both confirmations of project-manager authority. Team/people
    /// editing deliberately ignores any local display ids which cannot be
    /// matched to one unique cloud project.
    /// </summary>
    private async Task RefreshCloudProjectAccessAsync()
    {
        // Every call takes a new generation number. After each await, the captured number is
        // passed to ProjectTeamAccess.IsCurrentRefresh with the stored counter, and the method
        // stops when that check rejects it. This keeps an older, slower call from overwriting a
        // newer call's result.
        var generation = ++_cloudAccessRefreshGeneration;
        // When signed out, all PM grants and profile mappings are dropped and the state becomes
        // SignedOut. The project-name map and the rows' CloudId values are left as they are.
        if (Syderio.App.Current is not Syderio.App { Supabase.IsSignedIn: true } app)
        {
            _cloudProjectAccessLoaded = false;
            _cloudPmProjectIds = [];
            _cloudProfileIdsByUniqueName.Clear();
            _cloudAccessLoadState = CloudAccessLoadState.SignedOut;
            UpdateButtons();
            return;
        }
        // Read before the attempt so a later failure can tell a first load from a refresh. Earlier
        // verified grants are kept only in the refresh case.
        var previousAccessLoaded = _cloudProjectAccessLoaded;
        _cloudAccessLoadState = CloudAccessLoadState.Checking;
        UpdateButtons();
        try
        {
            // The project list and the caller's PM project ids are requested in parallel. Awaiting
            // WhenAll rethrows a failure from either into the catch below, so no field is replaced
            // unless both reads succeed.
            var sync = new ProjectMembershipSync(
                app.Supabase,
                Syderio.Services.TenantContext.ReadFilter);
            var projectsTask = sync.ListCloudProjectsAsync();
            var pmProjectIdsTask = sync.ListMyPmProjectIdsAsync();
            await Task.WhenAll(projectsTask, pmProjectIdsTask).ConfigureAwait(true);
            if (!ProjectTeamAccess.IsCurrentRefresh(generation, _cloudAccessRefreshGeneration)) return;

            // Authority is committed only here, after the generation check. The name map is
            // replaced wholesale, the grants become a set, and the state becomes Ready before any
            // dependent refresh starts.
            _cloudProjectIdsByUniqueName =
                ProjectTeamAccess.BuildUniqueProjectNameMap(await projectsTask.ConfigureAwait(true));
            _cloudPmProjectIds = (await pmProjectIdsTask.ConfigureAwait(true)).ToHashSet();
            _cloudProjectAccessLoaded = true;
            _cloudAccessLoadState = CloudAccessLoadState.Ready;

            // Every row's CloudId is re-resolved by name against the new map. A row whose name is
            // no longer in the map loses any CloudId it had, and with it any PM-based editing.
            foreach (var item in _allItems)
            {
                item.CloudId = _cloudProjectIdsByUniqueName.TryGetValue(item.Name, out var cloudId)
                    ? cloudId
                    : null;
            }

            Logger.Info(
                $"[ProjectsWindow] cloud authority ready: {_cloudProjectIdsByUniqueName.Count} unique project(s), " +
                $"{_cloudPmProjectIds.Count} PM grant(s).");
            UpdateButtons();
            // The Flo-PM column and the archive reconciliation start now that rows carry CloudIds,
            // and neither is awaited. The reconciliation runs at most once per window because of
            // _archivedReconciled.
            _ = RefreshFloPmColumnAsync();
            _ = ReconcileArchivedCloudProjectsAsync();

            // The roster is read after project authority is already committed, in its own try. If
            // it fails, _cloudProfileIdsByUniqueName keeps its previous contents, and the
            // assignment save then rejects any changed employee missing from it.
            try
            {
                var cloudProfiles = await sync.ListAssignableEmployeesAsync().ConfigureAwait(true);
                if (!ProjectTeamAccess.IsCurrentRefresh(generation, _cloudAccessRefreshGeneration)) return;
                _cloudProfileIdsByUniqueName =
                    ProjectTeamAccess.BuildUniqueProfileNameMap(cloudProfiles);
            }
            catch (Exception profileEx)
            {
                // A roster/profile read failure must NOT erase the project
                // authority above (Archive/Flo-PM stay enabled).
                Logger.Warn("[ProjectsWindow] staff roster refresh failed without removing project authority: " + profileEx.Message);
            }
            // The assignment checkboxes are filtered through CanManageLocalProject, which reads
            // the new grants. Rebuilding them for the selected employee shows projects that have
            // just become manageable.
            if (_selectedEmployee != null) RebuildAssignmentCheckboxes(_selectedEmployee);
        }
        catch (Exception ex)
        {
            // A failure from a superseded call is ignored completely, so it cannot downgrade the
            // state that a newer call has set.
            if (!ProjectTeamAccess.IsCurrentRefresh(generation, _cloudAccessRefreshGeneration)) return;
            if (previousAccessLoaded)
            {
                // Preserve previously verified authority for a transient second
                // error, but the button makes its currency explicit.
                _cloudAccessLoadState = CloudAccessLoadState.ReadyWithWarning;
            }
            else
            {
                // The first load failed, so no grant is kept. PM-only editing stays disabled until
                // Retry succeeds.
                _cloudProjectAccessLoaded = false;
                _cloudPmProjectIds = [];
                _cloudAccessLoadState = CloudAccessLoadState.Unavailable;
            }
            Logger.Warn("[ProjectsWindow] cloud project authority failed: " + ex.Message);
        }
        finally
        {
            // On every exit path that is still current, UpdateButtons runs again, so the Checking
            // state set at the start never stays on screen.
            if (ProjectTeamAccess.IsCurrentRefresh(generation, _cloudAccessRefreshGeneration))
                UpdateButtons();
        }
    }

    /// <summary>
    /// Refresh the Flo PM column: one GET of project_meta's <c>flo_role</c> for
    /// the tenant ('pm' = Flo is the PM, 'assistant' = Flo assists), then set
    /// each matching row's toggle. Best-effort: any failure leaves the toggles
    /// unknown (FloPmStateKnown = false).
    /// </summary>
    private async Task RefreshFloPmColumnAsync()
    {
        // Rows are reset before any await. While the read is in flight every toggle shows unknown
        // instead of its previous value.
        SetFloPmUnavailable();
        try
        {
            var app = Syderio.App.Current as Syderio.App;
            var supabase = app?.Supabase;
            var tenantId = Syderio.Services.TenantContext.ReadFilter;
            // A missing tenant or sign-in is turned into an exception so it takes the same path as
            // any read failure: it is logged and the toggles stay unknown.
            if (tenantId == Guid.Empty)
                throw new InvalidOperationException("No tenant context is available.");
            if (supabase is null || !supabase.IsSignedIn)
                throw new InvalidOperationException("You are not signed in.");

            // Only rows with a non-empty CloudId can be matched to the response. If two rows carry
            // the same cloud id, the whole refresh is abandoned, because one response row could
            // not be tied to a single project row.
            var displayedCloudIds = _allItems
                .Where(item => item.CloudId is { } id && id != Guid.Empty)
                .Select(item => item.CloudId!.Value)
                .ToList();
            if (displayedCloudIds.Count != displayedCloudIds.Distinct().Count())
                throw new InvalidOperationException(
                    "The local project list contains duplicate cloud project ids.");

            await supabase.EnsureFreshTokenAsync().ConfigureAwait(true);
            using var http = supabase.CreateAuthenticatedHttp();
            // The server-side filter limits rows to the tenant, and the loop below still checks
            // each returned tenant_id against the same tenant.
            var url = $"{SupabaseClient.SupabaseUrl}/rest/v1/project_meta" +
                      $"?tenant_id=eq.{tenantId}&select=tenant_id,project_id,flo_role";
            using var resp = await http.GetAsync(url).ConfigureAwait(true);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"HTTP {(int)resp.StatusCode} while reading PM projects.");

            using var doc = System.Text.Json.JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync().ConfigureAwait(true));
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new InvalidOperationException("The PM-role response was not a list.");

            var pmById = new Dictionary<Guid, bool>();
            // Validation is all-or-nothing. A non-object element, a missing or mismatched tenant,
            // an empty or unparsable project id, a role other than pm or assistant, or a repeated
            // project id throws and discards the whole response. For example, rows {P1, pm} and
            // {P2, assistant} give P1 → true and P2 → false, while a second P1 row aborts the
            // refresh.
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != System.Text.Json.JsonValueKind.Object ||
                    !el.TryGetProperty("tenant_id", out var tEl) ||
                    !Guid.TryParse(tEl.GetString(), out var returnedTenant) ||
                    returnedTenant != tenantId ||
                    !el.TryGetProperty("project_id", out var pidEl) ||
                    !Guid.TryParse(pidEl.GetString(), out var pid) ||
                    pid == Guid.Empty ||
                    !el.TryGetProperty("flo_role", out var roleEl) ||
                    roleEl.ValueKind != System.Text.Json.JsonValueKind.String)
                    throw new InvalidOperationException(
                        "The PM-role response contained a malformed row.");
                var role = roleEl.GetString();
                if (role != "pm" && role != "assistant")
                    throw new InvalidOperationException(
                        "The PM-role response contained an unsupported role.");
                if (!pmById.TryAdd(pid, role == "pm"))
                    throw new InvalidOperationException(
                        "The PM-role response contained a duplicate project id.");
            }

            // Rows whose cloud project has no project_meta row stay unknown rather than being
            // shown as off.
            foreach (var item in _allItems)
                if (item.CloudId is { } cid && pmById.TryGetValue(cid, out var isPm))
                {
                    item.FloPmStateKnown = true;
                    item.FloPmOn = isPm;
                }
        }
        catch (Exception ex)
        {
            // Best-effort: leave every toggle unknown rather than display a
            // confident unchecked state backed by a failed/raced read.
            Logger.Warn("[ProjectsWindow] RefreshFloPmColumnAsync: " + ex.Message);
        }
    }

    /// <summary>
    /// Mark every row's Flo-PM state as unknown until a successful read
    /// confirms it.
    /// </summary>
    private void SetFloPmUnavailable()
    {
        foreach (var item in _allItems)
        {
            item.FloPmStateKnown = false;
            item.FloPmOn = false;
        }
    }

    /// <summary>
    /// Appoint or remove Flo as PM for a project — only ever called from the
    /// "Flo as PM" toggle column, never automatically. The workflow reads the
    /// current role, asks for confirmation, writes, and reads the result back.
    /// </summary>
    private async void FloPmToggle_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag. Clicks from any other sender are ignored.
        if (sender is not Button { Tag: ProjectDisplayItem item } btn) return;

        var app = Syderio.App.Current as Syderio.App;
        var supabase = app?.Supabase;
        if (supabase is null || !supabase.IsSignedIn)
        {
            MessageBox.Show(this, "Sign in to appoint or remove Flo as project PM.",
                "Flo PM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var tenantId = Syderio.Services.TenantContext.ReadFilter;
        if (tenantId == Guid.Empty)
        {
            MessageBox.Show(this, "I couldn't confirm your tenant context. Sign in again and retry.",
                "Flo PM", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Preconditions are checked in the order sign-in, tenant, unique cloud id, permission,
        // each with its own message, before any network call is made.
        if (item.CloudId is not { } projectId || projectId == Guid.Empty)
        {
            MessageBox.Show(this,
                $"\"{item.Name}\" could not be matched to one unique cloud project.\n\n" +
                "If this project was renamed or duplicated, refresh the project list and try again.",
                "Flo PM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!CanManageProjectTeam(item))
        {
            MessageBox.Show(this,
                "Only the company owner, an admin, or this project's manager can appoint/remove Flo as PM.",
                "Flo PM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // HashSet.Add returns false when this project already has a write in flight, so a second
        // click returns silently. The id is removed in finally on every outcome.
        if (!_floPmWriteInFlight.Add(projectId)) return;
        btn.IsEnabled = false;
        // Becomes true the moment the workflow invokes the write delegate. The catch uses it to
        // tell the user whether the server may already have changed.
        var writeCallbackEntered = false;
        try
        {
            await supabase.EnsureFreshTokenAsync().ConfigureAwait(true);
            using var http = supabase.CreateAuthenticatedHttp();
            var memory = app?.FloProjectMemory;

            // The workflow receives the row's displayed FloPmOn plus delegates to read the role,
            // upsert it, ask the user and invalidate or refresh the PM cache. The upsert gets the
            // role string and a flag that is true only for pm. When memory is null, the
            // cache-refresh delegate is passed as null and the invalidate delegate does nothing.
            var result = await Syderio.Modules.AiAssistant.Services.FloProjectMemory
                .ExecuteFloPmRoleWorkflowAsync(
                    tenantId,
                    projectId,
                    item.FloPmOn,
                    ct => Syderio.Modules.AiAssistant.Services.FloProjectMemory.ReadProjectFloRoleAsync(
                        http, tenantId, projectId, ct),
                    (role, ct) =>
                    {
                        writeCallbackEntered = true;
                        return Syderio.Modules.AiAssistant.Services.FloProjectMemory.UpsertProjectFloRoleAsync(
                            http, tenantId, projectId, role, role == "pm", ct);
                    },
                    async (appoint, _) =>
                        await ConfirmOnDispatcherAsync(Dispatcher, () =>
                            MessageBox.Show(this,
                                appoint
                                    ? $"Appoint Flo as PM for \"{item.Name}\"?\n\nFlo's PM work is managed by the server and runs on its own schedule. Archived projects stay paused until they are reactivated."
                                    : $"Remove Flo as PM from \"{item.Name}\"?\n\nFuture scheduled PM work will stop. A server pass already underway may still finish.\nExisting files, backups and human PM assignments remain unchanged.",
                                "Flo PM", MessageBoxButton.YesNo, MessageBoxImage.Question,
                                MessageBoxResult.No) == MessageBoxResult.Yes).ConfigureAwait(true),
                    () => memory?.InvalidatePmProjectCache(),
                    memory is null ? null : ct => memory.RefreshPmProjectCacheAsync(ct)).ConfigureAwait(true);

            // No write was attempted. Either the user cancelled, which shows nothing, or the
            // pre-write read failed, in which case the row is reset to unknown and the error is
            // shown.
            if (!result.WriteAttempted)
            {
                if (!result.Cancelled)
                {
                    item.FloPmStateKnown = false;
                    item.FloPmOn = false;
                    MessageBox.Show(this,
                        $"I couldn't confirm the current PM role for \"{item.Name}\".\n\n{result.Error}\n\nNo change was made.",
                        "Flo PM", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            // A readback after the write is taken as the row's true state, even when it differs
            // from the request or the write outcome was uncertain. Each of those two cases gets
            // its own warning.
            if (result.ReadbackAvailable)
            {
                item.FloPmStateKnown = true;
                item.FloPmOn = result.FinalIsPm;
                if (!result.MatchesRequested)
                {
                    MessageBox.Show(this,
                        $"The latest cloud state for \"{item.Name}\" differs from this request.\n\n" +
                        $"It currently says {(result.FinalIsPm ? "Flo is PM" : "Flo is assistant")}. No further change was made.",
                        "Flo PM", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!result.Succeeded)
                {
                    MessageBox.Show(this,
                        $"The write outcome for \"{item.Name}\" was uncertain, but the latest cloud read confirms " +
                        $"{(result.FinalIsPm ? "Flo is PM" : "Flo is assistant")}.\n\n{result.Error}",
                        "Flo PM", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(this,
                    result.FinalIsPm
                        ? $"Flo was appointed as PM for \"{item.Name}\".\n\nServer-side PM work will run on its next scheduled pass. Archived projects stay paused until they are reactivated."
                        : $"Flo was removed as PM from \"{item.Name}\".\n\nFuture scheduled PM work will stop; a pass already underway may still finish. Existing files, backups and human PM assignments remain unchanged.",
                    "Flo PM", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A write was attempted but there is no readback, so the server state is unknown. The
            // row is reset and the user is asked to refresh before retrying.
            item.FloPmStateKnown = false;
            item.FloPmOn = false;
            MessageBox.Show(this,
                $"The PM-role request for \"{item.Name}\" may have completed on the server, but I could not confirm the latest state.\n\n{result.Error}\n\nRefresh the Projects list before trying again.",
                "Flo PM", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Logger.Warn("[ProjectsWindow] FloPmToggle_Click: " + ex.Message);
            var outcome = writeCallbackEntered
                ? "The PM-role request may have completed on the server; refresh the Projects list before trying again."
                : "No change was made.";
            MessageBox.Show(this,
                $"I could not update Flo PM for \"{item.Name}\": {ex.Message}\n\n{outcome}",
                "Flo PM", MessageBoxButton.OK, MessageBoxImage.Warning);
            // An exception at any step leaves the server state unconfirmed, so the row is reset to
            // unknown after the message.
            item.FloPmStateKnown = false;
            item.FloPmOn = false;
        }
        finally
        {
            _floPmWriteInFlight.Remove(projectId);
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Set THIS user's OWN folder for <c>item</c>'s project on this computer.
    /// The picker starts in the current personal folder when it still exists.
    /// Always confirms which path it applies to first. On cancel nothing is done.
    /// </summary>
    private async void MyFolder_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag. The folder-template service and the name lookup
        // must both exist before anything else is checked.
        if (sender is not Button { Tag: ProjectDisplayItem item } btn) return;

        var app = Syderio.App.Current as Syderio.App;
        var ft = app?.FolderTemplates;
        var lookup = app?.ProjectNameLookup;
        if (ft is null || lookup is null)
        {
            MessageBox.Show(this, "Can't set a personal folder right now — you're not signed in / the template service isn't ready.",
                "My folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The personal path is stored against the cloud project id found by name, so a project
        // without one cannot be given a personal folder.
        var projectId = lookup.TryGetIdByName(item.Name);
        if (projectId is null || projectId == Guid.Empty)
        {
            MessageBox.Show(this, $"\"{item.Name}\" isn't synced to the cloud yet, so I can't store a personal folder for it. Projects sync automatically — try again shortly.",
                "My folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var id = projectId.Value;
        var current = ft.GetMyProjectPath(id);
        // Three branches follow. A saved folder that exists offers change or clear, a saved folder
        // that is missing offers re-picking, and no saved folder asks before picking. Declining
        // returns without changes, except No in the first branch, which clears the path.
        bool hasMine = !string.IsNullOrWhiteSpace(current);
        bool mineExists = hasMine && Directory.Exists(current);

        // ---- Confirm which path this applies to, and offer Change / Clear. ----
        if (hasMine && mineExists)
        {
            var choice = MessageBox.Show(this,
                $"Your folder for \"{item.Name}\" on this computer:\n{current}\n\n" +
                "This only affects YOUR machine — not anyone else's.\n\n" +
                "Yes = pick a different folder    ·    No = clear it    ·    Cancel = keep as is.",
                "My folder", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel) return;
            if (choice == MessageBoxResult.No)
            {
                await ft.ClearMyProjectPathAsync(id);
                app?.RebuildResolverIndex();
                MessageBox.Show(this, $"Cleared your personal folder for \"{item.Name}\". Flo will use the default location again.",
                    "My folder", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Yes → fall through to the picker (Change).
        }
        else if (hasMine && !mineExists)
        {
            // The saved personal folder moved/renamed/deleted on this PC; ask
            // the user to re-point it.
            var choice = MessageBox.Show(this,
                $"Your saved folder for \"{item.Name}\" doesn't exist anymore:\n{current}\n\n" +
                "It may have moved. Pick its new location?",
                "Folder moved", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (choice != MessageBoxResult.Yes) return;
        }
        else
        {
            var go = MessageBox.Show(this,
                $"Set where \"{item.Name}\" lives on YOUR computer. This only affects your machine — it doesn't change anyone else's path.\n\n" +
                "Pick the folder?",
                "My folder", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (go != MessageBoxResult.OK) return;
        }

        // ---- Pick the folder. ----
        var fd = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pick the folder for \"" + item.Name + "\" on this computer"
        };
        if (hasMine && mineExists)
        {
            // If the stored path is rejected as a starting directory, only the start location is
            // lost; the picker still opens.
            try { fd.InitialDirectory = current; } catch { }
        }
        if (fd.ShowDialog(this) != true) return;

        var picked = fd.FolderName;

        // ---- Save. ----
        btn.IsEnabled = false;
        // The button stays disabled during the save so the same row cannot start a second one.
        // finally re-enables it on every outcome.
        try
        {
            var ok = await ft.SetMyProjectPathAsync(id, picked);
            // The resolver index is rebuilt only when the save reported success. A false result
            // shows the offline warning instead.
            if (ok) app?.RebuildResolverIndex();
            MessageBox.Show(this,
                ok
                    ? $"Done — \"{item.Name}\" now points to:\n{picked}\non this computer."
                    : "Couldn't save your folder choice (offline?). Try again when you're online.",
                "My folder", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Logger.Warn("[ProjectsWindow] MyFolder_Click: " + ex.Message);
            MessageBox.Show(this, "Couldn't save your folder choice: " + ex.Message, "My folder",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    // ---- Duplicate-project-name detection ---------------------------------

    /// <summary>Recompute the duplicate groups and update the button badge.</summary>
    private void UpdateDuplicateBadge()
    {
        // Groups are computed from every row's name, archived rows included, so the count on the
        // button reflects the whole list rather than the filtered view.
        try
        {
            _dupGroups = ProjectDuplicateFinder.FindGroups(_allItems.Select(i => i.Name));
            if (btnFindDuplicates is not null)
                btnFindDuplicates.Content = _dupGroups.Count > 0
                    ? $"🔍 Find duplicates ({_dupGroups.Count})"
                    : "🔍 Find duplicates";
        }
        catch { /* badge is cosmetic — never block the list load */ }
    }

    /// <summary>
    /// Reuses the cached groups when there are any, and recomputes them only when the cache is
    /// empty.
    /// </summary>
    private void BtnFindDuplicates_Click(object sender, RoutedEventArgs e)
    {
        var groups = _dupGroups.Count > 0
            ? _dupGroups
            : ProjectDuplicateFinder.FindGroups(_allItems.Select(i => i.Name));
        var dlg = new Syderio.Modules.TimeTracker.Views.DuplicateProjectsDialog(groups) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    private void BtnFilingTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Editing the tenant filing structure is owner-only.
        // `_sync.IsOwner` alone misses a tenant owner who isn't the configured
        // owner — honour the cloud IsTenantOwner too.
        var app = Syderio.App.Current as Syderio.App;
        bool isOwner = app?.IsTenantOwner == true || _sync.IsOwner;
        if (!isOwner)
        {
            MessageBox.Show(this, "Only the company owner can set up the filing template.",
                "Filing template", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The wizard is given isOwner, which is always true at this point because of the check
        // above.
        var wiz = new Syderio.Modules.AiAssistant.Views.Wizard.TemplateWizard(
            new Syderio.Modules.AiAssistant.Services.FilingTemplateService(
                new Syderio.Modules.AiAssistant.Services.ClaudeService()),
            _sync.UserName, app?.CompanyName, isOwner)
        { Owner = this };
        wiz.ShowDialog();
    }

    private async Task RefreshFilingStatusBadgesAsync()
    {
        // Per-project filing status: load every project override in one batch,
        // then compute each row's status and counts. Best-effort: a row without
        // a cloud id is Unknown and any failure is only logged.
        try
        {
            // Returns quietly when the template service or the name lookup is not available. The
            // rows then keep whatever filing state they had.
            var app = Syderio.App.Current as Syderio.App;
            var ft = app?.FolderTemplates;
            var lookup = app?.ProjectNameLookup;
            if (ft is null || lookup is null) return;

            // All overrides are loaded in one call before the loop, so the per-row status and
            // count computations below all run after that single batch load.
            await ft.LoadAllProjectOverridesAsync();

            foreach (var item in _allItems)
            {
                var id = lookup.TryGetIdByName(item.Name);
                // Rows without a cloud id are marked Unknown and keep their previous filing
                // counts, because SetFilingCounts is skipped for them.
                if (id is null || id == Guid.Empty) { item.FilingStatus = Syderio.Services.FolderTemplateService.FilingBindingStatus.Unknown; continue; }
                item.FilingStatus = ft.ComputeFilingStatus(id.Value);
                var (filingPinned, filingTotal) = ft.ComputeFilingCounts(id.Value);
                item.SetFilingCounts(filingPinned, filingTotal);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[ProjectsWindow] RefreshFilingStatusBadgesAsync: " + ex.Message);
        }
    }

    /// <summary>
    /// Applies three filters in turn (status radio, company, free-text search), then sorts active
    /// rows first, then by company, department and name, ignoring case. With neither radio checked,
    /// both active and archived rows pass. Search matches name, PM or company: "north" keeps a
    /// project named Northgate and one managed by Northam. The status line always counts the whole
    /// list, for example "12 shown | 40 active, 8 archived | 48 total".
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<ProjectDisplayItem> filtered = _allItems;

        // Controls are read with ?. so a control that is not yet assigned counts as unset instead
        // of throwing.
        if (rbActive?.IsChecked == true)
            filtered = filtered.Where(p => p.Active);
        else if (rbArchived?.IsChecked == true)
            filtered = filtered.Where(p => !p.Active);

        var companyFilter = cmbFilterCompany?.SelectedItem as string ?? "(All)";
        if (companyFilter != "(All)")
            filtered = filtered.Where(p => p.Company.Equals(companyFilter, StringComparison.OrdinalIgnoreCase));

        var search = txtSearch?.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(search))
            filtered = filtered.Where(p =>
                p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                p.ProjectManager.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                p.Company.Contains(search, StringComparison.OrdinalIgnoreCase));

        // OrderByDescending on a bool puts true first, so active rows lead. Every later key is
        // compared case-insensitively.
        var display = filtered.OrderByDescending(p => p.Active)
            .ThenBy(p => p.Company, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Department, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        ProjectsGrid.ItemsSource = display;

        var active = _allItems.Count(p => p.Active);
        var archived = _allItems.Count - active;
        txtStatus.Text = $"{display.Count} shown  |  {active} active, {archived} archived  |  {_allItems.Count} total";

        UpdateButtons();
    }

    /// <summary>
    /// Recomputes enabled state, visibility and opacity for every project action from three inputs:
    /// whether a row is selected, whether the caller may manage that row's team, and whether they
    /// may manage all projects. Disabled buttons are drawn at half opacity.
    /// </summary>
    private void UpdateButtons()
    {
        var selected = ProjectsGrid.SelectedItem as ProjectDisplayItem;
        bool hasSelection = selected != null;
        bool canManageSelected = selected != null && CanManageProjectTeam(selected);
        bool canManageAll = CanManageAllProjects();

        btnEdit.IsEnabled = hasSelection && canManageSelected;
        btnEdit.Opacity = btnEdit.IsEnabled ? 1.0 : 0.5;
        // Always reveal why editing is disabled, including while cloud authority
        // is still loading, Cloud/API failure, and when signed out.
        btnEdit.ToolTip = canManageSelected
            ? "Change the people assigned to this project."
            : _cloudAccessLoadState switch
            {
                CloudAccessLoadState.Checking => "Checking whether you manage this project.",
                CloudAccessLoadState.Unavailable => "Project access could not be checked. Use Retry.",
                CloudAccessLoadState.SignedOut => "Sign in to manage a project's people.",
                _ => "Only the owner, an admin, or this project's manager can change its people."
            };

        // Archive: only those who may manage all projects
        btnArchive.IsEnabled = hasSelection && canManageAll && selected!.Active;
        btnArchive.Opacity = btnArchive.IsEnabled ? 1.0 : 0.5;

        // Filing Setup / Manage PM: shown to anyone who can manage all projects
        // or the selected one.
        var filingVisible = canManageAll || canManageSelected;
        btnFiling.Visibility = filingVisible ? Visibility.Visible : Visibility.Collapsed;
        btnFiling.IsEnabled = filingVisible && hasSelection;
        btnFiling.Opacity = btnFiling.IsEnabled ? 1.0 : 0.5;
        btnManagePm.Visibility = filingVisible ? Visibility.Visible : Visibility.Collapsed;
        btnManagePm.IsEnabled = filingVisible && hasSelection;
        btnManagePm.Opacity = btnManagePm.IsEnabled ? 1.0 : 0.5;

        // Reactivate: only those who may manage all projects
        btnReactivate.Visibility = (hasSelection && !selected!.Active) ? Visibility.Visible : Visibility.Collapsed;
        // Reactivate is visible for any selected archived row but enabled only for those who may
        // manage all projects, so other users see it greyed out.
        btnReactivate.IsEnabled = hasSelection && canManageAll && !selected!.Active;
        btnReactivate.Opacity = btnReactivate.IsEnabled ? 1.0 : 0.5;

        // Delete: only Manager can delete projects
        btnDelete.Visibility = _sync.IsManager ? Visibility.Visible : Visibility.Collapsed;
        // Delete needs only the manager flag and a selection. Cloud authority plays no part in it.
        btnDelete.IsEnabled = _sync.IsManager && hasSelection;
        btnDelete.Opacity = btnDelete.IsEnabled ? 1.0 : 0.5;

        // The status strip is refreshed on every call, so any code path that calls UpdateButtons
        // also updates the message and the Retry button.
        UpdateCloudAccessStatus();
    }

    /// <summary>Make incomplete cloud-authority state explicit instead of sitting
    /// silently beside disabled project-management buttons.</summary>
    private void UpdateCloudAccessStatus()
    {
        // Ready hides the strip. ReadyWithWarning and Unavailable show text plus Retry, and
        // SignedOut and Checking show text only.
        var (message, visible, canRetry) = _cloudAccessLoadState switch
        {
            CloudAccessLoadState.SignedOut => ("Sign in to check project-manager access.", true, false),
            CloudAccessLoadState.Checking => ("Checking project-manager access…", true, false),
            CloudAccessLoadState.ReadyWithWarning => ("Using the last verified access; the latest check failed.", true, true),
            CloudAccessLoadState.Unavailable => ("Could not check project-manager access.", true, true),
            _ => ("", false, false)
        };

        txtCloudAccessStatus.Text = message;
        txtCloudAccessStatus.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        btnRetryCloudAccess.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        // Retry is disabled while a check runs; in that state it is also hidden by canRetry.
        btnRetryCloudAccess.IsEnabled = _cloudAccessLoadState != CloudAccessLoadState.Checking;
    }

    /// <summary>
    /// Retry reruns the full check. Its new generation makes any unfinished earlier check
    /// irrelevant.
    /// </summary>
    private async void BtnRetryCloudAccess_Click(object sender, RoutedEventArgs e) =>
        await RefreshCloudProjectAccessAsync();

    /// <summary>
    /// Owner counts as true when either the cloud tenant-owner flag or the local owner flag is set,
    /// and ProjectTeamAccess.CanEditProjectDetails decides from that plus the manager and admin
    /// flags. Cloud PM grants play no part, so archive, reactivate and reconciliation do not wait
    /// for the cloud check.
    /// </summary>
    private bool CanManageAllProjects()
        => ProjectTeamAccess.CanEditProjectDetails(
            isOwner: (Syderio.App.Current as Syderio.App)?.IsTenantOwner == true || _sync.IsOwner,
            isManager: _sync.IsManager,
            isAdmin: _sync.IsAdmin);

    /// <summary>
    /// Adds exact cloud PM status to the same role flags. That status is true only when authority
    /// is loaded, the row has a CloudId, and that id is among the caller's PM project ids, so a row
    /// with no unique cloud match never grants PM rights.
    /// </summary>
    private bool CanManageProjectTeam(ProjectDisplayItem project)
        => ProjectTeamAccess.CanManageTeam(
            isOwner: (Syderio.App.Current as Syderio.App)?.IsTenantOwner == true || _sync.IsOwner,
            isManager: _sync.IsManager,
            isAdmin: _sync.IsAdmin,
            isExactCloudProjectManager: _cloudProjectAccessLoaded &&
                            project.CloudId is { } id &&
                            _cloudPmProjectIds.Contains(id));

    /// <summary>Local-list twin of <see cref="CanManageProjectTeam"/> — for the
    /// Assignments tab, which works off SharedProject rows with no CloudId.</summary>
    private bool CanManageLocalProject(SharedProject project)
    {
        // Anyone who may manage all projects passes first. Otherwise the local project name has to
        // be in the unique-name map and its cloud id has to be among the PM grants.
        if (CanManageAllProjects()) return true;
        return _cloudProjectAccessLoaded &&
               _cloudProjectIdsByUniqueName.TryGetValue(project.Name, out var cloudId) &&
               _cloudPmProjectIds.Contains(cloudId);
    }

    /// <summary>
    /// Checks permission, sign-in and a unique cloud id, in that order, before opening the modal PM
    /// dialog for that cloud project.
    /// </summary>
    private void BtnManagePm_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is not ProjectDisplayItem item) return;
        if (!CanManageProjectTeam(item))
        {
            MessageBox.Show(this, "Only the company owner, an admin, or this project's manager can change its PM.",
                "Project PM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var supabase = (Syderio.App.Current as Syderio.App)?.Supabase;
        if (supabase is null || !supabase.IsSignedIn)
        {
            MessageBox.Show(this, "Please sign in to manage a project's PM.", "Project PM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (item.CloudId is not { } projectId || projectId == Guid.Empty)
        {
            MessageBox.Show(this,
                $"\"{item.Name}\" could not be matched to one unique cloud project.\n" +
                "Wait for the project list to refresh and try again.",
                "Project PM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new Syderio.Modules.AiAssistant.Views.ManageProjectPmDialog(supabase, projectId, item.Name) { Owner = this };
        dlg.ShowDialog();
        // A PM change here may have granted/revoked the signed-in user's OWN PM
        // access — refresh that cache without waiting for it.
        _ = RefreshCloudProjectAccessAsync();
    }

    /// <summary>
    /// The first check matches the button's visibility rule. LoadProjects runs whether or not
    /// DeleteProject succeeded, so the grid always shows what the shared list now holds.
    /// </summary>
    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (!_sync.IsManager) return;
        if (ProjectsGrid.SelectedItem is not ProjectDisplayItem item) return;

        var result = MessageBox.Show(
            $"PERMANENTLY delete project \"{item.Name}\"?\n\n" +
            "This removes the row from projects.csv entirely — it will disappear\n" +
            "from every dropdown on every desktop.\n\n" +
            "Any historical time entries in monthly CSVs will keep the project name\n" +
            "as a string (reports will still show their hours), but you won't be\n" +
            "able to book new time against it without re-creating it.\n\n" +
            "This cannot be undone. Consider using Archive instead if unsure.",
            "Delete Project", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        if (!_sync.DeleteProject(item.Id))
        {
            MessageBox.Show("The project could not be deleted right now (the shared list did not accept the save). Nothing was changed — try again in a minute.",
                "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        LoadProjects();
    }

    /// <summary>
    /// Search text is applied on every keystroke, with no IsLoaded check.
    /// </summary>
    private void TxtSearch_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();
    /// <summary>
    /// Ignores radio and combo events raised before the window has loaded, because the Loaded
    /// handler sets the Active radio and applies the filter itself.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        ApplyFilter();
    }

    /// <summary>
    /// Returns a button whose template is a rounded Border holding a left-aligned ContentPresenter.
    /// The Border is named so the mouse-over trigger can swap its background to hoverBg. The
    /// template draws the Border's own copies of normalBg and the padding, not the button's
    /// Background and Padding properties.
    /// </summary>
    private static Button CreateStyledButton(SolidColorBrush normalBg, SolidColorBrush hoverBg)
    {
        var btn = new Button
        {
            Padding = new Thickness(16, 12, 16, 12),
            Background = normalBg,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left
        };

        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.BackgroundProperty, normalBg);
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(16, 12, 16, 12));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        borderFactory.Name = "border";
        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        borderFactory.AppendChild(contentFactory);
        template.VisualTree = borderFactory;

        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "border"));
        template.Triggers.Add(trigger);

        btn.Template = template;
        return btn;
    }

    /// <summary>
    /// Asks for the kind of project in a small modal window, then runs either NewProjectWizard or
    /// the internal-category dialog. Closing the window without pressing a button leaves
    /// DialogResult unset, so nothing happens.
    /// </summary>
    private void BtnCreateNew_Click(object sender, RoutedEventArgs e)
    {
        // ---- Ask: formal vs informal ----
        var dlg = new Window
        {
            Title = "Create New Project",
            Width = 480,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46))
        };

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "What type of project do you want to create?",
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 16)
        });

        // Formal project button (green)
        var btnFormal = CreateStyledButton(
            new SolidColorBrush(Color.FromRgb(16, 185, 129)),
            new SolidColorBrush(Color.FromRgb(13, 154, 109)));
        btnFormal.Margin = new Thickness(0, 0, 0, 10);
        var formalStack = new StackPanel();
        formalStack.Children.Add(new TextBlock
        {
            Text = "📁 Formal Project (with folders)",
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        });
        formalStack.Children.Add(new TextBlock
        {
            Text = "Creates the Q project folder, exact team access, timesheet assignments and email setup.\nUse for every real client project.",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(209, 250, 229)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        btnFormal.Content = formalStack;
        panel.Children.Add(btnFormal);

        // Informal project button (blue)
        var btnInformal = CreateStyledButton(
            new SolidColorBrush(Color.FromRgb(52, 152, 219)),
            new SolidColorBrush(Color.FromRgb(41, 127, 191)));
        var informalStack = new StackPanel();
        informalStack.Children.Add(new TextBlock
        {
            Text = "🏷 Internal Time Category",
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        });
        informalStack.Children.Add(new TextBlock
        {
            Text = "For Admin, Tenders or overhead only. Not for client projects.\nIt creates no folder, team access or email setup.",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        btnInformal.Content = informalStack;
        panel.Children.Add(btnInformal);

        dlg.Content = panel;

        bool? choice = null;
        // Each button records its choice before setting DialogResult, which closes the modal
        // window.
        btnFormal.Click += (_, _) => { choice = true; dlg.DialogResult = true; };
        btnInformal.Click += (_, _) => { choice = false; dlg.DialogResult = true; };

        if (dlg.ShowDialog() != true) return;

        if (choice == true)
        {
            // ---- Formal: New Project wizard ----
            var wizard = new NewProjectWizard(_sync, _db) { Owner = this };
            // Shared data is reloaded before the filter and the list, so a new project and any new
            // company both appear.
            if (wizard.ShowDialog() == true)
            {
                // New Project wizard created a project — reload the current state.
                _sync.ReloadSharedData();

                LoadCompanyFilter();
                LoadProjects();
            }
        }
        else
        {
            CreateInformalProject();
        }
    }

    /// <summary>
    /// Collects a name, company and department, and rejects an empty name or any name already used
    /// by a project, active or archived, ignoring case. It then creates the project through
    /// AddProjectStrict with an empty PM. The dialog closes only on success, so the user can
    /// correct the name and try again.
    /// </summary>
    private void CreateInformalProject()
    {
        var dlg = new Window
        {
            Title = "Add Internal Time Category",
            Width = 420, Height = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46))
        };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "Internal use only — real client work must use Formal Project so the team, folders and email setup are created.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
            Margin = new Thickness(0, 0, 0, 14)
        });

        panel.Children.Add(new TextBlock { Text = "Project Name:", Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        var txtName = new TextBox { FontSize = 13, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(txtName);

        panel.Children.Add(new TextBlock { Text = "Company:", Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        var cmbCompany = new ComboBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 10) };
        foreach (var c in _sync.GetCompanies()) cmbCompany.Items.Add(c);
        if (cmbCompany.Items.Count > 0) cmbCompany.SelectedIndex = 0;
        panel.Children.Add(cmbCompany);

        panel.Children.Add(new TextBlock { Text = "Department:", Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        var cmbDept = new ComboBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 16) };
        foreach (var d in _sync.GetDepartments()) cmbDept.Items.Add(d);
        if (cmbDept.Items.Count > 0) cmbDept.SelectedIndex = 0;
        panel.Children.Add(cmbDept);

        var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var btnCreate = new Button { Content = "Create Project", Padding = new Thickness(16, 8, 16, 8), Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
        var btnCancel = new Button { Content = "Cancel", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8, 0, 0, 0), Background = new SolidColorBrush(Color.FromRgb(149, 165, 166)), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, IsCancel = true };
        btnRow.Children.Add(btnCreate);
        btnRow.Children.Add(btnCancel);
        panel.Children.Add(btnRow);

        dlg.Content = panel;
        txtName.Focus();

        btnCreate.Click += (_, _) =>
        {
            var name = txtName.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a project name.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_sync.GetAllProjectsIncludingInactive().Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("A project with that name already exists.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An empty company list gives an empty company; an empty department list falls back to
            // General.
            var company = cmbCompany.SelectedItem as string ?? "";
            var dept = cmbDept.SelectedItem as string ?? "General";
            try
            {
                // A failure is shown, never a silent "created but hidden" state.
                _sync.AddProjectStrict(name, dept, company, "");
            }
            catch (Exception ex)
            {
                MessageBox.Show("The internal time category was not created:\n" + ex.Message,
                    "Creation failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            dlg.DialogResult = true;
        };

        if (dlg.ShowDialog() == true)
        {
            _sync.ReloadSharedData();
            LoadCompanyFilter();
            LoadProjects();
            // Re-render assignment checkboxes to include the new project
            var currentEmp = _selectedEmployee ?? CmbAssignEmployee.SelectedItem as string;
            if (currentEmp != null) RebuildAssignmentCheckboxes(currentEmp);
        }
    }

    /// <summary>
    /// Opens the filing setup for the selected row. It needs sign-in and a cloud id from
    /// ProjectNameLookup, then loads the saved per-project override and the tenant template,
    /// falling back to the StarterTemplates default when that read fails or returns nothing. A
    /// failed override read returns null and is treated as no override, which routes to the unbound
    /// flow. Afterward the row's badge and counts are recomputed from a fresh override load.
    /// Exceptions from either flow or that reload are shown as a save failure.
    /// </summary>
    private async void BtnFiling_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is not ProjectDisplayItem item) return;
        var app = Syderio.App.Current as Syderio.App;
        var supabase = app?.Supabase;
        if (supabase is null || !supabase.IsSignedIn)
        {
            MessageBox.Show(this, "Please sign in to change a project's filing structure.",
                "Filing structure", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var projectId = app?.ProjectNameLookup?.TryGetIdByName(item.Name);
        if (projectId is null || projectId == Guid.Empty)
        {
            MessageBox.Show(this,
                $"\"{item.Name}\" does not have a complete central project record.\n" +
                "Real projects must be created with New Project so their PM, people and setup stay together.",
                "Filing structure", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var existingOverride = await TryLoadProjectOverrideAsync(supabase, projectId.Value);
        var tenantTpl = await TryLoadTenantTemplateAsync(supabase)
                        ?? Syderio.Modules.AiAssistant.Services.StarterTemplates.CyvenixSixStage();
        bool ownerFlag = app?.IsTenantOwner == true || _sync.IsOwner;
        try
        {
            if (existingOverride is null)
                // No override yet — choose between linking an existing folder
                // and the company standard.
                await RouteUnboundProjectAsync(app, supabase, item, projectId.Value, tenantTpl, ownerFlag);
            else
                await RouteBoundProjectAsync(app, supabase, item, projectId.Value, existingOverride, ownerFlag);

            // Refresh the row's filing badge.
            if (app?.FolderTemplates is not null)
            {
                await app.FolderTemplates.LoadProjectOverrideAsync(projectId.Value);
                item.FilingStatus = app.FolderTemplates.ComputeFilingStatus(projectId.Value);
                var (pinned, total) = app.FolderTemplates.ComputeFilingCounts(projectId.Value);
                item.SetFilingCounts(pinned, total);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't save the filing structure:\n\n" + ex.Message,
                "Filing structure", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Shows ProjectLocationDialog and saves its result. Use-existing saves only when the dialog
    /// returned an override. Use-new saves the override when present and also stores the chosen
    /// root as this user's personal folder. In both paths a learned OutlookSource for the project
    /// is copied into the emails purpose, creating the Purposes map and the binding when missing,
    /// and the email archive cache is rebuilt after each save.
    /// </summary>
    private async Task RouteUnboundProjectAsync(
        Syderio.App? app,
        Syderio.Services.SupabaseClient supabase,
        ProjectDisplayItem item,
        Guid projectId,
        Syderio.Modules.AiAssistant.Models.ProjectTemplate tenantTpl,
        bool ownerFlag)
    {
        var locDlg = new Syderio.Modules.AiAssistant.Views.ProjectLocationDialog(
            tenantTpl,
            item.Name,
            ownerFlag) { Owner = this };
        var choice = locDlg.ShowDialog();
        // Cancelling or closing the dialog returns without writing anything.
        if (choice != true) return;

        if (locDlg.Outcome == Syderio.Modules.AiAssistant.Views.ProjectLocationDialog.DialogOutcome.UseExistingFolder
            && locDlg.ResultOverride is not null)
        {
            // Link to the existing folder, carrying over the locally learned
            // Outlook source for the emails purpose.
            if (app?.Database?.GetLocalEmailSources().TryGetValue(projectId, out var learnedSrc) == true
                && !string.IsNullOrWhiteSpace(learnedSrc))
            {
                locDlg.ResultOverride.Purposes ??= new();
                if (!locDlg.ResultOverride.Purposes.TryGetValue("emails", out var b))
                {
                    b = new Syderio.Modules.AiAssistant.Models.PurposeBinding();
                    locDlg.ResultOverride.Purposes["emails"] = b;
                }
                b.OutlookSource = learnedSrc;
            }
            var overrideJson = SerialiseOverride(locDlg.ResultOverride);
            await PatchProjectOverrideAsync(supabase, projectId, overrideJson);
            await RefreshEmailArchiveCacheAsync(supabase);

            // The location line is added only when the dialog reported a project root.
            var locationDesc = string.IsNullOrEmpty(locDlg.ResultProjectRoot)
                ? ""
                : $"\nLocation: {locDlg.ResultProjectRoot}";
            MessageBox.Show(this,
                $"✓ {item.Name} is now linked to its existing folder.{locationDesc}",
                "Filing structure", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (locDlg.Outcome == Syderio.Modules.AiAssistant.Views.ProjectLocationDialog.DialogOutcome.UseNewStructure)
        {
            // Save the chosen override, carrying over the locally learned
            // Outlook source for the emails purpose.
            if (locDlg.ResultOverride is not null)
            {
                if (app?.Database?.GetLocalEmailSources().TryGetValue(projectId, out var learnedSrc) == true
                    && !string.IsNullOrWhiteSpace(learnedSrc))
                {
                    locDlg.ResultOverride.Purposes ??= new();
                    if (!locDlg.ResultOverride.Purposes.TryGetValue("emails", out var b))
                    {
                        b = new Syderio.Modules.AiAssistant.Models.PurposeBinding();
                        locDlg.ResultOverride.Purposes["emails"] = b;
                    }
                    b.OutlookSource = learnedSrc;
                }
                var overrideJson = SerialiseOverride(locDlg.ResultOverride);
                await PatchProjectOverrideAsync(supabase, projectId, overrideJson);
                await RefreshEmailArchiveCacheAsync(supabase);
            }

            // Remember the chosen project root as this user's folder.
            if (app?.FolderTemplates is not null && !string.IsNullOrWhiteSpace(locDlg.ResultProjectRoot))
            {
                await app.FolderTemplates.SetMyProjectPathAsync(projectId, locDlg.ResultProjectRoot);
            }

            MessageBox.Show(this,
                $"✓ {item.Name} will use the company standard filing structure.",
                "Filing structure", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Edits an existing override. The project root is resolved strictly first, then leniently,
    /// then as DocumentsRoot plus the project name, and the user confirms or re-picks it. Edits go
    /// into a JSON clone of the override, the mapping step runs in a host window, and only on Save
    /// is the clone upserted, the caches cleared and reloaded, and the email archive cache rebuilt.
    /// </summary>
    private async Task RouteBoundProjectAsync(
        Syderio.App? app,
        Syderio.Services.SupabaseClient supabase,
        ProjectDisplayItem item,
        Guid projectId,
        Syderio.Modules.AiAssistant.Models.ProjectTemplate existingOverride,
        bool ownerFlag)
    {
        // Already bound: confirm the project's main folder, then edit the
        // purpose-to-folder links of a copy of its override and save it.
        if (app?.FolderTemplates is not null)
        {
            // A failed override reload is ignored, and root resolution then works from whatever is
            // already cached.
            try { await app.FolderTemplates.LoadProjectOverrideAsync(projectId); } catch { }
        }

        // If neither resolver returns a path and DocumentsRoot is C:\Docs, project Alpha is
        // assumed to be at C:\Docs\Alpha. With no DocumentsRoot the root stays null.
        var projectRoot = app?.FolderTemplates?.ResolveProjectRootStrict(item.Name, projectId)
                          ?? app?.FolderTemplates?.ResolveProjectRoot(item.Name, projectId);
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            var documentsRoot = app?.FolderTemplates?.DocumentsRoot;
            projectRoot = string.IsNullOrWhiteSpace(documentsRoot)
                ? null
                : Path.Combine(documentsRoot, item.Name);
        }
        var template = CloneTemplate(existingOverride);

        // If the learned location is wrong (shared drive, or the folder is
        // named differently from the project), offer to point at the right
        // one now. Skipping just uses the assumed location.
        bool folderExists = !string.IsNullOrWhiteSpace(projectRoot) && Directory.Exists(projectRoot);
        var confirmMsg = folderExists
            ? $"Syderio thinks \"{item.Name}\" lives in:\n\n{projectRoot}\n\n" +
              "Is that the project's MAIN folder (the top one — NOT a sub-folder like Emails)?\n\n" +
              "• Yes — it's correct\n• No — pick the real folder\n• Cancel"
            : $"Syderio can't find the main folder for \"{item.Name}\" (its folder is probably named differently from the project).\n\n" +
              "Point it at the real folder now?\n\n• OK — pick the folder\n• Cancel";
        // The buttons depend on whether the folder exists: YesNoCancel when it does, OKCancel when
        // it does not. "Pick again" is No in the first case and OK in the second, which is why the
        // next comparison switches on folderExists.
        var folderChoice = MessageBox.Show(this, confirmMsg, "Project folder",
            folderExists ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (folderChoice == MessageBoxResult.Cancel) return;
        if (folderChoice == (folderExists ? MessageBoxResult.No : MessageBoxResult.OK))
        {
            var docsRoot = app?.FolderTemplates?.DocumentsRoot;
            // The picker starts at the parent of the existing folder, or at DocumentsRoot when
            // none exists. If that start path is missing, the picker opens with no start folder.
            var startIn = folderExists
                ? Path.GetDirectoryName(projectRoot!)
                : docsRoot;
            var fd = new Microsoft.Win32.OpenFolderDialog
            {
                Title = $"Pick the real MAIN folder for \"{item.Name}\"",
                InitialDirectory = !string.IsNullOrWhiteSpace(startIn) && Directory.Exists(startIn) ? startIn! : "",
                Multiselect = false
            };
            // When the picker is cancelled but the assumed folder exists, the flow continues with
            // the assumed root.
            if (fd.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(fd.FolderName))
            {
                projectRoot = fd.FolderName;
                // Drive the mapping step's browse picker from the corrected folder.
                template.Notes ??= new System.Collections.Generic.Dictionary<string, object?>();
                template.Notes["project_root"] = projectRoot;
            }
            else if (!folderExists)
            {
                return; // nothing corrected and the folder doesn't exist — can't continue
            }
        }

        var step = new Syderio.Modules.AiAssistant.Views.Wizard.Step4MapPurposes();
        // The root is passed to the mapping step only when one is known; otherwise the step loads
        // without it.
        if (projectRoot != null)
            step.Load(template, ownerFlag, projectRoot);
        else
            step.Load(template, ownerFlag);
        // Cancel in the host window ends the flow with nothing written.
        if (BuildMappingHostWindow(item.Name, step, template).ShowDialog() != true) return;

        var overrideJson = SerialiseOverride(template);
        await PatchProjectOverrideAsync(supabase, projectId, overrideJson);

        // Cache clearing and reloading after a successful upsert are best-effort. Their exceptions
        // are swallowed, so the save still reports success.
        try
        {
            app?.FolderTemplates?.ClearProjectRootCache();
            if (app?.FolderTemplates is not null)
                await app.FolderTemplates.LoadProjectOverrideAsync(projectId);
            app?.RebuildResolverIndex();
        }
        catch { }

        await RefreshEmailArchiveCacheAsync(supabase);
        MessageBox.Show(this,
            $"✓ {item.Name}'s filing links updated.",
            "Filing structure", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Wraps the mapping step in a resizable window with a Cancel/Save footer docked at the bottom.
    /// Save closes with a true result only when every required purpose has a folder. Otherwise it
    /// lists the unbound purposes and keeps the window open.
    /// </summary>
    private Window BuildMappingHostWindow(
        string projectName,
        Syderio.Modules.AiAssistant.Views.Wizard.Step4MapPurposes step,
        Syderio.Modules.AiAssistant.Models.ProjectTemplate liveTemplate)
    {
        var hostWin = new Window
        {
            Title = $"Folder links for \"{projectName}\"",
            Width = 900,
            Height = 600,
            MinWidth = 760,
            MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46))
        };
        var hostRoot = new DockPanel();
        var hostFooter = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 62)),
            Padding = new Thickness(20, 10, 20, 10)
        };
        DockPanel.SetDock(hostFooter, Dock.Bottom);
        var btnHostSave = new Button
        {
            Content = "Save",
            Padding = new Thickness(16, 7, 16, 7),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
            Foreground = Brushes.White
        };
        var btnHostCancel = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            Padding = new Thickness(14, 6, 14, 6),
            FontSize = 12,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 94)),
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 8, 0)
        };
        btnHostSave.Click += (_, _) =>
        {
            if (!step.AllRequiredBound())
            {
                var missing = string.Join(", ", step.UnboundRequired());
                MessageBox.Show(hostWin, $"These required purposes still need a folder: {missing}.",
                    "Missing folder links", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            hostWin.DialogResult = true;
        };
        var hostBar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        hostBar.Children.Add(btnHostCancel);
        hostBar.Children.Add(btnHostSave);
        hostFooter.Child = hostBar;
        hostRoot.Children.Add(hostFooter);
        // The footer is added first because DockPanel gives its last child the remaining space, so
        // the step fills the rest of the window.
        hostRoot.Children.Add(step);
        hostWin.Content = hostRoot;
        return hostWin;
    }

    private async Task RefreshEmailArchiveCacheAsync(
        Syderio.Services.SupabaseClient supabase)
    {
        // Rebuild the Email Archive cache so the filing hub's "Project Emails"
        // picker reflects a folder change immediately.
        try
        {
            var app = Syderio.App.Current as Syderio.App;
            // Returns quietly when the database, template service, name lookup or tenant is
            // missing. Any rebuild exception is only logged, so a filing save never fails because
            // of this step.
            if (_db is null || app?.FolderTemplates is null || app.ProjectNameLookup is null) return;
            var tenantId = Syderio.Services.TenantContext.Current;
            if (tenantId is null) return;
            await Modules.EmailArchive.Services.EmailArchiveCacheRebuilder.RebuildAsync(
                _db, supabase, app.FolderTemplates, app.ProjectNameLookup,
                archiver: null, tenantId: tenantId.Value);
        }
        catch (Exception ex)
        {
            Logger.Warn("Filing-save Email Archive cache refresh failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Serialises with snake_case property names and leaves out null properties. The two loaders
    /// below read the column back with the same naming policy, plus case-insensitive matching.
    /// </summary>
    private static string SerialiseOverride(
        Syderio.Modules.AiAssistant.Models.ProjectTemplate t) =>
        System.Text.Json.JsonSerializer.Serialize(
            t,
            new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });

    /// <summary>Deep-clone via a JSON serialize/deserialize round trip, so
    /// per-project edits can't mutate the source template.</summary>
    private static Syderio.Modules.AiAssistant.Models.ProjectTemplate CloneTemplate(
        Syderio.Modules.AiAssistant.Models.ProjectTemplate src)
    {
        // Both halves of the round trip use default options, unlike SerialiseOverride, so the
        // property names written are exactly the ones read back.
        var json = System.Text.Json.JsonSerializer.Serialize(src);
        return System.Text.Json.JsonSerializer.Deserialize<Syderio.Modules.AiAssistant.Models.ProjectTemplate>(json)!;
    }

    /// <summary>
    /// Reads folder_template_override for the project from project_meta and uses only the first
    /// returned row. It returns null on a non-success status, an empty or non-array body, a missing
    /// or null column, or any exception, which is logged.
    /// </summary>
    private static async Task<Syderio.Modules.AiAssistant.Models.ProjectTemplate?> TryLoadProjectOverrideAsync(
        Syderio.Services.SupabaseClient supabase, Guid projectId)
    {
        try
        {
            using var http = supabase.CreateAuthenticatedHttp();
            var resp = await http.GetAsync($"/rest/v1/project_meta?project_id=eq.{projectId}&select=folder_template_override");
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;
            var row = doc.RootElement[0];
            if (!row.TryGetProperty("folder_template_override", out var ov) ||
                ov.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
            return System.Text.Json.JsonSerializer.Deserialize<Syderio.Modules.AiAssistant.Models.ProjectTemplate>(
                ov.GetRawText(),
                new System.Text.Json.JsonSerializerOptions
                { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            Logger.Warn("[ProjectsWindow] TryLoadProjectOverrideAsync: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Same pattern for tenant_settings.project_template: the first returned row is used, and null
    /// lets the caller fall back to the starter template.
    /// </summary>
    private static async Task<Syderio.Modules.AiAssistant.Models.ProjectTemplate?> TryLoadTenantTemplateAsync(
        Syderio.Services.SupabaseClient supabase)
    {
        try
        {
            using var http = supabase.CreateAuthenticatedHttp();
            var resp = await http.GetAsync("/rest/v1/tenant_settings?select=project_template");
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0) return null;
            var row = doc.RootElement[0];
            if (!row.TryGetProperty("project_template", out var tpl) ||
                tpl.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
            return System.Text.Json.JsonSerializer.Deserialize<Syderio.Modules.AiAssistant.Models.ProjectTemplate>(
                tpl.GetRawText(),
                new System.Text.Json.JsonSerializerOptions
                { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            Logger.Warn("[ProjectsWindow] TryLoadTenantTemplateAsync: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// UPSERT ON CONFLICT (tenant_id, project_id) to the per-project override
    /// column. Pass <c>null</c> to clear the override (project reverts to
    /// tenant default).
    /// </summary>
    private static async Task PatchProjectOverrideAsync(
        Syderio.Services.SupabaseClient supabase, Guid projectId, string? overrideJson)
    {
        // Each call creates its own authenticated client, so the Prefer header added below affects
        // only this request.
        using var http = supabase.CreateAuthenticatedHttp();
        // merge-duplicates makes the POST an upsert on the on_conflict columns, and return=minimal
        // asks for no row in the response.
        http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        // TenantContext.Require supplies the tenant id. The override JSON is spliced raw into the
        // payload, so it is stored as a JSON object and not as a quoted string.
        var tenantId = Syderio.Services.TenantContext.Require();
        var payload = overrideJson is null
            ? $"{{\"tenant_id\":\"{tenantId}\",\"project_id\":\"{projectId}\",\"folder_template_override\":null}}"
            : $"{{\"tenant_id\":\"{tenantId}\",\"project_id\":\"{projectId}\",\"folder_template_override\":{overrideJson}}}";
        var content = new StringContent(payload, Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/project_meta?on_conflict=tenant_id,project_id", content);
        // Any non-success status throws with the status code and the response body, and callers
        // show or propagate that message.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new Exception($"UPSERT project_meta failed ({(int)resp.StatusCode}): {body}");
        }
    }

    /// <summary>
    /// Archives locally first. The cloud update starts only when the local save succeeded, and it
    /// is not awaited. LoadProjects runs in both cases, so the grid always reloads from the stored
    /// list.
    /// </summary>
    private void BtnArchive_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageAllProjects()) return;
        if (ProjectsGrid.SelectedItem is not ProjectDisplayItem item) return;

        var result = MessageBox.Show(
            $"Archive project \"{item.Name}\"?\n\n" +
            "This marks the project as inactive. It will no longer appear in time entry dropdowns.\n" +
            "The OneDrive folder and Outlook folder will NOT be deleted.\n\n" +
            "You can reactivate it later if needed.",
            "Archive Project", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        var ok = SetProjectActive(item.Id, false);
        LoadProjects();
        if (ok) SetCloudProjectActiveAsync(item.Name, false);
    }

    /// <summary>
    /// Same order as archive, without a confirmation prompt.
    /// </summary>
    private void BtnReactivate_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageAllProjects()) return;
        if (ProjectsGrid.SelectedItem is not ProjectDisplayItem item) return;

        var ok = SetProjectActive(item.Id, true);
        LoadProjects();
        if (ok) SetCloudProjectActiveAsync(item.Name, true);
    }

    /// <summary>
    /// Mirror a local archive/reactivate to the cloud project after the local
    /// save. Fire-and-forget: failures are logged, and a cloud that could not
    /// be updated is reported unless it doesn't know the project.
    /// </summary>
    private async Task SetCloudProjectActiveAsync(string projectName, bool active)
    {
        // A null from ForSignedIn is logged as not signed in, and the change stays on this PC
        // only.
        var done = active ? "reactivated" : "archived";
        var cloud = ProjectCloudStatus.ForSignedIn((Syderio.App.Current as Syderio.App)?.Supabase);
        if (cloud is null)
        {
            Logger.Warn($"[ProjectsWindow] \"{projectName}\" was {done} on this PC only: not signed in to the cloud.");
            return;
        }
        var result = await cloud.SetActiveAsync(projectName, active);
        if (result.Ok)
        {
            Logger.Info("[ProjectsWindow] cloud status: " + result.Message);
            return;
        }
        // Every failure is logged. NotFound stops there, while any other outcome also shows a
        // warning whose advice depends on the direction of the change.
        Logger.Warn($"[ProjectsWindow] cloud status of \"{projectName}\" not changed: " + result.Message);
        // A project the cloud doesn't know is only logged.
        if (result.Outcome != ProjectCloudStatusOutcome.NotFound)
            MessageBox.Show(this,
                $"\"{projectName}\" was {done} here, but the cloud could not be updated: {result.Message}\n\n" +
                (active
                    ? "Flo may not work on this project until the cloud is updated. Try Reactivate again later."
                    : "Flo may still work on this project for now. Syderio tries again the next time the Projects window opens."),
                "Cloud not updated", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// One pass per Projects-window visit: any locally-archived project the
    /// cloud still carries as active is deactivated there. Fire-and-forget
    /// once cloud authority has loaded.
    /// </summary>
    private async Task ReconcileArchivedCloudProjectsAsync()
    {
        // Returns without setting the flag when the caller lacks rights or is signed out, so a
        // later successful authority refresh tries again.
        if (_archivedReconciled || !CanManageAllProjects()) return;
        var cloud = ProjectCloudStatus.ForSignedIn((Syderio.App.Current as Syderio.App)?.Supabase);
        if (cloud is null) return;
        // The flag is set before the await, so a second call made while the first is still running
        // returns at once instead of reconciling twice.
        _archivedReconciled = true;
        var corrected = await cloud.ReconcileArchivedAsync(_sync.GetAllProjectsIncludingInactive());
        if (corrected > 0)
            Logger.Info($"[ProjectsWindow] {corrected} archived project(s) were still active in the cloud and are now deactivated there.");
    }

    private bool _archivedReconciled;

    /// <summary>
    /// Flips Active on the matching project in a freshly read full list and saves the whole list. A
    /// missing id returns false without a message. On a failed save, the flag is put back on that
    /// object and the save result is shown before returning false.
    /// </summary>
    private bool SetProjectActive(int projectId, bool active)
    {
        var all = _sync.GetAllProjectsIncludingInactive();
        var project = all.FirstOrDefault(p => p.Id == projectId);
        if (project == null) return false;
        var previous = project.Active;
        project.Active = active;
        if (!_sync.SaveProjects(all, out var result))
        {
            project.Active = previous;
            MessageBox.Show(this,
                "The project list could not be saved: " + result + "\n\nNothing was changed.",
                "Project list not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Double-click and the Edit button share one path, so the same permission check guards both.
    /// </summary>
    private void ProjectsGrid_DoubleClick(object sender, MouseButtonEventArgs e) => EditSelectedProject();

    private void BtnEdit_Click(object sender, RoutedEventArgs e) => EditSelectedProject();

    /// <summary>
    /// When permission is missing, the message explains the current cloud-check state, matching the
    /// Edit button's tooltip. The dialog receives the row's CloudId and whether the caller may
    /// manage all projects. On OK, shared data, the filter and the list are reloaded.
    /// </summary>
    private void EditSelectedProject()
    {
        if (ProjectsGrid.SelectedItem is not ProjectDisplayItem item) return;
        if (!CanManageProjectTeam(item))
        {
            var reason = _cloudAccessLoadState switch
            {
                CloudAccessLoadState.Checking => "Syderio is still checking whether you manage this project.",
                CloudAccessLoadState.Unavailable => "Syderio could not check your project-manager access. Click Retry and try again.",
                CloudAccessLoadState.SignedOut => "Please sign in so Syderio can check your project-manager access.",
                _ => "Only the company owner, an admin, or this project's manager can change its people."
            };
            MessageBox.Show(this, reason, "Project people", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new EditProjectDialog(
            _sync, item.Id, item.Name, item.CloudId, item.Company, item.Department,
            item.ProjectManager, CanManageAllProjects())
        {
            Owner = this
        };
        if (dlg.ShowDialog() == true)
        {
            _sync.ReloadSharedData();
            LoadCompanyFilter();
            LoadProjects();
        }
    }

    // -------------------------------------------------------
    //  ASSIGNMENTS TAB
    // -------------------------------------------------------

    private void LoadAssignmentsTab()
    {
        // Fills the employee combo with active employees, reloads all assignments and drops every
        // pending change, then gives each active employee with no assignments an empty set.
        var employees = _sync.GetActiveEmployees();
        CmbAssignEmployee.Items.Clear();
        foreach (var emp in employees)
            CmbAssignEmployee.Items.Add(emp.Name);

        _assignments = _sync.GetAllAssignments();
        _dirtyAssignmentChanges.Clear();

        foreach (var emp in employees)
        {
            if (!_assignments.ContainsKey(emp.Name))
                _assignments[emp.Name] = new HashSet<int>();
        }

        // Selecting index 0 raises SelectionChanged, which builds the checkboxes. With no active
        // employees nothing is selected and the panel is left as it was.
        if (CmbAssignEmployee.Items.Count > 0)
            CmbAssignEmployee.SelectedIndex = 0;
    }

    /// <summary>
    /// Only string selections are used. Clearing the combo raises this handler with no selection,
    /// which is ignored, so _selectedEmployee keeps the old name until a new one is picked.
    /// </summary>
    private void CmbAssignEmployee_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbAssignEmployee.SelectedItem is string emp)
        {
            _selectedEmployee = emp;
            RebuildAssignmentCheckboxes(emp);
        }
    }

    /// <summary>
    /// Redraws the Assignments panel for one employee. It lists only active projects the caller may
    /// manage, narrowed by the search text and grouped by company, then department. Each checkbox
    /// carries the project id in Tag and starts from the employee's set. Assignments to projects
    /// not shown here stay in the set untouched.
    /// </summary>
    private void RebuildAssignmentCheckboxes(string employeeName)
    {
        AssignmentPanel.Children.Clear();

        if (!_assignments.ContainsKey(employeeName))
            _assignments[employeeName] = new HashSet<int>();

        // empProjects is the live set in _assignments, so checkbox changes made later edit it
        // directly.
        var empProjects = _assignments[employeeName];
        // Only show active projects the current user can actually manage
        // elsewhere in this window.
        var allProjects = _sync.GetAllProjectsIncludingInactive()
            .Where(p => p.Active)
            .Where(CanManageLocalProject)
            .ToList();

        // Filter by search text
        var search = TxtAssignSearch?.Text?.Trim() ?? "";
        bool isSearching = !string.IsNullOrWhiteSpace(search);
        if (isSearching)
        {
            allProjects = allProjects.Where(p =>
                p.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
            ).ToList();
        }

        // Show/hide search hint
        if (TxtAssignSearchHint != null)
            TxtAssignSearchHint.Visibility = isSearching ? Visibility.Visible : Visibility.Collapsed;

        // Group by Company > Department > Project
        var byCompany = allProjects
            .OrderBy(p => string.IsNullOrWhiteSpace(p.Company) ? "zzz" : p.Company, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Department, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .GroupBy(p => string.IsNullOrWhiteSpace(p.Company) ? "(No Company)" : p.Company, StringComparer.OrdinalIgnoreCase);

        // Blank companies take the key zzz, so they sort last and are grouped under (No Company).
        // GroupBy keeps first-appearance order, so headers follow the sort. For example, companies
        // Beta, blank and alpha come out as alpha, Beta, (No Company).
        foreach (var companyGroup in byCompany)
        {
            var companyHeader = new TextBlock
            {
                Text = companyGroup.Key,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 10, 0, 4)
            };
            AssignmentPanel.Children.Add(companyHeader);

            // Department groups follow the earlier ThenBy sort, so empty departments, which sort
            // first, appear as (No Department) before the named ones.
            var byDept = companyGroup.GroupBy(p =>
                string.IsNullOrWhiteSpace(p.Department) ? "(No Department)" : p.Department,
                StringComparer.OrdinalIgnoreCase);

            foreach (var deptGroup in byDept)
            {
                var deptHeader = new TextBlock
                {
                    Text = deptGroup.Key,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                    Margin = new Thickness(12, 6, 0, 2)
                };
                AssignmentPanel.Children.Add(deptHeader);

                foreach (var p in deptGroup)
                {
                    var cb = new CheckBox
                    {
                        Content = p.Name,
                        Tag = p.Id,
                        IsChecked = empProjects.Contains(p.Id),
                        FontSize = 13,
                        Foreground = Brushes.White,
                        Margin = new Thickness(28, 3, 0, 3)
                    };
                    // Handlers are attached only after IsChecked was set in the initializer, so
                    // building the list marks no pair dirty.
                    cb.Checked += AssignmentCheckbox_Changed;
                    cb.Unchecked += AssignmentCheckbox_Changed;
                    AssignmentPanel.Children.Add(cb);
                }
            }
        }

        UpdateAssignmentCount();
    }

    /// <summary>
    /// Updates the selected employee's set from the checkbox and records the pair as dirty, even
    /// when the net state ends up back where it started.
    /// </summary>
    private void AssignmentCheckbox_Changed(object sender, RoutedEventArgs e)
    {
        if (_selectedEmployee == null) return;
        if (sender is not CheckBox { Tag: int projectId } cb) return;

        if (!_assignments.ContainsKey(_selectedEmployee))
            _assignments[_selectedEmployee] = new HashSet<int>();

        if (cb.IsChecked == true)
            _assignments[_selectedEmployee].Add(projectId);
        else
            _assignments[_selectedEmployee].Remove(projectId);
        // The key uses the currently selected employee, so switching employees keeps earlier pairs
        // pending until they are saved.
        _dirtyAssignmentChanges.Add(new AssignmentChangeKey(_selectedEmployee, projectId));

        UpdateAssignmentCount();
    }

    /// <summary>
    /// count is the employee's whole set, including projects hidden by permission or search, while
    /// total is the checkboxes on screen. While searching the text reads like "2 of 5 shown
    /// assigned · 9 total". Otherwise it reads "9 of 40 projects assigned", and the first number
    /// can include projects not shown.
    /// </summary>
    private void UpdateAssignmentCount()
    {
        if (_selectedEmployee == null) return;
        var count = _assignments.TryGetValue(_selectedEmployee, out var set) ? set.Count : 0;
        var total = AssignmentPanel.Children.OfType<CheckBox>().Count();
        if (!string.IsNullOrWhiteSpace(TxtAssignSearch?.Text?.Trim()))
        {
            var shown = AssignmentPanel.Children.OfType<CheckBox>().Count(cb => cb.IsChecked == true);
            TxtAssignmentCount.Text = $"{shown} of {total} shown assigned  ·  {count} total";
        }
        else
            TxtAssignmentCount.Text = $"{count} of {total} projects assigned";
    }

    /// <summary>
    /// Rebuilding on search keeps earlier edits, because each click was already written into
    /// _assignments.
    /// </summary>
    private void TxtAssignSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (_selectedEmployee != null)
            RebuildAssignmentCheckboxes(_selectedEmployee);
    }

    /// <summary>
    /// Only the visible, filtered checkboxes change. Each one that actually changes state raises
    /// Checked and becomes a dirty pair.
    /// </summary>
    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in AssignmentPanel.Children.OfType<CheckBox>())
            cb.IsChecked = true;
    }

    /// <summary>
    /// Clears only the visible checkboxes; assignments hidden by search or permission stay in the
    /// set.
    /// </summary>
    private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in AssignmentPanel.Children.OfType<CheckBox>())
            cb.IsChecked = false;
    }

    /// <summary>
    /// Saves only the dirty (employee, project) pairs, in three steps. It verifies every changed
    /// project is still active and manageable, merges each employee's changed ids into the shared
    /// file, then pushes the same pairs to cloud membership. The dirty set is cleared only after
    /// the cloud step succeeds, so an offline or failed sync keeps the pairs for the next save.
    /// </summary>
    private async void BtnSaveAssignments_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedEmployee == null) return;
        if (_dirtyAssignmentChanges.Count == 0)
        {
            MessageBox.Show(this, "No assignment changes to save.", "Assignments",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Freeze/verify the exact changed rows before writing, so a project
        // archived in another window cannot be recreated by this save.
        var changedChanges = _dirtyAssignmentChanges.ToList();
        // Built from a fresh read, so a project archived or no longer manageable since the
        // checkboxes were drawn is missing here and blocks the whole save before anything is
        // written.
        var projectsById = _sync.GetAllProjectsIncludingInactive()
            .Where(project => project.Active)
            .Where(CanManageLocalProject)
            .GroupBy(project => project.Id)
            .ToDictionary(group => group.Key, group => group.Single());
        foreach (var change in changedChanges)
        {
            if (!projectsById.ContainsKey(change.ProjectId))
            {
                MessageBox.Show(this,
                    $"You no longer have permission to change project {change.ProjectId}. " +
                    "Refresh the window and try again.",
                    "Assignments", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        try
        {
            // Each employee is sent only their changed ids, plus the subset of those that are now
            // checked. For example, changed {4, 7} with a current set of {1, 4} sends changed {4,
            // 7} and assigned {4}, and project 1 is not part of the call.
            foreach (var employeeChanges in changedChanges.GroupBy(change => change.Employee, StringComparer.OrdinalIgnoreCase))
            {
                var changedIds = employeeChanges.Select(change => change.ProjectId).ToHashSet();
                var visibleAssigned = _assignments.TryGetValue(employeeChanges.Key, out var current)
                    ? current.Where(changedIds.Contains).ToHashSet()
                    : new HashSet<int>();
                _sync.MergeVisibleEmployeeAssignments(employeeChanges.Key, changedIds, visibleAssigned);
            }

            // Reload so the checkbox state is exactly the saved result.
            _assignments = _sync.GetAllAssignments();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The shared assignments file could not be saved:\n\n" + ex.Message,
                "Assignments", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Counts every employee's assignments from the reloaded data, not just the changed ones.
        var totalAssignments = _assignments.Values.Sum(ids => ids.Count);

        // Reconcile the saved changed rows with cloud project membership right
        // away, so newly assigned staff get cloud access without a separate
        // step. Only the changed (employee, project) pairs are synchronised;
        // PM/leader rows come back as protected.
        var cloudSyncNote = "";
        var module = Syderio.App.Current as Syderio.App;
        // Cloud sync runs only when signed in. Otherwise the message says the pairs are kept and
        // the dirty set is left as it is.
        if (module?.Supabase?.IsSignedIn == true)
        {
            // The button is disabled and relabelled during the sync so a second save cannot start.
            // finally restores it on every outcome.
            BtnSaveAssignments.IsEnabled = false;
            BtnSaveAssignments.Content = "Syncing...";
            try
            {
                var membershipSync = new ProjectMembershipSync(
                    module.Supabase,
                    Syderio.Services.TenantContext.Require());
                int added = 0, removed = 0, protectedCount = 0;
                // Each pair is synced separately. The call passes [personId] as the second
                // argument, and as the desired members either [personId] or an empty array. A name
                // missing from either unique-name map throws and stops the loop, and the dirty set
                // is kept.
                foreach (var change in changedChanges)
                {
                    if (!_cloudProfileIdsByUniqueName.TryGetValue(change.Employee, out var personId))
                        throw new InvalidOperationException($"{change.Employee} does not map to one active cloud login.");
                    var project = projectsById[change.ProjectId];
                    if (!_cloudProjectIdsByUniqueName.TryGetValue(project.Name, out var projectId))
                        throw new InvalidOperationException($"{project.Name} does not map to one unique cloud project.");
                    // Desired follows the reloaded saved result, not the checkbox. If Ann checked
                    // project 7 and the reload holds 7 for her, desired is her id; had she
                    // unchecked it, desired is empty.
                    var desired = _assignments.TryGetValue(change.Employee, out var desiredIds) &&
                                  desiredIds.Contains(change.ProjectId)
                        ? new[] { personId }
                        : [];
                    var result = await membershipSync.SynchronizeProjectAssignmentsAsync(
                        projectId, new[] { personId }, desired);
                    added += result.Added;
                    removed += result.Removed;
                    protectedCount += result.Protected;
                }
                // Added and removed are summed over all pairs. Protected rows are reported
                // separately, only when there are any.
                cloudSyncNote = $"\n\nCloud access is current ({added} added, {removed} removed).";
                _dirtyAssignmentChanges.Clear();
                if (protectedCount > 0)
                    cloudSyncNote += $" {protectedCount} PM/leader access row(s) were preserved.";
            }
            catch (Exception ex)
            {
                Logger.Warn("[ProjectsWindow] membership sync failed: " + ex.Message);
                cloudSyncNote = $"\n\nSaved locally, but cloud access did not finish: {ex.Message}\nThe changed rows remain ready to retry.";
            }
            finally
            {
                BtnSaveAssignments.IsEnabled = true;
                BtnSaveAssignments.Content = "Save Assignments";
            }
        }
        else
            cloudSyncNote = "\n\nSaved locally. Cloud access was not changed because SydeRio is offline; the changed rows remain ready to retry after sign-in.";

        MessageBox.Show($"Saved {totalAssignments} assignments across {_assignments.Count} employees.{cloudSyncNote}", "Assignments Saved",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // -------------------------------------------------------
    //  ADMIN: Add Company / Add Department
    // -------------------------------------------------------

    private void BtnAddCompany_Click(object sender, RoutedEventArgs e)
    {
        // An empty or cancelled prompt ends the handler. Company names are compared
        // case-insensitively against the existing pairs.
        var name = PromptDialog("Add Company", "Company name:");
        if (string.IsNullOrWhiteSpace(name)) return;

        var cds = _sync.GetCompanyDepartments();
        if (cds.Any(cd => cd.Company.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("That company already exists.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The list holds only company/department pairs, so a new company is stored together with a
        // General department. The filter is reloaded so the company can be selected.
        cds.Add(new CompanyDepartment { Company = name, Department = "General" });
        _sync.SaveCompanyDepartments(cds);
        LoadCompanyFilter();
    }

    /// <summary>
    /// Needs at least one company. Duplicates are checked on the company and department pair,
    /// ignoring case. The company filter is not reloaded because the set of companies does not
    /// change.
    /// </summary>
    private void BtnAddDepartment_Click(object sender, RoutedEventArgs e)
    {
        var companies = _sync.GetCompanies();
        if (companies.Count == 0)
        {
            MessageBox.Show("Add a company first.", "No Companies", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var company = PromptWithDropdown("Add Department", "Company:", companies);
        if (string.IsNullOrWhiteSpace(company)) return;
        var dept = PromptDialog("Add Department", "Department name for " + company + ":");
        if (string.IsNullOrWhiteSpace(dept)) return;

        var cds = _sync.GetCompanyDepartments();
        if (cds.Any(cd => cd.Company.Equals(company, StringComparison.OrdinalIgnoreCase)
                       && cd.Department.Equals(dept, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("That department already exists for this company.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        cds.Add(new CompanyDepartment { Company = company, Department = dept });
        _sync.SaveCompanyDepartments(cds);
    }

    /// <summary>
    /// Returns the trimmed text on OK, or null on Cancel or close. OK is the default button, so
    /// Enter confirms, and IsCancel makes Escape cancel. OK with empty text returns an empty
    /// string, which callers treat like a cancel.
    /// </summary>
    private string? PromptDialog(string title, string label)
    {
        var dlg = new Window
        {
            Title = title, Width = 380, Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46))
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = label, FontSize = 13, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8)
        });
        var txt = new TextBox { FontSize = 13, Padding = new Thickness(6) };
        panel.Children.Add(txt);
        var btnRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var btnOk = new Button
        {
            Content = "OK", Width = 80, Padding = new Thickness(0, 6, 0, 6), IsDefault = true,
            Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        var btnCancel = new Button
        {
            Content = "Cancel", Width = 80, Padding = new Thickness(0, 6, 0, 6), IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(149, 165, 166)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        btnOk.Click += (_, _) => { dlg.DialogResult = true; };
        btnRow.Children.Add(btnOk);
        btnRow.Children.Add(btnCancel);
        panel.Children.Add(btnRow);

        dlg.Content = panel;
        txt.Focus();

        return dlg.ShowDialog() == true ? txt.Text?.Trim() : null;
    }

    /// <summary>
    /// Returns the selected option on OK, or null on cancel or close. The first option is
    /// preselected, so OK without a change returns options[0].
    /// </summary>
    private string? PromptWithDropdown(string title, string label, List<string> options)
    {
        var dlg = new Window
        {
            Title = title, Width = 380, Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46))
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = label, FontSize = 13, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8)
        });
        var combo = new ComboBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4) };
        foreach (var o in options) combo.Items.Add(o);
        if (options.Count > 0) combo.SelectedIndex = 0;
        panel.Children.Add(combo);
        var btnRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var btnOk = new Button
        {
            Content = "OK", Width = 80, Padding = new Thickness(0, 6, 0, 6), IsDefault = true,
            Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        var btnCancel = new Button
        {
            Content = "Cancel", Width = 80, Padding = new Thickness(0, 6, 0, 6), IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(149, 165, 166)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        btnOk.Click += (_, _) => { dlg.DialogResult = true; };
        btnRow.Children.Add(btnOk);
        btnRow.Children.Add(btnCancel);
        panel.Children.Add(btnRow);

        dlg.Content = panel;
        return dlg.ShowDialog() == true ? combo.SelectedItem as string : null;
    }
    // -------------------------------------------------------
    //  PERSONNEL TAB
    // -------------------------------------------------------

    private List<EmployeeInfo> _personnelList = new();
    /// <summary>
    /// Keyed by the employee name as shown. Every radio click overwrites the entry, so a row
    /// switched back to its original value still counts as a change.
    /// </summary>
    private Dictionary<string, bool> _personnelChanges = new(); // name → changed active status

    /// <summary>
    /// Reloads every employee, active or not, and discards unsaved toggles.
    /// </summary>
    private void LoadPersonnelTab()
    {
        _personnelList = _sync.GetAllEmployees();
        _personnelChanges.Clear();
        RebuildPersonnelPanel();
    }

    /// <summary>
    /// Builds one row per filtered employee, sorted by name, with an alternating stripe, a hover
    /// colour, double-click to the sensitive-detail window, and Active/Inactive radios. Each radio
    /// shows the pending change when there is one, so filtering or searching does not lose unsaved
    /// toggles.
    /// </summary>
    private void RebuildPersonnelPanel()
    {
        PersonnelPanel.Children.Clear();

        IEnumerable<EmployeeInfo> filtered = _personnelList;
        if (rbPersonnelActive?.IsChecked == true)
            filtered = filtered.Where(e => e.Active);
        else if (rbPersonnelInactive?.IsChecked == true)
            filtered = filtered.Where(e => !e.Active);

        var search = txtPersonnelSearch?.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(search))
            filtered = filtered.Where(e =>
                e.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.Department.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.Role.Contains(search, StringComparison.OrdinalIgnoreCase));

        var display = filtered.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();

        int i = 0;
        foreach (var emp in display)
        {
            var row = new Border
            {
                Background = i % 2 == 1
                    ? new SolidColorBrush(Color.FromRgb(50, 50, 72))
                    : Brushes.Transparent,
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(3),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = emp.Name // double-click opens sensitive detail
            };
            // Hover replaces the stripe with a fixed highlight brush.
            row.MouseEnter += (s, e) =>
            {
                if (s is Border b) b.Background = new SolidColorBrush(Color.FromRgb(58, 58, 94));
            };
            // On leave, the stripe is recomputed from the row's index in the panel. Every panel
            // child is a row, so this matches the i % 2 rule used when the row was built.
            row.MouseLeave += (s, e) =>
            {
                if (s is Border b) b.Background = PersonnelPanel.Children.IndexOf(b) % 2 == 1
                    ? new SolidColorBrush(Color.FromRgb(50, 50, 72)) : Brushes.Transparent;
            };
            // Double-click an employee to open the sensitive detail window, for
            // users allowed to see it.
            row.MouseLeftButtonDown += (s, e) =>
            {
                // Only the second click of a double-click acts. The window opens only when the app
                // allows sensitive access and a cloud client exists; otherwise the click does
                // nothing.
                if (e.ClickCount < 2 || s is not Border b || b.Tag is not string clickedName) return;
                e.Handled = true;
                var app = Syderio.App.Current as Syderio.App;
                if (app?.CanAccessSensitive == true && app.Supabase is not null)
                    new Syderio.Modules.Personnel.Views.SensitiveWindow(
                        app.Supabase, _sync.UserName, clickedName) { Owner = this }.ShowDialog();
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

            var nameBlock = new TextBlock
            {
                Text = emp.Name, FontSize = 14, Foreground = Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetColumn(nameBlock, 0);
            grid.Children.Add(nameBlock);

            var deptBlock = new TextBlock
            {
                Text = emp.Department, FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(deptBlock, 1);
            grid.Children.Add(deptBlock);

            var roleBlock = new TextBlock
            {
                Text = emp.Role, FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(roleBlock, 2);
            grid.Children.Add(roleBlock);

            // Active/Inactive toggle using radio-style
            var toggleStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // Captured per row so each radio handler writes the right employee's key.
            string empName = emp.Name;
            bool currentlyActive = _personnelChanges.ContainsKey(empName)
                ? _personnelChanges[empName] : emp.Active;

            // A GroupName per employee makes each row's two radios exclusive without affecting
            // other rows.
            var rbActive = new RadioButton
            {
                Content = "Active", FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                IsChecked = currentlyActive,
                GroupName = $"Personnel_{empName.Replace(" ", "_")}",
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var rbInactive = new RadioButton
            {
                Content = "Inactive", FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                IsChecked = !currentlyActive,
                GroupName = $"Personnel_{empName.Replace(" ", "_")}",
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Only Checked is handled. Checking one radio unchecks its partner in the same group,
            // and the entry records the newly checked side.
            rbActive.Checked += (s, e) => _personnelChanges[empName] = true;
            rbInactive.Checked += (s, e) => _personnelChanges[empName] = false;

            toggleStack.Children.Add(rbActive);
            toggleStack.Children.Add(rbInactive);
            Grid.SetColumn(toggleStack, 3);
            grid.Children.Add(toggleStack);
            row.Child = grid;

            PersonnelPanel.Children.Add(row);
            i++;
        }

        // Counts use the full list, not the filtered one, and ignore unsaved toggles.
        var total = _personnelList.Count;
        var active = _personnelList.Count(e => e.Active);
        TxtPersonnelCount.Text = $"{display.Count} shown  |  {active} active, {total - active} inactive  |  {total} total";
    }

    /// <summary>
    /// There are two overloads so radio-style routed events and text-change events can share this
    /// handler name. Both skip calls made before the window has loaded.
    /// </summary>
    private void PersonnelFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        RebuildPersonnelPanel();
    }

    private void PersonnelFilter_Changed(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;
        RebuildPersonnelPanel();
    }

    /// <summary>
    /// Adds an active employee to the in-memory list and saves the whole list immediately. The
    /// selected company is stored in Department. Names are checked against the loaded list ignoring
    /// case. On success both the Personnel and Assignments tabs reload, which drops any unsaved
    /// toggles and assignment edits.
    /// </summary>
    private void BtnAddEmployee_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Window
        {
            Title = "Add Employee", Width = 420, Height = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46))
        };

        var panel = new StackPanel { Margin = new Thickness(20) };

        panel.Children.Add(new TextBlock { Text = "Full Name:", Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        var txtName = new TextBox { FontSize = 13, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 94)), Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(74, 74, 94)) };
        panel.Children.Add(txtName);

        panel.Children.Add(new TextBlock { Text = "Email:", Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        var txtEmail = new TextBox { FontSize = 13, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 94)), Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(74, 74, 94)) };
        panel.Children.Add(txtEmail);

        panel.Children.Add(new TextBlock { Text = "Company:", Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        var cmbCompany = new ComboBox
        {
            FontSize = 13, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 94)), Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(74, 74, 94))
        };
        foreach (var c in _sync.GetCompanies()) cmbCompany.Items.Add(c);
        if (cmbCompany.Items.Count > 0) cmbCompany.SelectedIndex = 0;
        panel.Children.Add(cmbCompany);

        panel.Children.Add(new TextBlock { Text = "Role:", Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        var cmbRole = new ComboBox
        {
            FontSize = 13, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 16),
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 94)), Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(74, 74, 94))
        };
        cmbRole.Items.Add("Engineer");
        cmbRole.Items.Add("Manager");
        cmbRole.Items.Add("Project Manager");
        cmbRole.Items.Add("Admin");
        cmbRole.SelectedIndex = 0;
        panel.Children.Add(cmbRole);

        var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var btnAdd = new Button
        {
            Content = "Add Employee",
            Padding = new Thickness(16, 8, 16, 8),
            Background = new SolidColorBrush(Color.FromRgb(46, 204, 113)),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var btnCancel = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(74, 74, 94)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            IsCancel = true
        };

        btnRow.Children.Add(btnAdd);
        btnRow.Children.Add(btnCancel);
        panel.Children.Add(btnRow);

        dlg.Content = panel;
        txtName.Focus();

        btnAdd.Click += (_, _) =>
        {
            var name = txtName.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a name.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_personnelList.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("An employee with that name already exists.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var company = cmbCompany.SelectedItem as string ?? "";
            var role = cmbRole.SelectedItem as string ?? "Engineer";
            _personnelList.Add(new EmployeeInfo
            {
                Name = name,
                Email = txtEmail.Text?.Trim() ?? "",
                Department = company,
                Role = role,
                Active = true,
            });
            _sync.SaveEmployees(_personnelList);
            dlg.DialogResult = true;
        };

        if (dlg.ShowDialog() == true)
        {
            LoadPersonnelTab();
            LoadAssignmentsTab();
        }
    }

    /// <summary>
    /// Applies each pending toggle to the employee matched by name, ignoring case, then saves the
    /// full list. Both tabs are reloaded so the Assignments combo reflects who is now active.
    /// </summary>
    private void BtnSavePersonnel_Click(object sender, RoutedEventArgs e)
    {
        if (_personnelChanges.Count == 0)
        {
            MessageBox.Show("No changes to save.", "Personnel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (var (name, active) in _personnelChanges)
        {
            var emp = _personnelList.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (emp != null) emp.Active = active;
        }

        _sync.SaveEmployees(_personnelList);
        var count = _personnelChanges.Count;
        _personnelChanges.Clear();

        MessageBox.Show($"Saved {count} personnel change(s).", "Personnel Saved",
            MessageBoxButton.OK, MessageBoxImage.Information);

        LoadPersonnelTab();
        LoadAssignmentsTab();
    }

    /// <summary>
    /// Value equality lets a pair toggled several times stay a single dirty entry. The name
    /// comparison here is case-sensitive, while the save groups employees case-insensitively.
    /// </summary>
    private readonly record struct AssignmentChangeKey(string Employee, int ProjectId);

    /// <summary>
    /// SignedOut is the default and the state before the first check. Checking covers a refresh in
    /// progress, Ready a success, ReadyWithWarning a failed refresh that keeps earlier grants, and
    /// Unavailable the case where no grant could be verified.
    /// </summary>
    private enum CloudAccessLoadState
    {
        SignedOut,
        Checking,
        Ready,
        ReadyWithWarning,
        Unavailable
    }
}
