using System;
using Syderio.Modules.Invoice.Models;

namespace Syderio.Modules.Invoice.Services;

public sealed record ReviewPrompt(string Title, string Body);

/// <summary>
/// Pure decision logic: given project meta + today's date,
/// does the review banner need to fire?
/// Covers stage advance, import and supervision-silence prompts.
/// </summary>
public static class ReviewPromptEvaluator
{
    public static ReviewPrompt? Evaluate(ProjectMeta meta, DateTime today)
    {
        // Snoozed — skip
        if (meta.ReviewDismissedUntil is DateTime du && du > today) return null;

        // Imported projects always need a check
        if (meta.ImportedUnconfirmed)
            return new ReviewPrompt(
                Title: "Imported appointment",
                Body: "Imported — please confirm appointment amounts.");

        // Stage advanced without a meta bump
        if (meta.CurrentStage is int cur
            && meta.LastReviewedAtStage is int lastReviewed
            && cur > lastReviewed)
        {
            // Stage 4 has its own wording.
            if (cur == 4 && lastReviewed <= 3)
                return new ReviewPrompt(
                    Title: "Stage 4 reached",
                    Body: "Stage 4 invoices submitted — confirm or adjust fee amounts.");

            return new ReviewPrompt(
                Title: "Stage advanced",
                Body: $"Stage advanced from {meta.LastReviewedAtStage} to {cur}. "
                    + "Review and update fees for the new stage.");
        }

        // Stage 5 (Construction Supervision) usually spans months —
        // surface a "is this still on track?" prompt rather than the
        // stage-advance one. Suppressed for 60 days after a review.
        if (meta.CurrentStage == 5 && meta.LastReviewAt is DateTime lr)
        {
            var daysSince = (today - lr).TotalDays;
            // Example: a review 61 days ago fires the prompt; 60.0 days ago does not, since the
            // test is strictly greater than 60.
            if (daysSince > 60)
                return new ReviewPrompt(
                    Title: "Supervision check-in",
                    Body: $"Construction supervision in progress — last reviewed "
                        + $"{(int)daysSince} days ago. Review whether supervision is "
                        + "on track or needs extending.");
        }

        return null;
    }
}
