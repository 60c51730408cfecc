using System.Collections.Generic;
using System.Windows;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// Shown when the time tracker learns a project name that looks like an existing one — possibly the
/// same project under a different spelling. The person says yes (mark it a duplicate and link it to
/// the existing project), no (keep it separate), or cancels for now.
/// </summary>
public partial class DuplicateLinkConfirmDialog : Window
{
    public enum Choice { Cancel, Different, Same }

    /// <summary>The answer, once the dialog closes.</summary>
    public Choice Result { get; private set; } = Choice.Cancel;

    /// <summary>The existing project the name duplicates — only set when <see cref="Result"/> is <see cref="Choice.Same"/>.</summary>
    public string? SelectedMaster { get; private set; }

    public DuplicateLinkConfirmDialog(string projectName, IEnumerable<string> similar)
    {
        InitializeComponent();

        TxtIntro.Text = $"“{projectName}” looks similar to a project that already exists. "
                      + "Before linking, make sure it isn't the same one under a slightly different name.";

        foreach (var s in similar) LstSimilar.Items.Add(s);
        // Preselecting the first match lets Same project (also the Enter key) proceed without a
        // pick; with an empty list, Same shows the prompt instead.
        if (LstSimilar.Items.Count > 0) LstSimilar.SelectedIndex = 0;
    }

    private void Different_Click(object sender, RoutedEventArgs e)
    {
        Result = Choice.Different;
        DialogResult = true;
    }

    private void Same_Click(object sender, RoutedEventArgs e)
    {
        // Nothing selected means no master to link to, so the dialog stays open rather than
        // closing as Same.
        if (LstSimilar.SelectedItem is not string selected)
        {
            MessageBox.Show(this, "Pick which existing project this is the same as.",
                "Mark as duplicate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedMaster = selected;
        Result = Choice.Same;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Escape and the window close box also leave Result at Cancel, because it starts as
        // Cancel.
        Result = Choice.Cancel;
        DialogResult = false;
    }
}
