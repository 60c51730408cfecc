namespace Syderio.Modules.FloSync.Services;

using System;
using System.Collections.Generic;
using System.Linq;

// Decides, for each folder, where this computer gets its files. The source is the server, another
// computer that keeps every file, this computer itself, or a cloud or network storage.
//
// • If the folder is not ticked for this computer, this computer does not get it.
// • The server keeps a folder in full itself. When it keeps only placeholders, a connected computer
//   that keeps every file is the source, and without one there is none.
// • Otherwise a server that gets the folder in full is the source, an online one first.
// • A single device folder comes from another computer that keeps every file. Failing that it is
//   kept here when this computer keeps it all, and otherwise it has no source.
// • Otherwise the first computer that keeps every file is the source, storage runners first. When
//   that is this computer, a ticked storage is used if there is one.
// • With no such computer, the first connected computer by id fetches from a ticked storage. With
//   no ticked storage there is no source.
public static class CloudFetchDecider
{
    public const string NotTickedReason = "This computer does not get this folder";
    public const string NoSourceReason = "No server, storage or computer that keeps every file holds this folder";
    public const string ServerPlaceholdersReason = "The server keeps only placeholders of this folder and no computer that keeps every file of it is online";
    public const string SubFolderReason = "A single sub-folder is not fetched from a storage yet, and no server or computer that keeps every file of it is online";

    /// <summary>
    /// Ids are normalised before every comparison, so the same device written two ways matches
    /// itself and is not counted twice.
    /// </summary>
    static string Norm(string id) => FloSyncAccess.NormalizeDevice(id);

