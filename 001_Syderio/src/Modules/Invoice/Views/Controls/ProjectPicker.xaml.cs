using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Views.Controls
{
    /// <summary>
    /// ProjectPicker: dropdown of `projects` rows with Active/Archived/All
    /// filter (per-dialog view filter, NOT global). Lazy-loads on Loaded.
    ///
    /// CONSUMER CONTRACT:
    ///   - SelectedProjectId / SelectedProjectName read the chosen row.
    ///   - SelectionChangedEvent fires when the combo selection changes.
    ///   - The picker auto-loads on Loaded; no need to call a load method.
    /// </summary>
    public partial class ProjectPicker : UserControl
    {
        /// <summary>
        /// Both stay null when the parameterless constructor runs; OnLoadedAsync fills them from
        /// the App instance before the first load.
        /// </summary>
        private SupabaseClient? _supabase;
        private TimesheetSync?  _sync;               // needed to look up active state
        private bool            _loaded;

        private static Guid TenantFilter => TenantContext.ReadFilter;

        public ProjectPicker()
        {
            InitializeComponent();
            // Loaded can fire more than once (for example after re-parenting), so OnLoadedAsync
            // guards with _loaded instead of reloading each time.
            Loaded += async (_, _) => await OnLoadedAsync();
        }

        public ProjectPicker(SupabaseClient supabase, TimesheetSync sync) : this()
        {
            _supabase = supabase;
            _sync     = sync;
        }

        private async Task OnLoadedAsync()
        {
            // Set only after LoadAsync returns, so a second Loaded during the await can still
            // start another load.
            if (_loaded) return;
            // Resolve from the App singletons if we weren't constructed with them.
            // (XAML-instantiated pickers don't get the dependencies via DI.)
            if (_supabase == null || _sync == null)
            {
                var app = System.Windows.Application.Current as App;
                // ??= keeps a constructor-supplied client and fills only what is missing; if
                // Application.Current is not an App, both stay null and LoadAsync logs and leaves
                // the picker empty.
                _supabase ??= app?.Supabase;
                _sync     ??= app?.TimesheetSync;
            }
            await LoadAsync();
            // Set even when LoadAsync failed or had no client, so a failed load is never retried
            // by Loaded or SetSelectedAsync.
            _loaded = true;
        }

        /// <summary>
        /// Pull the project list from Supabase, decorate with the active flag
        /// from the local project list, and apply the current filter to the combo.
        /// </summary>
        private async Task LoadAsync()
        {
            if (_supabase == null)
            {
                Logger.Warn("ProjectPicker: SupabaseClient unavailable — picker stays empty.");
                return;
            }

            try
            {
                // Pull the tenant's projects from the cloud.
                var response = await _supabase.Client
                    .From<SupabaseProject>()
                    .Filter("tenant_id", Supabase.Postgrest.Constants.Operator.Equals, TenantFilter.ToString())
                    .Get();

                // Active flag comes from the local project list; projects not found
                // there are treated as archived.
                var csvActive = _sync != null
                    ? _sync.GetAllProjectsIncludingInactive()
                        .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First().Active, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                // Names are matched case-insensitively against the local list; a cloud project
                // with no local entry gets Active = false and appears only under Archived or All.
                _all = response.Models
                    .Where(m => !Syderio.Services.TimeBlockPolicy.IsNonProjectTimesheetName(m.Name))
                    .Select(p => new ProjectPickerItem
                    {
                        Id     = p.Id,
                        Name   = p.Name,
                        Active = csvActive.TryGetValue(p.Name, out var a) ? a : false,
                    })
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The catch below logs only, so on a failed query the combo keeps whatever items
                // it already had.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Logger.Warn($"ProjectPicker load failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Stays empty until a load succeeds; ApplyFilter and SetSelectedAsync then work on an
        /// empty list.
        /// </summary>
        private List<ProjectPickerItem> _all = new();

        /// <summary>Re-apply the selected Active/Archived/All filter to the loaded list.</summary>
        private void ApplyFilter()
        {
            IEnumerable<ProjectPickerItem> filtered = _all;
            if (RbActive.IsChecked == true)
                filtered = _all.Where(p => p.Active);
            else if (RbArchived.IsChecked == true)
                filtered = _all.Where(p => !p.Active);

            // Read before ItemsSource is replaced, because swapping the source clears the
            // selection.
            var current = ProjectCombo.SelectedItem as ProjectPickerItem;
            var filteredList = filtered.ToList();
            // Replacing ItemsSource can raise SelectionChanged with nothing selected, so consumers
            // may see a null selection before the prior one is restored.
            ProjectCombo.ItemsSource = filteredList;

            // Preserve prior selection if it still matches the filter.
            if (current != null && filteredList.Any(p => p.Id == current.Id))
                ProjectCombo.SelectedItem = filteredList.First(p => p.Id == current.Id);
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // RbActive starts checked in XAML, which raises Checked during InitializeComponent
            // before the other controls exist; this guard skips that call.
            if (!IsLoaded) return;
            ApplyFilter();
        }

        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        // ---- Public surface for the consumer ----

        /// <summary>Fires after the combo selection changes.</summary>
        public event EventHandler? SelectionChangedEvent;

        /// <summary>The chosen project UUID, or null if nothing selected.</summary>
        public Guid? SelectedProjectId =>
            (ProjectCombo.SelectedItem as ProjectPickerItem)?.Id;

        /// <summary>The chosen project name (convenience accessor).</summary>
        public string? SelectedProjectName =>
            (ProjectCombo.SelectedItem as ProjectPickerItem)?.Name;

        /// <summary>Programmatically select a row by ID (test/preset entry). Always reveals it
        /// even if the current Active/Archived filter hides it, so a preset project is shown.</summary>
        public async Task SetSelectedAsync(Guid id)
        {
            // Waits for the load so _all holds the projects before the lookup; a concurrent Loaded
            // may also run a load.
            if (!_loaded) await OnLoadedAsync();
            var target = _all.FirstOrDefault(p => p.Id == id);
            // An unknown id clears the selection instead of keeping the old one.
            if (target == null) { ProjectCombo.SelectedItem = null; return; }

            bool isActive   = target.Active;
            bool isArchived = !target.Active;
            bool matchesFilter =
                (RbActive.IsChecked   == true && isActive)   ||
                (RbArchived.IsChecked == true && isArchived) ||
                RbAll.IsChecked      == true;
            // Checking RbAll raises Filter_Changed, which rebuilds ItemsSource synchronously when
            // the control is loaded, so the lookup below sees the widened list.
            if (!matchesFilter)
                RbAll.IsChecked = true;

            // If the control is not yet loaded, Filter_Changed skipped ApplyFilter and the target
            // may be missing from the current list, leaving nothing selected.
            var items = ProjectCombo.ItemsSource as IEnumerable<ProjectPickerItem>;
            if (items != null)
                ProjectCombo.SelectedItem = items.FirstOrDefault(p => p.Id == id);
        }

    }

    /// <summary>Lightweight row type for the picker's ItemsSource.</summary>
    public class ProjectPickerItem
    {
        public Guid   Id     { get; set; }
        public string Name   { get; set; } = "";
        public bool   Active { get; set; }

        // For ComboBox default rendering if the template fails.
        public override string ToString() => Name;
    }
}
