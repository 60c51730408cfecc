/*
 * Nested data types that carry one allocator run's state between its steps: working state for each
 * slot, tallies and outcomes for one evaluation, the result of a split step, slot updates and
 * verdicts. They hold data only and have no logic of their own.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

public partial class AiTimesheetAllocator
{
    private sealed partial record RequestPart;

    /// <summary>
    /// SlotState does not override equality, so both sets match slot states by reference.
    /// </summary>
    private sealed record SplitResult(
        List<Decision> Decisions,
        HashSet<SlotState> Answered,
        HashSet<SlotState> ServiceFailed);

    internal sealed class Evaluation
    {
        public string? ResolveFailure { get; set; }
        public bool ResolveFailedForService { get; set; }
        public bool VerifyFailed { get; set; }
        /// <summary>
        /// ServiceFailure example: ResolveFailure set, ResolveFailedForService true, VerifyFailed
        /// false gives true; VerifyFailed with VerifyOtherFailures 1 gives false; nothing failed
        /// gives false.
        /// </summary>
        public int VerifyServiceFailures { get; set; }
        public int VerifyOtherFailures { get; set; }

        /// <summary>True when something failed and every failure was the
        /// service's, not a rejected answer.</summary>
        public bool ServiceFailure =>
            (ResolveFailure != null || VerifyFailed)
            && (ResolveFailure == null || ResolveFailedForService)
            && (!VerifyFailed || VerifyOtherFailures == 0);

        public int CacheHitsAccepted { get; set; }
        public int CacheHitsRejectedQuote { get; set; }
        public int SiblingSuggestions { get; set; }
        public int ChatCarriedForward { get; set; }
        public int ClaudeProjectCarried { get; set; }
        public int SplitCalls { get; set; }

        /// <summary>
        /// Getter-only lists created empty, so they are never null and callers add to them
        /// directly.
        /// </summary>
        public List<(AiBlockOutcome Outcome, List<long> ActivityIds)> Outcomes { get; } = new();
        public List<SlotUpdate> Updates { get; } = new();
    }

    internal sealed record SlotUpdate(IReadOnlyList<(long, string, string)> Updates);

    private sealed class SlotState
    {
        public ReviewItem Slot;
        public bool Closed;
        public bool Asked;
        public bool VerifyTarget;
        public bool VerifyAttempted;
        public int AiCalls;
        public bool AnyRejected;
        public SlotPolicyResult PreVerify;
        public string Key = "";
        public string Fingerprint = "";
        /// <summary>
        /// The group collections below are all keyed by ReviewItem instances.
        /// </summary>
        public List<ReviewItem> Groups = new();
        public HashSet<ReviewItem> AskedGroups = new();
        public Dictionary<ReviewItem, string> GroupDescriptions = new();
        public Dictionary<ReviewItem, string> GroupDescriptionBasis = new();
        public Dictionary<ReviewItem, bool> GroupQuoteFound = new();
        public HashSet<ReviewItem> CacheChecked = new();
        public HashSet<ReviewItem> CacheRejected = new();
    }

    /// <summary>
    /// Positional record; project defaults to null when omitted.
    /// </summary>
    internal sealed record Verdict(int k, string answer, string quote, string? project = null);
}
