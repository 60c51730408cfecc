
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// READ ONLY. FloSync_Files, folder by folder: which folders FloSync shares, which computers have each one,
/// which pair is syncing now, and how much each computer lets go of and how much it takes in.
///
/// It reads only what FloSync has already left on the server. It changes nothing anywhere, never
/// starts a sync, and never writes a file.
///
/// Folders come from FloSyncFolders.CompanyFolders. If the list cannot be read, no folder rows are written.
///
/// What each computer gets is worked out with the same rules FloSync itself uses
/// (AccessWorld). If the access list cannot be read, who gets which folder is not shown.
/// </summary>
public static class FloSyncFilesSnapshot
{
    /// <summary>
    /// The wording shown when the link to the server has gone quiet, so the numbers shown may be
    /// out of date. One place to change it.
    /// </summary>
    public const string ServerNotReportingText =
        "FloSync on the server is not reporting right now, so what you see may be out of date.";

    /// <summary>
    /// The wording shown when the server has not joined FloSync at all. Kept out of ServerNotReportingText
    /// so the page can say what is actually true instead of describing a fault that is not there.
    /// </summary>
    public const string NotSetUpText = "FloSync has not been set up on this server yet.";

    /// <param name="i">What the writer read for this run.</param>
    public static FloSyncFilesResult Build(FloSyncFilesInput i)
    {
        var now = DateTime.SpecifyKind(i.NowUtc, DateTimeKind.Utc);

        // The user name FloSync gives the server's own computer in its device list.
        const string label = "Server";

        // Only ids that pass FloSyncRegistry.IsValidDeviceId are kept, and each id gives one row:
        // duplicates of the same normalised id collapse to the newest entry by UpdatedUtc.
        var devices = i.Registry
            .Where(e => FloSyncRegistry.IsValidDeviceId(Cei(e.DeviceId)))
            .GroupBy(e => Cei(e.DeviceId))
            .Select(g => g.OrderByDescending(e => e.UpdatedUtc).First())
            .ToList();

        // Which computer is the server: the one on the server's machine, else the latest one
        // named as the server.
        var displayed = devices.Where(e => string.Equals(e.UserName, label, StringComparison.OrdinalIgnoreCase)).ToList();
        // A match on the server's machine name wins over recency, so an old server entry on the
        // real machine beats a newer one elsewhere that only carries the same user name.
        var server = displayed.FirstOrDefault(e => string.Equals(e.Machine, i.ServerMachine, StringComparison.OrdinalIgnoreCase))
            ?? displayed.OrderByDescending(e => e.UpdatedUtc).FirstOrDefault();
        var serverId = server is null ? null : Cei(server.DeviceId);

        // Links older than FloSyncLinks.MaxAge are dropped, and so are links stamped more than
        // five minutes in the future. Clock skew below five minutes is tolerated.
        var links = i.Links
            .Where(l => now - l.UpdatedUtc <= FloSyncLinks.MaxAge
                        && l.UpdatedUtc - now <= TimeSpan.FromMinutes(5))
            .ToList();
        // The server counts as reporting only if one of its own fresh links is present, not merely
        // a pair that names it.
        var serverKnown = serverId != null && links.Any(l => Cei(l.DeviceId) == serverId);
        var linkPairs = FloSyncLinks.MergePairs(null, links, now);

        // Every computer FloSync has ever heard from gets a row.
        var computers = new List<FloSyncDeviceView>();
        foreach (var e in devices)
        {
            var id = Cei(e.DeviceId);
            // The server's online state comes from its own reports. Every other computer is online
            // only if some merged pair that includes it is connected.
            var online = id == serverId
                ? serverKnown
                : linkPairs.Any(p => p.Connected && (Cei(p.A) == id || Cei(p.B) == id));

            double show = 0, take = 0;
            // Send and receive figures are measured only against the server. They stay 0 for the
            // server itself, when no server is known, or when no pair with the server exists.
            if (id != serverId && serverId != null)
            {
                var pair = linkPairs.FirstOrDefault(x => (Cei(x.A) == id && Cei(x.B) == serverId)
                                                      || (Cei(x.B) == id && Cei(x.A) == serverId));
                if (pair != null)
                {
                    // A pair may hold the computer on either side. AtoB is what A sends, so the
                    // two figures swap when the computer is B.
                    var how = Cei(pair.A) == id;
                    show = how ? pair.AtoB : pair.BtoA;
                    take = how ? pair.BtoA : pair.AtoB;
                }
            }

            var lastLink = links.Where(l => Cei(l.DeviceId) == id).OrderByDescending(l => l.UpdatedUtc).FirstOrDefault();
            // Last seen is the later of the registry entry and the newest fresh link from this
            // computer. While online, now is shown instead.
            var seen = lastLink != null && lastLink.UpdatedUtc > e.UpdatedUtc ? lastLink.UpdatedUtc : e.UpdatedUtc;

            var nameNow = FloSyncNames.CustomName(i.Names, id);
            computers.Add(new FloSyncDeviceView(
                id,
                nameNow ?? e.DisplayName,
                false,
                online,
                show,
                take,
                e.Machine,
                e.UserName,
                online ? now : seen,
                true,
                CustomName: nameNow,
                KeepAll: e.KeepAll || FloSyncKeepAll.IsMarked(i.KeepMarks, id),
                AppVersion: e.AppVersion,
                AppKind: e.AppKind,
                AppVersionSinceUtc: e.AppVersionSinceUtc,
                Locks: e.Locks,
                DriveEncryption: e.DriveEncryption,
                Load: e.Load,
                Problems: e.Problems,
                Hold: FloSyncHoldMark.Latest(
                    e.UpdatedUtc, e.Hold,
                    lastLink?.UpdatedUtc, lastLink?.Hold,
                    now)));
        }

        var notes = new List<string>();
        // Only one server note is added. "Not joined" takes the place of "not reporting", because
        // with no server there is nothing to report.
        if (serverId == null)
            notes.Add("The server has not joined FloSync yet.");
        else if (!serverKnown)
            notes.Add(ServerNotReportingText);

        var folderListOk = i.FolderList.Status == FolderListStatus.Ok;
        // Any status other than Ok hides the folder rows. A warning is added only for Unreadable,
        // so other statuses leave no folder rows and no warning.
        if (i.FolderList.Status == FolderListStatus.Unreadable)
            notes.Add("The company folder list could not be read right now.");
        var folders = folderListOk
            ? FloSyncFolders.CompanyFolders(i.FolderList.Folders)
            : new List<FloSyncFolder>();

        // Which computer gets which folder.
        AccessWorld? world = null;
        // Each person's declined folders, by device.
        Dictionary<string, IReadOnlySet<string>> declined = i.Holds
            .ToDictionary(kv => Cei(kv.Key), kv => kv.Value.Folders, StringComparer.Ordinal);

        // An unreadable access list adds a warning. An unreadable folder list skips the build
        // without one here, because the folder warning already covers it.
        if (i.Access.Status == AccessStatus.Unreadable)
            notes.Add("The access list could not be read right now, so who gets which folder is not shown.");
        else if (folderListOk)
        {
            try
            {
                world = AccessWorld.Build(i.Access, folders,
                    devices.Select(e => new AccessDevice(Cei(e.DeviceId),
                        string.Equals(e.UserName, label, StringComparison.OrdinalIgnoreCase))),
                    serverId ?? "",
                    AccessHolds.DeclinedOf(i.Holds), i.Stops,
                    i.RemovedPcs.Select(p => p.DeviceId).ToHashSet(StringComparer.Ordinal));
            }
            catch
            {
                // If the access rules fail to build, the page still renders. The world is just
                // left out, so access columns and server sub folders are not shown.
                world = null;
            }
        }

        // When no world exists, the takeover check gets a null lookup instead of a guess about who
        // wants a folder.
        var takeover = i.Takeover?.Invoke(
            computers.Select(d => (d.DeviceId, d.Name, OnThisDisk: false, Online: d.Connected)).ToList(),
            world is null ? null : (folderId, deviceId) => world.Wants(deviceId, folderId));

        // Every company folder gets a row, plus any sub folder the server gets.
        var byId = new List<FloSyncFolder>(folders);
        if (world != null && serverId != null)
        {
            // Sub folders the server receives are added unless their id is already listed, so each
            // folder id gets exactly one row.
            foreach (var s in world.WantedOf(serverId).Subs)
            {
                if (!byId.Any(f => f.Id == s.Id)) byId.Add(s);
            }
        }
        var views = new List<FloSyncFolderView>();
        foreach (var f in byId)
        {
            string status;
            var takeoverChecked = takeover?.Folders
                .FirstOrDefault(t => t.FolderId == f.Id);
            // The statuses are checked in order. A reported problem comes first, then an
            // unfinished move, where any computer not Done or NotHere counts as still moving,
            // then server availability, then whether the server gets the folder.
            if (takeoverChecked != null && takeoverChecked.Pcs.Any(p => p.IsProblem))
                status = "Error: a computer reports a problem with the move to FloSync (" + takeoverChecked.Summary + ").";
            else if (takeoverChecked != null && takeoverChecked.Pcs.Any(p =>
                     p.Phase is not (TakeoverPhase.Done or TakeoverPhase.NotHere)))
                status = "Moving to FloSync: " + takeoverChecked.Summary + ".";
            else if (serverId == null || !serverKnown)
                status = "Not checked here: " + (serverId == null
                    ? "the server has not joined FloSync yet."
                    : "FloSync on the server is not reporting.");
            else if (world != null && !world.Wants(serverId, f.Id))
                status = "Not checked here: the server does not get this folder.";
            else
                status = "Not checked here: this window reads the shared files, not the sync state.";

            // The path as the server holds it.
            var full = i.RootFolder.TrimEnd('\\') + "\\" + f.RelativePath.Trim('\\');

            var onServerOnly = world?.DevicesFor(f.Id, declined);
            var view = new FloSyncFolderView(f.Id, f.Name, f.RelativePath, full, status, 0, 0,
                        0, 0, 0, 0, null, onServerOnly, null, ServerPlaceholdersOnly: f.ServerKeepsPlaceholdersOnly);

            views.Add(view);
        }

        var copies = new List<CloudCopySnapshot>();
        var providers = new List<string>();
        // A failure on one cloud provider skips only that provider's copy, and the rest are still
        // listed.
        foreach (var c in i.Clouds)
        {
            try
            {
                var mine = c.Members.FirstOrDefault(m => !m.IsLegacy && m.IsSame(i.ServerMachine, label));
                var alloc = c.Allocation == null ? null : new CloudAllocationView(c.Allocation,
                    FloSyncNames.CustomName(i.Names, c.Allocation.RunnerDeviceId)
                    ?? (computers.Any(d => d.DeviceId == Cei(c.Allocation.RunnerDeviceId))
                        ? Name(c.Allocation.RunnerDeviceId) : c.Allocation.RunnerName),
                    c.RunnerStatus, c.HandoverPending);
                var view = CloudCopyText.Build(c.Provider, c.Installed, mine != null, mine, c.Members,
                    i.ServerMachine, false, false, now, alloc);
                copies.Add(view);
                // A provider counts as in use only if it is set and is allocated, has members, or
                // is connected.
                if (view.State != CloudCopyState.NotInstalled && (view.Allocated || view.Members > 0 || view.Connected))
                    providers.Add(AccessTargets.ForProvider(c.Provider));
            }
            catch { }
        }

        // Unlike the rows above, this keep-all lookup uses the raw device id, not the normalised
        // one.
        var members = devices.Where(e => e.KeepAll || FloSyncKeepAll.IsMarked(i.KeepMarks, e.DeviceId)).Select(e => Cei(e.DeviceId)).ToList();
        var (folderStatus, folderPercent, needBytes) = FloSyncFolderRows.Aggregate(views);
        var snapshot = new FloSyncSnapshot
        {
            Devices = computers, Folders = views,
            FolderStatus = folderStatus, FolderPercent = folderPercent, NeedBytes = needBytes,
            Warning = notes.Count == 0 ? null : string.Join("\n", notes),
            Cloud = copies,
            Takeover = takeover,
            Links = linkPairs,
            OrphanTicks = i.OnThisDisk is null ? [] : FloSyncDelete.Orphans(i.Access, i.FolderList, declined,
                serverId is null ? [] : [serverId], i.OnThisDisk, now, i.Stops),
            Latest = i.Latest,
            RemovedPcs = i.RemovedPcs,
            LettingGo = AccessHolds.WaitingOf(i.Holds),
            Removing = AccessHolds.RemovingOf(i.Holds, now),
            NoFoldersYet = serverId == null ? [] : computers
                .Where(d => AccessApply.NoFoldersYet(i.Access, d.DeviceId,
                    id => string.Equals(Cei(id), serverId, StringComparison.Ordinal)))
                .Select(d => d.DeviceId.ToUpperInvariant()).ToList(),
        };
        return new FloSyncFilesResult(snapshot, world, serverId, folders,
            providers,
            members);

        // The name shown for a computer: its row's name, else the start of its id.
        string Name(string id)
        {
            // The lookup falls back to the first 7 characters of the id. For example, an id of
            // "ABCDEFGHIJ" shows as "ABCDEFG", and ids of 7 characters or fewer are shown whole.
            var name = computers.FirstOrDefault(d => d.DeviceId == Cei(id))?.Name;
            if (name == null)
            {
                if (id.Length <= 7) return id;
                name = id.Substring(0, 7);
            }
            return name;
        }
    }

    internal static string Cei(string? x) => FloSyncAccess.NormalizeDevice(x);
}
