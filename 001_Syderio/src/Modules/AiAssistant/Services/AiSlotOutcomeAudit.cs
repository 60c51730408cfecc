/*
 * Builds the persisted audit record (Models.AiSlotOutcome) for one time slot. ToRecord converts an
 * AI block outcome, deriving the answer summary through AiAnswer and the group list through
 * GroupsJson. The two remote-desktop builders write the record directly, with hand-built group
 * JSON, AiAnswer set to NOT_ASKED and AiCalls set to 0. Every group object is serialized with the
 * same camelCase keys, so stored rows read alike whichever path produced them. The class is static
 * and keeps no state, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Converts one resolved block into the persisted audit record. The schema stores both
/// the final path and every AI group verdict: answer-path counters do not always count once per
/// asked group, whereas <c>AI_ANSWER</c> makes the path explicit.
/// </summary>
public static class AiSlotOutcomeAudit
{
    /// <summary>
    /// Written when no group used an AI-answer method; both remote-desktop builders always write
    /// it.
    /// </summary>
    public const string NotAsked = "NOT_ASKED";
    /// <summary>
    /// Appended as the last token of the answer summary, after any method counts, when the block
    /// failed.
    /// </summary>
    public const string Failed = "FAILED";

    public static string AiAnswer(AiBlockOutcome outcome)
    {
        // Null methods become empty strings and never match; the rest are trimmed, filtered,
        // grouped and sorted ordinally, then written as "method:count". For example, the methods
        // "CACHE_AI", " AMBIGUOUS ", "CACHE_AI" and null give "AMBIGUOUS:1;CACHE_AI:2".
        var methods = (outcome.Groups ?? Array.Empty<AiGroupDetail>())
            .Select(g => (g.Method ?? "").Trim())
            .Where(IsAiAnswerMethod)
            .GroupBy(m => m, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key + ":" + g.Count())
            .ToList();
        // A block whose groups used no AI method gets "NOT_ASKED", or "NOT_ASKED;FAILED" when it
        // also failed.
        if (methods.Count == 0) methods.Add(NotAsked);
        if (outcome.Kind == AiBlockOutcomeKind.Failed) methods.Add(Failed);
        return string.Join(";", methods);
    }

    /// <summary>
    /// The prefix test is ordinal and case-sensitive. CACHE_AI does not start with "AI", so it has
    /// to be listed by name.
    /// </summary>
    private static bool IsAiAnswerMethod(string method)
        => method.StartsWith("AI", StringComparison.Ordinal)
           || method is "AMBIGUOUS" or "CONTRADICTED" or "CACHE_AI";

    /// <summary>
    /// Groups are serialized in their given order. A null group list becomes "[]".
    /// </summary>
    public static string GroupsJson(AiBlockOutcome outcome)
        => JsonSerializer.Serialize((outcome.Groups ?? Array.Empty<AiGroupDetail>()).Select(g => new
        {
            group = g.Group,
            app = g.App,
            signal = g.Signal,
            minutes = g.Minutes,
            method = g.Method,
            tier = g.Tier,
            resolvedProject = g.ResolvedProject,
            proposedProject = g.ProposedProject,
            verifierAgreed = g.VerifierAgreed,
            quoteFound = g.QuoteFound,
            countedForWinner = g.CountedForWinner,
            remoteHost = g.RemoteHost
        }));

    /// <summary>
    /// A complete unoccupied slot inside one remote-desktop query. This is amber rather than idle
    /// work: the user may have physical desk time, but Syderio has not invented a project for it.
    /// The method recorded is <c>REMOTE_DESKTOP_BETWEEN</c>.
    /// </summary>
    public static Models.AiSlotOutcome RemoteDesktopBetween(
        string date, DateTime start, DateTime end, string? project, double remoteMinutes, DateTime utcNow)
        => new()
        {
            Date = date,
            StartTime = start,
            EndTime = end,
            Outcome = AiBlockOutcomeKind.Suggested.ToString(),
            AiAnswer = NotAsked,
            ColourReason = "AMBER_RDP_BETWEEN",
            ProjectName = project,
            Why = "AMBER_RDP_BETWEEN. " + RemoteDesktopSlotPolicy.BetweenReason(project) + ".",
            GroupsJson = JsonSerializer.Serialize(new[]
            {
                new
                {
                    // A single group stands for the whole remote-desktop stretch, and its minutes
                    // are rounded to two decimals.
                    group = 0,
                    app = "Remote Desktop",
                    signal = "Remote Desktop Connection",
                    minutes = Math.Round(remoteMinutes, 2),
                    method = "REMOTE_DESKTOP_BETWEEN",
                    tier = "NOT_COUNTED",
                    resolvedProject = (string?)null,
                    proposedProject = (string?)null,
                    verifierAgreed = (bool?)null,
                    quoteFound = (bool?)null,
                    countedForWinner = true
                }
            }),
            AiCalls = 0,
            UpdatedUtc = utcNow
        };

    /// <summary>
    /// Audit a full query-side remote-session decision. The session evidence keeps the host that
    /// carried it, and any replaced Remote Desktop evidence is recorded as a second, uncounted group.
    /// </summary>
    public static Models.AiSlotOutcome RemoteSessionEvidence(
        string date, DateTime start, DateTime end, string? project, string colourReason,
        string confidence, string? host, double evidenceMinutes, double replacedMinutes,
        IReadOnlyList<string> signals, DateTime utcNow)
    {
        // Only a reason that starts with uppercase "GREEN" makes the outcome ResolvedAi. Every
        // other reason is stored as Suggested.
        bool green = colourReason.StartsWith("GREEN", StringComparison.Ordinal);
        // Any confidence other than "AI", in any letter case and including null, marks the
        // evidence as HARD.
        bool hard = !string.Equals(confidence, "AI", StringComparison.OrdinalIgnoreCase);
        var groups = new List<object>
        {
            new
            {
                // The signal text keeps at most the first three signals, joined by " | ".
                group = 0,
                app = "Remote session",
                signal = string.Join(" | ", signals.Take(3)),
                minutes = Math.Round(evidenceMinutes, 2),
                method = "REMOTE_SESSION_EVIDENCE",
                tier = hard ? "HARD" : "SOFT",
                resolvedProject = project,
                proposedProject = (string?)null,
                verifierAgreed = (bool?)null,
                quoteFound = (bool?)null,
                countedForWinner = true,
                remoteHost = host
            }
        };
        // The tolerance skips zero and near-zero replaced time, so the uncounted second group
        // appears only for real replaced minutes.
        if (replacedMinutes > 1e-6)
        {
            groups.Add(new
            {
                group = 1,
                app = "Remote Desktop",
                signal = "Remote Desktop Connection",
                minutes = Math.Round(replacedMinutes, 2),
                method = "REMOTE_DESKTOP_REPLACED",
                tier = "NOT_COUNTED",
                resolvedProject = (string?)null,
                proposedProject = (string?)null,
                verifierAgreed = (bool?)null,
                quoteFound = (bool?)null,
                countedForWinner = false,
                remoteHost = (string?)null
            });
        }
        // No AI was consulted on this path, so the record stores NOT_ASKED and zero AI calls.
        return new Models.AiSlotOutcome
        {
            Date = date,
            StartTime = start,
            EndTime = end,
            Outcome = (green
                ? AiBlockOutcomeKind.ResolvedAi
                : AiBlockOutcomeKind.Suggested).ToString(),
            AiAnswer = NotAsked,
            ColourReason = colourReason,
            ProjectName = project,
            Why = colourReason + ". " + RemoteSessionEvidencePolicy.Describe(
                host, evidenceMinutes, replacedMinutes),
            GroupsJson = JsonSerializer.Serialize(groups),
            AiCalls = 0,
            UpdatedUtc = utcNow
        };
    }

    /// <summary>
    /// Returns null when the outcome should not be persisted.
    /// </summary>
    public static Models.AiSlotOutcome? ToRecord(string date, AiBlockOutcome outcome, DateTime utcNow)
    {
        // Description-only outcomes produce no slot record.
        if (outcome.DescriptionOnly) return null;
        // DateTime.MinValue means a time was never set. An empty or reversed range is also
        // rejected, so 09:00 to 09:00 returns null.
        if (outcome.StartTime == DateTime.MinValue || outcome.EndTime == DateTime.MinValue
            || outcome.EndTime <= outcome.StartTime) return null;
        // Unlike the remote-desktop builders, this copies the AI call count, colour reason and
        // reason text from the outcome.
        return new Models.AiSlotOutcome
        {
            Date = date,
            StartTime = outcome.StartTime,
            EndTime = outcome.EndTime,
            Outcome = outcome.Kind.ToString(),
            AiAnswer = AiAnswer(outcome),
            ColourReason = outcome.ColourReason,
            ProjectName = outcome.ProjectName,
            Why = outcome.Reason,
            GroupsJson = GroupsJson(outcome),
            AiCalls = outcome.AiCalls,
            UpdatedUtc = utcNow
        };
    }
}
