/*
 * Lets the user grant or revoke the project-PM role for one person on one project. When the window
 * loads it fills the person picker from ProjectMembershipSync, then reads the project's active PM
 * assignments and shows them by name. The two buttons share one routine: it posts the selected
 * profile id to an RPC, refreshes the PM list when the call succeeds, and otherwise tells a
 * permission refusal apart from other errors. The profile-id-to-name map built during the staff
 * load is what turns the user ids returned by the later PM query into readable names.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Views;

/// <summary>
/// Grant / revoke the project-PM role for a specific user on one project. Calls the
/// `grant_project_pm` / `revoke_project_pm` RPCs, which gate on "can manage this project"
/// themselves — so it only succeeds for the owner, a manager or an existing PM on this project.
/// </summary>
public partial class ManageProjectPmDialog : Window
{
    /// <summary>
    /// Combo box item that pairs a profile id with a display name; ToString returns the name, so
    /// the box shows the name wherever it renders the item as text.
    /// </summary>
    private sealed record StaffChoice(Guid ProfileId, string Name)
    {
        public override string ToString() => Name;
    }

    // The tenant's real people (owner + managers + employees), so the user never
    // has to paste a raw id. Name list mirrors ListAssignableEmployeesAsync.
    private readonly List<ProjectAssignablePerson> _staff = new();
    /// <summary>
    /// Keyed by Guid.ToString(), so a user_id from the PM query resolves to a name only if the
    /// server returns it in that same text form.
    /// </summary>
    private readonly Dictionary<string, string> _nameByProfile = new();

    private readonly SupabaseClient _supabase;
    private readonly Guid _projectId;

    public ManageProjectPmDialog(SupabaseClient supabase, Guid projectId, string projectName)
    {
        InitializeComponent();
        _supabase = supabase;
        _projectId = projectId;
        TxtTitle.Text = $"PM for \"{projectName}\"";
        // The staff load is awaited first because LoadCurrentPmAsync resolves names through
        // _nameByProfile; if the order were reversed, every current PM would show as a truncated
        // id.
        Loaded += async (_, _) => { await LoadStaffAsync(); await LoadCurrentPmAsync(); };
    }

    /// <summary>The tenant's real people in the picker.</summary>
    private async Task LoadStaffAsync()
    {
        // Any failure is only logged, which leaves the picker empty and the PM list falling back
        // to truncated ids.
        try
        {
            var sync = new ProjectMembershipSync(_supabase, TenantContext.ReadFilter);
            var people = await sync.ListAssignableEmployeesAsync();
            // The picker, the list and the map are all cleared before refilling, so a second load
            // adds no duplicates.
            CboStaff.Items.Clear();
            _staff.Clear();
            _nameByProfile.Clear();
            foreach (var p in people)
            {
                _staff.Add(p);
                _nameByProfile[p.ProfileId.ToString()] = p.Name;
                CboStaff.Items.Add(new StaffChoice(p.ProfileId, p.Name));
            }
            if (CboStaff.Items.Count > 0) CboStaff.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[ManagePm] LoadStaff: {ex.Message}");
        }
    }

    private async Task LoadCurrentPmAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // Active assignments only: the PM role on this project where revoked_at is null,
            // returning just the user_id column.
            var resp = await http.GetAsync(
                $"/rest/v1/syderio_role_assignments?project_id=eq.{_projectId}&role=eq.pm&revoked_at=is.null&select=user_id");
            if (!resp.IsSuccessStatusCode) { TxtCurrentPm.Text = "(couldn't read — you may not have permission)"; return; }
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var names = new List<string>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var uid = el.TryGetProperty("user_id", out var u) ? u.GetString() : null;
                // An id with no known name shows its first eight characters plus an ellipsis, for
                // example "3f2a9c1e…"; Math.Min keeps a shorter id from throwing.
                if (uid != null) names.Add(_nameByProfile.TryGetValue(uid, out var nm) ? nm : uid[..Math.Min(8, uid.Length)] + "…");
            }
            TxtCurrentPm.Text = names.Count == 0 ? "No PM assigned yet." : string.Join(", ", names);
        }
        catch (Exception ex)
        {
            TxtCurrentPm.Text = "(couldn't read current PMs)";
            Logger.Warn($"[ManagePm] LoadCurrentPm: {ex.Message}");
        }
    }

    /// <summary>The selected person's user id (null if none picked).</summary>
    private string? SelectedProfileId() => CboStaff.SelectedItem is StaffChoice sc ? sc.ProfileId.ToString() : null;

    private async void BtnMakePm_Click(object sender, RoutedEventArgs e) => await CallPmRpcAsync("grant_project_pm", "made PM");

    private async void BtnRemovePm_Click(object sender, RoutedEventArgs e) => await CallPmRpcAsync("revoke_project_pm", "removed as PM");

    private async Task CallPmRpcAsync(string rpc, string verb)
    {
        // Returns early with a red status message when nothing is selected, so no RPC is sent.
        var userId = SelectedProfileId();
        if (string.IsNullOrWhiteSpace(userId)) { Status("Pick a person first.", ok: false); return; }
        var picked = CboStaff.SelectedItem as StaffChoice;
        var who = picked?.Name ?? "They";
        // Both buttons are disabled for the whole call to block a second click, and the finally
        // block turns them back on even if the request throws.
        BtnMakePm.IsEnabled = false; BtnRemovePm.IsEnabled = false;
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // The RPC takes the project and the user as the named parameters p_project_id and
            // p_user_id.
            var body = JsonSerializer.Serialize(new { p_project_id = _projectId.ToString(), p_user_id = userId });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await http.PostAsync($"/rest/v1/rpc/{rpc}", content);
            if (resp.IsSuccessStatusCode)
            {
                Status($"✓ {who} {verb}.", ok: true);
                // After a grant or revoke succeeds, the PM line is reloaded so it reflects the
                // server's new state.
                await LoadCurrentPmAsync();
            }
            else
            {
                var j = await resp.Content.ReadAsStringAsync();
                // A refusal is recognised by HTTP 403, by the body text "permission" or "not
                // allowed", or by Postgres SQLSTATE 42501 (insufficient privilege); any other
                // failure shows the raw body, cut short.
                var denied = resp.StatusCode == HttpStatusCode.Forbidden || j.Contains("permission") || j.Contains("not allowed") || j.Contains("42501");
                Status("⚠ " + (denied
                    ? "You're not allowed to change the PM on this project — only the owner, a manager, or a current PM can."
                    : $"Couldn't do that: {Trunc(j)}"), ok: false);
            }
        }
        catch (Exception ex) { Status($"⚠ {ex.Message}", ok: false); }
        finally { BtnMakePm.IsEnabled = true; BtnRemovePm.IsEnabled = true; }
    }

    /// <summary>
    /// Mint text signals success and light red signals failure.
    /// </summary>
    private void Status(string msg, bool ok) { TxtStatus.Text = msg; TxtStatus.Foreground = new SolidColorBrush(ok ? Color.FromRgb(0xA7, 0xF3, 0xD0) : Color.FromRgb(0xFC, 0xA5, 0xA5)); }
    /// <summary>
    /// Keeps error text to 160 characters plus an ellipsis, so a 300-character body shows its first
    /// 160 characters followed by "…".
    /// </summary>
    private static string Trunc(string s) => s.Length <= 160 ? s : s[..160] + "…";

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
