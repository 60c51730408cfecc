namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Works out what the ring page shows, from a <see cref="FloSyncSnapshot"/>.
///
/// Kept apart from the page, and apart from any drawn bits, so it can be
/// checked on its own.
/// </summary>
public static class FloSyncRingModel
{
    /// <summary>
    /// A device whose user label matches this text, in any case, is treated as the server; this
    /// computer never is.
    /// </summary>
    public const string ServerLabel = "Server";

    // "hold", when given, keeps chords lit for a while after their transfer goes quiet.
    // "isOwner" decides whether a cloud that is not connected offers a Connect button.
    // "health" is what each computer said about itself, by device id. Left out,
    // it is worked out here from <paramref name="nowUtc"/>.
    // "labels", when given, keeps line labels steady between refreshes.
    public static RingModel Build(FloSyncSnapshot s, DateTime nowUtc, RingChordHold? hold = null, bool isOwner = true,
        IReadOnlyDictionary<string, ComputerHealth>? health = null, RingLabelHold? labels = null)
    {
        // Health passed in by the caller is used as is, so the caller decides which moment it
        // reflects.
        health ??= ComputerHealthRules.Evaluate(s, nowUtc);

        // A device is listed only if it has an id and is this computer, is connected,
        // or is still held in the registry.
        var devices = s.Devices
            .Where(d => d.DeviceId.Length > 0 && (d.IsThisPc || d.Connected || d.InRegistry))
            .ToList();
        // Only connected links count towards speeds, spokes, arcs and chords; an inactive but
        // connected link still adds to a box's download and upload.
        var links = s.Links.Where(l => l.Connected).ToList();

        // The folder id and name of every folder this computer shares, used to
        // tell which folder a busy file belongs to.
        var folderNames = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var f in s.Folders)
        {
            // TryAdd keeps the first name for a folder id that appears twice, rather than
            // throwing.
            folderNames.TryAdd(f.Id, f.Name);
        }

        // Null, not an empty set, when this computer shares no folders, so the busy-file helpers
        // can tell "no folders" apart.
        ISet<string>? ownFolders = folderNames.Count > 0
            ? new HashSet<string>(folderNames.Keys, StringComparer.Ordinal) : null;
        // Names are compared ignoring case, while ids are compared exactly.
        ISet<string>? ownFolderNames = folderNames.Count > 0
            ? new HashSet<string>(folderNames.Values, StringComparer.OrdinalIgnoreCase) : null;

        string? FolderName(string folderId)
            => folderNames.TryGetValue(folderId, out var name) ? name : null;

        var all = devices.Select(Box).ToList();
        var server = all.FirstOrDefault(p => p.IsServer);

