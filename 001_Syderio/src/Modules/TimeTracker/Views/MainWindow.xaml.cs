using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;
using System.Text.Json;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Modules.TimeTracker.Views;
namespace Syderio.Modules.TimeTracker.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the timeline block with the most overlap with the given slot.
        /// Idle blocks are excluded; on equal overlap a block with bookable
        /// confidence wins.
        /// </summary>
        private TimeBlock? FindBlockDecisionForSlot(DateTime slotStart, DateTime slotEnd)
        {
            // Only non-idle blocks that intersect the slot are considered, and the one with the
            // most minutes of overlap wins. On equal overlap a bookable-confidence block comes
            // first. LINQ ordering is stable, so remaining ties keep their order in
            // _currentBlocks. If no block intersects the slot, the result is null.
            return _currentBlocks
                .Where(b => !b.IsIdle && b.StartTime < slotEnd && b.EndTime > slotStart)
                .OrderByDescending(b => OverlapMinutes(b, slotStart, slotEnd))
                .ThenByDescending(b => TimeBlockPolicy.HasBookableConfidence(b))
                .FirstOrDefault();
        }

        private static double OverlapMinutes(TimeBlock block, DateTime start, DateTime end)
        {
            // The intersection starts at the later of the two starts and ends at the earlier of
            // the two ends. For a block from 09:00 to 10:00 and a slot from 09:45 to 10:15, that
            // is 09:45 to 10:00, which is 15 minutes.
            DateTime oStart = block.StartTime > start ? block.StartTime : start;
            DateTime oEnd = block.EndTime < end ? block.EndTime : end;
            // Ranges that don't touch would give a negative span, so it is clamped to zero.
            return Math.Max(0, (oEnd - oStart).TotalMinutes);
        }
        /// <summary>
        /// Returns just the file name from a full path or file URI.
        /// Used for Pending Decisions file items where detail is stored as a full path.
        /// </summary>
        private static string ExtractFileName(string detail)
        {
            // Full local path — use .NET's built-in, handles Unicode and all edge cases
            if (detail.Contains('\\'))
                return System.IO.Path.GetFileName(detail);

            // Full file URI — decode percent-encoding first, then strip to file name
            if (detail.Contains('/'))
            {
                string decoded = Uri.UnescapeDataString(detail);
                int lastSlash = decoded.LastIndexOf('/');
                return lastSlash >= 0 ? decoded.Substring(lastSlash + 1) : decoded;
            }

            // Already a plain title (e.g. browser title) — return as-is
            // Also handles "[appname] title" format
            if (detail.StartsWith("[") && detail.Contains("]"))
                return detail.Substring(detail.IndexOf(']') + 1).Trim();

            return detail;
        }

        /// <summary>Clean a raw window title for app-switch reporting.</summary>
        internal static string CleanWindowTitle(string? windowTitle, string processName)
        {
            if (string.IsNullOrWhiteSpace(windowTitle))
                return processName;

            // Remove "- App Name" marketing suffixes
            string cleaned = windowTitle;
            foreach (var suffix in _windowTitleSuffixes)
            {
                // Every suffix in the list is removed wherever it appears in the title, in list
                // order and ignoring case.
                cleaned = cleaned.Replace(suffix, "", StringComparison.OrdinalIgnoreCase);
            }

            cleaned = cleaned.Trim();
            // A title made up only of suffixes or whitespace falls back to the process name, so
            // the result is never blank when processName isn't.
            return string.IsNullOrWhiteSpace(cleaned) ? processName : cleaned;
        }

        // Lighten a color toward pure white.
        private static Color Pastelize(Color c)
        {
            // Each channel moves 55% of the way toward 255. For example, 0x21 (33) becomes 33 +
            // 222 × 0.55 = 155.1, which rounds to 155. The result never exceeds 255, so the byte
            // cast cannot overflow.
            byte Lift(byte v, double t) => (byte)Math.Round(v + (255 - v) * t);
            return Color.FromRgb(Lift(c.R, 0.55), Lift(c.G, 0.55), Lift(c.B, 0.55));
        }
        // App icon badge: brand-colored rounded square with a letter glyph.
        // Resolves the first recognised mapping; falls back to the
        // process-derived first letter on grey for unknown processes.
        internal static (string glyph, Color bg) GetAppBadge(string processName)
        {
            // Matching ignores case. The fallback letter is taken from the original name, and an
            // empty name gives "?".
            var p = processName.ToLowerInvariant();
            return p switch
            {
                // Microsoft Office
                "excel"      => ("X", Color.FromRgb(0x21, 0x73, 0x46)), // Excel green
                "winword"    => ("W", Color.FromRgb(0x2B, 0x57, 0x9A)), // Word blue
                "powerpnt"   => ("P", Color.FromRgb(0xB7, 0x47, 0x2A)), // PowerPoint orange-red
                "outlook"    => ("O", Color.FromRgb(0x00, 0x78, 0xD4)), // Outlook blue

                // Browsers
                "chrome"     => ("C", Color.FromRgb(0x42, 0x85, 0xF4)),
                "msedge"     => ("E", Color.FromRgb(0x00, 0x78, 0xD4)),
                "firefox"    => ("F", Color.FromRgb(0xFF, 0x95, 0x00)),

                // AI assistants
                "chatgpt"    => ("G", Color.FromRgb(0x10, 0xA3, 0x7F)),
                "claude"     => ("C", Color.FromRgb(0xCC, 0x77, 0x44)),
                "codex"      => ("X", Color.FromRgb(0x10, 0xA3, 0x7F)),

                // Productivity / comms
                "teams"      => ("T", Color.FromRgb(0x4B, 0x4B, 0xC8)),
                "whatsapp"   => ("W", Color.FromRgb(0x25, 0xD3, 0x66)),

                // PDF readers
                "acrobat" or "acrord32" or "foxitreader" => ("A", Color.FromRgb(0xDC, 0x32, 0x32)),

                // CAD
                "acad"       => ("A", Color.FromRgb(0x00, 0x46, 0x82)),

                // Files
                "explorer"   => ("📁", Color.FromRgb(0xFF, 0xC4, 0x25)),

                // Windows utilities
                "taskmgr"    => ("T", Color.FromRgb(0x64, 0x64, 0x64)),
                "memtime"    => ("M", Color.FromRgb(0x34, 0x98, 0xDB)),
                "syderio"     => ("F", Color.FromRgb(0x64, 0x3C, 0xB4)),
                "snippingtool" => ("S", Color.FromRgb(0x64, 0x64, 0x64)),

                _ => (
                    processName.Length > 0 ? processName[0].ToString().ToUpper() : "?",
                    Color.FromRgb(0x8C, 0x8C, 0x8C)
                )
            };
        }

        // App badge element: the bundled 16x16 icon when one is mapped and
        // loadable, otherwise the coloured letter badge from GetAppBadge.
        internal static FrameworkElement CreateAppBadge(string processName, double size = 18)
        {
            // The map is looked up by lowercased name. If there is no entry, no resource or a load
            // error, the code falls through to the letter badge, and errors are only logged.
            if (_iconMap.TryGetValue(processName.ToLowerInvariant(), out var iconPath))
            {
                try
                {
                    var resource = Application.GetResourceStream(new Uri("pack://application:,,,/" + iconPath));
                    if (resource != null)
                    {
                        return new Image
                        {
                            Source = BitmapFrame.Create(resource.Stream),
                            Width = size,
                            Height = size,
                            Margin = new Thickness(0, 0, 6, 0),
                            VerticalAlignment = VerticalAlignment.Top,
                            ToolTip = processName
                        };
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex.Message);
                }
            }

            var (glyph, bg) = GetAppBadge(processName);
            var badge = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(bg),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = processName
            };
            badge.Child = new TextBlock
            {
                Text = glyph,
                FontSize = size * 0.55,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return badge;
        }


        private void DrawTimeline()
        {

            RefreshReallocateButton();

            // Clearing the canvas drops the hover overlays, so the references and the hover state
            // are reset as well.
            TimelineCanvas.Children.Clear();
            _splitHoverOverlay = null;
            _amberHoverOverlay = null;
            _blockHover = (null, -1, AmberButton.None);

            // Determine day boundaries
            DateTime dayStart = _viewDate.Date;
            // By default the visible day runs from 07:00 to 18:00. Slots, blocks and "now" can
            // only widen this window, never narrow it.
            DateTime dayStartTime = dayStart.AddHours(7);
            DateTime dayEndTime = dayStart.AddHours(18);

            // Expand timeline vertically if we have blocks outside 07-18 window
            if (_currentSlots.Count > 0)
            {
                DateTime firstSlot = _currentSlots.Min(s => s.StartTime);
                DateTime lastSlot = _currentSlots.Max(s => s.EndTime);
                // A start earlier than 07:00 is rounded down to its whole hour, so 06:40 becomes
                // 06:00.
                if (firstSlot < dayStartTime) dayStartTime = firstSlot.Date.AddHours(firstSlot.Hour);
                // An end later than 18:00 is rounded up to the next hour, so 18:20 becomes 19:00.
                // An end that falls exactly on the hour also moves up one, so 19:00 becomes 20:00.
                if (lastSlot > dayEndTime) dayEndTime = lastSlot.Date.AddHours(lastSlot.Hour + 1);
            }

            if (_currentBlocks.Count > 0)
            {
                DateTime firstBlock = _currentBlocks.Min(b => b.StartTime);
                DateTime lastBlock = _currentBlocks.Max(b => b.EndTime);
                if (firstBlock < dayStartTime) dayStartTime = firstBlock.Date.AddHours(firstBlock.Hour);
                if (lastBlock > dayEndTime) dayEndTime = lastBlock.Date.AddHours(lastBlock.Hour + 1);
            }

            // Ensure "now" is always visible (extend to next hour if needed)
            if (_viewDate.Date == DateTime.Today && DateTime.Now > dayEndTime)
                dayEndTime = DateTime.Now.Date.AddHours(DateTime.Now.Hour + 1);

            // Height = total minutes (timeline window + any blocks outside) * 5 px/min + 20px buffer
            double totalHeight = (dayEndTime - dayStartTime).TotalMinutes * 5.0 + 20.0;
            // The canvas is never made shorter than 400 px, even for a very narrow window.
            TimelineCanvas.Height = Math.Max(totalHeight, 400);
            double canvasWidth = Math.Max(TimelineCanvas.ActualWidth, 600);


            // LAYOUT: time axis + memory aid (left) | time blocks (right).
            // The time block lane starts at 45 % of the canvas width.
            double centerStart = canvasWidth * 0.45;                             // Time Block lane starts here
            double centerWidth = canvasWidth - centerStart - MaxMinBlockMinutes; // Time Block lane width

            // The memory-aid lane takes what is left between the time axis and the block lane.
            // MaxMinBlockMinutes is subtracted here as a pixel gap.
            _memoryAidWidth = centerStart - TimeAxisWidth - MaxMinBlockMinutes;
            _timelineCenterStart = centerStart;
            _timelineCenterWidth = centerWidth;

            // Recompute lane geometry before the blocks are drawn.
            ComputeLaneGeometry(centerStart, centerWidth);

            // Reuse the grid layer when its inputs (date, time window, canvas
            // width) are unchanged since last draw.
            EnsureGridLayer(dayStartTime, dayEndTime, canvasWidth, totalHeight, centerStart);
            // The grid is added first, right after the canvas is cleared, so it stays behind every
            // slot and block drawn later.
            TimelineCanvas.Children.Add(_gridLayer);


            // Draw memory-aid slots (left lane, past tense)
            foreach (var slot in _currentSlots)
            {
                double top = (slot.StartTime - dayStartTime).TotalMinutes * 5.0;

                var slotRect = new Border
                {
                    Width = _memoryAidWidth,
                    Height = SlotHeight - 1,
                    Background = BrushSlotBg,
                    BorderBrush = BrushSlotBorder,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(4, 2, 4, 2),
                    Cursor = Cursors.Hand,
                    Tag = slot
                };

                var slotText = new TextBlock
                {
                    Text = slot.DominantDetail,
                    FontSize = 11,
                    Foreground = BrushSlotText,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };

                slotRect.ToolTip = $"{slot.DominantApp}: {slot.DominantDetail}";
                slotRect.Child = slotText;
                slotRect.MouseLeftButtonUp += SlotBlock_Click;

                Canvas.SetLeft(slotRect, TimeAxisWidth);
                Canvas.SetTop(slotRect, top);
                TimelineCanvas.Children.Add(slotRect);
            }

            // Overlap columns per block.
            var columns = CalculateLaneColumns(_currentBlocks);
            _blockColumns = columns;

            // Meeting coverage is worked out once per draw against the current clock, so it can
            // change between redraws even when the blocks don't.
            var coveredRed = MeetingCover.CoveredRedBlocks(_currentBlocks, DateTime.Now);

            DrawMeetingLaneHeader();

            bool aiHighlightActive = IsAiRunHighlightActive();

            // Draw time blocks (right lane, present tense)
            foreach (var block in _currentBlocks)
            {
                double top = (block.StartTime - dayStartTime).TotalMinutes * 5.0;
                // Very short blocks are stretched to MinBlockPixels so they stay visible. At 5 px
                // per minute, a 1-minute block would otherwise be only 5 px tall.
                double displayHeight = Math.Max(block.Duration.TotalMinutes * 5.0, MinBlockPixels);

                Color blockColor;
                double blockOpacity = 1.0;
                double rowOpacity = 1.0;
                SolidColorBrush txtBrush;

                var rectBrush = BrushSlotBorder;
                var rectThick = new Thickness(0);
                string chipStateText = "";

                bool aiHighlighted = aiHighlightActive && IsAiRunHighlighted(block);

                // The order of these branches matters. A block that is bookable with a project
                // never reaches the suggestion, covered or red branches. Only blocks that are
                // neither bookable nor a suggestion can be shown grey as covered.
                if (!block.IsIdle && TimeBlockPolicy.HasTimesheetProject(block)
                    && TimeBlockPolicy.HasBookableConfidence(block))
                {
                    // Project colours are lightened here so the dark text stays readable on them.
                    blockColor = Pastelize((Color)ColorConverter.ConvertFromString(block.Color));
                    blockOpacity = block.IsConfirmed ? 1.0 : 0.85;
                    txtBrush = BrushBlockTextDark;

                    if (!block.IsConfirmed)
                    {
                        if (string.Equals(block.Confidence, "AI", StringComparison.OrdinalIgnoreCase))
                        {
                            chipStateText = "AI Matched";
                        }
                        else if (string.Equals(block.Confidence, "Learned", StringComparison.OrdinalIgnoreCase))
                        {
                            chipStateText = "Learned";
                        }
                        else
                        {
                            chipStateText = "Auto-filled";
                        }
                    }

                    // Private work project: distinct green
                    if (Syderio.Services.PrivateWork.IsName(block.ProjectName))
                    {
                        // Private work overrides the project colour and chip set above. An AI
                        // highlight, applied after this, overrides private work in turn.
                        blockColor = BrushPrivateWork.Color;
                        blockOpacity = block.IsConfirmed ? 1.0 : 0.90; // Solid if confirmed, slightly translucent if learned
                        txtBrush = BrushWhite;
                        chipStateText = block.IsConfirmed ? "Private work" : "Private work (learned)";
                    }

                    // AI Run Assist assigned (Amber with white border)
                    if (aiHighlighted)
                    {
                        blockColor = Color.FromRgb(245, 158, 11); // Amber-500
                        blockOpacity = 1.0; // Prominent, not glowy
                        txtBrush = BrushBlockTextDark;
                        rectBrush = BrushWhite;
                        rectThick = new Thickness(2);
                        chipStateText = "AI Matched";
                    }
                    else if (aiHighlightActive)
                    {
                        // Dimming during a sweep only affects bookable blocks that are not
                        // highlighted. Blocks in the other branches keep full opacity.
                        rowOpacity = 0.35; // Dim other rows during sweep
                    }
                }
                else if (TimeBlockPolicy.IsUnbookedSuggestion(block))
                {
                    // Unbooked suggestion: the project's own colour, faded so it
                    // reads as a suggestion awaiting confirmation, with an amber border.
                    blockColor = (Color)ColorConverter.ConvertFromString(block.Color);
                    // Low opacity makes the project colour read as a suggestion rather than a
                    // booking.
                    blockOpacity = 0.42;
                    txtBrush = BrushWhite;
                    rectBrush = BrushAmber;
                    rectThick = new Thickness(2);
                    chipStateText = "Please Confirm";
                }
                else if (!block.IsIdle && coveredRed.Contains(block))
                {
                    // Red that an online meeting is measured to cover: shown grey.
                    blockColor = Color.FromRgb(75, 82, 96);
                    blockOpacity = 1.0;
                    txtBrush = BrushUnknownText;
                    chipStateText = $"Covered by the meeting";
                }
                else if (!block.IsIdle)
                {
                    // Red/Warning state (Not Confirmed / Manual required)
                    blockColor = Color.FromRgb(229, 57, 53);
                    blockOpacity = 1.0;
                    txtBrush = BrushWhite;
                    chipStateText = "Click to Allocate";
                }
                else
                {
                    blockColor = Color.FromRgb(75, 82, 96);
                    blockOpacity = 1.0;
                    txtBrush = BrushUnknownText;
                }


                // Meeting lanes: unallocated ones show a short title from the
                // calendar slot, and carry no "Click to Allocate" chip.
                string displayTitle = block.DisplayName;
                // Idle meeting lanes keep their normal title and chip handling.
                if (block.IsMeetingLane && !block.IsIdle)
                {
                    if (!TimeBlockPolicy.HasTimesheetProject(block))
                        displayTitle = MeetingDescription.ShortTitle(block);

                    // Only the red "Click to Allocate" chip is removed. Other chip states are
                    // still shown on meeting lanes.
                    if (chipStateText == "Click to Allocate")
                        chipStateText = "";
                }

                // Main block
                var timeBlockRect = new Border
                {
                    Width = centerWidth,
                    Height = displayHeight,
                    Background = new SolidColorBrush(blockColor) { Opacity = blockOpacity },
                    BorderBrush = rectBrush,
                    BorderThickness = rectThick,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(8, 2, 8, 2),
                    Cursor = Cursors.Hand,
                    Tag = block,
                    Opacity = rowOpacity,
                    ClipToBounds = true
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // 22 px is about 4.4 minutes. Shorter blocks get the smaller font and no duration
                // chip.
                double titleFontSize = displayHeight > 22 ? 12 : 9;

                var titleTextBlock = new TextBlock
                {
                    Text = displayTitle,
                    FontSize = titleFontSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = txtBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(titleTextBlock, 0);
                grid.Children.Add(titleTextBlock);

                if (!string.IsNullOrWhiteSpace(chipStateText))
                {
                    var stateTextBlock = new TextBlock
                    {
                        Text = chipStateText,
                        FontSize = titleFontSize,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = txtBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(8, 0, 0, 0)
                    };
                    Grid.SetColumn(stateTextBlock, 1);
                    grid.Children.Add(stateTextBlock);
                }

                if (displayHeight > 22)
                {
                    var timeChipBlock = new TextBlock
                    {
                        Text = block.DurationText,
                        FontSize = 11,
                        Foreground = txtBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(10, 0, 0, 0)
                    };
                    Grid.SetColumn(timeChipBlock, 2);
                    grid.Children.Add(timeChipBlock);
                }

                timeBlockRect.Child = grid;

                // Split suggestions and unconfirmed amber blocks replace the
                // plain content with their own visuals.
                var split = SplitInsightFor(block);
                if (split != null)
                {
                    // The "change" control is only offered when the block shares its time with
                    // other columns.
                    bool showChange = columns.TryGetValue(block, out var sInfo) && sInfo.TotalColumns > 1;
                    double sw = BlockLeftAndWidth(block).Width;
                    // The width and height are reduced by 16 px and 4 px to match the block's
                    // padding and keep the content inside its rounded edge.
                    timeBlockRect.Child = SplitBlockVisual.Build(
                        split.Candidates, sw - 16, displayHeight - 4, showChange, txtBrush,
                        BrushAmber, AmberButtonLayout.SplitChange(sw, displayHeight, showChange));
                }
                else if (Syderio.Services.TimeBlockPolicy.IsAmberUnconfirmed(block) && !block.IsAdditionalTime && !TimeBlockPolicy.HasBookableConfidence(block))
                {
                    double amberWidth = BlockLeftAndWidth(block).Width;
                    var buttons = AmberButtonLayout.Compute(amberWidth, displayHeight, block.DurationText);
                    timeBlockRect.Child = AmberBlockVisual.Build(
                        block.DisplayName, block.DurationText, amberWidth, displayHeight, txtBrush, buttons);
                }

                // Blocks take no mouse input themselves.
                timeBlockRect.IsHitTestVisible = false;

                var (left, width) = BlockLeftAndWidth(block);
                // The lane width set at construction is replaced here by the per-column width, so
                // overlapping blocks sit side by side.
                timeBlockRect.Width = width;
                Canvas.SetLeft(timeBlockRect, left);
                Canvas.SetTop(timeBlockRect, top);
                TimelineCanvas.Children.Add(timeBlockRect);
            }


            // Draw current time line if viewing today
            if (_viewDate.Date == DateTime.Today)
            {
                // The now-line uses the same origin as the blocks, so it lines up with them even
                // when the window was widened earlier in the morning.
                double nowOffset = (DateTime.Now - dayStartTime).TotalMinutes * 5.0;
                var nowLine = new Line
                {
                    X1 = 35, // Start just left of the grid lines
                    X2 = canvasWidth - 10, // End near the absolute right edge
                    Y1 = nowOffset,
                    Y2 = nowOffset,
                    Stroke = BrushNowLine,
                    StrokeThickness = 2
                };
                TimelineCanvas.Children.Add(nowLine);

                // On first load, scroll so "now" is roughly in the middle of the viewport
                if (!_hasScrolledToNow)
                {
                    // The scroll keeps "now" 200 px, about 40 minutes, below the top of the
                    // viewport, and never scrolls to a negative offset.
                    double targetScroll = Math.Max(0, nowOffset - 200); // 200px offset from top
                    TimelineScroller.ScrollToVerticalOffset(targetScroll);
                    // The flag makes the scroll happen once, so later redraws don't pull the user
                    // back to "now".
                    _hasScrolledToNow = true;
                }
            }

            // These values are stored so code outside the draw can map pixels back to times using
            // the same origin.
            _timelineDayStart = dayStartTime;
            _timelineCenterStart = centerStart;
            _timelineCenterWidth = centerWidth;


        }

        /// <summary>
        /// Ensures <see cref="_gridLayer"/> is built for the current
        /// (date, time window, canvas width) tuple. The layer is cached
        /// and reused across refreshes as long as none of those inputs
        /// change. Time blocks, the now-line, and slot rows are
        /// intentionally NOT cached — they depend on day state that
        /// genuinely changes on every refresh.
        /// </summary>
        private void EnsureGridLayer(DateTime dayStart, DateTime dayEnd, double canvasWidth, double totalHeight, double centerStart)
        {
            // Only the date window and the width rounded to 0.1 px decide whether the layer is
            // rebuilt. totalHeight and centerStart are not compared, because both follow from
            // these inputs.
            var signature = (dayStart, dayEnd, Math.Round(canvasWidth, 1));
            if (_gridLayer != null && signature == _gridSignature)
                return;

            if (_gridLayer == null)
                _gridLayer = new Canvas();
            // The same Canvas instance is refilled instead of replaced, so DrawTimeline can add
            // _gridLayer again after clearing TimelineCanvas.
            _gridLayer.Children.Clear();
            _gridSignature = signature;

            // Divider line just left of the time block lane (acts as dock divider)
            _gridLayer.Children.Add(new Line
            {
                X1 = centerStart - 5, X2 = centerStart - 5, Y1 = 0, Y2 = totalHeight,
                Stroke = BrushDivider, StrokeThickness = 1
            });

            // The end is inclusive and the step is 5 minutes. A window from 07:00 to 18:00
            // therefore draws 133 lines, and the last one sits at the bottom edge.
            for (DateTime t = dayStart; t <= dayEnd; t = t.AddMinutes(5))
            {
                // This uses the same 5 px per minute scale as slots, blocks and the now-line, so
                // the grid lines up with them.
                double y = (t - dayStart).TotalMinutes * 5.0;
                bool isHour = t.Minute == 0;
                bool isHalfHour = t.Minute == 30;

                SolidColorBrush lineColor;
                double thickness;

                if (isHour)
                {
                    lineColor = BrushGridHour;
                    thickness = 1.0;
                }
                else if (isHalfHour)
                {
                    lineColor = BrushGridHalf;
                    thickness = 0.7;
                }
                else
                {
                    lineColor = BrushGrid5Min;
                    thickness = 0.3;
                }

                _gridLayer.Children.Add(new Line
                {
                    X1 = 40, X2 = canvasWidth - 10, Y1 = y, Y2 = y,
                    Stroke = lineColor, StrokeThickness = thickness
                });

                if (isHour || isHalfHour)
                {
                    var timeLabel = new TextBlock
                    {
                        Text = t.ToString("HH:mm"),
                        FontSize = 10,
                        Foreground = isHour ? BrushDarkGray : BrushLightGray,
                        FontWeight = isHour ? FontWeights.SemiBold : FontWeights.Normal
                    };
                    Canvas.SetLeft(timeLabel, 2);
                    // The label is raised by 7 px so the 10 pt text sits roughly centred on its
                    // line.
                    Canvas.SetTop(timeLabel, y - 7);
                    _gridLayer.Children.Add(timeLabel);
                }
            }
        }
    }
}
