using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.Invoice.Models;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views.Dialogs
{
    public partial class RoleAssignmentDialog : Window
    {
        private readonly SupabaseClient _supabase;

        // v4.0.39: filter to the logged-in user's tenant so dropdowns
        // don't surface deactivated families. Super-admin impersonation
        // can be layered on top via TenantContext.
        private static Guid TenantFilter => TenantContext.ReadFilter;

        // Projects source from Supabase: the
        // SupabaseProject table is the single source of truth and
        // supports duplicate names. Active status still comes from the
        // local ProjectsService — that's the only place the user can
        // currently archive a project.
        private List<PrjItem> _allProjects = new();

        // v4.0.38 user-picker source — cached after first load so we
        // can map UserCombo's SelectedItem back to a Guid without
        // refetching from Supabase later.
        private List<ProfileItem> _allProfiles = new();

        public RoleAssignmentDialog(SupabaseClient supabase)
        {
            InitializeComponent();
            _supabase = supabase;
            // Profiles load before projects; a failure in either is only logged, leaving that
            // picker empty rather than closing the dialog.
            Loaded += async (_, _) =>
            {
                await LoadProfilesAsync();
                await LoadProjectsAsync();
            };
        }

        private void Role_Changed(object sender, RoutedEventArgs e)
        {
            // Checked fires during InitializeComponent for the RbStaff default before ProjectPanel
            // is assigned, so the null check avoids a crash at construction.
            if (ProjectPanel == null) return;
            ProjectPanel.Visibility = RbPm.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task LoadProjectsAsync()
        {
            try
            {
                // Source project list from Supabase. Duplicate
                // names from Harvest now surface as separate rows
                // instead of being dropped by an unhandled
                // ToDictionary collision. PM picker filters out any
                // residual non-project timesheet categories (USE A/S
                // etc.) that might still live in the SupabaseProject
                // table from before the server-side sanitize ran.
                var resp = await _supabase.Client.From<SupabaseProject>()
                    .Filter("tenant_id", Supabase.Postgrest.Constants.Operator.Equals, TenantFilter.ToString())
                    .Get();

                // Active flag stays sourced from the local archive list.
                var localSync = (System.Windows.Application.Current as App)?.TimesheetSync;
                // Names are grouped case-insensitively and the first entry's Active flag wins, so
                // two local projects differing only in case cannot make ToDictionary throw.
                var csvActive = localSync != null
                    ? localSync.GetAllProjectsIncludingInactive()
                        .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First().Active, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                // A project whose name has no local entry is treated as archived, so it appears
                // under Archived or All but never under Active.
                _allProjects = resp.Models
                    .Where(m => !TimeBlockPolicy.IsNonProjectTimesheetName(m.Name))
                    .Select(p => new PrjItem
                    {
                        Id = p.Id,
                        Name = p.Name,
                        Active = csvActive.TryGetValue(p.Name, out var a) && a,
                    })
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The callback recounts across all of _allProjects, not just the filtered view, so
                // selections hidden by the Active/Archived filter or the search box still count
                // and are still granted.
                foreach (var p in _allProjects)
                    p.CountChanged = () => UpdateCountLabel();
                ApplyPrjFilter();
                UpdateCountLabel();
            }
            catch (Exception ex)
            {
                Logger.Warn("Project load failed: " + ex.Message);
            }
        }

        private void PrjFilter_Changed(object sender, RoutedEventArgs e)
        {
            // Filter and search events can fire during initialization, before the project list
            // exists; the Loaded handler applies the filter once loading finishes.
            if (!IsLoaded) return;
            ApplyPrjFilter();
        }

        private void PrjSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            ApplyPrjFilter();
        }

        private void ApplyPrjFilter()
        {
            var mode   = PrjActive.IsChecked == true ? "Active"
                       : PrjArchived.IsChecked == true ? "Archived"
                       : "All";
            var search = (PrjSearchBox?.Text ?? "").Trim().ToLowerInvariant();

            IEnumerable<PrjItem> items = _allProjects;
            if (mode == "Active")   items = items.Where(p => p.Active);
            if (mode == "Archived") items = items.Where(p => !p.Active);
            if (!string.IsNullOrEmpty(search))
                items = items.Where(p => p.Name.ToLowerInvariant().Contains(search));
            // A fresh list is bound on every filter change, but the PrjItem instances are shared,
            // so IsSelected survives switching filters or editing the search text.
            ProjectsListBox.ItemsSource = items.ToList();
        }

        private void UpdateCountLabel()
        {
            if (PrjSelectedCountLabel == null) return;
            var n = _allProjects.Count(p => p.IsSelected);
            PrjSelectedCountLabel.Text = n == 0 ? "(no projects selected)" : $"{n} project(s) selected";
        }

        private async void BtnGrant_Click(object sender, RoutedEventArgs e)
        {
            ErrorBanner.Visibility = Visibility.Collapsed;

            // v4.0.38: resolve target profile. Prefer the dropdown
            // SelectedItem; fall back to exact case-insensitive match
            // on whatever was typed (covers IsEditable selection
            // flows where the user types the name instead of
            // clicking the list).
            ProfileItem? chosen = UserCombo.SelectedItem as ProfileItem;
            // With an editable ComboBox, SelectedItem stays null when the user only types; the
            // typed text is then matched exactly, ignoring case, against Name only, so an email
            // typed here does not match.
            if (chosen == null)
            {
                var typed = (UserCombo.Text ?? "").Trim();
                // If two profiles share a name, the first in sorted order is chosen.
                if (!string.IsNullOrEmpty(typed))
                    chosen = _allProfiles.FirstOrDefault(p =>
                        string.Equals(p.Name, typed, StringComparison.OrdinalIgnoreCase));
            }
            if (chosen == null)
            {
                ShowError("Person not found. They must sign into Syderio at least once first.");
                return;
            }

            var role = RbAdmin.IsChecked == true ? AppRole.Admin
                     : RbFinance.IsChecked == true ? AppRole.Finance
                     : RbPm.IsChecked == true ? AppRole.Pm
                     : AppRole.Staff;

            // Pick the project list for PM. Multi-select is now the
            // default for the multi-grant flow.
            List<PrjItem> selectedProjects = new();
            if (role == AppRole.Pm)
            {
                selectedProjects = _allProjects.Where(p => p.IsSelected).ToList();
                // PM grants are per project, so the PM role is rejected before any network call
                // when nothing is selected.
                if (selectedProjects.Count == 0)
                {
                    ShowError("Pick at least one project for the PM role.");
                    return;
                }
            }

            try
            {
                // An unparseable or missing current user id records GrantedBy as null rather than
                // failing the grant.
                var grantedBy = Guid.TryParse(_supabase.CurrentUser?.Id, out var b) ? b : (Guid?)null;

                if (role == AppRole.Pm)
                {
                    // Insert one role_assignment per picked project
                    // Each row has its own UUID so the
                    // UNIQUE constraint blocks exact-duplicate grants.
                    int succeeded = 0, failed = 0;
                    // Projects are inserted one at a time and each failure is caught separately,
                    // so one rejected row, such as a duplicate grant, does not stop the rest.
                    foreach (var prj in selectedProjects)
                    {
                        try
                        {
                            var assignment = new RoleAssignment
                            {
                                Id         = Guid.NewGuid(),
                                TenantId   = TenantContext.Require(),
                                UserId     = chosen.Id,
                                RoleString = "pm",
                                ProjectId  = prj.Id,
                                GrantedBy  = grantedBy,
                                GrantedAt  = DateTime.UtcNow,
                                RevokedAt  = null,
                            };
                            await _supabase.Client.From<RoleAssignment>().Insert(assignment);
                            succeeded++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            Logger.Warn($"Grant PM '{prj.Name}' failed: {ex.Message}");
                        }
                    }
                    // Only a total failure keeps the dialog open; a partial result reports counts
                    // and still closes with DialogResult true, so the successful rows stay in
                    // place.
                    if (failed > 0 && succeeded == 0)
                    {
                        ShowError($"All {failed} grant(s) failed — see syderio.log.");
                        return;
                    }
                    if (failed > 0)
                        MessageBox.Show($"Granted PM access to {succeeded} project(s); {failed} failed (see syderio.log).",
                            "Partial success", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // Non-PM roles produce a single tenant-wide row with ProjectId null; any
                    // exception reaches the outer catch and leaves the dialog open showing the
                    // message.
                    var assignment = new RoleAssignment
                    {
                        Id         = Guid.NewGuid(),
                        TenantId  = TenantContext.Require(),
                        UserId     = chosen.Id,
                        Role       = role,
                        ProjectId  = null,
                        GrantedBy  = grantedBy,
                        GrantedAt  = DateTime.UtcNow,
                        RevokedAt  = null,
                    };
                    await _supabase.Client.From<RoleAssignment>().Insert(assignment);
                }
                // Reached only after every attempted insert succeeded or at least one PM grant
                // went through.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError("Grant failed: " + ex.Message);
            }
        }

        private async Task LoadProfilesAsync()
        {
            try
            {
                using var http = _supabase.CreateAuthenticatedHttp();
                // v4.0.38 schema fix: profiles is the canonical roster
                // with display_name. Fall back through name → full_name
                // → email so nothing silently disappears from the
                // picker (the v4.0.32 "missing a few people" bug).
                var colsAll = "id,email,display_name,name,full_name";
                var resp = await http.GetAsync($"/rest/v1/profiles?tenant_id=eq.{TenantFilter}&select={colsAll}");
                // If the full column list is refused, a second request asks only for id and email,
                // so every person is still listed with the email as the name.
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"profiles list HTTP {(int)resp.StatusCode} — falling back to id+email only");
                    resp = await http.GetAsync($"/rest/v1/profiles?tenant_id=eq.{TenantFilter}&select=id,email");
                    // When both requests fail the picker stays empty, and every grant then stops
                    // at "Person not found".
                    if (!resp.IsSuccessStatusCode) return;
                }
                var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var workingList = new List<ProfileItem>();
                foreach (var p in doc.RootElement.EnumerateArray())
                {
                    // Rows with a missing or non-GUID id are skipped, since a grant needs a valid
                    // user id.
                    if (!p.TryGetProperty("id", out var idEl)) continue;
                    if (!Guid.TryParse(idEl.GetString(), out var uid)) continue;
                    var email = p.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "";
                    string? name = null;
                    // The name is taken from the first non-blank string among display_name, name
                    // and full_name, then email; a non-string JSON value is passed over instead of
                    // throwing.
                    if (p.TryGetProperty("display_name", out var dn) && dn.ValueKind == JsonValueKind.String)
                        name = dn.GetString();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        if (p.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String)
                            name = nm.GetString();
                    }
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        if (p.TryGetProperty("full_name", out var fn) && fn.ValueKind == JsonValueKind.String)
                            name = fn.GetString();
                    }
                    if (string.IsNullOrWhiteSpace(name)) name = email;  // last-resort
                    // Name can still be empty when a row has no usable name and no email; that row
                    // is kept but shows blank in the picker.
                    workingList.Add(new ProfileItem { Id = uid, Email = email, Name = name ?? "" });
                }
                _allProfiles = workingList
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                UserCombo.ItemsSource = _allProfiles;
            }
            catch (Exception ex) { Logger.Warn("profiles load failed: " + ex.Message); }
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorBanner.Visibility = Visibility.Visible;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    // v4.0.38: the picker needs the canonical name per profile
    // (display_name → name → full_name → email fallback) and the email
    // surfaced separately so the dropdown can show "Name (email)".
    // Rows without a display name still have a non-null name/email
    // and won't be silently dropped by an IsNullOrWhiteSpace filter
    // (the v4.0.32 bug).
    public sealed class ProfileItem
    {
        public Guid   Id    { get; set; }
        public string Name  { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// ToString returns Name so an editable ComboBox shows the name as its text after
        /// selection, which the typed-name fallback depends on.
        /// </summary>
        public override string ToString() => Name;
    }

    public sealed class PrjItem : System.ComponentModel.INotifyPropertyChanged
    {
        public Guid   Id     { get; set; }
        public string Name   { get; set; } = "";
        public bool   Active { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping unchanged values prevents redundant PropertyChanged and recount calls
                // when the binding writes back the same state.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                // CountChanged is a plain delegate set by the dialog after loading, so items that
                // are not wired up just skip the count refresh.
                CountChanged?.Invoke();
            }
        }

        public Action? CountChanged;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
