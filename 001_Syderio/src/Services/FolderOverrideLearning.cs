using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Models;
using Syderio.Helpers;

namespace Syderio.Services
{
    // The pure side of folder-override learning: path rules and the evidence a corrected
    // slot carries.
    public static class FolderOverrideLearning
    {
        public const string Tag = "FolderOverride";

        // A folder override is learned only after this many corrected slots agree on a
        // common folder signal.
        public const int MinCorrectedSlots = 2;

        public const int ConfirmedHits = 2;

        // The dominant folder-rule hit must cover at least this share of the slot's rows.
        public const double DominantShare = 0.6;

        // How far back earlier corrections are searched.
        public const int LookbackDays = 60;
        public static bool IsRootedPath(string value)
        {
            string text = (value ?? "").Trim();
            return (text.Length >= 3 && char.IsLetter(text[0]) && text[1] == ':' && (text[2] == '/' || text[2] == '\\')) ||
                   (text.Length > 2 && text.StartsWith("\\\\", StringComparison.Ordinal));
        }

        private static string[] Segments(string path)
        {
            // Slashes are unified and a trailing separator dropped so C:/Work/ and C:\Work split
            // to the same segments.
            return path.Trim().Replace('/', '\\').TrimEnd('\\').Split(new char[] { '\\' });
        }

        private static string Join(IEnumerable<string> segments)
        {
            return string.Join("\\", segments);
        }

        // True when `path` is `signal` itself or sits anywhere underneath it, by folder
        // segments — C:\Work\A must not cover C:\Work\ABacus.
        public static bool Covers(string signal, string path)
        {
            if (string.IsNullOrWhiteSpace(signal) || string.IsNullOrWhiteSpace(path)) return false;
            string signalPath = signal.Trim().Replace('/', '\\').TrimEnd('\\');
            string normalizedPath = path.Trim().Replace('/', '\\').TrimEnd('\\');
            // Signals shorter than three characters (shorter than C:\) never cover anything; the
            // prefix test ignores case.
            if (signalPath.Length < 3 || normalizedPath.Length < signalPath.Length || !normalizedPath.StartsWith(signalPath, StringComparison.OrdinalIgnoreCase)) return false;
            // Requiring a separator after the prefix is what keeps C:\Work\A from covering
            // C:\Work\ABacus.
            return normalizedPath.Length == signalPath.Length || normalizedPath[signalPath.Length] == '\\';
        }

        // True when `path` sits strictly INSIDE the root — a signal that is the root itself
        // says nothing about a project.
        public static bool StrictlyInside(string path, string root)
        {
            // Both sides are normalised the same way as in Covers, so the length comparison means
            // "deeper than the root".
            return Covers(root, path) && path.Trim().Replace('/', '\\').TrimEnd('\\').Length > root.Trim().Replace('/', '\\').TrimEnd('\\').Length;
        }

        // The deepest folder every path in `paths` lies inside, or null when there are no
        // paths or what they share is not a rooted path.
        public static string DeepestCommon(IReadOnlyList<string> paths)
        {
            List<string> list = (from p in paths
                                 where !string.IsNullOrWhiteSpace(p)
                                 select p.Trim().Replace('/', '\\').TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count == 0) return null;
            // A single distinct path is returned as is, even when it is not rooted.
            if (list.Count == 1) return list[0];
            string[] first = Segments(list[0]);
            int commonDepth = first.Length;
            foreach (string path in list.Skip(1))
            {
                string[] segments = Segments(path);
                int shared = 0;
                while (shared < commonDepth && shared < segments.Length && segments[shared].Equals(first[shared], StringComparison.OrdinalIgnoreCase))
                {
                    shared++;
                }
                commonDepth = shared;
            }
            string common = Join(first.Take(commonDepth));
            // Trying both forms accepts a bare drive such as C:, which joins to "C:" with no
            // trailing separator; anything shorter, or paths that share nothing, yields null.
            if (!IsRootedPath(common + "\\") && !IsRootedPath(common)) return null;
            return common;
        }

        // The common ancestor of two recorded signals, kept only while it stays strictly
        // inside the root — the root itself proves nothing.
        public static string CommonSignal(string a, string b, string root)
        {
            string common = DeepestCommon(new string[] { a, b });
            if (common == null || !StrictlyInside(common, root)) return null;
            return common;
        }

