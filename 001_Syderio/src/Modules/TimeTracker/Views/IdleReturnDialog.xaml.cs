/*
 * Asks the user how to account for an idle period. The constructor shows the period's length and
 * time range and binds the project list. A quick button either returns the break marker at once or
 * reveals the project picker and save button, and the search box narrows that list by name. Each
 * button that closes the dialog sets DialogResult to true, so callers read SelectedProject to
 * learn the choice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class IdleReturnDialog : Window
{
    /// <summary>
    /// Holds a chosen project name, the marker string "Break/Private", or null after skip, so the
    /// marker and real project names share this one value.
    /// </summary>
    public string? SelectedProject { get; private set; }
    /// <summary>
    /// Unfiltered list kept so every search rebuilds from the full set rather than from the
    /// current, already narrowed view.
    /// </summary>
    private readonly List<ProjectInfo> _allProjects;
    private string? _quickAction;

    public IdleReturnDialog(IdleEvent idleEvent, List<ProjectInfo> projects)
    {
        InitializeComponent();
        _allProjects = projects;

        // From 60 minutes up the length shows as hours with one decimal, so 90 minutes gives "1.5
        // hours"; below that it shows whole minutes, so 59.6 minutes rounds to "60 minutes".
        var duration = idleEvent.Duration.TotalMinutes >= 60
            ? $"{idleEvent.Duration.TotalHours:F1} hours"
            : $"{idleEvent.Duration.TotalMinutes:F0} minutes";

        TxtIdleInfo.Text = $"You were away for {duration} " +
            $"({idleEvent.IdleStart:HH:mm} - {idleEvent.IdleEnd:HH:mm}).\n" +
            $"Was this work time you'd like to allocate?";

        ProjectList.ItemsSource = projects;
    }

    private void QuickButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            // A missing tag or any tag other than the marker only reveals the picker and leaves
            // the dialog open.
            _quickAction = btn.Tag?.ToString();
            if (_quickAction == "Break/Private")
            {
                SelectedProject = "Break/Private";
                DialogResult = true;
                Close();
            }
            else
            {
                ProjectPanel.Visibility = Visibility.Visible;
                BtnSave.Visibility = Visibility.Visible;
            }
        }
    }

    private void TxtSearch_Changed(object sender, TextChangedEventArgs e)
    {
        var filter = TxtSearch.Text;
        // Blank or whitespace-only text restores the full list; other text keeps names containing
        // it, ignoring case.
        if (string.IsNullOrWhiteSpace(filter))
            ProjectList.ItemsSource = _allProjects;
        else
            ProjectList.ItemsSource = _allProjects
                .Where(p => p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectList.SelectedItem is ProjectInfo selected)
        {
            SelectedProject = selected.Name;
            DialogResult = true;
            Close();
        }
        else
        {
            // With no project selected the dialog stays open after this message.
            MessageBox.Show("Please select a project.", "Required",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        // Skip still reports true, so a null SelectedProject is the only sign of it.
        SelectedProject = null;
        DialogResult = true;
        Close();
    }
}
