namespace Syderio.Modules.AiAssistant.Models;

/// <summary>One turn sent to the AI: its role ("user" or "assistant") and its text.</summary>
public sealed record AssistantChatMessage(string Role, string Content);
