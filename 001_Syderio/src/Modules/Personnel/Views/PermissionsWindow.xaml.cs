/*
 * Lets a user view and edit one staff member's position and per-permission overrides, either for
 * anyone picked from a searchable people list or for a single focused staff member. On load it
 * fetches roles and people, then selects a person and builds one editable row per permission. Each
 * row combines the role's default level from the server, or a built-in fallback, with any explicit
 * override. Changing the position refreshes only the defaults; saving writes the position and the
 * dirty overrides, then marks the rows clean. The shared _loading flag makes the list, search and
 * combo handlers ignore events while data is being populated.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Personnel.Services;
using AccessRightsService = Syderio.Modules.Personnel.Services.AccessRightsService;

namespace Syderio.Modules.Personnel.Views;

public partial class PermissionsWindow : Window
{
    private readonly AccessRightsService _service;
    private readonly System.Collections.ObjectModel.ObservableCollection<PermissionEditRow> _permissionRows = new();
    /// <summary>
    /// When set, the window works on this staff member alone: the people pane is hidden and no
    /// other person is chosen as a fallback.
    /// </summary>
    private readonly System.Guid? _focusStaffId;
    private List<PermissionPerson> _people = new();
    /// <summary>
    /// Replaced by ListRolesAsync on load; BtnSave_Click reads it to show a role's display name in
    /// the confirmation.
    /// </summary>
    private List<PositionDefinition> _roles = AccessRightsService.Positions.ToList();
    private PermissionPerson? _selected;
    /// <summary>
    /// The position the selected person had when picked or last saved; used to detect a position
    /// change on save and to undo an unsaved one when switching people.
    /// </summary>
    private string _originalPosition = "staff";
    private bool _loading;

    public PermissionsWindow(Syderio.Services.SupabaseClient supabase, System.Guid? focusStaffId = null)
    {
        InitializeComponent();
        _service = new AccessRightsService(supabase);
        _focusStaffId = focusStaffId;
        CmbPosition.DisplayMemberPath = "Name";
        CmbPosition.SelectedValuePath = "Key";
        GridPermissions.ItemsSource = _permissionRows;
        // Collapsed unless the running App reports tenant ownership; a null or non-App
        // Application.Current also collapses it.
        BtnManageRoles.Visibility = (Application.Current as App)?.IsTenantOwner == true ? Visibility.Visible : Visibility.Collapsed;
        if (_focusStaffId is not null)
        {
            PeoplePane.Visibility = Visibility.Collapsed;
            PeopleColumn.Width = new GridLength(0);
            Width = 780;
            TxtMode.Text = "Person record";
        }
        else
            TxtMode.Text = "Company-wide";
        Loaded += async (_, _) => await LoadPeopleAsync();
    }

    private async Task LoadPeopleAsync()
    {
        _loading = true;
        TxtStatus.Text = "Loading people...";
        try
        {
            // Roles are bound before the person is selected so that SelectPersonAsync can set
            // CmbPosition.SelectedValue against a populated list.
            _roles = await _service.ListRolesAsync();
            CmbPosition.ItemsSource = _roles;
            _people = await _service.ListPeopleAsync();
            ApplyPeopleFilter();
            // In focused mode only an exact StaffId match is used, with no fallback; an id missing
            // from the people list leaves target null and reaches the disabled branch below.
            var target = _focusStaffId.HasValue ? _people.FirstOrDefault(p => p.StaffId == _focusStaffId.Value) : null;
            if (_focusStaffId is null) target ??= _people.FirstOrDefault();
    		if (target is not null)
    		{
    			// This raises LstPeople_SelectionChanged, but _loading is still true so it
    			// returns, and the explicit call below does the loading.
    			LstPeople.SelectedItem = target;
    			await SelectPersonAsync(target);
    		}
    		else if (_focusStaffId is not null)
    		{
    			TxtPersonName.Text = "Permissions disabled";
    			TxtPersonMeta.Text = "This person is inactive or no longer available for permissions.";
    			CmbPosition.IsEnabled = false;
    			GridPermissions.IsEnabled = false;
    			BtnSave.IsEnabled = false;
    			TxtStatus.Text = "Old personnel cannot be granted access.";
    		}
    		else TxtStatus.Text = "No current staff found.";
        }
        finally
        {
            _loading = false;
            // Clears only the leftover loading text, including when loading threw; messages set by
            // the branches above are kept.
            if (string.IsNullOrWhiteSpace(TxtStatus.Text) || TxtStatus.Text == "Loading people...")
                TxtStatus.Text = "";
        }
    }

    private void ApplyPeopleFilter()
    {
        // Matching is a case-insensitive substring test on name, email, department and job title,
        // so "ops" matches a department "DevOps"; blank or whitespace text shows everyone.
        var needle = TxtSearch.Text?.Trim();
        IEnumerable<PermissionPerson> source = _people;
        if (!string.IsNullOrWhiteSpace(needle))
            source = source.Where(p => p.Name.Contains(needle, System.StringComparison.OrdinalIgnoreCase) || p.Email.Contains(needle, System.StringComparison.OrdinalIgnoreCase) || p.Department.Contains(needle, System.StringComparison.OrdinalIgnoreCase) || p.JobTitle.Contains(needle, System.StringComparison.OrdinalIgnoreCase));
        LstPeople.ItemsSource = source.ToList();
    }

    private async Task SelectPersonAsync(PermissionPerson person)
    {
        // _loading stays set until the rows are rebuilt, so setting CmbPosition.SelectedValue
        // below does not re-enter CmbPosition_SelectionChanged and overwrite PositionKey or
        // refetch defaults mid-load. If ListOverridesAsync or ListRoleDefaultsAsync throws,
        // _loading is still cleared so the list, search and role handlers keep working.
        _loading = true;
        // CmbPosition_SelectionChanged writes the combo choice into PositionKey, so the previous
        // person's key is reset here and an unsaved position change is discarded.
        if (_selected is not null) _selected.PositionKey = _originalPosition;
        _selected = person; _originalPosition = person.PositionKey;
        try
        {
        TxtPersonName.Text = person.Name;
        TxtPersonMeta.Text = person.DisplayLine + "  |  " + person.Email;
        TxtLoginWarning.Visibility = person.HasLogin ? Visibility.Collapsed : Visibility.Visible;
        CmbPosition.SelectedValue = person.PositionKey;
        _permissionRows.Clear();
        var overrides = await _service.ListOverridesAsync(person.StaffId);
        var defaults = await _service.ListRoleDefaultsAsync(person.PositionKey);
        // One row per static permission definition, in that order; saved overrides for keys
        // outside that list are not shown.
        foreach (var def in AccessRightsService.Permissions)
        {
            // Server role defaults take priority; the static DefaultLevel fills any key the server
            // does not return. Keys with no saved override start as "inherit".
            var defaultLevel = defaults.TryGetValue(def.Key, out var roleDefault) ? roleDefault : AccessRightsService.DefaultLevel(person.PositionKey, def.Key);
            var overrideLevel = overrides.TryGetValue(def.Key, out var explicitOverride) ? explicitOverride : "inherit";
            _permissionRows.Add(new PermissionEditRow(def, defaultLevel, overrideLevel));
        }
        TxtStatus.Text = "";
        }
        finally { _loading = false; }
    }

    private async void LstPeople_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised during loading and also a cleared selection, which is not
        // a PermissionPerson.
        if (_loading) return;
        if (LstPeople.SelectedItem is PermissionPerson person) await SelectPersonAsync(person);
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) { if (!_loading) ApplyPeopleFilter(); }

    private async void CmbPosition_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _selected is null) return;
        if (CmbPosition.SelectedValue is not string pos) return;
        // Only the in-memory key changes until Save; overrides are kept and each row's default and
        // effective labels are recomputed for the new position.
        _selected.PositionKey = pos;
        var defaults = await _service.ListRoleDefaultsAsync(pos);
        foreach (var row in _permissionRows)
        {
            var level = defaults.TryGetValue(row.Key, out var dbLevel) ? dbLevel : AccessRightsService.DefaultLevel(pos, row.Key);
            row.SetDefault(level);
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        if (CmbPosition.SelectedValue is not string pos) return;
        // Only rows whose override differs from the last loaded or saved value count, so a row
        // switched away and back is not saved.
        var changedRows = _permissionRows.Where(r => r.IsDirty).ToList();
        // Comparison ignores case, so "Manager" and "manager" count as unchanged.
        var positionChanged = !string.Equals(pos, _originalPosition, System.StringComparison.OrdinalIgnoreCase);
        if (!positionChanged && changedRows.Count == 0) { TxtStatus.Text = "No changes to save."; return; }

        var changes = new List<string>();
        if (positionChanged)
            changes.Add("Role: " + (_roles.FirstOrDefault(p => p.Key == pos)?.Name ?? pos));
        changes.AddRange(changedRows.Select(r => r.Name + ": " + r.OverrideLabel));

        var result = MessageBox.Show(this, "Save permissions for " + _selected.Name + "?\n\n" + string.Join("\n", changes), "People & Permissions", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        BtnSave.IsEnabled = false; TxtStatus.Text = "Saving permissions...";
        try
        {
            // The position is written first and the overrides one by one. If a later call throws,
            // earlier writes stay, no rows are marked clean and _originalPosition is unchanged, so
            // a retry resends everything still dirty.
            if (positionChanged) await _service.SavePositionAsync(_selected.StaffId, pos);
            foreach (var row in changedRows)
                await _service.SaveOverrideAsync(_selected.StaffId, row.Key, row.OverrideLevel);
            _selected.PositionKey = pos;
            _originalPosition = pos;
            // Every row, dirty or not, takes its current override as the new baseline, which
            // clears IsDirty.
            foreach (var row in _permissionRows) row.MarkClean();
            TxtStatus.Text = "Permissions saved.";
        }
        catch (System.Exception ex) { TxtStatus.Text = "Could not save permissions."; MessageBox.Show(this, ex.Message, "People & Permissions", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { BtnSave.IsEnabled = true; }
    }

    private async void BtnManageRoles_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the role editor closes; roles and defaults are reloaded
        // afterwards because they may have been edited there.
        new RoleDefaultsWindow(_service) { Owner = this }.ShowDialog();
        _roles = await _service.ListRolesAsync();
        CmbPosition.ItemsSource = _roles;
        if (_selected is not null)
        {
            // The new ItemsSource holds new role objects, so the person's position is selected
            // again by key.
            CmbPosition.SelectedValue = _selected.PositionKey;
            var defaults = await _service.ListRoleDefaultsAsync(_selected.PositionKey);
            foreach (var row in _permissionRows)
            {
                var level = defaults.TryGetValue(row.Key, out var dbLevel) ? dbLevel : AccessRightsService.DefaultLevel(_selected.PositionKey, row.Key);
                row.SetDefault(level);
            }
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Pairs the stored level key with the text shown in the override picker.
    /// </summary>
    public sealed class LevelOption(string key, string label)
    {
        public string Key { get; } = key;
        public string Label { get; } = label;
    }

    /// <summary>
    /// Grid row for one permission, holding its role default, its current override and the override
    /// it had at the last load or save. Setters raise PropertyChanged for every label that depends
    /// on the changed value, so the grid stays current without rebuilding rows.
    /// </summary>
    public sealed class PermissionEditRow : INotifyPropertyChanged
    {
        private string _defaultLevel;
        private string _overrideLevel;
        /// <summary>
        /// Baseline for IsDirty, set by the constructor and MarkClean.
        /// </summary>
        private string _cleanOverrideLevel;

        public PermissionEditRow(PermissionDefinition definition, string defaultLevel, string overrideLevel)
        {
            Definition = definition;
            _defaultLevel = defaultLevel;
            _overrideLevel = overrideLevel;
            _cleanOverrideLevel = overrideLevel;
            // Action-only permissions offer Inherit, Off and Allow; all others offer Inherit, Off,
            // View and Edit.
            LevelOptions = definition.ActionOnly
                ? (IReadOnlyList<LevelOption>)
                [
                    new LevelOption("inherit", "Inherit"),
                    new LevelOption("off", "Off"),
                    new LevelOption("allow", "Allow")
                ]
                : (IReadOnlyList<LevelOption>)
                [
                    new LevelOption("inherit", "Inherit"),
                    new LevelOption("off", "Off"),
                    new LevelOption("view", "View"),
                    new LevelOption("edit", "Edit")
                ];
        }

        private PermissionDefinition Definition { get; }
        public string Key => Definition.Key;
        public string Group => Definition.Group;
        public string Name => Definition.Name;
        public string Description => Definition.Description;
        public IReadOnlyList<LevelOption> LevelOptions { get; }
        public string DefaultLabel => AccessRightsService.LevelLabel(_defaultLevel);
        public string OverrideLabel => AccessRightsService.LevelLabel(_overrideLevel);
        /// <summary>
        /// Computed on each read from both stored levels, so it must be re-raised whenever either
        /// one changes.
        /// </summary>
        public string EffectiveLabel => AccessRightsService.LevelLabel(AccessRightsService.EffectiveLevel(_defaultLevel, _overrideLevel));
        public bool IsDirty => !string.Equals(_overrideLevel, _cleanOverrideLevel, System.StringComparison.OrdinalIgnoreCase);

        public string OverrideLevel
        {
            get => _overrideLevel;
            set
            {
                // Ignoring case means "Edit" to "edit" is no change and raises no notifications.
                if (string.Equals(_overrideLevel, value, System.StringComparison.OrdinalIgnoreCase)) return;
                _overrideLevel = value;
                // Override, effective label and dirty state all depend on _overrideLevel, so each
                // one is announced.
                OnPropertyChanged(nameof(OverrideLevel));
                OnPropertyChanged(nameof(OverrideLabel));
                OnPropertyChanged(nameof(EffectiveLabel));
                OnPropertyChanged(nameof(IsDirty));
            }
        }

        public void SetDefault(string level)
        {
            // Leaves the override and dirty state alone; only the labels that depend on the
            // default are refreshed.
            _defaultLevel = level;
            OnPropertyChanged(nameof(DefaultLabel));
            OnPropertyChanged(nameof(EffectiveLabel));
        }

        public void MarkClean()
        {
            _cleanOverrideLevel = _overrideLevel;
            OnPropertyChanged(nameof(IsDirty));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