        // The box label of a computer, or the start of its id when it has no box.
        string PcName(string id)
            => all.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))?.Label
               ?? id.Substring(0, Math.Min(7, id.Length));

        // Download for a computer is what flows towards it: AtoB when it is end B, BtoA when it is
        // end A. With A→B at 100 and B→A at 30, B downloads 100 and A downloads 30.
        double DownOf(string id) =>
            links.Sum(l => string.Equals(l.B, id, StringComparison.OrdinalIgnoreCase) ? l.AtoB
                           : string.Equals(l.A, id, StringComparison.OrdinalIgnoreCase) ? l.BtoA : 0);

        // Upload mirrors DownOf: AtoB when the computer is end A, BtoA when it is end B.
        double UpOf(string id) =>
            links.Sum(l => string.Equals(l.A, id, StringComparison.OrdinalIgnoreCase) ? l.AtoB
                           : string.Equals(l.B, id, StringComparison.OrdinalIgnoreCase) ? l.BtoA : 0);

        RingPc Box(FloSyncDeviceView d)
        {
            // Removed goes first: a removed PC is drawn as a removed box and nothing else.
            var removed = d.IsThisPc ? null : RemovedPcs.Find(s.RemovedPcs, d.DeviceId);
            // A removed computer is never online, even if it is still linked.
            var online = IsLinked(d) && removed == null;
            var machine = string.IsNullOrWhiteSpace(d.Machine) ? d.Name : d.Machine;
            var server = !d.IsThisPc && string.Equals(d.UserLabel, ServerLabel, StringComparison.OrdinalIgnoreCase);

            // The name chosen from the page is shown, and the machine name alongside it.
            var label = d.CustomName ?? machine;

            // Order matters: removed beats this PC, which beats offline; a custom name shows the
            // machine name as the state instead of the user label.
            var state = removed != null ? "Removed"
                      : d.IsThisPc ? "This PC"
                      : !online    ? "Offline"
                      : d.CustomName != null ? machine
                      : d.UserLabel.Length > 0 ? d.UserLabel : "Online";

            // Box ids are upper case so they match the upper-cased link ends used for ring
            // positions and line keys.
            var id = d.DeviceId.ToUpperInvariant();

            var lines = new List<string>
            {
                d.CustomName != null
                    ? d.CustomName + " (" + machine + ")"
                    : label + (d.UserLabel.Length > 0 && !d.IsThisPc ? " (" + d.UserLabel + ")" : ""),
            };

            if (removed != null)
            {
                lines.Add("Removed from the network on " + FloSyncText.When(removed.RemovedUtc)
                    + (removed.By.Length > 0 ? " by " + removed.By : ""));
                // A removed box returns early with no speeds, health or pause, so it never lights
                // up or shows problems.
                return new RingPc(
                    d.DeviceId.ToUpperInvariant(), label, state, false, false, false,
                    string.Join("\n", lines), IssueCount: 0, IssueTip: null, Removed: true);
            }

            lines.Add(online
                ? d.IsThisPc ? "Online, this PC" : "Online"
                : "Offline");

            if (!online)
            {
                lines.Add(d.LastSeenUtc == null ? "Last seen: not known" : "Last seen: " + FloSyncText.When(d.LastSeenUtc.Value));
            }

            if (online)
            {
                // Uses the upper-cased id; the comparisons in DownOf and UpOf ignore case, so this
                // matches the raw link ends.
                lines.Add("Download " + FloSyncText.Speed(DownOf(id)) + "   Upload " + FloSyncText.Speed(UpOf(id)));
            }

            if (d.IsThisPc && FloSyncTransferAmounts.ThisPcDownload(s.Folders) is { } shares)
            {
                lines.Add(shares);
            }

            // How many of the on-demand files are on this computer. Only this PC's count,
            // because the files are on this computer alone.
            if (d.IsThisPc && s.OnDemand is { Active: true } onDemand)
            {
                lines.Add("Files on this PC: " + onDemand.FilesOnPc + " of " + onDemand.FilesTotal);
            }

            // What this PC is busy with right now.
            if (online)
            {
                lines.AddRange(FloSyncBusyFiles.PcLines(
                    id, s.Getting, links, FolderName, ownFolders, d.IsThisPc));
            }

            // What this PC said about itself.
            var report = ComputerHealthRules.Of(health, d.DeviceId);
            string? healthSummary = null;
            if (report is not null)
            {
                lines.Add(report.VersionLine);
                lines.AddRange(report.Activity);
                if (report.HasIssues)
                {
                    healthSummary = string.Join("\n", report.IssueLines);
                    lines.Add(report.Issues.Count == 1 ? "Problem:" : report.Issues.Count + " problems:");
                    lines.AddRange(report.IssueLines);
                }
            }

            // The first thing it said about itself, set under its name.
            if (report is { Activity: { Count: > 0 } a })
            {
                // The first activity line replaces the state chosen above, but a pause set below
                // still takes precedence.
                state = a[0];
            }

            // The server is never shown as paused.
            DateTime? pausedUntil = server ? null : FloSyncPausedPcs.UntilOf(d, nowUtc);
            if (pausedUntil is { } until)
            {
                state = FloSyncPauseText.BoxLine(until, nowUtc);
                // Inserted at index 1, right after the name line, so the pause comes before the
                // online or offline line.
                lines.Insert(1, FloSyncPauseText.Tooltip(until, nowUtc));
            }

            return new RingPc(
                id,
                label,
                state,
                d.IsThisPc,
                server,
                online,
                string.Join("\n", lines),
                IssueCount: report?.Issues.Count ?? 0,
                IssueTip: healthSummary,
                Removed: false,
                PausedUntilUtc: pausedUntil);
        }

        // The server is kept off both lists. Sorting by label, then by id, gives the ring a stable
        // order when labels tie.
        var online = all.Where(p => p != server && p.Online)
            .OrderBy(p => p.Label, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();

        var offline = all.Where(p => p != server && !p.Online)
            .OrderBy(p => p.Label, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();

        var serverId = server?.Id;

        // The computers on the ring, in order, and where each one sits.
        var ringIds = online.Select(p => p.Id).ToList();
        var ring = (IReadOnlyList<string>)ringIds;
        var ringIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var k = 0; k < ringIds.Count; k++)
        {
            // Only online, non-server computers get a ring position; lines to anyone else cannot
            // be placed as arcs or chords.
            ringIndex[ringIds[k]] = k;
        }

        var serverUp = server?.Online == true;

        var lit = new List<RingLit>();
        var chords = new List<RingLit>();

        // Taken from the raw device list, so this PC is found even if it was filtered out of the
        // boxes.
        string? thisPc = s.Devices.FirstOrDefault(d => d.IsThisPc)?.DeviceId;

        foreach (var l in links)
        {
            if (!l.Active)
            {
                continue;
            }

            // Upper-cased to match ring ids and to give keys that do not change with the case a
            // link reports.
            var a = l.A.ToUpperInvariant();
            var b = l.B.ToUpperInvariant();

            // The arrow follows the busier direction; the whole is shown in
            // the label, so the other way is not hidden by it.
            var fromId = l.AtoB >= l.BtoA ? a : b;
            var toId = l.AtoB >= l.BtoA ? b : a;
            // The weight is the busier direction only. With AtoB at 50 and BtoA at 80, the arrow
            // runs from B to A at 80.
            var bps = Math.Max(l.AtoB, l.BtoA);

            // Pair and other put the two ends in ordinal order, so a link gets the same key
            // whichever way it is reported.
            var pair = string.CompareOrdinal(a, b) <= 0 ? a : b;
            var other = pair == a ? b : a;

            var label = LabelOf(l, thisPc);
            var tip = FloSyncBusyFiles.LineTip(l, s.Getting, PcName, FolderName, ownFolders);

            // Spokes are drawn only while the server is online; otherwise a server link falls
            // through to arc or chord handling and is dropped, because the server has no ring
            // position.
            bool serverEnd = serverUp && string.Equals(a, serverId, StringComparison.OrdinalIgnoreCase);
            bool serverStart = serverUp && string.Equals(b, serverId, StringComparison.OrdinalIgnoreCase);

            if (serverEnd || serverStart)
            {
                // A line to the server is a spoke from the other end's box.
                var spoke = serverEnd ? b : a;
                // A spoke whose other end is not on the ring, such as an offline computer, is
                // dropped.
                if (ringIndex.ContainsKey(spoke))
                {
                    lit.Add(new RingLit("spoke|" + spoke, RingLitKind.Spoke, fromId, toId, bps, null, label, false, tip));
                }
                continue;
            }

            // A line between two computers on the ring: an arc between neighbours,
            // a chord across otherwise. Lines to computers off the ring are dropped.
            if (ringIndex.TryGetValue(a, out var ia) && ringIndex.TryGetValue(b, out var ib))
            {
                // Whether two ring positions are neighbours depends on the current ring size, so
                // the same pair can switch between arc and chord as computers come and go.
                if (RingGeometry.AreNeighbours(ring.Count, ia, ib))
                {
                    lit.Add(new RingLit("arc|" + pair + "|" + other, RingLitKind.Arc, fromId, toId, bps, null, label, false, tip));
                }
                else
                {
                    chords.Add(new RingLit("chord|" + pair + "|" + other, RingLitKind.Chord, fromId, toId, bps, null, label, false, tip));
                }
            }
        }

        // Only a chord that is still a chord on the ring as it is now is drawn.
        foreach (var held in hold is null ? chords : hold.Apply(chords, nowUtc))
        {
            // Held chords can come from earlier refreshes, so each one is checked again against
            // today's ring. An end that has left, or a pair that has become neighbours, is
            // dropped.
            if (ringIndex.TryGetValue(held.FromId, out var from) && ringIndex.TryGetValue(held.ToId, out var to)
                && !RingGeometry.AreNeighbours(ring.Count, from, to))
            {
                lit.Add(held);
            }
        }

        // A paused computer's lines between computers are drawn as paused.
        var paused = all.Where(p => p.Paused)
            .Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (paused.Count > 0)
        {
            for (var i = 0; i < lit.Count; i++)
            {
                // Cloud and phone lines are never marked as paused, only lines between computers.
                if (lit[i].Kind is RingLitKind.Arc or RingLitKind.Chord or RingLitKind.Spoke
                    && (paused.Contains(lit[i].FromId) || paused.Contains(lit[i].ToId)))
                {
                    lit[i] = lit[i] with { Paused = true };
                }
            }
        }

        var clouds = new List<RingCloud>();

        foreach (var copy in s.Cloud)
        {
            // Copies in the NotInstalled state are skipped entirely, with no cloud box.
            if (copy.State == CloudCopyState.NotInstalled)
            {
                continue;
            }

            // Not connected, with no members and nothing allocated.
            var idle = !copy.Connected && copy.Members == 0 && !copy.Allocated;

            // A network storage location in that state is not shown at all.
            {
                if (CloudProviderInfo.IsNetworkStorage(copy.Provider) && idle)
                {
                    continue;
                }
            }

            var syncing = copy.State == CloudCopyState.Syncing || copy.RunInProgress;
            var moving = syncing && copy.Transferring;
            var error = copy.State == CloudCopyState.Error;
            var upload = moving ? FloSyncTransferAmounts.CloudUpload(copy) : null;
            var running = syncing && !error ? FloSyncTransferAmounts.CloudRunLine(copy) : null;
            var viaTile = syncing && !error ? FloSyncTransferAmounts.CloudTile(copy) : null;
            // The first match wins: signing in, then a stale status (unless in error), then tile
            // or upload text, then the fallbacks. An idle copy with no sync and nothing allocated
            // gets an empty note.
            var note = copy.Connecting ? "Signing in..."
                       : copy.StatusAgeMinutes is { } age && !error ? "Status " + age + " min old"
                       : viaTile ?? upload
                       ?? (moving ? "Syncing..."
                           : syncing && !error ? "Checking..."
                           : error ? "Problem"
                           : !copy.Connected && copy.Action == CloudAction.Connect
                               ? isOwner ? "Connect" : "Not linked"
                           : copy.LastSyncUtc == null && copy.Allocated ? "Waiting" : "");

            var tip = new List<string>
            {
                copy.Name,
                copy.RunnerMachine != null ? "Run by: " + copy.RunnerMachine : "Run by: nobody yet",
                copy.LastSyncUtc is { } last ? "Last sync: " + FloSyncText.When(last) : "Last sync: none yet",
            };
            if (error && !string.IsNullOrEmpty(copy.Message))
            {
                tip.Add("Problem: " + copy.Message);
            }
            else if (copy.StatusAgeMinutes != null)
            {
                tip.Add(copy.Text);
            }
            else if (running != null)
            {
                tip.Add(running + (moving ? " (" + FloSyncText.Speed(copy.BytesPerSec) + ")" : ""));
                if (moving && FloSyncTransferAmounts.Files(copy.FilesDone, copy.FilesTotal) is { } done)
                {
                    tip.Add(done);
                }
            }
            else if (syncing && upload != null)
            {
                tip.Add(upload + " (" + FloSyncText.Speed(copy.BytesPerSec) + ")");
            }
            else if (syncing)
            {
                // Shows at least 1 file while moving, even if the reported count is 0.
                tip.Add(moving
                    ? "Syncing " + Math.Max(1, copy.TransferringFiles)
                      + (copy.TransferringFiles == 1 ? " file" : " files")
                      + " (" + FloSyncText.Speed(copy.BytesPerSec) + ")"
                    : "Checking...");
            }
            else
            {
                tip.Add(copy.Text);
            }

            if (moving)
            {
                // The file this cloud service is transferring. Only during an actual transfer.
                tip.AddRange(FloSyncBusyFiles.CloudLines(copy, ownFolderNames));
            }

            // Idle copies show the speed limit line only when a limit is actually set.
            if (!idle || copy.SpeedLimit?.IsLimited == true)
            {
                tip.Add(CloudSpeedLimitText.Line(copy));
            }

            var whoDevice = copy.RunnerDeviceId?.ToUpperInvariant();
            // Idle copies never get a link plan, so they are never wired.
            var plan = idle ? CloudLinkPlan.None
                : CloudLinkPlan.Decide(whoDevice, serverId, ringIds);
            // The cloud line is lit only while data is moving.
            var wired = plan.Kind != CloudLinkKind.None && moving;
            // A wired cloud line weighs at least 4096, so a slow transfer still gets a visible
            // line.
            var weight = wired ? Math.Max(copy.BytesPerSec, 4096) : 0;

            clouds.Add(new RingCloud(copy.Provider, copy.Name, note,
                idle && !moving, moving, error,
                isOwner && !copy.Connected && copy.Action == CloudAction.Connect && !copy.Connecting,
                whoDevice, string.Join("\n", tip), plan, wired, weight));

            if (wired)
            {
                lit.Add(new RingLit(
                    "cloud|" + CloudProviderInfo.Key(copy.Provider),
                    RingLitKind.CloudLine, plan.PcId, "cloud:" + CloudProviderInfo.Key(copy.Provider),
                    weight, copy.Provider));
            }
        }

        // Phones take the sorted online and offline lists, so their placement follows the ring
        // order.
        var phones = RingPhoneModel.Build(s, server, online, offline);

        if (serverUp && serverId != null)
        {
            // Phone lines have a fixed weight of 8192 and no label, so the label holding below
            // skips them.
            foreach (var phone in phones.Where(p => p.Online && p.Transferring))
            {
                // A phone that is transferring gets a line from the server.
                lit.Add(new RingLit("phone|" + phone.TargetId, RingLitKind.Phone,
                    serverId, phone.TargetId, 8192, null));
            }
        }

        // Keep each line's label steady between refreshes.
        if (labels is not null)
        {
            // Keep is told about every labelled key before any Apply, so keys that are no longer
            // drawn can be let go.
            labels.Keep(lit.Where(x => x.Label != null).Select(x => x.Key));

            for (var i = 0; i < lit.Count; i++)
            {
                if (lit[i].Label is not { } text)
                {
                    continue;
                }

                lit[i] = lit[i] with { Label = labels.Apply(lit[i].Key, text, nowUtc) };
            }
        }

        return new RingModel
        {
            Server = server,
            Online = online,
            Offline = offline,
            Clouds = clouds,
            Lit = lit,
            Phones = phones,
        };
    }

    /// <summary>
    /// A link's full label, the direction travelled most as the first number.
    /// With the id of the computer using it given, that computer is the first
    /// (its own uplink), so the text follows the page rather than a tiebreak.
    /// </summary>
    public static string LabelOf(PcLink l, string? thisPcId)
    {
        double firstRate, secondRate;

        // When this PC is end B, its uplink is BtoA, so the numbers are swapped; when it is end A,
        // its uplink is AtoB. With no such PC, the larger direction goes first, and a tie keeps A
        // to B.
        if (thisPcId != null && string.Equals(l.B, thisPcId, StringComparison.OrdinalIgnoreCase))
        {
            firstRate = l.BtoA;
            secondRate = l.AtoB;
        }
        else if (thisPcId != null && string.Equals(l.A, thisPcId, StringComparison.OrdinalIgnoreCase))
        {
            firstRate = l.AtoB;
            secondRate = l.BtoA;
        }
        else if (l.AtoB >= l.BtoA)
        {
            firstRate = l.AtoB;
            secondRate = l.BtoA;
        }
        else
        {
            firstRate = l.BtoA;
            secondRate = l.AtoB;
        }

        // The count is the total of both directions, whichever way the speeds were ordered.
        return LinkLabelText.Full(firstRate, secondRate, l.CountAtoB + l.CountBtoA);
    }

    /// <summary>
    /// This PC always counts as linked, even with no connection reported.
    /// </summary>
    private static bool IsLinked(FloSyncDeviceView d)
        => d.IsThisPc || d.Connected;
}
