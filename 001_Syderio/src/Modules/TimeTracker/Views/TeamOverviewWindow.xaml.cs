using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// The team's hours for one month, one row per person: the days with time logged, the hours
/// (double-booked lane time counted once) and the additional hours. Team rows come from the
/// cloud; without it, or for someone who may not see the team, only the user's own CSV rows.
/// </summary>
public partial class TeamOverviewWindow : Window
{
    private readonly TimesheetSync _sync;
    private readonly DateTime _from;
    private readonly DateTime _to;
    private readonly TimesheetCloudReader? _cloudReader;

    public TeamOverviewWindow(TimesheetSync sync, DateTime month, TimesheetCloudReader? cloudReader)
    {
        InitializeComponent();
        _sync = sync;
        _cloudReader = cloudReader;
        _from = new DateTime(month.Year, month.Month, 1);
        _to = _from.AddMonths(1).AddDays(-1);
        TxtTitle.Text = "Team overview, " + _from.ToString("MMMM yyyy");
        Loaded += async (_, _) => await LoadAsync();
    }

    internal sealed record TeamRow(string Employee, int Days, double Hours, double AdditionalHours);

    private async System.Threading.Tasks.Task LoadAsync()
    {
        TxtStatus.Text = "Loading…";
        try
        {
            List<TimesheetEntry>? entries = null;
            bool team = _sync.CanViewAllStaffHours;
            if (team && _cloudReader is not null)
                entries = await _cloudReader.GetTimeEntriesAsync(_from, _to).ConfigureAwait(true);
            string source = entries is null ? "this PC's own timesheet" : "the cloud";
            entries ??= _sync.GetTimeEntries(_sync.UserName, _from, _to);
            if (!team)
                entries = entries.Where(e => e.Employee.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase)).ToList();

            var rows = Rows(entries);
            TeamGrid.ItemsSource = rows;
            TxtStatus.Text = $"{rows.Count} people, {rows.Sum(r => r.Hours):F1}h in total, from {source}.";
        }
        catch (Exception ex)
        {
            Logger.Warn("[TeamOverview] " + ex.Message);
            TxtStatus.Text = "The team overview could not be loaded: " + ex.Message;
        }
    }

    internal static List<TeamRow> Rows(IEnumerable<TimesheetEntry> entries)
    {
        var list = entries.ToList();
        var payable = LaneHours.PerPerson(list);
        return list.GroupBy(e => e.Employee ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => new TeamRow(g.Key,
                g.Select(e => e.Date.Date).Distinct().Count(),
                Math.Round(payable[g.Key].PayableHours, 2),
                Math.Round(ReportHours.Split(g).Additional, 2)))
            .OrderBy(r => r.Employee, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
