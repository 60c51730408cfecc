using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// The timesheet window's state, its start, the capture tick and the day it shows: activity is
/// captured every few seconds, the day's blocks are rebuilt from it and drawn on the timeline.
/// </summary>
public partial class MainWindow : Window
{
    private const double MaxMinBlockMinutes = 5;
    private const double TimeAxisWidth = 45;
    private const int MaxUndoLevels = 20;
    private const string StopButtonToolTip = "Stop recording activity for a while; nothing is captured until logging resumes.";
    private const string ResumeButtonToolTip = "Start recording activity again now.";
    private const string LoggingStoppedUntilSetting = "LoggingStoppedUntil";

    private readonly SyderioDatabase _db;
    private readonly TimesheetSync? _sync;
    private readonly BlockManager _blockManager;
    private readonly ActivityTracker _tracker;
    private readonly IdleDetector _idleDetector;
    private readonly MeetingLaneTracker _meetingTracker = new();
    private MeetingLaneRecorder? _meetingRecorder;
    private QuietMarkerStore? _quietStore;
    private QuietMarkerRecorder? _quiet;
    private readonly ActivityCaptureLease _captureLease;
    private readonly LocalWorkflowAudit _workflowAudit = new();
    private readonly WorkflowAuditWorker _workflowAuditWorker = new();
    private readonly WorkflowRecorder _workflowRecorder;
    private SharedWorkflowEvidence? _sharedWorkflowEvidence;

    private readonly DispatcherTimer _captureTimer = new();
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _nagTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    private readonly DispatcherTimer _teamOverviewTimer = new() { Interval = TimeSpan.FromMinutes(1) };

    private int _slotMinutes = 5;
    private int _captureIntervalSeconds = 5;
    private bool _captureEnabled = true;
    private bool _documentTextEvidenceEnabled;
    private bool _conversationCaptureEnabled;
    private bool _captureClosed;
    private bool _forceClose;
    private string? _loggingStoppedUntilText;
    private DateTime? _loggingResumedAt;

    private DateTime _viewDate = DateTime.Today;
    private List<TimeBlock> _currentBlocks = new();
    private List<SlotSummary> _currentSlots = new();
    private readonly ObservableCollection<ProjectSummaryItem> _projectSummaries = new();
    private bool _isDirty;
    private bool _hasScrolledToNow;
    private bool _idleDialogOpen;
    private bool _blockEditOpen;
    private static int _blockEditOpenCount;
    private int _pendingProjectsCheckRunning;
    private int _outstandingReminderRun;
    private bool _teamOverviewShownToday;
    private DateTime _lastNagDismissed = DateTime.MinValue;
    private readonly Stack<(string Date, List<TimeBlock> Snapshot)> _undoStack = new();

    // Meeting lane.
    private bool _meetingLaneShown;
    private bool _meetingProbeInFlight;
    private bool _meetingDetailInFlight;
    private bool _meetingRecheckInFlight;
    private bool _inPersonFillInFlight;
    private DateTime _meetingCalendarTriedAt = DateTime.MinValue;
    private DateTime _meetingRecheckAt = DateTime.MinValue;
    private DateTime _inPersonFillAt = DateTime.MinValue;
    private IReadOnlyList<MeetingCalendarEvent> _meetingMatches = Array.Empty<MeetingCalendarEvent>();
    private string? _meetingDescribedTitle;
    private readonly Dictionary<long, (string App, string Title)> _meetingBlockSession = new();

    // Timeline geometry, kept from the last draw so pixels map back to times.
    private DateTime _timelineDayStart;
    private double _timelineCenterStart;
    private double _timelineCenterWidth;
    private double _memoryAidWidth;
    private double _mainLaneWidth;
    private double _meetingLaneLeft;
    private double _meetingLaneWidth;
    private Canvas? _gridLayer;
    private (DateTime, DateTime, double) _gridSignature;
    private Dictionary<TimeBlock, OverlapColInfo> _blockColumns = new();