        // A slot's folder evidence: among its non-idle rows not cleared by the user, the most
        // common folder-rule hit (by root and project) must cover at least DominantShare of
        // them, and the deepest folder its paths share must lie strictly inside that root.
        public static FolderSlotEvidence SlotEvidenceOf(IEnumerable<ActivityRecord> slotRows)
        {
            List<ActivityRecord> list = slotRows.Where((ActivityRecord a) => !a.IsIdle && !TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence)).ToList();
            if (list.Count == 0) return null;
            // Hits are grouped by project and root case-insensitively; Item1 is the matched path,
            // Item2 the root, Item3 the project.
            var grouping = (from a in list
                            select ProjectResolver.FolderRuleHit(a.WindowTitle, a.Detail) into h
                            where h.HasValue
                            select h.Value).ToList().GroupBy(h => (h.Item3.ToLowerInvariant(), h.Item2.ToLowerInvariant())).OrderByDescending(g => g.Count()).FirstOrDefault();
            // The small epsilon keeps an exact 60% share from failing on floating-point rounding,
            // e.g. 3 of 5 rows against 0.6 × 5.
            if (grouping == null || (double)grouping.Count() + 1E-09 < DominantShare * (double)list.Count) return null;
            List<string> signals = grouping.Select(h => h.Item1.Trim().Replace('/', '\\').TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // All members of the group share project and root up to case, so the first supplies
            // the spelling recorded.
            var tuple = grouping.First();
            string signal = DeepestCommon(signals);
            // A signal equal to the root, or outside it, carries no project evidence.
            if (signal == null || !StrictlyInside(signal, tuple.Item2)) return null;
            return new FolderSlotEvidence(tuple.Item3, tuple.Item2, signal, signals);
        }
    }

    // ----------------------------------------------------------------------
    // Folder-override learning: when a person repeatedly moves slots that a folder rule
    // assigned to one project onto another project, the folders those slots share are
    // recorded as an override for the chosen project (AllocationMemory).
    public sealed class FolderOverrideLearner
    {
        private readonly Syderio.Data.SyderioDatabase _db;
        private readonly AllocationMemory _memory;

        public FolderOverrideLearner(Syderio.Data.SyderioDatabase db, AllocationMemory memory)
        {
            _db = db;
            _memory = memory;
        }

        // The date that decides, through TimeBlockPolicy.FolderOverrideLearningApplies,
        // which corrections may teach folder overrides.
        internal DateTime? From { get; set; }

