/*
 * Lets the user filter a sorted list of project names from the timesheet sync and pin one of them
 * as a diary site. Names are loaded once the window has loaded. Each keystroke filters that cached
 * list again and selects the first match. Pinning resolves the name to a project id through the
 * optional lookup, makes sure a diary target exists, pins it, then exposes the target through
 * PinnedTarget and closes with a true result. On failure the dialog stays open, shows a red status
 * message and enables its buttons again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Pick a project from the shared Flosync list and pin it as a diary site.
/// </summary>
public partial class PinSiteDialog : Window
{
    private readonly DiaryReadService  _read;
    private readonly DiaryWriteService _write;
    private readonly TimesheetSync     _sync;
    /// <summary>
    /// When this is null, every pin attempt fails the id lookup and shows the missing-record error.
    /// </summary>
    private readonly ProjectNameLookup? _lookup;

    private List<string> _all = new();

    /// <summary>
    /// Set only when pinning succeeds, just before the dialog closes with a true result.
    /// </summary>
    public DiaryTarget? PinnedTarget { get; private set; }

    public PinSiteDialog(DiaryReadService read, DiaryWriteService write, TimesheetSync sync, ProjectNameLookup? lookup)
    {
        InitializeComponent();
        _read    = read;
        _write   = write;
        _sync    = sync;
        _lookup  = lookup;
        // Deferred to Loaded so that the filter box can take focus after the list is filled.
        Loaded  += (_, _) => PopulateProjects();
    }

    private void PopulateProjects()
    {
        // Blank names are dropped and the rest are sorted ignoring case, e.g. "bravo", "Alpha"
        // becomes "Alpha", "bravo".
        _all = _sync.SharedProjectNames()
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
        ApplyFilter("");
        TxtFilter.Focus();
    }

    private void ApplyFilter(string term)
    {
        // A blank term shows the whole cached list; otherwise the match is a case-insensitive
        // substring, e.g. "ridge" matches "Northridge".
        var list = string.IsNullOrWhiteSpace(term)
            ? _all
            : _all.Where(n => n.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        LstProjects.ItemsSource = list;
        // Preselecting lets Pin work without a click; with no matches nothing is selected and Pin
        // reports "Pick a project first."
        if (list.Count > 0)
            LstProjects.SelectedIndex = 0;
    }

    private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e) =>
        ApplyFilter(TxtFilter.Text);

    private void LstProjects_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        BtnPin_Click(sender, new RoutedEventArgs());

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void BtnPin_Click(object sender, RoutedEventArgs e)
    {
        if (LstProjects.SelectedItem is not string projectName)
        {
            ShowError("Pick a project first.");
            return;
        }

        // Both buttons stay disabled during the awaited calls, so the user cannot pin twice or
        // cancel part way through.
        BtnPin.IsEnabled        = false;
        BtnCancel.IsEnabled     = false;
        TxtStatus.Visibility    = Visibility.Visible;
        TxtStatus.Foreground    = System.Windows.Media.Brushes.LightGray;
        TxtStatus.Text          = "Pinning…";

        try
        {
            var projectId = _lookup?.TryGetIdByName(projectName);
            if (projectId is null)
            {
                ShowError("Project '" + projectName + "' does not have a complete central project record. Create or repair the real project through New Project before pinning a diary site.");
                BtnPin.IsEnabled = true;
                BtnCancel.IsEnabled = true;
                return;
            }

            // The target is created or fetched first, because pinning works on its id.
            var target = await _write.EnsureProjectTargetAsync(projectId.Value, projectName);
            await _write.PinSiteAsync(target.Id);

            PinnedTarget = target;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the same text is shown to the user.
            Logger.Warn($"PinSiteDialog.BtnPin_Click failed: {ex.Message}");
            ShowError(ex.Message);
            BtnPin.IsEnabled = true;
            BtnCancel.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        TxtStatus.Visibility = Visibility.Visible;
        TxtStatus.Foreground = System.Windows.Media.Brushes.IndianRed;
        TxtStatus.Text       = message;
    }
}
