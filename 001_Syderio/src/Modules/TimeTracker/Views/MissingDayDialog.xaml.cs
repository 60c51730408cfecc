/*
 * Prompts about a date with no logged time and offers several outcomes: log an 8-hour block for a
 * project, open that day's view, skip, or snooze. Logging writes a confirmed manual TimeBlock
 * through SyderioDatabase and records the project and its usage. It then re-reads the day's
 * non-idle blocks and hands them to TimesheetSync for CSV export. Callers read DialogResult
 * together with NavigateToDate and Snoozed to decide what to do next.
 */
using System.Windows;
using System.Windows.Controls;
using Syderio.Data;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class MissingDayDialog : Window
{
    private readonly TimesheetSync _sync;
    private readonly SyderioDatabase _db;
    /// <summary>
    /// The day being prompted for; it is only used formatted as yyyy-MM-dd, for the message, the
    /// block and the sync.
    /// </summary>
    private readonly DateTime _missingDate;
    /// <summary>
    /// Set only by the open-day-view button; DialogResult is then true, the same as after a
    /// successful log, so callers must check this flag to tell the two apart.
    /// </summary>
    public bool NavigateToDate { get; private set; }
    /// <summary>
    /// Set only by snooze; DialogResult is then false, as it is after skip or Escape.
    /// </summary>
    public bool Snoozed { get; private set; }

    public MissingDayDialog(DateTime missingDate, TimesheetSync sync, SyderioDatabase db)
    {
        InitializeComponent();
        _missingDate = missingDate;
        _sync = sync;
        _db = db;

        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { DialogResult = false; Close(); }
        };

        // Message
        TxtMessage.Text = $"You have no time logged for {missingDate:dddd, dd-MMM-yyyy}.";

        // Populate project dropdown
        var projectNames = _sync.GetAssignedProjects()
            .Select(p => p.Name)
            .OrderBy(n => n)
            .ToList();

        CmbProject.ItemsSource = projectNames;

        // Exclude non-work from "Log Full Day" — exact case-insensitive match
        var nonWork = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Leave", "Public Holiday", "Break/Private" };
        // The names arrive sorted and filtering keeps that order; the set matches whole names
        // only, so a name like "Leave Planning" stays in the list.
        var workProjects = projectNames.Where(p => !nonWork.Contains(p)).ToList();
        CmbProject.ItemsSource = workProjects;

        // With no work projects nothing is preselected, so the log button shows the "Select a
        // project." warning.
        if (workProjects.Count > 0)
            CmbProject.SelectedIndex = 0;
    }

    private void BtnQuickLog_Click(object sender, RoutedEventArgs e)
    {
        // Quick-log buttons carry their project name in Tag; a button without a string Tag does
        // nothing.
        if (sender is not Button btn || btn.Tag is not string projectName) return;
        LogFullDay(projectName);
    }

    private void BtnLogFullDay_Click(object sender, RoutedEventArgs e)
    {
        if (CmbProject.SelectedItem is not string projectName)
        {
            MessageBox.Show("Select a project.", "Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        LogFullDay(projectName);
    }

    private void LogFullDay(string projectName)
    {
        // This one string serves as the block's Date, the mutation BasisKey and the key for
        // reloading and syncing the day.
        var dateStr = _missingDate.ToString("yyyy-MM-dd");

        // 8 AM to 4 PM work day (8 hours)
        var start = DateTime.Parse($"{dateStr}T08:00:00");
        // Every logged block runs 08:00 to 16:00 on the missing date, whatever the project.
        var end = start.AddHours(8);

        // Determine description based on project type
        var desc = projectName.ToLowerInvariant() switch
        {
            "leave" => "Leave",
            "public holiday" => "Public Holiday",
            "break/private" => "Break/Private",
            _ => "Full day"
        };

        var block = new TimeBlock
        {
            Date = dateStr,
            StartTime = start,
            EndTime = end,
            ProjectName = projectName,
            Confidence = "Manual",
            IsConfirmed = true,
            Description = desc,
            Machine = Environment.MachineName
        };

        // Tags the insert with its source and with the prompted date as its basis.
        var ctx = new TimeBlockMutationContext(
            "missing_day_full_day",
            "user",
            ActorId: null, BasisType: "missing_day_prompt",
            BasisKey: dateStr);
        _db.InsertBlock(block, ctx);
        _db.EnsureProject(projectName);
        _db.IncrementProjectUsage(projectName);

        // The whole day is reloaded after the insert so the CSV sync receives every non-idle block
        // for that date, not just the new one.
        var blocks = _db.GetBlocksForDate(dateStr).Where(b => !b.IsIdle).ToList();
        _sync.SyncDayToCsv(dateStr, blocks);

        DialogResult = true;
        Close();
    }

    private void BtnOpenDayView_Click(object sender, RoutedEventArgs e)
    {
        NavigateToDate = true;
        DialogResult = true;
        Close();
    }

    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnSnooze_Click(object sender, RoutedEventArgs e)
    {
        Snoozed = true;
        DialogResult = false;
        Close();
    }
}
