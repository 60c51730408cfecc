using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Services;

/// <summary>
/// Per-block decision record dedupe: a block is recorded on first observation or when the
/// signature of its outcome changes.
/// </summary>
internal sealed class DecisionRecordDedupe
{
    private readonly Dictionary<string, string> _last = new(StringComparer.Ordinal);

    internal bool ShouldRecord(string blockKey, string signature)
    {
        // The lock makes the check and the store one step, so two callers on the same block cannot
        // both record the same signature.
        lock (_last)
        {
            if (_last.TryGetValue(blockKey, out var prev) && prev == signature) return false;
            _last[blockKey] = signature;
            return true;
        }
    }

    /// <summary>
    /// The unit separator joins the fields so that, for example, "ab"+"c" and "a"+"bc" produce
    /// different signatures; null fields count as empty.
    /// </summary>
    internal static string Signature(AiBlockOutcome outcome)
        => string.Join("\x1F",
            outcome.Kind,
            outcome.ProjectName ?? "",
            outcome.ColourReason ?? "",
            outcome.Reason ?? "",
            outcome.Description ?? "",
            outcome.ConfirmNote ?? "");
}