    public static FolderSource Decide(FolderSourceInputs i)
    {
        var f = i.Folder;
        var me = Norm(i.SelfId);
        var getters = i.Getters.Select(Norm).ToHashSet(StringComparer.Ordinal);
        // An empty own id can never be ticked, so it gets no source rather than matching an empty
        // entry in the getters.
        if (string.IsNullOrEmpty(me) || !getters.Contains(me))
            return new(f, FolderSourceKind.None, null, null, false, true, false, false, NotTickedReason);

        // Only set-up storages with a named runner make that runner a holder, even when the runner
        // does not keep every file itself.
        var runners = i.Storages.Where(s => s.SetUp && !string.IsNullOrWhiteSpace(s.RunnerDeviceId))
            .Select(s => Norm(s.RunnerDeviceId)).ToHashSet(StringComparer.Ordinal);
        // This computer is dropped from the others and duplicate ids collapse to the first entry,
        // which takes the normalised id. With A, a and B given, A and B remain.
        var computers = i.Computers.Where(c => !string.Equals(Norm(c.DeviceId), me, StringComparison.Ordinal))
            .GroupBy(c => Norm(c.DeviceId)).Select(g => g.First() with { DeviceId = g.Key }).ToList();

        FetchComputer self;
        List<FetchComputer> connected, holders;
        List<FetchStorage> storage;

        if (i.SelfIsServer)
        {
            // A server that keeps the folder in full is its own source, whoever else gets it.
            if (!f.ServerKeepsPlaceholdersOnly)
                return new FolderSource(f, FolderSourceKind.ThisComputer, null, null, false, true, false, false);

            // The server keeps only placeholders, so a connected computer with every file is the
            // source; without one there is none.
            var cFull = Holders(computers.Where(c => c.Connected && !c.IsServer && getters.Contains(c.DeviceId)), runners).FirstOrDefault();
            return cFull != null
                ? new(f, FolderSourceKind.Syncthing, null, cFull.DeviceId, false, true, false, false)
                : new(f, FolderSourceKind.None, null, null, false, true, false, false, ServerPlaceholdersReason);
        }

        if (!f.ServerKeepsPlaceholdersOnly)
        {
            // Servers are sorted by id so the choice is stable between runs. The first online one
            // wins, and with none online the lowest id is still used and shown as offline.
            var servers = computers.Where(c => c.IsServer && getters.Contains(c.DeviceId))
                .OrderBy(c => c.DeviceId, StringComparer.Ordinal).ToList();
            if (servers.Count > 0)
            {
                var server = servers.FirstOrDefault(x => x.Connected) ?? servers[0];
                return new(f, FolderSourceKind.Syncthing, null, server.DeviceId, true, server.Connected, false, false);
            }
        }

        self = new FetchComputer(me, true, false, i.SelfKeepsAll);
        // This computer is added to the candidates even when it keeps nothing, so it can fall back
        // to a storage or act as the decider below.
        connected = computers.Where(c => c.Connected && !c.IsServer && getters.Contains(c.DeviceId)).Append(self).ToList();
        holders = Holders(connected, runners).ToList();
        // Every ticked storage counts here, including ones not set up or not signed in here.
        // FromStorage reports those as waiting.
        storage = i.Storages.Where(s => s.Ticked).ToList();

        // A single device folder is never ticked for a storage, so it only ever comes from a
        // holder or from this computer.
        if (f.IsDeviceEntry)
        {
            var other = holders.FirstOrDefault(h => h.DeviceId != me);
            if (other != null)
                return new FolderSource(f, FolderSourceKind.Syncthing, null, other.DeviceId, false, true, false, false);
            if (!holders.Any(h => h.DeviceId == me))
                return new(f, FolderSourceKind.None, null, null, false, true, false, false, SubFolderReason);
            return new FolderSource(f, FolderSourceKind.ThisComputer, null, null, false, true, false, false);
        }

        // Holders are sorted storage runners first, then by id. When this computer comes first it
        // fetches from a storage itself and serves the others.
        if (holders.Count > 0)
        {
            var server = holders[0];
            if (server.DeviceId != me)
                return new FolderSource(f, FolderSourceKind.Syncthing, null, server.DeviceId, false, true, false, false);
            return storage.Count > 0 ? FromStorage(f, storage) : new FolderSource(f, FolderSourceKind.ThisComputer, null, null, false, true, false, false);
        }
        // No holder and no ticked storage leaves the folder with no source at all.
        if (storage.Count == 0)
            return new(f, FolderSourceKind.None, null, null, false, true, false, false, NoSourceReason);
        // With no holder, every computer picks the same decider, the lowest connected id. This
        // list always holds this computer, so First never fails. Only the decider fetches from the
        // storage, and the rest sync from it.
        var decider = connected.OrderBy(c => c.DeviceId, StringComparer.Ordinal).First();
        return decider.DeviceId != me
            ? new FolderSource(f, FolderSourceKind.Syncthing, null, decider.DeviceId, false, true, false, false)
            : FromStorage(f, storage);
    }

    /// <summary>
    /// A runner sorts before a plain keep-all computer. Between equals the lower ordinal id wins,
    /// for example "a1" before "b0".
    /// </summary>
    static IEnumerable<FetchComputer> Holders(IEnumerable<FetchComputer> set, IReadOnlySet<string> runners) =>
        set.Where(c => c.KeepsAll || runners.Contains(c.DeviceId)).OrderBy(c => runners.Contains(c.DeviceId) ? 0 : 1).ThenBy(c => c.DeviceId, StringComparer.Ordinal);

    // The provider to occupy: one whose sign-in works on this PC (so the copy runs here), else
    // one that is at least set up so the wait can say whose sign-in it needs.
    static FolderSource FromStorage(FloSyncFolder f, IReadOnlyList<FetchStorage> ticked)
    {
        // false sorts before true, so the descending order puts a storage signed in here first,
        // then a set-up one, then the lowest provider number.
        var p = ticked.OrderByDescending(s => s.SignInHere).ThenByDescending(s => s.SetUp).ThenBy(s => (int)s.Provider).First();
        var name = CloudProviderInfo.DisplayName(p.Provider);
        if (!p.SetUp)
            return new(f, FolderSourceKind.Cloud, p.Provider, null, false, true, true, false, name + " is not connected for the company yet");
        if (!p.SignInHere)
            return new(f, FolderSourceKind.Cloud, p.Provider, null, false, true, true, false,
                p.Allocated ? "the " + SignInWords(p.Provider) + " " + (CloudProviderInfo.IsNetworkStorage(p.Provider) ? "have" : "has") + " not reached this PC yet"
                            : "the owner has not chosen a computer to sync " + name + ", so its " + SignInWord(p.Provider) + " cannot reach this PC");
        return new(f, FolderSourceKind.Cloud, p.Provider, null, false, true, true, true);
    }

