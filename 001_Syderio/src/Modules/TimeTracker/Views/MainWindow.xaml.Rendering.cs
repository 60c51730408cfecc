/*
 * Renders and drives the day timeline's center lane and its slot popup, with 5 pixels of canvas
 * height per minute from _timelineDayStart. Canvas_MouseDown picks one of three gesture modes
 * (move a block, resize its bottom edge, or sweep out a new block), sets the matching flag,
 * captures the mouse and adds a translucent highlight rectangle. Canvas_MouseMove only reshapes
 * that highlight while a flag is set, and otherwise updates hover cursor and tooltip.
 * Canvas_MouseUp turns the final pixels back into times, snaps them, then either commits the
 * change or opens the block editor, and clears the flag, capture and highlight. FindBlockAt
 * resolves which block sits under a point, using overlap columns or lane areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Syderio.Models;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Modules.TimeTracker.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Groups blocks that overlap, directly or through a chain, and gives each one a column
        /// index inside its group plus the group's size. For example, 9:00-10:00, 9:30-10:30 and
        /// 10:15-11:00 form one group of three, with columns 0, 1 and 2. An 11:00-12:00 block then
        /// starts a new group with one column, because a start equal to the running end is not
        /// treated as an overlap. Empty input returns an empty map.
        /// </summary>
        private Dictionary<TimeBlock, OverlapColInfo> CalculateOverlapColumns(List<TimeBlock> blocks)
        {
            var result = new Dictionary<TimeBlock, OverlapColInfo>();
            if (blocks.Count == 0) return result;

            // Sorting by start, then by end, makes each group a run of consecutive items, so one
            // pass is enough.
            var sorted = blocks.OrderBy(b => b.StartTime).ThenBy(b => b.EndTime).ToList();

            // Group consecutive overlapping blocks into clusters
            var clusters = new List<List<TimeBlock>>();
            var cluster = new List<TimeBlock> { sorted[0] };
            // This holds the latest end seen in the current group, not the end of the last block
            // added, so a long block keeps later short ones in its group.
            var clusterEnd = sorted[0].EndTime;

            for (int i = 1; i < sorted.Count; i++)
            {
                // The comparison is strict, so blocks that only touch go into separate groups.
                if (sorted[i].StartTime < clusterEnd)
                {
                    cluster.Add(sorted[i]);
                    if (sorted[i].EndTime > clusterEnd) clusterEnd = sorted[i].EndTime;
                }
                else
                {
                    clusters.Add(cluster);
                    cluster = new List<TimeBlock> { sorted[i] };
                    clusterEnd = sorted[i].EndTime;
                }
            }
            // The last open group is added after the loop, because the loop only closes a group
            // when it meets a gap.
            clusters.Add(cluster);

            // For each cluster, all blocks get the same totalColumns (number of blocks in cluster)
            // Each block gets its own column
            foreach (var cl in clusters)
            {
                // Every block gets its own column, even when two blocks in the same group never
                // overlap each other, so a group of n blocks is always drawn n columns wide.
                int totalCols = cl.Count;
                for (int i = 0; i < cl.Count; i++)
                {
                    result[cl[i]] = new OverlapColInfo(i, totalCols);
                }
            }

            return result;
        }

        // ── Slot popup (self-learning classification detail) ──

        private void SlotBlock_Click(object sender, MouseButtonEventArgs e)
        {
            // Only elements whose Tag holds a SlotSummary open the popup, and anything else is
            // ignored without marking the event handled. The popup is modal and owned by this
            // window, so it centers over it.
            if (sender is not FrameworkElement el) return;
            if (el.Tag is not SlotSummary slot) return;
            var popup = new Window
            {
                Title = $"{slot.DominantApp} — {slot.TimeLabel}",
                Width = 420, SizeToContent = SizeToContent.Height, MaxHeight = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(42, 42, 62)),
            };
            // Escape closes the popup, because it has no other close control besides the window
            // chrome.
            popup.KeyDown += (s, ke) => { if (ke.Key == Key.Escape) popup.Close(); };

            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = slot.DominantDetail,
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = BrushWhite,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"{slot.StartTime:HH:mm} - {slot.EndTime:HH:mm}",
                FontSize = 12,
                Foreground = BrushLightGray, Margin = new Thickness(0, 0, 0, 4)
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"Program: {slot.DominantApp}",
                FontSize = 11,
                Foreground = BrushSlotText, Margin = new Thickness(0, 0, 0, 8)
            });

            // A blank or whitespace project name counts as unallocated, and both the text and the
            // color switch on that same test.
            panel.Children.Add(new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(slot.ProjectName) ? $"Project: {slot.ProjectName}" : "Project: Unallocated",
                FontSize = 11, FontWeight = FontWeights.Medium,
                Foreground = !string.IsNullOrWhiteSpace(slot.ProjectName) ? new SolidColorBrush(Color.FromRgb(52, 152, 219)) : new SolidColorBrush(Color.FromRgb(232, 112, 112)), Margin = new Thickness(0, 0, 0, 8)
            });

            // The description line is left out entirely when it is blank, so no empty row takes
            // space.
            if (!string.IsNullOrWhiteSpace(slot.BlockDescription))
                panel.Children.Add(new TextBlock
                {
                    Text = $"What it was about: {slot.BlockDescription}",
                    FontSize = 11,
                    Foreground = BrushLightGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
                });

            panel.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 8) });

            // The first two rows are highlighted and show their secondary detail.
            int bi = 0;
            // bi counts the rows already added, so only the first two breakdown rows, in the order
            // the breakdown gives them, get the bold two-line layout.
            foreach (var row in slot.Breakdown)
            {
                var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                // The three columns are badge, label and time. The star column takes the leftover
                // width, so long labels trim with an ellipsis instead of pushing the time out.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Icon
                var icon = CreateAppBadge(row.Detail, 18);
                Grid.SetColumn(icon, 0);
                grid.Children.Add(icon);

                if (bi < 2)
                {
                    // Label with the secondary detail underneath
                    var stack = new StackPanel();
                    stack.Children.Add(new TextBlock
                    {
                        Text = row.Label,
                        FontSize = 11, FontWeight = FontWeights.Medium,
                        Foreground = BrushWhite,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                    var secondary = row.SecondaryDetail;
                    // The secondary line is added only when it has text, so an empty detail adds
                    // no blank gap under the label.
                    if (!string.IsNullOrWhiteSpace(secondary))
                        stack.Children.Add(new TextBlock
                        {
                            Text = secondary,
                            FontSize = 9, Foreground = BrushLightGray,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Margin = new Thickness(0, 0, 0, 2)
                        });

                    Grid.SetColumn(stack, 1);
                    grid.Children.Add(stack);
                }
                else
                {
                    // Label
                    var label = new TextBlock
                    {
                        Text = row.Label,
                        FontSize = 11, Foreground = BrushSlotText,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(label, 1);
                    grid.Children.Add(label);
                }

                // Time
                var time = new TextBlock
                {
                    Text = row.TimeText,
                    FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = BrushWhite,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(time, 2);
                grid.Children.Add(time);

                panel.Children.Add(grid);
                bi++;
            }

            // The popup's height follows its content up to MaxHeight 450, and past that the
            // ScrollViewer lets a long breakdown scroll.
            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            popup.Content = scroll;
            // ShowDialog blocks until the popup closes, and only then is the click marked handled.
            popup.ShowDialog();
            e.Handled = true;
        }

        /// <summary>
        /// Opens the block editor for the TimeBlock stored in the sender's Tag, and does nothing
        /// for any other sender or tag.
        /// </summary>
        private void CenterBlock_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement el) return;
            if (el.Tag is not TimeBlock b) return;
            OpenBlockEditor(b);
            e.Handled = true;
        }

        /// <summary>
        /// Converts a start time to a canvas Y at 5 px per minute. For example, a start 2 hours
        /// after _timelineDayStart gives 120 × 5 = 600.
        /// </summary>
        private double BlockTopY(TimeBlock block) => (block.StartTime - _timelineDayStart).TotalMinutes * 5;
        /// <summary>
        /// Uses the same 5 px per minute scale for the end, so the block height is the duration in
        /// minutes × 5.
        /// </summary>
        private double BlockBottomY(TimeBlock block) => (block.EndTime - _timelineDayStart).TotalMinutes * 5;

        /// <summary>A block can be moved/resized once it is confirmed or
        /// allocated to a project. Idle blocks stay read-only.</summary>
        private static bool IsMovableBlock(TimeBlock b)
            => !b.IsIdle && (b.IsConfirmed || !string.IsNullOrWhiteSpace(b.ProjectName));

        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to TimelineCanvas, so it can be compared directly
            // with _timelineCenterStart and the block Y values.
            var pos = e.GetPosition(TimelineCanvas);

            // ── Only respond to clicks in the center lane ──
            if (pos.X < _timelineCenterStart)
            {
                // Walks up the visual tree from the clicked element until it reaches the canvas,
                // looking for a slot block. Both outcomes return without setting any drag state,
                // so no gesture ever starts left of the center lane.
                for (DependencyObject d = e.OriginalSource as DependencyObject; d != null && d != (DependencyObject)TimelineCanvas; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is FrameworkElement fe && fe.Tag is SlotSummary)
                        return; // clicked on a slot block — allow propagation to SlotBlock_Click handler
                }
                // Clicked outside a slot block — suppress
                return;
            }

            // Amber buttons are checked before block hit-testing, so a press on one never starts a
            // move or resize of the block under it.
            if (TryPressAmberButton(pos.X, pos.Y)) { e.Handled = true; return; }

            var hitBlock = FindBlockAt(pos.X, pos.Y);

            // Blocks that are not movable, such as idle ones, fall through to the new-block path.
            // A plain click on them is still resolved on mouse-up through FindBlockAt.
            if (hitBlock != null && IsMovableBlock(hitBlock))
            {
                double bottomY = BlockBottomY(hitBlock);

                // A press within 8 px of the bottom edge, above or below it, starts a resize. Any
                // other press on the block starts a move. Canvas_MouseMove uses the same 8 px band
                // to show the SizeNS cursor.
                if (Math.Abs(pos.Y - bottomY) <= 8) // RESIZE Mode
                {
                    _isResizingBlock = true;
                    _draggedBlock = hitBlock;
                    // The original times are kept so mouse-up can tell whether anything changed
                    // and can restore them if the save fails.
                    _dragOriginalStart = hitBlock.StartTime;
                    _dragOriginalEnd = hitBlock.EndTime;
                    // Capturing the mouse keeps MouseMove and MouseUp arriving on the canvas while
                    // the pointer leaves it, so the gesture always ends in Canvas_MouseUp.
                    TimelineCanvas.CaptureMouse();

                    var (left, width) = BlockLeftAndWidth(hitBlock);
                    _dragHighlight = new Rectangle
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(60, 231, 76, 60)),
                        Stroke = new SolidColorBrush(Color.FromRgb(231, 76, 60)),
                        StrokeThickness = 1.5,
                        Width = width,
                        Height = BlockBottomY(hitBlock) - BlockTopY(hitBlock),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(_dragHighlight, left);
                    Canvas.SetTop(_dragHighlight, BlockTopY(hitBlock));
                    TimelineCanvas.Children.Add(_dragHighlight);

                    e.Handled = true;
                    return;
                }
                else // MOVE Mode
                {
                    _isDraggingBlock = true;
                    _draggedBlock = hitBlock;
                    // The distance between the grab point and the block top is kept, so the block
                    // keeps its place under the pointer instead of jumping its top to the cursor.
                    _dragBlockOffsetY = pos.Y - BlockTopY(hitBlock);
                    _dragOriginalStart = hitBlock.StartTime;
                    _dragOriginalEnd = hitBlock.EndTime;
                    TimelineCanvas.CaptureMouse();

                    double dragHeight = BlockBottomY(hitBlock) - BlockTopY(hitBlock);
                    var (left, width) = BlockLeftAndWidth(hitBlock);
                    _dragHighlight = new Rectangle
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(60, 52, 152, 219)),
                        Stroke = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                        StrokeThickness = 1.5,
                        Width = width,
                        Height = dragHeight,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(_dragHighlight, left);
                    Canvas.SetTop(_dragHighlight, BlockTopY(hitBlock));
                    TimelineCanvas.Children.Add(_dragHighlight);

                    e.Handled = true;
                    return;
                }
            }

            // Default: start new block drag
            _isDragging = true;
            _dragStartX = pos.X;
            _dragStartY = pos.Y;
            TimelineCanvas.CaptureMouse();

            // A new-block sweep starts as a zero-height rectangle spanning the whole center lane,
            // and MouseMove stretches it from _dragStartY.
            _dragHighlight = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(60, 52, 152, 219)),
                Stroke = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                StrokeThickness = 1.5,
                Width = _timelineCenterWidth,
                Height = 0,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(_dragHighlight, _timelineCenterStart);
            Canvas.SetTop(_dragHighlight, _dragStartY);
            TimelineCanvas.Children.Add(_dragHighlight);

            e.Handled = true;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(TimelineCanvas);
            // Only the highlight moves during a gesture; the block's own times stay untouched
            // until mouse-up.
            if (_isDraggingBlock && _draggedBlock != null && _dragHighlight != null)
            {
                double topY = pos.Y - _dragBlockOffsetY;
                Canvas.SetTop(_dragHighlight, topY);
                e.Handled = true;
                return;
            }

            if (_isResizingBlock && _draggedBlock != null && _dragHighlight != null)
            {
                double topY = BlockTopY(_draggedBlock);
                double newBottomY = pos.Y;
                // Height is clamped to MinBlockPixels, so dragging above the top edge never
                // inverts the highlight.
                double newH = Math.Max(newBottomY - topY, MinBlockPixels);
                _dragHighlight.Height = newH;
                e.Handled = true;
                return;
            }

            if (_isDragging && _dragHighlight != null)
            {
                // Dragging upward is allowed: the top takes the smaller Y and the height takes the
                // absolute distance.
                double topY    = Math.Min(_dragStartY, pos.Y);
                double bottomY = Math.Abs(pos.Y - _dragStartY);
                Canvas.SetTop(_dragHighlight, topY);
                _dragHighlight.Height = bottomY;
                return;
            }

            // Hover effects
            UpdateBlockHover(pos.X, pos.Y);

            // Cursor and tooltip are only updated inside the center lane, so left of it they keep
            // whatever was set last.
            if (pos.X >= _timelineCenterStart)
            {
                var hitBlock = FindBlockAt(pos.X, pos.Y);

                var desc = hitBlock != null && hitBlock.IsMeetingLane && !hitBlock.IsIdle
                    ? MeetingDescription.Tooltip(hitBlock, Syderio.Services.TimeBlockPolicy.HasTimesheetProject(hitBlock) ? null : "Click to Allocate")
                    : null;
                // The tooltip is reassigned only when the value changes, which avoids resetting it
                // on every mouse move. It is cleared to null for anything that is not a non-idle
                // meeting-lane block. The allocate hint is passed only when the block has no
                // timesheet project.
                if (!Equals(TimelineCanvas.ToolTip, desc))
                    TimelineCanvas.ToolTip = desc;

                if (hitBlock != null && AmberButtonAt(hitBlock, pos.X, pos.Y) != AmberButton.None)
                {
                    TimelineCanvas.Cursor = Cursors.Hand;
                    return;
                }

                if (hitBlock != null && IsMovableBlock(hitBlock))
                {
                    double bottomY = BlockBottomY(hitBlock);
                    if (Math.Abs(pos.Y - bottomY) <= 8)
                        TimelineCanvas.Cursor = Cursors.SizeNS;
                    else
                        TimelineCanvas.Cursor = Cursors.SizeAll;
                }
                else
                {
                    TimelineCanvas.Cursor = Cursors.Arrow;
                }
            }
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(TimelineCanvas);
            // An amber-button release wins over every gesture, and in that case the gesture flags
            // are left as they are.
            if (TryReleaseAmberButton(pos.X, pos.Y)) { e.Handled = true; return; }

            if (_isDraggingBlock && _draggedBlock != null)
            {
                TimelineCanvas.ReleaseMouseCapture();
                if (_dragHighlight != null) { TimelineCanvas.Children.Remove(_dragHighlight); _dragHighlight = null; }

                double newTopY = pos.Y - _dragBlockOffsetY;
                // Movement under 8 px counts as a click rather than a drag. For example, with a
                // grab offset of 30, releasing at Y 930 gives a top of 900, which is 180 minutes
                // after day start before snapping.
                if (Math.Abs(newTopY - BlockTopY(_draggedBlock)) >= 8)
                {
                    var newStart = SnapToNearestEdge(_timelineDayStart.AddMinutes(newTopY / 5.0), _draggedBlock.Date, _draggedBlock.Id);
                    // The original duration is reapplied after snapping the start, so a move never
                    // changes the block's length. Only SnapClearOfSplit can still adjust both
                    // ends.
                    var duration = _dragOriginalEnd - _dragOriginalStart;
                    var newEnd = newStart + duration;
                    (newStart, newEnd) = SnapClearOfSplit(newStart, newEnd, _draggedBlock);

                    if (newStart != _dragOriginalStart || newEnd != _dragOriginalEnd)
                    {
                        long oldId = _draggedBlock.Id;
                        bool wasConfirmed = _draggedBlock.IsConfirmed;
                        string wasLane = _draggedBlock.Lane;
                        _draggedBlock.StartTime = newStart;
                        _draggedBlock.EndTime = newEnd;
                        _draggedBlock.IsConfirmed = true;
                        // Id is zeroed so the block is saved as a new row, and oldId is passed
                        // separately so CommitBlockDrop knows which record it replaces. A dragged
                        // block is always marked confirmed.
                        _draggedBlock.Id = 0; // NEW
                        bool ok = CommitBlockDrop(oldId, _draggedBlock, "timeline_drag_move");
                        // On failure every field this code may have changed, Lane included, goes
                        // back to its pre-drop value. This keeps the in-memory block matching
                        // storage.
                        if (!ok)
                        {
                            // restore on db failure
                            _draggedBlock.StartTime = _dragOriginalStart;
                            _draggedBlock.EndTime = _dragOriginalEnd;
                            _draggedBlock.IsConfirmed = wasConfirmed;
                            _draggedBlock.Lane = wasLane;
                            _draggedBlock.Id = oldId;
                        }
                        // The redraw and CSV sync run whether or not the commit succeeded, and ok
                        // is passed to RebuildAndDraw.
                        RebuildAndDraw(ok);
                        SyncCurrentDayToCsv();
                    }
                }
                else if (!TryBookSplitHalf(_draggedBlock, pos.X))
                {
                    // A click, not a drag — open the editor.
                    OpenBlockEditor(_draggedBlock);
                }

                // The state is cleared on every path out of move mode. Otherwise the next
                // MouseMove would keep steering a stale highlight.
                _isDraggingBlock = false;
                _draggedBlock = null;
                e.Handled = true;
                return;
            }

            if (_isResizingBlock && _draggedBlock != null)
            {
                TimelineCanvas.ReleaseMouseCapture();
                if (_dragHighlight != null) { TimelineCanvas.Children.Remove(_dragHighlight); _dragHighlight = null; }

                double blockTopY = BlockTopY(_draggedBlock);
                double newBottomY = pos.Y;
                // The same MinBlockPixels clamp as in MouseMove is used, so the saved end matches
                // the last highlight shown. For example, a top of 600 and a pointer at 750 give a
                // height of 150, so the end is 750 / 5 = 150 minutes after day start before
                // snapping.
                double newH = Math.Max(newBottomY - blockTopY, MinBlockPixels);

                var newEnd = SnapToNearestEdge(_timelineDayStart.AddMinutes((blockTopY + newH) / 5.0), _draggedBlock.Date, _draggedBlock.Id);
                // Snapping can pull the end onto or before the start, and in that case the block
                // is forced to MinBlockMinutes long.
                if (newEnd <= _draggedBlock.StartTime)
                    newEnd = _draggedBlock.StartTime.AddMinutes(MinBlockMinutes);

                // Resizing only changes the end and keeps the start, and nothing is saved unless
                // the end actually moved.
                if (newEnd != _dragOriginalEnd && newEnd > _draggedBlock.StartTime)
                {
                    long oldId = _draggedBlock.Id;
                    bool wasConfirmed = _draggedBlock.IsConfirmed;
                    string wasLane = _draggedBlock.Lane;
                    _draggedBlock.EndTime = newEnd;
                    _draggedBlock.IsConfirmed = true;
                    _draggedBlock.Id = 0; // NEW
                    bool ok = CommitBlockDrop(oldId, _draggedBlock, "timeline_resize");
                    if (!ok)
                    {
                        // restore on db failure
                        _draggedBlock.EndTime = _dragOriginalEnd;
                        _draggedBlock.IsConfirmed = wasConfirmed;
                        _draggedBlock.Lane = wasLane;
                        _draggedBlock.Id = oldId;
                    }
                    RebuildAndDraw(ok);
                    SyncCurrentDayToCsv();
                }

                _isResizingBlock = false;
                _draggedBlock = null;
                e.Handled = true;
                return;
            }

            // A mouse-up with no gesture in progress, such as one that follows a left-lane click,
            // is ignored here.
            if (!_isDragging) return;
            _isDragging = false;
            TimelineCanvas.ReleaseMouseCapture();

            if (_dragHighlight != null) { TimelineCanvas.Children.Remove(_dragHighlight); _dragHighlight = null; }

            // No real drag → treat as a single click on a block (open editor),
            // or — on empty timeline — define a fresh block from a tiny drag.
            if (Math.Abs(pos.Y - _dragStartY) < 8)
            {
                // A plain click books a split half if possible, otherwise
                // opens the editor.
                var single = FindBlockAt(_dragStartX, _dragStartY);
                // A click that lands on a block is resolved the same way as a move-mode click:
                // book a split half if possible, and otherwise open the editor.
                if (single != null)
                {
                    if (!TryBookSplitHalf(single, _dragStartX))
                        OpenBlockEditor(single);
                    e.Handled = true;
                    return;
                }
                {
                    // This brace block runs only when the click hit no block. It proposes a
                    // MinBlockMinutes block at the clicked time, snapped at both ends, and hands
                    // it to the editor unsaved.
                    string date = _viewDate.ToString("yyyy-MM-dd");
                    // Snap start and end to the nearest edge.
                    var s = SnapToNearestEdge(RoundDown(_timelineDayStart.AddMinutes(_dragStartY / 5.0)), date);
                    var en = SnapToNearestEdge(s.AddMinutes(MinBlockMinutes), date);
                    // Snapping the end can collapse it onto the start, so the minimum length is
                    // restored after snapping.
                    if (en <= s) en = s.AddMinutes(MinBlockMinutes);
                    var newBlock = new TimeBlock { Date = date, StartTime = s, EndTime = en, Confidence = "Unknown" };
                    OpenBlockEditor(newBlock);
                    e.Handled = true;
                    return;
                }
            }

            // Sorting the two Y values lets a sweep drawn upward give the same block as one drawn
            // downward.
            double topY    = Math.Min(_dragStartY, pos.Y);
            double bottomY = Math.Max(_dragStartY, pos.Y);

            // Snap the edges to whatever slot width is in effect.
            string dateStr = _viewDate.ToString("yyyy-MM-dd");
            var    start   = SnapToNearestEdge(RoundDown(_timelineDayStart.AddMinutes(topY / 5.0)), dateStr);
            // The end is converted from pixels (for example, 410 / 5 = 82 minutes after day
            // start), rounded down, and extended by one _slotMinutes before snapping.
            var    end     = _timelineDayStart.AddMinutes(bottomY / 5.0);
            end = SnapToNearestEdge(RoundDown(end).AddMinutes(_slotMinutes), dateStr);
            // This guard stops a sweep whose snapped end is on or before its start from producing
            // a block with zero or negative length.
            if (end <= start) end = start.AddMinutes(MinBlockMinutes);

            var block = new TimeBlock
            {
                Date       = _viewDate.ToString("yyyy-MM-dd"),
                StartTime  = start,
                EndTime    = end,
                Confidence = "Unknown"
            };

            // The swept block is not saved here; it is only given to the editor, with Confidence
            // set to "Unknown".
            OpenBlockEditor(block);
            e.Handled = true;
        }

        // ── Hit-testing ───────────────────────────────────────

        /// <summary>Block under the time/column point. With the meeting lane
        /// shown, a block's own area wins, then its lane area. Otherwise the
        /// overlap columns decide.</summary>
        private TimeBlock FindBlockAt(double x, double y)
        {
            // The Y position maps to a time at 5 px per minute, and blocks match on the half-open
            // range [StartTime, EndTime). A click exactly on a block's end belongs to the next
            // block.
            var clickTime = _timelineDayStart.AddMinutes(y / 5.0);
            var blocksAtTime = _currentBlocks.Where(b => clickTime >= b.StartTime && clickTime < b.EndTime).ToList();

            if (_meetingLaneShown)
            {
                foreach (var b in blocksAtTime)
                {
                    var (left, w) = BlockLeftAndWidth(b);
                    // A block's own area gets 2 extra px of width on the right, so a click on the
                    // border just past it still counts as that block.
                    if (x >= left && x < left + w + 2) return b;
                }
                return blocksAtTime.FirstOrDefault(b => { var (left, w) = LaneArea(b); return x >= left && x < left + w; });
            }

            // With at most one candidate, x is not checked at all, so any X at that time returns
            // the block.
            if (blocksAtTime.Count <= 1) return blocksAtTime.FirstOrDefault();

            foreach (var b in blocksAtTime)
            {
                if (_blockColumns.TryGetValue(b, out var ci) && ci.TotalColumns > 1)
                {
                    // Columns split the center width evenly. For example, a width of 300 with 3
                    // columns gives 100 px each, and column 1 then spans from _timelineCenterStart
                    // + 100 to + 200.
                    double colW = _timelineCenterWidth / ci.TotalColumns;
                    double colLeft = _timelineCenterStart + ci.Column * colW;
                    if (x >= colLeft && x < colLeft + colW) return b;
                }
            }
            // When no column contains x, or when a block has no column entry, the first block at
            // that time is returned.
            return blocksAtTime.FirstOrDefault();
        }
    }
}
