namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Names the chat app a captured conversation came from.
/// </summary>
public static class ConversationMessageExtractor
{
    /// <summary>The capture's own app tag, or the tag its process is known by when it has none.</summary>
    public static string AppTagFor(string? processName, string? tag)
        => string.IsNullOrWhiteSpace(tag) ? AiTimesheetAllocator.FriendlyAppTag(processName) : tag.Trim();
}
