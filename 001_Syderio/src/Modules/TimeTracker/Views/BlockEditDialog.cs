/*
 * Edits a single TimeBlock in place. The constructor fills the time fields, confidence, activity
 * breakdown, project dropdown, description, additional-time state and stage. It then loads the
 * project's shared stage state in the background. The project picker is a grouped list built by
 * RebuildDropdown and narrowed as the user types. Choosing a project reloads the stage state and
 * the last-description offer, and may copy additional-works settings from that project's last
 * block. Save writes the edits back to the block, then awaits the stage logic while the window is
 * disabled and closing is blocked. Only then does Finish set DialogResult. The caller reads
 * Deleted to tell a delete apart from a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Syderio.Modules.TimeTracker.Services;
using PathDisplay = Syderio.Modules.TimeTracker.Services.PathDisplay;
using Syderio.Models;
using Syderio.Helpers;

namespace Syderio.Modules.TimeTracker.Views;

public partial class BlockEditDialog : Window
{
    /// <summary>
    /// The caller's block is changed directly. Additional-time choices land on it as soon as their
    /// prompt or dialog is accepted; every other field is written only in BtnSave_Click.
    /// </summary>
    private readonly TimeBlock _block;
    /// <summary>
    /// Same list instance the caller passed in, so the entries RebuildDropdown and the old-project
    /// picker add also appear in the caller's list.
    /// </summary>
    private readonly List<ProjectInfo> _allProjects;
    private readonly int _captureIntervalSeconds;
    private readonly Syderio.Services.TimesheetSync? _sync;
    private readonly Data.SyderioDatabase? _db;
    private readonly bool _hasOldProjects;
    /// <summary>
    /// When true, and the dropdown ends up empty, UpdateProjectListStatus shows
    /// _projectListUnavailableText.
    /// </summary>
    private readonly bool _projectListUnavailable;
    private readonly string? _staleSharedDataNotice;
    private readonly string _projectListUnavailableText;
    /// <summary>
    /// Set while code assigns TxtDescription.Text, so TxtDescription_TextChanged does not open the
    /// suggestion popup for text the user did not type.
    /// </summary>
    private bool _suppressDescriptionPopup;
    /// <summary>
    /// Set while ItemsSource is swapped in code, so ProjectTextBox_TextChanged ignores text changes
    /// the ComboBox makes itself during the swap.
    /// </summary>
    private bool _suppressProjectFilter;
    /// <summary>
    /// Set only by BtnDelete_Click, which also closes with a true result, so callers must check
    /// this before treating true as a save.
    /// </summary>
    public bool Deleted { get; private set; }
    /// <summary>
    /// Read in the Loaded handler, so it must be set after construction and before the window is
    /// shown.
    /// </summary>
    public bool OpenProjectDropdownOnLoad { get; set; }
    /// <summary>
    /// The full, unfiltered dropdown list. Filtering builds separate lists and swaps ItemsSource
    /// back to this one afterwards.
    /// </summary>
    private readonly List<ProjectDropdownItem> _dropdownItems = [];
    private Syderio.Modules.Invoice.Services.StageState? _stageState;
    /// <summary>
    /// Non-null only when the project name resolved to an id; TryApplyStageOnSaveAsync does nothing
    /// without it.
    /// </summary>
    private Guid? _stageProjectId;
    private bool _suppressStageHandler;
    /// <summary>
    /// True while the save awaits stage logic; Closing, Finish, Save and Delete all check it.
    /// </summary>
    private bool _saving;
    private bool _closed;
    /// <summary>
    /// Null means no stage: any combo tag of zero or less maps to null.
    /// </summary>
    private int? _pickedStage;
    /// <summary>
    /// Most recent description stored for the selected project, offered through
    /// BtnUseLastDescription.
    /// </summary>
    private string? _lastDescriptionCandidate;

    public BlockEditDialog(TimeBlock block, List<ProjectInfo> projects, List<ActivityRecord> rawActivities, int captureIntervalSeconds = 5, Syderio.Services.TimesheetSync? sync = null, bool hasOldProjects = false, Data.SyderioDatabase? db = null, bool projectListUnavailable = false, string? staleSharedDataNotice = null)
    {
        InitializeComponent();
        _staleSharedDataNotice = staleSharedDataNotice;
        // Captures the designer text before anything can overwrite it, so UpdateProjectListStatus
        // can restore it later.
        _projectListUnavailableText = TxtProjectListStatus.Text;
        _block = block;
        _allProjects = projects;
        _captureIntervalSeconds = captureIntervalSeconds;
        _sync = sync;
        _db = db;
        _hasOldProjects = hasOldProjects;
        _projectListUnavailable = projectListUnavailable;

        // Escape goes through Finish, so it is ignored while a save is running or after the window
        // has closed.
        PreviewKeyDown += (_, ke) => { if (ke.Key == Key.Escape) { ke.Handled = true; Finish(false); } };
        // Cancels any close attempt, such as the title-bar button, while the stage update is still
        // awaiting.
        Closing += (_, ce) => { if (_saving) ce.Cancel = true; };
        // Once closed, Finish and the button handlers stop touching DialogResult.
        Closed += (_, _) => _closed = true;

        // Only the clock time is editable; BtnSave_Click keeps the block's original date.
        TxtStartTime.Text = block.StartTime.ToString("HH:mm");
        TxtEndTime.Text = block.EndTime.ToString("HH:mm");
        TxtDuration.Text = block.DurationText;

        CmbConfidence.SelectedIndex = ActivityBreakdownPresentation.InitialConfidenceIndex(block.Confidence, block.ProjectName);

        if (rawActivities.Count > 0)
            BuildBreakdownPanel(rawActivities);

        // Runs before SelectionChanged is hooked up, so preselecting the block's project does not
        // trigger the additional-works prompt or the stage load in CmbProject_SelectionChanged.
        RebuildDropdown(block.ProjectName);

        // A blank description leaves the box's designer default untouched.
        if (!string.IsNullOrWhiteSpace(block.Description))
            TxtDescription.Text = block.Description;
        // Runs after the description is set, so the offer policy sees the block's current text.
        LoadLastDescriptionOffer(block.ProjectName);

        CmbProject.SelectionChanged += CmbProject_SelectionChanged;
        // The editable text box exists only after the template is applied, so the filter handler
        // is attached on Loaded.
        CmbProject.Loaded += (_, _) =>
        {
            var tb = CmbProject.Template.FindName("PART_EditableTextBox", CmbProject) as TextBox;
            if (tb != null)
                tb.TextChanged += ProjectTextBox_TextChanged;
        };

        Loaded += (_, _) =>
        {
            if (!OpenProjectDropdownOnLoad)
                return;
            // Deferred at Background priority so focusing and opening happen after the window's
            // load processing has run.
            Dispatcher.BeginInvoke(() =>
            {
                CmbProject.Focus();
                CmbProject.IsDropDownOpen = true;
            }, System.Windows.Threading.DispatcherPriority.Background);
        };

        if (block.IsAdditionalTime)
        {
            BtnAdditionalTime.Content = $"Additional Time ({block.AdditionalTimePercent:F0}%)";
            BtnAdditionalTime.Background = System.Windows.Media.Brushes.OrangeRed;
        }

        // The block's own stage wins. LoadStageStateAsync fills the combo from the project's
        // current stage only when the block has none.
        if (block.Stage.HasValue)
            SelectStageInCombo(block.Stage.Value);

        // Not awaited; LoadStageStateAsync catches and logs its own exceptions.
        if (!string.IsNullOrWhiteSpace(block.ProjectName))
            _ = LoadStageStateAsync(block.ProjectName);
    }

    /// <summary>
    /// Selects the combo item whose string Tag parses to the given stage and sets _pickedStage to
    /// match, with tags of zero or less meaning null. If no tag matches, it falls back to index 0
    /// and null. For example, stage 3 with a "3" item sets 3, and an unlisted stage 9 gives index 0
    /// and null. The handler is suppressed because setting SelectedItem raises
    /// StageCombo_SelectionChanged.
    /// </summary>
    private void SelectStageInCombo(int stage)
    {
        _suppressStageHandler = true;
        foreach (System.Windows.Controls.ComboBoxItem item in StageCombo.Items)
        {
            if (item.Tag is string text && int.TryParse(text, out int n) && n == stage)
            {
                StageCombo.SelectedItem = item;
                _pickedStage = stage <= 0 ? null : stage;
                _suppressStageHandler = false;
                return;
            }
        }
        StageCombo.SelectedIndex = 0;
        _pickedStage = null;
        _suppressStageHandler = false;
    }

    /// <summary>
    /// Clears the highlight, note, cached state and project id first, so switching projects never
    /// leaves the previous project's stage data behind. It returns early, with everything still
    /// cleared, when the app services are missing or the name has no id. Otherwise it fetches the
    /// shared stage state and highlights a pending proposal.
    /// </summary>
    private async System.Threading.Tasks.Task LoadStageStateAsync(string projectName)
    {
        StageHighlightBorder.BorderBrush = Brushes.Transparent;
        StageProposalNote.Visibility = Visibility.Collapsed;
        _stageState = null;
        _stageProjectId = null;
        try
        {
            var app = System.Windows.Application.Current as App;
            var stageService = app?.ProjectStageService;
            var lookup = app?.ProjectNameLookup;
            if (stageService == null || lookup == null) return;

            var id = lookup.TryGetIdByName(projectName);
            if (!id.HasValue) return;
            _stageProjectId = id.Value;
            var state = await stageService.GetStateAsync(id.Value);
            _stageState = state;

            // Fills the combo only when the block itself has no stage, matching the rule in the
            // constructor.
            if (!_block.Stage.HasValue && state.CurrentStage.HasValue)
                SelectStageInCombo(state.CurrentStage.Value);

            var me = app?.Supabase?.CurrentUser?.Id;
            // The proposal note appears only when someone other than the signed-in user proposed
            // the stage. If the current user id does not parse as a Guid, no note is shown.
            if (state.ProposedStage.HasValue && state.ProposedBy.HasValue && Guid.TryParse(me, out var meGuid) && state.ProposedBy.Value != meGuid)
            {
                StageHighlightBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(251, 191, 36));
                StageProposalNote.Visibility = Visibility.Visible;
                var who = state.ProposedByName ?? "Someone";
                var stageName = Syderio.Modules.Invoice.Models.CyvenixStages.ShortName(state.ProposedStage!.Value);
                // ProposedAt is converted to local time before formatting; a missing date reads as
                // "recently".
                var when = state.ProposedAt.HasValue ? state.ProposedAt.Value.ToLocalTime().ToString("dd MMM yyyy") : "recently";
                StageProposalNote.Text = $"⚠ {who} proposed {stageName} on {when}. " +
                    "Confirm by selecting that stage if you agree.";
            }
        }
        catch (Exception ex) { Logger.Warn("LoadStageStateAsync failed: " + ex.Message); }
    }

    /// <summary>
    /// Records the user's pick. This is skipped while SelectStageInCombo changes the selection,
    /// since that method sets _pickedStage itself.
    /// </summary>
    private void StageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStageHandler) return;
        if (StageCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item
            && item.Tag is string text && int.TryParse(text, out int n))
        {
            // Tags of zero or less mean "no stage".
            _pickedStage = n <= 0 ? null : n;
        }
    }

    /// <summary>
    /// After a real project is picked from a filtered list, the full list is restored. Without
    /// _sync, nothing else happens: no stage load, no description offer and no additional-works
    /// prompt.
    /// </summary>
    private void CmbProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbProject.SelectedItem is ProjectDropdownItem filterSelected && filterSelected.Project != null)
        {
            _suppressProjectFilter = true;
            CmbProject.ItemsSource = _dropdownItems;
            _suppressProjectFilter = false;
        }

        if (_sync == null) return;

        if (CmbProject.SelectedItem is ProjectDropdownItem selected)
        {
            // The old-projects link is a command, not a value. The selection is cleared, which
            // re-enters this handler with null and does nothing. RebuildDropdown then preselects
            // the chosen project, which re-enters again and runs the normal project branch below.
            if (selected.IsOldProjectsLink)
            {
                CmbProject.SelectedItem = null;
                var oldDialog = new OldProjectPickerDialog(_sync.GetInactiveProjects()) { Owner = this };
                if (oldDialog.ShowDialog() == true && oldDialog.SelectedProject != null)
                {
                    var oldProj = new ProjectInfo { Name = oldDialog.SelectedProject };
                    // Case-insensitive check so a differently cased name is not added twice.
                    if (!_allProjects.Any(p => p.Name.Equals(oldProj.Name, StringComparison.OrdinalIgnoreCase)))
                        _allProjects.Add(oldProj);
                    RebuildDropdown(oldProj.Name);
                }
            }
            else if (!selected.IsSeparator && selected.Project != null)
            {
                _ = LoadStageStateAsync(selected.Project.Name);
                LoadLastDescriptionOffer(selected.Project.Name);
                // Offered only when the block is not already additional time. Accepting copies the
                // percentage, reason, instructor and description from the project's last block.
                if (_db != null && !_block.IsAdditionalTime)
                {
                    var last = _db.GetLastBlockForProject(selected.Project.Name);
                    if (last != null && last.IsAdditionalTime)
                    {
                        var msg = $"This project's last block was additional works ({last.AdditionalTimePercent:F0}%, " +
                                  $"instructed by {last.AdditionalTimeInstructor}).\n\n" +
                                  $"Is this block also additional works?";
                        if (MessageBox.Show(msg, "Additional Works", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            _block.IsAdditionalTime = true;
                            _block.AdditionalTimePercent = last.AdditionalTimePercent;
                            _block.AdditionalTimeReason = last.AdditionalTimeReason;
                            _block.AdditionalTimeInstructor = last.AdditionalTimeInstructor;
                            _block.AdditionalTimeDescription = last.AdditionalTimeDescription;
                            BtnAdditionalTime.Content = $"Additional Time ({last.AdditionalTimePercent:F0}%)";
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks up the last description only when a project name and _sync are both present; otherwise
    /// the candidate is cleared and the button hides.
    /// </summary>
    private void LoadLastDescriptionOffer(string? projectName)
    {
        _lastDescriptionCandidate = !string.IsNullOrWhiteSpace(projectName) && _sync != null
            ? _sync.GetLastDescription(projectName) : null;
        RefreshLastDescriptionOffer();
    }

    /// <summary>
    /// DescriptionSuggestionPolicy decides from the current text and the candidate. A null offer
    /// hides the button and blanks its label.
    /// </summary>
    private void RefreshLastDescriptionOffer()
    {
        var offer = Syderio.Services.DescriptionSuggestionPolicy.Offer(TxtDescription.Text, _lastDescriptionCandidate);
        BtnUseLastDescription.Visibility = offer == null ? Visibility.Collapsed : Visibility.Visible;
        TxtUseLastDescription.Text = offer == null ? "" : "Use last description: " + offer;
    }

    private void BtnUseLastDescription_Click(object sender, RoutedEventArgs e)
    {
        // Recomputed at click time because the text may have changed since the button was shown.
        var offer = Syderio.Services.DescriptionSuggestionPolicy.Offer(TxtDescription.Text, _lastDescriptionCandidate);
        if (offer == null) return;
        _suppressDescriptionPopup = true;
        TxtDescription.Text = offer;
        _suppressDescriptionPopup = false;
        // Puts the caret at the end so typing continues after the inserted text.
        TxtDescription.CaretIndex = TxtDescription.Text.Length;
        RefreshLastDescriptionOffer();
    }

    /// <summary>
    /// The last-description offer is refreshed on every change, including changes made in code. The
    /// suggestion popup needs _sync and a real project chosen in the dropdown; text typed into the
    /// project box alone does not count.
    /// </summary>
    private void TxtDescription_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshLastDescriptionOffer();
        if (_suppressDescriptionPopup || _sync == null) return;

        string? projName = null;
        if (CmbProject.SelectedItem is ProjectDropdownItem sel && !sel.IsSeparator && sel.Project != null)
            projName = sel.Project.Name;
        if (string.IsNullOrWhiteSpace(projName)) return;

        var typed = TxtDescription.Text.Trim();
        if (typed.Length < 1) { DescriptionPopup.IsOpen = false; return; }

        // Asks for up to five recent descriptions and keeps those containing the typed text,
        // ignoring case. For example, "draw" keeps "Drawings revision".
        var suggestions = _sync.GetRecentDescriptions(projName, 5)
            .Where(d => d.Contains(typed, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (suggestions.Count > 0)
        {
            DescriptionSuggestions.ItemsSource = suggestions;
            DescriptionPopup.IsOpen = true;
        }
        else
        {
            DescriptionPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Copies the chosen suggestion into the box under the suppress flag, so the popup does not
    /// reopen on that change.
    /// </summary>
    private void DescriptionSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DescriptionSuggestions.SelectedItem is string desc)
        {
            _suppressDescriptionPopup = true;
            TxtDescription.Text = desc;
            _suppressDescriptionPopup = false;
            DescriptionPopup.IsOpen = false;
            TxtDescription.CaretIndex = TxtDescription.Text.Length;
        }
    }

    /// <summary>
    /// Builds, in order: the preselected name plus a separator if it is not a known project; the
    /// five projects with the highest UsageCount; a separator; then every project, grouped under
    /// company and department headers; and finally the old-projects link. The top five therefore
    /// appear twice. ItemsSource is detached first because the plain list is cleared in place, and
    /// reassigning the same instance would not make the ComboBox re-read it.
    /// </summary>
    private void RebuildDropdown(string? preselect)
    {
        _suppressProjectFilter = true;
        CmbProject.ItemsSource = null;
        _suppressProjectFilter = false;
        _dropdownItems.Clear();

        if (!string.IsNullOrWhiteSpace(preselect) &&
            !_allProjects.Any(p => p.Name.Equals(preselect, StringComparison.OrdinalIgnoreCase)))
        {
            var autoProj = new ProjectInfo { Name = preselect, IsManual = false };
            // Also inserted into _allProjects, so the name shows in the sorted sections and
            // BtnSave_Click's typed-name match can find it.
            _allProjects.Insert(0, autoProj);
            _dropdownItems.Add(new ProjectDropdownItem { Project = autoProj });
            _dropdownItems.Add(new ProjectDropdownItem { IsSeparator = true });
        }

        foreach (var p in _allProjects.OrderByDescending(p => p.UsageCount).Take(5))
            _dropdownItems.Add(new ProjectDropdownItem { Project = p });

        // Blank companies sort under the key "zzz", which places them after named companies. For
        // example, "Acme", blank and "Beta" come out as Acme, Beta, blank.
        var remaining = _allProjects
            .OrderBy(p => string.IsNullOrWhiteSpace(p.Company) ? "zzz" : p.Company, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Department, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (remaining.Count > 0)
        {
            _dropdownItems.Add(new ProjectDropdownItem { IsSeparator = true });
            // Starting from "" means a leading blank-company group gets neither a header nor an
            // extra separator. Later groups get a separator, and named ones also get a company
            // header.
            string? lastCompany = "";
            string? lastDept = "";

            foreach (var p in remaining)
            {
                var company = string.IsNullOrWhiteSpace(p.Company) ? "" : p.Company;
                var dept = string.IsNullOrWhiteSpace(p.Department) ? "" : p.Department;

                if (!company.Equals(lastCompany, StringComparison.OrdinalIgnoreCase))
                {
                    if (lastCompany != "") _dropdownItems.Add(new ProjectDropdownItem { IsSeparator = true });
                    if (company != "")
                        _dropdownItems.Add(new ProjectDropdownItem { IsCompanyHeader = true, GroupHeaderText = company });
                    lastCompany = company;
                    // Reset so a department name that repeats under a new company still gets its
                    // own header.
                    lastDept = "";
                }

                // Projects with a blank department get no department header.
                if (dept != "" && !dept.Equals(lastDept, StringComparison.OrdinalIgnoreCase))
                {
                    _dropdownItems.Add(new ProjectDropdownItem { IsGroupHeader = true, GroupHeaderText = dept });
                    lastDept = dept;
                }

                _dropdownItems.Add(new ProjectDropdownItem { Project = p });
            }
        }

        if (_hasOldProjects)
        {
            _dropdownItems.Add(new ProjectDropdownItem { IsSeparator = true });
            _dropdownItems.Add(new ProjectDropdownItem { IsOldProjectsLink = true });
        }

        CmbProject.ItemsSource = _dropdownItems;

        if (!string.IsNullOrWhiteSpace(preselect))
        {
            // FirstOrDefault finds the earliest copy, meaning the auto-added entry or the top-five
            // entry, rather than the one in the grouped section.
            var match = _dropdownItems.FirstOrDefault(i =>
                i.Project != null && i.Project.Name.Equals(preselect, StringComparison.OrdinalIgnoreCase));
            if (match != null) CmbProject.SelectedItem = match;
        }

        UpdateProjectListStatus();
    }

    /// <summary>
    /// Shows the unavailability text only when the list is empty and the caller flagged it.
    /// Otherwise it shows the stale-data notice if there is one, and hides the line when there is
    /// neither.
    /// </summary>
    private void UpdateProjectListStatus()
    {
        if (_dropdownItems.Count == 0 && _projectListUnavailable)
        {
            TxtProjectListStatus.Text = _projectListUnavailableText;
            TxtProjectListStatus.Visibility = Visibility.Visible;
            return;
        }

        if (!string.IsNullOrWhiteSpace(_staleSharedDataNotice))
        {
            TxtProjectListStatus.Text = _staleSharedDataNotice;
            TxtProjectListStatus.Visibility = Visibility.Visible;
            return;
        }

        TxtProjectListStatus.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Filters the dropdown by a case-insensitive substring of project names. Empty text restores
    /// and opens the full list. If nothing matches, the full list comes back and the open state is
    /// left as it was. Otherwise headers are kept only above matching projects, and the
    /// old-projects link is always kept. For example, "bri" matching "Bridge St" (a top-five entry
    /// in Acme, Civil) gives Bridge St, separator, Acme, Civil, Bridge St, then the link.
    /// </summary>
    private void ProjectTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressProjectFilter) return;
        if (sender is not TextBox tb) return;
        var text = tb.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(text))
        {
            CmbProject.ItemsSource = _dropdownItems;
            CmbProject.IsDropDownOpen = _dropdownItems.Count > 0;
            return;
        }

        // Collects matching names first; the second pass keeps every dropdown entry whose name is
        // in the set.
        var matchNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _dropdownItems)
        {
            if (item.Project != null && item.Project.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                matchNames.Add(item.Project.Name);
        }

        if (matchNames.Count == 0)
        {
            CmbProject.ItemsSource = _dropdownItems;
            return;
        }

        var filtered = new List<ProjectDropdownItem>();
        ProjectDropdownItem? pendingCompany = null;
        ProjectDropdownItem? pendingDept = null;

        foreach (var item in _dropdownItems)
        {
            if (item.IsCompanyHeader)
            {
                pendingCompany = item;
                pendingDept = null;
                continue;
            }
            if (item.IsGroupHeader)
            {
                pendingDept = item;
                continue;
            }
            if (item.IsSeparator) continue;
            if (item.IsOldProjectsLink) { filtered.Add(item); continue; }
            if (item.Project == null || !matchNames.Contains(item.Project.Name)) continue;

            // Headers wait in pending variables and are emitted just before the first match
            // beneath them. A separator is added only when something precedes the header.
            if (pendingCompany != null)
            {
                if (filtered.Count > 0)
                    filtered.Add(new ProjectDropdownItem { IsSeparator = true });
                filtered.Add(pendingCompany);
                pendingCompany = null;
            }
            if (pendingDept != null)
            {
                filtered.Add(pendingDept);
                pendingDept = null;
            }

            filtered.Add(item);
        }

        _suppressProjectFilter = true;
        CmbProject.ItemsSource = filtered;
        CmbProject.IsDropDownOpen = filtered.Count > 0;
        _suppressProjectFilter = false;
        // Moves the caret to the end, since swapping ItemsSource can move it while the user is
        // typing.
        tb.CaretIndex = tb.Text.Length;
    }

    /// <summary>
    /// Whole minutes plus leftover seconds from 60 up: 125 gives "2m 5s" and 60 gives "1m 0s".
    /// Values under 60, including zero, print as plain seconds.
    /// </summary>
    private static string FormatSeconds(int totalSeconds)
    {
        if (totalSeconds >= 60)
        {
            var mins = totalSeconds / 60;
            var secs = totalSeconds % 60;
            return $"{mins}m {secs}s";
        }
        return $"{totalSeconds}s";
    }

    /// <summary>
    /// Adds one grid row per breakdown entry, in the order ActivityBreakdownPresentation returns
    /// them. Each row has an app badge, a label and a time column. Paths are shortened with the
    /// database when one is available.
    /// </summary>
    private void BuildBreakdownPanel(List<ActivityRecord> rawActivities)
    {
        var breakdown = ActivityBreakdownPresentation.BuildBreakdown(
            rawActivities, _captureIntervalSeconds, path => PathDisplay.Shorten(path, _db));

        int row = 0;
        foreach (var entry in breakdown)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badge = MainWindow.CreateAppBadge(entry.Detail, 18);
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            TextBlock appText;
            // Only the first two rows get a bold label and, when present, a second smaller detail
            // line; later rows show a single centred label.
            if (row < 2)
            {
                var textPanel = new StackPanel();
                textPanel.Children.Add(new TextBlock
                {
                    Text = entry.Label,
                    FontSize = 11,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                if (!string.IsNullOrWhiteSpace(entry.SecondaryDetail))
                {
                    textPanel.Children.Add(new TextBlock
                    {
                        Text = entry.SecondaryDetail,
                        FontSize = 9,
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(130, 140, 150)),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 0, 0, 2)
                    });
                }
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);
            }
            else
            {
                appText = new TextBlock
                {
                    Text = entry.Label,
                    FontSize = 11,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(appText, 1);
                grid.Children.Add(appText);
            }

            var timeText = new TextBlock
            {
                Text = FormatSeconds(entry.Seconds),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 163, 175)),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(timeText, 2);

            grid.Children.Add(timeText);

            BreakdownPanel.Children.Add(grid);
            row++;
        }
    }

    /// <summary>
    /// Uses the selected project's name, or the block's own name when nothing real is selected. The
    /// dialog opens prefilled with the block's current values. Accepting writes them to the block
    /// straight away, not at Save.
    /// </summary>
    private void BtnAdditionalTime_Click(object sender, RoutedEventArgs e)
    {
        string? projName = null;
        if (CmbProject.SelectedItem is ProjectDropdownItem sel && !sel.IsSeparator && sel.Project != null)
            projName = sel.Project.Name;
        projName ??= _block.ProjectName;

        var dlg = new AdditionalTimeDialog(
            _block.AdditionalTimePercent,
            _block.AdditionalTimeReason ?? "",
            _block.AdditionalTimeInstructor ?? "",
            _block.AdditionalTimeDescription ?? "",
            projName,
            _sync
        ) { Owner = this };

        if (dlg.ShowDialog() == true)
        {
            _block.IsAdditionalTime = true;
            _block.AdditionalTimePercent = dlg.Percentage;
            _block.AdditionalTimeReason = dlg.Reason;
            _block.AdditionalTimeInstructor = dlg.Instructor;
            _block.AdditionalTimeDescription = dlg.Description;
            BtnAdditionalTime.Content = $"Additional Time ({dlg.Percentage:F0}%)";
            BtnAdditionalTime.Background = System.Windows.Media.Brushes.OrangeRed;
        }
    }

    /// <summary>
    /// Single exit point. Setting DialogResult closes the dialog, and the call is ignored while a
    /// save is running or after the window has closed.
    /// </summary>
    internal void Finish(bool result)
    {
        if (_saving || _closed) return;
        DialogResult = result;
    }

    /// <summary>
    /// A selected project wins. Otherwise the typed text must match a known project exactly,
    /// ignoring case. With no match, a warning appears and the block is left unchanged.
    /// </summary>
    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_saving || _closed) return;
        var selected = CmbProject.SelectedItem as ProjectDropdownItem;
        if (selected is { IsSeparator: false, Project: not null })
        {
            _block.ProjectName = selected.Project.Name;
        }
        else
        {
            var typed = (CmbProject.Text ?? "").Trim();
            var match = _allProjects.FirstOrDefault(p => p.Name.Equals(typed, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                _block.ProjectName = match.Name;
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Please pick a project from the dropdown. New projects can only be added via menu → Projects and Personnel.",
                    "No project selected",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
        }
        // Index 0 maps to "Auto", 1 to "Uncertain", and anything else, including -1, to "Unknown".
        _block.Confidence = CmbConfidence.SelectedIndex == 0 ? "Auto" : CmbConfidence.SelectedIndex == 1 ? "Uncertain" : "Unknown";
        _block.IsConfirmed = true;
        _block.Description = TxtDescription.Text?.Trim() ?? "";

        // Only the time of day is parsed and added to the block's original date, so "9:30" becomes
        // 09:30 on that same day. Text that does not parse leaves the time as it was.
        if (TimeSpan.TryParse(TxtStartTime.Text, out var newStart))
            _block.StartTime = _block.StartTime.Date + newStart;
        if (TimeSpan.TryParse(TxtEndTime.Text, out var newEnd))
            _block.EndTime = _block.EndTime.Date + newEnd;

        _block.Stage = _pickedStage;

        // The window is disabled and _saving is set so Escape, Delete and window closing are all
        // refused while the stage logic awaits. The flag is cleared in finally before Finish,
        // since Finish refuses to run while it is set.
        _saving = true;
        IsEnabled = false;
        try { await TryApplyStageOnSaveAsync(); }
        finally
        {
            _saving = false;
            IsEnabled = true;
        }
        Finish(true);
    }

    /// <summary>
    /// Needs a picked stage, a resolved project id, the database and the stage service. It skips
    /// when the pick already equals the current stage and no proposal is pending. A local counter
    /// per project, user and stage means the prompt appears only from the second pick on, and never
    /// again once a decision is stored. Exceptions are logged so the save still closes the dialog.
    /// </summary>
    private async System.Threading.Tasks.Task TryApplyStageOnSaveAsync()
    {
        try
        {
            if (!_pickedStage.HasValue || !_stageProjectId.HasValue || _db == null) return;
            var app = System.Windows.Application.Current as App;
            var stageService = app?.ProjectStageService;
            if (stageService == null) return;

            // With no cached state, CurrentStage is null, the comparison is false, and processing
            // continues.
            if (_stageState?.CurrentStage == _pickedStage.Value
                && _stageState?.ProposedStage == null)
                return;

            if (!Guid.TryParse(app?.Supabase?.CurrentUser?.Id, out var pid)) return;
            var current = _stageState?.CurrentStage;
            var choiceCount = _db.IncrementStageChoiceCounter(_stageProjectId.Value, pid, _pickedStage.Value, current);

            // Any stored decision, yes or no, ends the flow, so the user is asked at most once per
            // stage.
            if (!string.IsNullOrEmpty(choiceCount.Decision)) return;
            if (choiceCount.PickCount < 2) return;

            var name = _block.ProjectName ?? "this project";
            var stageName = Syderio.Modules.Invoice.Models.CyvenixStages.ShortName(_pickedStage.Value);
            var result = System.Windows.MessageBox.Show(
                $"You've now booked {stageName} on \"{name}\" twice.\n\n" +
                "Mark this as the project's stage going forward?\n\n" +
                "Yes — record the change (a second team member confirming the same stage will officially advance the project).\n" +
                "No — keep your time entries on this stage but don't change the project's stage.",
                "Project stage",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            if (result == System.Windows.MessageBoxResult.No)
            {
                // "No" keeps the block's stage but is recorded, so this stage is not prompted
                // again.
                _db.SetStageChoiceDecision(_stageProjectId.Value, pid, _pickedStage.Value, "no");
                return;
            }
            var outcome = await stageService.ApplyStageAsync(_stageProjectId.Value, _pickedStage.Value, pid);
            // The "yes" decision is stored only after ApplyStageAsync returns. If the apply
            // throws, the choice stays undecided and the prompt can return on a later save.
            _db.SetStageChoiceDecision(_stageProjectId.Value, pid, _pickedStage.Value, "yes");
            // Only the Proposed and Confirmed outcomes produce a message; any other outcome stays
            // silent.
            var msg = outcome switch
            {
                Syderio.Modules.Invoice.Services.StageActionResult.Proposed =>
                    $"Recorded — {stageName} is now the proposed stage on \"{name}\". " +
                    "Another team member confirming the same stage will officially advance it.",
                Syderio.Modules.Invoice.Services.StageActionResult.Confirmed =>
                    $"Confirmed — \"{name}\" advanced to {stageName}. " +
                    "Tasks sent to PMs and Finance.",
                _ => string.Empty,
            };
            if (!string.IsNullOrEmpty(msg))
                System.Windows.MessageBox.Show(msg, "Project stage",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Logger.Warn("TryApplyStageOnSave: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens the list whenever the project box gains focus.
    /// </summary>
    private void CmbProject_GotFocus(object sender, RoutedEventArgs e)
    {
        if (!CmbProject.IsDropDownOpen)
            CmbProject.IsDropDownOpen = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Finish(false);
    }

    /// <summary>
    /// The flags are checked again after the confirmation, because the message box runs its own
    /// message loop while it is open. Finish(true) then closes the dialog with Deleted already set.
    /// </summary>
    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_saving || _closed) return;
        if (System.Windows.MessageBox.Show("Delete this time block?", "Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            if (_saving || _closed) return;
            Deleted = true;
            Finish(true);
        }
    }

}
