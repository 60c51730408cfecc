using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Per-key AI cache. Keyed per date+identity, and versioned in the key so a new
    /// prompt never reuses an old verdict.
    /// </summary>
    public sealed class AiActivityCache
    {
        public const string PromptVersion = "slot-v1";
        public static AiActivityCache Shared { get; } = new();

        private readonly ConcurrentDictionary<string, AiCacheEntry> _entries = new();

        /// <summary>
        /// Identity is trimmed and lowercased, so case and spacing variants share one entry;
        /// changing PromptVersion makes every old key miss.
        /// </summary>
        private static string Key(string date, string identity) => $"{date}|{identity.Trim().ToLowerInvariant()}|{PromptVersion}";

        public bool TryGet(string date, string identity, out AiCacheEntry? entry) => _entries.TryGetValue(Key(date, identity), out entry);
        public void Set(string date, string identity, AiCacheEntry entry) => _entries[Key(date, identity)] = entry;
        public bool IsContradicted(string date, string identity) => TryGet(date, identity, out var e) && e!.State == AiActivityState.Contradicted;
        public void Contradict(string date, IEnumerable<string> identities)
        {
            // Marks unseen identities as Contradicted too, so a later TryGet hits an entry with no
            // project.
            foreach (var id in identities)
                _entries.AddOrUpdate(Key(date, id), _ => new AiCacheEntry { State = AiActivityState.Contradicted },
                    (_, e) => { e.State = AiActivityState.Contradicted; return e; });
        }
    }

    /// <summary>
    /// Per-slot run ledger. A slot runs at most MaxRuns times per process and never twice
    /// for the same work, and stops after MaxFailures failed runs for the same work —
    /// the guarantee against retry and verification loops.
    /// </summary>
    public sealed class AiSlotLedger
    {
        public const int MaxRuns = 2;
        public const int MaxFailures = 3;

        public static AiSlotLedger Shared { get; } = new();

        private readonly ConcurrentDictionary<string, (int Runs, string Fingerprint)> _slots = new();
        private readonly ConcurrentDictionary<string, (int Failures, string Fingerprint)> _failures = new();

        /// <summary>False when this slot already ran with the same work, ran too often or already failed too often.</summary>
        public bool MayRun(string slotKey, string fingerprint)
        {
            // The failure limit applies only to the same fingerprint; new work resets it through
            // RecordFailure.
            if (_failures.TryGetValue(slotKey, out var f) && f.Fingerprint == fingerprint && f.Failures >= MaxFailures) return false;
            if (!_slots.TryGetValue(slotKey, out var s)) return true;
            // A slot already run needs both a run left and a new fingerprint; the same work is
            // never rerun.
            return s.Runs < MaxRuns && s.Fingerprint != fingerprint;
        }

        /// <summary>Record a failed (unavailable / unparseable) run; gives up after MaxFailures.</summary>
        public void RecordFailure(string slotKey, string fingerprint) =>
            _failures.AddOrUpdate(slotKey, _ => (1, fingerprint), (_, f) => f.Fingerprint == fingerprint ? (f.Failures + 1, fingerprint) : (1, fingerprint));

        /// <summary>Give up on a slot permanently for this fingerprint (e.g. a parse error loop).</summary>
        public void GiveUp(string slotKey, string fingerprint) => _failures[slotKey] = (MaxFailures, fingerprint);
        public int Failures(string slotKey) => _failures.TryGetValue(slotKey, out var f) ? f.Failures : 0;

        public void Record(string slotKey, string fingerprint) =>
            _slots.AddOrUpdate(slotKey, _ => (1, fingerprint), (_, s) => (s.Runs + 1, fingerprint));

        public int Runs(string slotKey) => _slots.TryGetValue(slotKey, out var s) ? s.Runs : 0;
    }

    /// <summary>
    /// Self-training is allowed only with a clear majority of the non-idle time, a key
    /// that is not sender-only, no chat line without the project name and no hard rule
    /// naming another project.
    /// </summary>
    public static class LearningPolicy
    {
        public const double DominantShare = 0.6;

        public static bool MayLearn(double activityMinutes, double nonIdleMinutes, string? chosenProject,
            string? hardRuleProject, bool keyIsSenderOnly, bool chatWithoutProjectName)
        {
            // Zero or negative non-idle time never learns; otherwise 36 of 60 minutes (0.6) is the
            // least that passes.
            if (nonIdleMinutes <= 0 || activityMinutes + 1e-6 < DominantShare * nonIdleMinutes) return false;
            if (keyIsSenderOnly || chatWithoutProjectName) return false;
            // The chosen project is dereferenced here, so it must be non-null whenever a hard rule
            // project is given.
            if (!string.IsNullOrWhiteSpace(hardRuleProject) && !hardRuleProject.Trim().Equals(chosenProject!.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
    }

    /// <summary>Cached AI verdict for one activity, keyed per date+identity.</summary>
    public sealed class AiCacheEntry
    {
        public string? Project { get; set; }
        public AiActivityState State { get; set; }
        public string? Reason { get; set; }
        public List<string> Quotes { get; set; } = new();
        public string? VerifierQuote { get; set; }
        public string? Description { get; set; }
        public string? DescriptionBasis { get; set; }
    }

    public static class AmberGuessRule
    {
        /// <summary>
        /// Choose the single project AI may offer as a guess for an AMBER slot.
        /// <para>
        /// The leader is the typed <paramref name="guess"/> unless a project that groups
        /// were moved onto has more minutes. The leader is refused when a single unplaced
        /// group outweighs it or, with <paramref name="mustBeatAllUnplaced"/>, when it
        /// does not beat all unplaced minutes together.
        /// </para>
        /// </summary>
        public static AmberGuess Decide(string? guess,
            IReadOnlyDictionary<string, double> counted,
            IReadOnlyList<AmberGroup> groups,
            bool mustBeatAllUnplaced)
        {
            // A project's minutes are its counted minutes plus every group that counts for it,
            // whether moved there or only suggested.
            double minutesFor(string project) =>
                counted.Where(p => Same(p.Key, project)).Sum(p => p.Value)
                + groups.Where(g => Same(BlockerProject(g), project)).Sum(g => g.Minutes);

            // The leader is the typed guess unless a project groups were moved onto
            // has more minutes.
            var leader = guess;
            // Only projects that groups were moved onto can displace the guess; FirstOrDefault
            // gives a null Project when there is none.
            var movedWinner = groups
                .Where(g => g.Evidence is not null && !Same(g.Evidence, leader))
                .Select(g => g.Evidence!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p => (Project: p, Minutes: minutesFor(p)))
                .OrderByDescending(p => p.Minutes)
                .FirstOrDefault();
            // A moved project must strictly exceed the guess beyond Eps, so a tie keeps the typed
            // guess.
            if (movedWinner.Project is not null && (leader is null || movedWinner.Minutes > minutesFor(leader) + Eps))
                leader = movedWinner.Project;

            if (leader is null) return new AmberGuess(null, 0, "no guess");
            var leaderMinutes = minutesFor(leader);

            // Unplaced groups that already suggest the leader are left out, so they never count
            // against it.
            var unplaced = groups.Where(g => g.Evidence is null && !Same(g.Suggested, leader)).ToList();
            var serious = unplaced.OrderByDescending(g => g.Minutes).FirstOrDefault();
            // Only one larger unplaced group refuses the leader; a tie keeps it.
            if (serious is not null && serious.Minutes > leaderMinutes + Eps)
                return new AmberGuess(null, leaderMinutes, $"{leader} {leaderMinutes:0.#} min is smaller than the unplaced activity \"{serious.Identity}\" {serious.Minutes:0.#} min");

            var unplacedTotal = unplaced.Sum(g => g.Minutes);
            // Even a tie with the unplaced total refuses: 20 leader minutes against 20 unplaced
            // fails.
            if (mustBeatAllUnplaced && leaderMinutes <= unplacedTotal + Eps)
                return new AmberGuess(null, leaderMinutes, $"{leader} {leaderMinutes:0.#} min does not beat the {unplacedTotal:0.#} unplaced minutes");

            return new AmberGuess(leader, leaderMinutes, "ok");
        }
        /// <summary>
        /// Null never matches, not even another null.
        /// </summary>
        internal static bool Same(string? a, string? b) => a is not null && b is not null && a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The project a group counts for: the one it was moved onto, otherwise its suggestion.</summary>
        internal static string? BlockerProject(AmberGroup g) => g.Evidence ?? g.Suggested;

        private const double Eps = 1e-6;
    }

    /// <summary>Outcome of <see cref="AmberGuessRule.Decide"/>: the project AI may offer (or null), its minutes and why.</summary>
    public sealed record AmberGuess(string? Project, double Minutes, string Why);
}
