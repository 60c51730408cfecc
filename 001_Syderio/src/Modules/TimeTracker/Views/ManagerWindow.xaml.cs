/*
 * A two-tab manager window for the shared project list and for per-employee project assignments,
 * both read from and written back through the TimesheetSync passed to the constructor. Project
 * rows are edited in the in-memory _projects collection and written only when Save Projects is
 * clicked; the grid shows that collection through its default view, which carries the inactive
 * filter. Assignments are kept as one set of project ids per employee in _assignments, changed by
 * checkbox toggles and likewise written on demand. New companies and departments, entered through
 * two modal prompts built in code, are saved at once and then fed into the rebuilt dropdown lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class ManagerWindow : Window
{
    /// <summary>
    /// Working copy of every project, active and inactive; Save Projects writes the whole list,
    /// hidden rows included.
    /// </summary>
    private readonly ObservableCollection<SharedProject> _projects = new();
    private readonly TimesheetSync _sync;
    /// <summary>
    /// Employee whose checkboxes are on screen; while it is null, the checkbox and count handlers
    /// return without doing anything.
    /// </summary>
    private string? _selectedEmployee;
    /// <summary>
    /// Employee name to assigned project ids, using the default case-sensitive key comparison; it
    /// is filled per active employee at load and written whole on save.
    /// </summary>
    private Dictionary<string, HashSet<int>> _assignments = new();
    /// <summary>
    /// Read by the view filter each time the view is refreshed.
    /// </summary>
    private bool _showInactive;

    public ManagerWindow(TimesheetSync sync)
    {
        InitializeComponent();
        _sync = sync;

        // PreviewKeyDown tunnels from the window, so Escape closes it even while a grid cell or
        // text box has focus.
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) Close();
        };

        LoadProjectsTab();
        LoadAssignmentsTab();
    }

    // -------------------------------------------------------------------
    //  PROJECTS TAB
    // -------------------------------------------------------------------

    private void LoadProjectsTab()
    {
        // Clearing first keeps a repeated load from duplicating rows.
        _projects.Clear();
        var all = _sync.GetAllProjectsIncludingInactive();

        // Every project is kept in _projects. The inactive filter is applied by the grid's view.
        System.Windows.Data.CollectionViewSource.GetDefaultView(_projects).Filter =
            o => _showInactive || (o is SharedProject sp && sp.Active);

        // Descending on Active puts true before false, so active projects come first; each group
        // is then ordered by company, department and name, ignoring case. An inactive "Acme"
        // project therefore sorts below an active "Zeta" one.
        foreach (var p in all.OrderByDescending(p => p.Active)
                             .ThenBy(p => p.Company, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(p => p.Department, StringComparer.OrdinalIgnoreCase)
                             .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            _projects.Add(p);
        }

        // The grid binds to the collection itself, and WPF shows it through the same default view
        // that holds the filter set above.
        ProjectGrid.ItemsSource = _projects;
        // Only managers see Delete; the click handler checks IsManager again.
        BtnDeleteProject.Visibility =
            _sync.IsManager ? Visibility.Visible : Visibility.Collapsed;

        // Runs after _projects is filled because the dropdown lists merge in values taken from the
        // loaded projects.
        RefreshDropdownSources();
    }

    private void ChkShowInactive_Changed(object sender, RoutedEventArgs e)
    {
        // The grid's view is refiltered on each toggle, so unsaved edits in _projects are kept.
        _showInactive = ChkShowInactive.IsChecked == true;
        // Refreshing a view while a row edit is still open is not allowed, so the pending row edit
        // is committed first.
        ProjectGrid.CommitEdit(DataGridEditingUnit.Row, true);
        System.Windows.Data.CollectionViewSource.GetDefaultView(_projects).Refresh();
    }

    private void RefreshDropdownSources()
    {
        // Combine the known companies with any used by existing projects
        var companies = _sync.GetCompanies();
        // A company stored on a project but missing from the service list is added, so the cell
        // can still show and choose it; the check ignores case, so "acme" is not added when "Acme"
        // is already there.
        foreach (var p in _projects)
        {
            if (!string.IsNullOrWhiteSpace(p.Company)
                && !companies.Contains(p.Company, StringComparer.OrdinalIgnoreCase))
                companies.Add(p.Company);
        }
        companies.Sort(StringComparer.OrdinalIgnoreCase);

        var departments = _sync.GetDepartments(null);
        // Departments are merged with project values the same way as companies.
        foreach (var p in _projects)
        {
            if (!string.IsNullOrWhiteSpace(p.Department)
                && !departments.Contains(p.Department, StringComparer.OrdinalIgnoreCase))
                departments.Add(p.Department);
        }
        departments.Sort(StringComparer.OrdinalIgnoreCase);

        // PM names are ordered with the default comparer, unlike the case-insensitive ordinal
        // sorts used for companies and departments.
        var pms = _sync.GetActiveEmployees()
            .Select(e => e.Name)
            .OrderBy(n => n)
            .ToList();
        // The blank first entry lets a project's PM be cleared.
        var pmList = new List<string> { "" };
        pmList.AddRange(pms);

        // The grid columns and the new-project combos share the same list instances.
        ColCompany.ItemsSource = companies;
        ColDepartment.ItemsSource = departments;
        ColPM.ItemsSource = pmList;

        CmbNewCompany.ItemsSource = companies;
        // Index 0 is chosen only when the combo has no selection after its new source is set.
        if (companies.Count > 0 && CmbNewCompany.SelectedIndex < 0)
            CmbNewCompany.SelectedIndex = 0;

        CmbNewDepartment.ItemsSource = departments;
        if (departments.Count > 0 && CmbNewDepartment.SelectedIndex < 0)
            CmbNewDepartment.SelectedIndex = 0;
    }

    private void BtnAddProject_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtNewProject.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Enter a project name.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The check covers every loaded project, including inactive ones hidden while "Show
        // inactive" is off.
        if (_projects.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("A project with that name already exists.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The fallbacks apply only when nothing is selected, which happens when the matching list
        // is empty.
        var selectedCompany = CmbNewCompany.SelectedItem as string ?? "";
        var selectedDepartment = CmbNewDepartment.SelectedItem as string ?? "Engineering";

        // The service value can clash with rows added in this session but not yet saved, so it is
        // stepped past them. If _projects already holds ids 12 and 13 and the service returns 12,
        // the new id becomes 14.
        var newId = _sync.GetNextProjectId();
        while (_projects.Any(p => p.Id == newId)) newId++;

        // The new row exists only in memory until Save Projects is clicked; since it is active,
        // the filter shows it whatever the checkbox state.
        _projects.Add(new SharedProject
        {
            Id = newId,
            Name = name,
            Department = selectedDepartment,
            Active = true,
            Company = selectedCompany
        });

        TxtNewProject.Text = "";
        // Add appends, so Last() is the new row, even though it ends up out of sort order.
        ProjectGrid.ScrollIntoView(_projects.Last());
    }

    private void BtnAddCompany_Click(object sender, RoutedEventArgs e)
    {
        var name = PromptDialog("Add Company", "Company name:");
        // PromptDialog returns null on Cancel and an empty string for blank input; both stop here.
        if (string.IsNullOrWhiteSpace(name)) return;

        var cds = _sync.GetCompanyDepartments();
        // A company is stored as a CompanyDepartment pair, so it is a duplicate if any pair
        // already uses the name, ignoring case.
        if (cds.Any(cd => cd.Company.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("That company already exists.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The new company is saved straight away with a "General" department, unlike project
        // edits, which wait for Save Projects.
        cds.Add(new CompanyDepartment { Company = name, Department = "General" });
        _sync.SaveCompanyDepartments(cds);
        RefreshDropdownSources();
    }

    private void BtnAddDepartment_Click(object sender, RoutedEventArgs e)
    {
        var companies = _sync.GetCompanies();
        if (companies.Count == 0)
        {
            MessageBox.Show("Add a company first.", "No Companies", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Departments are always tied to an existing company, picked from a dropdown of the
        // service's companies.
        var company = PromptWithDropdown("Add Department", "Company:", companies);
        if (string.IsNullOrWhiteSpace(company)) return;

        var dept = PromptDialog("Add Department", $"Department name for {company}:");
        if (string.IsNullOrWhiteSpace(dept)) return;

        var cds = _sync.GetCompanyDepartments();
        // A duplicate needs both names to match, ignoring case, so the same department name may
        // exist under different companies.
        if (cds.Any(cd => cd.Company.Equals(company, StringComparison.OrdinalIgnoreCase)
                       && cd.Department.Equals(dept, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show("That department already exists for this company.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        cds.Add(new CompanyDepartment { Company = company, Department = dept });
        _sync.SaveCompanyDepartments(cds);
        RefreshDropdownSources();
    }

    private void ProjectGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Auto-open combo dropdowns when cell enters edit mode
        if (e.EditingElement is ComboBox cmb)
        {
            // Opening is posted to the dispatcher at Input priority rather than set directly, so
            // it runs after this event handler returns.
            cmb.Dispatcher.BeginInvoke(new Action(() => cmb.IsDropDownOpen = true),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void BtnSaveProjects_Click(object sender, RoutedEventArgs e)
    {
        // The full list is sent, inactive and hidden rows included. On failure the in-memory edits
        // stay in place, so the user can correct them and save again.
        if (!_sync.SaveProjects(_projects.ToList(), out var error, null))
        {
            MessageBox.Show(
                "The project list could not be saved: " + error +
                "\n\nNothing was changed.",
                "Projects not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Rebuilt after a successful save so values typed into cells appear in the dropdowns.
        RefreshDropdownSources();
        MessageBox.Show($"Saved {_projects.Count} projects.", "Projects Saved", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnDeleteProject_Click(object sender, RoutedEventArgs e)
    {
        // Checked again even though the button is hidden for non-managers.
        if (!_sync.IsManager) return;

        var selected = ProjectGrid.SelectedItem as SharedProject;
        if (selected is null)
        {
            MessageBox.Show("Select a project row first.", "Nothing selected",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Permanently delete '{selected.Name}'?\n\n" +
            $"Any historical time entries will keep the name but the project row " +
            $"will be gone. This cannot be undone.\n\n" +
            $"Click Save Projects afterwards to commit the change to projects.csv.",
            "Delete Project", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;
        // Only the in-memory row is removed; the dialog text tells the user that Save Projects
        // commits it.
        _projects.Remove(selected);
    }

    // -------------------------------------------------------------------
    //  ASSIGNMENTS TAB
    // -------------------------------------------------------------------

    private void LoadAssignmentsTab()
    {
        var employees = _sync.GetActiveEmployees();
        // Items are added directly rather than through ItemsSource, so clearing first keeps a
        // reload from duplicating names.
        CmbEmployee.Items.Clear();
        foreach (var emp in employees)
            CmbEmployee.Items.Add(emp.Name);

        _assignments.Clear();
        foreach (var emp in employees)
        {
            // One service call per active employee; an employee with no assignments gets an empty
            // set.
            var ids = _sync.GetAssignmentsForEmployee(emp.Name);
            _assignments[emp.Name] = new HashSet<int>(ids);
        }

        // Selecting index 0 raises SelectionChanged for the first employee.
        if (CmbEmployee.Items.Count > 0)
            CmbEmployee.SelectedIndex = 0;
    }

    private void CmbEmployee_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection is ignored, so _selectedEmployee keeps its previous value.
        if (CmbEmployee.SelectedItem is string name)
        {
            _selectedEmployee = name;
            RebuildAssignmentCheckboxes(name);
        }
    }

    private void RebuildAssignmentCheckboxes(string employeeName)
    {
        AssignmentPanel.Children.Clear();

        // An employee who was not loaded gets an empty set, so the indexer below does not throw.
        if (!_assignments.ContainsKey(employeeName))
            _assignments[employeeName] = new HashSet<int>();

        var assigned = _assignments[employeeName];

        // Only show active projects — no point assigning someone to a dead project
        var activeProjects = _sync.GetAllProjectsIncludingInactive()
            .Where(p => p.Active)
            .OrderBy(p => string.IsNullOrWhiteSpace(p.Company) ? "zzz" : p.Company, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Department, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Group by company → department for readable organization
        foreach (var companyGroup in activeProjects.GroupBy(
            p => string.IsNullOrWhiteSpace(p.Company) ? "(No Company)" : p.Company,
            StringComparer.OrdinalIgnoreCase))
        {
            var companyHeader = new TextBlock
            {
                Text = companyGroup.Key,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                Margin = new System.Windows.Thickness(0, 10, 0, 4)
            };
            AssignmentPanel.Children.Add(companyHeader);

            foreach (var deptGroup in companyGroup.GroupBy(
                p => string.IsNullOrWhiteSpace(p.Department) ? "(No Department)" : p.Department,
                StringComparer.OrdinalIgnoreCase))
            {
                var deptHeader = new TextBlock
                {
                    Text = deptGroup.Key,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 141)),
                    Margin = new System.Windows.Thickness(12, 6, 0, 2)
                };
                AssignmentPanel.Children.Add(deptHeader);

                foreach (var project in deptGroup)
                {
                    // IsChecked is set before the handlers are attached, so building the panel
                    // does not trigger AssignmentCheckbox_Changed.
                    var cb = new CheckBox
                    {
                        Content = project.Name,
                        Tag = project.Id,
                        IsChecked = assigned.Contains(project.Id),
                        FontSize = 13,
                        Margin = new System.Windows.Thickness(28, 3, 0, 3)
                    };
                    cb.Checked += AssignmentCheckbox_Changed;
                    cb.Unchecked += AssignmentCheckbox_Changed;
                    AssignmentPanel.Children.Add(cb);
                }
            }
        }

        // Called after the panel is built so the total counts the new checkboxes.
        UpdateAssignmentCount();
    }

    private void AssignmentCheckbox_Changed(object sender, RoutedEventArgs e)
    {
        if (_selectedEmployee is null) return;
        // The project id comes from the checkbox Tag set when the panel was built.
        if (sender is not CheckBox cb || cb.Tag is not int projectId) return;

        if (!_assignments.ContainsKey(_selectedEmployee))
            _assignments[_selectedEmployee] = new HashSet<int>();

        // Only the current employee's set changes; sets for other employees keep earlier edits, so
        // one save writes changes made across several employees.
        if (cb.IsChecked == true)
            _assignments[_selectedEmployee].Add(projectId);
        else
            _assignments[_selectedEmployee].Remove(projectId);

        UpdateAssignmentCount();
    }

    private void UpdateAssignmentCount()
    {
        if (_selectedEmployee is null) return;
        // The count covers every id in the set, while the total counts only the active projects
        // shown. If the set holds {4, 9}, 9 is inactive and two boxes are shown with only 4
        // checked, the text reads "2 of 2".
        var count = _assignments.TryGetValue(_selectedEmployee, out var ids) ? ids.Count : 0;
        var total = AssignmentPanel.Children.OfType<CheckBox>().Count();
        TxtAssignmentCount.Text = $"{count} of {total} projects assigned";
    }

    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Each change raises Checked, so every box passes through AssignmentCheckbox_Changed;
        // boxes already checked raise nothing.
        foreach (var cb in AssignmentPanel.Children.OfType<CheckBox>())
            cb.IsChecked = true;
    }

    private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in AssignmentPanel.Children.OfType<CheckBox>())
            cb.IsChecked = false;
    }

    private void BtnSaveAssignments_Click(object sender, RoutedEventArgs e)
    {
        // The whole dictionary is written, covering every loaded employee and not only the
        // selected one.
        _sync.SaveAssignments(_assignments);
        var total = _assignments.Values.Sum(ids => ids.Count);
        MessageBox.Show($"Saved {total} assignments across {_assignments.Count} employees.",
            "Assignments Saved", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // -------------------------------------------------------------------
    //  DIALOG HELPERS
    // -------------------------------------------------------------------

    private string? PromptDialog(string title, string label)
    {
        // The prompt is owned by this window and centred on it; ShowDialog below blocks until it
        // closes.
        var dlg = new Window
        {
            Title = title, Width = 350, Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ResizeMode = ResizeMode.NoResize
        };

        var stack = new StackPanel { Margin = new System.Windows.Thickness(16) };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 13, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
        var tb = new TextBox { FontSize = 13, Padding = new System.Windows.Thickness(6) };
        stack.Children.Add(tb);

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 12, 0, 0)
        };
        // IsDefault lets Enter trigger OK, and IsCancel makes Escape or Cancel close the dialog
        // with a false result.
        var ok = new Button { Content = "OK", Width = 80, Padding = new System.Windows.Thickness(0, 6, 0, 6), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 80, Padding = new System.Windows.Thickness(0, 6, 0, 6), Margin = new System.Windows.Thickness(8, 0, 0, 0), IsCancel = true };
        // Setting DialogResult to true closes the modal dialog, and ShowDialog then returns true.
        ok.Click += (s, e) => { dlg.DialogResult = true; };
        btnPanel.Children.Add(ok);
        btnPanel.Children.Add(cancel);
        stack.Children.Add(btnPanel);
        dlg.Content = stack;
        tb.Focus();

        // Returns the trimmed text on OK and null on Cancel.
        return dlg.ShowDialog() == true ? tb.Text?.Trim() : null;
    }

    private string? PromptWithDropdown(string title, string label, List<string> options)
    {
        var dlg = new Window
        {
            Title = title, Width = 350, Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this, ResizeMode = ResizeMode.NoResize
        };

        var stack = new StackPanel { Margin = new System.Windows.Thickness(16) };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 13, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
        var cmb = new ComboBox { FontSize = 13, Padding = new System.Windows.Thickness(6, 4, 6, 4) };
        foreach (var opt in options) cmb.Items.Add(opt);
        // The first option is preselected, so OK returns a value unless the list is empty.
        if (options.Count > 0) cmb.SelectedIndex = 0;
        stack.Children.Add(cmb);

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 12, 0, 0)
        };
        var ok = new Button { Content = "OK", Width = 80, Padding = new System.Windows.Thickness(0, 6, 0, 6), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 80, Padding = new System.Windows.Thickness(0, 6, 0, 6), Margin = new System.Windows.Thickness(8, 0, 0, 0), IsCancel = true };
        ok.Click += (s, e) => { dlg.DialogResult = true; };
        btnPanel.Children.Add(ok);
        btnPanel.Children.Add(cancel);
        stack.Children.Add(btnPanel);
        dlg.Content = stack;

        // Returns the chosen option on OK and null on Cancel or when nothing is selected.
        return dlg.ShowDialog() == true ? cmb.SelectedItem as string : null;
    }
}
