using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How the copy is being shared, written from what the other PCs say: the runner (only one PC uploads),
/// falling back to this PC when it has not been allocated yet (a new folder, or a fresh start).
/// </summary>
public static class CloudCopyText
{
    /// <summary>
    /// The whole copy's state, then the allocation's wording when a runner has been handed the copy.
    /// <paramref name="members"/> is everyone on this copy.
    /// </summary>
    public static CloudCopySnapshot Build(
        CloudProvider p, bool installed, bool hasToken, CloudMember? own, IReadOnlyList<CloudMember> members,
        string machine, bool syncing, bool connecting, DateTime nowUtc,
        CloudAllocationView? alloc = null, CloudRunProgress? localProgress = null,
        CloudRunFolder? localFolder = null)
    {
        // Not installed is final: no runner, progress, allocation or folder results are laid over
        // it.
        var snap = BuildCore(p, installed, hasToken, own, members, machine, syncing, connecting, nowUtc);
        if (!installed)
            return snap;

        // The runner is picked from every member, so it can be named even when no run is live.
        var runner = CloudBridgeElection.PickRunner(members, nowUtc);
        // A run counts if this PC syncs or any non-legacy member reports one as running now.
        var running = syncing || members.Any(m => !m.IsLegacy && m.IsRunning(nowUtc));

        // This PC's own progress while it syncs, else the newest live progress of another PC.
        var progress = syncing ? localProgress : members.Where(m => !m.IsLegacy)
            .Select(m => m.LiveProgress(nowUtc,
                syncing ? null : CloudRunProgress.RemoteRunFreshFor)).Where(x => x != null)
            .OrderByDescending(x => x!.AtUtc).FirstOrDefault();
        // Remote progress counts only within RemoteRunFreshFor; this PC's own progress has no age
        // limit.
        var phase = CloudRunText.Phase(
            running, progress, nowUtc,
            syncing ? null : CloudRunProgress.RemoteRunFreshFor);
        // The transfer figures below are filled only in the transferring phase, which also keeps
        // the progress! dereferences from meeting a null progress.
        var transferring = phase == CloudRunPhase.Transferring;
        snap = snap with
        {
            RunnerMachine = runner?.Machine,
            RunnerDeviceId = runner?.DeviceId,
            RunInProgress = running,
            Transferring = transferring,
            TransferringFiles = transferring ? progress!.TransferringFiles : 0,
            TransferringNames = transferring ? progress!.Names : null,
            BytesPerSec = transferring ? progress!.BytesPerSec : 0,
            BytesDone = transferring ? progress!.BytesDone : 0,
            BytesTotal = transferring ? progress!.BytesTotal : 0,
            FilesDone = transferring ? progress!.FilesDone : 0,
            FilesTotal = transferring ? progress!.FilesTotal : 0,
            CurrentFolder = !running ? null
                : syncing ? localFolder
                : members.Where(m => !m.IsLegacy && m.IsRunning(nowUtc)
                    && m.CurrentFolder != null)
                    .OrderByDescending(m => m.UpdatedUtc)
                    .Select(m => m.CurrentFolder)
                    .FirstOrDefault(),
        };
        // While syncing (not while signing in), the headline says how far along the run is.
        if (snap.State == CloudCopyState.Syncing && !snap.Connecting)
            snap = snap with { Text = CloudRunText.Text(phase, progress, snap.CurrentFolder) };

        // While signing in the allocation is ignored, so the sign-in wording is never replaced.
        var result = alloc == null || snap.Connecting
            ? snap
            : ApplyAllocation(snap, alloc, members, syncing, nowUtc, localProgress, localFolder);

        // The per-folder results come from the runner when allocated, else from the fresh PC that ran last.
        var source = alloc != null
            ? members.Where(m => !m.IsLegacy && string.Equals(m.DeviceId, alloc.Allocation.RunnerDeviceId,
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.UpdatedUtc).FirstOrDefault()
            : members.Where(m => !m.IsLegacy && m.Folders != null && m.IsFresh(nowUtc))
                .OrderByDescending(m => m.LastRunUtc ?? DateTime.MinValue).FirstOrDefault();
        // Folder results are kept only when the chosen member has them; otherwise the snapshot
        // keeps whatever Folders it already had.
        if (source?.Folders != null)
            return result with { Folders = source.Folders };
        return result;
    }

    /// <summary>What one folder says in its own status line. The bool is "report it as an error".</summary>
    public static (string Line, bool Error) FolderStatusLine(CloudCopySnapshot c, string folderId)
    {
        // The copy-wide line is the fallback whenever this folder has no status of its own.
        var line = StatusLine(c);
        var one = c.Folders?.FirstOrDefault(f => f.FolderId == folderId);
        // A folder line of its own is shown only when the copy is linked or allocated and in a
        // shared, syncing or connected state; otherwise the copy's line goes out, as an error only
        // if the copy is in error.
        if (one == null || !(c.Connected || c.Allocated)
            || c.State is not (CloudCopyState.Shared or CloudCopyState.Syncing
                or CloudCopyState.ConnectedHere))
            return (line, c.State == CloudCopyState.Error);
        // An empty reason still reads as a sentence instead of a bare "Problem: ".
        if (one.IsError)
            return ("Problem: " + (one.Reason.Length > 0 ? one.Reason : "the last sync failed"), true);
        // A folder held back by its own unfinished sync gets a fixed wording rather than the
        // refusal text.
        if (one.IsWaiting)
            return one.IsStillSyncing
                ? ("Waits for this folder to finish syncing", false)
                : (CloudRefusals.WaitingText(one.Reason), false);
        // In Shared the copy line already gives the last sync, so only these two states word it
        // per folder.
        if (c.State is CloudCopyState.Syncing or CloudCopyState.ConnectedHere)
            return (one.LastRunUtc == null
                ? "Up to date"
                : "Up to date, last sync " + When(one.LastRunUtc.Value), false);
        return (line, false);
    }

    /// <summary>
    /// What the copy says once a runner has been allocated: the runner's progress, its handover, its
    /// last problem or wait, or when it last synced. Legacy members are not taken as the runner.
    /// </summary>
    static CloudCopySnapshot ApplyAllocation(
        CloudCopySnapshot snap, CloudAllocationView v, IReadOnlyList<CloudMember> members,
        bool syncing, DateTime nowUtc, CloudRunProgress? localProgress, CloudRunFolder? localFolder = null)
    {
        var a = v.Allocation;
        // The view's runner name wins; a blank one falls back to the name stored in the
        // allocation.
        var name = string.IsNullOrWhiteSpace(v.RunnerName) ? a.RunnerName : v.RunnerName;
        var def = members
            .Where(m => !m.IsLegacy && string.Equals(m.DeviceId, a.RunnerDeviceId,
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(m => m.UpdatedUtc).FirstOrDefault();
        // Only a run ended with exactly "ok" counts as a last sync; errors and waits leave it
        // null.
        DateTime? lastSync = def is { LastResult: "ok", LastRunUtc: { } t } ? t : null;
        bool running = syncing || (def?.IsRunning(nowUtc) ?? false);
        // Speed and files done exist only while that PC's run has a live progress file.
        var progress = syncing ? localProgress
            : def?.LiveProgress(nowUtc,
                syncing ? null : CloudRunProgress.RemoteRunFreshFor);
        var phase = CloudRunText.Phase(
            running, progress, nowUtc,
            syncing ? null : CloudRunProgress.RemoteRunFreshFor);
        var transferring = phase == CloudRunPhase.Transferring;
        // No status age while this PC runs the sync itself.
        int? age = syncing ? null : CloudRunnerPolicy.StatusAgeMinutes(def, nowUtc);
        var view = snap with
        {
            Allocation = v,
            Action = CloudAction.None,
            LastSyncUtc = lastSync,
            RunnerMachine = name,
            RunnerDeviceId = a.RunnerDeviceId.ToUpperInvariant(),
            RunInProgress = running,
            Message = null,
            StatusAgeMinutes = age,
            CurrentFolder = !running ? null
                : syncing ? localFolder : def?.CurrentFolder,
            Transferring = transferring,
            TransferringFiles = transferring ? progress!.TransferringFiles : 0,
            BytesPerSec = transferring ? progress!.BytesPerSec : 0,
            TransferringNames = transferring ? progress!.Names : null,
            BytesDone = transferring ? progress!.BytesDone : 0,
            BytesTotal = transferring ? progress!.BytesTotal : 0,
            FilesDone = transferring ? progress!.FilesDone : 0,
            FilesTotal = transferring ? progress!.FilesTotal : 0,
        };
        // The order below sets priority: failed handover, pending handover, running, status age,
        // stale runner, error, wait, synced, never synced.
        if (v.HandoverFailed)
        {
            var msg = CloudRunnerPolicy.FailedText(name, v.RunnerStatus?.Reason);
            return view with { State = CloudCopyState.Error, Text = msg, Message = msg };
        }
        if (v.HandoverPending)
            return view with { State = CloudCopyState.ConnectedHere,
                Text = CloudRunnerPolicy.PendingText(name) };
        if (running)
            return view with
            {
                State = CloudCopyState.Syncing,
                Text = age is { } n ? CloudRunnerPolicy.StatusAgeText(name, n)
                    : CloudRunText.Text(
                    phase, progress, view.CurrentFolder)
            };

        // Nothing is running.
        if (age is { } a2)
            return view with { State = CloudCopyState.Waiting,
                Text = CloudRunnerPolicy.StatusAgeText(name, a2) };
        // The stale text starts with "Problem: "; the message keeps only what follows that prefix.
        var stale = CloudRunnerPolicy.StaleProblem(a, name, def, nowUtc);
        if (stale != null)
            return view with { State = CloudCopyState.Error, Text = stale,
                Message = stale["Problem: ".Length..] };
        // An error is shown only if it is newer than the last good sync; an older error was
        // already overcome.
        if (def != null && def.LastRunUtc != null && def.LastResult.StartsWith("error", StringComparison.OrdinalIgnoreCase)
            && (lastSync == null || def.LastRunUtc > lastSync))
        {
            // Drops the "error" prefix and any following spaces or colons, e.g. "error: disk full"
            // gives "disk full".
            var reason = def.LastResult[5..].TrimStart(' ', ':');
            return view with { State = CloudCopyState.Error,
                Text = $"Problem on {name}: {reason}", Message = reason };
        }
        // Same rule as errors: a wait older than the last good sync is not shown.
        if (def != null && def.LastRunUtc != null && CloudRefusals.IsWaiting(def.LastResult)
            && (lastSync == null || def.LastRunUtc > lastSync))
        {
            var reason = CloudRefusals.ReasonOf(def.LastResult);
            return view with { State = CloudCopyState.Waiting,
                Text = CloudRefusals.WaitingText(reason), Message = reason };
        }
        var upAt = lastSync;
        if (upAt != null)
            return view with { State = CloudCopyState.Shared,
                Text = CloudRunnerPolicy.SyncedByText(name, upAt) };
        // An allocated runner that never synced ok reads as waiting, not as an error.
        return view with { State = CloudCopyState.Waiting, Text = CloudRunnerPolicy.SyncedByText(name, null) };
    }

    /// <summary>
    /// The state and the wording, from what the PCs (and this one) say. <paramref name="syncing"/>
    /// means this PC did an upload that has not finished yet.
    /// </summary>
    static CloudCopySnapshot BuildCore(
        CloudProvider p, bool installed, bool hasToken, CloudMember? own, IReadOnlyList<CloudMember> members,
        string machine, bool syncing, bool connecting, DateTime nowUtc)
    {
        var label = CloudProviderInfo.DisplayName(p);
        if (!installed)
            return new CloudCopySnapshot(p, CloudCopyState.NotInstalled, false, 0, null, null, false,
                "Cloud link not installed on this PC", CloudAction.None, null, null, false, null,
                Folders: null);
        if (connecting)
            return new CloudCopySnapshot(
                p, CloudCopyState.NotConnected, false, 0, null, null, true,
                CloudProviderInfo.IsNetworkStorage(p)
                    ? $"Connecting to the {label.ToLowerInvariant()}..."
                    : $"A browser window opened. Sign in to {label} there.",
                CloudAction.Connect, null, null, false, null, Folders: null);

        // Only members with fresh reports count as connected or may supply a message.
        var fresh = members.Where(m => m.IsFresh(nowUtc)).ToList();
        if (!hasToken)
        {
            // Without a token here, the count holds only the other fresh PCs, e.g. 2 gives "2
            // other PCs are connected".
            int n = fresh.Count;
            var other = n == 0
                ? "Not connected"
                : $"Not connected on this PC, {n} other PC{(n == 1 ? " is" : "s are")} connected";
            return new CloudCopySnapshot(p, CloudCopyState.NotConnected, false, n, null, null, false,
                other, CloudAction.Connect, null, null, false, null, Folders: null);
        }

        // This PC is added to the count unless its own report is already among the fresh ones, so
        // it is never counted twice.
        var ownAmongFresh = own != null && fresh.Any(m => m.IsSame(own.Machine, own.User));
        int connected = fresh.Count + (ownAmongFresh ? 0 : 1);
        var lastSync = fresh.Where(m => m.LastResult == "ok" && m.LastRunUtc != null)
            .Select(m => m.LastRunUtc).OrderByDescending(t => t)
            .FirstOrDefault();

        // What THIS PC is doing right now wins over any message left behind by a PC that stopped.
        if (syncing)
            return new CloudCopySnapshot(p, CloudCopyState.Syncing, true, connected, lastSync, null,
                false, "Syncing...", CloudAction.Disconnect, null, null, false, null, Folders: null);

        // Only the member with the most recent run supplies the message; older errors behind a
        // newer result are not shown.
        var messages = fresh.Where(m => m.LastRunUtc != null)
            .OrderByDescending(m => m.LastRunUtc).FirstOrDefault();
        if (messages != null && messages.LastResult.StartsWith("error", StringComparison.OrdinalIgnoreCase))
        {
            var reason = messages.LastResult[5..].TrimStart(' ', ':');
            // "Problem: " without a PC name needs both the machine name and the machine-and-user
            // match, so another user on the same machine is still named.
            bool problemIsOurs = string.Equals(messages.Machine, machine, StringComparison.OrdinalIgnoreCase)
                && own != null && messages.IsSame(own.Machine, own.User);
            var preface = problemIsOurs ? "Problem: " : "Problem on " + messages.Machine + ": ";
            return new CloudCopySnapshot(p, CloudCopyState.Error, true, connected, lastSync, reason,
                false, preface + reason, CloudAction.Disconnect, null, null, false, null, Folders: null);
        }
        if (messages != null && CloudRefusals.IsWaiting(messages.LastResult))
        {
            // What the PCs holding the copy said, most recent message only (the same presentation
            // rule as a problem).
            var reason = CloudRefusals.ReasonOf(messages.LastResult);
            return new CloudCopySnapshot(p, CloudCopyState.Waiting, true, connected, lastSync, reason,
                false, CloudRefusals.WaitingText(reason), CloudAction.Disconnect, null, null, false, null, Folders: null);
        }
        // With no fresh "ok" run, the copy is connected but reads as awaiting its first sync.
        if (lastSync is { } t)
        {
            return new CloudCopySnapshot(p, CloudCopyState.Shared, true, connected, lastSync, null,
                false, $"Shared with {connected} PC{(connected == 1 ? "" : "s")}, last sync " + When(t),
                CloudAction.Disconnect, null, null, false, null, Folders: null);
        }
        return new CloudCopySnapshot(p, CloudCopyState.ConnectedHere, true, connected, null, null,
            false, "Connected on this PC, first sync waiting", CloudAction.Disconnect, null, null, false,
            null, Folders: null);
    }

    /// <summary>
    /// Order matters: not installed, then signing in, then allocation wording, each before the link
    /// state is looked at.
    /// </summary>
    public static string StatusLine(CloudCopySnapshot c)
    {
        if (c.State == CloudCopyState.NotInstalled) return c.Text;
        if (c.Connecting) return "Waiting for sign-in...";
        if (c.Allocated)
            return c.Text; // the allocation's own wording (uploading by..., waiting for..., problem on...).
        if (!c.Connected) return "Not linked";
        return c.State switch
        {
            CloudCopyState.Syncing => c.Text,
            CloudCopyState.Error => c.Text,
            CloudCopyState.Waiting => c.Text,
            CloudCopyState.Shared => c.LastSyncUtc == null
                ? "Up to date"
                : "Up to date, last sync " + When(c.LastSyncUtc.Value),
            _ => "Linked, first sync waiting",
        };
    }

    /// <summary>A UTC time as local day, month and time of day.</summary>
    static string When(DateTime utc)
        => utc.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
}
