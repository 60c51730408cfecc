using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// An amber block opened through its Change button: the project it was guessed as and the
/// evidence behind the guess, written to the amber audit once the person saves.
/// </summary>
public sealed record AmberChangeContext(string OriginalProject, SlotInsight? Insight, IReadOnlyList<string> Quotes);