    // Dragging on the timeline.
    private bool _isDragging;
    private bool _isDraggingBlock;
    private bool _isResizingBlock;
    private double _dragStartX;
    private double _dragStartY;
    private double _dragBlockOffsetY;
    private TimeBlock? _draggedBlock;
    private DateTime _dragOriginalStart;
    private DateTime _dragOriginalEnd;
    private Rectangle? _dragHighlight;

    // The amber buttons under the pointer.
    private Border? _splitHoverOverlay;
    private Border? _amberHoverOverlay;
    private (TimeBlock? Block, int Half, AmberButton Button) _blockHover;
    private (TimeBlock? Block, AmberButton Button) _amberPress;

    // The blocks an AI run just placed, shown in amber for a short while.
    private List<AiRunHighlightSpan> _aiRunHighlights = new();
    private DateTime _aiRunHighlightUntil = DateTime.MinValue;
    private static readonly TimeSpan AiRunHighlightLength = TimeSpan.FromSeconds(8);

    public MainWindow(SyderioDatabase db, TimesheetSync? sync)
    {
        InitializeComponent();
        _db = db;
        _sync = sync;
        ApplyCaptureSettings();
        _loggingStoppedUntilText = _db.GetSetting(LoggingStoppedUntilSetting);
        _idleDetector = new IdleDetector(TimeSpan.FromMinutes(LocalSetting("IdleTimeoutMinutes") ?? 5));

        _blockManager = new BlockManager(_db, _slotMinutes);
        _tracker = new ActivityTracker(new ProjectResolver());
        _captureLease = new ActivityCaptureLease(_db.DatabasePath);
        if (_sync != null && SharedWorkflowEvidence.RootFor(_sync.TimesheetsFolder) is { } root)
            _sharedWorkflowEvidence = new SharedWorkflowEvidence(() => root, _sync.UserName, Environment.MachineName);
        _workflowRecorder = new WorkflowRecorder(_workflowAudit, _sharedWorkflowEvidence);

        ProjectSummaryList.ItemsSource = _projectSummaries;
        ConversationExclusions.Changed += PurgePrivateWorkflowConversations;
        InitQuietMarkers();
        LoadProjectRoots();
        UpdateDateDisplay();
        LoadDayData();
        if (IsLoggingStopped) ShowLoggingStoppedUi(DateTime.Now);
        else ShowLoggingRunningUi(announce: false);

        _captureTimer.Interval = TimeSpan.FromSeconds(_captureIntervalSeconds);
        _captureTimer.Tick += CaptureTimer_Tick;
        _refreshTimer.Tick += RefreshTimer_Tick;
        _nagTimer.Tick += OutstandingReminderTimer_Tick;
        _teamOverviewTimer.Tick += TeamOverviewTimer_Tick;
        _captureTimer.Start();
        _refreshTimer.Start();
        _nagTimer.Start();
        _teamOverviewTimer.Start();

        Loaded += async (_, _) => await RunStartupMaintenance();
    }

    private bool _startupMaintenanceStarted;

    /// <summary>
    /// The start-up passes over the stored days. The shell runs them once the first screen has
    /// drawn, since its hidden Time window never loads; a window that does load runs them itself.
    /// They run once per window.
    /// </summary>
    public async System.Threading.Tasks.Task RunStartupMaintenance()
    {
        if (_startupMaintenanceStarted) return;
        _startupMaintenanceStarted = true;
        BackfillCsvFromDatabase();
        ResyncGapDaysOnStartup();
        ReconcileRecentCapturedDays();
        await CheckPendingProjectsAsync();
        await CheckAdditionalTimeThresholdsAsync();
    }

    private int? LocalSetting(string key)
        => int.TryParse(_db.GetSetting(key), out var v) && v > 0 ? v : null;

    /// <summary>This PC's slot and capture interval, unless the owner's capture settings decide them.</summary>
    private void ApplyCaptureSettings()
    {
        var settings = CaptureSettingsPolicy.Resolve(_sync?.ReadOwnCaptureSettings(),
            LocalSetting("SlotMinutes"), LocalSetting("CaptureIntervalSeconds"));
        _slotMinutes = settings.SlotMinutes;
        _captureIntervalSeconds = settings.CaptureIntervalSeconds;
        _captureEnabled = settings.CaptureEnabled;
        _documentTextEvidenceEnabled = settings.DocumentTextEvidenceEnabled;
        _conversationCaptureEnabled = settings.ConversationCaptureEnabled;
    }

