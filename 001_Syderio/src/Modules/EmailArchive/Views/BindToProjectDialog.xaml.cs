/*
 * Lets the user pick one of a tenant's projects for an Outlook folder. After the window loads, it
 * fetches the tenant's projects through the Supabase REST API. Each usable row becomes a list item
 * that stores the project id in Tag. A disabled placeholder appears when the server returns an
 * error status or no usable row. Double-click and Ok share one acceptance check, which sets
 * SelectedProject before closing with a true result; Cancel closes with false.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Views;

public partial class BindToProjectDialog : Window
{
    private readonly SupabaseClient _supabase;
    private readonly Guid _tenantId;

    /// <summary>
    /// The user's selected project after Ok — (projectId, projectName). Null if cancelled or no row selected.
    /// </summary>
    public (Guid Id, string Name)? SelectedProject { get; private set; }

    public BindToProjectDialog(SupabaseClient supabase, Guid tenantId, string outlookPath)
    {
        InitializeComponent();
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _tenantId = tenantId;
        txtOutlookPath.Text = "Outlook folder: " + outlookPath;
        // Projects load only once the window is shown, and LoadProjectsAsync catches its own
        // exceptions, so this async handler lets none escape.
        Loaded += async (_, _) => await LoadProjectsAsync();
    }

    private async Task LoadProjectsAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            // The query keeps only the tenant's rows, fetches just id and name, and asks the
            // server to sort by name.
            string url = $"{SupabaseClient.SupabaseUrl}/rest/v1/projects" +
                         $"?tenant_id=eq.{_tenantId}&select=id,name&order=name.asc";
            // Continuing on the UI thread matters here because lstProjects is modified after this
            // await.
            var resp = await http.GetAsync(url).ConfigureAwait(true);
            if (!resp.IsSuccessStatusCode)
            {
                string err = "";
                // Reading the error body is best effort, so a failure there still lets the warning
                // and placeholder go through.
                try { err = await resp.Content.ReadAsStringAsync(); } catch { }
                Logger.Warn($"[EmailArchive] BindToProjectDialog GET projects → {(int)resp.StatusCode}: {err}");
                lstProjects.Items.Add(new ListBoxItem
                {
                    Content = "(Couldn't load projects — check connection)",
                    Foreground = System.Windows.Media.Brushes.OrangeRed,
                    IsEnabled = false,
                });
                return;
            }
            using var rows = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(true));
            // A body that is not a JSON array leaves the list empty, with no placeholder.
            if (rows.RootElement.ValueKind != JsonValueKind.Array) return;
            var projs = new List<(Guid Id, string Name)>();
            foreach (var r in rows.RootElement.EnumerateArray())
            {
                // Rows with a missing or unparseable id, or a blank name, are skipped.
                if (!r.TryGetProperty("id", out var idEl) || !Guid.TryParse(idEl.GetString(), out var pid)) continue;
                string name = r.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                projs.Add((pid, name));
            }
            // Sorting again here, case-insensitively, puts "alpha" before "Beta" whatever order
            // the server returned.
            foreach (var p in projs.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                lstProjects.Items.Add(new ListBoxItem
                {
                    Content = p.Name,
                    Tag = p.Id,
                    Foreground = System.Windows.Media.Brushes.White,
                    Padding = new Thickness(8, 4, 8, 4),
                });
            }
            // Reaching here with zero items means every row was filtered out or none came back,
            // since the error path already returned.
            if (lstProjects.Items.Count == 0)
            {
                lstProjects.Items.Add(new ListBoxItem
                {
                    Content = "(No active projects found)",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    IsEnabled = false,
                });
            }
        }
        catch (Exception ex)
        {
            // The list stays as far as it got, with no placeholder shown.
            Logger.Warn("[EmailArchive] BindToProjectDialog load failed: " + ex.Message);
        }
    }

    private void LstProjects_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => TryAccept();

    private void BtnOk_Click(object sender, RoutedEventArgs e) => TryAccept();

    private void TryAccept()
    {
        if (lstProjects.SelectedItem is not ListBoxItem item) return;
        // Placeholder items have no Guid Tag, so choosing one never accepts the dialog.
        if (item.Tag is not Guid id) return;
        if (item.Content is not string name) return;
        SelectedProject = (id, name);
        // Setting DialogResult closes the window, and ShowDialog then returns true.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
