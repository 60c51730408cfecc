/*
 * Builds the FarmGent diary view, loads the chosen day from the cloud, and keeps the date
 * controls, the section list and the entry list in step with it. The constructor fills the
 * sections and timers and opens a blank entry. After that, RefreshAsync is the central path: it
 * reads the day (and, when asked, the farm-wide records) at the same time, drops results from
 * reads that a newer one has overtaken, sets the online notice and then redraws everything. The
 * shared _building flag keeps selection-changed handlers quiet while the code sets selections
 * itself. Handlers that switch date, section or entry ask ConfirmLeaveAsync first and run inside
 * SafeAsync, so any exception becomes a status message.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Syderio.Helpers;
using Syderio.Modules.FarmGent.Models;
using Syderio.Modules.FarmGent.Services;
using MessageBox = System.Windows.MessageBox;

namespace Syderio.Modules.FarmGent.Views;

public partial class FarmGentView
{
    /// <summary>
    /// Busy also counts, so leaving while a save or load is running is treated like leaving unsaved
    /// edits.
    /// </summary>
    public bool HasUnsavedChanges => _dirty || _detailEditing || _busy;

    // ---- the day and the entry currently open -------------------------------------------
    private bool _online = true;

    private readonly List<FrameworkElement> _inputs = new();
    private readonly Dictionary<string, TextBlock> _errorLabels = new(StringComparer.Ordinal);
    private string _autoUnit = "";

    /// <summary>
    /// RenderEntries looks this id up with First, so it must always be the id of one of
    /// FarmGentRules.Screens.
    /// </summary>
    private string _section = FarmGentRules.Screens[0].Id;
    private Guid _entryId = Guid.NewGuid();
    private JsonObject _values = new();
    private Dictionary<string, string> _errors = new(StringComparer.Ordinal);

    private readonly ObservableCollection<SectionItem> _sectionItems = new();

    // ---- the farm-wide records each step consults ---------------------------------------
    private List<FarmRow> _stockRows = new();
    private List<FarmRow> _weightRows = new();
    /// <summary>
    /// Filled by LoadCachesAsync; Names falls back to an empty list for a kind that is missing, for
    /// instance after the records failed to load.
    /// </summary>
    private readonly Dictionary<FarmGentSuggestions.Kind, List<string>> _names = new();

    // ---- photos ---------------------------------------------------------------------------
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> _thumbCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, byte[]> _cloudBytes = new();
    /// <summary>
    /// Keyed by picture id and pixel size, so the same picture at two sizes is cached as two
    /// thumbnails.
    /// </summary>
    private readonly Dictionary<(Guid Id, int Px), System.Windows.Media.Imaging.BitmapSource> _cloudThumbs = new();
    private readonly HashSet<Guid> _requestedPictures = new();

    public FarmGentView(FarmGentService service, FarmMembership farm, Guid me, string myName,
        bool showQFolder = true)
    {
        InitializeComponent();
        _service = service;
        _farm = farm;
        _me = me;
        // A null name is stored as an empty string.
        _myName = myName ?? "";
        _showQFolder = showQFolder;
        if (!_showQFolder)
            BtnTabQ.Visibility = Visibility.Collapsed;
        // The given farm is adopted only when the service has no membership yet; an existing one
        // is kept.
        if (_service.Membership is null) _service.UseMembership(farm);

        _today = FarmGentDayLabel.SastToday();
        _date = _today;

        TxtFarm.Text = $"{farm.FarmName}, {RoleText(farm)}";

        foreach (FarmScreen screen in FarmGentRules.Screens)
            _sectionItems.Add(new SectionItem(screen.Id, screen.Label));
        LstSections.ItemsSource = _sectionItems;
        // _building stops this programmatic selection from running LstSections_SelectionChanged
        // and its leave check.
        _building = true;
        LstSections.SelectedIndex = 0;
        _building = false;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Every 60 seconds the day is reread without touching the open form or rereading the
        // farm-wide records.
        _timer.Tick += async (_, _) => await SafeAsync(() => RefreshAsync(keepForm: true, reloadCaches: false));
        _cloudTimer = new DispatcherTimer { Interval = CloudPollEvery };
        _cloudTimer.Tick += async (_, _) => await SafeAsync(CloudPollAsync);

        TxtQPath.Text = _service.QFolder ?? "No Q folder is known for this farm.";

        ShowNewEntry();
        UpdateDayControls();
    }

    /// <summary>
    /// Any role other than "owner" or "supervisor", null included, reads as look only.
    /// </summary>
    private static string RoleText(FarmMembership farm) => farm.Role switch
    {
        "owner" => "owner (may correct any day)",
        "supervisor" => "supervisor",
        _ => "look only",
    };

    // ---- load / refresh ------------------------------------------------------------------
    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        _timer.Start();
        // On the first load, _loadedOnce is false, so the call opens the default entry and reads
        // the farm-wide records; later loads keep the form and skip them.
        await SafeAsync(() => RefreshAsync(keepForm: _loadedOnce, reloadCaches: !_loadedOnce));
    }

    private void View_Unloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        _cloudTimer.Stop();
    }

    /// <summary>
    /// Catches every exception, logs its type and message, and shows a warning; the call then
    /// returns normally, so callers cannot see that it failed.
    /// </summary>
    private async Task SafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Logger.Warn($"FarmGent: {ex.GetType().Name}: {ex.Message}");
            SetStatus($"Something went wrong: {ex.Message}", warn: true);
        }
    }

    /// <summary>Only the cloud being out of reach goes into look only. A code slip is a message, not a
    /// mode.</summary>
    private static bool IsCloudError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or FarmGentServiceException or JsonException
            or InvalidOperationException or IOException;

    /// <summary>Reads the chosen day from the cloud. keepForm says leave an open entry alone; reloadCaches
    /// rereads the farm-wide records the form's pickers and checks lean on.
    ///
    /// Returns whether the cloud was reached: false said only that THIS read failed, so a retry button
    /// must look at what it returns, not at the shared online flag, which any later read can flip back.</summary>
    private async Task<bool> RefreshAsync(bool keepForm, bool reloadCaches, Guid? openId = null)
    {
        // Each call takes a new number. If call 5 is still awaiting when call 6 starts, call 5
        // later finds 5 != 6 and leaves all state to call 6.
        int version = ++_loadVersion;
        // Moves 'today' forward first, so a read after midnight targets the current date.
        RollOverMidnight();
        DateOnly date = _date;
        bool reached;
        try
        {
            Task<FarmDay> dayTask = _service.ReadDayAsync(date);
            // Both reads are started before either is awaited, so they run at the same time; the
            // records load when asked or when nothing has loaded yet.
            Task cacheTask = reloadCaches || !_loadedOnce ? LoadCachesAsync() : Task.CompletedTask;
            FarmDay day = await dayTask;
            try { await cacheTask; }
            catch (Exception cacheEx) when (IsCloudError(cacheEx))
            {
                // The suggestion lists are optional; the diary still opens without them.
                Logger.Warn($"FarmGent could not read the farm-wide records: {cacheEx.Message}");
            }

            // Reports true because the cloud answered, even though this result is thrown away.
            if (version != _loadVersion) return true;   // a newer read has taken over
            _day = day;
            _loadedOnce = true;
            SetOnline(true);
            reached = true;
        }
        catch (Exception ex) when (IsCloudError(ex))
        {
            if (version != _loadVersion) return false;
            Logger.Warn($"FarmGent could not read {FarmGentDayLabel.Format(date)}: {ex.Message}");
            // A failed read keeps the old day only when it is the same date.
            if (_day != null && _day.Date != date) _day = null;   // do not show another day's entries
            SetOnline(false, ex.Message);
            reached = false;
        }

        // Redrawing runs after both success and failure, so the screen always matches _day and the
        // online flag.
        UpdateDayControls();
        UpdateSectionCounts();
        RenderEntries();
        if (!keepForm) OpenDefaultEntry(openId);
        else if (!_dirty) FollowOpenEntry();   // the open copy catches up with the cloud
        UpdateEditState();
        RenderDaySummary();
        RenderLists();
        // The report is redrawn only while its tab is showing.
        if (QPanel.Visibility == Visibility.Visible) await RenderReportAsync();
        return reached;
    }

    private async Task LoadCachesAsync()
    {
        // Work, crops and tools are read for the past year; stock and weights are read with no
        // date bound because _stockRows and _weightRows need every row.
        DateOnly since = _today.AddDays(-365);
        Task<List<FarmRecord>> work = _service.ReadEntityAsync("work", since);
        Task<List<FarmRecord>> crops = _service.ReadEntityAsync("crops", since);
        Task<List<FarmRecord>> tools = _service.ReadEntityAsync("tools", since);
        Task<List<FarmRecord>> stock = _service.ReadEntityAsync("stock");
        Task<List<FarmRecord>> weights = _service.ReadEntityAsync("weights");
        // If any read fails, WhenAll throws before the assignments below, so the earlier lists
        // stay as they were.
        await Task.WhenAll(work, crops, tools, stock, weights);

        _stockRows = stock.Result.Select(r => r.ToRow()).ToList();
        _weightRows = weights.Result.Select(r => r.ToRow()).ToList();

        // The suggestion history takes stock and weight rows only from the past year, like the
        // other three.
        List<FarmRecord> history = work.Result.Concat(crops.Result).Concat(tools.Result)
            .Concat(stock.Result.Where(r => r.Date >= since)).Concat(weights.Result.Where(r => r.Date >= since)).ToList();
        // Every kind is rebuilt from the same history, replacing the previous list.
        foreach (FarmGentSuggestions.Kind kind in Enum.GetValues<FarmGentSuggestions.Kind>())
            _names[kind] = FarmGentSuggestions.NamesFor(kind, history);
    }

    private List<string> Names(FarmGentSuggestions.Kind kind) =>
        _names.TryGetValue(kind, out List<string>? names) ? names : new List<string>();

    /// <summary>A day left open past midnight becomes yesterday, and 'today' moves to the new date.</summary>
    private void RollOverMidnight()
    {
        DateOnly now = FarmGentDayLabel.SastToday();
        if (now == _today) return;
        DateOnly oldToday = _today;
        _today = now;
        // On day D with D shown and no unsaved edits, the view moves on to D+1; with unsaved edits
        // it stays on D, which now reads as yesterday.
        if (_date == oldToday && !_dirty) _date = now;   // a day that was "today" stays today
        // A shown date can never be later than today.
        if (_date > _today) _date = _today;
    }

    // ---- the look-only notice -------------------------------------------------------------
    private void SetOnline(bool online, string? problem = null)
    {
        _online = online;
        if (online)
        {
            NoticeBar.Visibility = Visibility.Collapsed;
            return;
        }
        // When a problem text is given, it is trimmed and added in brackets.
        TxtNotice.Text = "Cannot reach the farm diary in the cloud, so FarmGent is look only for now. " +
                         "Connect to the internet to add or change entries." +
                         (string.IsNullOrWhiteSpace(problem) ? "" : $" ({problem.Trim()})");
        NoticeBar.Visibility = Visibility.Visible;
    }

    private async void BtnRetry_Click(object sender, RoutedEventArgs e) =>
        await SafeAsync(() => RefreshAsync(keepForm: true, reloadCaches: true));

    // ---- the three tabs -------------------------------------------------------------------
    private void ShowTab(Button active)
    {
        // The chosen tab's Tag becomes "Active" and the other two become null.
        foreach (Button tab in new[] { BtnTabDiary, BtnTabLists, BtnTabQ }) tab.Tag = tab == active ? "Active" : null;
        DiaryPanel.Visibility = active == BtnTabDiary ? Visibility.Visible : Visibility.Collapsed;
        ListsPanel.Visibility = active == BtnTabLists ? Visibility.Visible : Visibility.Collapsed;
        QPanel.Visibility = active == BtnTabQ ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnTabDiary_Click(object sender, RoutedEventArgs e) => ShowTab(BtnTabDiary);

    private void BtnTabLists_Click(object sender, RoutedEventArgs e)
    {
        ShowTab(BtnTabLists);
        RenderLists();
    }

    private async void BtnTabQ_Click(object sender, RoutedEventArgs e)
    {
        // Guards the click even though the button is collapsed when the Q folder is hidden.
        if (!_showQFolder) return;
        ShowTab(BtnTabQ);
        await SafeAsync(RenderReportAsync);
    }

    // ---- the two day controls on the same screen ----------------------------------------
    private void UpdateDayControls()
    {
        // _building stops the picker change below from running DpDate_SelectedDateChanged and
        // ChangeDateAsync again; finally clears it even if a step throws.
        _building = true;
        try
        {
            TxtDayLabel.Text = FarmGentDayLabel.DayLabel(_date, _today);
            BtnNextDay.IsEnabled = _date < _today;   // the next day can never pass today
            DpDate.DisplayDateEnd = _today.ToDateTime(TimeOnly.MinValue);   // the picker cannot pass today either
            DpDate.SelectedDate = _date.ToDateTime(TimeOnly.MinValue);
            TxtSummaryDate.Text = _date.ToDateTime(TimeOnly.MinValue).ToString("dddd d MMMM yyyy", EnGb);
            ApplyDayLayout();
        }
        finally { _building = false; }
    }

    private bool IsPastDay => _date < _today;

    /// <summary>Phone 4, rule 3: on a past day the daily summary comes first and the form second.</summary>
    private void ApplyDayLayout()
    {
        // On a past day the summary moves to the middle column and the form to the 420-wide right
        // column; otherwise the form is in the middle and the summary sits in a 380-wide right
        // column.
        if (IsPastDay)
        {
            ColMiddle.Width = new GridLength(1, GridUnitType.Star);
            ColMiddle.MinWidth = 360;
            ColRight.Width = new GridLength(420);
            Grid.SetColumn(SummaryBorder, 1);
            Grid.SetColumn(FormBorder, 2);
            SummaryBorder.Margin = new Thickness(0, 0, 8, 0);
            FormBorder.Margin = new Thickness(0);
        }
        else
        {
            ColMiddle.Width = new GridLength(1, GridUnitType.Star);
            ColMiddle.MinWidth = 360;
            ColRight.Width = new GridLength(380);
            Grid.SetColumn(FormBorder, 1);
            Grid.SetColumn(SummaryBorder, 2);
            FormBorder.Margin = new Thickness(0, 0, 8, 0);
            SummaryBorder.Margin = new Thickness(0);
        }
    }

    private async Task ChangeDateAsync(DateOnly next)
    {
        // A date past today is clamped to today.
        if (next > _today) next = _today;
        // Redrawing the controls snaps the picker back when the date has not changed.
        if (next == _date) { UpdateDayControls(); return; }
        // When leaving is declined, the controls are redrawn to show the old date again.
        if (!await ConfirmLeaveAsync()) { UpdateDayControls(); return; }
        _date = next;
        // Clearing the day first means a failed read shows no entries instead of the previous
        // date's.
        _day = null;
        UpdateDayControls();
        await RefreshAsync(keepForm: false, reloadCaches: false);
    }

    private async void BtnPrevDay_Click(object sender, RoutedEventArgs e) =>
        await SafeAsync(() => ChangeDateAsync(_date.AddDays(-1)));

    private async void BtnNextDay_Click(object sender, RoutedEventArgs e) =>
        await SafeAsync(() => ChangeDateAsync(_date.AddDays(1)));

    private async void DpDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections set by the code and a cleared picker.
        if (_building || DpDate.SelectedDate is not { } picked) return;
        await SafeAsync(() => ChangeDateAsync(DateOnly.FromDateTime(picked)));
    }

    // ---- the areas on the left --------------------------------------------------------------
    private void UpdateSectionCounts()
    {
        foreach (SectionItem item in _sectionItems)
            item.SetCount(_day?.CountFor(item.Id) ?? 0);
    }

    private async void LstSections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_building) return;
        // Clicking the section already open does nothing.
        if (LstSections.SelectedItem is not SectionItem item || item.Id == _section) return;
        await SafeAsync(async () =>
        {
            // When leaving is declined, the list selection goes back to the current section.
            if (!await ConfirmLeaveAsync()) { SelectSection(_section, null); return; }
            SelectSection(item.Id, null);
        });
    }

    private void SelectSection(string section, Guid? openId)
    {
        _section = section;
        _building = true;
        // Guarded so setting the selection does not run the handler again.
        LstSections.SelectedItem = _sectionItems.FirstOrDefault(s => s.Id == section);
        _building = false;
        RenderEntries();
        OpenDefaultEntry(openId);
        UpdateEditState();
    }

    /// <summary>The one section's live entries for the day on screen.</summary>
    private List<FarmRecord> SectionEntries()
    {
        if (_day is null) return new List<FarmRecord>();
        // When the section has no pair, FirstOrDefault returns a default pair whose Value is null,
        // which gives an empty list.
        return _day.LiveByEntity.FirstOrDefault(pair => pair.Key == _section).Value?.ToList() ?? new List<FarmRecord>();
    }

    /// <summary>Stock receipts are logged by the Purchases module.</summary>
    private static bool IsLookOnlyReceipt(FarmRecord record) =>
        record.Entity == "stock" && FarmGentStock.IsStockReceipt(record.Values);

    private void RenderEntries()
    {
        // Throws if _section matches no screen.
        FarmScreen screen = FarmGentRules.Screens.First(s => s.Id == _section);
        TxtSectionLabel.Text = screen.Label;
        TxtSectionHint.Text = screen.Hint;

        // Stock receipts are marked look only and carry the Purchases note in their caption.
        List<EntryItem> items = SectionEntries().Select(r => IsLookOnlyReceipt(r)
            ? new EntryItem(r, EntryLine(r), $"{Who(r)}, {FormatTime(r.UpdatedAt)}, added from Purchases (look only)", true)
            : new EntryItem(r, EntryLine(r), $"{Who(r)}, {FormatTime(r.UpdatedAt)}", false)).ToList();
        TxtEntriesHeading.Text = items.Count == 0
            ? "No entries on this day yet"
            : $"Entries on this day ({items.Count})";
        _building = true;
        try
        {
            LstEntries.ItemsSource = items;
            LstEntries.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The open entry is selected again by id so the list matches the form; nothing is
            // selected when it is not in the list.
            LstEntries.SelectedItem = _entry is null ? null : items.FirstOrDefault(i => i.Record.Id == _entry.Id);
        }
        finally { _building = false; }
    }

    /// <summary>One-line description of a saved record (per step).</summary>
    private static string EntryLine(FarmRecord record)
    {
        var lines = FarmGentSummary.SummariseRecord(record.Entity, record.Values);
        // A record whose summary has no lines shows "(no details)".
        return lines.Count == 0 ? "(no details)" : string.Join("; ", lines);
    }

    /// <summary>
    /// WhatsApp rows say so whoever the author is; other rows say "You" only when the author is the
    /// current user.
    /// </summary>
    private string Who(FarmRecord record) => record.Source switch
    {
        "whatsapp" => "From WhatsApp",
        _ => record.AuthorId == _me ? "You" : "Entered in the app",
    };

    /// <summary>
    /// Times are shown at the Sast offset; a missing time gives an empty string.
    /// </summary>
    private static string FormatTime(DateTimeOffset? at) =>
        at is { } moment ? moment.ToOffset(Sast).ToString("dd MMM yyyy, HH:mm", EnGb) : "";

    // ---- the open entry -------------------------------------------------------------------
    private async void LstEntries_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_building || LstEntries.SelectedItem is not EntryItem item) return;
        // Redrawing puts the selection back on the open entry, so a receipt never becomes the open
        // one.
        if (item.IsReceipt)
        {
            // Look-only receipt rows from Purchases never open for editing here; put selection back.
            RenderEntries();
            return;
        }
        // Selecting the entry that is already open does nothing.
        if (_entry is not null && item.Record.Id == _entry.Id) return;
        await SafeAsync(async () =>
        {
            // When leaving is declined, the list selection goes back to the open entry.
            if (!await ConfirmLeaveAsync()) { RenderEntries(); return; }
            ShowEntry(item.Record);
        });
    }

    private async void BtnNewEntry_Click(object sender, RoutedEventArgs e) =>
        await SafeAsync(async () =>
        {
            if (!await ConfirmLeaveAsync()) return;
            ShowNewEntry();
            // Redraws the list so its selection matches the entry that is now open.
            RenderEntries();
        });
}
