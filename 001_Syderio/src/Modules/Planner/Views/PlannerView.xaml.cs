/*
 * Shows the shared planner tasks in a grid where tab, people, project and search filters are all
 * applied in memory. Rows are rebuilt from the task loader into AllRows on construction, on every
 * Loaded and whenever PlannerSync raises TasksChanged. FilteredView re-runs RowMatchesFilters on
 * each Refresh. The tab and project selections are stored as settings, while the people selection
 * starts from the current user each time the view is built. Project stage labels arrive later from
 * an async load, and the Stage column stays hidden until that load succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.AiAssistant.Views;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Planner.Models;
using Syderio.Modules.Planner.Services;
using Syderio.Services;

namespace Syderio.Modules.Planner.Views;

// Planner list — flat, filterable, sortable grid of the SHARED company tasks.
// Every filter combination is instant, all client-side over the local ObservableCollection.
public partial class PlannerView : UserControl
{
    /// <summary>
    /// Holds every loaded task whatever the tab, so switching tabs or filters never touches the
    /// database. FilteredView is the default view over it and decides what the grid shows.
    /// </summary>
    public ObservableCollection<PlannerTaskRow> AllRows { get; } = new();
    public ICollectionView FilteredView { get; }

    public List<string> AllProjects { get; private set; } = new();
    public List<string> AllProjectsByUsage { get; private set; } = new();
    public List<string> AllPeople { get; private set; } = new();

    private readonly SyderioDatabase _db;
    private readonly TimesheetSync _sync;
    private readonly PlannerSync _plannerSync;
    private readonly Func<IReadOnlyList<PlannerTask>> _loadTasks;
    /// <summary>
    /// _listeningForTaskChanges keeps Loaded and Unloaded, which can each fire more than once, from
    /// adding or removing the TasksChanged handler twice.
    /// </summary>
    private bool _listeningForTaskChanges, _showCompleted;

    private string _searchText = "";
    /// <summary>
    /// An empty set means "no filter" for both people and projects, not "match nothing".
    /// </summary>
    private HashSet<string> _selectedPeople = new();
    private HashSet<string> _selectedProjects = new();

    /// <summary>
    /// Stays empty until LoadStagesAsync succeeds, and while it is empty ComputeStageShort yields
    /// "" for every row.
    /// </summary>
    private Dictionary<Guid, int> _stageByProjectId = new();
    private bool _stagesOnline;

    public PlannerView(SyderioDatabase db, TimesheetSync sync, PlannerSync plannerSync)
        : this(db, sync, plannerSync, null)
    {
    }

    // Testable constructor — `loadTasks` defaults to the DB but can be stubbed in headless tests.
    internal PlannerView(
        SyderioDatabase db,
        TimesheetSync sync,
        PlannerSync plannerSync,
        Func<IReadOnlyList<PlannerTask>>? loadTasks)
    {
        InitializeComponent();
        _db = db;
        _sync = sync;
        _plannerSync = plannerSync;
        _loadTasks = loadTasks ?? db.GetAllPlannerTasks;

        // The filter and sort are attached before the first ReloadFromDb, so the initial rows are
        // already filtered and ordered.
        FilteredView = CollectionViewSource.GetDefaultView(AllRows);
        FilteredView.Filter = (o => o is PlannerTaskRow r && RowMatchesFilters(r));
        ((ListCollectionView)FilteredView).CustomSort = new PlannerTaskRowComparer();

        // The saved filters must be loaded before ReloadFromDb, because RebuildLookups prunes
        // _selectedProjects and may write the pruned set back.
        LoadPersistedFilters();
        ReloadFromDb();
        UpdateFilterLabels();

        // Syncs the tab toggles with a restored "completed" setting. They are not otherwise set
        // here.
        if (_showCompleted)
        {
            TabActive.IsChecked = false;
            TabCompleted.IsChecked = true;
        }

        DataContext = this;
        Loaded += PlannerView_Loaded;
        Unloaded += PlannerView_Unloaded;

        // The load is started without awaiting it. LoadStagesAsync catches its own exceptions, so
        // a failure only leaves the column hidden.
        StageColumn.Visibility = Visibility.Collapsed;
        _ = LoadStagesAsync();
    }

    private void PlannerView_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_listeningForTaskChanges)
        {
            // The handler is attached only while the view is loaded, and the reload then picks up
            // any changes made while it was unloaded.
            _plannerSync.TasksChanged += OnTasksChanged;
            _listeningForTaskChanges = true;
        }
        ReloadFromDb();
    }

    private void PlannerView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!_listeningForTaskChanges) return;
        _plannerSync.TasksChanged -= OnTasksChanged;
        _listeningForTaskChanges = false;
    }

    /// <summary>
    /// Queues the reload on the view's dispatcher, so AllRows, which the grid is bound to, is only
    /// changed on the UI thread.
    /// </summary>
    private void OnTasksChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(ReloadFromDb));

    private async Task LoadStagesAsync()
    {
        try
        {
            // With no stage service or a null result, the method returns quietly and the column
            // stays hidden.
            var svc = (Application.Current as App)?.ProjectStageService;
            if (svc == null) return;

            var stages = await svc.GetAllCurrentStagesAsync();
            if (stages == null) return;

            _stageByProjectId = stages;
            _stagesOnline = true;

            // Rows that already exist are updated here. Rows built later get their stage text in
            // ReloadFromDb from the stored dictionary.
            foreach (var row in AllRows)
                row.StageShort = ComputeStageShort(row.ProjectName);

            StageColumn.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Planner stage load failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the project name to an id through the app's name lookup, then the id to a stage,
    /// and returns "" on any missing link.
    /// </summary>
    private string ComputeStageShort(string? projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName) || _stageByProjectId.Count == 0) return "";
        var projectId = (Application.Current as App)?.ProjectNameLookup?.TryGetIdByName(projectName);
        if (projectId != null && _stageByProjectId.TryGetValue(projectId.Value, out int stage))
            return CyvenixStages.Description(stage);
        return "";
    }

    /// <summary>
    /// Replaces all rows with a fresh load, then refreshes the view, the tab counts and the filter
    /// lists, in that order.
    /// </summary>
    private void ReloadFromDb()
    {
        var tasks = _loadTasks();
        AllRows.Clear();

        foreach (var t in tasks)
        {
            var row = new PlannerTaskRow(t);
            row.StageShort = ComputeStageShort(row.ProjectName);
            AllRows.Add(row);
        }

        FilteredView.Refresh();
        UpdateCounts();
        RebuildLookups(tasks);
    }

    private void RebuildLookups(IReadOnlyList<PlannerTask> tasks)
    {
        // A null _sync falls back to empty name lists, so the filter lists are then built from the
        // tasks and database projects alone.
        var lookups = ComputeLookups(
            _sync?.SharedProjectNames() ?? Array.Empty<string>(),
            tasks,
            _db.GetAllProjects(),
            _sync?.EmployeeNames() ?? Array.Empty<string>());
        AllProjects = lookups.AllProjects;
        AllProjectsByUsage = lookups.AllProjectsByUsage;

        // Drop selected projects that no longer exist so they don't linger.
        if (_selectedProjects.Count > 0)
        {
            // Pruning compares names case-insensitively, so a saved "alpha" survives if "Alpha"
            // still exists. Example: a saved {Alpha, Gone} becomes {Alpha} and is persisted again.
            var live = new HashSet<string>(AllProjects, StringComparer.OrdinalIgnoreCase);
            int before = _selectedProjects.Count;
            _selectedProjects.RemoveWhere(p => !live.Contains(p));
            if (_selectedProjects.Count != before) PersistFilters();
        }

        AllPeople = lookups.AllPeople;
    }

    // Pure helper — computes the filter lists from shared project names, tasks, DB projects and employees.
    internal static (List<string> AllProjects, List<string> AllProjectsByUsage, List<string> AllPeople)
        ComputeLookups(
            IEnumerable<string> sharedProjectNames,
            IReadOnlyList<PlannerTask> tasks,
            IEnumerable<Syderio.Models.ProjectInfo> dbProjects,
            IEnumerable<string> employeeNames)
    {
        // The project list is the union of the shared names and the names on non-deleted tasks,
        // with duplicates that differ only in case merged and the result sorted
        // case-insensitively.
        var projectSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in sharedProjectNames) projectSet.Add(p);
        foreach (var t in tasks)
        {
            if (t.Status != PlannerStatus.Deleted && t.ProjectName is { } p2) projectSet.Add(p2);
        }

        // Usage is the highest UsageCount among database projects sharing a name. Names missing
        // from the database count as 0.
        var usage = dbProjects
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Max(p => p.UsageCount), StringComparer.OrdinalIgnoreCase);
        var usageOrdered = projectSet
            .OrderByDescending(n => usage.TryGetValue(n, out int u) ? u : 0)
            .ToList();
        // Puts the three most-used projects first and the rest alphabetically. Example: usage B=9,
        // E=7, A=5, C=1, D=0 gives B, E, A, C, D. Ties keep the set's alphabetical order because
        // OrderByDescending is stable.
        var byUsage = usageOrdered.Take(3)
            .Concat(usageOrdered.Skip(3).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // The people list is the union of employee names and the assignees of non-deleted tasks,
        // sorted case-insensitively.
        var people = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in employeeNames) people.Add(e);
        foreach (var t in tasks)
        {
            if (t.Status != PlannerStatus.Deleted && t.AssignedTo is { } p) people.Add(p);
        }

        return (projectSet.ToList(), byUsage, people.ToList());
    }

    private bool RowMatchesFilters(PlannerTaskRow r)
    {
        // Tab
        bool inTab = _showCompleted ? (r.Status is PlannerStatus.Completed or PlannerStatus.Deleted) : r.Status is PlannerStatus.New or PlannerStatus.Waiting;
        if (!inTab) return false;

        // People
        if (_selectedPeople.Count > 0)
        {
            // Unassigned rows match only if the sentinel "__unassigned__" is in the selection. The
            // lookup uses the selection set's own comparer.
            var a = r.AssignedTo ?? "__unassigned__";
            if (!_selectedPeople.Contains(a)) return false;
        }

        // Projects
        if (_selectedProjects.Count > 0)
        {
            // Uses LINQ Contains with a comparer, so project matching is case-insensitive whatever
            // comparer the set was built with. A row with no project is hidden whenever any
            // project is selected.
            if (r.ProjectName is null || !_selectedProjects.Contains(r.ProjectName, StringComparer.OrdinalIgnoreCase)) return false;
        }

        // Search
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // The trimmed text matches as a case-insensitive substring of the title, project or
            // assignee. "is not >= 0" treats a null project or assignee as no match.
            var s = _searchText.Trim();
            if (r.Title.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0 &&
                r.ProjectName?.IndexOf(s, StringComparison.OrdinalIgnoreCase) is not >= 0 &&
                r.AssignedTo?.IndexOf(s, StringComparison.OrdinalIgnoreCase) is not >= 0)
                return false;
        }

        return true;
    }

    private void UpdateCounts()
    {
        // Counts come from every loaded row, so the tab badges ignore the people, project and
        // search filters.
        int active = AllRows.Count(r => r.Status is PlannerStatus.New or PlannerStatus.Waiting);
        int completed = AllRows.Count(r => r.Status is PlannerStatus.Completed or PlannerStatus.Deleted);
        TxtActiveCount.Text = active.ToString();
        TxtCompletedCount.Text = completed.ToString();
    }

    private void LoadPersistedFilters()
    {
        var savedTab = _db.GetSetting("Planner.View");
        _showCompleted = savedTab == "completed";

        // The people selection is never read from settings and always starts as just the current
        // user.
        _selectedPeople = new HashSet<string> { _plannerSync.CurrentUser };
        var saved = _db.GetSetting("Planner.Projects") ?? "";
        // Splits on the same separator that PersistFilters joins with. Empty entries are dropped,
        // so a missing setting gives an empty set, meaning all projects.
        _selectedProjects = saved.Split('\u001F', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    }

    private void PersistFilters()
    {
        // Only the tab and the projects are saved. The people selection is not written.
        _db.SetSetting("Planner.View", _showCompleted ? "completed" : "active");
        _db.SetSetting("Planner.Projects", string.Join('\u001F', _selectedProjects));
    }

    private void TabActive_Click(object sender, RoutedEventArgs e)
    {
        _showCompleted = false;
        TabActive.IsChecked = true; TabCompleted.IsChecked = false;
        // The setting is saved before the view is refreshed, so the saved tab matches what is
        // shown.
        PersistFilters(); FilteredView.Refresh();
    }

    private void TabCompleted_Click(object sender, RoutedEventArgs e)
    {
        _showCompleted = true;
        TabActive.IsChecked = false; TabCompleted.IsChecked = true;
        PersistFilters(); FilteredView.Refresh();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Filtering happens on every keystroke.
        _searchText = TxtSearch.Text;
        FilteredView.Refresh();
    }

    private void BtnNewTask_Click(object sender, RoutedEventArgs e)
    {
        var win = new AddTaskDialog(AllProjectsByUsage, AllPeople) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;

        // Creates one task per selected assignee, or a single unassigned task when none is chosen.
        // Example: picking two people creates two tasks.
        var assignees = win.SelectedAssignees.Count > 0
            ? win.SelectedAssignees.Cast<string>().ToList()
            : new List<string?> { null };

        foreach (var assignee in assignees)
            _plannerSync.CreateTask(win.TitleText, win.SelectedProject, assignee, win.SelectedDueDate, win.InitialNote, win.RemindOneDayBefore);

        // Widens the people filter so the new tasks are not hidden by it.
        _selectedPeople = IncludeNewAssignees(_selectedPeople, assignees);
        FilteredView.Refresh();
        UpdateFilterLabels();
    }

    // Decide the People filter after creating tasks for `createdAssignees` (null = Unassigned),
    // so a task we just made stays visible:
    //   assigned   → add the new assignee(s) to the filter
    //   Unassigned → clear the filter to show everyone
    // Returns a NEW set (callers assign it back) so the passed-in collection is never mutated.
    internal static HashSet<string> IncludeNewAssignees(
        IEnumerable<string> currentFilter, IEnumerable<string?> createdAssignees)
    {
        // The copy is case-insensitive, and names are added trimmed. A blank name counts as
        // Unassigned. Example: a filter of {Ann} with created [Bob] gives {Ann, Bob}, while [Bob,
        // null] gives {}.
        var filter = new HashSet<string>(currentFilter, StringComparer.OrdinalIgnoreCase);
        // An empty filter already shows everyone.
        if (filter.Count == 0) return filter;

        bool showEveryone = false;
        foreach (var a in createdAssignees)
        {
            if (string.IsNullOrWhiteSpace(a))
            {
                showEveryone = true;
                continue;
            }
            filter.Add(a.Trim());
        }

        if (showEveryone) filter.Clear();
        return filter;
    }

    // Draft a task from the active email and drop into a dialog for a final eye.
    private async void BtnFromEmail_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while drafting so the handler cannot run twice at once. Because
        // it is async void, every exception is caught here and the button is restored in finally.
        BtnFromEmail.IsEnabled = false;
        var prev = BtnFromEmail.Content;
        BtnFromEmail.Content = "Reading email…";
        try
        {
            var svc = new EmailTaskService(_db, new ClaudeService());
            var (draft, error) = await svc.DraftFromActiveEmailAsync(AllProjectsByUsage, _sync?.UserName);
            // A null draft carries an optional error text, which is shown in place of the default
            // message.
            if (draft is null)
            {
                MessageBox.Show(error ?? "Couldn't read the email.", "Task from email",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var win = new TaskFromEmailDialog(draft, AllProjectsByUsage, AllPeople) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() != true) return;

            // Same save path as the Add dialog.
            _plannerSync.CreateTask(win.TitleText, win.SelectedProject, win.Assignee, win.DueDate, win.Note, false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"PlannerView.BtnFromEmail: {ex.Message}");
            MessageBox.Show("Something went wrong creating the task from the email.", "Task from email",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnFromEmail.Content = prev;
            BtnFromEmail.IsEnabled = true;
        }
    }

    private void TasksGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The dialog's result is ignored. The tasks are always re-read from disk, the rows rebuilt
        // and the stages reloaded afterwards.
        if (TasksGrid.SelectedItem is not PlannerTaskRow row) return;
        var win = new TaskDetailDialog(row.Task, AllPeople, _plannerSync, _stagesOnline, _stageByProjectId) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        _plannerSync.RefreshFromDisk();
        ReloadFromDb();
        _ = LoadStagesAsync();
    }

    private void BtnPeople_Click(object sender, RoutedEventArgs e)
    {
        // The popup opens first, so its item controls exist before the lists are filled.
        PopPeople.IsOpen = true;
        PopulateFilterLists();
    }

    private void BtnProjects_Click(object sender, RoutedEventArgs e)
    {
        PopProjects.IsOpen = true;
        PopulateFilterLists();
    }

    private void PopulateFilterLists()
    {
        ItemsPeople.ItemsSource = AllPeople;
        ApplyProjectFilterSource();
        // Checkbox states are set at Loaded priority, after the newly assigned items have produced
        // their containers. Without this, FindCheckboxes could find no checkboxes to set.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var cb in FindCheckboxes(ItemsPeople))
                cb.IsChecked = _selectedPeople.Contains(cb.Tag as string ?? "");
            foreach (var cb in FindCheckboxes(ItemsProjects))
                cb.IsChecked = _selectedProjects.Contains(cb.Tag as string ?? "");
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ApplyProjectFilterSource()
    {
        // Narrows the project list to names containing the typed text, case-insensitively. An
        // empty box shows every project.
        var typed = (TxtProjectFilter?.Text ?? "").Trim();
        ItemsProjects.ItemsSource = string.IsNullOrEmpty(typed)
            ? AllProjects
            : AllProjects.Where(p => p.Contains(typed, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void TxtProjectFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyProjectFilterSource();
        // A new ItemsSource produces new checkboxes, so their checked state is restored from
        // _selectedProjects again.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var cb in FindCheckboxes(ItemsProjects))
                cb.IsChecked = _selectedProjects.Contains(cb.Tag as string ?? "");
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static IEnumerable<CheckBox> FindCheckboxes(ItemsControl host)
    {
        // Forces layout so the item containers exist. Items without a container, or without a
        // CheckBox inside, are skipped.
        host.UpdateLayout();
        foreach (var item in host.Items)
        {
            var container = host.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            var cb = container is null ? null : FindVisualChild<CheckBox>(container);
            if (cb is not null) yield return cb;
        }
    }

    /// <summary>
    /// Searches depth-first and returns the first match, checking each child itself before its
    /// descendants.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    private void UpdateFilterLabels()
    {
        // The labels show counts only. A selected "__unassigned__" entry is counted like any name.
        TxtPeopleLabel.Text = _selectedPeople.Count == 0 ? "All People" : $"{_selectedPeople.Count} selected";
        TxtProjectsLabel.Text = _selectedProjects.Count == 0 ? "All Projects" : $"{_selectedProjects.Count} selected";
    }

    private void PeopleCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        var name = cb.Tag as string;
        if (name is null) return;

        // Adding a name already present or removing one that is absent leaves the set unchanged,
        // so a repeated event does no harm.
        if (cb.IsChecked == true)
            _selectedPeople.Add(name);
        else
            _selectedPeople.Remove(name);

        // The people change is also followed by PersistFilters, but that call saves only the tab
        // and projects.
        PersistFilters();
        FilteredView.Refresh();
        UpdateFilterLabels();
    }

    private void ProjectsCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        var name = cb.Tag as string;
        if (name is null) return;

        if (cb.IsChecked == true)
            _selectedProjects.Add(name);
        else
            _selectedProjects.Remove(name);

        PersistFilters();
        FilteredView.Refresh();
        UpdateFilterLabels();
    }

    private void BtnClearPeople_Click(object sender, RoutedEventArgs e)
    {
        // Clearing returns to "all people", and PopulateFilterLists then unchecks every box.
        _selectedPeople.Clear();
        PersistFilters();
        FilteredView.Refresh();
        UpdateFilterLabels();
        PopulateFilterLists();
    }

    private void BtnClearProjects_Click(object sender, RoutedEventArgs e)
    {
        _selectedProjects.Clear();
        PersistFilters();
        FilteredView.Refresh();
        UpdateFilterLabels();
        PopulateFilterLists();
    }

    private void BtnSelectAllPeople_Click(object sender, RoutedEventArgs e)
    {
        // Selecting all people is not the same as no filter: the new set uses the default
        // comparer, and unassigned rows stay hidden unless the sentinel is among AllPeople.
        _selectedPeople = new HashSet<string>(AllPeople);
        PersistFilters();
        FilteredView.Refresh();
        UpdateFilterLabels();
        PopulateFilterLists();
    }

    private void BtnSelectAllProjects_Click(object sender, RoutedEventArgs e)
    {
        // Selecting every project still hides rows without a project, because RowMatchesFilters
        // needs a project name whenever the set is non-empty.
        _selectedProjects = new HashSet<string>(AllProjects);
        PersistFilters();
        FilteredView.Refresh();
        UpdateFilterLabels();
        PopulateFilterLists();
    }
}
