/*
 * Edits one planner task in a modal window. The constructor fills the assignee list and calls
 * Refresh to copy the task into the controls, then starts an async stage load. That load shows a
 * six-stage picker only when stages are online and the task's project name resolves to an id. Each
 * action button passes the task id to the supplied PlannerSync and closes the dialog with
 * DialogResult true. Stage changes skip Save and are written at once through the app's stage
 * service.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Planner.Models;
using Syderio.Modules.Planner.Services;

namespace Syderio.Modules.Planner.Views;

public partial class TaskDetailDialog : Window
{
    private readonly PlannerTask _task;
    private readonly PlannerSync _sync;
    private readonly bool _stagesOnline;
    /// <summary>
    /// Fallback stage per project id, consulted only when the service reports no current stage.
    /// </summary>
    private readonly IReadOnlyDictionary<System.Guid, int> _stageMap;
    /// <summary>
    /// Stays null until LoadStage resolves the project, and while null Stage_SelectionChanged does
    /// nothing.
    /// </summary>
    private System.Guid? _stageProjectId;
    /// <summary>
    /// True while LoadStage sets the combo's selection, so that programmatic change is not saved
    /// back.
    /// </summary>
    private bool _suppressStageEvent;

    public TaskDetailDialog(PlannerTask task, IEnumerable<string> people, PlannerSync sync,
        bool stagesOnline = false, IReadOnlyDictionary<System.Guid, int> stageMap = null)
    {
        InitializeComponent();
        _task = task; _sync = sync;
        _stagesOnline = stagesOnline;
        _stageMap = stageMap ?? new Dictionary<System.Guid, int>();
        // Picking this entry makes Save pass a null assignee.
        var peopleItems = new List<string> { null };         // null = Unassigned
        peopleItems.AddRange(people);
        CmbAssignee.ItemsSource = peopleItems;
        CmbAssignee.SelectedItem = task.AssignedTo;
        Refresh();
        LoadStage();
    }

    private void Refresh()
    {
        TxtTitle.Text     = _task.Title;
        TxtStatus.Text    = _task.Status.ToString().ToUpper();
        TxtProject.Text   = _task.ProjectName ?? "-";
        // StartBy is shown and edited as the due date, and a null value leaves the picker empty,
        // which also disables the reminder box.
        DpDue.SelectedDate = _task.StartBy?.ToDateTime(TimeOnly.MinValue);
        ChkRemind.IsChecked = _task.ReminderRequested;
        UpdateRemindEnabled();
        // Clearing ItemsSource first forces the list to rebind even when Notes is the same list
        // instance.
        ItemsNotes.ItemsSource = null;
        ItemsNotes.ItemsSource = _task.Notes;
        // Done and Wait apply only to New or Waiting tasks, Restore to Completed or Deleted ones,
        // and Delete to anything not yet Deleted.
        var open = _task.Status is PlannerStatus.New or PlannerStatus.Waiting;
        BtnDone.IsEnabled    = open;
        BtnWait.IsEnabled    = open;
        BtnRestore.IsEnabled = _task.Status is PlannerStatus.Completed or PlannerStatus.Deleted;
        BtnDelete.IsEnabled  = _task.Status is not PlannerStatus.Deleted;
    }

    private void DpDue_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        => UpdateRemindEnabled();

    /// <summary>
    /// A reminder needs a due date, so clearing the date also unchecks the reminder and Save never
    /// sends one without a date.
    /// </summary>
    private void UpdateRemindEnabled()
    {
        bool hasDue = DpDue.SelectedDate.HasValue;
        ChkRemind.IsEnabled = hasDue;
        if (!hasDue) ChkRemind.IsChecked = false;
        TxtRemindHint.Visibility = hasDue ? Visibility.Collapsed : Visibility.Visible;
    }

    // Stage 1-6 for linked projects.
    private sealed record StageItem(int Number, string Label);

    /// <summary>
    /// This is async void, so failures are caught and only logged, and on any early return
    /// StagePanel is not made visible here.
    /// </summary>
    private async void LoadStage()
    {
        try
        {
            if (!_stagesOnline || string.IsNullOrWhiteSpace(_task.ProjectName)) return;
            if (App.Current is not App app) return;
            var stageSvc = app.ProjectStageService;
            var lookup   = app.ProjectNameLookup;
            if (stageSvc == null || lookup == null) return;
            var projectId = lookup.TryGetIdByName(_task.ProjectName);
            if (projectId == null) return;
            _stageProjectId = projectId;

            CmbStage.DisplayMemberPath = "Label";
            CmbStage.SelectedValuePath = "Number";
            CmbStage.ItemsSource = Enumerable.Range(1, 6)
                .Select(n => new StageItem(n, CyvenixStages.ShortName(n))).ToList();
            var state = await stageSvc.GetStateAsync(projectId.Value);
            // The service's CurrentStage wins, and the map is read only when it is null. For
            // example, null with a mapped 4 selects stage 4, while 7 or no entry leaves nothing
            // selected.
            var shown = state.CurrentStage ?? (_stageMap.TryGetValue(projectId.Value, out var mapped) ? mapped : (int?)null);
            _suppressStageEvent = true;
            if (shown is >= 1 and <= 6) CmbStage.SelectedValue = shown.Value;
            else CmbStage.SelectedIndex = -1;
            _suppressStageEvent = false;
            // A proposed stage is only reported here, not applied.
            TxtStageStatus.Text = state.ProposedStage is { } p ? $"Pending proposal: Stage {p}" : "";
            StagePanel.Visibility = Visibility.Visible;
        }
        catch (System.Exception ex)
        {
            Logger.Warn($"TaskDetail stage load failed: {ex.Message}");
        }
    }

    private async void Stage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised during LoadStage and any that arrive before a project id is known.
        if (_suppressStageEvent || _stageProjectId is not { } projectId) return;
        if (CmbStage.SelectedValue is not int stage) return;
        // The change is sent with the signed-in user's id, so it is refused unless that id parses
        // as a Guid.
        if (App.Current is not App app || app.ProjectStageService == null ||
            !System.Guid.TryParse(app.Supabase?.CurrentUser?.Id, out var userId))
        {
            TxtStageStatus.Text = "Can't change stage — not signed in.";
            return;
        }
        try
        {
            // Disabling the combo blocks a second overlapping change, and finally re-enables it
            // even after a failure.
            CmbStage.IsEnabled = false;
            TxtStageStatus.Text = "Saving…";
            var old = await app.ProjectStageService.SetStageAsync(projectId, stage, userId);
            // SetStageAsync returns the previous stage, and a transition is shown only when that
            // is known and differs, e.g. 2 and 3 gives "Changed Stage 2 → 3.".
            TxtStageStatus.Text = old is { } o && o != stage
                ? $"Changed Stage {o} → {stage}."
                : $"Stage set to {stage}.";
        }
        catch (System.Exception ex)
        {
            TxtStageStatus.Text = "Stage change failed.";
            Logger.Warn($"Stage set failed: {ex.Message}");
        }
        finally
        {
            CmbStage.IsEnabled = true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only the date part is kept, and any time of day is dropped.
        DateOnly? due = DpDue.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null;
        _sync.UpdateTaskDetails(_task.Id, TxtTitle.Text.Trim(),
            CmbAssignee.SelectedItem as string, due, ChkRemind.IsChecked == true);
        DialogResult = true;
    }
    private void Done_Click(object sender, RoutedEventArgs e)
        { _sync.UpdateStatus(_task.Id, PlannerStatus.Completed); DialogResult = true; }

    private void Wait_Click(object sender, RoutedEventArgs e)
    {
        var d = new WaitingDialog { Owner = this };
        if (d.ShowDialog() != true) return;
        // The reason note is written before the status change, and a blank reason is skipped.
        if (!string.IsNullOrWhiteSpace(d.Reason)) _sync.AddNote(_task.Id, d.Reason);
        _sync.SetWaiting(_task.Id, d.WaitDays, d.RemindViaToast);
        DialogResult = true;
    }
    private void Restore_Click(object sender, RoutedEventArgs e)
        { _sync.Restore(_task.Id); DialogResult = true; }
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Delete this task?", "Confirm",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _sync.SoftDelete(_task.Id); DialogResult = true;
    }
    private void AddNote_Click(object sender, RoutedEventArgs e)
    {
        var text = TxtNewNote.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        _sync.AddNote(_task.Id, text);
        TxtNewNote.Clear();
        // Adding a note closes the dialog instead of refreshing the notes list.
        DialogResult = true;
    }
}
