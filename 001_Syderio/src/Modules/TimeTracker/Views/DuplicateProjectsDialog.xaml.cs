using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// Shows the user's lookalike project-name groups as a read-only list with a Close button.
/// </summary>
public partial class DuplicateProjectsDialog : Window
{
    public DuplicateProjectsDialog(List<List<string>> groups)
    {
        InitializeComponent();

        // An empty list is valid and shows the no-duplicates message with no group rows.
        TxtIntro.Text = groups.Count == 0
            ? "No look-alike project names found. 🎉"
            : $"{groups.Count} group(s) of similar names — check whether any are the same project under a different spelling.";

        LstGroups.ItemsSource = groups
            .Select((g, i) => new { Header = $"GROUP {i + 1} — {g.Count} similar", Items = g }).ToList();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
