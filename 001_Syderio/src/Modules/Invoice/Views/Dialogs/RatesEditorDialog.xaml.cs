/*
 * Loads people from a SQLite personnel database into a WPF DataGrid and lets the user edit
 * chargeout rates and total annual cost at three fixed anchor dates. When the window loads, it
 * opens the database, imports employees from the timesheet CSVs, offers to add unknown historic
 * names as archived people, and then fills the grid. A committed cell edit is captured in
 * CellEditEnding and replayed on the next dispatcher tick. There it is validated and written
 * through PersonnelService, and then the row is re-read from the database. RateRow holds every
 * grid value as display text and raises change notifications so the bound cells refresh. The
 * database connection is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syderio.Data;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.Invoice.Views.Dialogs;

/// <summary>
/// Human-editable list of all people with their chargeout rates and total annual cost
/// (TACE) at three anchor dates: Pre-2025 (2020-01-01), FY2025 (2025-03-01) and
/// FY2026 (2026-03-01). Each row is one in-place editor; type a new value and
/// press Tab/Enter to commit, the dialog runs the cost computation immediately.
/// </summary>
public partial class RatesEditorDialog : Window
{
    // Three committed anchor dates. Pre-2025 / FY2025 / FY2026.
    static readonly DateTime DatePre2025 = new DateTime(2020, 1, 1);
    /// <summary>
    /// Each anchor is formatted as yyyy-MM-dd and matched exactly against effective_from, so a
    /// value stored at any other date never shows in these columns, and an edit at one anchor never
    /// touches the other two.
    /// </summary>
    static readonly DateTime DateFy2025 = new DateTime(2025, 3, 1);
    static readonly DateTime DateFy2026 = new DateTime(2026, 3, 1);

    /// <summary>
    /// Both stay null until OnLoaded opens the database, and each handler checks them first, so
    /// events that fire after a failed open do nothing.
    /// </summary>
    private PersonnelDatabase? _db;
    private PersonnelService? _service;
    /// <summary>
    /// Bound once as ItemsSource in the constructor; ReloadRows clears and refills this same
    /// instance, so the binding never has to be reassigned.
    /// </summary>
    private readonly ObservableCollection<RateRow> _rows = new();
    /// <summary>
    /// Resolved once per dialog and passed to every write and recompute as the audit name.
    /// </summary>
    private readonly string _changedBy;

    public RatesEditorDialog()
    {
        InitializeComponent();
        _changedBy = ResolveCurrentUserName();
        PeopleGrid.ItemsSource = _rows;
        // Database work runs in OnLoaded, after InitializeComponent has created the named controls
        // it fills, such as DbPathText and GlobalHoursBox.
        Loaded += (_, _) => OnLoaded();
    }

    /// <summary>
    /// Resolve the current user's name for audit purposes. Tries (1) the app settings
    /// (FirstName + Surname), and (2) the Windows username as a fallback.
    /// </summary>
    private static string ResolveCurrentUserName()
    {
        // Any exception while reading settings falls through to the Windows name. If only
        // FirstName is set, the result is that name alone after Trim. If neither is set, combined
        // is empty and the Windows user name is used.
        try
        {
            // Preferred: app settings.
            var db = (System.Windows.Application.Current as App)?.Database;
            if (db != null)
            {
                var first = db.GetSetting("FirstName") ?? "";
                var last = db.GetSetting("Surname") ?? "";
                var combined = (first + " " + last).Trim();
                if (!string.IsNullOrEmpty(combined)) return combined;
            }
        }
        catch { /* fall through to Windows identity */ }

        // "unknown" is returned only when reading Environment.UserName itself throws.
        try { return Environment.UserName; }
        catch { return "unknown"; }
    }

    private void OnLoaded()
    {
        // The outer catch handles failures after the open, for example in PersonnelService or
        // ReloadRows: it shows the error and closes the dialog.
        try
        {
            try
            {
                _db = new PersonnelDatabase(PersonnelDatabase.ResolveDefaultPath());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Couldn't open or create the personnel database.\n\n" +
                    "Expected location:\n" + PersonnelDatabase.ResolveDefaultPath() + "\n\n" +
                    "Error: " + ex.Message + "\n\n" +
                    "This usually means the Sensitive folder doesn't exist or you don't have write access to it.",
                    "Personnel DB unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
                // Return right after Close so no later step runs with _db still null.
                Close();
                return;
            }
            _service = new PersonnelService(_db);
            DbPathText.Text = "DB: " + _db.Path;
            GlobalHoursBox.Text = _db.GlobalWorkingHoursPerYear.ToString(CultureInfo.InvariantCulture);

            // Auto-discovery 1: walk the timesheet CSVs and add anyone we don't
            // already know about. Uses EmployeeBridge.SyncFromCsv.
            TimesheetSync? sync = null;
            // sync is declared outside this try so the discovery step below can reuse it. When the
            // App exposes no TimesheetSync, both discovery steps are skipped.
            try
            {
                sync = (System.Windows.Application.Current as App)?.TimesheetSync;
                if (sync != null)
                {
                    var bridge = new EmployeeBridge(_db, sync.TimesheetsFolder);
                    bridge.SyncFromCsv();
                }
            }
            catch (Exception ex)
            {
                // A sync failure is only logged, and loading continues with whatever people
                // already exist.
                Syderio.Helpers.Logger.Warn($"RatesEditor employee sync failed: {ex.Message}");
            }

            // Auto-discovery 2: look for historic names that aren't in personnel.db yet,
            // and offer to add them as archived people so the user can populate their
            // rates afterwards.
            try
            {
                if (sync != null)
                {
                    var discovery = new HistoricPersonnelDiscovery();
                    var discovered = discovery.ScanForUnknownNames(sync, _db);
                    if (discovered.Count > 0)
                    {
                        // At most 15 names are listed. For example, 20 discoveries give 15 bullets
                        // plus "...and 5 more". A FirstSeen of DateTime.MinValue means no date is
                        // known, so the suffix is left off.
                        var summary = string.Join("\n",
                            discovered.Take(15).Select(p =>
                                $"  • {p.Name}" + (p.FirstSeen == DateTime.MinValue ? "" : $" (first seen {p.FirstSeen:MMM yyyy})")));
                        var more = discovered.Count > 15 ? $"\n  ...and {discovered.Count - 15} more" : "";
                        var msg =
                            $"Found {discovered.Count} historic employee(s) not yet in personnel.db:\n\n" +
                            summary + more +
                            "\n\nAdd them as archived people so you can populate their cost/chargeout rates?";
                        var res = MessageBox.Show(msg, "Historic personnel detected",
                            MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (res == MessageBoxResult.Yes)
                        {
                            int added = discovery.AddDiscoveredAsArchived(discovered, _db);
                            // Archived people are not active, so checking ChkShowInactive lets the
                            // ReloadRows call below include them.
                            Syderio.Helpers.Logger.Info($"Auto-discovered {added} historic personnel.");
                            // Make them visible in the grid by default.
                            ChkShowInactive.IsChecked = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"RatesEditor historic discovery failed: {ex.Message}");
            }

            // Runs whether or not the sync and discovery steps succeeded.
            ReloadRows();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the personnel database:\n\n" + ex.Message,
                            "Personnel DB error", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    // ── load ────────────────────────────────────────────────────────────

    private void ReloadRows()
    {
        if (_db == null) return;
        bool showInactive = ChkShowInactive.IsChecked == true;

        // All people are collected first, so the reader is disposed before LoadRowFromDb issues
        // its own commands on the same connection.
        var ids = new List<(int Id, string Name, string Email, bool Active)>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT id, name, email, active FROM people ORDER BY name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int id = r.GetInt32(0);
                string name = r.GetString(1);
                string email = r.GetString(2);
                // Only a stored 1 counts as active; any other value is treated as inactive and
                // hidden unless the checkbox is ticked.
                bool active = r.GetInt32(3) == 1;
                if (active || showInactive) ids.Add((id, name, email, active));
            }
        }

        // Rows are rebuilt from scratch, so any cell edit that is still open is discarded on
        // reload.
        _rows.Clear();
        foreach (var p in ids)
        {
            var row = new RateRow { PersonId = p.Id, Name = p.Name, Email = p.Email, Active = p.Active };
            LoadRowFromDb(row);
            _rows.Add(row);
        }
        StatusText.Text = $"{_rows.Count} people loaded";
    }

    private void LoadRowFromDb(RateRow row)
    {
        if (_db == null) return;
        // Exact-match lookups for the three anchor dates. We deliberately use the latest
        // history row AT EACH DATE; rows at adjacent dates are independent values.
        row.ChargeoutPre2025 = ReadChargeoutAt(row.PersonId, DatePre2025);
        row.ChargeoutFy2025 = ReadChargeoutAt(row.PersonId, DateFy2025);
        row.ChargeoutFy2026 = ReadChargeoutAt(row.PersonId, DateFy2026);

        row.TacePre2025 = ReadTaceAt(row.PersonId, DatePre2025);
        row.TaceFy2025 = ReadTaceAt(row.PersonId, DateFy2025);
        row.TaceFy2026 = ReadTaceAt(row.PersonId, DateFy2026);

        // The computed column uses today's date rather than an anchor. It formats with N2 in the
        // current culture, giving something like "R 1,234.50", or a dash when CostRate is null.
        var ratesToday = _service!.GetRatesAt(row.PersonId, DateTime.Today);
        row.ComputedCostText = ratesToday.CostRate.HasValue
            ? $"R {ratesToday.CostRate:N2}" : "—";
    }

    /// <summary>
    /// Returns an empty string when no history row exists at exactly that date. Values are
    /// formatted with at most two decimals, so 450 becomes "450" and 450.126 becomes "450.13".
    /// </summary>
    private string ReadChargeoutAt(int personId, DateTime when)
    {
        if (_db == null) return "";
        using var cmd = _db.Connection.CreateCommand();
        // Exact-date match at `when` (ignoring time); the most recent change wins.
        cmd.CommandText = @"SELECT chargeout_rate_per_hour FROM rate_history
                            WHERE person_id = $p AND effective_from = $d
                            ORDER BY changed_at DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$p", personId);
        // The date text is compared by equality with effective_from, so stored dates must use this
        // same yyyy-MM-dd form to be found.
        cmd.Parameters.AddWithValue("$d", when.ToString("yyyy-MM-dd"));
        var v = cmd.ExecuteScalar();
        // null means no matching row; DBNull means a row exists but its rate column is NULL. Both
        // show as blank.
        return v == null || v == DBNull.Value ? "" : Convert.ToDecimal(v).ToString("0.##", CultureInfo.InvariantCulture);
    }

    private string ReadTaceAt(int personId, DateTime when)
    {
        if (_db == null) return "";
        using var cmd = _db.Connection.CreateCommand();
        // Same exact-date, latest-change lookup as ReadChargeoutAt, but against salary_history.
        cmd.CommandText = @"SELECT total_annual_cost FROM salary_history
                            WHERE person_id = $p AND effective_from = $d
                            ORDER BY changed_at DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$p", personId);
        cmd.Parameters.AddWithValue("$d", when.ToString("yyyy-MM-dd"));
        var v = cmd.ExecuteScalar();
        return v == null || v == DBNull.Value ? "" : Convert.ToDecimal(v).ToString("0.##", CultureInfo.InvariantCulture);
    }

    // ── in-place editing ────────────────────────────────────────────────

    /// <summary>
    /// Commit handler. Reads the TextBox directly from the editing element so the
    /// commit doesn't depend on the order of the Binding-source update relative to
    /// CellEditEnding.
    /// </summary>
    private void PeopleGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (_service == null) return;
        // Cancelled edits (Escape) are ignored, and the row keeps its previous text.
        if (e.EditAction != DataGridEditAction.Commit) return;
        RateRow? row = e.Row?.Item as RateRow;
        if (row == null) return;

        // Grab the TextBox that's actually being edited (read-only of its current Text).
        if (e.EditingElement is not TextBox tb) return;
        // The text is trimmed here. Whitespace-only input becomes empty, and the write methods
        // treat that as "no write".
        string newText = (tb.Text ?? "").Trim();
        // The column header text is the dispatch key for both the old-value capture and
        // HandleCellCommit. A renamed header falls to the default case and saves nothing.
        string header = e.Column?.Header?.ToString() ?? "";

        // Capture the old value BEFORE we do anything else - it's still the property at this point.
        string oldText = header switch
        {
            "Pre-2025 R/h" => row.ChargeoutPre2025,
            "FY2025 R/h" => row.ChargeoutFy2025,
            "FY2026 R/h" => row.ChargeoutFy2026,
            "Pre-2025 TACE" => row.TacePre2025,
            "FY2025 TACE" => row.TaceFy2025,
            "FY2026 TACE" => row.TaceFy2026,
            _ => ""
        };

        // Defer the save to the next dispatcher tick so we don't re-enter the DataGrid
        // commit while it's still tearing down the edit.
        Dispatcher.BeginInvoke(new Action(() => HandleCellCommit(row, header, newText, oldText)));
    }

    /// <summary>
    /// The row is re-read after every attempt, including rejected, blank or unchanged input, so the
    /// cell always ends up showing the stored value. For example, typing "abc" shows a warning and
    /// the cell then reverts.
    /// </summary>
    private void HandleCellCommit(RateRow row, string header, string newText, string oldText)
    {
        try
        {
            bool didWrite = header switch
            {
                "Pre-2025 R/h" => TryWriteChargeout(row, DatePre2025, newText, oldText),
                "FY2025 R/h" => TryWriteChargeout(row, DateFy2025, newText, oldText),
                "FY2026 R/h" => TryWriteChargeout(row, DateFy2026, newText, oldText),
                "Pre-2025 TACE" => TryWriteTace(row, DatePre2025, newText, oldText),
                "FY2025 TACE" => TryWriteTace(row, DateFy2025, newText, oldText),
                "FY2026 TACE" => TryWriteTace(row, DateFy2026, newText, oldText),
                _ => false,
            };
            // Besides the computed column, this overwrites the edited cell with whatever the
            // database now holds.
            LoadRowFromDb(row);            // refresh computed column
            if (didWrite) StatusText.Text = $"Saved {row.Name} — {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Save failed for " + row.Name + ": " + ex.Message,
                            "Save error", MessageBoxButton.OK, MessageBoxImage.Error);
            LoadRowFromDb(row); // revert by re-reading
        }
    }

    private bool TryWriteChargeout(RateRow row, DateTime when, string newText, string oldText)
    {
        // Clearing a cell never deletes history; the re-read in HandleCellCommit restores the old
        // value.
        if (string.IsNullOrWhiteSpace(newText)) return false;
        // The invariant parse accepts thousands separators, and the regex rejects any comma not
        // followed by exactly three digits. "1,250" parses as 1250, while "1,25" and "1,2500" are
        // refused.
        if (!decimal.TryParse(newText, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            || Regex.IsMatch(newText, @",(?!\d{3}(?!\d))"))
        {
            MessageBox.Show("\"" + newText + "\" is not a valid number.", "Invalid input",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // No-op if value unchanged so we don't pile up duplicate history rows.
        if (decimal.TryParse(oldText, NumberStyles.Number, CultureInfo.InvariantCulture, out var cur) && cur == v) return false;
        // The comparison above is numeric, so "450.00" over "450" does not write. A blank oldText
        // fails to parse, so a first value at an anchor always writes.
        _service!.UpsertChargeout(row.PersonId, when, v, _changedBy);
        return true;
    }

    /// <summary>
    /// The validation mirrors TryWriteChargeout, so changes to the accepted number format must be
    /// made in both methods.
    /// </summary>
    private bool TryWriteTace(RateRow row, DateTime when, string newText, string oldText)
    {
        if (string.IsNullOrWhiteSpace(newText)) return false;
        if (!decimal.TryParse(newText, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            || Regex.IsMatch(newText, @",(?!\d{3}(?!\d))"))
        {
            MessageBox.Show("\"" + newText + "\" is not a valid number.", "Invalid input",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (decimal.TryParse(oldText, NumberStyles.Number, CultureInfo.InvariantCulture, out var cur) && cur == v) return false;
        _service!.UpsertSalary(row.PersonId, when, v, null, _changedBy);
        return true;
    }

    // ── top-bar actions ─────────────────────────────────────────────────

    private void BtnSaveDefault_Click(object sender, RoutedEventArgs e)
    {
        if (_db == null) return;
        // Only positive integers pass; "0", "-5" and "1800.5" are rejected.
        if (!int.TryParse(GlobalHoursBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) || h <= 0)
        {
            MessageBox.Show("Enter a positive integer for global hours per year.",
                            "Invalid input", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // This stores the value only. It neither reloads rows nor calls the recompute service, so
        // existing costs stay as they were until Recompute is run.
        _db.SetMeta("global_working_hours_per_year", h.ToString(CultureInfo.InvariantCulture));
        StatusText.Text = $"Saved global hours/year = {h}";
    }

    private void BtnRecompute_Click(object sender, RoutedEventArgs e)
    {
        if (_service == null || _db == null) return;
        // The prompt and the recompute use the value already saved in the database, not unsaved
        // text still in GlobalHoursBox.
        var ans = MessageBox.Show(
            "Recompute every salary row that doesn't have a per-row hours override, " +
            $"using the current global default of {_db.GlobalWorkingHoursPerYear} hours/year.\n\n" +
            "This will UPDATE existing rows in salary_history. Rows with a per-row override are left untouched.\n\nProceed?",
            "Recompute all rates", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ans != MessageBoxResult.Yes) return;
        try
        {
            _service.RecomputeAllCostRatesUsingGlobalDefault(_changedBy);
            // A full reload is needed because the recompute can change the cost of any person, not
            // just the visible ones.
            ReloadRows();
            StatusText.Text = "Recomputed cost rates from global default.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Recompute failed: " + ex.Message, "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowInactive_Changed(object sender, RoutedEventArgs e)
    {
        // Skips checkbox events raised before the window has loaded, including while
        // InitializeComponent applies the initial state.
        if (!IsLoaded) return;
        ReloadRows();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Dispose errors are swallowed so that base.OnClosed always runs.
        try { _db?.Dispose(); } catch { }
        base.OnClosed(e);
    }
}

/// <summary>
/// DataGrid row backing view-model. Plain string properties so the DataGrid TextBox
/// columns bind two-way without needing converters.
/// </summary>
public sealed class RateRow : INotifyPropertyChanged
{
    /// <summary>
    /// These four are set once when ReloadRows builds the row and raise no change notifications.
    /// </summary>
    public int PersonId { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Active { get; set; }

    /// <summary>
    /// An empty string means no history row at that anchor date; otherwise the field holds the
    /// invariant text read back from the database.
    /// </summary>
    private string _chargeoutPre2025 = "", _chargeoutFy2025 = "", _chargeoutFy2026 = "";
    private string _tacePre2025 = "", _taceFy2025 = "", _taceFy2026 = "";
    /// <summary>
    /// Shows a dash until LoadRowFromDb fills in today's cost rate.
    /// </summary>
    private string _computedCostText = "—";

    /// <summary>
    /// Each setter notifies only when the text actually changes, so re-reading an unchanged value
    /// after a commit causes no extra refresh.
    /// </summary>
    public string ChargeoutPre2025 { get => _chargeoutPre2025; set { if (_chargeoutPre2025 != value) { _chargeoutPre2025 = value; Raise(nameof(ChargeoutPre2025)); } } }
    public string ChargeoutFy2025 { get => _chargeoutFy2025; set { if (_chargeoutFy2025 != value) { _chargeoutFy2025 = value; Raise(nameof(ChargeoutFy2025)); } } }
    public string ChargeoutFy2026 { get => _chargeoutFy2026; set { if (_chargeoutFy2026 != value) { _chargeoutFy2026 = value; Raise(nameof(ChargeoutFy2026)); } } }
    public string TacePre2025 { get => _tacePre2025; set { if (_tacePre2025 != value) { _tacePre2025 = value; Raise(nameof(TacePre2025)); } } }
    public string TaceFy2025 { get => _taceFy2025; set { if (_taceFy2025 != value) { _taceFy2025 = value; Raise(nameof(TaceFy2025)); } } }
    public string TaceFy2026 { get => _taceFy2026; set { if (_taceFy2026 != value) { _taceFy2026 = value; Raise(nameof(TaceFy2026)); } } }
    public string ComputedCostText { get => _computedCostText; set { if (_computedCostText != value) { _computedCostText = value; Raise(nameof(ComputedCostText)); } } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
