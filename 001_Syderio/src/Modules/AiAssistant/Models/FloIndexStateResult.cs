namespace Syderio.Modules.AiAssistant.Models;

/// <summary>
/// A project's indexing state as read from Flo's local file index. A blank ReadError means the
/// read succeeded.
/// </summary>
public class FloIndexStateResult
{
    public string? ReadError { get; set; }
    public bool Success => string.IsNullOrWhiteSpace(ReadError);
    public bool IndexingEnabled { get; set; } = true;

    /// <summary>When the last complete inventory finished, in UTC; null when none is recorded.</summary>
    public DateTime? LastSuccessfulRun { get; set; }

    /// <summary>Why the latest attempt failed; blank when it did not.</summary>
    public string? LastAttemptError { get; set; }
}
