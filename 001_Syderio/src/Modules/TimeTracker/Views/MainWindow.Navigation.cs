using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

public partial class MainWindow : Window
{
    private void ConfirmLearnedRulesBehind(TimeBlock block)
    {
        var learned = ProjectResolver.Learned;
        // With no learned store, or no block, there is nothing to renew and the keep proceeds
        // silently.
        if (learned == null || block == null) return;
        // "Keep" only applies to a named project; a block moved to Unknown keeps nothing.
        if (string.IsNullOrWhiteSpace(block.ProjectName)) return;
        try
        {
            // Only non-idle captures inside the block's half-open span are used. A capture stamped
            // exactly at EndTime belongs to the next block.
            var activities = _db.GetActivitiesForDate(block.Date)
                .Where(a => !a.IsIdle && a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime)
                .ToList();

            // 1. App fingerprints learned for this window.
            int n = learned.ConfirmFromDetails(activities.Select(a => a.Detail), block.ProjectName);
            if (n > 0)
                Syderio.Helpers.Logger.Info($"[Tally] confirmed block renewed {n} learned rule(s) for {block.ProjectName}.");

            // 2. Folder rules: confirm the folder matches behind this block.
            var matchedPaths = activities
                .Select(a => ProjectResolver.FolderRuleHit(a.WindowTitle, a.Detail)?.UiPath)
                .Where(p => p != null).Select(p => p!).ToList();
            // Captures without a folder rule hit are dropped, so an empty list reaches
            // ConfirmFolderOverrides when nothing matched.
            int folders = learned.ConfirmFolderOverrides(matchedPaths, block.ProjectName);
            if (folders > 0)
                Syderio.Helpers.Logger.Info($"[Learn] confirmed block confirmed {folders} folder override(s) for {block.ProjectName}.");

            // 3. Private Work: a keep on a Private Work block confirms the marks behind its captures.
            if (PrivateWork.IsName(block.ProjectName))
            {
                int pw = learned.ConfirmPrivateWork(activities);
                if (pw > 0)
                    Syderio.Helpers.Logger.Info($"[PrivateWork] confirmed block confirmed {pw} private work mark(s).");
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged as a warning rather than thrown. The user's keep on the block
            // is not undone by a failed renewal.
            Syderio.Helpers.Logger.Warn("[Tally] could not renew the learned rules behind a confirmed block: " + ex.Message);
        }
    }

    private void ShowIdleReturnDialog(IdleEvent idleEvent)
    {
        // One prompt at a time, and none during quiet hours.
        if (_idleDialogOpen) return;
        if (QuietHoursHelper.IsQuietHoursActive()) return;
        // The flag is set before any work. The finally block clears it and resets the detector
        // even when the dialog is cancelled or throws, so later idle events can prompt again.
        _idleDialogOpen = true;
        try
        {
            ShowIdleReturnDialogCore(idleEvent);
        }
        finally
        {
            _idleDialogOpen = false;
            _idleDetector.Reset();
        }
    }

    private void ShowIdleReturnDialogCore(IdleEvent idleEvent)
    {
        List<ProjectInfo> projects;
        if (_sync != null)
        {
            var assigned = _sync.GetAssignedProjects();
            var local = _db.GetAllProjects();
            projects = new List<ProjectInfo>();
            foreach (var sp in assigned)
            {
                // Names are matched case-insensitively. The local record is reused so its
                // UsageCount drives the ordering below. Assigned projects missing locally get a
                // fresh ProjectInfo with the default UsageCount, so they sort after used ones.
                var match = local.FirstOrDefault(p => p.Name.Equals(sp.Name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    match.Company = sp.Company;
                    match.Department = sp.Department;
                    projects.Add(match);
                }
                else
                {
                    projects.Add(new ProjectInfo { Name = sp.Name, Company = sp.Company, Department = sp.Department });
                }
            }
        }
        else
        {
            projects = _db.GetAllProjects();
        }

        // The three most used projects first, then the rest alphabetically.
        projects = projects.OrderByDescending(p => p.UsageCount).Take(3)
            .Concat(projects.OrderByDescending(p => p.UsageCount).Skip(3).OrderBy(p => p.Name))
            .ToList();

        var dialog = new IdleReturnDialog(idleEvent, projects) { Owner = DialogOwner };
        // Cancelling, or confirming without a project, books nothing. The finally block in the
        // caller still resets the detector.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedProject)) return;

        // Split the idle span at midnight so each day gets its own block.
        var spans = new List<(DateTime Start, DateTime End)>();
        var spanStart = idleEvent.IdleStart;
        // A span that crosses midnight is cut at each day boundary. For example, 23:30 to 00:45
        // becomes 23:30–00:00 on the first day and 00:00–00:45 on the next. A span spanning two
        // midnights yields three pieces.
        while (spanStart.Date < idleEvent.IdleEnd.Date)
        {
            var nextDay = spanStart.Date.AddDays(1);
            if (nextDay > spanStart)
                spans.Add((spanStart, nextDay));
            spanStart = nextDay;
        }
        // The final piece runs from the last midnight (or from the start, if no midnight was
        // crossed) to the idle end. It is added only if it has positive length.
        if (idleEvent.IdleEnd > spanStart)
            spans.Add((spanStart, idleEvent.IdleEnd));

        foreach (var (blockStart, blockEnd) in spans)
        {
            // Pieces shorter than a minute are not booked. For example, 23:59:30 to midnight is
            // dropped, and the rest of the span is still booked.
            if ((blockEnd - blockStart).TotalMinutes < 1) continue;
            _db.InsertBlock(new TimeBlock
            {
                Date = blockStart.ToString("yyyy-MM-dd"),
                StartTime = blockStart,
                EndTime = blockEnd,
                ProjectName = dialog.SelectedProject,
                Confidence = "Auto",
                IsConfirmed = true
            }, new TimeBlockMutationContext("idle_return", "user", null, "idle_explanation",
                blockStart.ToString("yyyy-MM-dd"), null, null));
        }

        // The project is ensured and its usage counted once per prompt, not once per day piece.
        _db.EnsureProject(dialog.SelectedProject, null, false);
        _db.IncrementProjectUsage(dialog.SelectedProject);
        // The timeline is rebuilt from the inserted blocks before the per-day sync runs.
        RebuildAndDraw(true);

        // A span crossing midnight syncs each touched day once. Only that day's non-idle blocks
        // are sent. A day left with none is not synced.
        foreach (var day in spans.Select(x => x.Start.ToString("yyyy-MM-dd")).Distinct())
        {
            try
            {
                var blocks = _db.GetBlocksForDate(day).Where(b => !b.IsIdle).ToList();
                if (blocks.Count > 0)
                    _sync?.SyncDayToCsv(day, blocks);
            }
            catch (Exception ex)
            {
                // A sync failure for one day is logged and the other days still sync. The blocks
                // already inserted stay.
                Logger.Warn("[IdleReturn] day sync failed: " + ex.Message);
            }
        }
    }

    private void UpdateDateDisplay()
    {
        // This gives, for example, "Mon, 03-Feb-2025".
        TxtCurrentDate.Text = _viewDate.ToString("ddd, dd-MMM-yyyy");
    }

    private void TxtCurrentDate_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Create calendar with dark style and custom styling
        var calendar = new System.Windows.Controls.Calendar
        {
            SelectedDate = _viewDate,
            DisplayDate = _viewDate,
            SelectionMode = System.Windows.Controls.CalendarSelectionMode.SingleDate
        };

        // Apply style from resources
        if (TryFindResource("DarkCalendarStyle") is Style calendarStyle)
        {
            calendar.Style = calendarStyle;
        }

        // Add "Today" button below calendar
        var todayButton = new System.Windows.Controls.Button
        {
            Content = "Today",
            Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3498DB")),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new System.Windows.Thickness(0),
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Padding = new System.Windows.Thickness(12, 4, 12, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 4, 0, 0)
        };

        // Create stack panel to hold calendar and Today button
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(calendar);
        panel.Children.Add(todayButton);

        // IsOpen is set on creation, and StaysOpen false closes the popup on an outside click. The
        // handlers attached below still fire while it is open.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            Child = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 42, 62)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 74, 110)),
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new Thickness(4),
                Child = panel
            },
            PlacementTarget = TxtCurrentDate,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            IsOpen = true
        };

