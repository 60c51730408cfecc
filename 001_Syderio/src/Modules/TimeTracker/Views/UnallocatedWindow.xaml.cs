/*
 * Lists working days whose time still needs allocating to projects, and records the day the user
 * double-clicks in SelectedDate before closing. RunReport merges two sources. The first is the
 * sync service's unallocated days, filtered by employee. The second, when a local database is
 * given, is the signed-in user's own past weekdays whose blocks still need allocation, and that
 * user's days with captured project time are dropped. Managers and project managers can pick any
 * active person or "(All)", while everyone else is fixed to their own name. The report runs once
 * on construction and again on each filter change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views
{
    /// <summary>
    /// Unallocated Time Report: lists working days whose time still needs to be
    /// allocated to projects. Double-click a row to select that day.
    /// </summary>
    public partial class UnallocatedWindow : Window
    {
        /// <summary>
        /// Stays null if the window is closed any way other than double-clicking a row.
        /// </summary>
        public DateTime? SelectedDate { get; private set; }

        private readonly TimesheetSync _sync;
        private readonly Syderio.Data.SyderioDatabase? _db;
        /// <summary>
        /// Computed once and used both to fill the employee list and as the fallback self-filter in
        /// RunReport.
        /// </summary>
        private readonly bool _isManagerOrPM;

        public UnallocatedWindow(TimesheetSync sync, Syderio.Data.SyderioDatabase? db = null)
        {
            InitializeComponent();
            _sync = sync;
            _db = db;
            _isManagerOrPM = sync.IsManager || sync.IsProjectManager;

            PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Close(); };
            DpFrom.SelectedDate = DateTime.Today.AddDays(-30);
            DpTo.SelectedDate = DateTime.Today;

            if (_isManagerOrPM)
            {
                var people = new List<string> { "(All)" };
                people.AddRange(_sync.GetActivePersonFolders());
                CmbEmployee.ItemsSource = people;
                // Preselects the signed-in user when a folder name matches it ignoring case, and
                // falls back to "(All)" at index 0 otherwise.
                int me = people.FindIndex(p =>
                    p.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase));
                CmbEmployee.SelectedIndex = me >= 0 ? me : 0;
            }
            else
            {
                CmbEmployee.ItemsSource = new List<string> { _sync.UserName };
                CmbEmployee.SelectedIndex = 0;
                // Non-managers get a one-item, disabled list holding only their own name.
                CmbEmployee.IsEnabled = false;
            }

            RunReport();
        }

        private void Filter_Changed(object sender, EventArgs e) => RunReport();

        private void UnallocatedGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (UnallocatedGrid.SelectedItem is not UnallocatedDay day) return;
            SelectedDate = day.Date;
            Close();
        }

        private void RunReport()
        {
            // If either picker is cleared, the method returns and the grid keeps its previous
            // rows.
            if (!DpFrom.SelectedDate.HasValue || !DpTo.SelectedDate.HasValue) return;
            DateTime from = DpFrom.SelectedDate.Value;
            DateTime to = DpTo.SelectedDate.Value;

            var days = _sync.GetUnallocatedDays(from, to);

            // Employee filter (managers/PMs): "(All)" or a specific person.
            string empFilter = CmbEmployee.SelectedItem as string ?? "(All)";
            // A null selection is treated as "(All)", and for a non-manager that still narrows the
            // rows to their own.
            if (empFilter != "(All)")
                days = days.Where(u => u.Employee.Equals(empFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            else if (!_isManagerOrPM)
                days = days.Where(u => u.Employee.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase)).ToList();

            // A day of the signed-in user that already has captured project
            // time in the local database is not unallocated.
            if (_db != null)
                days = days.Where(u => !(u.Employee.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase)
                                         && DayHasCapturedProjectTime(u.Date))).ToList();

            // The signed-in user's own past days that still need allocation are
            // also taken straight from the local database.
            bool selfScope = empFilter == "(All)" || empFilter.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase);
            // Local rows are added only when the view covers the signed-in user, meaning "(All)"
            // or their own name.
            if (_db != null && selfScope)
            {
                // Compared by date among the signed-in user's own rows, so a day already listed is not added twice.
                var already = days.Where(u => u.Employee.Equals(_sync.UserName, StringComparison.OrdinalIgnoreCase))
                                  .Select(u => u.Date.Date).ToHashSet();
                foreach (DateTime d in GetIncompleteDaysForSelf(from, to))
                {
                    // A date the sync service already returned for this user is skipped, so it
                    // appears only once.
                    if (already.Contains(d)) continue;
                    days.Add(new UnallocatedDay
                    {
                        Employee = _sync.UserName,
                        Date = d,
                        Reason = "Unallocated time — open & assign"
                    });
                }
                // The rows added above land at the end of the list, so the list is sorted again by
                // employee, then by date.
                days = days.OrderBy(u => u.Employee).ThenBy(u => u.Date).ToList();
            }

            UnallocatedGrid.ItemsSource = days;

            int total = days.Count;
            int people = days.Select(u => u.Employee).Distinct().Count();
            // For example, five rows for two names give "5 working day(s) to finish across 2
            // employee(s)".
            TxtSummary.Text = total == 0
                ? "Nothing outstanding — every working day is logged and fully allocated. 🎉"
                : $"{total} working day(s) to finish across {people} employee(s) — double-click a day to open it.";
        }

        /// <summary>
        /// If loading the blocks throws, the day counts as having no captured time, so it stays
        /// listed.
        /// </summary>
        private bool DayHasCapturedProjectTime(DateTime day)
        {
            try
            {
                return _db != null && _db.GetBlocksForDate(day.ToString("yyyy-MM-dd"))
                    .Any(b => !b.IsIdle && TimeBlockPolicy.HasTimesheetProject(b));
            }
            catch { return false; }
        }

        // Only completed weekdays — before today. Today's blocks are still being
        // recorded, so flagging them would cause false alarms.
        private List<DateTime> GetIncompleteDaysForSelf(DateTime from, DateTime to)
        {
            var result = new List<DateTime>();
            if (_db == null) return result;
            // The range ends yesterday unless "to" is earlier. If today is Wednesday, a "to" of
            // Friday ends on Tuesday and a "to" of Monday ends on Monday.
            DateTime last = to.Date < DateTime.Today ? to.Date : DateTime.Today.AddDays(-1);
            // When "from" is after the last day, the loop does not run and the list is empty.
            for (DateTime d = from.Date; d <= last; d = d.AddDays(1))
            {
                if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) continue;
                try
                {
                    var blocks = _db.GetBlocksForDate(d.ToString("yyyy-MM-dd"));
                    if (MeetingCover.AnyNeedsUserAllocation(blocks, DateTime.Now)) result.Add(d);
                }
                catch { }
            }
            return result;
        }
    }
}
