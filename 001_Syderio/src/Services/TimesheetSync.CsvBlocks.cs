using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Services
{
    public partial class TimesheetSync
    {
        public void WriteBlockToCsv(TimeBlock block)
        {
            // Saved the same way a timesheet day is: Other/Meeting only with real detail.
            if (!TimeBlockPolicy.IsReadyForOfficialTimesheet(block, Now())) return;

            // Mirror SyncDayToCsv: when the block sits under a genuine meeting its
            // Local minutes are the gap remainder, not the covered minutes, so this
            // surgical path must write the recomputed covers instead, by replaying
            // them through the same idempotent upsert the bulk path uses.
            // Only the block's own non-meeting rows are replayed; when MeetingCover
            // left it unchanged, the block is written exactly as passed in.
            if (TimeBlockPolicy.MeetingCoverApplies(block.StartTime) &&
                !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(block)))
            {
                // The block is listed first, and the day's meeting rows already on disk are added
                // after it. Cover is then computed against the whole day rather than against the
                // block alone.
                var blocksNow = MeetingCover.Apply(new[] { block }
                    .Concat(ReadCsvMeetingBlocks(block)).ToList(), Now()).ToList();
                // Meeting-lane output is left out because those rows came from the CSV and are
                // already there. Only this block's own pieces are written back.
                var changed = blocksNow.Where(b =>
                    !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b)) &&
                    b.Id == block.Id && b.Date == block.Date).ToList();
                // MeetingCover may trim the block or split it into several pieces with the same Id
                // and date. Any difference in count, start or end means the recomputed pieces are
                // written instead. One piece with the original start and end falls through and the
                // block is written as passed in.
                if (changed.Count != 1 ||
                    changed[0].StartTime != block.StartTime || changed[0].EndTime != block.EndTime)
                {
                    // Each piece goes through the same lane-aware upsert. A split block therefore
                    // lands as several rows rather than one row holding the stale minutes.
                    foreach (var b in changed) WriteBlockLineToCsv(b);
                    return;
                }
            }

            WriteBlockLineToCsv(block);
        }

        /// <summary>
        /// Genuine (meeting-lane) blocks already in the month CSV for the block's
        /// date, fed to MeetingCover so the surgical single-block path recomputes
        /// covers across the whole day like the bulk path, rather than trusting
        /// the block's own (possibly stale) minutes.
        /// </summary>
        private List<TimeBlock> ReadCsvMeetingBlocks(TimeBlock block)
        {
            var result = new List<TimeBlock>();
            // Any read failure is logged and yields an empty list. The caller then computes cover
            // as if the day had no meetings on disk, rather than failing the write.
            try
            {
                string personFolder = GetPersonFolder(_userName);
                string monthFile = Path.Combine(personFolder, block.StartTime.ToString("yyyy-MM") + ".csv");
                if (!File.Exists(monthFile)) return result;
                foreach (var line in ReadCsvWithLock(monthFile))
                {
                    // The ordinal prefix "date," matches only that day's rows. The header and
                    // other days are skipped.
                    if (!line.StartsWith(block.Date + ",", StringComparison.Ordinal)) continue;
                    var existing = CsvLineToBlock(line);
                    // Lines that do not parse come back null and are ignored along with
                    // non-meeting lanes.
                    if (existing == null || !TimeBlockLane.IsMeeting(existing.Lane)) continue;
                    result.Add(existing);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[MeetingCover] {block.Date}: CSV meeting lines not read: {ex.Message}");
            }
            return result;
        }

        private void WriteBlockLineToCsv(TimeBlock block)
        {
            try
            {
                // Append/update a single block without regenerating the whole day
                string monthKey = block.StartTime.ToString("yyyy-MM");
                string personFolder = GetPersonFolder(_userName);
                string monthFile = Path.Combine(personFolder, monthKey + ".csv");

                bool needsHeader = !File.Exists(monthFile);
                List<string> lines = needsHeader ? new List<string>() : ReadCsvWithLock(monthFile).ToList();

                string newLine = FormatCsvLine(block);
                string newKey = $"{block.Date},{block.StartTime:HH:mm}";

                // Match by start time AND lane: Work, Local and Other are separate
                // entries, so two blocks may start at the same minute in different
                // lanes; comparing lanes is what keeps the Local write from
                // overwriting the Work row (and vice versa).
                var newLane = TimeBlockPolicy.EffectiveLane(block);
                bool replaced = false;
                // Index 0 is taken to be the header, so the scan starts at 1.
                for (int i = 1; i < lines.Count; i++)
                {
                    // The key is "date,HH:mm" by start minute only. A block moved from 09:00 to
                    // 09:15 does not match here and is caught by the overlap scan below.
                    if (lines[i].StartsWith(newKey) && CsvLineLane(lines[i]) == newLane)
                    {
                        lines[i] = newLine;
                        replaced = true;
                        break;
                    }
                }

                // Also check for overlapping time ranges on the same date, within the
                // same lane only (covers same-lane machine changes where start times
                // differ). Work+Local same-day overlap is intended, never rewrite a
                // block in the other lane.
                if (!replaced)
                {
                    var datePrefix = block.Date + ",";
                    var newStart = block.StartTime.TimeOfDay;
                    var newEnd = block.EndTime.TimeOfDay;
                    var projectName = block.ProjectName;
                    // The scan runs from the end, so the last overlapping same-lane row for the
                    // same project is the one replaced. At most one row is replaced per write.
                    for (int i = lines.Count - 1; i >= 1; i--)
                    {
                        if (lines[i].StartsWith(datePrefix))
                        {
                            var parsed = ParseCsvLine(lines[i]);
                            // A row needs at least four fields: date, start, end and project. The
                            // overlap test is half-open, so 09:00–10:00 and 10:00–11:00 do not
                            // overlap and both rows stay.
                            if (parsed.Length >= 4 &&
                                parsed[3].Trim().Equals(projectName, StringComparison.OrdinalIgnoreCase) &&
                                CsvLineLane(lines[i]) == newLane &&
                                TimeSpan.TryParse(parsed[1].Trim(), out var existStart) &&
                                TimeSpan.TryParse(parsed[2].Trim(), out var existEnd) &&
                                existStart < newEnd && existEnd > newStart)
                            {
                                lines[i] = newLine;
                                replaced = true;
                                break;
                            }
                        }
                    }
                }

                if (!replaced)
                {
                    // A header is added only when the file did not exist. An existing file keeps
                    // its first line.
                    if (needsHeader)
                        lines.Add(MonthlyHeaderFor(block.Date));
                    lines.Add(newLine);
                }

                EnsureLaneHeader(lines, block.Date);
                WriteCsvWithLock(monthFile, lines);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to write block to CSV", ex);
            }
        }

        public void BackfillFromDb(List<TimeBlock> confirmedBlocks)
        {
            // Cover is computed per date, because meetings only cover blocks on the same day.
            var byDate = confirmedBlocks.GroupBy(b => b.Date);
            foreach (var group in byDate)
            {
                var dayBlocks = MeetingCover.Apply(group.ToList(), Now());
                foreach (var block in dayBlocks)
                {
                    // Backfill rebuilds the CSV from the DB: it must carry the same
                    // gate as SyncDayToCsv, so a restart or a missed delete cannot
                    // resurrect a block that never belonged in the month.
                    if (!TimeBlockPolicy.HasTimesheetProject(block)) continue;
                    if (!TimeBlockPolicy.IsBookable(block)) continue;

                    // WriteBlockToCsv applies the official-timesheet gate and meeting cover again.
                    // Blocks passing both gates here can still be skipped there.
                    WriteBlockToCsv(block);
                }
            }
        }

        /// <summary>
        /// Regenerate a single day's section in the monthly CSV.
        /// Removes all lines for this date and re-writes from confirmedBlocks.
        /// </summary>
        public bool SyncDayToCsv(string date, List<TimeBlock> confirmedBlocks)
        {
            try
            {
                // An unparseable date returns false without queuing a retry.
                if (!DateTime.TryParse(date, out var dateObj)) return false;

                var now = Now();

                // Idle blocks are removed before cover is applied, so they never take or give
                // meeting minutes.
                var allBlocks = MeetingCover.Apply(confirmedBlocks.Where(b => !b.IsIdle).ToList(), now).ToList();
                foreach (var tb in allBlocks.Where(b => TimeBlockPolicy.IsUnknownProjectName(b.ProjectName)))
                    Logger.Warn($"[Alloc] Sync {date}: '{tb.ProjectName}' ({tb.StartTime:HH:mm}-{tb.EndTime:HH:mm}) is not a known project; written as Unallocated.");

                var bookable = allBlocks.Where(b => TimeBlockPolicy.IsReadyForOfficialTimesheet(b, now))
                                        .Select(b => TimeBlockPolicy.IsPrivateWorkName(b.ProjectName)
                                                     ? AsPrivateWorkLine(b) : b)
                                        .ToList();
                // These counts feed only the log line and do not change what is written.
                int knownYetToClose = allBlocks.Count(b =>
                    !TimeBlockPolicy.IsClosed(b, now) &&
                    !TimeBlockPolicy.IsReadyForOfficialTimesheet(b, now));
                var unbookable = allBlocks.Where(b => TimeBlockPolicy.IsUnallocatedForTimesheet(b, now))
                                          .Select(AsUnallocatedLine).ToList();
                int excludedFromBoth = allBlocks.Count(b =>
                    TimeBlockPolicy.IsClosed(b, now) &&
                    !TimeBlockPolicy.IsReadyForOfficialTimesheet(b, now) &&
                    !TimeBlockPolicy.IsUnallocatedForTimesheet(b, now));

                // Capacity trims must account for rows other machines already wrote
                // to the month CSV; otherwise this machine's first sync drops
                // unallocated time that is already on disk.
                string monthKey = dateObj.ToString("yyyy-MM");
                string personFolder = GetPersonFolder(_userName);
                string monthFile = Path.Combine(personFolder, monthKey + ".csv");
                string header = MonthlyHeaderFor(date);
                // This keeps the unbookable list before any trim. Its machines widen the removal
                // scope even if all of its rows are later trimmed away.
                var missedMeetings = unbookable;
                unbookable = UnallocatedTrim.DropUnderBooked(unbookable, bookable);
                // The cloud snapshot is taken from the bookable list before phone trims. The cloud
                // receives lane rows untouched by phone minutes, and phone rows are handled
                // separately.
                var mirrorDay = bookable;
                // This follows the capacity trims but never the phone trim, so the mirror snapshot
                // matches what the cloud should hold.
                var droppedUnder = unbookable;
                var phoneKept = new List<TimeBlock>();
                List<string> lines = new();

                if (File.Exists(monthFile))
                {
                    lines = ReadCsvWithLock(monthFile).ToList();
                    // The cloud's phone rows are the cross-machine truth for the phone
                    // minutes; fall back to the CSV's own phone lines when no cloud
                    // answer exists yet (offline first sync).
                    var cloudPhone = _cloudMirror?.KnownPhoneRows(date);
                    // A null answer from the mirror means "no cloud answer yet". An empty list
                    // means the cloud holds no phone rows, and that still removes the phone lines
                    // from the CSV below.
                    var phoneOnDisk = cloudPhone ?? PhoneRowsInCsv(lines, date);
                    if (phoneOnDisk.Count > 0)
                    {
                        bookable = PhoneEdits.Trim(bookable, phoneOnDisk);
                        unbookable = PhoneEdits.Trim(unbookable, phoneOnDisk);
                    }
                    // The scope covers this machine and every machine the synced
                    // blocks carry, so lines written under an old machine name are
                    // replaced instead of kept next to the new ones.
                    var scope = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { MachineName() };
                    foreach (var t in bookable.Concat(missedMeetings))
                        if (!string.IsNullOrWhiteSpace(t.Machine)) scope.Add(t.Machine.Trim());

                    // A line with no machine field counts as in scope. Such lines for this date
                    // are always removed and rewritten.
                    lines.RemoveAll(l =>
                        l.StartsWith(date + ",") && CsvLineMachineInScope(l, scope));

                    // Rows of other machines stay in the month as they are.
                    phoneKept = lines
                        .Where(l => l.StartsWith(date + ",", StringComparison.Ordinal))
                        .Select(CsvLineToBlock).Where(b => b != null).Select(b => b!).ToList();

                    // Keep the capacity trim in step with what is actually in the month
                    // CSV, so Unallocated is not written twice over time another
                    // machine already booked.
                    unbookable = UnallocatedTrim.DropUnderBooked(unbookable, phoneKept);
                    droppedUnder = UnallocatedTrim.DropUnderBooked(droppedUnder, phoneKept);
                    // With the cloud as the phone truth, ALL existing phone lines leave
                    // the CSV and the cloud's are appended once instead.
                    if (cloudPhone != null)
                    {
                        // The removal is done after the capacity trim, so phone lines on disk
                        // still counted toward the trim above.
                        lines.RemoveAll(l => l.StartsWith(date + ",") && IsPhoneCsvLine(l));
                        foreach (var phoneLine in cloudPhone
                                     .Select(PhoneEdits.ToBlock)
                                     .Where(b => b != null)
                                     .Select(b => FormatCsvLine(b!)))
                        {
                            lines.Add(phoneLine);
                        }
                    }
                }
                else
                {
                    lines.Add(header);
                }

                // This repairs a file whose first line is not the header, such as an empty
                // existing file.
                if (lines.Count == 0 || !lines[0].StartsWith("Date,"))
                    lines.Insert(0, header);

                // What the cloud should now hold for this day.
                var mirrorSnapshot = mirrorDay.Concat(droppedUnder).ToList();
                // The snapshot is recorded before the write. ApplyPhoneRowsToCsv sees it even if
                // the write then fails.
                _lastQueuedDay[date] = mirrorSnapshot;

                foreach (var tb in bookable)
                    lines.Add(FormatCsvLine(tb));
                foreach (var tb in unbookable)
                    lines.Add(FormatCsvLine(tb));
                EnsureLaneHeader(lines, date);

                if (!WriteCsvWithLock(monthFile, lines))
                {
                    // The input is cloned so the queued retry is not affected by later changes to
                    // the caller's blocks. The cloud update is not sent on this path.
                    _pendingCsvDays[date] = confirmedBlocks.Select(CloneBlock).ToList();
                    Logger.Error("[Alloc] Sync " + date + ": CSV write failed; cloud update withheld and retry queued.", null);
                    return false;
                }

                // Only a successful write clears a retry queued for this date.
                _pendingCsvDays.TryRemove(date, out _);
                Logger.Info($"[Alloc] Sync {date}: booked {bookable.Count} blocks, unallocated {unbookable.Count}, " +
                    $"excluded {excludedFromBoth} unbookable" + (knownYetToClose > 0 ? $", deferred {knownYetToClose} open" : ""));
                QueueDayToMirror(date, mirrorSnapshot);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception queues the day for retry just like a failed write does.
                _pendingCsvDays[date] = confirmedBlocks.Select(CloneBlock).ToList();
                Logger.Error("Failed to sync day to CSV", ex);
                return false;
            }
        }

        private void QueueDayToMirror(string date, List<TimeBlock> dayBlocks)
        {
            // Remember the day, so a mirror that attaches later can replay every
            // day this process owns.
            _lastQueuedDay[date] = dayBlocks;

            var mirror = _cloudMirror;
            if (mirror != null)
            {
                // With a mirror present, the day is sent straight away and nothing is parked.
                mirror.QueueDay(date, dayBlocks);
                return;
            }

            // Parked, not sent, and stamped so the age of this snapshot is known
            // when the mirror attaches.
            _daysBeforeMirror[date] = dayBlocks;
            // The stamp is in UTC, so the age stays comparable across clock and zone changes.
            _daysBeforeMirrorAt[date] = DateTime.UtcNow;

            // The mirror may have attached meanwhile: replay the parked days now.
            var self = _cloudMirror;
            // The mirror field is read a second time to cover attachment between the first read
            // and the parking.
            if (self != null)
                QueueDaysSyncedBeforeAttach(self);
        }

        // Whole-line test on the machine column, so a freetext Description can
        // never make a line look like a phone line.
        private static bool IsPhoneCsvLine(string line)
        {
            var f = ParseCsvLine(line);
            // Field 12 is the machine column. A line with fewer than 13 fields is never treated as
            // a phone line.
            return f.Length >= 13 && PhoneEdits.IsPhoneMachine(f[12]);
        }

        // The phone lines the CSV itself holds for a day.
        private static List<PhoneRow> PhoneRowsInCsv(IEnumerable<string> lines, string date) =>
            lines.Where(l => l.StartsWith(date + ",", StringComparison.Ordinal) && IsPhoneCsvLine(l))
                 .Select(CsvLineToBlock).Where(b => b != null).Select(b => PhoneEdits.FromCsvBlock(b!))
                 .ToList();

        /// <summary>
        /// The phone half of the CSV sync: the day's month-CSV phone lines are
        /// rebuilt from the cloud's rows, so the CSV agrees with the cloud on
        /// every machine. The day snapshot decides which lane rows exist; this
        /// method trims them by the phone rows and replaces the phone lines.
        /// No whole-file rewrite when the cloud agrees with what is on disk.
        /// </summary>
        internal void ApplyPhoneRowsToCsv(string date, IReadOnlyList<TimeBlock> snapshot,
                                          IReadOnlyList<PhoneRow> phone)
        {
            // The key joins start, end, trimmed lower-case project and lane. For example,
            // 09:00–10:30 on "Alpha" in the Work lane becomes "09:00|10:30|alpha|" followed by the
            // lane. Description and machine are ignored.
            static string Key(TimeBlock k) => string.Join("|",
                k.StartTime.ToString("HH:mm"), k.EndTime.ToString("HH:mm"),
                (k.ProjectName ?? "").Trim().ToLowerInvariant(), TimeBlockPolicy.EffectiveLane(k));
            try
            {
                if (!DateTime.TryParse(date, out var dateObj)) return;
                string monthFile = Path.Combine(GetPersonFolder(_userName),
                                                $"{dateObj:yyyy-MM}.csv");
                if (!File.Exists(monthFile)) return;
                // The last snapshot queued by this process wins over the one passed in. It
                // reflects the most recent sync of the day.
                var day = _lastQueuedDay.TryGetValue(date, out var last)
                    ? last : snapshot.ToList();
                var trimmedDay = PhoneEdits.Trim(day, phone);
                var lines = ReadCsvWithLock(monthFile).ToList();
                var scope = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { MachineName() };
                foreach (var t in day)
                    if (!string.IsNullOrWhiteSpace(t.Machine)) scope.Add(t.Machine.Trim());

                // Scan before mutating: a line in scope that the snapshot does not
                // know means another write landed in this day meanwhile; rewriting
                // now would drop it, so the CSV is left alone.
                var snapshotInCsv = new HashSet<string>(StringComparer.Ordinal);
                // A line counts as known if it matches the untrimmed day, the day trimmed by cloud
                // phone rows, or the day trimmed by the CSV's own phone lines. Every form a
                // previous sync could have written is accepted.
                foreach (var t in day.Concat(trimmedDay).Concat(PhoneEdits.Trim(day, PhoneRowsInCsv(lines, date))))
                    snapshotInCsv.Add(Key(t));
                foreach (var line in lines.Where(l =>
                    l.StartsWith(date + ",", StringComparison.Ordinal) && !IsPhoneCsvLine(l)
                    && CsvLineMachineInScope(l, scope)))
                {
                    var b = CsvLineToBlock(line);
                    if (b != null && !snapshotInCsv.Contains(Key(b)))
                    {
                        Logger.Warn($"[TimesheetSync] {date}: the CSV holds a line the day snapshot does not, phone rows not applied to the CSV.");
                        return;
                    }
                }
                // Lines of other dates stay. For this date, only non-phone lines of machines
                // outside the scope stay. Every phone line of the date is dropped and rebuilt from
                // the cloud rows.
                var result = lines.Where(l => !l.StartsWith(date + ",", StringComparison.Ordinal)
                    || !IsPhoneCsvLine(l) && !CsvLineMachineInScope(l, scope)).ToList();
                foreach (var tb in trimmedDay) result.Add(FormatCsvLine(tb));
                foreach (var pr in phone)
                {
                    var b = PhoneEdits.ToBlock(pr);
                    if (b != null) result.Add(FormatCsvLine(b));
                }
                EnsureLaneHeader(result, date);
                // Same day lines and same header: nothing to rewrite.
                if (DayLines(lines, date).SequenceEqual(DayLines(result, date), StringComparer.Ordinal) &&
                    string.Equals(lines.FirstOrDefault(), result.FirstOrDefault(), StringComparison.Ordinal)) return;

                if (WriteCsvWithLock(monthFile, result))
                    Logger.Info($"[TimesheetSync] {date}: CSV day brought in line with {phone.Count} phone row(s) in the cloud.");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimesheetSync] {date}: phone rows not applied to the CSV: {ex.Message}");
            }

            // The day's lines, in ordinal order.
            static List<string> DayLines(IEnumerable<string> ls, string w) =>
                ls.Where(l => l.StartsWith(w + ",", StringComparison.Ordinal))
                  .OrderBy(l => l, StringComparer.Ordinal).ToList();
        }

        // A line without a machine belongs to every scope.
        private static bool CsvLineMachineInScope(string line, HashSet<string> scope)
        {
            var fields = ParseCsvLine(line);
            string machine = fields.Length >= 13 ? fields[12].Trim() : "";
            // A blank machine field matches every scope.
            return machine.Length == 0 || scope.Contains(machine);
        }

        internal bool HasCloudMirror => _cloudMirror != null;

        /// <summary>
        /// A blank machine counts as this machine, so rows without a machine are read as this
        /// machine's own.
        /// </summary>
        private bool IsThisMachine(string? machine) =>
            string.IsNullOrWhiteSpace(machine) ||
            string.Equals(machine.Trim(), MachineName(), StringComparison.OrdinalIgnoreCase);

        internal static TimeBlock? CsvLineToBlock(string line)
        {
            var fields = ParseCsvLine(line);
            string Field(int index) => index < fields.Length ? fields[index].Trim() : "";

            // Null is returned for fewer than four fields, a date not in exact yyyy-MM-dd form, or
            // an end not after start. The header row and rows crossing midnight are never turned
            // into blocks.
            if (fields.Length < 4 ||
                !DateTime.TryParseExact(fields[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var day) ||
                !TimeSpan.TryParse(fields[1].Trim(), CultureInfo.InvariantCulture, out var start) ||
                !TimeSpan.TryParse(fields[2].Trim(), CultureInfo.InvariantCulture, out var end) ||
                end <= start)
                return null;

            // A row with the unallocated project name comes back unconfirmed with Unknown
            // confidence, whatever column 5 holds.
            bool unallocated = TimeBlockPolicy.IsUnallocatedProjectName(fields[3]);
            var block = new TimeBlock
            {
                Date = fields[0].Trim(),
                StartTime = day.Date + start,
                EndTime = day.Date + end,
                ProjectName = fields[3].Trim(),
                Description = fields.Length > 4 ? fields[4] : "",
                Confidence = unallocated ? "Unknown" : Field(5).Length > 0 ? Field(5) : "Manual",
                IsConfirmed = !unallocated,
                IsAdditionalTime = Field(6).Equals("Yes", StringComparison.OrdinalIgnoreCase),
                AdditionalTimeReason = Field(8).Length > 0 ? Field(8) : null,
                AdditionalTimeInstructor = Field(9).Length > 0 ? Field(9) : null,
                AdditionalTimeDescription = Field(10).Length > 0 ? Field(10) : null,
                Stage = int.TryParse(Field(11), out var stage) ? stage : null,
                Machine = Field(12).Length > 0 ? Field(12) : null,
                Lane = CsvLineLane(line)
            };
            // Column 7 is parsed leniently. When it fails, the percent keeps the TimeBlock
            // default.
            if (InvariantNumber.TryParseLenient(Field(7), out var percent))
                block.AdditionalTimePercent = percent;
            return block;
        }

        /// <summary>
        /// This machine's blocks in the month CSV for one date.
        /// </summary>
        internal List<TimeBlock> ReadCsvDayBlocks(string date)
        {
            var result = new List<TimeBlock>();
            // Dates shorter than "yyyy-MM-dd" are rejected because the month file name comes from
            // the first seven characters.
            if (date.Length < 10) return result;
            try
            {
                string monthFile = Path.Combine(GetPersonFolder(_userName), date.Substring(0, 7) + ".csv");
                if (!File.Exists(monthFile)) return result;
                foreach (var line in ReadCsvWithLock(monthFile))
                {
                    if (!line.StartsWith(date + ",", StringComparison.Ordinal)) continue;
                    var block = CsvLineToBlock(line);
                    if (block != null && IsThisMachine(block.Machine))
                        result.Add(block);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimesheetResend] {date}: CSV not read: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// This machine's blocks in every month CSV of the person, grouped by date.
        /// </summary>
        internal Dictionary<string, List<TimeBlock>> ReadOwnCsvBlocksByDate()
        {
            var byDate = new Dictionary<string, List<TimeBlock>>(StringComparer.Ordinal);
            try
            {
                // The pattern takes only files named like "2024-05.csv". Other CSVs in the folder
                // are ignored.
                foreach (var monthFile in Directory.GetFiles(GetPersonFolder(_userName), "????-??.csv"))
                {
                    // A failure on one month file skips only that month. The others are still
                    // read.
                    try
                    {
                        foreach (var line in ReadCsvWithLock(monthFile))
                        {
                            var block = CsvLineToBlock(line);
                            if (block == null || !IsThisMachine(block.Machine)) continue;
                            if (!byDate.TryGetValue(block.Date, out var dayBlocks))
                                byDate[block.Date] = dayBlocks = new List<TimeBlock>();
                            dayBlocks.Add(block);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"[TimesheetResend] csv: skipped {Path.GetFileName(monthFile)}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimesheetResend] csv dates not read: {ex.Message}");
            }
            return byDate;
        }
    }
}
