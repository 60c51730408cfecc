/*
 * Handles the company-memory review tool. The JSON input's action is validated and normalized
 * first. A "list" action reads the pending proposals from the shared memory service and formats
 * them as a bulleted list. Any other valid action approves or rejects one proposal by its id, and
 * failures are returned as readable messages. Two resolution-outcome enums with explicit values
 * share the class.
 */
using System.Text;
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

public sealed partial class FloToolRegistry
{
    /// <summary>
    /// Company-memory curation: lists the pending proposals, or approves / rejects one by its memory_id.
    /// </summary>
    private static async Task<string> ReviewCompanyMemoryAsync(JsonElement input)
    {
        // A missing property and a JSON null both become an empty string, so the normalizer gets
        // "" rather than null.
        var action = input.TryGetProperty("action", out var actionElement) ? actionElement.GetString() ?? "" : "";
        var memoryId = input.TryGetProperty("memory_id", out var idElement) ? idElement.GetString() ?? "" : "";
        var memory = FloMemoryService.Instance;
        // Validation runs before either branch, and an invalid action returns the normalizer's
        // message as it is.
        if (!TryNormalizeCompanyReviewAction(action, out var normalized, out var error))
            return error;

        if (normalized == "list")
        {
            var pending = await memory.ReadPendingCompanyAsync();
            if (!pending.Succeeded)
                return "I couldn't check the pending company-memory queue. " + pending.Error;
            if (pending.Rows.Count == 0)
                return "No pending company-memory proposals.";

            var sb = new StringBuilder($"Pending company-memory proposals ({pending.Rows.Count}):\n");
            foreach (var row in pending.Rows)
            {
                // A blank title is left out, so the entry reads "- id `x` — content (proposed by
                // someone)".
                var title = string.IsNullOrWhiteSpace(row.Title) ? "" : row.Title + ": ";
                var proposer = string.IsNullOrWhiteSpace(row.ProposedByName) ? "someone" : row.ProposedByName;
                sb.AppendLine($"- id `{row.Id}` — {title}{row.Content} (proposed by {proposer})");
            }
            return sb.ToString();
        }

        // The id is checked only here, so "list" ignores it.
        if (string.IsNullOrWhiteSpace(memoryId))
            return "approve/reject needs the memory_id from the 'list' action.";

        // Any valid action other than "list" or "approve" lands here as a reject.
        var approve = normalized == "approve";
        var result = await memory.DecideCompanyAsync(memoryId, approve);
        // Only the exact string "ok" counts as success; any other result is treated as error text.
        if (result == "ok")
            return approve
                ? "✓ Approved — it's now live in company memory for the whole team."
                : "✓ Rejected — it will not enter company memory.";
        // A permission-denied code or an HTTP 403 marker in that text gets the curator-only
        // message instead of the raw error.
        if (result.Contains("42501") || result.Contains("(403)"))
            return "The database refused — only a curator (owner/admin/finance) can decide proposals.";
        return "Couldn't decide it: " + result;
    }

    internal enum NamedStaffResolutionKind
    {
        Matched = 0,
        NotFound = 1,
        Ambiguous = 2,
        SourceUnavailable = 3,
    }

    internal enum PlannerProjectResolutionKind
    {
        Matched = 0,
        NotFound = 1,
        SourceUnavailable = 2,
    }
}