    // A cloud provider uses a sign-in; network storage uses its details.
    public static string SignInWord(CloudProvider p) => CloudProviderInfo.IsNetworkStorage(p) ? "details" : "sign-in";
    public static string SignInWords(CloudProvider p) => CloudProviderInfo.IsNetworkStorage(p) ? "network storage details" : CloudProviderInfo.DisplayName(p) + " sign-in";

    // Every folder as a decision. Inputs are given whole, so the caller does not have
    // to assemble them. Nothing here touches the disk or syncthing.
    public static IReadOnlyList<FolderSource> DecideAll(
        AccessWorld world,
        IEnumerable<FloSyncFolder> folders,
        string selfId, bool selfIsServer,
        IEnumerable<FloSyncDeviceEntry> others,
        IReadOnlySet<string> connected,
        IReadOnlyList<FetchStorage> storages,
        Func<FloSyncFolder, bool> selfKeepsAll,
        Func<string, bool>? markedKeepAll = null)
    {
        var otherList = others.ToList();
        var outList = new List<FolderSource>();
        // Duplicate folder ids keep only their first entry, so each folder gets one decision.
        foreach (var f in folders.GroupBy(x => x.Id).Select(g => g.First()))
        {
            var devices = world.DevicesFor(f.Id);
            var otherComputers = otherList.Select(e =>
            {
                var id = Norm(e.DeviceId);
                // The connected set is matched on both the raw and the normalised id, since
                // callers may fill it with either form.
                var live = connected.Contains(e.DeviceId) || connected.Contains(Norm(e.DeviceId));
                // A computer counts as a server by the user name "Server" in any case, or by the
                // access world.
                var isServer = string.Equals(e.UserName, "Server", StringComparison.OrdinalIgnoreCase)
                    || world.IsServer(e.DeviceId);
                bool keepsAll = e.KeepsAllOf(f.Id) || (markedKeepAll?.Invoke(e.DeviceId) ?? false);
                return new FetchComputer(id, live, isServer, keepsAll);
            }).ToList();

            // A storage counts as ticked when its provider's wanted set holds the folder.
            var amongStorage = storages.Select(s =>
                s with
                {
                    Ticked = !f.IsDeviceEntry
                        && world.WantedOfCloud(AccessTargets.ForProvider(s.Provider))
                            .Any(c => c.Id == f.Id),
                }).ToList();

            bool selfKeeps;
            // When keep-all status cannot be read, this computer is treated as keeping only part
            // of the folder, so one failing folder does not stop the rest.
            try { selfKeeps = selfKeepsAll(f); }
            catch { selfKeeps = false; }

            outList.Add(Decide(new FolderSourceInputs(f, selfId, selfIsServer, selfKeeps, devices, otherComputers, amongStorage)));
        }
        return outList;
    }

    // True when a server wants the folder and does not keep only placeholders of it, so it
    // holds every file.
    public static bool ServerHoldsFull(AccessWorld world, FloSyncFolder folder) =>
        !folder.ServerKeepsPlaceholdersOnly && world.ServerIds.Any(s => world.Wants(s, folder.Id));

    // The folders this computer is meant to fetch from one provider right now. A folder a file
    // server holds in full is skipped, since that PC fetches it and this computer is given its
    // files out of Syncthing.
    public static IReadOnlyList<FloSyncFolder> FoldersToFetch(AccessWorld world, string deviceId, CloudProvider provider)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || world.IsServer(deviceId))
            return Array.Empty<FloSyncFolder>();
        var ticked = world.WantedOfCloud(AccessTargets.ForProvider(provider)).Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        return world.WantedOf(deviceId).Company
            .Where(f => ticked.Contains(f.Id) && !ServerHoldsFull(world, f)).ToList();
    }
}
