namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// A tool the AI used during a turn: its name, the input it sent as JSON and the start of the result.
/// </summary>
public sealed record FloToolCall(string Name, string InputJson, string ResultPreview);
