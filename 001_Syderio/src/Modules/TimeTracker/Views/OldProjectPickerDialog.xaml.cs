/*
 * Lets the user pick one SharedProject from a list filtered by a case-insensitive substring search
 * on the name. The list box shows display strings with the company appended. The filtered project
 * list is kept in the list box's Tag, so a selected index maps back to its project.
 * SelectedProject then holds that project's name.
 */
using System.Windows;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class OldProjectPickerDialog : Window
{
    private readonly List<SharedProject> _allOldProjects;
    public string? SelectedProject { get; private set; }

    public OldProjectPickerDialog(List<SharedProject> oldProjects)
    {
        InitializeComponent();
        _allOldProjects = oldProjects;

        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { DialogResult = false; Close(); }
        };

        // Shows the full list before any typing.
        FilterProjects("");
        TxtSearch.Focus();
    }

    private void FilterProjects(string filter)
    {
        // Both branches yield a List<SharedProject>, which the Tag check in SelectCurrent depends
        // on; only names are searched, not companies.
        var filtered = string.IsNullOrWhiteSpace(filter)
            ? _allOldProjects
            : _allOldProjects.Where(p => p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Select keeps order, so display row i matches element i of the filtered list; a project
        // with a company shows as its name, two spaces, then the company in parentheses.
        LstProjects.ItemsSource = filtered
            .Select(p => string.IsNullOrWhiteSpace(p.Company) ? p.Name : $"{p.Name}  ({p.Company})")
            .ToList();

        // Store mapping for display-name → project-name lookup
        ((FrameworkElement)LstProjects).Tag = filtered;
    }

    private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        FilterProjects(TxtSearch.Text.Trim());
    }

    private void LstProjects_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectCurrent();
    }

    private void BtnSelect_Click(object sender, RoutedEventArgs e)
    {
        SelectCurrent();
    }

    private void SelectCurrent()
    {
        var idx = LstProjects.SelectedIndex;
        // With nothing selected, a warning is shown and the dialog stays open.
        if (idx < 0)
        {
            MessageBox.Show("Select a project.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // If the Tag holds no list or the index is out of range, nothing happens and the dialog
        // stays open.
        if (((FrameworkElement)LstProjects).Tag is List<SharedProject> projects && idx < projects.Count)
        {
            SelectedProject = projects[idx].Name;
            DialogResult = true;
            Close();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
