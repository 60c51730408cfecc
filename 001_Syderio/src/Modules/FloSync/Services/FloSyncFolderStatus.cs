using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One computer's line in the "who gets this folder" list, as a pure value: the checkbox state, a note
/// that greys the row, the words in the second column, and the hover tip.
/// </summary>
public sealed record FolderComputerStatus(bool Ticked, bool Holding, string Text, string Tip);

/// <summary>
/// The rules that turn "what is the company folder list, what does this computer have, and is it
/// getting its turn" into one list row. Pure, so every list that shows these rows runs the same code.
/// </summary>
public static class FolderComputerStatusRules
{
    /// <summary>
    /// The app version from which a computer that still has a folder lets go of it cleanly. Older
    /// ones read "Still has it, letting go after its update". Compared by number, because versions
    /// belong in numbers: "4.0.9" is older than "4.0.34" even though plain text order says otherwise.
    /// </summary>
    public const string LetsGoCleanlyFrom = "4.0.34";

    /// <summary>
    /// Builds one row. A null tick falls back to list membership, so an unset checkbox follows the
    /// device list. Pause is only looked at for a computer that gets the folder.
    /// </summary>
    public static FolderComputerStatus For(bool? ticked, bool inDeviceList, bool online,
        AccessHolds.HoldRemoving removing, string? waitReason, string? appVersion, string? appKind,
        DateTime? pausedUntilUtc = null, DateTime? nowUtc = null)
    {
        // Example: ticked null and in the device list gives getsIt true; ticked false overrides
        // membership and gives false.
        bool getsIt = ticked ?? inDeviceList;
        // Holding means unticked yet still connected to the folder in some way: listed,
        // mid-removal or with a stated wait reason. It is the grey state.
        bool holding = !getsIt && (inDeviceList || removing != null || waitReason != null);

        // So far along it says which one. Words, not a tick that changed its mind: while it finishes
        // the remaining files it is still a live copy.
        if (removing != null) return new FolderComputerStatus(getsIt, holding, removing.ShortText(), removing.Text());

        // Asking it to let go, and it has not acted yet.
        if (holding)
        {
            // The reason a copy is still kept, in its own words.
            if (!string.IsNullOrWhiteSpace(waitReason))
                return new FolderComputerStatus(false, true, "Still has it, letting go", "Still has it: " + waitReason.Trim().TrimEnd('.'));
            // A missing or unparsable version skips the update hint and falls through to the
            // generic holding line.
            string? version = FloSyncAppVersion.Normalize(appVersion);
            // The update hint is not shown for the "server" kind, compared case-insensitively.
            if (version != null && !string.Equals(appKind, "server", StringComparison.OrdinalIgnoreCase))
            {
                // A null comparison (not comparable) is not below zero, so it also falls through
                // to the generic line.
                int? comparison = FloSyncAppVersion.Compare(version, LetsGoCleanlyFrom);
                if (comparison is < 0)
                    return new FolderComputerStatus(false, true, $"Still has it, letting go after its update ({version})",
                        $"Still has it. It lets go of the folder once it runs Syderio {LetsGoCleanlyFrom} or later (it runs {version}).");
            }
            // Reached when there is no wait reason, no known version, a server, or a version at or
            // past LetsGoCleanlyFrom.
            return new FolderComputerStatus(false, true, "Still has it, letting go", "Still has it. It lets go of the folder at its next check.");
        }
        if (!getsIt) return new FolderComputerStatus(false, false, "Does not get it", "This computer does not get this folder");

        // Pause, not online state, decides what this computer is waiting on: a paused one is not
        // running, so online-or-offline is the wrong line for it. The line is the whole sentence,
        // because the second column is short.
        if (pausedUntilUtc is { } until)
            return new FolderComputerStatus(true, false,
                FloSyncPauseText.BoxLine(until, nowUtc),
                "Gets this folder. " + FloSyncPauseText.Tooltip(until, nowUtc));
        // Online state only matters for a ticked, unpaused computer.
        return new FolderComputerStatus(true, false, online ? "Online" : "Offline",
            online ? "Gets this folder, online" : "Gets this folder, offline");
    }
}
