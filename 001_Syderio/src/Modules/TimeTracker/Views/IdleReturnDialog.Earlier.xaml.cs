/*
 * Asks the user how to account for an idle period, showing its length and start–end times above a
 * searchable project list. The Break/Private quick button closes at once, while any other quick
 * button reveals the project picker and Save button. Save, Break/Private and Skip all close with
 * DialogResult true, so callers tell them apart by SelectedProject: a project name,
 * "Break/Private", or null for Skip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class IdleReturnDialog : Window
{
    public string? SelectedProject { get; private set; }
    private readonly List<ProjectInfo> _allProjects;
    private string? _quickAction;

    public IdleReturnDialog(IdleEvent idleEvent, List<ProjectInfo> projects)
    {
        InitializeComponent();
        _allProjects = projects;

        // At 60 minutes or more the time is shown in hours with one decimal, so 90 minutes gives
        // "1.5 hours" and exactly 60 gives "1.0 hours"; 45 minutes gives "45 minutes".
        string duration = idleEvent.Duration.TotalMinutes >= 60
            ? $"{idleEvent.Duration.TotalHours:F1} hours"
            : $"{idleEvent.Duration.TotalMinutes:F0} minutes";

        TxtIdleInfo.Text = $"You were away for {duration} " +
                           $"({idleEvent.IdleStart:HH:mm} - {idleEvent.IdleEnd:HH:mm}).\n" +
                           $"Was this work time you'd like to allocate?";

        ProjectList.ItemsSource = projects;
    }

    private void QuickButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn)
        {
            _quickAction = btn.Tag?.ToString();

            // A button with no Tag yields null here and so shows the picker.
            if (_quickAction == "Break/Private")
            {
                SelectedProject = "Break/Private";
                DialogResult = true;
                Close();
                return;
            }

            // Show project picker for the other choices
            ProjectPanel.Visibility = Visibility.Visible;
            BtnSave.Visibility = Visibility.Visible;
        }
    }

    private void TxtSearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        string filter = TxtSearch.Text;
        // A blank filter restores the full list; otherwise names are matched by case-insensitive
        // substring, so "ap" matches "Apollo".
        if (string.IsNullOrWhiteSpace(filter))
        {
            ProjectList.ItemsSource = _allProjects;
        }
        else
        {
            ProjectList.ItemsSource = _allProjects
                .Where(p => p.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // With no selection the dialog stays open after the prompt.
        if (ProjectList.SelectedItem is ProjectInfo project)
        {
            SelectedProject = project.Name;
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBox.Show("Please select a project.", "Required", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        SelectedProject = null;
        DialogResult = true;
        Close();
    }
}
