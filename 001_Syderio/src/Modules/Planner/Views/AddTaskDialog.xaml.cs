using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Syderio.Modules.Planner.Views;

public partial class AddTaskDialog : Window
{
    public string TitleText => TxtTitle.Text.Trim();
    public string? SelectedProject => CmbProject.SelectedItem as string;
    /// <summary>
    /// Null when the picker is cleared; the time of day is dropped.
    /// </summary>
    public DateOnly? SelectedDueDate => DpDue.SelectedDate is DateTime d ? DateOnly.FromDateTime(d) : null;

    /// <summary>Optional message body for the task's first note.</summary>
    public string? InitialNote => string.IsNullOrWhiteSpace(TxtInitialNote.Text) ? null : TxtInitialNote.Text.Trim();

    /// <summary>True only when the checkbox is ticked AND a due date is chosen (a reminder needs one).</summary>
    public bool RemindOneDayBefore => ChkRemind.IsChecked == true && SelectedDueDate is not null;

    /// <summary>People the new task is assigned to.</summary>
    public List<string> SelectedAssignees { get; } = new();

    public AddTaskDialog(IEnumerable<string> projects, IEnumerable<string> people)
    {
        InitializeComponent();
        CmbProject.ItemsSource = projects.ToList();
        ItemsAssignees.ItemsSource = people.ToList();
        // Because of this default, the reminder starts enabled; it is disabled only once the user
        // clears the date.
        DpDue.SelectedDate = DateTime.Today;   // default the due date to today
        // Sets the reminder state for the default date; the handler may not have fired for the
        // value assigned above.
        UpdateRemindEnabled();
    }

    /// <summary>Pre-fill the dialog: title, project, due date, the message body (note), and
    /// assignees (picks the matching colleague checkboxes once loaded).</summary>
    public void Prefill(string? title, string? project, DateOnly? due, string? note,
                        IEnumerable<string>? assignees)
    {
        if (!string.IsNullOrWhiteSpace(title)) TxtTitle.Text = title;
        // Selects the list's own string (case-insensitive match), since SelectedProject reads
        // SelectedItem back; a project not in the list leaves the selection unchanged.
        if (!string.IsNullOrWhiteSpace(project) && CmbProject.ItemsSource is IEnumerable<string> projs
            && projs.FirstOrDefault(p => string.Equals(p, project, StringComparison.OrdinalIgnoreCase)) is { } match)
            CmbProject.SelectedItem = match;
        // Midnight of the given day; setting SelectedDate raises SelectedDateChanged, which
        // re-runs UpdateRemindEnabled.
        if (due.HasValue) DpDue.SelectedDate = due.Value.ToDateTime(TimeOnly.MinValue);
        if (!string.IsNullOrWhiteSpace(note)) TxtInitialNote.Text = note;
        if (assignees is not null)
        {
            var names = new HashSet<string>(assignees, StringComparer.OrdinalIgnoreCase);
            // Checkboxes are generated lazily; defer until the window has rendered.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => PreCheckAssignees(names)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Runs from the Loaded dispatch queued in Prefill, so it only ticks boxes and never clears
    /// ones the user already ticked. Names match case-insensitively through the set's comparer.
    /// </summary>
    private void PreCheckAssignees(HashSet<string> names)
    {
        ItemsAssignees.UpdateLayout();
        foreach (var item in ItemsAssignees.Items)
        {
            if (item is not string name || !names.Contains(name)) continue;
            var container = ItemsAssignees.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            if (FindChild<CheckBox>(container) is { } cb) cb.IsChecked = true;
        }
    }

    private void DpDue_SelectedDateChanged(object sender, SelectionChangedEventArgs e) => UpdateRemindEnabled();

    /// <summary>The reminder checkbox needs a due date (it fires one day before it). Enable it only
    /// when one is set; untick it whenever the date is cleared, and show a hint while disabled.</summary>
    private void UpdateRemindEnabled()
    {
        bool hasDue = DpDue.SelectedDate is not null;
        ChkRemind.IsEnabled = hasDue;
        if (!hasDue) ChkRemind.IsChecked = false;
        TxtRemindHint.Visibility = hasDue ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TitleText))
        {
            MessageBox.Show("Please enter a task title.", "Missing title", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedProject))
        {
            MessageBox.Show("Please choose a project.", "Missing project", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Rebuilt on every click, so a failed validation followed by a retry never leaves
        // duplicates.
        SelectedAssignees.Clear();
        // Forces item containers to exist before reading them; a null container makes FindChild
        // return null, and that item counts as unticked.
        ItemsAssignees.UpdateLayout();
        foreach (var item in ItemsAssignees.Items)
        {
            var container = ItemsAssignees.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement;
            if (FindChild<CheckBox>(container)?.IsChecked == true && item is string name) SelectedAssignees.Add(name);
        }
        if (SelectedAssignees.Count == 0)
        {
            MessageBox.Show("Please assign this task to at least one person — a task can't be left unassigned.",
                "Assignee required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the dialog; it is reached only when title, project and at
        // least one assignee are all present.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Depth-first search that returns the first T found, so each template must hold exactly one
    /// CheckBox. A null parent returns null.
    /// </summary>
    private static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null) return null;
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < n; i++)
        {
            var c = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (c is T t) return t;
            var deeper = FindChild<T>(c);
            if (deeper is not null) return deeper;
        }
        return null;
    }
}
