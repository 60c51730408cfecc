/*
 * Lists the tenant's active role assignments, with non-PM grants one per row and PM grants
 * collapsed into one row per project, and lets the user assign, revoke and manage them.
 * ReloadAsync queries RoleAssignment rows for the current tenant whose revoked_at is null. Before
 * building rows it fills the user email and name maps from the profiles endpoint, so each row can
 * show a readable name. After a change made here or through the assign or manage-PM dialogs, the
 * tab reloads and then invokes the refresh callback passed in by its owner. The rates and
 * disaster-recovery buttons only open their dialogs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Invoice.Views.Dialogs;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views.Tabs;

/// <summary>A single non-PM role assignment plus the display fields the grid binds to.</summary>
public class RoleRow
{
    /// <summary>
    /// The null-forgiving default is replaced in ReloadAsync; revoke changes this object and sends
    /// it back as the update.
    /// </summary>
    public RoleAssignment Source { get; set; } = null!;
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RoleText { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public DateTime GrantedAt { get; set; }
}

/// <summary>One collapsed row per project that has PM grants. The assignments list
/// feeds the "Manage PMs" dialog.</summary>
public class PmGroupRow
{
    public Guid   ProjectId        { get; set; }
    public string ProjectName      { get; set; } = "";
    public string PmsText          { get; set; } = "";           // pre-joined display string
    /// <summary>
    /// Counts distinct user ids, while PmsText removes duplicate names ignoring case, so the two
    /// can differ when two users share a name.
    /// </summary>
    public int    PmCount          { get; set; }
    /// <summary>
    /// For example, PmCount 3 gives "  (3 PMs)", and 1 or 0 gives an empty string.
    /// </summary>
    public string CountBadge       => PmCount > 1 ? $"  ({PmCount} PMs)" : "";
    public DateTime EarliestGranted { get; set; }
    /// <summary>
    /// Every active PM assignment for the project, including repeats for one user; this list is
    /// handed to the manage dialog.
    /// </summary>
    public List<RoleAssignment> Sources { get; set; } = new();
}

public partial class PermissionsTab : UserControl
{
    /// <summary>
    /// Read on every access, so each query uses whatever tenant TenantContext holds at call time.
    /// </summary>
    private static Guid TenantFilter => TenantContext.ReadFilter;

    private readonly SupabaseClient _supabase;
    private readonly ProjectNameLookup _projectLookup;
    private readonly Action _refreshAllPermissions;

    private readonly ObservableCollection<RoleRow> _roles = new();
    private readonly ObservableCollection<PmGroupRow> _pmGroups = new();
    /// <summary>
    /// Filled by EnsureEmailMapAsync and only added to or overwritten, never cleared, so entries
    /// from earlier reloads persist.
    /// </summary>
    private Dictionary<Guid, string> _userEmailById = new();
    private Dictionary<Guid, string> _userNameById = new();

    public PermissionsTab(SupabaseClient supabase, ProjectNameLookup projectLookup, Action refreshAllPermissions)
    {
        InitializeComponent();
        _supabase = supabase;
        _projectLookup = projectLookup;
        _refreshAllPermissions = refreshAllPermissions;
        RolesGrid.ItemsSource = _roles;
        PmGrid.ItemsSource = _pmGroups;
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        try
        {
            var resp = await _supabase.Client.From<RoleAssignment>()
                .Filter("tenant_id", Supabase.Postgrest.Constants.Operator.Equals, TenantFilter.ToString())
                .Filter("revoked_at", Supabase.Postgrest.Constants.Operator.Is, "null")
                .Get();

            // The maps must be filled before rows are built, because each row's Email and
            // DisplayName are resolved from them.
            await EnsureEmailMapAsync(resp.Models.Select(r => r.UserId).Distinct().ToList());

            _roles.Clear();
            _pmGroups.Clear();
            var allPms = new List<RoleRow>();

            foreach (var ra in resp.Models)
            {
                // Unknown users fall back to the first 8 characters of their Guid text.
                // DisplayName prefers a non-blank profile name, then the email, then that prefix.
                var row = new RoleRow
                {
                    Source = ra,
                    Email = _userEmailById.TryGetValue(ra.UserId, out var e) ? e : ra.UserId.ToString().Substring(0, 8),
                    DisplayName = _userNameById.TryGetValue(ra.UserId, out var n) && !string.IsNullOrWhiteSpace(n)
                                    ? n
                                    : (_userEmailById.TryGetValue(ra.UserId, out var em) ? em : ra.UserId.ToString().Substring(0, 8)),
                    RoleText = ra.Role.ToString(),
                    ProjectName = ra.ProjectId is null ? "—" : _projectLookup.GetName(ra.ProjectId.Value),
                    GrantedAt = ra.GrantedAt,
                };
                // PM assignments are held back for grouping. PM rows with no ProjectId are dropped
                // when grouping and appear in neither grid.
                if (ra.Role == AppRole.Pm)
                    allPms.Add(row);
                else
                    _roles.Add(row);
            }

            // Collapse PM rows per project into one entry each, listing all PM names joined by comma.
            var pmGroups = allPms
                .Where(r => r.Source.ProjectId != null)
                .GroupBy(r => r.Source.ProjectId!.Value)
                .Select(g => new PmGroupRow
                {
                    ProjectId      = g.Key,
                    ProjectName    = _projectLookup.GetName(g.Key),
                    PmsText        = string.Join(", ", g.Select(r => r.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase)
                                                       .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)),
                    PmCount        = g.Select(r => r.Source.UserId).Distinct().Count(),
                    EarliestGranted = g.Min(r => r.GrantedAt),
                    Sources        = g.Select(r => r.Source).ToList(),
                })
                .OrderBy(g => g.ProjectName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Groups are ordered by project name ignoring case. Within a group, PmsText lists
            // distinct display names alphabetically, and EarliestGranted is the oldest grant.
            foreach (var g in pmGroups)
                _pmGroups.Add(g);
        }
        catch (Exception ex)
        {
            Logger.Warn($"PermissionsTab reload failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads every profile of the current tenant, not only the given ids. For each profile it
    /// merges the id, the email and the first non-blank of display_name, name and full_name into
    /// the two maps. Exceptions are logged and stop further merging.
    /// </summary>
    private async Task EnsureEmailMapAsync(List<Guid> userIds)
    {
        // No assignments means there is nothing to resolve, so no request is made.
        if (userIds.Count == 0) return;
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Try the common name columns first; fall back if the column doesn't exist.
            var url = $"/rest/v1/profiles?tenant_id=eq.{TenantFilter}&select=id,email,display_name,name,full_name";
            var resp = await http.GetAsync(url);
            // A non-success reply to the wide select is retried with only id and email; if that
            // also fails, the maps stay unchanged.
            if (!resp.IsSuccessStatusCode)
            {
                url = $"/rest/v1/profiles?tenant_id=eq.{TenantFilter}&select=id,email";
                resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return;
            }
            var json = await resp.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(json).RootElement;
            foreach (var row in doc.EnumerateArray())
            {
                // Rows whose id does not parse as a Guid are skipped.
                if (!Guid.TryParse(row.GetProperty("id").GetString(), out var id)) continue;
                // A missing email is stored as an empty string, which the row builders then show
                // instead of the Guid prefix.
                _userEmailById[id] = row.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "";
                string? nameVal = null;
                if (row.TryGetProperty("display_name", out var dn) && dn.ValueKind == JsonValueKind.String)
                    nameVal = dn.GetString();
                if (string.IsNullOrWhiteSpace(nameVal) && row.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                    nameVal = n.GetString();
                if (string.IsNullOrWhiteSpace(nameVal) && row.TryGetProperty("full_name", out var fn) && fn.ValueKind == JsonValueKind.String)
                    nameVal = fn.GetString();
                // A name is stored only when it is non-blank, so an earlier non-blank name for the
                // same id is kept.
                if (!string.IsNullOrWhiteSpace(nameVal))
                    _userNameById[id] = nameVal!;
            }
        }
        catch (Exception ex) { Logger.Warn($"EnsureEmailMap: {ex.Message}"); }
    }

    private async void BtnAssignRole_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new RoleAssignmentDialog(_supabase) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            await ReloadAsync();
            // The callback runs only after the reload finishes, and it is skipped when null.
            _refreshAllPermissions?.Invoke();
        }
    }

    private async void BtnRevoke_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not RoleRow row) return;
        var confirm = MessageBox.Show($"Revoke {row.RoleText} access for {row.Email}?",
            "Revoke", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Revoking updates revoked_at rather than deleting the row; the reload's
            // revoked_at-is-null filter then leaves the assignment out of both grids.
            row.Source.RevokedAt = DateTime.UtcNow;
            await _supabase.Client.From<RoleAssignment>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, row.Source.Id.ToString())
                .Update(row.Source);
            await ReloadAsync();
            _refreshAllPermissions?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Revoke failed: " + ex.Message);
        }
    }

    private void BtnEditRates_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new RatesEditorDialog { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    private void BtnDisasterRecovery_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new DisasterRecoveryDialog { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    /// <summary>
    /// The dialog rows are built from the group's Sources using the same name fallback as
    /// ReloadAsync, but Email is empty rather than a Guid prefix for unknown users.
    /// </summary>
    private async void BtnManagePms_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not PmGroupRow group) return;

        var rows = group.Sources
            .Select(src => new ManagePmRow
            {
                Source      = src,
                DisplayName = _userNameById.TryGetValue(src.UserId, out var n) && !string.IsNullOrWhiteSpace(n)
                               ? n
                               : (_userEmailById.TryGetValue(src.UserId, out var em) ? em : src.UserId.ToString().Substring(0, 8)),
                Email       = _userEmailById.TryGetValue(src.UserId, out var email) ? email : "",
            })
            .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var dlg = new ManagePmDialog(_supabase, group.ProjectName, rows) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
        // Reload and refresh run whatever the dialog result, so changes made inside it show up
        // even when it closes without confirming.
        await ReloadAsync();
        _refreshAllPermissions?.Invoke();
    }
}
