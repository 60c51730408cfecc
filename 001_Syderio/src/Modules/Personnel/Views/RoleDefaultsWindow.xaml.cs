/*
 * Edits each company role's default access level for every permission, backed by
 * AccessRightsService. On Loaded, LoadRolesAsync lists the roles and picks one. SelectRoleAsync
 * then builds one editable row per entry in AccessRightsService.Permissions, using the saved level
 * or a built-in default. Saving writes only the rows whose level changed and then marks every row
 * clean. The _loading flag keeps the role list's SelectionChanged from starting a second load
 * while a load is in progress. The owner role is shown read-only. Adding a role turns its name
 * into a key through Slug.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.Personnel.Services;

namespace Syderio.Modules.Personnel.Views;

public partial class RoleDefaultsWindow : Window
{
    /// <summary>
    /// Holds the current level and the last saved level for one permission, and raises change
    /// notifications so the grid refreshes the label and dirty state.
    /// </summary>
    public sealed class RoleDefaultEditRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _accessLevel;
        private string _cleanAccessLevel;

        public RoleDefaultEditRow(PermissionDefinition definition, string accessLevel)
        {
            Definition = definition;
            _accessLevel = accessLevel;
            _cleanAccessLevel = accessLevel;
            // Action-only permissions offer "allow" where others offer "view"; both sets share
            // "off" and "edit".
            LevelOptions = definition.ActionOnly
                ? [
                    new PermissionsWindow.LevelOption("off", "Off"),
                    new PermissionsWindow.LevelOption("allow", "Allow"),
                    new PermissionsWindow.LevelOption("edit", "Edit")]
                : [
                    new PermissionsWindow.LevelOption("off", "Off"),
                    new PermissionsWindow.LevelOption("view", "View"),
                    new PermissionsWindow.LevelOption("edit", "Edit")];
        }

        private PermissionDefinition Definition { get; }
        public string Key => Definition.Key;
        public string Group => Definition.Group;
        public string Name => Definition.Name;
        public string Description => Definition.Description;
        public IReadOnlyList<PermissionsWindow.LevelOption> LevelOptions { get; }
        /// <summary>
        /// The comparison ignores case, so a clean "view" and a current "VIEW" count as unchanged.
        /// </summary>
        public bool IsDirty => !string.Equals(_accessLevel, _cleanAccessLevel, StringComparison.OrdinalIgnoreCase);

        public string AccessLabel => AccessRightsService.LevelLabel(_accessLevel);

        public string AccessLevel
        {
            get => _accessLevel;
            set
            {
                // A change in case alone is ignored, so the stored value keeps its original case
                // and no notification fires.
                if (string.Equals(_accessLevel, value, StringComparison.OrdinalIgnoreCase)) return;
                _accessLevel = value;
                OnPropertyChanged(nameof(AccessLevel));
                // AccessLabel and IsDirty are both derived from _accessLevel, so they are raised
                // along with it.
                OnPropertyChanged(nameof(AccessLabel));
                OnPropertyChanged(nameof(IsDirty));
            }
        }

        public void MarkClean()
        {
            // After a save, the saved level becomes the new baseline and IsDirty turns false.
            _cleanAccessLevel = _accessLevel;
            OnPropertyChanged(nameof(IsDirty));
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    private readonly AccessRightsService _service;
    private readonly ObservableCollection<RoleDefaultEditRow> _rows = new();
    private List<PositionDefinition> _roles = [];
    private PositionDefinition? _selected;
    /// <summary>
    /// True while roles or defaults are loading, so SelectionChanged caused by code is ignored.
    /// </summary>
    private bool _loading;

    public RoleDefaultsWindow(AccessRightsService service)
    {
        InitializeComponent();
        _service = service;
        GridRoleDefaults.ItemsSource = _rows;
        Loaded += async (_, _) =>
        {
            try { await LoadRolesAsync(); }
            catch (Exception ex)
            {
                TxtStatus.Text = "Could not load roles.";
                MessageBox.Show(this, ex.Message, "Role Defaults", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
    }

    private async System.Threading.Tasks.Task LoadRolesAsync(string? selectKey = null)
    {
        // Replacing ItemsSource and setting SelectedItem below raise SelectionChanged; the flag
        // suppresses that, and SelectRoleAsync is called directly instead.
        _loading = true;
        TxtStatus.Text = "Loading roles...";
        try
        {
            _roles = await _service.ListRolesAsync();
            LstRoles.ItemsSource = _roles;
            var select = !string.IsNullOrWhiteSpace(selectKey)
                ? _roles.FirstOrDefault(r => string.Equals(r.Key, selectKey, StringComparison.OrdinalIgnoreCase))
                : null;
            // The fallback order is the requested key, then the first non-owner role, then the
            // first role; with roles [owner, manager] and no key, manager is chosen.
            select ??= _roles.FirstOrDefault(r => r.Key != "owner") ?? _roles.FirstOrDefault();
            if (select is not null)
            {
                LstRoles.SelectedItem = select;
                await SelectRoleAsync(select);
            }
            else TxtStatus.Text = "No roles found.";
        }
        finally
        {
            // SelectRoleAsync also clears the flag, but this covers the no-roles path and a failed
            // fetch, whose exception still reaches the caller.
            _loading = false;
            // The loading text is cleared only if nothing else has replaced it.
            if (TxtStatus.Text == "Loading roles...") TxtStatus.Text = "";
        }
    }

    private async System.Threading.Tasks.Task SelectRoleAsync(PositionDefinition role)
    {
        _loading = true;
        // _selected changes before the fetch, so if the fetch fails it still names this role while
        // the grid stays empty.
        _selected = role;
        TxtRoleName.Text = role.Name;
        TxtRoleHint.Text = role.IsSystem ? "Standard company role" : "Custom company role";
        var owner = role.Key == "owner";
        TxtOwnerFixed.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
        // The owner role's grid and Save button are disabled, so its defaults cannot be edited
        // here.
        GridRoleDefaults.IsEnabled = !owner;
        BtnSave.IsEnabled = !owner;
        // Rows are cleared before the fetch so the previous role's levels never show under the new
        // role's name.
        _rows.Clear();

        try
        {
            var defaults = await _service.ListRoleDefaultsAsync(role.Key);
            foreach (var def in AccessRightsService.Permissions)
            {
                // A saved level wins; otherwise DefaultLevel supplies the built-in level for this
                // role and permission. Rows start clean, so only later edits count as dirty.
                var level = defaults.TryGetValue(def.Key, out var saved)
                    ? saved
                    : AccessRightsService.DefaultLevel(role.Key, def.Key);
                _rows.Add(new RoleDefaultEditRow(def, level));
            }

            TxtStatus.Text = "";
        }
        finally { _loading = false; }
    }

    private async void LstRoles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while a load is running.
        if (_loading) return;
        if (LstRoles.SelectedItem is PositionDefinition role)
        {
            try { await SelectRoleAsync(role); }
            catch (Exception ex)
            {
                TxtStatus.Text = "Could not load role defaults.";
                MessageBox.Show(this, ex.Message, "Role Defaults", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private async void BtnAddRole_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtNewRole.Text.Trim();
        if (string.IsNullOrWhiteSpace(name)) { TxtStatus.Text = "Type a role name first."; return; }
        // Keys are compared case-insensitively against the loaded roles; "Sales Lead" and
        // "sales-lead" both become "sales_lead" and count as the same role.
        var key = Slug(name);
        if (_roles.Any(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)))
        {
            TxtStatus.Text = "That role already exists.";
            return;
        }
        BtnAddRole.IsEnabled = false;
        TxtStatus.Text = "Adding role...";
        try
        {
            await _service.SaveRoleAsync(key, name);
            TxtNewRole.Text = "";
            // Reloads the list and selects the new role by its key.
            await LoadRolesAsync(key);
            // Set after the reload, which clears the status on success.
            TxtStatus.Text = "Role added.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Could not add role.";
            MessageBox.Show(this, ex.Message, "Role Defaults", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { BtnAddRole.IsEnabled = true; }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        // Checked again here even though the button is disabled for the owner.
        if (_selected.Key == "owner") { TxtStatus.Text = "The owner role is fixed."; return; }
        var dirty = _rows.Where(r => r.IsDirty).ToList();
        if (dirty.Count == 0) { TxtStatus.Text = "No changes to save."; return; }
        // The confirmation lists each changed permission with its new label.
        if (MessageBox.Show(this,
            "Save default permissions for " + _selected.Name + "?\n\n" + string.Join("\n", dirty.Select(r => r.Name + ": " + r.AccessLabel)),
            "Role Defaults", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        BtnSave.IsEnabled = false;
        TxtStatus.Text = "Saving defaults...";
        try
        {
            // Saves run one at a time; if one fails, earlier ones stay saved but no row is marked
            // clean, so a retry sends every dirty row again.
            foreach (var row in dirty)
                await _service.SaveRoleDefaultAsync(_selected.Key, row.Key, row.AccessLevel);
            // Every row becomes clean only after all the saves have succeeded.
            foreach (var row in _rows) row.MarkClean();
            TxtStatus.Text = "Defaults saved.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Could not save defaults.";
            MessageBox.Show(this, ex.Message, "Role Defaults", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { BtnSave.IsEnabled = _selected?.Key != "owner"; }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private static string Slug(string name)
    {
        // Lowercases the name, turns each run of characters outside a-z and 0-9 into one
        // underscore, and trims underscores from the ends; "Sales Lead!" gives "sales_lead".
        var slug = Regex.Replace(name.Trim().ToLowerInvariant(), @"[^a-z0-9]+", "_").Trim('_');
        // A result that is empty or starts with a digit gets a prefix; "2nd Shift" gives
        // "role_2nd_shift" and "!!!" gives "role_".
        if (string.IsNullOrWhiteSpace(slug) || !char.IsLetter(slug[0])) slug = "role_" + slug;
        // Keys are capped at 60 characters, and an underscore left at the cut is trimmed.
        if (slug.Length > 60) slug = slug[..60].Trim('_');
        return string.IsNullOrWhiteSpace(slug) ? "custom_role" : slug;
    }
}
