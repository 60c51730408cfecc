/*
 * Shows one day of tracked time slivers in three tabs: a sortable timeline, a list grouped by
 * activity label, and a donut chart of hours per project. The day is held in _day, loaded through
 * TallyDataService. LoadDay refreshes the header totals and then calls RenderCurrent, which picks
 * the renderer from _activeTab; the two list views share OriginalPanel, OriginalHeader and one
 * six-column grid layout. _filterBucket, _searchText, _sortMode and _sortDesc shape what the list
 * views show. Clicking the pie or legend sets a bucket filter, and allocation buttons open
 * TallyAllocateDialog, write through the service and reload the day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Syderio.Data;
using Syderio.Modules.Tally.Services;
using Syderio.Services;

namespace Syderio.Modules.Tally.Views
{
public partial class TallyView : UserControl
{
    /// <summary>
    /// The day being shown. The navigation handlers never move it past today.
    /// </summary>
    private DateTime _date = DateTime.Today;
    private readonly TallyDataService _service;
    private TallyDay? _day;
    /// <summary>
    /// Only "Pie" and "Activity" have their own renderers. Any other value, including this initial
    /// one and "Time", draws the timeline through the default branch of RenderCurrent.
    /// </summary>
    private string _activeTab = "Original";
    /// <summary>
    /// Takes the same mode strings the sortable headers pass: "Time", "Project", "Activity" or
    /// "Duration". An unknown value sorts by start time.
    /// </summary>
    private string _sortMode = "Time";
    private bool   _sortDesc = false;
    /// <summary>
    /// Compared case-insensitively against BucketOf, so a filter of "unallocated" still matches
    /// slivers with no project.
    /// </summary>
    private string _filterBucket = null; // project name, "Unallocated", "Idle", or null = all
    /// <summary>
    /// Stored already trimmed. An empty string means no search filter.
    /// </summary>
    private string _searchText = "";
    public TallyView(SyderioDatabase db)
    {
        // The named controls used below, such as TxtDate, PieCanvas and OriginalPanel, come from
        // the markup and exist once this call returns.
        InitializeComponent();
        _service = new TallyDataService(db);
        // Each time Loaded fires, the tab is reset to Activity and the day is reloaded, so
        // returning to the control shows fresh data.
        Loaded += (_, _) => { SetActiveTab("Activity"); LoadDay(); };
    }
    // ---------------------------------------------------------------- data
    private void LoadDay()
    {
        // Every load clears the drill-in filter, so a day change or a reload after allocating
        // shows all buckets again. Sort order and search text are kept.
        _filterBucket = null;
        // If Load throws for any reason, an empty day for the same date is put in its place, and
        // the views then show the empty note instead of failing.
        try { _day = _service.Load(_date); }
        catch { _day = new TallyDay { Date = _date.ToString("yyyy-MM-dd") }; }
        UpdateHeader();
        RenderCurrent();
    }
    private void UpdateHeader()
    {
        // Gives a short weekday, a two-digit day, a short month and a four-digit year in the
        // current culture.
        TxtDate.Text = _date.ToString("ddd dd MMM yyyy");
        // Returns before the Next button state is touched, so BtnNext keeps whatever state it had.
        if (_day is null) { TxtTotals.Text = ""; return; }
        // Each figure is shown with one decimal place, for example 7.25 hours becomes "7.3h" or
        // "7.2h" depending on how it is rounded.
        TxtTotals.Text = $"Total {_day.TotalHours:0.0}h    •    Allocated {_day.AllocatedHours:0.0}h" +
                         $"    •    Unallocated {_day.UnallocatedHours:0.0}h    •    Idle {_day.IdleHours:0.0}h";
        // Next is only enabled for days before today, so the user cannot step into the future.
        BtnNext.IsEnabled = _date.Date < DateTime.Today;
    }
    // ---------------------------------------------------------------- navigation
    private void Prev_Click(object sender, RoutedEventArgs e) { _date = _date.AddDays(-1); LoadDay(); }
    /// <summary>
    /// Repeats the button's date check, so stepping forward past today is refused even if the
    /// handler runs while the button is enabled.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e) { if (_date.Date < DateTime.Today) { _date = _date.AddDays(1); LoadDay(); } }
    private void Today_Click(object sender, RoutedEventArgs e) { _date = DateTime.Today; LoadDay(); }
    // ---------------------------------------------------------------- drill into a project / bucket from the pie
    // Clicking a pie slice or a legend row switches to the Time tab filtered to that bucket, so
    // the same work can be edited at sliver level instead of only being displayed.
    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        _filterBucket = null;
        // The tab name is read from the button's Content, so the button captions must be exactly
        // "Pie", "Time" or "Activity". A button with no content falls back to "Time".
        if (sender is Button b) SetActiveTab((b.Content?.ToString()) ?? "Time");
        // Renders only; the day is not reloaded when switching tabs.
        RenderCurrent();
    }
    /// <summary>
    /// Idle is not a project that can be allocated, so idle slices and an empty name do nothing.
    /// </summary>
    private void DrillInto(string bucket)
    {
        if (string.IsNullOrEmpty(bucket) || bucket == "Idle") return;
        _filterBucket = bucket;
        // The drill-in always lands on the timeline, where each sliver has its own allocation
        // buttons.
        SetActiveTab("Time");
        RenderCurrent();
    }
    /// <summary>
    /// Idle takes precedence, so an idle sliver counts as "Idle" even if it has a project name.
    /// </summary>
    private static string BucketOf(TallySliver s)
        => s.IsIdle ? "Idle" : (s.ProjectName ?? "Unallocated");

    // "Learned" button: view/delete what Syderio has learned from past manual allocations.
    private void Learned_Click(object sender, RoutedEventArgs e)
    {
        // Shows the dialog modally. The next line runs only after it closes.
        new LearnedRulesDialog(ProjectResolver.Learned) { Owner = Window.GetWindow(this) }.ShowDialog();
        LoadDay(); // a rule may have been deleted — re-resolve so the view reflects it
    }
    // ---------------------------------------------------------------- tabs
    private void SetActiveTab(string tab)
    {
        _activeTab = tab;
        // Brush caches these, so switching tabs repeatedly reuses the same two frozen brushes.
        var active   = Brush("#7C3AED");
        var inactive = Brush("#3F3F5A");
        TabPie.Background   = tab == "Pie"      ? active : inactive;
        TabTime.Background  = tab == "Time"     ? active : inactive;
        TabActivity.Background = tab == "Activity" ? active : inactive;
        TabPie.Foreground   = Brushes.White;
        TabTime.Foreground  = Brushes.White;
        TabActivity.Foreground = Brushes.White;
        // The timeline and Activity views share OriginalHost, so only the Pie tab swaps the
        // visible host.
        PieHost.Visibility      = tab == "Pie"       ? Visibility.Visible : Visibility.Collapsed;
        OriginalHost.Visibility = tab == "Pie"       ? Visibility.Collapsed : Visibility.Visible;
    }
    private void RenderCurrent()
    {
        // Does nothing until a day has been loaded.
        if (_day is null) return;
        switch (_activeTab)
        {
            case "Pie":      RenderPie(); break;
            case "Activity": RenderGroupedByActivity(); break;
            default:         RenderOriginal(); break;
        }
    }
    // ================================================================ ORIGINAL (timeline) view
    private void RenderOriginal()
    {
        // The header is rebuilt on every render so that the sort arrows and the filter chip match
        // the current state.
        BuildOriginalHeader();
        OriginalPanel.Children.Clear();
        // The empty note appears only when the day has no slivers at all. If the filters or search
        // remove every row, only the header is left.
        if (_day is null || _day.Slivers.Count == 0) { OriginalPanel.Children.Add(EmptyNote()); return; }
        foreach (var s in SortedSlivers())
        {
            if (s.Duration.TotalSeconds < 20) continue;
            var card = new Border { Background = Brush("#2A2A3E"), CornerRadius = new CornerRadius(8),
                                    Margin = new Thickness(0,0,0,6), Padding = new Thickness(0) };
            var grid = new Grid();
            AddTallyColumns(grid);
            // A six-pixel coloured strip in column 0, rounded only on its left corners so it sits
            // flush with the card edge.
            var bar = new Border { Background = Brush(s.Color), CornerRadius = new CornerRadius(8,0,0,8) };
            Grid.SetColumn(bar, 0); grid.Children.Add(bar);
            // An en dash joins the times in 24-hour format, for example "09:05–09:47".
            var time = new TextBlock { Text = $"{s.Start:HH:mm}–{s.End:HH:mm}",
                Foreground = Brush("#9CA3AF"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12,10,6,10) };
            Grid.SetColumn(time, 1); grid.Children.Add(time);
            // Uses the same precedence as BucketOf. Allocated rows take the project colour; others
            // use a neutral light grey.
            var proj = new TextBlock { Text = s.IsIdle ? "Idle" : (s.ProjectName ?? "Unallocated"),
                Foreground = s.IsAllocated ? Brush(s.Color) : Brush("#E5E7EB"),
                FontWeight = FontWeights.SemiBold, FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4,10,8,10), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(proj, 2); grid.Children.Add(proj);
            var actTb = new TextBlock { Text = s.Label, Foreground = Brush("#9CA3AF"), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,10,8,10),
                TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(actTb, 3); grid.Children.Add(actTb);
            // Idle and timesheet-locked rows get no buttons, so column 4 stays empty for them.
            if (!s.IsIdle && !s.IsTimesheetLocked)
            {
                // The closures below call back later, when a button is clicked. This local copy is
                // what each of them refers to.
                var captured = s;
                // The third value reaches the dialog as forceRemember: null from Change, false
                // from Today and true from Permanent.
                var actions = RowActions(s.IsAllocated, CanRememberPermanently(s),
                    change:    () => AllocateSliverMode(captured, null),
                    today:     () => AllocateSliverMode(captured, false),
                    permanent: () => AllocateSliverMode(captured, true));
                Grid.SetColumn(actions, 4); grid.Children.Add(actions);
            }
            var durTb = new TextBlock { Text = FmtDur(s.Duration), Foreground = Brush("#D1D5DB"), FontSize = 13,
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8,10,14,10) };
            Grid.SetColumn(durTb, 5); grid.Children.Add(durTb);
            card.Child = grid;
            OriginalPanel.Children.Add(card);
        }
    }
    // ================================================================ ACTIVITY view (grouped + searchable)
    private void RenderGroupedByActivity()
    {
        // Uses the same header builder. In the Activity tab it produces non-clickable column
        // captions.
        BuildOriginalHeader();
        OriginalPanel.Children.Clear();
        // The Activity view keeps its own empty note for the case where filtering removes
        // everything, checked further down.
        if (_day is null || _day.Slivers.Count == 0) { OriginalPanel.Children.Add(EmptyNote()); return; }

        // Same sub-20 s filter as the timeline view, so this view of the same day doesn't
        // show phantom rows the timeline hides.
        var filtered = _day.Slivers.Where(s => !s.IsIdle && s.Duration.TotalSeconds >= 20);
        if (!string.IsNullOrEmpty(_filterBucket))
            filtered = filtered.Where(s => string.Equals(BucketOf(s), _filterBucket, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(_searchText))
            filtered = filtered.Where(MatchesSearch);

        // Group by the descriptive label; a group may mix several projects.
        var groups = filtered.GroupBy(s => s.Label ?? "")
            .Select(g => new
            {
                Members  = g.ToList(),
                Total    = TimeSpan.FromSeconds(g.Sum(x => x.Duration.TotalSeconds)),
                Projects = g.Select(x => x.ProjectName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            })
            .OrderByDescending(g => g.Total)
            .ThenByDescending(g => g.Members.Count)
            .ToList();

        // Filtering or search may leave no groups even when the day has slivers. In that case the
        // empty note is shown.
        if (groups.Count == 0) { OriginalPanel.Children.Add(EmptyNote()); return; }

        foreach (var g in groups)
        {
            var members = g.Members;
            // A single distinct project gives its name, or "Unallocated" when that one value is
            // null. Anything else is "Mixed". Example: members on project A and members with no
            // project count as two entries, so the row reads "Mixed".
            string projText = g.Projects.Count == 1 ? g.Projects[0] ?? "Unallocated" : "Mixed";
            // True only when every member has the same non-null project. This drives the coloured
            // text and the Change-only button below.
            bool   singleProject = g.Projects.Count == 1 && g.Projects[0] != null;
            // Takes the colour of the first member that has a project. Mixed and unallocated
            // groups use a grey bar.
            string barColor = singleProject
                ? (members.FirstOrDefault(m => m.ProjectName != null)?.Color ?? "#6B7280")
                : "#6B7280";
            // Every member shares the group key, so the first member's label stands for the whole
            // group.
            string activityText = members[0].Label ?? "";

            var card = new Border { Background = Brush("#2A2A3E"), CornerRadius = new CornerRadius(8),
                                    Margin = new Thickness(0,0,0,6), Padding = new Thickness(0), Cursor = Cursors.Hand };
            var grid = new Grid();
            AddTallyColumns(grid);
            var bar = new Border { Background = Brush(barColor), CornerRadius = new CornerRadius(8,0,0,8) };
            Grid.SetColumn(bar, 0); grid.Children.Add(bar);

            // Produces "1 entry" or "N entries".
            var countTb = new TextBlock { Text = members.Count + " entr" + (members.Count == 1 ? "y" : "ies"),
                Foreground = Brush("#9CA3AF"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12,10,6,10) };
            Grid.SetColumn(countTb, 1); grid.Children.Add(countTb);

            var projTb = new TextBlock { Text = projText,
                Foreground = singleProject ? Brush(barColor) : Brush("#E5E7EB"),
                FontWeight = FontWeights.SemiBold, FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,10,8,10),
                TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(projTb, 2); grid.Children.Add(projTb);

            var actTb = new TextBlock { Text = activityText, Foreground = Brush("#C7C7D1"), FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,10,8,10),
                TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(actTb, 3); grid.Children.Add(actTb);

            // Locked members are left out of the actions. If every member is locked, the row gets
            // no buttons at all.
            var captured = members.Where(m => !m.IsTimesheetLocked).ToList();
            if (captured.Count > 0)
            {
                // Permanent is offered only when every unlocked member may carry a lasting rule.
                var actions = RowActions(singleProject, captured.All(CanRememberPermanently),
                    change:    () => AllocateGroupMode(captured, null),
                    today:     () => AllocateGroupMode(captured, false),
                    permanent: () => AllocateGroupMode(captured, true));
                Grid.SetColumn(actions, 4); grid.Children.Add(actions);
            }

            var durTb = new TextBlock { Text = FmtDur(g.Total), Foreground = Brushes.White, FontSize = 14,
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8,10,14,10) };
            Grid.SetColumn(durTb, 5); grid.Children.Add(durTb);

            card.Child = grid;
            OriginalPanel.Children.Add(card);
        }
    }
    // Same three-mode allocation dialog as AllocateSliverMode, but applied to a whole activity group.
    private void AllocateGroupMode(List<TallySliver> members, bool? forceRemember)
    {
        // Filters out locked members again, because the list captured when the row was drawn is
        // passed in as it was.
        members = members.Where(m => !m.IsTimesheetLocked).ToList();
        if (_day is null || members.Count == 0) return;
        var first = members[0];
        var (active, inactive, networkDown) = GetProjectLists();
        // The dialog title shows the entry count and label. The remember flag passed here is true
        // when any member qualifies.
        var dlg = new TallyAllocateDialog(active, first.ProjectName,
            $"{members.Count} entries · {first.Label}",
            members.Any(CanRememberPermanently), forceRemember, inactive,
            networkDown)
            { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            // An empty or whitespace-only choice from the dialog means "remove the allocation" for
            // every member.
            if (!string.IsNullOrWhiteSpace(dlg.SelectedProject))
                _service.ApplyAllocationToSlivers(_day, members, dlg.SelectedProject, dlg.RememberAlways);
            else
                _service.UnallocateSlivers(_day, members);
            // Reloads so that totals, colours and grouping reflect what the service changed.
            LoadDay();
        }
    }
    /// <summary>
    /// A case-insensitive substring match over label, signal, app tag and project name. A null
    /// field counts as no match, because the lifted comparison of null with 0 is false.
    /// </summary>
    private bool MatchesSearch(TallySliver s)
    {
        if (string.IsNullOrEmpty(_searchText)) return true;
        return (s.Label?.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase)  >= 0)
            || (s.Signal?.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0)
            || (s.AppTag?.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0)
            || (s.ProjectName?.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0);
    }
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Filtering uses the trimmed text, but the hint is tested on the raw text. Typing only
        // spaces therefore hides the hint without filtering anything.
        _searchText = TxtSearch.Text.Trim();
        TxtSearchHint.Visibility = string.IsNullOrEmpty(TxtSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Switch to the Activity tab when searching so results are immediately visible.
        if (_activeTab == "Pie" && !string.IsNullOrEmpty(_searchText))
            SetActiveTab("Activity");
        RenderCurrent();
    }
    /// <summary>
    /// Callers must have checked _day for null first. Unlike the Activity view, idle slivers are
    /// kept here, and they match the "Idle" bucket.
    /// </summary>
    private IEnumerable<TallySliver> SortedSlivers()
    {
        var filtered = _day!.Slivers.Where(s => s.Duration.TotalSeconds >= 20);
        if (!string.IsNullOrEmpty(_filterBucket))
            filtered = filtered.Where(s => string.Equals(BucketOf(s), _filterBucket, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(_searchText))
            filtered = filtered.Where(MatchesSearch);
        // In Project mode unallocated rows come first (key 0), then allocated rows by name, then
        // by start time within each name.
        var ordered = _sortMode switch
        {
            "Project"  => filtered.OrderBy(s => s.IsAllocated ? 1 : 0).ThenBy(s => s.ProjectName ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Start),
            "Activity" => filtered.OrderBy(s => s.Label ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Start),
            "Duration" => filtered.OrderBy(s => s.Duration),
            _          => filtered.OrderBy(s => s.Start),
        };
        // Descending reverses the whole ordered list, including the tie-break order. For example,
        // Project descending lists allocated rows Z to A, with the latest start first inside each
        // name, followed by unallocated rows.
        return _sortDesc ? ordered.Reverse() : ordered;
    }
    // ---------------------------------------------------------------- shared row helpers
    private static void AddTallyColumns(Grid g)
    {
        // The column widths are colour bar, time or count, project, activity (taking the remaining
        // space), actions and duration. Headers and rows both use this method, so they line up.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(195) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
    }
    /// <summary>
    /// Uses a Border with a mouse-up handler to act as a small button, so it takes the card's look
    /// without Button styling.
    /// </summary>
    private Border TallyActionBtn(string text, string bgHex, string fgHex, Action onClick)
    {
        // The five-pixel left margin spaces adjacent buttons when two sit side by side.
        var b = new Border { Background = Brush(bgHex), CornerRadius = new CornerRadius(5), Cursor = Cursors.Hand,
            Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(5,0,0,0), VerticalAlignment = VerticalAlignment.Center };
        b.Child = new TextBlock { Text = text, Foreground = Brush(fgHex), FontSize = 11, FontWeight = FontWeights.SemiBold };
        b.MouseLeftButtonUp += (_, _) => onClick();
        return b;
    }
    // A lasting label→project rule is only offered for app time whose signal is not keyed to a person.
    private static bool CanRememberPermanently(TallySliver s)
        => s.IsAppTime
           && !Syderio.Services.PersonKeyedSignalPolicy.IsPersonKeyed(s.AppTag, s.Signal, Syderio.Services.ProjectResolver.IsKnownProject);
    // Unallocated/Mixed rows get a "Today" and, where allowed, a "Permanent" button side by side.
    // An allocated row keeps a single "Change" button (re-pick or remove the project).
    private StackPanel RowActions(bool allocated, bool canRememberPermanently, Action change, Action today, Action permanent)
    {
        // Right-aligned inside the 168-pixel actions column.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                     VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,6,0) };
        if (allocated)
        {
            panel.Children.Add(TallyActionBtn("Change", "#3A3A5E", "#E5E7EB", change));
        }
        else
        {
            panel.Children.Add(TallyActionBtn("Today", "#3A3A5E", "#C7C7D1", today));
            // Today is always offered to an unallocated row. Permanent is added only when the row
            // qualifies.
            if (canRememberPermanently) // see CanRememberPermanently above
                panel.Children.Add(TallyActionBtn("Permanent", "#7C3AED", "#FFFFFF", permanent));
        }
        return panel;
    }
    private void BuildOriginalHeader()
    {
        // sortedHere marks a column as fixed-sorted: it is highlighted with a down arrow and
        // cannot be clicked. Otherwise a sortable header is highlighted when its mode is the
        // current sort, with the arrow showing the direction.
        TextBlock Hdr(string label, string mode, int col, HorizontalAlignment align, bool sortable, bool sortedHere)
        {
            // "Sorted here" = this header is the only sort that applies in the current tab.
            bool isSorted = sortedHere || (sortable && _sortMode == mode);
            string arrow = sortedHere ? "  ▼" : (sortable && _sortMode == mode ? (_sortDesc ? "  ▼" : "  ▲") : "");
            // The left margin of 12 on column 1 and the right margin of 14 on column 5 match the
            // row cells, so captions sit over their values.
            var tb = new TextBlock { Text = label + arrow, Foreground = isSorted ? Brush("#C4B5FD") : Brush("#9CA3AF"),
                FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(col == 1 ? 12 : 4, 4, col == 5 ? 14 : 8, 6),
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = align,
                Cursor = sortable ? Cursors.Hand : Cursors.Arrow };
            // Only sortable headers get a click handler, so the Activity captions are inert.
            if (sortable) tb.MouseLeftButtonUp += (_, _) => SortHeaderClicked(mode);
            Grid.SetColumn(tb, col);
            return tb;
        }
        var grid = new Grid();
        AddTallyColumns(grid);
        if (_activeTab == "Activity")
        {
            // Grouped by Activity: groups always sort by time spent descending, so the headers
            // here are not clickable.
            grid.Children.Add(Hdr("ENTRIES",          "Time",     1, HorizontalAlignment.Left,  false, false));
            grid.Children.Add(Hdr("ALLOCATION",       "Project",  2, HorizontalAlignment.Left,  false, false));
            grid.Children.Add(Hdr("ACTIVITY",         "Activity", 3, HorizontalAlignment.Left,  false, false));
            // Only TIME SPENT is marked, matching the fixed descending order by total in
            // RenderGroupedByActivity.
            grid.Children.Add(Hdr("TIME SPENT",       "Duration", 5, HorizontalAlignment.Right, false, true));
        }
        else
        {
            grid.Children.Add(Hdr("TIME",       "Time",     1, HorizontalAlignment.Left,  true, false));
            grid.Children.Add(Hdr("ALLOCATION", "Project",  2, HorizontalAlignment.Left,  true, false));
            grid.Children.Add(Hdr("ACTIVITY",   "Activity", 3, HorizontalAlignment.Left,  true, false));
            grid.Children.Add(Hdr("TIME SPENT", "Duration", 5, HorizontalAlignment.Right, true, false));
        }
        var stack = new StackPanel();
        // The filter chip appears only while a drill-in filter is set.
        if (!string.IsNullOrEmpty(_filterBucket))
        {
            var chip = new Border { Background = Brush("#3A2F5E"), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10,4,10,4), Margin = new Thickness(0,0,0,6),
                HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = "Showing only: " + _filterBucket, Foreground = Brush("#E5E7EB"),
                FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = "    ✕  show all", Foreground = Brush("#C4B5FD"), FontSize = 12,
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            chip.Child = sp;
            // Clearing the filter keeps the current tab and only re-renders.
            chip.MouseLeftButtonUp += (_, _) => { _filterBucket = null; RenderCurrent(); };
            stack.Children.Add(chip);
        }
        stack.Children.Add(grid);
        // Replaces the previous header, chip included, on every render.
        OriginalHeader.Child = stack;
    }
    private void SortHeaderClicked(string mode)
    {
        // Clicking the current sort column flips its direction. A new column starts descending for
        // Duration and Activity and ascending for Time and Project. Example: clicking TIME SPENT
        // while sorting by time shows the longest rows first, and a second click shows the
        // shortest first.
        if (_sortMode == mode) _sortDesc = !_sortDesc;
        else { _sortMode = mode; _sortDesc = mode == "Duration" || mode == "Activity"; }
        // Calls the timeline renderer directly, because clickable headers only exist outside the
        // Activity tab.
        RenderOriginal();
    }
    // ================================================================ PIE view
    private void PieCanvas_SizeChanged(object sender, SizeChangedEventArgs e) { if (_activeTab == "Pie") RenderPie(); }
    private void RenderPie()
    {
        PieCanvas.Children.Clear();
        PieLegend.Children.Clear();
        if (_day is null) return;
        // Projects with effectively zero hours are dropped, so they get neither a slice nor a
        // legend row.
        var projects = _day.Projects.Where(p => p.Hours > 0.001).ToList();
        double totalTracked = projects.Sum(p => p.Hours);
        // With no tracked hours the legend shows the empty note and the canvas stays blank.
        if (totalTracked <= 0) { PieLegend.Children.Add(EmptyNote()); return; }
        double w = PieCanvas.ActualWidth, h = PieCanvas.ActualHeight;
        // Before layout the actual size is zero, so a minimum of 360 is used. Example: 0×500
        // becomes 360×500.
        if (w < 40 || h < 40) { w = Math.Max(w, 360); h = Math.Max(h, 360); }
        double cx = w / 2, cy = h / 2;
        // The radius is half the shorter side less 24 pixels of padding, but never below 40.
        // Example: a 400×300 canvas gives an outer radius of 126 and an inner radius of about 73.
        double outer = Math.Max(40, Math.Min(w, h) / 2 - 24);
        double inner = outer * 0.58;
        if (projects.Count == 1)
        {
            // ArcSegment can't paint a full 360° sweep (start == end makes it degenerate), so a
            // single project fills the whole donut as a plain circle with a punched-out centre.
            var ring = new Ellipse { Width = outer * 2, Height = outer * 2, Fill = Brush(projects[0].Color), Cursor = Cursors.Hand };
            var onlyName = projects[0].Name;
            // The whole ring drills into its one project, just as a slice would.
            ring.MouseLeftButtonUp += (_, _) => DrillInto(onlyName);
            Canvas.SetLeft(ring, cx - outer); Canvas.SetTop(ring, cy - outer);
            PieCanvas.Children.Add(ring);
            // The hole uses the same colour as the slice borders in DonutSlice, which appears to
            // be the panel background.
            var hole = new Ellipse { Width = inner * 2, Height = inner * 2, Fill = Brush("#1E1E2E") };
            Canvas.SetLeft(hole, cx - inner); Canvas.SetTop(hole, cy - inner);
            PieCanvas.Children.Add(hole);
        }
        else
        {
            // In screen coordinates y points down, so -90° is twelve o'clock and positive sweeps
            // run clockwise.
            double angle = -90;
            foreach (var p in projects)
            {
                // Each slice's share of 360°. Example: 3 h out of 8 h tracked sweeps 135°.
                double sweep = (p.Hours / totalTracked) * 360;
                if (sweep <= 0) continue;
                var slice = DonutSlice(cx, cy, inner, outer, angle, angle + sweep, Brush(p.Color));
                // Click a slice → drill into the sliver list filtered to that project.
                slice.Cursor = Cursors.Hand;
                slice.ToolTip = $"{p.Name} — {p.Hours:0.0}h   (click to see these in the list)";
                // Copied into a local so the click handler keeps this project's name.
                string sliceName = p.Name;
                slice.MouseLeftButtonUp += (_, _) => DrillInto(sliceName);
                PieCanvas.Children.Add(slice);
                angle += sweep;
            }
        }
        var total = new TextBlock { Text = $"{totalTracked:0.0}h", Foreground = Brushes.White,
            FontSize = 26, FontWeight = FontWeights.Bold };
        // The text is measured before layout so its desired size can be used to centre it on the
        // donut.
        total.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(total, cx - total.DesiredSize.Width / 2);
        // Pulled up 8 pixels, while the "tracked" caption below sits 18 pixels under the centre,
        // so the two lines stack around the middle.
        Canvas.SetTop(total, cy - total.DesiredSize.Height / 2 - 8);
        PieCanvas.Children.Add(total);
        var lbl = new TextBlock { Text = "tracked", Foreground = Brush("#9CA3AF"), FontSize = 12 };
        lbl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(lbl, cx - lbl.DesiredSize.Width / 2);
        Canvas.SetTop(lbl, cy + 18);
        PieCanvas.Children.Add(lbl);
        foreach (var p in projects)
        {
            var rowGrid = new Grid { Margin = new Thickness(0,0,0,8) };
            // Click a legend row → same drill-in as clicking its pie slice.
            rowGrid.Background = Brushes.Transparent; // ensures the whole row is hit-testable
            rowGrid.Cursor = Cursors.Hand;
            string rowName = p.Name;
            rowGrid.MouseLeftButtonUp += (_, _) => DrillInto(rowName);
            rowGrid.ToolTip = "Click to see these in the list";
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var legSwatch = new Border { Width = 14, Height = 14, Background = Brush(p.Color),
                CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,8,0) };
            Grid.SetColumn(legSwatch, 0); rowGrid.Children.Add(legSwatch);
            var legName = new TextBlock { Text = p.Name, Foreground = Brush("#E5E7EB"), FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(legName, 1); rowGrid.Children.Add(legName);
            // Example: 2 h out of 8 h reads "2.0h (25%)".
            var legHours = new TextBlock { Text = $"{p.Hours:0.0}h ({p.Hours / totalTracked * 100:0}%)",
                Foreground = Brush("#9CA3AF"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8,0,0,0) };
            Grid.SetColumn(legHours, 2); rowGrid.Children.Add(legHours);
            PieLegend.Children.Add(rowGrid);
        }
    }
    /// <summary>
    /// Builds a ring segment: an outer arc clockwise from p0 to p1, a line inward to p2, an inner
    /// arc counterclockwise back to p3, and the figure closes back to p0. Angles are in degrees.
    /// </summary>
    private Path DonutSlice(double cx, double cy, double rIn, double rOut, double a0, double a1, Brush fill)
    {
        double a0r = a0 * Math.PI / 180, a1r = a1 * Math.PI / 180;
        // Arcs sweeping more than 180° need the large-arc flag, or WPF would draw the shorter arc
        // between the same endpoints. Example: a 200° slice from -90° to 110° sets it.
        bool largArc = (a1 - a0) > 180;
        var p0 = new Point(cx + rOut * Math.Cos(a0r), cy + rOut * Math.Sin(a0r));
        var p1 = new Point(cx + rOut * Math.Cos(a1r), cy + rOut * Math.Sin(a1r));
        var p2 = new Point(cx + rIn  * Math.Cos(a1r), cy + rIn  * Math.Sin(a1r));
        var p3 = new Point(cx + rIn  * Math.Cos(a0r), cy + rIn  * Math.Sin(a0r));
        var fig = new PathFigure { StartPoint = p0, IsClosed = true };
        fig.Segments.Add(new ArcSegment(p1, new Size(rOut, rOut), 0, largArc, SweepDirection.Clockwise, true));
        fig.Segments.Add(new LineSegment(p2, true));
        fig.Segments.Add(new ArcSegment(p3, new Size(rIn, rIn), 0, largArc, SweepDirection.Counterclockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        // The two-pixel stroke in the hole colour separates adjacent slices.
        return new Path { Data = geo, Fill = fill, Stroke = Brush("#1E1E2E"), StrokeThickness = 2 };
    }
    // ================================================================ shared per-row actions
    // Shows the three-mode allocation dialog (Change / Today / Permanent) for a single sliver.
    private void AllocateSliverMode(TallySliver s, bool? forceRemember)
    {
        // Server-locked rows are read-only, so nothing reaches the allocation dialog.
        if (_day is null || s.IsTimesheetLocked) return;
        // The project lists are rebuilt each time the dialog opens, so changes in known projects
        // show up without reloading the view.
        var (active, inactive, networkDown) = GetProjectLists();
        var dlg = new TallyAllocateDialog(active, s.ProjectName, s.Label, CanRememberPermanently(s), forceRemember,
            inactive, networkDown) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            // As in the group version, a blank choice removes the allocation. Here it goes through
            // the batch unallocate call with a one-element array.
            if (!string.IsNullOrWhiteSpace(dlg.SelectedProject))
                _service.ApplyAllocation(_day, s, dlg.SelectedProject, dlg.RememberAlways);
            else
                _service.UnallocateSlivers(_day, new[] { s });
            // Reloads so the row, the totals and the pie reflect the change.
            LoadDay();
        }
    }
    private static (List<string> Active, List<string> Inactive, bool NetworkDown) GetProjectLists()
    {
        // Active = the same list automatic detection resolves against (ProjectResolver.KnownProjects),
        // so a manual pick can only ever be a project Syderio will also recognise itself.
        var active = (ProjectResolver.KnownProjects ?? new List<string>())
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        // Inactive = shared projects that are switched off — held back from auto-detection
        // but still listed here so they can be allocated by hand.
        var db = (Application.Current as App)?.TimesheetSync;
        // If the application has no sync service, the inactive list is empty. Names already in the
        // active list are removed case-insensitively, so no project appears twice in the dialog.
        var inactive = db?.GetAllProjectsIncludingInactive()
            .Where(p => !p.Active)
            .Select(p => p.Name)
            .Where(n => !active.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();
        // Reported as down only when no projects are known at all and the shared data
        // has never been downloaded. Without a sync service there is nothing to report.
        bool networkDown = active.Count == 0 && inactive.Count == 0 && db != null && !db.SharedDataLoadSucceeded;
        return (active, inactive, networkDown);
    }

    // ---------------------------------------------------------------- utils
    private static SolidColorBrush Brush(string hex)
    {
        // The cache is keyed by the exact string, so "#7c3aed" and "#7C3AED" become separate
        // entries holding equal brushes.
        if (_brushCache.TryGetValue(hex, out var cached)) return cached;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush cannot be changed, so one instance can be shared by every element that
        // uses this colour.
        brush.Freeze();
        _brushCache[hex] = brush;
        return brush;
    }
    private static readonly Dictionary<string, SolidColorBrush> _brushCache = new();
    /// <summary>
    /// One hour or more shows hours to one decimal, for example 90 min becomes "1.5 h". Less than
    /// an hour shows whole minutes, so 59 min 50 s reads "60 min".
    /// </summary>
    private static string FmtDur(TimeSpan d) => d.TotalHours >= 1 ? $"{d.TotalHours:0.0} h" : $"{d.TotalMinutes:0} min";
    /// <summary>
    /// Returns a new TextBlock on each call, because a WPF element can have only one parent panel.
    /// </summary>
    private static TextBlock EmptyNote() => new TextBlock
    {
        Text = "No tracked activity for this day yet.", Foreground = Brush("#6B7280"),
        FontSize = 14, Margin = new Thickness(4,20,0,0)
    };
}
}
