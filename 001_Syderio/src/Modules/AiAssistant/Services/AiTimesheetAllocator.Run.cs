/*
 * Reviews one day's time blocks that still lack a bookable project, or whose project only needs a
 * description, and writes the AI's answers back as activity resolutions for that day.
 * RunDetailedAsync filters the blocks, loads the day's activities with their stored document and
 * conversation evidence, and builds one review item per block off the calling thread with
 * CollectBlockReviewItems. It then hands the items to EvaluateDayAsync and applies the proposed
 * updates, downgrading any outcome whose activities changed before the write. Every model request
 * goes through CompleteAsync, which allows two attempts under a per-attempt timeout and records
 * service health. The date-cutoff properties switch newer review rules on per slot by comparing
 * the slot's start with a cutoff through TimeBlockPolicy.
 */
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Allocates unassigned and amber blocks to projects from the observed activity
    /// through the AI gateway. Only the reviewed day's activity resolutions are updated.
    /// </summary>
    public partial class AiTimesheetAllocator
    {
        private const string KnowledgeDir = @"Q:\General\AI";
        internal const int MaxKnowledgeChars = 40000;
        internal const int MaxProjectDescriptionChars = 600;
        private const int MaxScreenTitles = 6;
        private const int MaxScreenEvidenceChars = 400;
        internal const int LegacyMaxKnowledgeChars = 14000;
        /// <summary>
        /// Joins an identity to a slot key in SlotScopedIdentity, so the same identity seen in two
        /// different slots yields two distinct strings.
        /// </summary>
        internal const string SlotIdentityMarker = "|slot:";
        /// <summary>
        /// Caps the number of review items built in one run, in both CollectReviewItems and
        /// CollectBlockReviewItems; reaching it ends collection early, so later blocks are never
        /// reviewed in that run.
        /// </summary>
        private const int MaxSignalsPerRun = 60;
        private const int MaxBlockEvidenceChars = 5200;
        private const int MaxDescriptionEvidenceChars = 7200;
        private const int MaxRequestEvidenceChars = 240000;
        private readonly Data.SyderioDatabase _db;
        /// <summary>
        /// Together with GroupCoverageShare this decides which groups get evidence built: groups
        /// are taken largest first until they cover the share of the slot's working minutes, never
        /// more than this many.
        /// </summary>
        internal const int MaxGroupsPerSlot = 5;
        internal const double GroupCoverageShare = 0.85;
        internal const double MinWinnerShare = 0.4;
        /// <summary>
        /// One budget for the whole run, shared by every block, enforced by the counting wrapper in
        /// CollectBlockReviewItems.
        /// </summary>
        internal const int MaxDocumentReadsPerRun = 12;
        internal const int MaxConversationEvidenceChars = 1200;
        internal const string UnreadableReplyReason = "AI response was not valid JSON";
        internal const string UnreadableReplyAfterRetryReason = "AI response was not valid JSON after one retry";
        internal const int MaxSplitCallsPerRun = 6;
        internal const string CutOffReplyReason = "AI response was cut off by the output limit; asked in smaller parts";
        internal const double AiMinShare = 0.15;
        private const int MaxVerifierEvidenceChars = 1500;
        private const int MaxVerifierItemsPerCall = 30;
        /// <summary>
        /// Tolerance for the floating-point coverage comparison, so minutes that sum to the
        /// threshold are not treated as falling just below it.
        /// </summary>
        private const double Eps = 1e-06;
        internal const string CacheRejectedReason = "CACHE_REJECTED_QUOTE_NOT_IN_SLOT";
        internal const string SiblingQuoteReason = "SIBLING_QUOTE_SUGGESTION";
        internal const string ChatCarriedReason = "CHAT_CARRIED_FORWARD";

        /// <summary>
        /// Settable; starts as KnowledgeDir.
        /// </summary>
        internal string KnowledgeDirectory { get; set; } = KnowledgeDir;
        public bool DocumentTextEvidenceEnabled { get; set; } = true;

        internal string ProjectDescriptionsPath { get; set; } = DefaultProjectDescriptionsPath;

        /// <summary>
        /// Read lazily on first use and then kept for the life of this instance, so changing
        /// ProjectDescriptionsPath after the first read has no effect.
        /// </summary>
        private IReadOnlyDictionary<string, string>? _projectDescriptions;
        private IReadOnlyDictionary<string, string> ProjectDescriptions() =>
            _projectDescriptions ??= ReadProjectDescriptions(ProjectDescriptionsPath);

        /// <summary>
        /// Uses the round-trip "O" format for both times; a null start or end formats as an empty
        /// segment, so the key always has three '|'-separated parts.
        /// </summary>
        internal static string SlotKey(string date, DateTime? start, DateTime? end) =>
            $"{date}|{start:O}|{end:O}";

        internal static string SlotScopedIdentity(string identity, string slotKey) =>
            identity + SlotIdentityMarker + slotKey;

        internal DateTime? WeakGuessRuleFrom { get; set; }
        /// <summary>
        /// Each rule check below returns false when the slot start is unknown; otherwise
        /// TimeBlockPolicy compares the start with the matching cutoff property.
        /// </summary>
        private bool NewReviewRules(DateTime? slotStart) =>
            slotStart.HasValue && TimeBlockPolicy.WeakGuessRuleApplies(slotStart.Value, WeakGuessRuleFrom);
        internal DateTime? CachedAnswerSlotQuoteFrom { get; set; }
        internal DateTime? SlotReviewFixesFrom { get; set; }
        private bool ReviewFixes(DateTime? slotStart) =>
            slotStart.HasValue && TimeBlockPolicy.SlotReviewFixesApply(slotStart.Value, SlotReviewFixesFrom);
        private bool CachedAnswerQuoteRule(DateTime? slotStart) =>
            slotStart.HasValue && TimeBlockPolicy.CachedAnswerSlotQuoteApplies(slotStart.Value, CachedAnswerSlotQuoteFrom);
        internal DateTime? ChatSlotIdentityFrom { get; set; }
        private bool ChatSlotIdentity(DateTime? slotStart) =>
            slotStart.HasValue && TimeBlockPolicy.ChatSlotIdentityApplies(slotStart.Value, ChatSlotIdentityFrom);
        internal DateTime? ChatCarryForwardFrom { get; set; }
        private bool ChatCarryForward(DateTime? slotStart) =>
            slotStart.HasValue && TimeBlockPolicy.ChatCarryForwardApplies(slotStart.Value, ChatCarryForwardFrom);
        internal DateTime? ClaudeProjectCarryFrom { get; set; }
        /// <summary>
        /// Unlike the other rule checks, a user-initiated pass turns the carry on for any known
        /// slot start, and a null cutoff falls back to ClaudeProjectCarry.CarryFrom instead of
        /// being passed on.
        /// </summary>
        private bool ClaudeProjectCarryOn(DateTime? slotStart) =>
            slotStart.HasValue && (UserInitiated || slotStart.Value >= (ClaudeProjectCarryFrom ?? ClaudeProjectCarry.CarryFrom));
        /// <summary>
        /// RunDetailedAsync fills this only while it is null and never clears it, so later runs on
        /// the same instance reuse the first history loaded.
        /// </summary>
        internal IReadOnlyList<ClaudeProjectCarry.HistorySlot>? ClaudeProjectHistory { get; set; }
        internal DateTime? CachedAnswerOutcomeFrom { get; set; }
        private bool CachedAnswerOutcome(DateTime? slotStart) =>
            slotStart.HasValue && TimeBlockPolicy.CachedAnswerOutcomeApplies(slotStart.Value, CachedAnswerOutcomeFrom);
        internal DateTime? RemoteDesktopNeutralFrom { get; set; }
        internal DateTime? RemoteSessionEvidenceFrom { get; set; }

        /// <summary>
        /// Replaceable clock; its value is passed to ApplyAiActivityResolutions when updates are
        /// written.
        /// </summary>
        internal Func<DateTime> Today { get; set; } = () => DateTime.Today;
        /// <summary>
        /// Applies to each attempt separately, so one CompleteAsync call can wait about twice this
        /// long plus the retry delay.
        /// </summary>
        internal TimeSpan AiTimeout { get; set; } = TimeSpan.FromSeconds(90);
        internal AiServiceHealth Health { get; set; } = AiServiceHealth.Shared;
        internal AiActivityCache Cache { get; set; } = AiActivityCache.Shared;
        internal AiSlotLedger Ledger { get; set; } = AiSlotLedger.Shared;

        /// <summary>Seam for the verifier tests: inject a responder instead of
        /// a Claude client. Arguments are (kind, system prompt, user message,
        /// maxTokens, ct), and the result is (text, error-on-failure), exactly like
        /// the default path.</summary>
        internal Func<string, string, string, int, CancellationToken, Task<(string? Text, string? Error)>>? AiCompletion
        { get; set; }
        /// <summary>
        /// Counts logical calls, not attempts, and is reset to zero at the start of each run's
        /// evaluation.
        /// </summary>
        internal int AiCallCount { get; private set; }

        /// <summary>Project-hint signal for a captured process name, supplied by
        /// the host.</summary>
        public Func<string, string>? ProjectHintReader { get; set; }
        /// <summary>
        /// When unset, the pause before the second attempt is a random 1 to 3 seconds.
        /// </summary>
        internal Func<TimeSpan>? RetryDelay { get; set; }
        /// <summary>
        /// Only gateway service failures, HTTP transport errors and timeouts count as service
        /// failures; any other exception is still a failed call but does not mark the service as
        /// down.
        /// </summary>
        internal static bool IsServiceFailure(Exception ex) =>
            ex is SyderioApiException { Kind: SyderioApiErrorKind.ServiceFailed }
            or HttpRequestException or TimeoutException;

        /// <summary>
        /// Returns the first non-blank reply from up to two attempts; otherwise returns the last
        /// attempt's error and whether that attempt was a service failure. Caller cancellation is
        /// rethrown, never reported as a failure.
        /// </summary>
        private async Task<AiCallResult> CompleteAsync(
            string kind,
            string system,
            string user,
            int maxTokens,
            CancellationToken ct)
        {
            AiCallCount++;
            string? failure = null;
            bool serviceFailure = false;
            DateTime? outOfCreditUntil = null;
            const int attempts = 2;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                // The delay observes the caller's token, so cancelling during the pause ends the
                // call with a cancellation exception.
                if (attempt > 0)
                    await Task.Delay(RetryDelay?.Invoke() ?? TimeSpan.FromMilliseconds(
                            Random.Shared.Next(1000, 3000)), ct).ConfigureAwait(false);
                // Cleared on each attempt so a service failure on the first attempt is not
                // reported after a second attempt that failed differently.
                serviceFailure = false;
                try
                {
                    // Linked to the caller's token so either the caller or AiTimeout can end this
                    // attempt; the catch filters below tell the two apart.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(AiTimeout);
                    string? text;
                    string? error;
                    // With the injected responder a returned error never counts as a service
                    // failure; only a timeout or a thrown service exception does.
                    if (AiCompletion != null)
                    {
                        (var t, error) = await AiCompletion(
                            kind, system, user, maxTokens, timeout.Token).ConfigureAwait(false);
                        text = t;
                    }
                    else
                    {
                        // A fresh client per attempt, so its LastFailure flags describe only this
                        // attempt.
                        var ai = new ClaudeService();
                        (text, error, _) = await ai.SendAsync(system,
                            new List<Syderio.Modules.AiAssistant.Models.AssistantChatMessage>
                            { new("user", user) }, "claude-sonnet-5-5", maxTokens,
                            ct: timeout.Token).ConfigureAwait(false);
                        // Being out of credit counts as a service failure, and its end time is
                        // passed on to Health.
                        serviceFailure = ai.LastFailureIsServiceDown || ai.LastFailureIsOutOfCredit;
                        outOfCreditUntil = ai.LastFailureIsOutOfCredit
                            ? ai.LastOutOfCreditUntilUtc : null;
                        // ClaudeService converts an expired request token into
                        // an ordinary gateway error, so distinguish that from
                        // the caller cancelling the whole allocation run.
                        if (string.IsNullOrWhiteSpace(text) && timeout.IsCancellationRequested && !ct.IsCancellationRequested)
                        {
                            serviceFailure = true;
                            error = "The AI request timed out.";
                        }
                    }

                    // Blank text is a failure even when no error came back; on success the error,
                    // if any, travels with the text.
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        Health.RecordSuccess();
                        return new AiCallResult(text, error, false);
                    }
                    failure = error ?? "AI returned no reply";
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    failure = "The AI request timed out.";
                    serviceFailure = true;
                }
                catch (OperationCanceledException)
                {
                    // The caller cancelled the whole run: nothing is recorded in Health and no
                    // retry happens.
                    throw;
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                    serviceFailure = IsServiceFailure(ex);
                }
                // Recorded once per failed attempt, so a call that fails twice for service reasons
                // records two failures.
                if (serviceFailure)
                    Health.RecordServiceFailure(DateTime.UtcNow, outOfCreditUntil);
            }
            // Both the message and the service flag describe the last attempt only.
            return new AiCallResult(null, failure, serviceFailure);
        }

        public AiTimesheetAllocator(Data.SyderioDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Set at the start of each RunDetailedAsync and not reset afterwards, so it keeps the
        /// latest run's value.
        /// </summary>
        private bool _aiCallsAllowed = true;

        /// <summary>True when a person explicitly started this pass.</summary>
        public bool UserInitiated { get; set; }

        public DocumentTextEvidenceLocator? DocumentTextEvidence { get; set; }

        public Func<DateTime, DateTime, string>? WorkflowContextReader { get; set; }

        /// <summary>
        /// Same pass as RunDetailedAsync with default options, keeping only the allocated count.
        /// </summary>
        public async Task<int> RunAsync(
            string date, IReadOnlyList<TimeBlock> blocks, IReadOnlyList<string> projectNames,
            CancellationToken ct = default) =>
            (await RunDetailedAsync(date, blocks, projectNames, ct: ct).ConfigureAwait(false)).Allocated;

        /// <summary>
        /// Returns Failed, NoWork or Succeeded. Updates reach the database only through
        /// ApplyAiActivityResolutions near the end, and any exception, including cancellation, is
        /// turned into a Failed result instead of being thrown.
        /// </summary>
        public async Task<AiTimesheetAllocationResult> RunDetailedAsync(
            string date, IReadOnlyList<TimeBlock> blocks,
            IReadOnlyList<string> projectNames,
            IReadOnlyList<TimeBlock>? reviewBlocksOverride = null,
            CancellationToken ct = default,
            bool allowDescriptionOnlyReview = false,
            bool allowAiCalls = true)
        {
            // Without AI calls the pass still weighs the cached and carried answers, so the slots'
            // outcomes and descriptions come back; nothing new is asked or checked.
            _aiCallsAllowed = allowAiCalls;
            try
            {
                // Checked before any data is read, so a run without projects touches nothing.
                if (projectNames.Count == 0)
                    return new AiTimesheetAllocationResult(
                        AiTimesheetAllocationStatus.Failed, 0, 0, "project list unavailable");
                // When an override is given, only those blocks are reviewed and the full block
                // list is not used here.
                var scope = reviewBlocksOverride ?? blocks;
                // Blank names are dropped and the rest trimmed and matched case-insensitively;
                // this set only decides description-only candidates, while the untrimmed list goes
                // to the evaluation.
                var exactProjects = projectNames
                    .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Stays empty unless description-only review is allowed, so the last clause of the
                // filter below can only match when it is.
                var descriptionOnlyBlocks = allowDescriptionOnlyReview
                    ? scope.Where(b => IsDescriptionOnlyCandidate(b, exactProjects)).ToHashSet()
                    : [];
                // Description-only reviews trust bookable input channels only and never
                // touch confirmed work.
                var reviewBlocks = scope.Where(b =>
                    !b.IsIdle && !b.IsConfirmed && !b.IsAdditionalTime &&
                    !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b)) &&
                    (string.IsNullOrWhiteSpace(b.ProjectName) ||
                        TimeBlockPolicy.IsUnbookedSuggestion(b) ||
                        descriptionOnlyBlocks.Contains(b))).ToList();
                if (reviewBlocks.Count == 0)
                    return new AiTimesheetAllocationResult(
                        AiTimesheetAllocationStatus.NoWork, 0, 0,
                        "no unallocated or amber blocks");
                // The stored document text is attached to the loaded records in place, keyed by
                // activity id, before any evidence is built from them.
                var activities = _db.GetActivitiesForDate(date);
                if (DocumentTextEvidenceEnabled)
                {
                    var documentText = _db.GetDocumentEvidenceForDate(date);
                    foreach (var activity in activities)
                    {
                        if (documentText.TryGetValue(activity.Id, out var stored))
                            activity.DocumentText = stored;
                    }
                }
                var conversations = _db.GetConversationEvidenceForDate(date);
                // The app database and global state live in the user's .codex
                // folder, which changes per Windows account — resolve it from the
                // home directory rather than assuming one account's layout.
                var codexFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
                // These two paths are only passed on as the catalog and sidebar-state paths used
                // by the description and deep-context evidence builders.
                var sqlitePath = Path.Combine(codexFolder, "sqlite", "codex-dev.db");
                var missionPath = Path.Combine(codexFolder, ".codex-global-state.json");
                var documentLookup = BuildDocumentTextLookup();
                // The token only stops the work from starting; once running, collection is not
                // cancelled midway.
                var items = await Task.Run(() =>
                    CollectBlockReviewItems(reviewBlocks, activities, sqlitePath, missionPath,
                        conversations, documentLookup, descriptionOnlyBlocks, WorkflowContextReader,
                        WeakGuessRuleFrom, SlotReviewFixesFrom, RemoteDesktopNeutralFrom, RemoteSessionEvidenceFrom), ct);
                if (items.Count == 0)
                    return new AiTimesheetAllocationResult(
                        AiTimesheetAllocationStatus.NoWork, 0, 0, "no usable app signals");

                // Reset here so AiCallCount counts only this run's requests.
                AiCallCount = 0;
                // Project-continuation history is loaded once per run, before the
                // review, so ReviewSlotsAsync never reads the database itself.
                if (ClaudeProjectHistory == null
                    && DateTime.TryParse(date, out var runDay)
                    && ClaudeProjectCarryOn(runDay.Date.AddDays(1).AddTicks(-1)))
                {
                    // The carry check uses the last tick of the run day, so a cutoff falling
                    // anywhere within that day turns the history on; a date that fails to parse
                    // skips loading.
                    ClaudeProjectHistory = LoadClaudeProjectHistory(runDay.Date);
                }
                // The current local time is passed through as the evaluation's notion of now.
                var proposal = await EvaluateDayAsync(date, items, projectNames.ToList(), DateTime.Now, activities, ct).ConfigureAwait(false);
                // Each proposal entry can carry several activity updates; they are flattened into
                // one list for a single write.
                var updates = proposal.Updates.SelectMany(u => u.Updates).ToList();
                var outcomes = proposal.Outcomes.Select(o => o.Outcome).ToList();
                if (updates.Count > 0)
                {
                    // The write returns the activity ids it actually changed. An Allocated or
                    // Suggested outcome with none of its ids in that set becomes Rejected and asks
                    // for a fresh capture; for example ids {12, 13} with only 13 changed keep
                    // their outcome, but with nothing changed they are rejected.
                    var changed = _db.ApplyAiActivityResolutions(
                        updates, UserInitiated, Today());
                    outcomes = proposal.Outcomes.Select(o =>
                        o.Outcome.Kind is AiBlockOutcomeKind.Allocated or AiBlockOutcomeKind.Suggested &&
                        !o.ActivityIds.Any(changed.Contains)
                            ? o.Outcome with
                            {
                                Kind = AiBlockOutcomeKind.Rejected,
                                ProjectName = null,
                                ProjectAccepted = false,
                                NeedsRicherCapture = true,
                                CaptureSuggestion = "Capture a fresh activity after the current work step before requesting allocation again.",
                                Reason = "The captured activity changed before the AI project update could be applied."
                            }
                            : o.Outcome).ToList();
                }
                // Counted after the downgrade, so rejected writes never count as allocated.
                var allocated = outcomes.Count(o => o.Kind == AiBlockOutcomeKind.Allocated);
                // Updates written above stay written; this result reports zero allocated but keeps
                // the outcomes and the service-failure flag.
                if (proposal.ResolveFailure != null)
                    return new AiTimesheetAllocationResult(
                        AiTimesheetAllocationStatus.Failed, 0, items.Count, proposal.ResolveFailure,
                        outcomes)
                    { ServiceFailure = proposal.ServiceFailure };
                if (allocated > 0)
                    Logger.Info($"[AiAllocate] {date}: allocated {allocated}/{items.Count} reviewed slots for this day only.");
                // AiUnavailable reflects a failed verification step while the pass itself still
                // succeeded.
                return new AiTimesheetAllocationResult(
                    AiTimesheetAllocationStatus.Succeeded, allocated, items.Count,
                    null, outcomes) { AiUnavailable = proposal.VerifyFailed, ServiceFailure = proposal.ServiceFailure };
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the result reports no reviewed items.
                Logger.Warn($"[AiAllocate] run failed: {ex.Message}");
                return new AiTimesheetAllocationResult(
                    AiTimesheetAllocationStatus.Failed, 0, 0, ex.Message);
            }
        }

        /// <summary>
        /// Walks the 15 days from 14 days before the given day up to and including it, oldest
        /// first, and skips days with no blocks. A slot counts as already carried when a stored
        /// outcome's Why text holds the carry marker; any exception returns an empty history,
        /// discarding the days already read.
        /// </summary>
        internal IReadOnlyList<ClaudeProjectCarry.HistorySlot> LoadClaudeProjectHistory(DateTime day)
        {
            try
            {
                var history = new List<ClaudeProjectCarry.HistorySlot>();
                for (int daysBack = 14; daysBack >= 0; daysBack--)
                {
                    var date = day.AddDays(-daysBack).ToString("yyyy-MM-dd");
                    var dayBlocks = _db.GetBlocksForDate(date);
                    if (dayBlocks.Count == 0) continue;
                    var carried = _db.GetAiSlotOutcomesForDate(date)
                        .Where(o => (o.Why ?? "").Contains("AI_CLAUDE_PROJECT_CARRIED", StringComparison.Ordinal))
                        .Select(o => (o.StartTime, o.EndTime))
                        .ToHashSet();
                    history.AddRange(ClaudeProjectCarry.BuildHistory(
                        dayBlocks, _db.GetClaudeCarryActivities(date), carried));
                }
                return history;
            }
            catch (Exception ex)
            {
                Logger.Warn("[AiAllocate] Claude-project history unavailable: " + ex.Message);
                return Array.Empty<ClaudeProjectCarry.HistorySlot>();
            }
        }

        /// <summary>
        /// For a description-only item the reported project is always the current suggestion,
        /// whatever projectName is passed. Missing block times become DateTime.MinValue, and the
        /// capture advice text is set only when richer capture is needed.
        /// </summary>
        internal static AiBlockOutcome BuildOutcome(
            ReviewItem item, AiBlockOutcomeKind kind, string? projectName, string? description,
            bool needsRicherCapture = false, string? projectBasis = null, string? descriptionBasis = null,
            bool projectAccepted = false, bool descriptionAccepted = false, string? reason = null) =>
            new AiBlockOutcome(
                item.BlockStart ?? DateTime.MinValue, item.BlockEnd ?? DateTime.MinValue, kind,
                item.DescriptionOnly ? item.CurrentSuggestion : projectName, description,
                item.ProcessName, ConversationMessageExtractor.AppTagFor(item.ProcessName, item.Tag),
                item.DescriptionOnly, needsRicherCapture,
                needsRicherCapture
                    ? "Capture another activity after the next clear work step, with the relevant file or chat title visible."
                    : null,
                projectAccepted, descriptionAccepted, projectBasis, descriptionBasis, reason);

        /// <summary>
        /// Line breaks become spaces, a reply of "none" in any case becomes empty, and whitespace
        /// runs collapse to single spaces; for example "  Fix\r\n  build   " becomes "Fix build".
        /// Results longer than 320 characters are cut there and trailing spaces are removed.
        /// </summary>
        internal static string CleanDescription(string? raw)
        {
            var text = (raw ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (text.Equals("none", StringComparison.OrdinalIgnoreCase)) return "";
            text = string.Join(' ', text.Split((char[]?)null,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return text.Length > 320 ? text[..320].TrimEnd() : text;
        }

        /// <summary>
        /// Builds one item per distinct tag-and-signal pair across all blocks; a pair seen again,
        /// even in a later block, only adds its activity id to the first item. Idle, user-cleared,
        /// private and out-of-window activities are skipped, as are those already holding a project
        /// from a known channel, those without a parseable signal and those the learned rules
        /// resolve.
        /// </summary>
        internal static List<ReviewItem> CollectReviewItems(
            IReadOnlyList<TimeBlock> reviewBlocks,
            IReadOnlyList<ActivityRecord> activities)
        {
            var groups = new Dictionary<string, ReviewItem>(StringComparer.OrdinalIgnoreCase);
            var items = new List<ReviewItem>();
            foreach (var block in reviewBlocks)
            {
                var unbookedSuggestion = TimeBlockPolicy.IsUnbookedSuggestion(block);
                foreach (var activity in activities)
                {
                    if (activity.IsIdle || TimeBlockPolicy.IsUserClearedActivityConfidence(activity.Confidence) ||
                        PrivateWork.IsName(activity.ProjectName) ||
                        activity.Timestamp < block.StartTime || activity.Timestamp >= block.EndTime) continue;
                    // Activities that already carry a project from a known channel are
                    // not reviewed again.
                    if ((!string.IsNullOrWhiteSpace(activity.ProjectName) &&
                        (string.Equals(activity.Confidence, "Auto", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(activity.Confidence, "AI", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(activity.Confidence, "Learned", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(activity.Confidence, "Manual", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(activity.Confidence, "Imported", StringComparison.OrdinalIgnoreCase))) ||
                        AppSignal.Parse(activity.Detail) is not { } signal) continue;
                    // A signal the learned rules already resolve never reaches the model.
                    if (!string.IsNullOrEmpty(ProjectResolver.Learned?.Lookup(
                        signal.Tag, signal.Signal, activity.Date))) continue;
                    // The control-character separator keeps the tag and signal from running
                    // together, so "ab" plus "c" and "a" plus "bc" stay different keys.
                    var key = signal.Tag + "\u0001" + signal.Signal;
                    if (groups.TryGetValue(key, out var existing))
                    {
                        // Non-positive ids and repeats are not recorded.
                        if (activity.Id > 0 && !existing.ActivityIds.Contains(activity.Id))
                            existing.ActivityIds.Add(activity.Id);
                        continue;
                    }
                    // A project is carried only for unbooked-suggestion blocks, preferring the
                    // activity's own project over the block's.
                    var projectName = unbookedSuggestion
                        ? string.IsNullOrWhiteSpace(activity.ProjectName) ? block.ProjectName : activity.ProjectName
                        : null;
                    var item = new ReviewItem(signal.Tag, signal.Signal, projectName, activity.Id,
                        "", "", null, null, 0, "", "", false);
                    groups[key] = item;
                    items.Add(item);
                    // Returns from the whole method, so remaining blocks are not scanned once the
                    // cap is hit.
                    if (items.Count >= MaxSignalsPerRun) return items;
                }
            }
            return items;
        }

        /// <summary>
        /// One review item per block under review: the block as a slot, with its activity groups
        /// largest first. Every group's minutes are classified; the groups that together cover
        /// most of the slot (at most MaxGroupsPerSlot) also get their evidence built, which is
        /// what lets the AI be asked about them. Stops at MaxSignalsPerRun items.
        /// </summary>
        internal static List<ReviewItem> CollectBlockReviewItems(
            IReadOnlyList<TimeBlock> reviewBlocks,
            IReadOnlyList<ActivityRecord> activities,
            string catalogPath,
            string sidebarStatePath,
            IReadOnlyList<ConversationEvidenceRecord>? conversations,
            Func<string, string, string?>? documentLookup,
            IReadOnlySet<TimeBlock> descriptionOnlyBlocks,
            Func<DateTime, DateTime, string>? workflowContextReader,
            DateTime? weakGuessRuleFrom,
            DateTime? slotReviewFixesFrom,
            DateTime? remoteDesktopNeutralFrom,
            DateTime? remoteSessionEvidenceFrom)
        {
            // Blocks are walked in start order; blocks with no length, no captures or no working
            // captures produce no item.
            var items = new List<ReviewItem>();
            // Document reads are the slow part, so the whole run shares one budget.
            int documentReads = 0;
            // The counter goes up before the check, so every lookup counts and the thirteenth and
            // later lookups in the run return null without reaching the locator.
            Func<string, string, string?>? lookup = documentLookup == null ? null
                : (path, name) => ++documentReads > MaxDocumentReadsPerRun ? null : documentLookup(path, name);
            foreach (var block in reviewBlocks.OrderBy(b => b.StartTime))
            {
                var span = block.EndTime - block.StartTime;
                if (span <= TimeSpan.Zero) continue;
                var inBlock = activities.Where(a => a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime).ToList();
                if (inBlock.Count == 0) continue;
                // Every capture in the window is one sample of the slot, idle ones included, as
                // the timesheet's own slot rule counts them.
                double perSample = span.TotalMinutes / inBlock.Count;
                // Shell noise windows are dropped from the working set only for slots that start
                // on or after the SlotReviewFixesFrom cutoff.
                var shellNoiseNeutral = TimeBlockPolicy.SlotReviewFixesApply(block.StartTime, slotReviewFixesFrom);
                var descriptionOnly = descriptionOnlyBlocks.Contains(block);
                var working = inBlock.Where(a => !a.IsIdle
                    && !AppSignal.IsShellChrome(a.ProcessName, a.Detail)
                    && (!shellNoiseNeutral || !AppSignal.IsShellNoiseWindow(a.ProcessName, a.WindowTitle, a.Detail))
                    && (!descriptionOnly || IsDescriptionOnlyActivity(a, block.ProjectName))).ToList();
                // A slot whose captures are all idle or filtered out yields no item even though it
                // has captures.
                if (working.Count == 0) continue;

                // Groups are ordered by capture count, largest first, with ties going to the group
                // seen earliest; group 0 therefore names the slot.
                var groups = working.GroupBy(ActivityIdentity, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderBy(a => a.Timestamp).ToList())
                    .OrderByDescending(rows => rows.Count)
                    .ThenBy(rows => rows[0].Timestamp)
                    .ToList();
                var dominantRows = groups[0];
                // Stays null unless the block is an unbooked suggestion or under description-only
                // review; the null-forgiving mark does not change that.
                var currentSuggestion = TimeBlockPolicy.IsUnbookedSuggestion(block) || descriptionOnly ? block.ProjectName : null;
                var first = dominantRows[0];
                var dominantTag = AppSignal.Parse(first.Detail)?.Tag ?? FriendlyAppTag(first.ProcessName);
                var dominantSignal = AppSignal.Parse(first.Detail)?.Signal
                                     ?? (string.IsNullOrWhiteSpace(first.Detail) ? first.WindowTitle : first.Detail);
                // Minutes come from sample counts: a 60-minute block with 12 captures gives 5
                // minutes each, so 2 idle captures give 10 idle minutes and 8 working captures 40
                // working minutes; captures filtered out above count in neither.
                var slot = new ReviewItem(dominantTag, dominantSignal, currentSuggestion!, first.Id,
                    "", "", block.StartTime, block.EndTime, dominantRows.Count, first.ProcessName,
                    BuildDescriptionSequence(dominantRows, inBlock, block, conversations, catalogPath, sidebarStatePath, workflowContextReader),
                    descriptionOnly)
                {
                    SlotMinutes = span.TotalMinutes,
                    IdleMinutes = inBlock.Count(a => a.IsIdle) * perSample,
                    NonIdleMinutes = working.Count * perSample,
                };

                // Remote Desktop: neutral when other work fills enough of the slot, and replaced by
                // what was captured on the remote computer when that evidence is there.
                var remoteRows = working.Where(a => RemoteDesktopSlotPolicy.IsRemoteDesktop(a.ProcessName, a.WindowTitle, a.Detail)
                    && (string.IsNullOrWhiteSpace(a.ProjectName) || !IsBookableConfidence(a.Confidence))).ToHashSet();
                // Remote rows are Remote Desktop captures without a project from a bookable
                // channel; evidence rows are captures from the remote session itself.
                var evidenceRows = working.Where(RemoteSessionEvidencePolicy.IsEvidence).ToList();
                double remoteMinutes = remoteRows.Count * perSample;
                bool remoteEvidence = evidenceRows.Count > 0
                    && TimeBlockPolicy.RemoteSessionWritebackApplies(block.StartTime, remoteSessionEvidenceFrom);
                // Neutrality compares the remote minutes with the other working minutes and the
                // slot length, and applies only from the RemoteDesktopNeutralFrom cutoff on.
                bool remoteNeutral = TimeBlockPolicy.RemoteDesktopNeutralApplies(block.StartTime, remoteDesktopNeutralFrom)
                    && RemoteDesktopSlotPolicy.IsNeutral(remoteMinutes, slot.NonIdleMinutes - remoteMinutes, slot.SlotMinutes);
                // Left unset otherwise, so remote minutes are only reported when they are neutral
                // or replaced by session evidence.
                if (remoteNeutral || remoteEvidence) slot.RemoteDesktopMinutes = remoteMinutes;
                if (remoteEvidence) slot.RemoteSessionMinutes = evidenceRows.Count * perSample;

                // Coverage is summed before each group's check. With 40 working minutes and groups
                // of 20, 10, 6 and 4 minutes, the threshold is 34: groups 1 to 3 get evidence
                // (covered 0, 20, 30) and group 4 does not (covered 36).
                double covered = 0;
                for (int index = 0; index < groups.Count; index++)
                {
                    var rows = groups[index];
                    var lead = rows[0];
                    var parsed = AppSignal.Parse(lead.Detail);
                    var tag = parsed?.Tag ?? FriendlyAppTag(lead.ProcessName);
                    var signal = parsed?.Signal ?? (string.IsNullOrWhiteSpace(lead.Detail) ? lead.WindowTitle : lead.Detail);
                    // The groups that make up most of the slot are the ones worth reading closely.
                    bool buildEvidence = index < MaxGroupsPerSlot
                        && (index == 0 || covered + Eps < GroupCoverageShare * slot.NonIdleMinutes);
                    // Added after the decision, so each group is judged on the minutes covered by
                    // the larger groups before it.
                    covered += rows.Count * perSample;
                    string evidence = "", dominantEvidence = "";
                    if (buildEvidence)
                    {
                        evidence = BuildScreenEvidence(rows, tag, conversations);
                        // Deep context is enriched per row, empty results are dropped and repeats
                        // are removed case-insensitively; document text, if any, is added last.
                        var deep = rows.Select(r => EnrichChatGptProjectEvidence(r.DeepContext, catalogPath, sidebarStatePath))
                            .Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        var document = BuildDocumentEvidence(rows, lookup);
                        if (document.Length > 0) deep.Add(document);
                        dominantEvidence = BuildDominantEvidence(signal, deep);
                    }
                    // Every group becomes an item, even without evidence, so its minutes are still
                    // classified; EvidenceBuilt marks which ones the AI can be asked about, and
                    // NeverCounts holds only when every row is private work.
                    var group = new ReviewItem(tag, signal, currentSuggestion!, lead.Id, evidence, dominantEvidence,
                        block.StartTime, block.EndTime, rows.Count, lead.ProcessName, "", descriptionOnly)
                    {
                        GroupIndex = index,
                        Rank = index + 1,
                        EvidenceBuilt = buildEvidence,
                        NeverCounts = rows.All(r => PrivateWork.IsName(r.ProjectName)),
                        NonDiscriminating = IsNonDiscriminatingActivity(lead.ProcessName, lead.WindowTitle, lead.Detail),
                        SlotMinutes = slot.SlotMinutes,
                    };
                    // The remaining rows' ids are added, skipping non-positive ids and duplicates.
                    foreach (var r in rows.Skip(1))
                        if (r.Id > 0 && !group.ActivityIds.Contains(r.Id)) group.ActivityIds.Add(r.Id);
                    ClassifyGroup(group, rows, perSample, span);
                    // Remote flags are set only on groups that contain a remote row.
                    if (rows.Any(remoteRows.Contains))
                    {
                        group.RemoteDesktopNeutral = remoteNeutral || remoteEvidence;
                        group.RemoteDesktopReplaced = remoteEvidence;
                    }
                    if (remoteEvidence && rows.Any(RemoteSessionEvidencePolicy.IsEvidence))
                        group.RemoteSessionHost = rows.Select(r => r.RemoteSource).FirstOrDefault(h => !string.IsNullOrWhiteSpace(h));
                    slot.Groups.Add(group);
                }
                // The slot's ids are the union of all its groups' ids, in group order.
                foreach (var id in slot.Groups.SelectMany(g => g.ActivityIds))
                    if (!slot.ActivityIds.Contains(id)) slot.ActivityIds.Add(id);
                items.Add(slot);
                if (items.Count >= MaxSignalsPerRun) break;
            }
            return items;
        }

        /// <summary>
        /// The group's screen evidence as the model reads it: its distinct capture titles in time
        /// order (at most MaxScreenTitles, each cut to MaxScreenEvidenceChars), then what the chat
        /// window showed for an AI chat group, the whole cut to MaxBlockEvidenceChars.
        /// </summary>
        private static string BuildScreenEvidence(IReadOnlyList<ActivityRecord> rows, string tag,
            IReadOnlyList<ConversationEvidenceRecord>? conversations)
        {
            // Titles are deduplicated after collapsing whitespace, and collection stops once six
            // distinct titles are kept. Conversation lines come after all titles rather than
            // interleaved by time, and the joined text is cut once more at the end.
            var sb = new System.Text.StringBuilder();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var captured = string.IsNullOrWhiteSpace(row.Detail) ? row.WindowTitle : row.Detail;
                if (string.IsNullOrWhiteSpace(captured) || !seen.Add(CollapseWhitespace(captured))) continue;
                sb.Append(FormatEvidenceLine((row.Timestamp, LimitEvidence(captured, MaxScreenEvidenceChars))));
                if (seen.Count >= MaxScreenTitles) break;
            }
            if (conversations != null && rows.Count > 0)
            {
                var from = rows[0].Timestamp;
                var to = rows[^1].Timestamp;
                var process = rows[0].ProcessName;
                // Only conversations between the group's first and last capture, inclusive, in the
                // group's app and with a non-generic title are added.
                foreach (var c in conversations.Where(c => c.Timestamp >= from && c.Timestamp <= to
                             && MatchesBlockApp(c, process, tag) && !IsGenericChatTitle(c.ChatTitle, tag)))
                {
                    var line = "conversation=" + c.ChatTitle
                               + (string.IsNullOrWhiteSpace(c.ProjectChip) ? "" : " | project_chip=" + c.ProjectChip)
                               + string.Concat((c.UserMessages ?? Array.Empty<string>()).Select(m => " | message=" + m.Trim()));
                    sb.Append(FormatEvidenceLine((c.Timestamp, LimitEvidence(line, MaxConversationEvidenceChars))));
                }
            }
            return LimitEvidence(sb.ToString(), MaxBlockEvidenceChars);
        }

        /// <summary>
        /// Returns null when document evidence is off or no locator is set, which leaves the
        /// per-run lookup in CollectBlockReviewItems null as well. A failing lookup is logged and
        /// treated as no text, so one unreadable document does not end the run.
        /// </summary>
        private Func<string, string, string?>? BuildDocumentTextLookup()
        {
            if (!DocumentTextEvidenceEnabled) return null;
            var locator = DocumentTextEvidence;
            if (locator == null) return null;
            return (path, fileName) =>
            {
                try
                {
                    return locator.Find(path, fileName);
                }
                catch (Exception ex)
                {
                    Logger.Warn("[AiAllocate] document evidence lookup failed: " + ex.Message);
                    return null;
                }
            };
        }

        /// <summary>A block with a known project from a bookable channel may be
        /// reviewed for its description only.</summary>
        internal static bool IsDescriptionOnlyCandidate(TimeBlock block, IReadOnlySet<string> projects) =>
            !block.IsIdle && !block.IsConfirmed && !block.IsAdditionalTime &&
            !string.IsNullOrWhiteSpace(block.ProjectName) &&
            projects.Contains(block.ProjectName.Trim()) &&
            IsBookableConfidence(block.Confidence);

        /// <summary>
        /// The activity must carry the block's own project, compared case-insensitively, from a
        /// bookable channel; a blank block project never matches.
        /// </summary>
        private static bool IsDescriptionOnlyActivity(ActivityRecord activity, string? projectName) =>
            !string.IsNullOrWhiteSpace(projectName) &&
            string.Equals(activity.ProjectName, projectName, StringComparison.OrdinalIgnoreCase) &&
            // A manual row is a correction, not missing context.
            !string.Equals(activity.Confidence, "Manual", StringComparison.OrdinalIgnoreCase) &&
            IsBookableConfidence(activity.Confidence);

        /// <summary>
        /// Manual is not bookable here, unlike the known-channel list in CollectReviewItems, which
        /// also skips Manual rows.
        /// </summary>
        private static bool IsBookableConfidence(string? confidence) =>
            string.Equals(confidence, "Auto", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(confidence, "AI", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(confidence, "Learned", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(confidence, "Imported", StringComparison.OrdinalIgnoreCase);
    }
}
