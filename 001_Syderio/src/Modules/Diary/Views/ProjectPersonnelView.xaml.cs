/*
 * Shows the personnel listed for the site's linked project and lets the user add, edit and remove
 * people. Adding and editing go through PersonnelEditorDialog, and deletion goes through the write
 * service. Every change that completes is followed by LoadAsync, which re-queries the list, so the
 * grid always reflects the stored rows rather than local edits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;
using Syderio.Services;

namespace Syderio.Modules.Diary.Views;

public partial class ProjectPersonnelView : UserControl
{
    private readonly DiaryReadService _diary;
    private readonly DiaryWriteService _write;
    private readonly SupabaseClient _supabase;
    private readonly SiteSummary _site;

    public ProjectPersonnelView(DiaryReadService diary, DiaryWriteService write, SupabaseClient supabase, SiteSummary site)
    {
        InitializeComponent();
        _diary = diary;
        _write = write;
        _supabase = supabase;
        _site = site;

        TxtSubtitle.Text = site.DisplayName;

        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// The grid is cleared before the query, so a failed load never leaves stale rows on screen.
    /// Errors are reported in the status text.
    /// </summary>
    private async Task LoadAsync()
    {
        TxtStatus.Text = "Loading…";
        PersonnelGrid.ItemsSource = null;
        try
        {
            var target = _site.Target;
            if (target.ProjectId == null || target.ProjectId == Guid.Empty)
            {
                TxtStatus.Text = "This site has no linked project — personnel list unavailable.";
                return;
            }
            var rows = await _diary.ListProjectPersonnelAsync(target.ProjectId.Value);
            PersonnelGrid.ItemsSource = rows;
            // The count picks singular or plural: 1 gives "1 person", 3 gives "3 people".
            TxtStatus.Text = rows.Count == 0
                ? "No people added yet. Click + Add person to start."
                : $"{rows.Count} {(rows.Count == 1 ? "person" : "people")}";
        }
        catch (System.Exception exc)
        {
            Helpers.Logger.Warn($"ProjectPersonnelView.LoadAsync failed: {exc.Message}");
            TxtStatus.Text = "Could not load: " + exc.Message;
        }
    }

    private void BtnBack_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Parent is ContentControl cc)
            cc.Content = new SiteView(_diary, _write, _supabase, _site);
    }

    private async void BtnAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only a null project id stops the dialog here. The load path also treats an empty Guid as
        // unlinked.
        if (_site.Target.ProjectId == null) return;
        var dlg = new PersonnelEditorDialog(_write, _site.Target.ProjectId.Value) { Owner = System.Windows.Window.GetWindow(this) };
        // The list is reloaded only when the dialog returns true, so a cancelled dialog triggers
        // no query.
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    private async void BtnRefresh_Click(object sender, System.Windows.RoutedEventArgs e) => await LoadAsync();

    private async void BtnEditRow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each row's button carries its ProjectPersonnel in Tag. Anything else in Tag is ignored.
        if (sender is Button b && b.Tag is ProjectPersonnel p)
            await OpenEditDialogAsync(p);
    }

    private async void PersonnelGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click with no selected row does nothing.
        if (PersonnelGrid.SelectedItem is ProjectPersonnel p)
            await OpenEditDialogAsync(p);
    }

    private async Task OpenEditDialogAsync(ProjectPersonnel person)
    {
        if (_site.Target.ProjectId == null) return;
        var dlg = new PersonnelEditorDialog(_write, _site.Target.ProjectId.Value, person)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        // Editing follows the same rule as adding: the list reloads only when the dialog returns
        // true.
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    private async void BtnDeleteRow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not ProjectPersonnel p) return;

        var confirm = System.Windows.MessageBox.Show(
            $"Remove {p.Name} from this project's personnel list?",
            "Remove person",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // A failed delete shows a message and skips the reload, so the row stays in the grid.
        // Reload errors are handled inside LoadAsync.
        try
        {
            await _write.DeleteProjectPersonnelAsync(p.Id);
            await LoadAsync();
        }
        catch (System.Exception exc)
        {
            System.Windows.MessageBox.Show("Could not remove: " + exc.Message, "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
