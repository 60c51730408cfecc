/*
 * Drives a modal WPF window that edits one user's diary entry for one site and day. The entry
 * covers free text, weather, a no-work flag and reason, a materials note, a started flag and note
 * for each programme activity scheduled that day, presence for each project person, and a
 * read-only list of open safety-related NCRs. The constructor fixes the target and date and hides
 * sections switched off in the section map. On Loaded, LoadAllAsync reads the entry and related
 * lists through the read service and builds one row per activity and person, and
 * CheckEditWindowAsync may then lock the form. BtnSave_Click walks the recorded row controls to
 * write the entry, then each activity status, then each personnel record, and hands the saved
 * entry back through SavedEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syderio.Helpers;
using Syderio.Modules.Diary.Models;
using Syderio.Modules.Diary.Services;

namespace Syderio.Modules.Diary.Views;

/// <summary>
/// Modal editor for a single diary entry day.
/// Shows programme activities for the day, personnel present,
/// materials note, and open HS/NCR items.
/// </summary>
public partial class EntryEditorDialog : Window
{
    private readonly DiaryReadService       _read;
    private readonly DiaryWriteService      _write;
    private readonly SiteSummary            _site;
    /// <summary>
    /// Taken from the site's target once in the constructor; every read and write keys on it
    /// together with _entryDate.
    /// </summary>
    private readonly Guid                   _targetId;
    /// <summary>
    /// Stored without its time part, so lookups and saves use the calendar day only.
    /// </summary>
    private readonly DateTime               _entryDate;
    /// <summary>
    /// Null until LoadAllAsync reads it, and still null when the user has no entry for this day;
    /// save copies its Fields so stored keys this dialog does not edit are carried over.
    /// </summary>
    private DiaryEntry?                     _existing;
    /// <summary>
    /// Set only after the entry read succeeds, so the load error handler can tell whether saving
    /// would start from unknown stored fields.
    /// </summary>
    private bool                            _entryLoaded;
    /// <summary>
    /// Section key to on/off map, looked up through Sec: a key missing here falls back to the
    /// project defaults, and a key missing there too counts as off. A supplied map is kept as
    /// given, while the defaults are copied.
    /// </summary>
    private readonly Dictionary<string, bool> _sections;

    /// <summary>
    /// These start empty, so the row loops in LoadAllAsync do nothing when a section is off or no
    /// project is set.
    /// </summary>
    private List<ProjectProgrammeActivity> _todayActivities  = new();
    private List<ProjectPersonnel>         _projectPersonnel = new();

    // Activity controls: started checkbox + description textbox
    private readonly List<ActivityControlSet>  _activityControls  = new();
    /// <summary>
    /// One entry per personnel row in build order; CheckEditWindowAsync locks these and
    /// BtnSave_Click reads them back.
    /// </summary>
    private readonly List<PersonnelControlSet> _personnelControls = new();

    /// <summary>
    /// Ties a row's controls to its programme activity and to the stored status record;
    /// ExistingStatusId is Guid.Empty when the day had none.
    /// </summary>
    private sealed record ActivityControlSet(
        CheckBox   ChkStarted,
        TextBox    TxtDescription,
        Guid       ActivityId,
        Guid       ExistingStatusId);

    /// <summary>
    /// Same pairing for a personnel row; ExistingDiaryPersonnelId is Guid.Empty when no presence
    /// record was stored.
    /// </summary>
    private sealed record PersonnelControlSet(
        CheckBox ChkPresent,
        Guid     ProjectPersonnelId,
        Guid     ExistingDiaryPersonnelId);

    /// <summary>
    /// Set to the result of UpsertEntryAsync as soon as the entry itself is saved, even if a later
    /// activity or personnel write then fails; stays null after Cancel.
    /// </summary>
    public DiaryEntry? SavedEntry { get; private set; }

    public EntryEditorDialog(
        DiaryReadService  read,
        DiaryWriteService write,
        SiteSummary       site,
        DateTime          entryDate,
        Dictionary<string, bool>? sections = null)
    {
        InitializeComponent();
        _read      = read;
        _write     = write;
        _site      = site;
        _targetId  = site.Target.Id;
        _entryDate = entryDate.Date;

        // Sections default to the project defaults if not supplied
        _sections = sections
            ?? new Dictionary<string, bool>(DiaryProjectSettings.DefaultSections);

        TxtTitle.Text    = "Diary entry";
        // Shows the site's display name, then the date as weekday, day, month name and year.
        TxtSubtitle.Text = $"{site.DisplayName} · {entryDate:dddd, d MMMM yyyy}";

        // Runs before any data loads, so switched-off sections are hidden from the first render.
        ApplySectionsVisibility();

        // The order matters: the edit-window check locks the activity and personnel rows it finds
        // in the control lists, so it must run after LoadAllAsync has built them, or those rows
        // would stay editable.
        Loaded += async (_, _) =>
        {
            await LoadAllAsync();
            await CheckEditWindowAsync();
        };
    }

    // ── Section visibility ────────────────────────────────────────────────────

    private bool Sec(string key) =>
        _sections.TryGetValue(key, out bool v) ? v
        : DiaryProjectSettings.DefaultSections.GetValueOrDefault(key);

    private void ApplySectionsVisibility()
    {
        // Each panel follows one section key; the same keys also gate loading in LoadAllAsync and
        // saving in BtnSave_Click.
        NoWorkSection.Visibility     = Sec("no_work_today")       ? Visibility.Visible : Visibility.Collapsed;
        ProgrammeSection.Visibility  = Sec("programme_activities") ? Visibility.Visible : Visibility.Collapsed;
        PersonnelSection.Visibility  = Sec("personnel_on_site")    ? Visibility.Visible : Visibility.Collapsed;
        MaterialsSection.Visibility  = Sec("materials_note")       ? Visibility.Visible : Visibility.Collapsed;
        HsSection.Visibility         = Sec("hs_traffic_env")       ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Load ──────────────────────────────────────────────────────────────────

    private async Task LoadAllAsync()
    {
        // Reads run partly in sequence and partly in parallel; an exception from any step ends the
        // whole load and drops to the catch below.
        try
        {
            _existing = await _read.GetMyEntryAsync(_targetId, _entryDate);
            // Marks the point after which saving stays allowed even if a later step fails.
            _entryLoaded = true;

            if (_existing is not null)
            {
                TxtBody.Text    = _existing.Body ?? "";
                // Weather and the no-work fields load whatever the section map says; the materials
                // note loads only when its section is on.
                TxtWeather.Text = GetFieldString(_existing.Fields, "weather_note");
                if (Sec("materials_note"))
                    TxtMaterials.Text = GetFieldString(_existing.Fields, "material_note");

                // Day-state fields
                bool noWork = GetFieldBool(_existing.Fields, "no_work_today");
                ChkNoWork.IsChecked = noWork;
                // The reason panel is opened here for a stored no-work day; the reason text is
                // filled either way.
                if (noWork)
                    NoWorkReasonPanel.Visibility = Visibility.Visible;
                TxtNoWorkReason.Text = GetFieldString(_existing.Fields, "no_work_reason");
            }

            // Programme activities
            if (Sec("programme_activities") && _site.Target.ProjectId is { } _pid && _pid != Guid.Empty)
            {
                // Only the project's current programme is used; with no programme the activity
                // list stays empty and the no-programme message appears below.
                var programme = await _read.GetCurrentProgrammeAsync(_pid);
                if (programme is not null)
                {
                    _todayActivities = await _read.ListActivitiesForDateAsync(programme.Id, _entryDate);
                }
            }

            // Load existing statuses + personnel in parallel
            var statusTask = _existing is not null && Sec("programme_activities")
                ? _read.ListActivityStatusForEntryAsync(_existing.Id)
                : Task.FromResult(new List<DiaryActivityStatus>());

            // Both lookups start at once. When a section is off or the day has no entry, an
            // already completed empty list stands in its place, so the WhenAll and the Result
            // reads below handle every case the same way.
            var personnelHistoryTask = _existing is not null && Sec("personnel_on_site")
                ? _read.ListPersonnelForEntryAsync(_existing.Id)
                : Task.FromResult(new List<DiaryPersonnel>());

            // After this, reading Result on either task does not block.
            await Task.WhenAll(statusTask, personnelHistoryTask);

            // Build programme activity rows
            if (Sec("programme_activities"))
            {
                var statuses = statusTask.Result;
                // For example, three activities give "(3 today)", and none leaves the count blank.
                TxtActivityCount.Text = _todayActivities.Count == 0
                    ? "" : $"({_todayActivities.Count} today)";

                // Keyed by activity; a duplicate activity ID among stored statuses makes
                // ToDictionary throw, which ends the load in the catch.
                var statusByActivity = statuses.ToDictionary(s => s.ProgrammeActivityId);
                foreach (var activity in _todayActivities)
                {
                    // Activities without a stored status get null, so they build as unticked rows
                    // with empty text.
                    statusByActivity.TryGetValue(activity.Id, out var existing);
                    BuildActivityRow(activity, existing);
                }

                if (_todayActivities.Count == 0)
                    TxtNoProgramme.Visibility = Visibility.Visible;
            }

            // Personnel
            if (Sec("personnel_on_site"))
            {
                // Unlike the activity lists, project personnel are fetched after the parallel
                // wait, and only when a non-empty project ID is set.
                if (_site.Target.ProjectId is { } _projId && _projId != Guid.Empty)
                    _projectPersonnel = await _read.ListProjectPersonnelAsync(_projId);

                var personnelHistory = personnelHistoryTask.Result;
                // Only people on the project list get rows; a stored presence record for someone
                // not listed gets no row, and save leaves it alone.
                var histDict = personnelHistory.ToDictionary(p => p.ProjectPersonnelId);

                foreach (var pp in _projectPersonnel)
                {
                    histDict.TryGetValue(pp.Id, out var existing);
                    BuildPersonnelRow(pp, existing);
                }

                if (_projectPersonnel.Count == 0)
                    TxtNoPersonnel.Visibility = Visibility.Visible;
            }

            // HS/NCR open items
            if (Sec("hs_traffic_env"))
            {
                // Lists open NCRs for the target rather than for the project.
                var ncrs = await _read.ListOpenNcrsForTargetAsync(_targetId);
                BuildHsSection(ncrs);
            }
        }
        catch (Exception ex)
        {
            // Rows built before the failure stay in place and are still saved. The dialog stays
            // open, so once the entry itself has been read the user can still save the header fields.
            Logger.Warn($"EntryEditorDialog.LoadAllAsync failed: {ex.Message}");
            // If the entry read itself failed, save is blocked, because it would build the fields
            // from an empty set instead of the stored ones.
            if (!_entryLoaded)
            {
                BtnSave.IsEnabled = false;
                ShowError("Could not load the existing entry — saving is unavailable. " + ex.Message);
                return;
            }
            ShowError("Could not load existing data — you can still save. " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a new brush from a hex colour string on each call, so every row gets its own brush
    /// objects.
    /// </summary>
    private static SolidColorBrush Br(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    // ── Build programme activity rows ─────────────────────────────────────────

    private void BuildActivityRow(ProjectProgrammeActivity activity, DiaryActivityStatus? existing)
    {
        // Each activity row is a bordered card holding a header line with the Started box and the
        // label, then the description box.
        var border = new Border
        {
            Background          = Br("#2A2A3E"),
            BorderBrush         = Br("#3A3A5E"),
            BorderThickness     = new Thickness(1),
            CornerRadius        = new CornerRadius(4),
            Padding             = new Thickness(12, 10, 12, 10),
            Margin              = new Thickness(0, 0, 0, 6),
        };

        var stack = new StackPanel();

        // Header row: checkbox + activity name
        var headerDock = new DockPanel { LastChildFill = true };

        // Ticked only when the stored status is exactly "started"; any other stored value, or no
        // record, builds it unticked.
        var chkStarted = new CheckBox
        {
            Content    = "Started",
            IsChecked  = existing?.Status == "started",
            FontSize   = 12,
            Margin     = new Thickness(0, 0, 14, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // Docked left, so the label added after it fills the rest of the line.
        DockPanel.SetDock(chkStarted, Dock.Left);

        // With a WBS code the label reads code, two spaces, then name; a blank or whitespace code
        // shows the name alone.
        string label = string.IsNullOrWhiteSpace(activity.WbsCode)
            ? activity.Name
            : $"{activity.WbsCode}  {activity.Name}";

        var lblActivity = new TextBlock
        {
            Text              = label,
            Foreground        = System.Windows.Media.Brushes.White,
            FontSize          = 13,
            FontWeight        = FontWeights.SemiBold,
            TextWrapping      = TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        headerDock.Children.Add(chkStarted);
        headerDock.Children.Add(lblActivity);

        // Description box — always visible
        var descBox = new TextBox
        {
            Background        = Br("#1E1E2E"),
            Foreground        = System.Windows.Media.Brushes.White,
            CaretBrush        = System.Windows.Media.Brushes.White,
            BorderBrush       = Br("#3A3A5E"),
            BorderThickness   = new Thickness(1),
            Padding           = new Thickness(8, 5, 8, 5),
            FontSize          = 12,
            Text              = existing?.ScopeNote ?? "",
            AcceptsReturn     = false,
            TextWrapping      = TextWrapping.Wrap,
            MinHeight         = 32,
            Margin            = new Thickness(0, 7, 0, 0),
        };

        // Placeholder text, shown only while the box is empty, which includes the case where no
        // stored note was loaded.
        var hint = new TextBlock
        {
            Text       = "What are you doing on this activity today?",
            Foreground = Br("#6B7280"),
            FontSize   = 11,
            IsHitTestVisible = false,
            Margin     = new Thickness(9, 6, 0, 0),
            Visibility = string.IsNullOrEmpty(descBox.Text) ? Visibility.Visible : Visibility.Collapsed,
        };
        // Kept in step on every edit, so clearing the box brings the hint back.
        descBox.TextChanged += (_, _) =>
            hint.Visibility = string.IsNullOrEmpty(descBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;

        // Wrap descBox + hint in a Grid so they overlap
        var descGrid = new Grid();
        // Both sit in the grid's single cell; the hint is added second so it draws over the box,
        // and its disabled hit testing lets clicks reach the box underneath.
        descGrid.Children.Add(descBox);
        descGrid.Children.Add(hint);

        stack.Children.Add(headerDock);
        stack.Children.Add(descGrid);

        border.Child = stack;
        ActivitiesHost.Children.Add(border);

        // Registers the row for the edit lock and for save; Guid.Empty marks that no status was
        // stored.
        _activityControls.Add(new ActivityControlSet(
            chkStarted, descBox, activity.Id, existing?.Id ?? Guid.Empty));
    }

    // ── Build personnel rows ──────────────────────────────────────────────────

    private void BuildPersonnelRow(ProjectPersonnel person, DiaryPersonnel? existing)
    {
        var border = new Border
        {
            Background      = Br("#2A2A3E"),
            BorderBrush     = Br("#3A3A5E"),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(4),
            Padding         = new Thickness(12, 8, 12, 8),
            Margin          = new Thickness(0, 0, 0, 5),
        };

        var dock = new DockPanel { LastChildFill = true };

        // Ticked from the stored WasPresent flag, and unticked when there is no record.
        var chk = new CheckBox
        {
            IsChecked   = existing?.WasPresent ?? false,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin      = new Thickness(0, 0, 12, 0),
        };
        DockPanel.SetDock(chk, Dock.Left);

        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text       = person.Name,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize   = 13,
        });
        // A set Role always wins; without one, the fallback text depends on whether the person is
        // internal staff.
        string roleLabel = !person.IsInternalStaff ? (person.Role ?? "External") : (person.Role ?? "Prilebex staff");
        info.Children.Add(new TextBlock
        {
            Text       = roleLabel,
            Foreground = Br("#9CA3AF"),
            FontSize   = 11,
        });

        dock.Children.Add(chk);
        dock.Children.Add(info);

        border.Child = dock;
        PersonnelHost.Children.Add(border);

        // Registered for the edit lock and for save, with Guid.Empty when no presence record was
        // stored.
        _personnelControls.Add(new PersonnelControlSet(
            chk, person.Id, existing?.Id ?? Guid.Empty));
    }

    // ── Build HS/NCR section ──────────────────────────────────────────────────

    private void BuildHsSection(List<DiaryNcr> ncrs)
    {
        // Filter to HS category if available, otherwise show all
        var hsCats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "hs", "health_safety", "traffic", "environmental" };

        // If at least one NCR has a category, only those whose category is in the set, ignoring
        // case, are kept, and uncategorised ones drop out; if none has one, all are shown. For
        // example, categories HS, null and quality keep just the HS item.
        var filtered = ncrs.Any(n => n.Category is not null)
            ? ncrs.Where(n => n.Category is not null && hsCats.Contains(n.Category)).ToList()
            : ncrs; // show all if no category data

        // The empty message appears both for no NCRs at all and when the filter removes every one.
        if (filtered.Count == 0)
        {
            TxtNoHsNcrs.Visibility = Visibility.Visible;
            return;
        }

        // At most ten rows are drawn; items past the tenth are neither shown nor counted anywhere.
        foreach (var ncr in filtered.Take(10))
        {
            var row = new Border
            {
                Background      = Br("#1E1E2E"),
                BorderBrush     = Br("#4B1C1C"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(10, 6, 10, 6),
                Margin          = new Thickness(0, 0, 0, 4),
            };
            var dock = new DockPanel { LastChildFill = true };

            var statusBadge = new Border
            {
                Background      = Br("#7F1D1D"),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(7, 2, 7, 2),
                Margin          = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            statusBadge.Child = new TextBlock
            {
                Text       = ncr.Status?.Replace('_', ' ') ?? "raised",
                Foreground = Br("#FCA5A5"),
                FontSize   = 10,
            };
            // Docked right and added first, so the reference and subject text fills the space to
            // its left.
            DockPanel.SetDock(statusBadge, Dock.Right);

            dock.Children.Add(statusBadge);
            // Prefers the formal reference and falls back to the local one, followed by two spaces
            // and the subject.
            dock.Children.Add(new TextBlock
            {
                Text         = $"{ncr.FormalRef ?? ncr.LocalRef}  {ncr.Subject}",
                Foreground   = Br("#FCA5A5"),
                FontSize     = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            row.Child = dock;
            HsNcrsHost.Children.Add(row);
        }
    }

    // ── Edit window check ─────────────────────────────────────────────────────

    private async Task CheckEditWindowAsync()
    {
        // A failure of the check is only logged, which leaves the dialog editable.
        try
        {
            // When editing is allowed nothing changes; otherwise every input, every built row and
            // the save button are locked.
            bool canEdit = await _read.CanEditOnDateAsync(_entryDate);
            if (!canEdit)
            {
                string window = await _read.GetEditWindowAsync();
                TxtWeather.IsReadOnly  = true;
                TxtBody.IsReadOnly     = true;
                // The no-work and materials controls are locked only when their sections are on,
                // while weather and body are always locked.
                if (Sec("no_work_today"))
                {
                    TxtNoWorkReason.IsReadOnly = true;
                    ChkNoWork.IsEnabled        = false;
                }
                if (Sec("materials_note"))
                    TxtMaterials.IsReadOnly = true;
                foreach (var ctrl in _activityControls)
                {
                    ctrl.ChkStarted.IsEnabled   = false;
                    ctrl.TxtDescription.IsReadOnly = true;
                }
                foreach (var pc in _personnelControls)
                    pc.ChkPresent.IsEnabled = false;

                BtnSave.IsEnabled = false;
                BtnSave.Content   = "Read-only";
                // Reuses the error line as a notice with its own colour; ShowError sets its colour
                // back the next time it runs.
                TxtError.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGoldenrodYellow);
                TxtError.Text       = $"This entry is outside your edit window ({window}). Ask a diary admin to relax the policy.";
                TxtError.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex) { Logger.Warn($"EntryEditorDialog.CheckEditWindowAsync: {ex.Message}"); }
    }

    // ── Save ──────────────────────────────────────────────────────────────────

    private void ChkNoWork_Checked(object sender, RoutedEventArgs e)
        => NoWorkReasonPanel.Visibility = Visibility.Visible;

    private void ChkNoWork_Unchecked(object sender, RoutedEventArgs e)
        => NoWorkReasonPanel.Visibility = Visibility.Collapsed;

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled through every awaited write, so the dialog cannot be saved
        // twice or closed mid-save; they come back only on failure.
        BtnSave.IsEnabled   = false;
        BtnCancel.IsEnabled = false;
        HideError();

        try
        {
            // 1. Upsert the diary entry
            var entry = await _write.EnsureEntryAsync(_targetId, _entryDate);

            // Starting from a copy of the stored fields keeps keys this form does not edit; only
            // the keys set below are overwritten.
            var fields = _existing?.Fields is not null
                ? new Dictionary<string, object>(_existing.Fields)
                : new Dictionary<string, object>();

            fields["weather_note"]   = TxtWeather.Text ?? "";
            // no_work_today is written even when its section is off, and the reason is then
            // blanked. The materials note is replaced only when its section is on; otherwise the
            // stored value is carried over.
            fields["no_work_today"]  = ChkNoWork.IsChecked ?? false;
            fields["no_work_reason"] = Sec("no_work_today") ? (TxtNoWorkReason.Text ?? "") : "";
            if (Sec("materials_note"))
                fields["material_note"] = TxtMaterials.Text ?? "";

            var saved = await _write.UpsertEntryAsync(
                _targetId,
                _entryDate,
                TxtBody.Text ?? "",
                fields);

            SavedEntry = saved;

            // 2. Upsert activity statuses sequentially
            foreach (var ctrl in _activityControls)
            {
                bool started      = ctrl.ChkStarted.IsChecked ?? false;
                bool hadExisting  = ctrl.ExistingStatusId != Guid.Empty;
                bool hasText      = !string.IsNullOrWhiteSpace(ctrl.TxtDescription.Text);

                // An activity with no tick, no stored status and no text is skipped, so untouched
                // rows create no records. One with a stored status is always written, as
                // not_started if unticked.
                if (!started && !hadExisting && !hasText) continue;

                var status = new DiaryActivityStatus
                {
                    Id                   = ctrl.ExistingStatusId,
                    DiaryEntryId         = entry.Id,
                    ProgrammeActivityId  = ctrl.ActivityId,
                    Status               = started ? "started" : "not_started",
                    ScopeNote            = NullIfEmpty(ctrl.TxtDescription.Text),
                    PracticallyFinished  = false,
                };
                // Writes run one at a time in row order; a failure stops the loop, leaving earlier
                // writes saved and later ones unwritten.
                await _write.UpsertActivityStatusAsync(status);
            }

            // 3. Upsert personnel sequentially
            foreach (var ctrl in _personnelControls)
            {
                bool present   = ctrl.ChkPresent.IsChecked ?? false;
                bool hadRecord = ctrl.ExistingDiaryPersonnelId != Guid.Empty;
                // Unticked people without a stored record are skipped; a stored record is
                // rewritten even when unticked, recording WasPresent as false.
                if (!present && !hadRecord) continue;

                var dp = new DiaryPersonnel
                {
                    Id                 = ctrl.ExistingDiaryPersonnelId,
                    DiaryEntryId       = entry.Id,
                    ProjectPersonnelId = ctrl.ProjectPersonnelId,
                    WasPresent         = present,
                };
                await _write.UpsertDiaryPersonnelAsync(dp);
            }

            // Setting DialogResult closes the modal window and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The dialog stays open with the message shown and both buttons enabled again, so the
            // user can retry or cancel.
            Logger.Warn($"EntryEditorDialog.BtnSave_Click: {ex.Message}");
            ShowError(ex.Message);
            BtnSave.IsEnabled   = true;
            BtnCancel.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string GetFieldString(Dictionary<string, object>? fields, string key)
    {
        if (fields is null) return "";
        if (!fields.TryGetValue(key, out var v)) return "";
        // Accepts plain strings and JSON string elements; null gives an empty string, and anything
        // else gives its ToString text, so a boxed 5 gives "5".
        return v switch
        {
            string s            => s,
            System.Text.Json.JsonElement el when el.ValueKind == System.Text.Json.JsonValueKind.String
                                 => el.GetString() ?? "",
            null                => "",
            _                   => v.ToString() ?? "",
        };
    }

    private static bool GetFieldBool(Dictionary<string, object>? fields, string key)
    {
        if (fields is null) return false;
        if (!fields.TryGetValue(key, out var v)) return false;
        // Only a bool, a JSON true or false, or the exact lowercase string "true" count; "True", a
        // number or a missing key all read as false.
        return v switch
        {
            bool b => b,
            System.Text.Json.JsonElement el when el.ValueKind == System.Text.Json.JsonValueKind.True  => true,
            System.Text.Json.JsonElement el when el.ValueKind == System.Text.Json.JsonValueKind.False => false,
            string s  => s == "true",
            _         => false,
        };
    }

    /// <summary>
    /// Whitespace-only input becomes null and other input is trimmed, so "  pour slab " is stored
    /// as "pour slab".
    /// </summary>
    private static string? NullIfEmpty(string s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private void ShowError(string msg)
    {
        // Sets the error colour every time, because CheckEditWindowAsync may have changed it for
        // its notice.
        TxtError.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F87171")!);
        TxtError.Text       = msg;
        TxtError.Visibility = Visibility.Visible;
    }

    private void HideError() => TxtError.Visibility = Visibility.Collapsed;
}
