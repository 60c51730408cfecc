/*
 * Shows a staff roster from SensitivePersonnelService, narrowed in memory by an active, inactive
 * or all filter and a text search, with dialogs for viewing and adding people. LoadAsync fetches
 * the full list into _allStaff on window load, on refresh and after a successful add. ApplyFilter
 * rebuilds the grid rows from that cached list without calling the service, so filter and search
 * changes only see data from the last load. The Add button is hidden unless the running App
 * reports owner, permission-management or sensitive access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syderio.Modules.Personnel.Models;
using Syderio.Modules.Personnel.Services;
using Syderio.Modules.Personnel.Views.Dialogs;
using Syderio.Services;

namespace Syderio.Modules.Personnel.Views;

/// <summary>
/// Staff roster with filter and search; double-clicking a person opens the detail dialog.
/// </summary>
public partial class PersonnelWindow : Window
{
    private readonly SensitivePersonnelService _service;
    private readonly SupabaseClient _supabase;
    private readonly string _currentUser;

    private List<StaffMember> _allStaff = [];
    /// <summary>
    /// SetFilter sets this; ApplyFilter compares it exactly against "active" and "inactive", so
    /// "all" or any other value shows everyone.
    /// </summary>
    private string _filter = "active"; // active | all | inactive

    public PersonnelWindow(SupabaseClient supabase, string currentUserDisplayName)
    {
        InitializeComponent();
        _supabase = supabase;
        _service = new SensitivePersonnelService(supabase);
        // A null display name becomes empty, so the dialogs always receive a non-null string.
        _currentUser = currentUserDisplayName ?? "";

        // Adding staff needs owner, permission-management or sensitive access.
        if ((Application.Current as App)?.IsTenantOwner != true &&
            (Application.Current as App)?.CanManagePermissions != true &&
            (Application.Current as App)?.CanAccessSensitive != true)
        {
            BtnAddPersonnel.Visibility = Visibility.Collapsed;
        }

        // Loading waits for Loaded so the status, grid and loading controls exist; LoadAsync
        // catches its own errors.
        Loaded += async (_, _) => await LoadAsync();
    }

    // ── Data ─────────────────────────────────────────────────────────────

    private async System.Threading.Tasks.Task LoadAsync()
    {
        TxtLoading.Visibility = Visibility.Visible;
        TxtEmpty.Visibility = Visibility.Collapsed;
        SetStatus("Loading roster…");

        try
        {
            // If the fetch throws, _allStaff and the grid keep the previous roster and only the
            // status shows the error.
            _allStaff = await _service.ListStaffAsync();
            ApplyFilter();
            SetStatus($"Loaded {_allStaff.Count} staff member(s).");
        }
        catch (Exception ex)
        {
            SetStatus("Could not load staff: " + ex.Message);
        }
        finally
        {
            // Hides the loading text whether the fetch succeeded or failed.
            TxtLoading.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Roster row, flattened for the grid bindings.</summary>
    public sealed record RosterRow(StaffMember Staff)
    {
        /// <summary>
        /// Each property reads through to the wrapped StaffMember; Staff itself is kept so a
        /// double-click can hand the original record to the detail dialog.
        /// </summary>
        public Guid Id => Staff.Id;
        public string? Name => Staff.Name;
        public string? JobTitle => Staff.JobTitle;
        public string? Department => Staff.Department;
        public string? Email => Staff.Email;
        public bool Active => Staff.Active;
        public string StatusText => Staff.Active ? "Active" : "Inactive";
    }

    private void ApplyFilter()
    {
        IEnumerable<StaffMember> shown = _allStaff;
        if (_filter == "active") shown = shown.Where(s => s.Active);
        if (_filter == "inactive") shown = shown.Where(s => !s.Active);

        // Optional search box (client-side).
        var needle = TxtSearch.Text?.Trim();
        // A search of only spaces trims to empty and applies no text filter.
        if (!string.IsNullOrEmpty(needle))
        {
            // A person matches if any of the four fields contains the text, ignoring case, with
            // null fields treated as empty; "ops" matches a department of "Operations".
            shown = shown.Where(s =>
                (s.Name ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                (s.JobTitle ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                (s.Department ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                (s.Email ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        var rows = shown.Select(s => new RosterRow(s)).ToList();
        GridStaff.ItemsSource = rows;
        // The empty message shows whenever the filter and search together leave no rows.
        TxtEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetFilter(string filter, Button activeButton)
    {
        _filter = filter;

        // Mark the active pill through its Tag; clear siblings.
        BtnFilterAll.Tag = null;
        BtnFilterActive.Tag = null;
        BtnFilterInactive.Tag = null;
        // The other two filter buttons are cleared first so only the clicked one carries the
        // "active" Tag.
        activeButton.Tag = "active";

        ApplyFilter();
    }

    // ── Events ───────────────────────────────────────────────────────────

    private void BtnFilterAll_Click(object sender, RoutedEventArgs e) => SetFilter("all", BtnFilterAll);
    private void BtnFilterActive_Click(object sender, RoutedEventArgs e) => SetFilter("active", BtnFilterActive);
    private void BtnFilterInactive_Click(object sender, RoutedEventArgs e) => SetFilter("inactive", BtnFilterInactive);

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire before the window has loaded; LoadAsync applies the filter itself
        // once data arrives.
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) =>
        await LoadAsync();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Double-click a row to open that person's detail dialog.</summary>
    private void GridStaff_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks that leave no row selected are ignored.
        if (GridStaff.SelectedItem is not RosterRow row) return;

        var detail = new PersonnelDetailDialog(_supabase, row.Staff, _currentUser)
        {
            Owner = this
        };
        // The roster is not reloaded after this dialog closes, so edits made there appear only
        // after a refresh.
        detail.ShowDialog();
    }

    private async void BtnAddPersonnel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddPersonnelDialog(_service, false, _currentUser) { Owner = this };
        // Only a true result reloads the roster; a cancelled dialog leaves it untouched.
        if (dialog.ShowDialog() == true)
        {
            // This message is briefly replaced by LoadAsync's own loading and loaded texts.
            SetStatus("Added " + (dialog.Created?.Name ?? "new staff member") + ". Refreshing…");
            await LoadAsync();
        }
    }

    private void SetStatus(string message) => TxtStatus.Text = message;
}
