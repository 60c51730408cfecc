/*
 * A modal dialog for picking one project from an active list, or from a secondary list of old
 * projects inside an expander. Typing in the filter box narrows both lists by case-insensitive
 * substring. The expander's header, visibility and expansion then follow the filtered counts.
 * Selecting in one list clears the other, so Assign reads whichever list has a selection, stores
 * it in SelectedProject and closes with true. Clear closes with true and an empty name, while
 * Cancel or Escape close with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syderio.Services;

namespace Syderio.Modules.Tally.Views;

public partial class TallyAllocateDialog : Window
{
    /// <summary>
    /// Copy of the caller's active names, plus the inserted private-work entry when needed.
    /// Filtering always starts from this full list, not from the displayed source.
    /// </summary>
    private readonly List<string> _active;
    private readonly List<string> _old;
    /// <summary>
    /// When set, RememberAlways returns this value and the checkbox stays hidden.
    /// </summary>
    private readonly bool? _forced;
    public string SelectedProject { get; private set; } = "";

    /// <summary>
    /// The forced value when one was given; otherwise whether the remember
    /// checkbox is visible and checked.
    /// </summary>
    public bool RememberAlways => _forced ?? (ChkRemember.Visibility == Visibility.Visible
        && ChkRemember.IsChecked == true);

    /// <param name="projects">Active project names.</param>
    /// <param name="oldProjects">Archived/old project names, shown in a secondary expander.</param>
    public TallyAllocateDialog(List<string> projects, string current, string context,
        bool isAppTime = false, bool? forceRemember = null, List<string>? oldProjects = null,
        bool projectListUnavailable = false)
    {
        InitializeComponent();
        _active = new List<string>(projects ?? new List<string>());
        // Always offer the private-work entry.
        if (!_active.Any(PrivateWork.IsName))
            _active.Insert(0, "Private work");
        _old = oldProjects ?? new List<string>();
        _forced = forceRemember;
        TxtContext.Text = context;
        LstProjects.ItemsSource = _active;
        LstOld.ItemsSource = _old;

        // The current project is preselected in the active list first, then in the old list. A
        // name in neither list leaves both unselected.
        if (!string.IsNullOrWhiteSpace(current) && _active.Contains(current))
            LstProjects.SelectedItem = current;
        else if (!string.IsNullOrWhiteSpace(current) && _old.Contains(current))
            LstOld.SelectedItem = current;

        // With an empty query, the expander shows the full old count and stays collapsed, or is
        // hidden when there are no old projects.
        ApplyOldExpanderState("");

        // explain an empty list when the project list could not be loaded
        TxtProjectListStatus.Visibility = (_active.Count == 0 && _old.Count == 0 && projectListUnavailable)
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The checkbox is shown only when no forced value was given and isAppTime is true. In
        // every other case RememberAlways ignores it.
        ChkRemember.Visibility = !forceRemember.HasValue && isAppTime
            ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => TxtFilter.Focus();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) DialogResult = false;
        };
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test: the query "pro" matches "Alpha Project".
    /// </summary>
    private static bool Match(string p, string q) =>
        p.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        var q = TxtFilter.Text.Trim();
        var filteredActive = string.IsNullOrEmpty(q)
            ? _active
            : _active.Where(p => Match(p, q)).ToList();
        // Replacing ItemsSource can drop the selection, so the first active hit is selected to
        // give Assign a target.
        LstProjects.ItemsSource = filteredActive;
        if (filteredActive.Count > 0) LstProjects.SelectedIndex = 0;

        var filteredOld = string.IsNullOrEmpty(q)
            ? _old
            : _old.Where(p => Match(p, q)).ToList();
        LstOld.ItemsSource = filteredOld;

        ApplyOldExpanderState(q);
    }

    /// <summary>
    /// Keep the secondary old-project list discoverable without making it a
    /// primary option, including after filters return no active-list hits.
    /// </summary>
    private void ApplyOldExpanderState(string q)
    {
        if (_old.Count == 0)
        {
            OldExpander.Visibility = Visibility.Collapsed;
            return;
        }

        // Counts the old items actually displayed. It falls back to the full count only if the
        // source is not a string sequence.
        var filteredOldCount = LstOld.ItemsSource is System.Collections.Generic.IEnumerable<string> oldItems
            ? oldItems.Count()
            : _old.Count;
        if (string.IsNullOrEmpty(q))
        {
            OldExpander.Header = $"Old / archived projects ({_old.Count})";
            OldExpander.Visibility = Visibility.Visible;
            OldExpander.IsExpanded = false;
            return;
        }

        // With a query, the header shows the filtered count. For example, if 2 of 5 old projects
        // match, the header reads "(2)" and the expander is visible; with 0 matches it is hidden.
        OldExpander.Header = $"Old / archived projects ({filteredOldCount})";
        OldExpander.Visibility = filteredOldCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        var filteredActiveCount = LstProjects.ItemsSource is System.Collections.Generic.IEnumerable<string> activeItems
            ? activeItems.Count()
            : 0;
        // The expander opens automatically only when the query hits old projects but no active
        // ones, so a match is never left hidden.
        OldExpander.IsExpanded = filteredOldCount > 0 && filteredActiveCount == 0;
    }

    private void ActiveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps at most one list selected, so the pick made in Assign_Click is unambiguous.
        if (LstProjects.SelectedItem is string && LstOld.SelectedItem is not null)
            LstOld.SelectedItem = null;
    }

    private void OldList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LstOld.SelectedItem is string && LstProjects.SelectedItem is not null)
            LstProjects.SelectedItem = null;
    }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LstProjects.SelectedItem is string) Assign_Click(sender, e);
    }

    private void OldList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LstOld.SelectedItem is string) Assign_Click(sender, e);
    }

    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        // If both lists somehow have a selection, the active one wins.
        var pick = LstProjects.SelectedItem as string ?? LstOld.SelectedItem as string;
        // A blank or missing pick leaves the dialog open.
        if (!string.IsNullOrWhiteSpace(pick))
        {
            SelectedProject = pick;
            DialogResult = true;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Success with an empty name, which callers can tell apart from cancel because
        // DialogResult is true here.
        SelectedProject = "";
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