        // Handle date selection
        calendar.SelectedDatesChanged += (s, args) =>
        {
            if (calendar.SelectedDate.HasValue)
            {
                _viewDate = calendar.SelectedDate.Value;
                // Clearing the flag lets the newly loaded day scroll to the current time again.
                // The same applies in each navigation handler below.
                _hasScrolledToNow = false;
                UpdateDateDisplay();
                LoadDayData();
            }
            // The popup closes even if the selection was cleared. In that case the view keeps its
            // date.
            popup.IsOpen = false;
        };

        // Handle Today button
        todayButton.Click += (s, args) =>
        {
            _viewDate = DateTime.Today;
            _hasScrolledToNow = false;
            UpdateDateDisplay();
            LoadDayData();
            popup.IsOpen = false;
        };
    }

    private void BtnPrevDay_Click(object s, RoutedEventArgs e)
    {
        _viewDate = _viewDate.AddDays(-1);
        _hasScrolledToNow = false;
        UpdateDateDisplay();
        LoadDayData();
    }
    private void BtnNextDay_Click(object s, RoutedEventArgs e)
    {
        _viewDate = _viewDate.AddDays(1);
        _hasScrolledToNow = false;
        UpdateDateDisplay();
        LoadDayData();
    }
    private void BtnToday_Click(object s, RoutedEventArgs e)
    {
        _viewDate = DateTime.Today;
        _hasScrolledToNow = false;
        UpdateDateDisplay();
        LoadDayData();
    }

    private void ReResolveActivities(List<ActivityRecord> activities, bool userAction = false)
    {
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        var learned = ProjectResolver.Learned;

        // Chat windows: the learned chat rules decide first.
        if (learned != null)
        {
            var restamps = ChatProjectRule.Restamps(activities, learned.LookupChatProject, today, userAction,
                ProjectResolver.IsKnownProject);
            if (restamps.Count > 0)
            {
                // Only the stamps the database actually changed reach the UI.
                var changed = _db.ApplyChatProjectRuleStamps(restamps);
                // The UI is updated only for stamps whose ids the database reports as changed.
                var byId = restamps.Where(r => changed.Contains(r.Id)).ToDictionary(r => r.Id);
                foreach (var a in activities)
                    if (byId.TryGetValue(a.Id, out var value))
                    {
                        a.ProjectName = value.Project;
                        a.Confidence = value.Confidence;
                    }
            }
        }

        // Past ChatGPT captures get the same resolution a live capture gets.
        try
        {
            // A failure in this pass is logged and the later passes still run on the same list.
            var pastRestamps = ChatGptPastCaptures.Restamps(
                activities,
                ChatGptPastCaptures.ThisComputer(),
                _tracker.Resolver);
            if (pastRestamps.Count > 0)
            {
                // Restamps is the set that changed, so no DB lookup at all.
                _db.UpdateActivityResolutions(pastRestamps);
                var pastRestampsById = pastRestamps.ToDictionary(r => r.Id);
                foreach (var a in activities)
                    if (pastRestampsById.TryGetValue(a.Id, out var value))
                    {
                        a.ProjectName = value.Project;
                        a.Confidence = value.Confidence;
                    }
            }
        }
        catch (Exception ex)
        {
            // Corrective, never fatal: a day that fails to resolve still renders what it has.
            Syderio.Helpers.Logger.Warn("[Alloc] ChatGPT past-capture pass failed: " + ex.Message);
        }

        // The skips run in this order. Idle captures come first, then user-cleared ones, then
        // past-day captures that keep their stamp.
        foreach (var a in activities)
        {
            if (a.IsIdle) continue;
            // Activities the user cleared are not re-derived from the matcher.
            if (TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence)) continue;
            // Guard: a past day's capture never moves on its own; only an explicit correction does.
            if (PastDayActivityGuard.KeepsStampedProject(a, today, userAction)) continue;

            // A Learned stamp on a generic Codex detail is cleared to Unknown here, before the
            // keep-stamped check below. Otherwise that check would keep it.
            if (string.Equals(a.Confidence, "Learned", StringComparison.OrdinalIgnoreCase)
                && AppSignal.IsGenericCodexDetail(a.Detail))
            {
                _db.UpdateActivityResolutions(new List<(long, string, string)>
                {
                    (a.Id, null, "Unknown")
                });
                a.ProjectName = null;
                a.Confidence = "Unknown";
                continue;
            }

            // A project already stamped on the capture (Auto/AI/Learned/Manual) is kept; only
            // captures without one are resolved afresh.
            if (a.Confidence is "Auto" or "AI" or "Learned" or "Manual" && !string.IsNullOrWhiteSpace(a.ProjectName))
                continue;

            var (proj, conf) = _tracker.Resolver.Resolve(a.ProcessName, a.WindowTitle,
                a.Detail, allocationDate: a.Date);
            // Only Auto, Learned or Manual results are written. Any other confidence, or a null
            // project, leaves the capture as it was.
            if (proj != null && (conf == "Auto" || conf == "Learned" || conf == "Manual"))
            {
                _db.UpdateActivityProject(a.Id, proj, conf);
                a.ProjectName = proj;
                a.Confidence = conf;
            }
        }

        // Pass: one file, one day. Runs after the per-activity pass so the signals that did
        // resolve are there to spread along the rest of that file's captures.
        ApplySameFileSameDay(activities);
    }

    /// <summary>
    /// Places a file's captures of the day under the project planned from its path, recording
    /// the file as the allocation basis.
    /// </summary>
    private void ApplySameFileSameDay(List<ActivityRecord> activities)
    {
        try
        {
            // The plan is built from the list after the earlier passes have updated it in memory.
            // That lets resolved captures inform the rest of the same file.
            var plan = SameFileAllocationPolicy.Plan(activities, ResolvePathProject);
            if (plan.Count == 0) return;
            int applied = _db.ApplySameFileAllocations(plan);
            // Nothing applied means nothing changed, so the in-memory list is left alone and
            // nothing is logged.
            if (applied == 0) return;
            var kept = plan.ToDictionary(p => p.ActivityId);
            foreach (var a in activities)
                if (kept.TryGetValue(a.Id, out var pl))
                {
                    a.ProjectName = pl.ProjectName;
                    a.Confidence = "Auto";
                    a.AllocationBasisType = "same_file_same_day";
                    a.AllocationBasisKey = pl.FileName;
                }
            // The log lists at most three distinct file names, compared case-insensitively.
            var files = string.Join(", ", plan.Select(p => p.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Take(3));
            Syderio.Helpers.Logger.Info($"[Alloc] same file, same day: placed {applied} earlier capture(s) ({files}).");
        }
        catch (Exception ex)
        {
            // Corrective, never fatal: the captures stay Unknown and render that way instead of the
            // whole day failing to load.
            Logger.Warn("[Alloc] same-file/same-day pass failed: " + ex.Message);
        }
    }

    private static Syderio.Modules.AiAssistant.Services.DocumentTextEvidenceLocator? BuildDocumentTextEvidenceLocator()
    {
        // With no index available, the name resolver always returns an empty list. Otherwise it
        // returns up to five matches, with duplicate paths removed case-insensitively.
        var index = (App.Current as App)?.FloIndex;
        return new Syderio.Modules.AiAssistant.Services.DocumentTextEvidenceLocator(
            findByName: name => index == null
                ? Array.Empty<string>()
                : index.FindFilesByName(name, 5).Select(f => f.FullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            resolvePathProject: ResolvePathProject);
    }

    /// <summary>
    /// Resolves a project from a document path: a project folder match first,
    /// then a known folder override, then the project-name segment of the path.
    /// </summary>
    internal static string? ResolvePathProject(string path)
    {
        var viaRoot = ProjectResolver.MatchProjectFolder(path);
        if (viaRoot != null) return viaRoot;
        var viaOverride = ProjectResolver.MatchFolderOverride(path);
        // An override is used only if it names a known project. Otherwise the path falls through
        // to the name-segment match, which may return null.
        if (viaOverride != null && ProjectResolver.IsKnownProject(viaOverride)) return viaOverride;
        return ProjectResolver.MatchProjectNameSegment(path);
    }

    private void LoadProjectRoots()
    {
        // The OneDrivePath fallback runs only when no roots exist at all. Once a root is added, it
        // does not run again.
        var roots = _db.GetProjectRoots();

        // Migrate: if no roots but OneDrivePath exists, auto-create one.
        if (roots.Count == 0)
        {
            string odPath = _db.GetSetting("OneDrivePath") ?? "";
            if (!string.IsNullOrWhiteSpace(odPath))
            {
                // Roots are reread after the add so the resolver gets what the database stored.
                _db.AddProjectRoot(odPath, "Projects - Documents", null, "extract");
                roots = _db.GetProjectRoots();
            }
        }

        // The resolver is loaded even when the list is empty.
        _tracker.Resolver.LoadRoots(roots);
    }

    // --- Window commands: opening the sibling windows ---

    private void BtnUnallocated_Click(object sender, RoutedEventArgs e)
    {
        if (_sync == null) return;
        var wnd = new UnallocatedWindow(_sync, _db) { Owner = DialogOwner };
        wnd.ShowDialog();
        // A null SelectedDate means the window closed without a day being picked, so the view
        // stays on the current date.
        if (wnd.SelectedDate != null)
        {
            _viewDate = wnd.SelectedDate.Value;
            _hasScrolledToNow = false;
            UpdateDateDisplay();
            LoadDayData();
            RebuildAndDraw();
        }
    }

    private void BtnReports_Click(object sender, RoutedEventArgs e)
    {
        if (_sync == null) return;
        var cloud = (App.Current as App)?.TimesheetCloud;
        var wnd = new ReportsWindow(_sync, _viewDate, cloud) { Owner = DialogOwner };
        wnd.ShowDialog();
    }

    public void OpenReports() => BtnReports_Click(this, new RoutedEventArgs());

    /// <summary>
    /// The tab indexes are 0 for projects, 1 for assignments and 2 for personnel. Each opens in
    /// single-tab mode.
    /// </summary>
    public void OpenProjects() => OpenProjectsWindow(0, true);

    public void OpenAssignments() => OpenProjectsWindow(1, true);

    public void OpenPersonnel() => OpenProjectsWindow(2, true);

    public void OpenBackup() => BtnBackupNow_Click(this, new RoutedEventArgs());

    public void OpenSettings() => BtnSettings_Click(this, new RoutedEventArgs());

    public void SignOut() => BtnSignOut_Click(this, new RoutedEventArgs());

    private void OpenProjectsWindow(int initialTab, bool singleTabOnly = false)
    {
        if (_sync == null) return;
        var wnd = new Views.ProjectsWindow(_sync, _db, initialTab, singleTabOnly) { Owner = DialogOwner };
        wnd.ShowDialog();
        // Shared data is reloaded after the window closes because that window can change projects
        // and assignments. The timeline is then redrawn.
        _sync.ReloadSharedData();
        RebuildAndDraw();
    }

    // Starts the pending-projects check without waiting for it.
    public void RunPendingProjectsCheck() => _ = CheckPendingProjectsAsync();

    /// <summary>
    /// Looks for project setup requests pending for this user and shows them in a popup
    /// when at least one is waiting.
    /// </summary>
    private async Task CheckPendingProjectsAsync()
    {
        // One check at a time: overlapping runs would each pop the preview.
        if (Interlocked.Exchange(ref _pendingProjectsCheckRunning, 1) != 0) return;
        try
        {
            // Returning here still runs the finally block, so the running flag is cleared.
            if (_sync == null) return;
            var app = App.Current as App;
            var notifier = new Syderio.Modules.TimeTracker.ProjectSetup.Services.ProjectNotifier(
                _sync.TimesheetsFolder, _sync.UserName, app?.Supabase);
            // Nothing is shown when no requests are pending.
            var pending = await notifier.GetPendingForUserAsync();
            if (pending.Count > 0)
            {
                var popup = new Syderio.Modules.TimeTracker.ProjectSetup.Views.PendingProjectsPopup(
                    notifier, _db, _sync, pending) { Owner = DialogOwner };
                popup.ShowDialog();
            }
        }
        catch (Exception ex) { Logger.Warn(ex.Message); }
        finally { Volatile.Write(ref _pendingProjectsCheckRunning, 0); }
    }
}
