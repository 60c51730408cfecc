/*
 * Shows one calendar month of site visits with a km total, plus a count of closed periods, loading
 * both lists from DiaryReadService in parallel. _month holds the first day of the displayed month;
 * the previous, next and this-month handlers change it and then call LoadAsync. LoadAsync resets
 * every panel, then shows the grid or the empty state, the footer and the locked pill, or an error
 * line. Moving past the current month is blocked both by disabling the next button and by a guard
 * in its handler. Back swaps the hosting ContentControl's content for a site list built from the
 * same services.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Diary.Services;
using Syderio.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Logsheet (visit-level registers): one month of site visits with their
/// trip km.
///
/// Trip-km is optional; rows without it are counted in the footer as
/// "missing odometer reading" so admin can chase them.
/// </summary>
public partial class LogsheetView : UserControl
{
    private readonly DiaryReadService _read;
    /// <summary>
    /// _write and _supabase are not used for loading here; they are only handed on to SiteListView
    /// when going back.
    /// </summary>
    private readonly DiaryWriteService _write;
    private readonly SupabaseClient _supabase;
    /// <summary>
    /// Always the first of a month, so AddMonths and the comparisons with the current month start
    /// stay aligned.
    /// </summary>
    private DateTime _month;

    public LogsheetView(DiaryReadService read, DiaryWriteService write, SupabaseClient supabase)
    {
        InitializeComponent();
        _read = read;
        _write = write;
        _supabase = supabase;
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // WPF can raise Loaded more than once, for example when the view is re-added to the tree,
        // and each time reloads.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        TxtMonth.Text = _month.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-ZA"));
        // Next is disabled once the view reaches the current month; viewing last month keeps it
        // enabled.
        BtnNextMonth.IsEnabled = _month < new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Every panel is collapsed first so nothing from the previous month survives a failed or
        // empty load.
        Grid.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;
        LockedPill.Visibility = Visibility.Collapsed;
        FooterText.Text = "Loading…";

        try
        {
            var rowsTask = _read.ListVisitsForMonthAsync(_month.Year, _month.Month);
            var closedTask = _read.ListClosedPeriodsForMonthAsync(_month.Year, _month.Month);
            // Both requests start before the await and run together; if either throws, WhenAll
            // rethrows into the catch below.
            await Task.WhenAll(rowsTask, closedTask);

            // Both tasks are complete here, so Result returns without blocking.
            var rows = rowsTask.Result;
            var closedPeriods = closedTask.Result;

            if (rows.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                FooterText.Text = "";
            }
            else
            {
                Grid.ItemsSource = rows;
                Grid.Visibility = Visibility.Visible;
                // Missing readings add 0; trips of 12.5, none and 30 give "42.5 km total" and one
                // visit missing a reading, and "0.#" prints 42.0 as "42".
                double totalKm = rows.Sum(r => r.TripKm ?? 0);
                int missingKm = rows.Count(r => !r.TripKm.HasValue);
                FooterText.Text = missingKm > 0
                    ? $"{rows.Count} visit(s) · {totalKm:0.#} km total · {missingKm} visit(s) missing odometer reading"
                    : $"{rows.Count} visit(s) · {totalKm:0.#} km total";
            }

            // Checked independently of the visits, so the pill can appear above an empty month.
            if (closedPeriods.Count > 0)
            {
                LockedPill.Visibility = Visibility.Visible;
                LockedText.Text = $"{closedPeriods.Count} period(s) closed";
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"LogsheetView.LoadAsync failed: {ex.Message}");
            // The grid stays collapsed, so rows from an earlier month are not shown beside the
            // error.
            ErrorText.Text = $"Could not load logsheet: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
            FooterText.Text = "";
        }
    }

    private async void BtnPrevMonth_Click(object sender, RoutedEventArgs e)
    {
        _month = _month.AddMonths(-1);
        await LoadAsync();
    }

    private async void BtnNextMonth_Click(object sender, RoutedEventArgs e)
    {
        var currentMonthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The button may be disabled already, but this guard also keeps _month from passing the
        // current month.
        if (_month >= currentMonthStart) return;
        _month = _month.AddMonths(1);
        await LoadAsync();
    }

    private async void BtnThisMonth_Click(object sender, RoutedEventArgs e)
    {
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        await LoadAsync();
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
        // Navigation works only when the direct parent is a ContentControl; otherwise the click
        // does nothing.
        if (Parent is ContentControl cc)
        {
            cc.Content = new SiteListView(_read, _write, _supabase);
        }
    }
}
