/*
 * A WPF window that builds time reports for a date range, filtered by company, project and
 * employee, and shows a summary grid, a detail grid and several side panels. The constructor seeds
 * the date pickers and calls LoadFilters, which fills the combos according to whether the user can
 * see all staff, manages projects, or sees only their own hours. BtnRunReport_Click gathers
 * entries from the local sync store and, for other people, from the cloud reader. It filters them,
 * adds historic hours, and stores the result in _currentEntries. The CSV export, the Excel export
 * and the per-PC summary all read that list, so they reflect the last run.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class ReportsWindow : Window
{
    /// <summary>
    /// Local timesheet store; it also supplies the user's name and the permission flags that decide
    /// which filters and data the window shows.
    /// </summary>
    private readonly TimesheetSync _sync;
    /// <summary>
    /// Optional cloud source for other people's entries; when null, team views show an offline note
    /// instead of data.
    /// </summary>
    private readonly Modules.TimeTracker.Services.TimesheetCloudReader? _cloudReader;
    /// <summary>
    /// Created only when a cloud reader exists and the running app reports a tenant owner with a
    /// Supabase client; otherwise the unclaimed Remote Desktop panel stays empty.
    /// </summary>
    private readonly Modules.TimeTracker.Services.RemoteSessionUnclaimedReader? _unclaimedReader;
    /// <summary>
    /// Set once LoadFilters has filled the employee combo, so StaffFilter_Changed ignores
    /// radio-button events raised earlier, when _sync may not yet be assigned.
    /// </summary>
    private bool _filtersInitialised;

    /// <summary>
    /// Passing a null date makes the other constructor default the range to the current month up to
    /// today.
    /// </summary>
    public ReportsWindow(TimesheetSync sync) : this(sync, null) { }

    /// <summary>
    /// Rows from the last report run; the exports and the machine summary read it, and the
    /// filtering steps replace it with new lists.
    /// </summary>
    private List<TimesheetEntry> _currentEntries = new();

    /// <summary>
    /// Label for entries with a blank machine; HoursByPersonAndPc sorts rows with this label after
    /// every other PC for the same person.
    /// </summary>
    internal const string NoPcLabel = "Before PC tracking";

    public ReportsWindow(TimesheetSync sync, DateTime? viewDate, Modules.TimeTracker.Services.TimesheetCloudReader? cloudReader = null)
    {
        InitializeComponent();
        _sync = sync;
        _cloudReader = cloudReader;

        // The unclaimed-session reader needs both a cloud reader and a tenant-owner Supabase
        // session.
        if (cloudReader is not null
            && Application.Current is App app
            && app.IsTenantOwner
            && app.Supabase is not null)
            _unclaimedReader = new Modules.TimeTracker.Services.RemoteSessionUnclaimedReader(app.Supabase);

        // Escape closes the window from anywhere, because PreviewKeyDown sees the key before child
        // controls handle it.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

        if (viewDate.HasValue)
        {
            // The range runs from the first of the given date's month to that date, e.g. the 15th
            // of a month gives the 1st to the 15th.
            DpFrom.SelectedDate = new DateTime(viewDate.Value.Year, viewDate.Value.Month, 1);
            DpTo.SelectedDate = viewDate.Value.Date;
        }
        else
        {
            DpFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DpTo.SelectedDate = DateTime.Now.Date;
        }
        // Filters are loaded after the dates are set, and before the team button check, which
        // depends only on permissions.
        LoadFilters();

        // Team overview is offered to staff-wide viewers and project managers, the same two roles
        // that get an enabled employee filter.
        if (_sync.CanViewAllStaffHours || _sync.IsProjectManager)
            BtnTeamOverview.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills the company, staff-status, employee and project filters in that order; the project
    /// list starts unfiltered by company.
    /// </summary>
    private void LoadFilters()
    {
        // Company filter
        var companies = new List<string> { "(All)" };
        companies.AddRange(_sync.GetCompanies());
        CmbCompany.ItemsSource = companies;
        // Selecting index 0 picks "(All)" and raises CmbCompany_SelectionChanged, which rebuilds
        // the project list.
        CmbCompany.SelectedIndex = 0;

        // Staff status filter — admin/HR only; regular staff see their own name and this stays hidden
        StaffFilterPanel.Visibility = _sync.CanViewAllStaffHours ? Visibility.Visible : Visibility.Collapsed;

        // The employee combo must be filled before _filtersInitialised is set, so this first fill
        // is not repeated by a status radio-button event.
        PopulateEmployeeFilter();
        _filtersInitialised = true;

        // Project filter
        RefreshProjectFilter(null);
    }

    /// <summary>
    /// Rebuilds the employee combo from the current permissions and staff-status choice, then
    /// selects its first item.
    /// </summary>
    private void PopulateEmployeeFilter()
    {
        // Employee filter: everyone on the team for the selected status.
        var names = new List<string> { "(All)" };
        // Staff-wide viewers get every person folder, filtered by the status radio buttons and
        // sorted ignoring case.
        if (_sync.CanViewAllStaffHours) {
            var all = _sync.GetAllPersonFolders();
            // "Old" shows inactive people, "All" shows everyone, and any other state, including
            // neither button checked, shows active people only.
            IEnumerable<string> shown = RbStaffOld?.IsChecked == true
                ? all.Where(n => !_sync.IsActivePerson(n))
                : RbStaffAll?.IsChecked == true ? all : all.Where(n => _sync.IsActivePerson(n));
            names.AddRange(shown.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        } else if (_sync.IsProjectManager) {
            // Project manager: everyone on a project they run, created or joined
            // (same set as their team). Empty set, never everyone.
            var managedIds = _sync.GetManagedProjects().Select(p => p.Id).ToHashSet();
            // Adds each employee assigned to at least one managed project id; a manager with no
            // managed projects sees only "(All)".
            foreach (var emp in _sync.GetAllEmployees())
                if (_sync.GetAssignmentsForEmployee(emp.Name).Any(id => managedIds.Contains(id))
                    && !names.Contains(emp.Name))
                    names.Add(emp.Name);
        } else {
            // Regular staff get a list holding only their own name, with no "(All)", so index 0
            // selects themselves.
            names = new List<string> { _sync.UserName };
        }
        // Assigning ItemsSource and SelectedIndex 0 resets any earlier employee choice whenever
        // the status filter changes.
        CmbEmployee.ItemsSource = names;
        CmbEmployee.SelectedIndex = 0;

        // Disable employee filter for staff who can only see their own hours
        CmbEmployee.IsEnabled = _sync.CanViewAllStaffHours || _sync.IsProjectManager;
    }

    /// <summary>
    /// Handler for the staff-status radio buttons; it only reloads the employee list and leaves the
    /// other filters as they are.
    /// </summary>
    private void StaffFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!_filtersInitialised) return;
        PopulateEmployeeFilter();
    }

    /// <summary>
    /// Rebuilds the project combo for a company, or for all companies when the filter is blank or
    /// "(All)". Active projects come first, then inactive ones after a separator.
    /// </summary>
    private void RefreshProjectFilter(string? companyFilter)
    {
        // Inactive projects are fetched too, so that reports can still cover old projects.
        var projects = _sync.GetAllProjectsIncludingInactive();

        if (!string.IsNullOrWhiteSpace(companyFilter) && companyFilter != "(All)")
            projects = projects.Where(p => p.Company.Equals(companyFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Users who are neither staff-wide viewers nor managers see only projects assigned to
        // them, matched by name ignoring case.
        if (!_sync.CanViewAllStaffHours && !_sync.IsProjectManager)
        {
            var assignedNames = _sync.GetAssignedProjects().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            projects = projects.Where(p => assignedNames.Contains(p.Name)).ToList();
        }

        // Items are added directly rather than through ItemsSource, because the list mixes plain
        // strings with a ComboBoxItem separator.
        CmbProject.Items.Clear();
        CmbProject.Items.Add("(All)");
        foreach (var n in projects.Where(p => p.Active).Select(p => p.Name).OrderBy(n => n)) CmbProject.Items.Add(n);
        // Inactive projects follow a disabled separator
        var oldProjects = projects.Where(p => !p.Active).Select(p => p.Name).OrderBy(n => n).ToList();
        if (oldProjects.Count > 0)
        {
            // The separator is disabled so it cannot be chosen; the run handler reads selections
            // with "as string", so a non-string item would read as "(All)".
            var sep = new ComboBoxItem { Content = "── Old Projects ──", IsEnabled = false, FontStyle = FontStyles.Italic, Foreground = System.Windows.Media.Brushes.Gray };
            CmbProject.Items.Add(sep);
            foreach (var n in oldProjects) CmbProject.Items.Add(n);
        }
        // Resets the project choice to "(All)" on every rebuild, including every company change.
        CmbProject.SelectedIndex = 0;
    }

    /// <summary>
    /// Sets a fixed early start date and today as the end, to cover all stored history.
    /// </summary>
    private void BtnAllTime_Click(object sender, RoutedEventArgs e)
    {
        DpFrom.SelectedDate = new DateTime(2000, 1, 1);
        DpTo.SelectedDate = DateTime.Today;
    }

    /// <summary>
    /// Changing company rebuilds the project list for that company; the report itself is only rerun
    /// by the run button.
    /// </summary>
    private void CmbCompany_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var company = CmbCompany.SelectedItem as string;
        RefreshProjectFilter(company);
    }

    /// <summary>
    /// Runs the report: read entries, filter them, fill the side panels, add historic hours, then
    /// fill the grids, totals, lane text and machine summary.
    /// </summary>
    private async void BtnRunReport_Click(object sender, RoutedEventArgs e)
    {
        // Both dates are required; the report stops here with a warning if either is empty.
        if (DpFrom.SelectedDate is null || DpTo.SelectedDate is null)
        { MessageBox.Show("Select a date range.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var from = DpFrom.SelectedDate.Value;
        var to = DpTo.SelectedDate.Value;
        // A missing or non-string selection counts as "(All)", so an empty combo never blocks the
        // run.
        var employeeFilter = CmbEmployee.SelectedItem as string ?? "(All)";
        var projectFilter = CmbProject.SelectedItem as string ?? "(All)";
        var companyFilter = CmbCompany.SelectedItem as string ?? "(All)";

        // Team data is needed when the user may see others and has not picked exactly their own
        // name; "(All)" counts as needing it.
        var canViewTeam = _sync.CanViewAllStaffHours || _sync.IsProjectManager;
        var viewingSelf = employeeFilter == _sync.UserName;
        var needsTeamData = canViewTeam && !viewingSelf;

        // The previous run's rows and the offline note are cleared first, so nothing stale remains
        // if this run fails part-way.
        _currentEntries.Clear();
        PnlTeamOffline.Visibility = Visibility.Collapsed;

        // Get own entries when the employee filter includes them
        var ownName = _sync.UserName;
        // The user's own entries always come from the local store, whenever the employee filter is
        // "(All)" or their own name.
        if (employeeFilter is "(All)" || employeeFilter == ownName)
        {
            var ownEntries = _sync.GetTimeEntries(ownName, from, to);
            _currentEntries.AddRange(ownEntries);
        }

        // Admin / HR asking about other people — Supabase is the source of truth
        // already filtered by the server, so we replace the local read entirely.
        if (needsTeamData || (employeeFilter != "(All)" && employeeFilter != _sync.UserName))
        {
            // The cloud reader filters by employee and project on the server; null for either
            // argument means no filter on that field.
            if (_cloudReader is not null)
            {
                var remote = await _cloudReader.GetTimeEntriesAsync(
                     from,
                     to,
                     employeeFilter == "(All)" ? null : employeeFilter,
                     projectFilter == "(All)" ? null : projectFilter).ConfigureAwait(true);

                // A null result counts as failure, while a non-null list, even an empty one,
                // replaces the local rows, including the user's own.
                if (remote is not null)
                {
                    _currentEntries.Clear();
                    _currentEntries.AddRange(remote);
                    // Defensive post-filter — the server side query already handles
                    // it, but the output stays correct either way.
                    if (employeeFilter != "(All)")
                        _currentEntries = _currentEntries.Where(e => e.Employee.Equals(employeeFilter, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                else if (needsTeamData)
                {
                    // If team data was needed but the server gave nothing, local own rows are
                    // dropped and the offline note is shown, so the report does not look like a
                    // complete team total.
                    _currentEntries.Clear();
                    TxtTeamOfflineNote.Text = "Could not reach the server. Connect to the internet, then run the report again.";
                    PnlTeamOffline.Visibility = Visibility.Visible;
                }
            }
            else if (needsTeamData)
            {
                // No cloud reader (signed-out / personal account) — nobody to
                // ask, so don't dress up a blank as "filtered to 0 rows".
                _currentEntries.Clear();
                // With no cloud reader at all, a team report is left empty with this note.
                TxtTeamOfflineNote.Text = "Connect to the internet to see the team's hours.";
                PnlTeamOffline.Visibility = Visibility.Visible;
            }
            else if (employeeFilter != "(All)" && employeeFilter != _sync.UserName)
            {
                // Staff chose a specific non-self employee — blank and no
                // warning is indistinguishable from "filtered to 0 rows".
                _currentEntries.Clear();
                // Shows the offline panel without changing its text.
                PnlTeamOffline.Visibility = Visibility.Visible;
            }
        }

        // Filter by project
        if (projectFilter != "(All)")
            _currentEntries = _currentEntries.Where(e => e.Project.Equals(projectFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Filter by company
        if (companyFilter != "(All)")
        {
            // The company filter is applied by project name, because entries carry a project name
            // but no company.
            var allProjects = _sync.GetAllProjectsIncludingInactive();
            var companyProjectNames = allProjects.Where(p => p.Company.Equals(companyFilter, StringComparison.OrdinalIgnoreCase)).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _currentEntries = _currentEntries.Where(e => companyProjectNames.Contains(e.Project)).ToList();
        }

        // For project managers: show only entries on their projects + their own entries
        if (!_sync.CanViewAllStaffHours && _sync.IsProjectManager)
        {
            // Project managers who are not staff-wide viewers keep their own entries plus entries
            // on projects they manage; with no managed projects the list is left unchanged.
            var managedNames = _sync.GetManagedProjects().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (managedNames.Count > 0)
                _currentEntries = _currentEntries.Where(e =>
                    e.Employee.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase) ||
                    managedNames.Contains(e.Project)).ToList();
        }

        // The three side sections run one after another on the UI thread; each catches its own
        // errors, so a failure there still lets the main grids fill.
        await ShowUnallocatedAsync(from, to, employeeFilter, projectFilter, companyFilter, needsTeamData).ConfigureAwait(true);
        await ShowPrivateWorkAsync(from, to, employeeFilter, projectFilter, companyFilter, needsTeamData).ConfigureAwait(true);
        await ShowRemoteSessionUnclaimedAsync(from, to);

        // Build summary from entries
        var projectMeta = _sync.GetAllProjectsIncludingInactive();
        // Project names must be unique ignoring case, or ToDictionary throws; the map supplies the
        // company column for summary rows.
        var projectCompanyMap = projectMeta.ToDictionary(p => p.Name, p => p.Company, StringComparer.OrdinalIgnoreCase);

        // Historic rows are kept when their as-of date is on or after the start date; no end-date
        // check is applied to them.
        var historic = _sync.LoadHistoricHours().Where(h => from <= h.AsOfDate).ToList();
        if (projectFilter != "(All)")
            historic = historic.Where(h => h.Project.Equals(projectFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (companyFilter != "(All)")
        {
            var companyProjectNames2 = projectMeta.Where(p => p.Company.Equals(companyFilter, StringComparison.OrdinalIgnoreCase)).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            historic = historic.Where(h => companyProjectNames2.Contains(h.Project)).ToList();
        }

        if (employeeFilter != "(All)")
            historic = historic.Where(h => h.Employee.Equals(employeeFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        // For project managers, historic rows are limited to managed projects, or to their own
        // rows if they manage none.
        if (!_sync.CanViewAllStaffHours && _sync.IsProjectManager)
        {
            var managedNames = _sync.GetManagedProjects().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            historic = managedNames.Count > 0
                ? historic.Where(h => managedNames.Contains(h.Project)).ToList()
                : historic.Where(h => h.Employee.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Accumulate: total hours, entry count, additional hours per (employee, project).
        var summaryRows = new Dictionary<(string Employee, string Project), (double Hours, int Entries, double AdditionalHours)>(new SummaryKeyComparer());
        // Live entries are grouped per employee and project ignoring case; the key keeps the
        // casing of the first entry seen.
        foreach (var g in _currentEntries.GroupBy(e => (e.Employee, e.Project), new SummaryKeyComparer()))
        {
            // Only the additional and total hours from Split are used; its first value is
            // discarded.
            var (_, groupAdditionalHours, groupTotalHours) = ReportHours.Split(g);
            summaryRows[(g.Key.Employee, g.Key.Project)] = (groupTotalHours, g.Count(), groupAdditionalHours);
        }
        // Historic rows add hours but no entry count. For example, a live group of 10h with 2h
        // additional, plus a historic additional row of 5h, gives 15h and 7h additional.
        foreach (var h in historic)
        {
            var key = (h.Employee, h.Project);
            // The dictionary uses SummaryKeyComparer, so a historic row merges with a live group
            // even when casing differs.
            if (summaryRows.TryGetValue(key, out var existing))
                summaryRows[key] = (existing.Hours + h.Hours, existing.Entries, existing.AdditionalHours + (h.IsAdditional ? h.Hours : 0));
            else
                summaryRows[key] = (h.Hours, 0, h.IsAdditional ? h.Hours : 0);
        }

        // Days assume 8 hours per day, and the percentage is guarded against zero hours. For
        // example, 16h with 4h additional shows 2 days and 25%.
        SummaryGrid.ItemsSource = summaryRows.Select(kv => new
        {
            Employee = kv.Key.Employee,
            Company = projectCompanyMap.TryGetValue(kv.Key.Project, out var co) ? co : "",
            Project = kv.Key.Project,
            NormalHours = kv.Value.Hours - kv.Value.AdditionalHours,
            AdditionalHours = kv.Value.AdditionalHours,
            Hours = kv.Value.Hours,
            Days = kv.Value.Hours / 8.0,
            Entries = kv.Value.Entries,
            AdditionalPct = kv.Value.Hours > 0 ? kv.Value.AdditionalHours / kv.Value.Hours * 100.0 : 0.0,
        }).OrderBy(s => s.Employee).ThenBy(s => s.Project).ToList();

        // Detail grid
        DetailGrid.ItemsSource = _currentEntries.OrderBy(e => e.Date).ThenBy(e => e.Employee).ThenBy(e => e.Start).Select(e => new
        {
            e.Date, e.Employee, e.Project, e.Start, e.End,
            NormalHours = ReportHours.Normal(e),
            AdditionalHours = ReportHours.Additional(e),
            e.Hours, e.Description,
            IsAdditional = e.IsAdditionalTime ? "Yes" : "",
            AdditionalPct = e.IsAdditionalTime ? $"{e.AdditionalPct:F0}%" : "",
            AdditionalReason = e.AdditionalReason,
            AdditionalInstructor = e.AdditionalInstructor,
            AdditionalDescription = e.AdditionalDescription,
        }).ToList();

        // Totals — include historic hours in total count; show additional % breakdown with normal split
        var histHours = historic.Sum(h => h.Hours);
        // Historic additional hours come from each row's IsAdditional flag, while live additional
        // hours come from ReportHours.Split.
        var histAdditionalHours = historic.Where(h => h.IsAdditional).Sum(h => h.Hours);
        var liveTotal = _currentEntries.Sum(e => e.Hours);
        // Item2 of Split is the additional-hours part, matching how the summary loop reads it.
        var liveAdditional = ReportHours.Split(_currentEntries).Item2;
        // Totals count live and historic hours together, so they match the summary grid rather
        // than the detail grid.
        var totalHours = liveTotal + histHours;
        var additionalHours = liveAdditional + histAdditionalHours;
        // Zero total hours gives 0%, which avoids dividing by zero.
        var additionalPctTotal = totalHours > 0 ? (additionalHours / totalHours * 100) : 0;
        // Union merges names from live and historic rows; matching there is exact and
        // case-sensitive, unlike the grouping above.
        var uniqueEmployees = _currentEntries.Select(e => e.Employee).Union(historic.Select(h => h.Employee)).Distinct().Count();
        var uniqueProjects = _currentEntries.Select(e => e.Project).Union(historic.Select(h => h.Project)).Distinct().Count();

        var additionalPctText = additionalHours > 0 ? $" ({additionalPctTotal:F1}%)" : "";

        // Overlap scan: per employee, date and lane, an entry starting before the previous one ended.
        var overlapDayCount = 0;
        // Groups by employee, date and normalized lane, so the same person and day can count once
        // per lane. Entries in different lanes are never compared.
        foreach (var day in _currentEntries.GroupBy(e => new { e.Employee, e.Date, Lane = Syderio.Models.TimeBlockLane.Normalize(e.Lane) }))
        {
            // Sorting is by Start text, so only adjacent entries are compared.
            var ordered = day.OrderBy(e => e.Start).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                // Start times that fail to parse are skipped. For example, 09:00–10:30 followed by
                // a 10:00 start counts as an overlap.
                if (TimeSpan.TryParse(ordered[i].Start, out var start)
                    && TimeSpan.TryParse(ordered[i - 1].End, out var previousEnd)
                    && start < previousEnd)
                {
                    overlapDayCount++;
                    // The break counts each group at most once, however many overlaps it holds.
                    break;
                }
            }
        }

        var overlapText = overlapDayCount > 0 ? $"  |  ⚠ {overlapDayCount} day(s) with overlapping time" : "";
        TxtTotals.Text = TotalsLine(totalHours, additionalHours, additionalPctText, _currentEntries.Count,
            uniqueEmployees, uniqueProjects) + overlapText;
        // The lane panel is hidden whenever LaneHoursText returns an empty string.
        var laneHoursText = LaneHoursText(_currentEntries);
        LaneHoursPanel.Visibility = laneHoursText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtLaneHours.Text = laneHoursText;

        // Runs last because it reads the final filtered _currentEntries.
        UpdateMachineSummary();
    }

    /// The totals status line.
    internal static string TotalsLine(double totalHours, double additionalHours, string additionalPctText,
        int entries, int employees, int projects) =>
        $"Normal: {totalHours - additionalHours:F1}h  |  Additional: {additionalHours:F1}h{additionalPctText}  |  " +
        $"Total: {totalHours:F1}h ({totalHours / 8.0:F1} days)  |  {entries} entries  |  {employees} employees  |  {projects} projects";

    /// Work-lane breakdown for the scoped report, one line per person.
    /// Blank when there is no meeting time and nothing double-booked.
    internal static string LaneHoursText(IEnumerable<TimesheetEntry> entries)
    {
        // The input is copied to a list once because it is read twice, by PerPerson and by the
        // meeting check.
        var list = entries.ToList();
        var lanes = LaneHours.PerPerson(list);
        var hasMeetings = list.Any(e => Syderio.Models.TimeBlockLane.IsMeeting(e.Lane));
        // A small tolerance treats floating-point residue as no double-booking.
        var hasOverlap = lanes.Values.Any(s => s.DoubleBookedHours > 1e-4);
        if (!hasMeetings && !hasOverlap)
            return "";
        // One line per person, sorted ignoring case and joined with the platform newline.
        return string.Join(Environment.NewLine,
            lanes.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                 .Select(kv => kv.Key + ": " + LaneHours.Describe(kv.Value)));
    }

    /// <summary>
    /// Unallocated time per person, shown only when no project or company filter
    /// is set. Team rows come from the cloud; a project manager sees only their own.
    /// </summary>
    private async System.Threading.Tasks.Task ShowUnallocatedAsync(
        DateTime from, DateTime to, string employeeFilter, string projectFilter,
        string companyFilter, bool needsTeamData)
    {
        // Starts empty, so an error or a project/company filter leaves the panel hidden.
        var rows = new List<UnallocatedPeriodRow>();
        try
        {
            // Unallocated time belongs to no project, so any project or company filter skips this
            // section.
            if (projectFilter == "(All)" && companyFilter == "(All)")
            {
                var ownName = _sync.UserName;
                IEnumerable<TimesheetEntry>? remote = null;
                // The cloud is asked only under the same condition as the main report; the last
                // two arguments differ from the call in ShowPrivateWorkAsync.
                if (needsTeamData || (employeeFilter != "(All)" && employeeFilter != ownName))
                    if (_cloudReader is not null)
                        remote = await _cloudReader.GetTimeEntriesAsync(from, to,
                            employeeFilter == "(All)" ? null : employeeFilter,
                            null, true, false).ConfigureAwait(true);
                // Local unallocated rows are read only for the user themselves, as in the main
                // report.
                var local = employeeFilter == "(All)" || employeeFilter == ownName
                    ? _sync.GetUnallocatedEntries(ownName, from, to)
                    : new List<TimesheetEntry>();
                // Merge combines the cloud and local rows for the chosen employee filter.
                var idle = UnallocatedSummary.Merge(remote, local, ownName, employeeFilter);
                // Project managers see only their own unallocated time, even though the cloud
                // query may return other people's.
                if (!_sync.CanViewAllStaffHours && _sync.IsProjectManager)
                    idle = idle.Where(e => e.Employee.Equals(ownName, StringComparison.OrdinalIgnoreCase)).ToList();
                rows = UnallocatedSummary.Build(idle);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and the section is left empty rather than stopping the report.
            Logger.Warn($"Reports unallocated section failed: {ex.Message}");
        }
        UnallocatedGrid.ItemsSource = rows;
        UnallocatedPanel.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Private work per person and day, under a heading built from the treatment
    /// read from the cloud at report time. Shown only when no project or company
    /// filter is set.
    /// </summary>
    private async System.Threading.Tasks.Task ShowPrivateWorkAsync(
        DateTime from, DateTime to, string employeeFilter, string projectFilter,
        string companyFilter, bool needsTeamData)
    {
        // Rows and treatment start empty, so the heading is still set from a null treatment on
        // errors or when filters skip the section.
        var rows = new List<PrivateWorkDayRow>();
        PrivateWorkTreatment? treatment = null;
        try
        {
            if (projectFilter == "(All)" && companyFilter == "(All)")
            {
                var ownName = _sync.UserName;
                IEnumerable<TimesheetEntry>? remote = null;
                // The call mirrors ShowUnallocatedAsync except for the last two flags passed to
                // the cloud reader.
                if (needsTeamData || (employeeFilter != "(All)" && employeeFilter != ownName))
                    if (_cloudReader is not null)
                        remote = await _cloudReader.GetTimeEntriesAsync(from, to,
                            employeeFilter == "(All)" ? null : employeeFilter,
                            null, false, true).ConfigureAwait(true);
                // Local private work is read only for the user's own name.
                var local = employeeFilter == "(All)" || employeeFilter == ownName
                    ? _sync.GetPrivateWorkEntries(ownName, from, to)
                    : new List<TimesheetEntry>();
                var pw = PrivateWorkSummary.Merge(remote, local, ownName, employeeFilter);
                // Project managers are limited to their own private work, as in the unallocated
                // section.
                if (!_sync.CanViewAllStaffHours && _sync.IsProjectManager)
                    pw = pw.Where(e => e.Employee.Equals(ownName, StringComparison.OrdinalIgnoreCase)).ToList();
                rows = PrivateWorkSummary.Build(pw);
                // The treatment is fetched only when there are rows to head and a cloud reader
                // exists; otherwise Heading receives null.
                if (rows.Count > 0 && _cloudReader is not null)
                    treatment = await _cloudReader.GetPrivateWorkTreatmentAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged; the grid is then given whatever rows were built before the
            // failure.
            Logger.Warn($"Reports private work section failed: {ex.Message}");
        }
        TxtPrivateWorkHeading.Text = PrivateWorkSummary.Heading(treatment);
        PrivateWorkGrid.ItemsSource = rows;
        PrivateWorkPanel.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sums hours per trimmed person name and PC label, ignoring case. A blank name shows as "(no
    /// name)". Rows sort by person, then untracked hours last, then most hours first.
    /// </summary>
    internal static List<PersonPcHours> HoursByPersonAndPc(IEnumerable<TimesheetEntry> entries) =>
        entries.GroupBy(
                e => ((e.Employee ?? "").Trim(), PcLabel(e.Machine)),
                PersonPcKeyComparer.Instance)
            .Select(g => new PersonPcHours(
                g.Key.Item1.Length > 0 ? g.Key.Item1 : "(no name)",
                g.Key.Item2,
                g.Sum(x => x.Hours)))
            .OrderBy(r => r.Person, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Pc == NoPcLabel ? 1 : 0)
            .ThenByDescending(r => r.Hours)
            .ToList();

    /// <summary>Display label for a machine: blank reads as before PC tracking, phone machines read "Phone", others upper case.</summary>
    private static string PcLabel(string? machine)
    {
        // Trimming first means a machine of only spaces also reads as before PC tracking.
        var trimmed = (machine ?? "").Trim();
        if (trimmed.Length == 0)
            return NoPcLabel;
        if (PhoneEdits.IsPhoneMachine(trimmed))
            return "Phone";
        // Upper-casing gives one display form for a machine name, whatever the casing of its
        // entries.
        return trimmed.ToUpperInvariant();
    }

    /// <summary>
    /// Shows hours per person and PC from the last run.
    /// </summary>
    private void UpdateMachineSummary()
    {
        var rows = HoursByPersonAndPc(_currentEntries);
        // With fewer than two person/PC rows, the grid is cleared and the panel hidden.
        if (rows.Count < 2)
        {
            MachineGrid.ItemsSource = null;
            MachineSummaryPanel.Visibility = Visibility.Collapsed;
            return;
        }
        MachineGrid.ItemsSource = rows;
        MachineSummaryPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Writes the last run's entries as CSV, sorted by date, employee and start time, like the
    /// detail grid.
    /// </summary>
    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Export requires a report that produced rows; an empty run counts as no data.
        if (_currentEntries.Count == 0) { MessageBox.Show("Run a report first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        // The suggested file name uses today's date, not the report range.
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = $"Syderio-Report-{DateTime.Now:yyyy-MM-dd}.csv", DefaultExt = ".csv" };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The company map is rebuilt from current project data at export time; unknown
            // projects get an empty company.
            var allProjectsExport = _sync.GetAllProjectsIncludingInactive();
            var projectCompanyMap = allProjectsExport.ToDictionary(p => p.Name, p => p.Company, StringComparer.OrdinalIgnoreCase);

            // The header order must match the field order in the Join below.
            var lines = new List<string> { "Date,Employee,Company,Project,Start,End,NormalHours,AdditionalHours,TotalHours,Description,Confidence,IsAdditionalTime,AdditionalPct,AdditionalReason,AdditionalInstructor,AdditionalDescription" };
            foreach (var entry in _currentEntries.OrderBy(x => x.Date).ThenBy(x => x.Employee).ThenBy(x => x.Start))
            {
                var company = projectCompanyMap.TryGetValue(entry.Project, out var c) ? c : "";
                // Dates use a fixed format, and hours use invariant culture, so decimal commas
                // from other cultures cannot split fields.
                lines.Add(string.Join(",", entry.Date.ToString("yyyy-MM-dd"), EscapeCsv(entry.Employee), EscapeCsv(company), EscapeCsv(entry.Project),
                    entry.Start, entry.End,
                    ReportHours.Normal(entry).ToString("F2", CultureInfo.InvariantCulture),
                    ReportHours.Additional(entry).ToString("F2", CultureInfo.InvariantCulture),
                    entry.Hours.ToString("F2", CultureInfo.InvariantCulture),
                    EscapeCsv(entry.Description), entry.Confidence,
                    entry.IsAdditionalTime ? "Yes" : "No",
                    entry.AdditionalPct.ToString("F0", CultureInfo.InvariantCulture),
                    EscapeCsv(entry.AdditionalReason), EscapeCsv(entry.AdditionalInstructor), EscapeCsv(entry.AdditionalDescription)));
            }
            // Any IO error here goes to the catch, which shows the message instead of crashing the
            // window.
            File.WriteAllLines(dlg.FileName, lines);
            MessageBox.Show($"Exported {_currentEntries.Count} entries to:\n{dlg.FileName}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Exports to Excel for the date range currently in the pickers, which may differ from the
    /// range of the last run.
    /// </summary>
    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (DpFrom.SelectedDate is null || DpTo.SelectedDate is null)
        { MessageBox.Show("Select a date range first.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel files (*.xlsx)|*.xlsx",
            FileName = $"Syderio-Timesheets-{DpFrom.SelectedDate.Value:yyyy-MM-dd}-to-{DpTo.SelectedDate.Value:yyyy-MM-dd}.xlsx",
            DefaultExt = ".xlsx",
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var from = DpFrom.SelectedDate.Value;
            var to = DpTo.SelectedDate.Value;

            // With rows from a run, those rows are exported; otherwise the overload that takes
            // only the range is used.
            if (_currentEntries.Count > 0)
                ExcelExporter.Export(dlg.FileName, _sync, from, to, _currentEntries);
            else
                ExcelExporter.Export(dlg.FileName, _sync, from, to);

            MessageBox.Show($"Excel exported to:\n{dlg.FileName}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Opens a separate, non-modal team window owned by this one.
    /// </summary>
    private void BtnTeamOverview_Click(object sender, RoutedEventArgs e)
    {
        // Open team overview for the currently selected month
        var from = DpTo.SelectedDate ?? DateTime.Today;
        // The To date is passed, falling back to today when it is empty.
        var win = new TeamOverviewWindow(_sync, from, _cloudReader) { Owner = this };
        win.Show();
    }

    /// <summary>
    /// Quotes a field when it holds a comma, a double quote or a line feed, and doubles inner
    /// quotes. For example, a"b becomes "a""b".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        // Null and empty values both become an empty field.
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>
    /// One row of the per-PC summary grid.
    /// </summary>
    internal sealed record PersonPcHours(string Person, string Pc, double Hours);

    /// <summary>
    /// Compares person and PC keys ignoring case, so groups in HoursByPersonAndPc merge names that
    /// differ only in casing.
    /// </summary>
    private sealed class PersonPcKeyComparer : IEqualityComparer<(string person, string pc)>
    {
        /// <summary>
        /// A single shared instance, since the comparer holds no state.
        /// </summary>
        public static readonly PersonPcKeyComparer Instance = new();

        public bool Equals((string person, string pc) x, (string person, string pc) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.person, y.person)
            && StringComparer.OrdinalIgnoreCase.Equals(x.pc, y.pc);

        /// <summary>
        /// The hash uses the same case-insensitive comparer as Equals, so equal keys always hash
        /// alike.
        /// </summary>
        public int GetHashCode((string person, string pc) k) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(k.person),
                StringComparer.OrdinalIgnoreCase.GetHashCode(k.pc));
    }

    /// <summary>
    /// Fills the unclaimed Remote Desktop grid; its reader exists only for tenant owners with a
    /// cloud reader.
    /// </summary>
    private async System.Threading.Tasks.Task ShowRemoteSessionUnclaimedAsync(DateTime from, DateTime to)
    {
        // Starts empty so a missing reader, a null result or an error all hide the panel.
        IReadOnlyList<Modules.TimeTracker.Services.RemoteSessionUnclaimedLine> lines = new List<Modules.TimeTracker.Services.RemoteSessionUnclaimedLine>();
        try
        {
            if (_unclaimedReader is not null)
                lines = await _unclaimedReader.ReadAsync(from, to).ConfigureAwait(true) is { } loaded ? loaded : lines;
        }
        catch (Exception ex)
        {
            // Errors are logged and the panel stays hidden; the rest of the report is unaffected.
            Logger.Warn($"Reports unclaimed Remote Desktop section failed: {ex.Message}");
        }
        RemoteSessionUnclaimedGrid.ItemsSource = lines;
        RemoteSessionUnclaimedPanel.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Case-insensitive employee/project key used by both the GroupBy and the summary dictionary,
    /// so live and historic rows land in the same row.
    /// </summary>
    private class SummaryKeyComparer : IEqualityComparer<(string Employee, string Project)>
    {
        public bool Equals((string Employee, string Project) x, (string Employee, string Project) y) =>
            string.Equals(x.Employee, y.Employee, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Project, y.Project, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes both parts with the case-insensitive comparer, to stay consistent with Equals.
        /// </summary>
        public int GetHashCode((string Employee, string Project) obj) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Employee),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Project));
    }
}
