/*
 * Drives the tracker window's stop and resume look, records quiet markers for startup, lock,
 * unlock, suspend, resume and idle ticks, and runs the meeting lane. PollMeetingLane probes call
 * devices on the thread pool and hands the result back to the dispatcher. There the meeting
 * tracker turns it into an event, HandleMeetingLaneEvent records it as a block, and
 * RefreshMeetingDetailAsync then matches calendar items, merges or caps the block, rewrites its
 * description and may decide its project. Detail refreshes share cached matches, a retry
 * timestamp, the last described title and in-flight flags. ComputeLaneGeometry must run before
 * LaneArea and DrawMeetingLaneHeader, because both read the lane fields it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// The meeting lane: a separate lane beside the main timeline, shown only on days that have a call.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The status line, status dot, label and button the way they look while stopped.
    /// </summary>
    private void ShowLoggingStoppedUi(DateTime now)
    {
        // The status sentence comes from LoggingStop and the stored "until" text; the dot, label
        // and button turn grey or resume-styled so the button now offers the way back.
        TxtStatus.Text = LoggingStop.StatusText(now, _loggingStoppedUntilText);
        StatusDot.Fill = BrushStoppedGrey;
        TxtTrackingLabel.Text = "Stopped";
        TxtTrackingLabel.Foreground = BrushStoppedGrey;
        BtnStopLogging.Content = "Resume logging";
        BtnStopLogging.Background = BrushResumeButton;
        BtnStopLogging.ToolTip = ResumeButtonToolTip;
    }

    /// <summary>
    /// The way back from a stop, and the way the control looks while logging runs.
    /// </summary>
    private void ShowLoggingRunningUi(bool announce)
    {
        // With announce false the status text is left as it is, so a caller that only restores the
        // running look does not overwrite it.
        if (announce)
        {
            TxtStatus.Text = "Logging resumed";
        }
        StatusDot.Fill = BrushLimeGreen;
        TxtTrackingLabel.Text = "Tracking";
        TxtTrackingLabel.Foreground = BrushTrackingGreen;
        BtnStopLogging.Content = "Stop logging time";
        BtnStopLogging.Background = BrushStopButton;
        BtnStopLogging.ToolTip = StopButtonToolTip;
    }

    // ---------- quiet markers ----------

    /// <summary>Starts the quiet marker store and the system state events.</summary>
    private void InitQuietMarkers()
    {
        // A failure anywhere here is only logged, so _quiet can stay unset, which is why the
        // handlers and RecordQuietTick reach it through ?.
        try
        {
            _quietStore = new QuietMarkerStore(QuietMarkerStore.DefaultFolder());
            _quiet = new QuietMarkerRecorder(_quietStore);
            // The startup marker is written before the system events are hooked, so it comes first
            // in a run's markers.
            _quiet.Event(DateTime.Now, "startup");
            // SystemEvents are static events that keep a reference to the handler's window until
            // UnhookQuietMarkers removes these same two handlers.
            SystemEvents.SessionSwitch += OnQuietSessionSwitch;
            SystemEvents.PowerModeChanged += OnQuietPowerModeChanged;
        }
        catch (Exception ex)
        {
            Logger.Warn("[QuietMarker] not started: " + ex.Message);
        }
    }

    private void UnhookQuietMarkers()
    {
        // Any exception while unhooking is swallowed, so teardown carries on.
        try
        {
            SystemEvents.SessionSwitch -= OnQuietSessionSwitch;
            SystemEvents.PowerModeChanged -= OnQuietPowerModeChanged;
        }
        catch
        {
        }
    }

    private void OnQuietSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Only lock and unlock become markers; every other session switch reason is ignored.
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _quiet?.Event(DateTime.Now, "lock");
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            _quiet?.Event(DateTime.Now, "unlock");
        }
    }

    private void OnQuietPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Only Suspend and Resume are recorded; other power mode changes are ignored.
        if (e.Mode == PowerModes.Suspend)
        {
            _quiet?.Event(DateTime.Now, "suspend");
        }
        else if (e.Mode == PowerModes.Resume)
        {
            _quiet?.Event(DateTime.Now, "resume");
        }
    }

    /// <summary>Records one tick, with the idle time while idle.</summary>
    private void RecordQuietTick(bool idle)
    {
        try
        {
            // Idle time is read from Win32 only for an idle tick; a busy tick passes
            // TimeSpan.Zero.
            _quiet?.Tick(DateTime.Now, idle, idle ? Win32.GetIdleTime() : TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            Logger.Warn("[QuietMarker] " + ex.Message);
        }
    }

    // ---------- meeting lane ----------

    /// <summary>The call that has the lane now.</summary>
    private bool IsMeetingLaneCallActive => _meetingTracker.Current != null;

    /// <summary>One probe of what the person is using for a call, off the dispatcher.</summary>
    private void PollMeetingLane()
    {
        // No probe while capture is closed, logging is stopped, or policy keeps the parallel lane
        // closed at this time.
        if (_captureClosed || IsLoggingStopped || !TimeBlockPolicy.ParallelLaneOpen(DateTime.Now))
        {
            return;
        }
        // Both periodic passes are tried on every poll, even while a probe is out; each one guards
        // itself with its own interval and in-flight check.
        RecheckFinishedMeetingBlocksIfDue();
        RunInPersonFillIfDue();
        // At most one probe runs at a time; the flag is cleared in the dispatcher callback, which
        // is posted even when the probe threw.
        if (_meetingProbeInFlight)
        {
            return;
        }
        _meetingProbeInFlight = true;
        _ = Task.Run(() =>
        {
            MeetingPresence presence = null;
            try
            {
                // A failed probe leaves presence null, and that null is still handed to the
                // tracker.
                presence = MeetingPresenceRule.Evaluate(MeetingDeviceUsage.Probe(), DateTime.Now);
            }
            catch (Exception ex)
            {
                Logger.Warn("[MeetingLane] probe: " + ex.Message);
            }
            // The result goes back to the dispatcher because the tracker, the recorder and the
            // dirty flag are used there.
            Dispatcher.BeginInvoke(() =>
            {
                _meetingProbeInFlight = false;
                // Checked again because capture may have closed or logging stopped while the probe
                // ran on the pool.
                if (_captureClosed || IsLoggingStopped)
                {
                    return;
                }
                try
                {
                    // A null event means the observation changed nothing worth recording.
                    var ev = _meetingTracker.Observe(DateTime.Now, presence);
                    if (ev == null)
                    {
                        return;
                    }
                    HandleMeetingLaneEvent(ev);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[MeetingLane] " + ex.Message);
                }
            });
        });
    }

    private void HandleMeetingLaneEvent(MeetingLaneEvent ev)
    {
        // The recorder is created on the first event; the slot length is passed as a delegate, so
        // it is read each time it is used rather than fixed here.
        _meetingRecorder ??= new MeetingLaneRecorder(_db, () => (int)_slotMinutes);
        var block = _meetingRecorder.Apply(ev);
        if (block == null)
        {
            return;
        }
        // Not awaited: the refresh runs on the dispatcher up to its first await, then continues on
        // its own.
        _ = RefreshMeetingDetailAsync(block, ev);
        // The timeline redraws only when the recorded block belongs to the day on screen.
        if (_viewDate.ToString("yyyy-MM-dd") == block.Date)
        {
            _isDirty = true;
        }
    }

    /// <summary>
    /// The meeting's description and name: reads the calendar around the call, merges a new
    /// call into an earlier block of the same call, caps the block at a matched invite's end
    /// and rewrites the description.
    /// </summary>
    private async Task RefreshMeetingDetailAsync(Models.TimeBlock block, MeetingLaneEvent ev)
    {
        // Started and Ended events always run in full; other events run only on a title change or
        // a due calendar retry, and one at a time.
        bool started = ev.Kind == MeetingLaneEventKind.Started;
        bool ended = ev.Kind == MeetingLaneEventKind.Ended;
        var session = ev.Session;
        var now = DateTime.Now;
        bool namePick = TimeBlockPolicy.MeetingNamePickApplies(ev.Start);

        // A new call clears the cached matches and described title; MinValue makes the calendar
        // retry due at once.
        if (started)
        {
            _meetingMatches = Array.Empty<MeetingCalendarEvent>();
            _meetingCalendarTriedAt = DateTime.MinValue;
            _meetingDescribedTitle = null;
        }
        if (namePick)
        {
            // The app and title are kept per block id so later steps know which session produced
            // the block.
            _meetingBlockSession[block.Id] = (session.App, session.Title);
        }
        // Ordinal comparison; after a start the described title is null, so any non-null session
        // title counts as changed.
        bool titleChanged = !string.Equals(session.Title, _meetingDescribedTitle, StringComparison.Ordinal);
        // With the name pick the calendar is re-read every retry interval; without it, only until
        // a first match is found.
        bool retryDue = namePick
            ? now - _meetingCalendarTriedAt >= MeetingCalendarRetry
            : _meetingMatches.Count == 0 && now - _meetingCalendarTriedAt >= MeetingCalendarRetry;
        // Started and Ended bypass the in-flight guard and never set it, so they can overlap a
        // running update refresh.
        if (!started && !ended)
        {
            if (!titleChanged && !retryDue)
            {
                return;
            }
            if (_meetingDetailInFlight)
            {
                return;
            }
            _meetingDetailInFlight = true;
        }
        try
        {
            bool newlyMatched = false;
            if (started || ended || retryDue)
            {
                // Stamped before the read, so a failing read also waits a full retry interval.
                _meetingCalendarTriedAt = now;
                // The read runs on the pool; ConfigureAwait(true) resumes on the dispatcher, where
                // the shared fields are used. At most three matches are kept, judged with the
                // online rules for the call's app.
                var matches = MeetingCalendarMatch.Pick(
                    await Task.Run(() => ReadCalendarEvidence(ev.Start, ev.End)).ConfigureAwait(true),
                    ev.Start, ev.End, 3,
                    MeetingCalendarMatch.OnlineRulesFor(session.App, ev.Start));
                // An empty result keeps the previous matches rather than clearing them.
                if (matches.Count > 0)
                {
                    // With the name pick, a match is new when the top item differs from the
                    // previous top; without it, only the first match of the call counts.
                    newlyMatched = namePick
                        ? !MeetingCalendarMatch.SameItem(_meetingMatches.FirstOrDefault(), matches[0])
                        : _meetingMatches.Count == 0;
                    _meetingMatches = matches;
                }
            }
            // From here on blockId may point to an earlier block of the same call, and every later
            // step writes to that block.
            long blockId = block.Id;
            if (namePick && (started || newlyMatched))
            {
                // A session title is a name only when it names a specific thing.
                string sessionName = MeetingProjectDecider.IsSpecificTitle(session.Title) ? session.Title : null;
                // One call, two blocks: the earlier one is corrected instead.
                var earlier = _meetingRecorder?.TryMergeIntoEarlier(
                    block.Id, block.Date, _meetingMatches.FirstOrDefault(), sessionName);
                if (earlier != null)
                {
                    blockId = earlier.Id;
                    if (_viewDate.ToString("yyyy-MM-dd") == block.Date)
                    {
                        _isDirty = true;
                    }
                }
                // Stored again under the surviving block's id after a possible merge.
                _meetingBlockSession[blockId] = (session.App, session.Title);
            }
            // A matched invite caps the call block at its own End.
            if (_meetingMatches.Count > 0)
            {
                // Only the first match's End is used for the cap.
                var capped = _meetingRecorder?.CapAtCalendarEnd(blockId, block.Date, _meetingMatches[0].End);
                if (capped != null && _viewDate.ToString("yyyy-MM-dd") == block.Date)
                {
                    _isDirty = true;
                }
            }
            // Recorded before the description is written, so a later update with the same title
            // does not trigger another rewrite unless a retry is due.
            _meetingDescribedTitle = session.Title;
            var text = MeetingDescription.Build(session.Title, session.App, _meetingMatches.FirstOrDefault());
            if (MeetingLaneRecorder.UpdateDescription(_db, blockId, block.Date, text, DateTime.Now)
                && _viewDate.ToString("yyyy-MM-dd") == block.Date)
            {
                _isDirty = true;
            }
            // Mid-call, the project is decided only on a new match, and only if the stored block
            // is still a detected meeting with no project and confidence "Unknown".
            bool decide = started || ended;
            if (!decide && newlyMatched)
            {
                // Read back from the database because the merge and the cap may have changed the
                // block.
                var finalBlock = _db.GetBlocksForDate(block.Date).FirstOrDefault(b => b.Id == blockId);
                decide = finalBlock != null && MeetingLaneRecorder.IsDetectedMeetingBlock(finalBlock)
                         && finalBlock.ProjectName == null && finalBlock.Confidence == "Unknown";
            }
            if (decide)
            {
                await DecideMeetingProjectAsync(blockId, block.Date, session.App, session.Title,
                    _meetingMatches, namePick).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[MeetingLane] detail: " + ex.Message);
        }
        finally
        {
            // Only the gated update path set the flag, so only it clears it.
            if (!started && !ended)
            {
                _meetingDetailInFlight = false;
            }
        }
    }

    /// <summary>
    /// The calendar items read around a call's span.
    /// </summary>
    private IReadOnlyList<MeetingCalendarEvent> ReadCalendarEvidence(DateTime start, DateTime end)
    {
        // ReadWindow turns the call's span into the range to read; at most 25 items are asked for.
        var (from, to) = MeetingCalendarMatch.ReadWindow(start, end);
        return ReadCalendarRange(from, to, 25);
    }

    /// <summary>One bounded read of the Outlook calendar window; nothing while Outlook is off.</summary>
    private IReadOnlyList<MeetingCalendarEvent> ReadCalendarRange(DateTime from, DateTime to, int maxItems)
    {
        // Outlook is not started for this; an empty list means no calendar evidence.
        if (!OutlookArchiver.IsOutlookRunning())
        {
            return Array.Empty<MeetingCalendarEvent>();
        }
        try
        {
            // The archiver is disposed when the method leaves, on success or failure.
            using var archiver = new OutlookArchiver(_db);
            archiver.Connect(1, false);
            return archiver.ReadCalendarItems(from, to, maxItems)
                .Select(i => new MeetingCalendarEvent(i.Subject, i.Start, i.End, i.Organizer, i.Attendees,
                    i.Location, i.Body, i.Item8.IsMeeting, i.Item8.IsAllDay, i.Item8.BusyStatus, i.Item8.ResponseStatus, i.Item8.Categories))
                .ToList();
        }
        catch (Exception ex)
        {
            // A failed read counts as no evidence, so matching simply finds nothing this time.
            Logger.Warn("[MeetingLane] calendar not read: " + ex.Message);
            return Array.Empty<MeetingCalendarEvent>();
        }
    }

    /// <summary>
    /// Late correction of finished call blocks, at most once per re-pick interval and never
    /// while a pass is still running.
    /// </summary>
    private void RecheckFinishedMeetingBlocksIfDue()
    {
        var now = DateTime.Now;
        // The timestamp is set before the pass starts, so polls within the interval skip even
        // while it runs.
        if (_meetingRecheckInFlight || now - _meetingRecheckAt < MeetingRepick.Interval)
        {
            return;
        }
        _meetingRecheckAt = now;
        _ = RecheckMeetingDescriptionsAsync(now);
    }

    /// <summary>
    /// Names in-person meetings from the calendar, a few minutes apart and never while a pass
    /// is still running.
    /// </summary>
    private void RunInPersonFillIfDue()
    {
        var now = DateTime.Now;
        // The policy gate lets the fill run only at times when in-person meetings are named.
        if (_inPersonFillInFlight || now - _inPersonFillAt < InPersonFillInterval
            || !TimeBlockPolicy.InPersonMeetingFillApplies(now))
        {
            return;
        }
        _inPersonFillAt = now;
        _ = FillInPersonMeetingGapsAsync(now);
    }

    /// <summary>The area a block is drawn and placed in: main lanes, or the meeting lane for a meeting.</summary>
    private (double left, double width) LaneArea(Models.TimeBlock block)
    {
        // Without a shown lane, every block, meeting ones included, uses the full centre width;
        // with it, non-meeting blocks use the narrowed main width.
        if (!_meetingLaneShown || !block.IsMeetingLane)
        {
            return (_timelineCenterStart, _meetingLaneShown ? _mainLaneWidth : _timelineCenterWidth);
        }
        return (_meetingLaneLeft, _meetingLaneWidth);
    }

    private void ComputeLaneGeometry(double centerStart, double centerWidth)
    {
        // The lane exists only on days that have a call.
        _meetingLaneShown = _currentBlocks.Any(b => b.IsMeetingLane);
        if (!_meetingLaneShown)
        {
            _mainLaneWidth = centerWidth;
            _meetingLaneLeft = centerStart + centerWidth;
            _meetingLaneWidth = 0;
            return;
        }
        // The main lane takes 64% and the meeting lane the rest after an 8 px gap; for a width of
        // 500 that gives 320, a lane left of start plus 328, and 172. At 100 the minimums give 80
        // and 60, which with the gap span 148.
        _mainLaneWidth = Math.Max(80, centerWidth * 0.64);
        _meetingLaneLeft = centerStart + _mainLaneWidth + 8;
        _meetingLaneWidth = Math.Max(60, centerWidth - _mainLaneWidth - 8);
    }

    private Dictionary<Models.TimeBlock, OverlapColInfo> CalculateLaneColumns(List<Models.TimeBlock> blocks)
    {
        // Overlap columns are worked out per lane, so a meeting never pushes main-lane blocks into
        // narrower columns; the two sets are disjoint, so the merge overwrites nothing.
        var cols = CalculateOverlapColumns(blocks.Where(b => !b.IsMeetingLane).ToList());
        foreach (var kv in CalculateOverlapColumns(blocks.Where(b => b.IsMeetingLane).ToList()))
        {
            cols[kv.Key] = kv.Value;
        }
        return cols;
    }

    private void DrawMeetingLaneHeader()
    {
        // Relies on the flag from ComputeLaneGeometry; without a shown lane there is no header.
        if (!_meetingLaneShown)
        {
            return;
        }
        var label = new TextBlock
        {
            Text = "Meetings",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253)),
            IsHitTestVisible = false
        };
        // The label sits at the top of the canvas, 2 px inside the lane's left edge, and ignores
        // the mouse so it does not block clicks on blocks.
        Canvas.SetLeft(label, _meetingLaneLeft + 2);
        Canvas.SetTop(label, 0);
        TimelineCanvas.Children.Add(label);
    }

    /// <summary>
    /// When the dropped block would cover another lane's block, a question decides how they
    /// share the time. Undo covers the whole plan.
    /// </summary>
    /// <returns>False when the person cancels; the block keeps its old place.</returns>
    private bool CommitBlockDrop(long oldId, Models.TimeBlock dropped, string eventSource = TimeEventSources.ManualDrag)
    {
        var mutation = new TimeBlockMutationContext(eventSource, "user", null, "manual_drag", dropped.Date);
        var results = _db.GetBlocksForDate(dropped.Date);
        // A null question means no other lane's block is covered, so the drop replaces the old
        // block and overwrites overlaps directly.
        var question = ParallelDropPolicy.Ask(dropped, oldId, results);
        if (question == null)
        {
            // The undo snapshot is taken before each write; a cancelled dialog writes nothing and
            // pushes no undo.
            PushUndo(dropped.Date);
            _db.ReplaceBlockAndOverwriteOverlaps(oldId, dropped, mutation);
            return true;
        }
        var choice = ParallelDropDialog.Ask(this, question, dropped);
        // A null plan is how the person's cancel shows up.
        var plan = ParallelDropPolicy.Plan(dropped, oldId, results, choice);
        if (plan == null)
        {
            return false;
        }
        PushUndo(dropped.Date);
        _db.ApplyDropPlan(oldId, plan, mutation);
        return true;
    }

    /// <summary>The day's tally: main columns plus the meeting lane, the total, and
    /// the parallel amount, counted over blocks ready for the official timesheet.</summary>
    private void ShowLaneHours(List<Models.TimeBlock> blocks, DateTime now)
    {
        // Only blocks ready for the official timesheet are counted, but the row shows whenever the
        // day has any meeting block or more than a tiny amount of double-booked time.
        var summary = LaneHours.FromBlocks(blocks.Where(b =>
            TimeBlockPolicy.IsReadyForOfficialTimesheet(b, now)).ToList());
        bool any = blocks.Any(b => b.IsMeetingLane) || summary.DoubleBookedHours > 0.0001;
        LaneHoursRow.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        TxtLaneHours.Text = any ? LaneHours.Describe(summary) : "";
    }

    // ---------- private work ----------

    /// <summary>
    /// The context menu offers what the machine noticed in this block as private work,
    /// and a block already marked offers the way back.
    /// </summary>
    private void AddPrivateWorkMenuItems(ContextMenu menu, Models.TimeBlock block)
    {
        // Null or idle blocks, and blocks outside the private-work policy, add nothing to the
        // menu.
        if (block == null || block.IsIdle
            || !TimeBlockPolicy.PrivateWorkApplies(block.StartTime, null))
        {
            return;
        }
        try
        {
            // A separator is added only when earlier items exist.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new Separator());
            }
            // A block already marked as private work offers only the undo.
            if (PrivateWork.IsName(block.ProjectName))
            {
                var removeItem = new MenuItem { Header = "Not my private work (undo the mark)" };
                removeItem.Click += (_, _) => UnmarkPrivateWork(block);
                menu.Items.Add(removeItem);
                return;
            }
            // Candidates come from non-idle activities with timestamps in the block's span (start
            // inclusive, end exclusive); the predicate tells whether a folder matches a project.
            var candidates = PrivateWork.CandidatesOf(
                _db.GetActivitiesForDate(block.Date)
                    .Where(a => !a.IsIdle && a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime)
                    .ToList(), folder => ProjectResolver.MatchProjectFolder(folder) != null);
            // Without candidates the menu offers only marking this block, with no rule.
            if (candidates.Count == 0)
            {
                var plain = new MenuItem { Header = "My private work (this block only)" };
                plain.Click += (_, _) => MarkPrivateWork(block, null);
                menu.Items.Add(plain);
                return;
            }
            var offer = new MenuItem { Header = "My private work" };
            // At most six offers; each is worded as a folder, a chat, or a plain quoted label, in
            // that order of precedence.
            foreach (var c in candidates.Take(6))
            {
                string shown = c.IsFolderOffer
                    ? "Everything in the folder \"" + c.Label + "\""
                    : c.ChatTitle != null
                        ? "The chat \"" + c.Label + "\""
                        : "\"" + c.Label + "\"";
                var chosen = new MenuItem { Header = shown, ToolTip = PrivateWorkTooltip(c) };
                chosen.Click += (_, _) => MarkPrivateWork(block, c);
                offer.Items.Add(chosen);
            }
            offer.Items.Add(new Separator());
            var only = new MenuItem { Header = "This block only (no rule)" };
            only.Click += (_, _) => MarkPrivateWork(block, null);
            offer.Items.Add(only);
            menu.Items.Add(offer);
        }
        catch (Exception ex)
        {
            Logger.Warn("[PrivateWork] could not build the menu: " + ex.Message);
        }
    }

    private static string PrivateWorkTooltip(PrivateWork.Candidate c)
    {
        // The chat check comes first, so a candidate with a chat title always gets the chat text.
        if (c.ChatTitle != null)
        {
            return "Books this block as private work, keeps this chat's messages off this PC from now on,"
                   + " and places later blocks in this chat as private work (amber until you confirm one).";
        }
        return c.IsFolderOffer
            ? "Books this block as private work and places later blocks of any file in this folder as"
              + " private work (amber until you confirm one)."
            : "Books this block as private work and places later blocks of this as private work"
              + " (amber until you confirm one).";
    }
}
