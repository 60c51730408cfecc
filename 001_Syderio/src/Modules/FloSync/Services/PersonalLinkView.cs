using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The last sync for one link, written by <see cref="PersonalTransfer"/> after each pass.</summary>
public sealed record PersonalRunState(DateTime? LastRunUtc, string Result, long Files)
{
    /// <summary>
    /// Only the exact lowercase "ok" counts, while IsError ignores case.
    /// </summary>
    public bool IsOk => Result == "ok";

    /// <summary>"error", or "error: &lt;reason&gt;".</summary>
    public bool IsError => Result.StartsWith("error", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// No error, but not trying either, which is what a cloud that is signed out looks
    /// like. The readout shows its reason in grey, not in blue "Syncing", because nothing
    /// is syncing.
    /// </summary>
    public bool IsWaiting => CloudRefusals.IsWaiting(Result);
}

/// <summary>The sentences the My folders page shows, kept apart from the WPF code.</summary>
public static class PersonalText
{
    /// <summary>
    /// The reason the personal-folder probe reports when the folder cannot be read: not just
    /// missing but unreadable or beyond the path limit too. Shared with
    /// <see cref="ClientFolderPage"/> so that page phrases the same condition the same way.
    /// </summary>
    public const string FolderMissingText = "the folder is not there (is its drive connected?)";

    public static (string Text, bool Problem) StatusLine(PersonalRunState? state, bool running,
        CloudRunProgress progress, DateTime nowUtc)
    {
        // A running sync overrides whatever the last result said.
        if (running) return (CloudRunText.Text(CloudRunText.Phase(true, progress, nowUtc), progress), false);
        // No recorded run yet reads as waiting, never as a problem.
        if (state is null || state.LastRunUtc is null) return ("Waiting for the first sync", false);
        // Errors are checked before waiting, so a result that is both reports as a problem.
        if (state.IsError) return ("Problem: " + CloudRefusals.ReasonOf(state.Result), true);
        if (state.IsWaiting)
        {
            var reason = CloudRefusals.ReasonOf(state.Result);
            // A missing folder gets its own short wording instead of the general waiting sentence.
            return (reason.StartsWith(FolderMissingText, StringComparison.Ordinal)
                ? "Waiting (folder not found)" : CloudRefusals.WaitingText(reason), false);
        }
        return ("Up to date, last sync " + FloSyncText.When(state.LastRunUtc.Value), false);
    }

    /// <summary>"C:\Scans  →  FloSync/Scans in Google Drive".</summary>
    public static string Describe(PersonalLinkView v)
        => v.LocalPath + "  →  " + v.CloudPath + " in " + v.ProviderName;
}

/// <summary>One written line for a folder link, good or bad, for the readout underneath.</summary>
public sealed record PersonalResult(bool Ok, string Message);
