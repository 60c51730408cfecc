/*
 * A WPF dialog for editing a project's company and department and choosing which people are
 * assigned to it. The constructor fills the dropdowns and an offline people list from
 * TimesheetSync. Once the window loads, it fetches a cloud roster that replaces the list with
 * profile-backed entries. Ticked people carry across each re-render by name and by profile id. A
 * generation counter lets only the newest roster load touch the UI. Save writes the project row
 * when allowed, merges local assignments, then syncs cloud memberships when signed in, and closes
 * with true unless that cloud step failed.
 */
using System.Windows;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views
{
    public partial class EditProjectDialog : Window
    {
        /// <summary>
        /// One person in the picker and the Tag of their checkbox; ProfileId is null for entries
        /// built from local employees and set for cloud staff.
        /// </summary>
        private sealed record EmployeePickerEntry(
            Guid? ProfileId,
            string Name,
            string Email);

        /// <summary>
        /// Result of one cloud fetch; ProjectId stays null when no cloud project could be resolved,
        /// and then Memberships and HumanProjectManagerIds are empty.
        /// </summary>
        private sealed record CloudRosterSnapshot(
            Guid? ProjectId,
            IReadOnlyList<ProjectAssignablePerson> Staff,
            IReadOnlyList<ProjectMembershipReference> Memberships,
            IReadOnlySet<Guid> HumanProjectManagerIds);

        private readonly TimesheetSync _sync;
        private readonly int _projectId;
        private readonly string _projectName;
        /// <summary>
        /// Not readonly because a roster load can resolve it by matching the project name.
        /// </summary>
        private Guid? _cloudProjectId;
        private readonly string _currentCompany;
        private readonly string _currentDepartment;
        private readonly string _currentProjectManager;
        private readonly bool _canEditProjectDetails;
        /// <summary>
        /// Case-insensitive set of local names assigned to this project when the dialog opened.
        /// </summary>
        private readonly HashSet<string> _assignedAtOpen;
        /// <summary>
        /// Profile ids of cloud members and project managers from the latest successful load;
        /// rendering ticks these.
        /// </summary>
        private readonly HashSet<Guid> _cloudAssignedAtOpen = new();
        /// <summary>
        /// Profile ids whose checkboxes are rendered disabled, taken from
        /// ProjectTeamAccess.BuildProtectedProfileIds on the latest load.
        /// </summary>
        private readonly HashSet<Guid> _cloudProtectedAtOpen = new();
        private List<System.Windows.Controls.CheckBox> _employeeCheckboxes = new();
        /// <summary>
        /// True only after a load that returned staff; without it, save skips cloud sync and warns.
        /// </summary>
        private bool _cloudRosterLoaded;
        /// <summary>
        /// Bumped at the start of every roster load so older, still-running loads can tell they are
        /// stale.
        /// </summary>
        private int _cloudRosterLoadGeneration;

        public EditProjectDialog(TimesheetSync sync, int projectId, string projectName,
            Guid? cloudProjectId, string company, string department, string projectManager,
            bool canEditProjectDetails)
        {
            InitializeComponent();
            _sync            = sync;
            _projectId       = projectId;
            _projectName     = projectName;
            _cloudProjectId  = cloudProjectId;
            _currentCompany  = company;
            _currentDepartment = department;
            _currentProjectManager = projectManager;
            _canEditProjectDetails = canEditProjectDetails;
            // Keeps the keys whose assigned project ids include this project.
            _assignedAtOpen  = _sync.GetAllAssignments()
                .Where(pair => pair.Value.Contains(_projectId))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            txtTitle.Text = "Edit: " + projectName;
            txtProjectName.Text = projectName;

            PopulateDropdowns(company, department, projectManager);
            ApplyEditScope();
            // The cloud load waits for Loaded, so the offline list is shown first and then
            // replaced.
            Loaded += async (_, _) => await LoadCloudRosterAsync();
        }

        // ── Dropdown population ───────────────────────────────────────────

        private void PopulateDropdowns(string currentCompany, string currentDepartment,
            string currentPM)
        {
            foreach (var c in _sync.GetCompanies())
                cmbCompany.Items.Add(c);
            cmbCompany.Text = currentCompany;

            foreach (var d in _sync.GetDepartments())
                cmbDepartment.Items.Add(d);
            cmbDepartment.Text = currentDepartment;

            var people = _sync.GetActiveEmployees();
            // Items are added in name order, so the loop index i is also the combo item index.
            int pmIdx = -1;
            for (int i = 0; i < people.Count; i++)
            {
                var employee = people.OrderBy(e => e.Name).ElementAt(i);
                var item = new System.Windows.Controls.ComboBoxItem { Content = employee.Name, Tag = employee };
                cmbProjectManager.Items.Add(item);
                if (employee.Name.Equals(currentPM, StringComparison.OrdinalIgnoreCase))
                    pmIdx = i;
            }

            // If PM is set but they're inactive/unavailable, add them as an extra entry
            if (pmIdx < 0 && !string.IsNullOrWhiteSpace(currentPM))
            {
                // This fallback item has no Tag, unlike the employee items.
                cmbProjectManager.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = currentPM });
                pmIdx = cmbProjectManager.Items.Count - 1;
            }

            // With no project manager set, nothing is selected.
            if (pmIdx >= 0) cmbProjectManager.SelectedIndex = pmIdx;

            // The first render uses local employees, so every entry has a null ProfileId and is
            // matched by name.
            RenderEmployeeCheckboxes(people.Select(employee => new EmployeePickerEntry(
                null, employee.Name, employee.Email)));
        }

        private void ApplyEditScope()
        {
            cmbCompany.IsEnabled = _canEditProjectDetails;
            cmbDepartment.IsEnabled = _canEditProjectDetails;
            // Always disabled; save writes back the project manager passed in, whatever the combo
            // shows.
            cmbProjectManager.IsEnabled = false;
            TxtScopeHint.Visibility = _canEditProjectDetails
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void RenderEmployeeCheckboxes(IEnumerable<EmployeePickerEntry> employees)
        {
            // Empty on the first render; on later renders it collects the names currently ticked
            // so a refresh keeps them.
            var visibleNames = _employeeCheckboxes.Count == 0
                ? Enumerable.Empty<string>()
                : _employeeCheckboxes
                    .Where(checkBox => checkBox.IsChecked == true)
                    .Select(checkBox => (checkBox.Tag as EmployeePickerEntry)?.Name ?? "");
            // The returned name set decides which rebuilt checkboxes start ticked by name.
            var preservedNames = ProjectTeamAccess.PreserveExistingSelection(
                _assignedAtOpen, visibleNames);
            // Also keeps ticked profile ids, so a cloud re-render keeps choices made since the
            // last load.
            var preservedProfileIds = _employeeCheckboxes
                .Where(checkBox => checkBox.IsChecked == true)
                .Select(checkBox => checkBox.Tag as EmployeePickerEntry)
                .Where(person => person?.ProfileId != null)
                .Select(person => person!.ProfileId!.Value)
                .ToHashSet();
            // Adds the cloud members and managers from the latest load, so they start ticked even
            // if never shown before.
            preservedProfileIds.UnionWith(_cloudAssignedAtOpen);

            _employeeCheckboxes.Clear();
            pnlEmployees.Children.Clear();

            // Drops blank names, then deduplicates by profile id, or else by "name:" plus the
            // trimmed name, ignoring case. For example, offline "Ann " and "ann" collapse into one
            // entry, keeping the first and trimming it to "Ann". The prefix keeps name keys from
            // colliding with id keys.
            foreach (var employee in employees
                .Where(person => !string.IsNullOrWhiteSpace(person.Name))
                .GroupBy(person => person.ProfileId?.ToString()
                                    ?? "name:" + person.Name.Trim(),
                         StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First() with { Name = group.First().Name.Trim() })
                .OrderBy(person => person.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Only profile-backed entries can be protected, so offline entries are always
                // enabled.
                bool isProtected = employee.ProfileId is { } profileId
                    && _cloudProtectedAtOpen.Contains(profileId);
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content    = employee.Name,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize   = 12,
                    Margin     = new Thickness(0, 2, 0, 2),
                    Tag        = employee,
                    IsChecked  = preservedNames.Contains(employee.Name)
                                 || (employee.ProfileId is { } selectedProfileId
                                     && preservedProfileIds.Contains(selectedProfileId)),
                    IsEnabled  = !isProtected,
                    ToolTip    = isProtected
                        ? "This person is a ProjectLeader and cannot be removed with the ordinary people picker."
                        : null
                };
                _employeeCheckboxes.Add(cb);
                pnlEmployees.Children.Add(cb);
            }
        }

        private async Task LoadCloudRosterAsync()
        {
            // Any later call increments the counter, so this captured value tells whether this
            // call is still the newest.
            int generation = ++_cloudRosterLoadGeneration;
            // When signed out, it keeps the offline list and returns before the try, so the save
            // button and panel are left as they are.
            if (Application.Current is not App { Supabase.IsSignedIn: true })
            {
                _cloudRosterLoaded = false;
                TxtRosterStatus.Text = "Offline roster";
                BtnRetryRoster.Visibility = Visibility.Collapsed;
                return;
            }

            _cloudRosterLoaded = false;
            // Save and the list stay disabled while loading, so nothing is saved from a list that
            // is about to be replaced.
            btnSave.IsEnabled = false;
            pnlEmployees.IsEnabled = false;
            BtnRetryRoster.Visibility = Visibility.Collapsed;
            TxtRosterStatus.Text = "Refreshing staff…";

            try
            {
                CloudRosterSnapshot? snapshot = null;
                Exception? lastError = null;

                // First attempt can occur mid-refresh after session restore.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        snapshot = await FetchCloudRosterAsync((App)Application.Current!);
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        if (attempt == 1)
                        {
                            Syderio.Helpers.Logger.Warn(
                                $"[EditProject] cloud roster attempt 1 failed; retrying once: {ex.Message}");
                            await Task.Delay(350);
                        }
                    }
                }
                // Both attempts failed, so the error is rethrown into the catch below.
                if (snapshot is null)
                    throw lastError ?? new InvalidOperationException("The cloud staff list could not be loaded.");
                // A newer load has started; this one returns without touching fields or UI, and
                // the finally also leaves enabling to the newer load.
                if (!ProjectTeamAccess.IsCurrentRefresh(generation, _cloudRosterLoadGeneration))
                    return;
                // Stored even when null, which makes the cloud step of save refuse to change
                // access.
                _cloudProjectId = snapshot.ProjectId;

                // An empty staff list counts as having no cloud data. The offline list stays, and
                // _cloudRosterLoaded remains false.
                if (snapshot.Staff.Count > 0)
                {
                    // Cleared before refilling so ids from an earlier load don't linger; both sets
                    // must be ready before RenderEmployeeCheckboxes reads them.
                    _cloudAssignedAtOpen.Clear();
                    _cloudProtectedAtOpen.Clear();
                    _cloudAssignedAtOpen.UnionWith(snapshot.Memberships.Select(membership => membership.ProfileId));
                    // Project managers count as assigned, so they render ticked even without a
                    // membership row.
                    _cloudAssignedAtOpen.UnionWith(snapshot.HumanProjectManagerIds);
                    _cloudProtectedAtOpen.UnionWith(ProjectTeamAccess.BuildProtectedProfileIds(
                        snapshot.Memberships, snapshot.HumanProjectManagerIds));
                    RenderEmployeeCheckboxes(snapshot.Staff.Select(employee => new EmployeePickerEntry(employee.ProfileId, employee.Name, employee.Email)));
                    _cloudRosterLoaded = true;
                    TxtRosterStatus.Text = _cloudProjectId.HasValue
                        ? $"{snapshot.Staff.Count} active signed-in staff · cloud project linked"
                        : $"{snapshot.Staff.Count} active signed-in staff · project link is ambiguous";
                }
                else
                {
                    TxtRosterStatus.Text = "No cloud staff returned — using the offline roster";
                    BtnRetryRoster.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                if (!ProjectTeamAccess.IsCurrentRefresh(generation, _cloudRosterLoadGeneration))
                    return;
                Syderio.Helpers.Logger.Warn($"[EditProject] cloud roster failed: {ex.Message}");
                TxtRosterStatus.Text = "Cloud roster unavailable — using the offline roster";
                BtnRetryRoster.Visibility = Visibility.Visible;
            }
            finally
            {
                // Only the newest load re-enables the controls, including after an error.
                if (ProjectTeamAccess.IsCurrentRefresh(generation, _cloudRosterLoadGeneration))
                {
                    pnlEmployees.IsEnabled = true;
                    btnSave.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Fetches staff, and the cloud project list only when no cloud id is known yet. A project
        /// resolves only on exactly one case-insensitive name match; two cloud projects with this
        /// name leave it null. Memberships and manager ids are then fetched in parallel for a
        /// resolved project.
        /// </summary>
        private async Task<CloudRosterSnapshot> FetchCloudRosterAsync(App app)
        {
            // Reads use TenantContext.ReadFilter, while the save path builds its service with
            // TenantContext.Require().
            var service = new ProjectMembershipSync(
                app.Supabase,
                TenantContext.ReadFilter);
            // A local copy; the field is updated by the caller only after its staleness check
            // passes.
            var projectId = _cloudProjectId;
            var staffTask = service.ListAssignableEmployeesAsync();
            var projectsTask = projectId.HasValue
                ? Task.FromResult<IReadOnlyList<ProjectCloudReference>>(Array.Empty<ProjectCloudReference>())
                : service.ListCloudProjectsAsync();
            // After WhenAll, the Result reads below use tasks that have already completed.
            await Task.WhenAll(staffTask, projectsTask);

            if (!projectId.HasValue)
            {
                var matching = projectsTask.Result
                    .Where(project => project.Name.Equals(_projectName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matching.Count == 1)
                    projectId = matching[0].ProjectId;
            }

            IReadOnlyList<ProjectMembershipReference> memberships;
            IReadOnlySet<Guid> projectManagers;
            if (projectId is { } id)
            {
                var membershipsTask = service.ListProjectMembershipsAsync(id);
                var loadProjectManagers = service.ListProjectPmProfileIdsAsync(id);
                await Task.WhenAll(membershipsTask, loadProjectManagers);
                memberships = membershipsTask.Result;
                projectManagers = loadProjectManagers.Result;
            }
            else
            {
                memberships = Array.Empty<ProjectMembershipReference>();
                projectManagers = new HashSet<Guid>();
            }

            return new CloudRosterSnapshot(
                projectId,
                staffTask.Result,
                memberships,
                projectManagers);
        }

        /// <summary>
        /// Each retry starts a new generation, so a slower earlier load is ignored.
        /// </summary>
        private async void BtnRetryRoster_Click(object sender, RoutedEventArgs e)
            => await LoadCloudRosterAsync();

        // ── Handlers ──────────────────────────────────────────────────────

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Disabled, protected entries keep their state.
            foreach (var cb in _employeeCheckboxes.Where(checkBox => checkBox.IsEnabled))
                cb.IsChecked = true;
        }
        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _employeeCheckboxes.Where(checkBox => checkBox.IsEnabled))
                cb.IsChecked = false;
        }

        /// <summary>
        /// Names of entries that ProjectTeamAccess.IsSelectedForSave accepts from their ticked and
        /// enabled state, with blank names left out.
        /// </summary>
        private List<string> GetSelectedEmployees()
        {
            return _employeeCheckboxes
                .Where(cb => ProjectTeamAccess.IsSelectedForSave(cb.IsChecked == true, cb.IsEnabled))
                .Select(cb => (cb.Tag as EmployeePickerEntry)?.Name ?? "")
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Without edit rights, the values from opening are written back unchanged instead of
            // the combo text.
            string company    = _canEditProjectDetails
                ? cmbCompany.Text?.Trim() ?? ""
                : _currentCompany;
            string department = _canEditProjectDetails
                ? cmbDepartment.Text?.Trim() ?? ""
                : _currentDepartment;
            // The project manager is never changed from this dialog.
            string projectManager = _currentProjectManager;

            var selectedEmployees = GetSelectedEmployees();

            try
            {
                // Update the shared project row
                if (_canEditProjectDetails)
                {
                    // The whole list is saved back; if no project has this id, the row save is
                    // skipped but assignments are still merged.
                    var allProjects = _sync.GetAllProjectsIncludingInactive();
                    var target = allProjects.FirstOrDefault(p => p.Id == _projectId);
                    if (target is not null)
                    {
                        target.Company        = company;
                        target.Department     = department;
                        target.ProjectManager = projectManager;
                        string saveError;
                        if (!_sync.SaveProjects(allProjects, out saveError))
                            throw new InvalidOperationException("The project list could not be saved: " + saveError);
                    }
                }

                // Every shown name, ticked or not, so the merge gets both the full visible roster
                // and the ticked subset.
                var rosterNames = _employeeCheckboxes
                    .Select(checkBox => (checkBox.Tag as EmployeePickerEntry)?.Name ?? "")
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToList();
                _sync.MergeVisibleProjectAssignments(
                    _projectId,
                    rosterNames,
                    selectedEmployees);

                string? cloudWarning = null;
                bool cloudSyncFailed = false;
                // Local changes are already saved at this point, so a cloud failure leaves them in
                // place.
                if (Application.Current is App app && app.Supabase?.IsSignedIn == true)
                {
                    btnSave.IsEnabled = false;
                    btnSave.Content = "Syncing…";
                    try
                    {
                        if (!_cloudRosterLoaded)
                        {
                            cloudWarning = "The active cloud staff roster was unavailable. Reopen this project while online to finish cloud access.";
                            cloudSyncFailed = true;
                        }
                        else if (_cloudProjectId is null)
                        {
                            cloudWarning = "The exact cloud project could not be identified. No cloud access was changed.";
                            cloudSyncFailed = true;
                        }
                        else
                        {
                            // cloudSelected holds every profile-backed entry shown, ticked or not;
                            // cloudRoster holds only the ticked, enabled ones.
                            var cloudSelected = _employeeCheckboxes
                                .Select(checkBox => checkBox.Tag as EmployeePickerEntry)
                                .Where(person => person?.ProfileId != null)
                                .Select(person => person!.ProfileId!.Value)
                                .ToList();
                            var cloudRoster = _employeeCheckboxes
                                .Where(checkBox => ProjectTeamAccess.IsSelectedForSave(
                                    checkBox.IsChecked == true, checkBox.IsEnabled))
                                .Select(checkBox => checkBox.Tag as EmployeePickerEntry)
                                .Where(person => person?.ProfileId != null)
                                .Select(person => person!.ProfileId!.Value)
                                .ToList();

                            var membershipSync = new ProjectMembershipSync(app.Supabase, TenantContext.Require());
                            var result = await membershipSync.SynchronizeProjectAssignmentsAsync(
                                _cloudProjectId.Value, cloudSelected, cloudRoster);
                            if (result.Error is not null)
                            {
                                cloudWarning = result.Error;
                                cloudSyncFailed = true;
                            }
                            // Unmatched people count as a failure and keep the dialog open, while
                            // protected people only add an informational line.
                            if (result.Unmapped > 0)
                            {
                                cloudSyncFailed = true;
                                cloudWarning = AppendWarning(
                                    cloudWarning,
                                    $"{result.Unmapped} selected person(s) could not be matched to an active Syderio login.");
                            }
                            if (result.Protected > 0)
                            {
                                cloudWarning = AppendWarning(
                                    cloudWarning,
                                    $"{result.Protected} person(s) retain cloud access because they are a project manager or leader.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Syderio.Helpers.Logger.Warn($"[EditProject] cloud membership sync failed: {ex.Message}");
                        cloudWarning = ex.Message;
                        cloudSyncFailed = true;
                    }
                }
                // A warning can appear while the dialog still closes, for example when only
                // protected people were reported.
                if (!string.IsNullOrWhiteSpace(cloudWarning))
                    MessageBox.Show(this,
                        "The shared assignment was saved, but cloud project access could not be completed:\n\n" + cloudWarning,
                        "Project people", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On failure the dialog stays open, and the finally restores the save button.
                if (cloudSyncFailed)
                    return;

                // Setting DialogResult closes the modal dialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Local save failures land here, including a failed SaveProjects, and the dialog
                // stays open.
                MessageBox.Show("Error saving changes:\n" + ex.Message, "Save Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Also runs after the early return for a failed cloud sync.
                btnSave.IsEnabled = true;
                btnSave.Content = "Save Changes";
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A null or blank existing text yields just the message; "A" plus "B" yields "A\nB".
        /// </summary>
        private static string AppendWarning(string? existing, string message)
            => string.IsNullOrWhiteSpace(existing) ? message : existing + "\n" + message;
    }
}
