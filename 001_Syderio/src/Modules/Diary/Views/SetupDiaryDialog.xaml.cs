/*
 * Shows and edits which diary sections a project uses, along with a PM lock flag. Edit rights come
 * from the app state once, in the constructor. On Loaded, LoadAsync reads the stored settings,
 * sets the controls to read-only for users without rights, and fills fourteen section checkboxes
 * from stored JSON or defaults. Save turns the same fourteen boxes into a key-to-bool dictionary,
 * serializes it to JSON and upserts it together with the lock flag. The section keys in LoadAsync
 * and BtnSave_Click, and the box list in SetAllTogglesEnabled, must stay in step with one another.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

public partial class SetupDiaryDialog : Window
{
    private readonly DiaryReadService  _read;
    private readonly DiaryWriteService _write;
    private readonly Guid _targetId;
    private readonly bool _canEdit;

    public SetupDiaryDialog(DiaryReadService read, DiaryWriteService write, Guid targetId)
    {
        InitializeComponent();
        _read     = read;
        _write    = write;
        _targetId = targetId;
        // The non-short-circuit | evaluates both checks, and either one grants edit rights; ==
        // true makes a missing App or missing sync object count as false.
        _canEdit  = (Application.Current as App)?.TimesheetSync?.IsManager == true
                 | (Application.Current as App)?.IsTenantOwner == true;

        // Loading waits for Loaded so the controls exist; LoadAsync catches its own exceptions, so
        // the async lambda does not throw.
        Loaded += async (_, _) => await LoadAsync();
    }

    // ── Load existing settings ────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        try
        {
            var settings = await _read.GetProjectSettingsAsync(_targetId);
            // A project with no stored settings counts as unlocked.
            bool locked = settings?.LockedByPm == true;

            // A lock only adds the banner for users without rights, who are read-only either way;
            // users with rights can still edit a locked project.
            if (locked && !_canEdit)
            {
                LockedBanner.Visibility = Visibility.Visible;
                SetAllTogglesEnabled(false);
                ChkLocked.IsEnabled = false;
                BtnSave.IsEnabled   = false;
                BtnSave.Content     = "Read-only";
            }
            else if (!_canEdit)
            {
                SetAllTogglesEnabled(false);
                ChkLocked.IsEnabled = false;
                BtnSave.IsEnabled   = false;
                BtnSave.Content     = "Read-only";
            }
            else
            {
                // Only editors can change the lock; the section boxes keep whatever enabled state
                // the XAML gives them.
                ChkLocked.IsEnabled = true;
            }

            // With no stored JSON, a fresh copy of the defaults is used, so later reads do not
            // touch the shared default map.
            var sections = settings?.SectionsJson != null
                ? settings.ParseSections()
                : new Dictionary<string, bool>(DiaryProjectSettings.DefaultSections);

            // Each stored value wins when present; a missing key falls back to the default.
            ChkProgramme.IsChecked     = Section(sections, "programme_activities");
            ChkPersonnel.IsChecked     = Section(sections, "personnel_on_site");
            ChkMaterials.IsChecked     = Section(sections, "materials_note");
            ChkNoWork.IsChecked        = Section(sections, "no_work_today");
            ChkHs.IsChecked            = Section(sections, "hs_traffic_env");
            ChkDelays.IsChecked        = Section(sections, "major_delay_summary");
            ChkApprovals.IsChecked     = Section(sections, "approvals");
            ChkMilestones.IsChecked    = Section(sections, "milestones");
            ChkDelaysLegacy.IsChecked  = Section(sections, "delays");
            ChkStandingPlant.IsChecked = Section(sections, "standing_plant");
            ChkInspections.IsChecked   = Section(sections, "inspections");
            ChkTests.IsChecked         = Section(sections, "tests");
            ChkRfis.IsChecked          = Section(sections, "rfis");
            ChkVisitors.IsChecked      = Section(sections, "visitors_legacy");
            // The lock box shows the stored flag even to read-only users.
            ChkLocked.IsChecked        = locked;
        }
        catch (Exception ex)
        {
            // A load failure is logged; the boxes keep their XAML defaults, and without edit rights
            // the dialog is still made read-only.
            Logger.Warn("SetupDiaryDialog.LoadAsync: " + ex.Message);
            if (!_canEdit)
            {
                SetAllTogglesEnabled(false);
                ChkLocked.IsEnabled = false;
                BtnSave.IsEnabled   = false;
                BtnSave.Content     = "Read-only";
            }
        }
    }

    private void SetAllTogglesEnabled(bool enabled)
    {
        // ChkLocked is left out of this list because its enabled state is set on its own at each
        // call site.
        foreach (var chk in new[]
        {
            ChkProgramme, ChkPersonnel, ChkMaterials, ChkNoWork, ChkHs, ChkDelays,
            ChkApprovals, ChkMilestones, ChkDelaysLegacy, ChkStandingPlant,
            ChkInspections, ChkTests, ChkRfis, ChkVisitors
        })
            chk.IsEnabled = enabled;
    }

    // ── Save ──────────────────────────────────────────────────────────────────

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Disabled to stop a double submit; it is re-enabled only when the save fails.
        BtnSave.IsEnabled = false;
        try
        {
            // All fourteen keys are written on every save, so the stored JSON is complete; both
            // unchecked and indeterminate (null) boxes are saved as false.
            var dict = new Dictionary<string, bool>
            {
                ["programme_activities"] = ChkProgramme.IsChecked == true,
                ["personnel_on_site"]    = ChkPersonnel.IsChecked == true,
                ["materials_note"]       = ChkMaterials.IsChecked == true,
                ["no_work_today"]        = ChkNoWork.IsChecked == true,
                ["hs_traffic_env"]       = ChkHs.IsChecked == true,
                ["major_delay_summary"]  = ChkDelays.IsChecked == true,
                ["approvals"]            = ChkApprovals.IsChecked == true,
                ["milestones"]           = ChkMilestones.IsChecked == true,
                ["delays"]               = ChkDelaysLegacy.IsChecked == true,
                ["standing_plant"]       = ChkStandingPlant.IsChecked == true,
                ["inspections"]          = ChkInspections.IsChecked == true,
                ["tests"]                = ChkTests.IsChecked == true,
                ["rfis"]                 = ChkRfis.IsChecked == true,
                ["visitors_legacy"]      = ChkVisitors.IsChecked == true,
            };

            string json   = JsonSerializer.Serialize(dict);
            bool   locked = ChkLocked.IsChecked == true;
            // The lock flag is saved in the same call as the sections, so both change together.
            await _write.UpsertProjectSectionsAsync(_targetId, json, locked);

            // Setting DialogResult to true closes the dialog and tells the caller the save
            // succeeded.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Logger.Warn("SetupDiaryDialog.BtnSave_Click: " + ex.Message);
            MessageBox.Show("Could not save settings:\n" + ex.Message,
                "Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The save can be retried after the error message is dismissed.
            BtnSave.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool Section(Dictionary<string, bool> map, string key)
        => map.TryGetValue(key, out var v) ? v : DiaryProjectSettings.DefaultSections.GetValueOrDefault(key);
}