    // ---------- capture ----------

    private bool IsLoggingStopped => LoggingStop.IsStopped(DateTime.Now, _loggingStoppedUntilText);

    /// <summary>
    /// One capture: the away time ends in the idle prompt, an idle moment is stored as idle, and
    /// otherwise the foreground window is stored as activity, and what a chat window showed as
    /// conversation evidence. Only the holder of the capture lease writes, so two windows on one
    /// database never capture twice.
    /// </summary>
    private void CaptureTimer_Tick(object? sender, EventArgs e)
    {
        if (_captureClosed || !_captureEnabled) return;
        var now = DateTime.Now;
        switch (LoggingStop.TickState(now, _loggingStoppedUntilText))
        {
            case LoggingTickState.Stopped:
                return;
            case LoggingTickState.TimeUp:
                ResumeLogging(now, LoggingStop.ResumedTimeUpLog);
                break;
        }
        if (!_captureLease.TryAcquire()) return;

        var idleFor = Win32.GetIdleTime();
        bool idle = idleFor >= _idleDetector.Threshold;
        RecordQuietTick(idle);
        var away = _idleDetector.Observe(now, idleFor);
        try
        {
            var captured = idle ? null : _tracker.Capture(now, _documentTextEvidenceEnabled, _conversationCaptureEnabled);
            var record = idle ? ActivityTracker.IdleRecord(now) : captured?.Record;
            if (record != null)
            {
                record.Machine = Environment.MachineName;
                _db.InsertActivity(record);
                if (_conversationCaptureEnabled && captured?.Reading is { } reading)
                    ActivityTracker.KeepConversation(_db, record, reading);
                if (_viewDate.Date == now.Date) _isDirty = true;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[Capture] " + ex.Message);
        }
        PollMeetingLane();
        var clipped = LoggingStop.ClipAway(away, _loggingResumedAt);
        if (clipped != null) ShowIdleReturnDialog(clipped);
    }

    /// <summary>Redraws the day when something changed it, and keeps today's CSV current.</summary>
    private void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        if (_captureClosed || _blockEditOpen || _isDragging || _isDraggingBlock || _isResizingBlock) return;
        if (_viewDate.Date == DateTime.Today || _isDirty)
        {
            RebuildAndDraw();
            if (_viewDate.Date == DateTime.Today) SyncCurrentDayToCsv();
        }
    }

    /// <summary>The capture interval setting applied to the running timer, on the dispatcher.</summary>
    private void QueueLiveCaptureIntervalRefresh()
    {
        Dispatcher.BeginInvoke(() =>
        {
            ApplyCaptureSettings();
            _captureTimer.Interval = TimeSpan.FromSeconds(_captureIntervalSeconds);
        });
    }