        // A correction was committed. When the corrected slot carries folder evidence for
        // another project, earlier corrections to the chosen project within LookbackDays are
        // searched for slots with the same folder project and root; once at least
        // MinCorrectedSlots of them share a common signal, the override is learned.
        // Correcting back to the folder rule's own project removes conflicting overrides.
        public FolderOverrideOutcome OnCorrection(string date, DateTime start, DateTime end, string chosenProject)
        {
            // Blank project or date ends here, before any database read.
            if (string.IsNullOrWhiteSpace(chosenProject) || string.IsNullOrWhiteSpace(date)) return FolderOverrideOutcome.None;
            if (!TimeBlockPolicy.FolderOverrideLearningApplies(start, From))
                return FolderOverrideOutcome.None;
            string chosen = chosenProject.Trim();
            List<ActivityRecord> rows = _db.GetActivitiesForDate(date);
            FolderSlotEvidence evidence = FolderOverrideLearning.SlotEvidenceOf(rows.Where((ActivityRecord a) => a.Timestamp >= start && a.Timestamp < end));
            if (evidence == null) return FolderOverrideOutcome.None;
            // Choosing the folder rule's own project is undoing an override, not teaching one.
            if (string.Equals(chosen, evidence.FolderProject, StringComparison.OrdinalIgnoreCase)) return RemoveOverrides(evidence, chosen, rows);
            string signal = evidence.Signal;
            // The current slot is the first of the MinCorrectedSlots needed.
            int correctedSlots = 1;
            HashSet<string> countedSlots = new HashSet<string>(StringComparer.Ordinal) { SlotId(date, start) };
            string since;
            Dictionary<string, List<ActivityRecord>> rowsByDate;
            since = start.Date.AddDays(-FolderOverrideLearning.LookbackDays).ToString("yyyy-MM-dd");
            // The current day's rows are cached so earlier corrections on the same date reuse them
            // instead of reading again.
            rowsByDate = new Dictionary<string, List<ActivityRecord>>(StringComparer.Ordinal) { [date] = rows };
            foreach (TimeBlockAllocationHistoryEntry item in _db.GetUserCorrectionsSince(since, chosen))
            {
                // Unparsable times, corrections before From and slots already counted are skipped;
                // the HashSet keyed by date and start time makes each slot count once, including
                // the current one seeded above.
                if (!Syderio.Helpers.BlockTime.TryParse(item.StartTime, out var start2, null) || !Syderio.Helpers.BlockTime.TryParse(item.EndTime, out var end2, null) || !TimeBlockPolicy.FolderOverrideLearningApplies(start2, From) || !countedSlots.Add(SlotId(item.Date, start2))) continue;
                if (!rowsByDate.TryGetValue(item.Date, out var dayRows))
                {
                    dayRows = rowsByDate[item.Date] = _db.GetActivitiesForDate(item.Date);
                }
                FolderSlotEvidence slotEvidence = FolderOverrideLearning.SlotEvidenceOf(dayRows.Where((ActivityRecord a) => a.Timestamp >= start2 && a.Timestamp < end2));
                // Roots are compared without trailing separators so C:\Work and C:\Work\ match.
                if (!(slotEvidence == null) && string.Equals(slotEvidence.FolderProject, evidence.FolderProject, StringComparison.OrdinalIgnoreCase) && string.Equals(slotEvidence.Root.TrimEnd('\\', '/'), evidence.Root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    // The signal only narrows upward to a shared ancestor; a slot whose common
                    // folder would reach the root itself is not counted, so correctedSlots counts only slots
                    // still agreeing on one folder.
                    string narrowed = FolderOverrideLearning.CommonSignal(signal, slotEvidence.Signal, evidence.Root);
                    if (narrowed != null)
                    {
                        signal = narrowed;
                        correctedSlots++;
                    }
                }
            }
            // With MinCorrectedSlots at 2, one isolated correction only logs and returns
            // SingleCorrection.
            if (correctedSlots < FolderOverrideLearning.MinCorrectedSlots)
            {
                Logger.Info($"[Learn] folder override: first correction of {evidence.Signal} from {evidence.FolderProject} to {chosen}; nothing learned yet.");
                return FolderOverrideOutcome.SingleCorrection;
            }
            // Conflicting overrides for other projects under the same paths are dropped before
            // learning, but an override already at the learned signal is left for
            // LearnFolderOverride to replace.
            foreach (AllocationMemory.FolderOverrideRule conflicting in from r in _memory.FolderOverridesCovering(evidence.Paths)
                                                                        where !string.Equals(r.Project, chosen, StringComparison.OrdinalIgnoreCase) && !r.Signal.Equals(signal, StringComparison.OrdinalIgnoreCase)
                                                                        select r)
            {
                _memory.ForgetFolderOverride(conflicting.Signal);
            }
            // Checked before learning, since afterwards the rule would always appear to exist.
            bool alreadyLearned = _memory.FolderOverridesCovering(new string[1] { signal }).Any((AllocationMemory.FolderOverrideRule r) => r.Signal.Equals(signal, StringComparison.OrdinalIgnoreCase) && string.Equals(r.Project, chosen, StringComparison.OrdinalIgnoreCase));
            // When memory refuses the rule, nothing is reported as learned even though earlier
            // conflicting overrides were already forgotten.
            if (!_memory.LearnFolderOverride(signal, chosen)) return FolderOverrideOutcome.None;
            Logger.Info($"[Learn] folder override {(alreadyLearned ? "taught again" : "learned")}: {signal} -> {chosen} " + $"(instead of the folder rule {evidence.FolderProject}, {correctedSlots} corrected slots).");
            return alreadyLearned ? FolderOverrideOutcome.Reinforced : FolderOverrideOutcome.Learned;
        }

        // The person chose the folder rule's own project: forget recorded overrides under the
        // slot's paths that map to another project, and mark that project's Learned rows under
        // each forgotten signal as unresolved so the resolver assigns them again.
        private FolderOverrideOutcome RemoveOverrides(FolderSlotEvidence evidence, string folderProject, List<ActivityRecord> dayRows)
        {
            List<AllocationMemory.FolderOverrideRule> list = _memory.FolderOverridesCovering(evidence.Paths).Where((AllocationMemory.FolderOverrideRule r) => !string.Equals(r.Project, folderProject, StringComparison.OrdinalIgnoreCase)).ToList();
            // With no conflicting override, nothing is reopened and None is returned.
            if (list.Count == 0) return FolderOverrideOutcome.None;
            List<(long, string, string)> list2 = new List<(long, string, string)>();
            foreach (AllocationMemory.FolderOverrideRule item in list)
            {
                _memory.ForgetFolderOverride(item.Signal);
                foreach (ActivityRecord row in dayRows)
                {
                    // Only stored, non-idle rows that an override placed (Confidence "Learned") on
                    // the forgotten project are reopened; manual and rule-based assignments stay.
                    if (row.Id <= 0 || row.IsIdle || !string.Equals(row.Confidence, "Learned", StringComparison.OrdinalIgnoreCase) || !string.Equals(row.ProjectName, item.Project, StringComparison.OrdinalIgnoreCase)) continue;
                    (string, string, string)? hit = ProjectResolver.FolderRuleHit(row.WindowTitle, row.Detail);
                    // A row is queued once even when several forgotten signals cover it; it
                    // becomes unassigned with confidence "Unknown".
                    if (hit.HasValue && FolderOverrideLearning.Covers(item.Signal, hit.Value.Item1) && list2.All(r => r.Item1 != row.Id)) list2.Add((row.Id, null, "Unknown"));
                }
                Logger.Info($"[Learn] folder override removed: {item.Signal} -> {item.Project} (the person booked {folderProject} again).");
            }
            // Only rows of the corrected day are reopened; other days keep their Learned
            // assignments.
            if (list2.Count > 0) _db.UpdateActivityResolutions(list2);
            return FolderOverrideOutcome.Removed;
        }

        private static string SlotId(string date, DateTime start)
        {
            // Seconds are kept so two slots starting in the same minute stay distinct.
            return date + "|" + start.ToString("HH:mm:ss");
        }
    }
}
