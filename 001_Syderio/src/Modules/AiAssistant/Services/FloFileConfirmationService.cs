/*
 * Decides which dropped-file attachments the user has just agreed to have filed, by scanning the
 * chat history backwards. The newest user message must pass IsExplicitConfirmation, and the ids
 * come from the "attachment_id:" lines that FloFileDropPreparationService writes.
 */
using System.Text.RegularExpressions;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>Turns a short user confirmation into proposals for the files Flo just described.</summary>
public static class FloFileConfirmationService
{
    /// <summary>
    /// Accepts the id bare or in backticks, with any spacing after the colon; only letters, digits
    /// and hyphens are captured.
    /// </summary>
    private static readonly Regex AttachmentId = new(
        @"attachment_id:\s*`?(?<id>[A-Za-z0-9-]+)`?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<string> ConfirmedAttachmentIds(
        IReadOnlyList<AssistantChatMessage> messages)
    {
        var lastUser = -1;
        for (var i = messages.Count - 1; i >= 0; i--)
            if (messages[i].Role == "user") { lastUser = i; break; }
        if (lastUser < 0 || !IsExplicitConfirmation(messages[lastUser].Content))
            return Array.Empty<string>();

        // Only the nearest earlier user message with ids counts; older attachments are never
        // reached. Example: [user "attachment_id: abc", assistant "It is an invoice", user "yes"]
        // yields ["abc"], but without the assistant reply it yields nothing.
        for (var i = lastUser - 1; i >= 0; i--)
        {
            if (messages[i].Role != "user") continue;
            var ids = ExtractAttachmentIds(messages[i].Content);
            if (ids.Count == 0) continue;
            // Only confirm once Flo has answered about the file.
            return messages.Skip(i + 1).Take(lastUser - i - 1).Any(m =>
                       m.Role == "assistant" && !string.IsNullOrWhiteSpace(m.Content))
                ? ids
                : Array.Empty<string>();
        }
        return Array.Empty<string>();
    }

    public static bool IsExplicitConfirmation(string? text)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return false;
        // Negations are checked before approvals, so "yes, but don't file it yet" is rejected.
        if (t.Contains("don't") || t.Contains("dont") || t.Contains("do not") || t.Contains("not yet")
            || t == "no" || t.StartsWith("no ") || t.StartsWith("no,")
            || t == "nee" || t.StartsWith("nee ") || t.StartsWith("nee,"))
            return false;
        // Approvals need an exact phrase or a prefix ending in a space or comma, so "yesterday"
        // does not count.
        return t is "yes" or "yes please" or "confirmed" or "confirm" or "correct" or "go ahead"
                 or "file it" or "do it" or "proceed" or "ja" or "ja asseblief" or "bevestig"
               || t.StartsWith("yes, ") || t.StartsWith("yes ") || t.StartsWith("go ahead ")
               || t.StartsWith("file it ") || t.StartsWith("ja, ") || t.StartsWith("ja ");
    }

    private static List<string> ExtractAttachmentIds(string text) =>
        AttachmentId.Matches(text ?? "")
            .Select(m => m.Groups["id"].Value)
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