    private void BtnStopLogging_Click(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        if (IsLoggingStopped)
        {
            ResumeLogging(now, "[Capture] logging resumed by the user");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = BtnStopLogging };
        foreach (var choice in Enum.GetValues<LoggingStopChoice>())
        {
            var item = new MenuItem { Header = LoggingStop.Label(choice) };
            item.Click += (_, _) => StopLogging(DateTime.Now, choice);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void StopLogging(DateTime now, LoggingStopChoice choice)
    {
        var until = LoggingStop.Until(now, choice);
        _loggingStoppedUntilText = LoggingStop.Format(until);
        _db.SetSetting(LoggingStoppedUntilSetting, _loggingStoppedUntilText);
        _quiet?.Event(now, "pause-start");
        // A call in progress ends with the stop.
        var ended = LoggingStop.EndMeetingCall(_meetingTracker, now);
        if (ended != null) HandleMeetingLaneEvent(ended);
        Logger.Info(LoggingStop.StoppedLog(now, until, choice));
        ShowLoggingStoppedUi(now);
    }

    private void ResumeLogging(DateTime now, string log)
    {
        _loggingStoppedUntilText = null;
        _loggingResumedAt = now;
        _db.SetSetting(LoggingStoppedUntilSetting, "");
        _quiet?.Event(now, "pause-end");
        _idleDetector.Reset();
        Logger.Info(log);
        ShowLoggingRunningUi(announce: true);
    }

    // ---------- the day ----------

    /// <summary>Reads the shown day's activity, resolves what is still open and draws the day.</summary>
    private void LoadDayData()
    {
        try
        {
            var activities = _db.GetActivitiesForDate(_viewDate.ToString("yyyy-MM-dd"));
            ReResolveActivities(activities);
            RebuildAndDraw(activities: activities);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Timeline] day not loaded: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the shown day's blocks from its activity, fills the memory-aid slots and the
    /// totals, and draws the timeline.
    /// </summary>
    private void RebuildAndDraw(bool forceRebuild = false, bool scrollToBottom = false, List<ActivityRecord>? activities = null)
    {
        string date = _viewDate.ToString("yyyy-MM-dd");
        activities ??= _db.GetActivitiesForDate(date);
        if (_sync != null)
            _blockManager.SetValidProjects(_sync.GetAllActiveProjects().Select(p => p.Name));
        _blockManager.RebuildBlocks(date, activities, forceRebuild);
        _currentBlocks = _db.GetBlocksForDate(date).OrderBy(b => b.StartTime).ToList();
        ApplyProjectColors(_currentBlocks);
        _currentSlots = BuildSlots(activities, _currentBlocks);
        BuildProjectSummary(_currentBlocks, _db.GetAllProjects());
        DrawTimeline();
        _isDirty = false;
        if (scrollToBottom) TimelineScroller.ScrollToEnd();
    }

    private void ApplyProjectColors(List<TimeBlock> blocks)
    {
        var colors = _db.GetAllProjects().GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Color, StringComparer.OrdinalIgnoreCase);
        foreach (var b in blocks)
            if (b.ProjectName != null && colors.TryGetValue(b.ProjectName, out var color)) b.Color = color;
    }

    /// <summary>
    /// One memory-aid slot per slot length with activity: what was on screen most, and the
    /// project of the block it falls in.
    /// </summary>
    private List<SlotSummary> BuildSlots(List<ActivityRecord> activities, List<TimeBlock> blocks)
    {
        var slots = new List<SlotSummary>();
        foreach (var group in activities.Where(a => !a.IsIdle)
                     .GroupBy(a => CaptureSettingsPolicy.RoundDownToSlot(a.Timestamp, _slotMinutes))
                     .OrderBy(g => g.Key))
        {
            var top = group.GroupBy(a => (a.ProcessName, Detail: string.IsNullOrWhiteSpace(a.Detail) ? a.WindowTitle : a.Detail))
                .OrderByDescending(g => g.Count()).First();
            var end = group.Key.AddMinutes(_slotMinutes);
            var block = blocks.FirstOrDefault(b => !b.IsIdle && b.StartTime < end && b.EndTime > group.Key);
            slots.Add(new SlotSummary
            {
                StartTime = group.Key,
                EndTime = end,
                DominantApp = top.Key.ProcessName,
                DominantDetail = ExtractFileName(top.Key.Detail ?? ""),
                ProjectName = block?.ProjectName,
                BlockDescription = block?.Description,
                Breakdown = ActivityBreakdownPresentation.BuildBreakdown(group.ToList(), _captureIntervalSeconds),
            });
        }
        return slots;
    }

    /// <summary>Working days of the last four weeks whose blocks still need a project.</summary>
    private List<DateTime> GetIncompleteDaysForCurrentUser()
    {
        var now = DateTime.Now;
        var from = DateTime.Today.AddDays(-28);
        var days = new List<DateTime>();
        foreach (var date in _db.GetAllDatesWithBlocks())
        {
            if (!DateTime.TryParse(date, out var day) || day.Date < from || day.Date > DateTime.Today) continue;
            if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) continue;
            if (_db.GetBlocksForDate(date).Any(b => TimeBlockPolicy.IsUnallocatedForTimesheet(b, now)))
                days.Add(day.Date);
        }
        return days;
    }

    /// <summary>Clears what was kept of chats now on the private list.</summary>
    private void PurgePrivateWorkflowConversations()
    {
        try
        {
            foreach (var chat in ConversationExclusions.Load(_db))
            {
                int removed = _db.DeleteConversationEvidenceForChat(chat);
                if (removed > 0) Logger.Info($"[PrivateWork] cleared {removed} kept message(s) of a private chat.");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[PrivateWork] private chats not cleared: " + ex.Message);
        }
    }

    // ---------- amber buttons ----------

    /// <summary>The amber button of a block under a canvas point, if any.</summary>
    private AmberButton AmberButtonAt(TimeBlock block, double x, double y)
    {
        if (!TimeBlockPolicy.IsAmberUnconfirmed(block) || block.IsAdditionalTime) return AmberButton.None;
        var (left, width) = BlockLeftAndWidth(block);
        double top = BlockTopY(block);
        double height = Math.Max(block.Duration.TotalMinutes * 5.0, MinBlockPixels);
        if (SplitInsightFor(block) != null)
        {
            bool showChange = _blockColumns.TryGetValue(block, out var col) && col.TotalColumns > 1;
            return AmberButtonLayout.HitSplitChange(AmberButtonLayout.SplitChange(width, height, showChange), x - left, y - top);
        }
        var layout = AmberButtonLayout.Compute(width, height, block.DurationText);
        return AmberButtonLayout.HitButtonOnCanvas(layout, left, top, x, y);
    }

    private bool TryPressAmberButton(double x, double y)
    {
        var block = FindBlockAt(x, y);
        var button = block == null ? AmberButton.None : AmberButtonAt(block, x, y);
        _amberPress = (button == AmberButton.None ? null : block, button);
        return button != AmberButton.None;
    }

    /// <summary>A press and release on the same button: Confirm books the guess, Change opens the list.</summary>
    private bool TryReleaseAmberButton(double x, double y)
    {
        var (pressed, button) = _amberPress;
        _amberPress = (null, AmberButton.None);
        if (pressed == null) return false;
        var block = FindBlockAt(x, y);
        if (block != pressed || AmberButtonAt(block, x, y) != button) return true;
        var insight = _blockManager.InsightFor(block.StartTime, block.EndTime);
        var quotes = insight?.Candidates.SelectMany(c => c.Items.Select(i => i.Label)).ToList() ?? new List<string>();
        if (button == AmberButton.Confirm)
        {
            string original = block.ProjectName ?? "";
            AcceptSuggestion(block);
            RecordAmberDecision(block, AmberDecisionAudit.Build(AmberDecisionAudit.BasisConfirmButton,
                original, insight, quotes, block.ProjectName ?? "", block.Description ?? ""));
        }
        else
        {
            OpenBlockEditor(block, new AmberChangeContext(block.ProjectName ?? "", insight, quotes));
        }
        return true;
    }

    /// <summary>Marks the amber button under the pointer.</summary>
    private void UpdateBlockHover(double x, double y)
    {
        var block = x >= _timelineCenterStart ? FindBlockAt(x, y) : null;
        var button = block == null ? AmberButton.None : AmberButtonAt(block, x, y);
        int half = block != null && SplitInsightFor(block) != null ? SplitHalfAt(block, x) : -1;
        if (_blockHover == (block, half, button)) return;
        _blockHover = (block, half, button);
        if (_amberHoverOverlay != null) TimelineCanvas.Children.Remove(_amberHoverOverlay);
        if (_splitHoverOverlay != null) TimelineCanvas.Children.Remove(_splitHoverOverlay);
        _amberHoverOverlay = null;
        _splitHoverOverlay = null;
        if (block == null) return;
        var (left, width) = BlockLeftAndWidth(block);
        double top = BlockTopY(block);
        double height = Math.Max(block.Duration.TotalMinutes * 5.0, MinBlockPixels);
        if (button != AmberButton.None)
        {
            _amberHoverOverlay = Outline(left, top, width, height, BrushAmber);
            TimelineCanvas.Children.Add(_amberHoverOverlay);
        }
        else if (half >= 0)
        {
            _splitHoverOverlay = Outline(left + half * width / 2, top, width / 2, height, BrushWhite);
            TimelineCanvas.Children.Add(_splitHoverOverlay);
        }
    }

    private static Border Outline(double left, double top, double width, double height, Brush brush)
    {
        var border = new Border
        {
            Width = width, Height = height, BorderBrush = brush, BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(3), IsHitTestVisible = false,
        };
        Canvas.SetLeft(border, left);
        Canvas.SetTop(border, top);
        return border;
    }

    /// <summary>Writes the amber decision to the workflow audit, off the dispatcher.</summary>
    private void RecordAmberDecision(TimeBlock block, AmberAuditRow row)
    {
        string blockKey = $"{block.Date}|{block.StartTime:O}|{block.EndTime:O}";
        _workflowAuditWorker.Enqueue(() =>
        {
            if (!_workflowAudit.TryRecordDecision(DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"), out string error,
                    null, blockKey, row.ProjectName, null, row.Description, row.Outcome, row.Basis, row.EvidenceJson, row.Detail))
                Logger.Warn("[WorkflowAudit] " + error);
        });
    }

    // ---------- AI reallocation ----------

    private void RefreshReallocateButton()
    {
        BtnReallocate.IsEnabled = CanEngineerUseAiAllocation && _currentBlocks.Any(b => !b.IsIdle);
    }

    private async void BtnReallocate_Click(object sender, RoutedEventArgs e)
    {
        BtnReallocate.IsEnabled = false;
        try
        {
            var before = _currentBlocks.Select(AiRunBlockSnapshot.From).ToList();
            var result = await RunAiReallocationAsync(_viewDate, userInitiated: true);
            TxtStatus.Text = result.Message;
            RebuildAndDraw(forceRebuild: true);
            // The blocks whose project the run changed are shown in amber for a moment.
            _aiRunHighlights = _currentBlocks
                .Where(b => !b.IsIdle && !string.IsNullOrWhiteSpace(b.ProjectName)
                            && !before.Any(o => o.StartTime == b.StartTime && o.EndTime == b.EndTime
                                                && string.Equals(o.ProjectName, b.ProjectName, StringComparison.OrdinalIgnoreCase)))
                .Select(b => new AiRunHighlightSpan(b.StartTime, b.EndTime, b.ProjectName!))
                .ToList();
            _aiRunHighlightUntil = DateTime.Now + AiRunHighlightLength;
            DrawTimeline();
            SyncCurrentDayToCsv();
        }
        finally
        {
            RefreshReallocateButton();
        }
    }

    private bool IsAiRunHighlightActive() => _aiRunHighlights.Count > 0 && DateTime.Now < _aiRunHighlightUntil;

    private bool IsAiRunHighlighted(TimeBlock block) => _aiRunHighlights.Any(s =>
        s.StartTime == block.StartTime && s.EndTime == block.EndTime
        && string.Equals(s.ProjectName, block.ProjectName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Keeps the descriptions the run wrote, so the day shows them after a restart.</summary>
    private void PersistAiBlockDescriptions(string date, AiTimesheetAllocationResult result)
    {
        foreach (var outcome in result.Blocks.Where(o => !string.IsNullOrWhiteSpace(o.Description)))
        {
            _db.UpsertAiBlockNote(new AiBlockNote
            {
                Date = date,
                StartTime = outcome.StartTime,
                EndTime = outcome.EndTime,
                Description = outcome.Description,
                ProjectName = outcome.ProjectName,
                Outcome = outcome.Kind.ToString(),
                UpdatedUtc = DateTime.UtcNow,
            });
        }
    }

    /// <summary>The project a document path points at, as a hint for the AI.</summary>
    private string BuildProjectHint(string path) => ResolvePathProject(path) ?? "";
}
