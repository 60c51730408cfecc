namespace Syderio.Modules.FloSync.Services;

using System;
using System.Linq;

// How a computer shows where each folder's files come from, on its own status line and in the
// web dashboard. Pure text from job state, so a test can pin what each PC says.
public static class FolderSourceText
{
    public const string FromServer = "From the server";
    public const string FromServerOffline = "From the server (offline right now)";
    public const string KeptHere = "Kept in full on this computer";

    // Waiting for a cloud connection to the named provider.
    public static string Waiting(CloudProvider p) => "Waiting for a cloud connection (" + CloudProviderInfo.DisplayName(p) + ")";

    public static string Line(FolderSource s, Func<string, string>? nameOf = null)
    {
        switch (s.Kind)
        {
            case FolderSourceKind.ThisComputer:
                return KeptHere;
            case FolderSourceKind.Syncthing:
                if (s.FromServer)
                    return s.FromOnline ? FromServer : FromServerOffline;
                string? name = null;
                if (s.FromDeviceId != null)
                {
                    // A failing name lookup falls back to "another computer" instead of breaking
                    // the status line.
                    try { name = nameOf?.Invoke(s.FromDeviceId); } catch { name = null; }
                }
                return "From " + (string.IsNullOrWhiteSpace(name) ? "another computer" : name) + (s.FromOnline ? "" : " (offline right now)");
            case FolderSourceKind.Cloud:
                if (!s.Provider.HasValue)
                    return "From a storage";
                return s.Ready ? "From " + CloudProviderInfo.DisplayName(s.Provider.Value) : Waiting(s.Provider.Value);
            default:
                // Kinds with no source show their reason with a capital first letter, or the
                // no-source text when no reason is set.
                return Capital(s.Reason ?? CloudFetchDecider.NoSourceReason);
        }
    }

    static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    static string Lower(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    // The whole row for the status line and the web dashboard, given what is happening to that
    // folder: whether the cloud link is installed, whether its job is active or another copy covers
    // it, whether it is running, and what it last did. Nothing here changes what any job does.
    public static FolderSourceView View(
        FolderSource s, bool installed, bool active, bool covered, bool running, string stateText,
        DateTime? lastOkUtc, Func<string, string>? nameOf = null)
    {
        var text = Line(s, nameOf);
        // Set for a folder without a source, unless the reason is that this computer does not get it.
        var notTicked = s.Kind == FolderSourceKind.None && !string.Equals(s.Reason, "This computer does not get this folder", StringComparison.Ordinal);
        var v = new FolderSourceView(s.FolderId, s.Kind, text, notTicked, s.Provider, lastOkUtc, running, s.Reason);
        // Detailed job text applies only to a ready cloud fetch that runs here. Every other case
        // keeps the plain line.
        if (s.Kind != FolderSourceKind.Cloud || s.Provider is null || !s.RunsHere || !s.Ready)
            return v;

        var from = "From " + CloudProviderInfo.DisplayName(s.Provider.Value);
        // Checks run in priority order: missing link, covered, inactive, running, never synced,
        // ok, waiting, failed. Only the first match shows.
        if (!installed)
            return v with { Text = "Cannot fetch from " + CloudProviderInfo.DisplayName(s.Provider.Value) + ": the cloud link is not installed on this PC", Problem = true };
        if (covered)
            return v with { Text = from };
        if (!active)
            return v with { Text = from + ", starting soon" };
        if (running)
            return v with { Text = from + ", syncing now" };
        if (string.IsNullOrEmpty(stateText))
            return v with { Text = from + ", first sync waiting" };
        if (stateText == "ok")
            return v with { Text = lastOkUtc.HasValue ? from + ", last sync " + FloSyncText.When(lastOkUtc.Value) : from };

        var reason = CloudRefusals.ReasonOf(stateText);
        // A refusal that only means waiting is not marked as a problem, and its text is lowered to
        // follow the comma.
        if (CloudRefusals.IsWaiting(stateText))
            return v with { Text = from + ", " + Lower(CloudRefusals.WaitingText(reason)), Reason = reason };
        return v with { Text = from + ". Problem: " + (reason.Length > 0 ? reason : "the last sync failed"), Problem = true, Reason = reason };
    }
}
