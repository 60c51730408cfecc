/*
 * Stops folders syncing on one computer while its files stay, clears a folder from every
 * computer's ticks, and saves the access list with the stops kept in step with the new ticks.
 * StopOnComputer checks rights and input, writes the new stops through AccessStops.Apply with
 * StopStillNeeded as its keep test, writes history, then saves the ticks through SaveAccess and
 * SaveAccessAndRecord. In every path that changes the lists, the stops file is written before the
 * access list. Successful changes set _reconcileNow. The rest are read helpers for the page:
 * copies per folder, drive folders, a delete plan, and a thirty-second cache of orphaned share
 * indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>True while a stop still guards something. For one computer,
    /// that is the folder, or one inside or around it, still being ticked for
    /// that computer. For everyone, that is any computer still ticking it or
    /// the folder still being on the company list. Where the access list
    /// cannot be read, the stop is kept.</summary>
    private bool StopStillNeeded(FloSyncStop s)
    {
        // The store is read again on every call, so each answer reflects the list as it stands at
        // that moment.
        var read = _access.ReadStore();
        if (!read.CanAdd) return true;
        if (s.IsForEveryone)
        {
            // Covers is tried in both argument orders, so a ticked root above or below the stopped
            // path keeps it. Company folders are tested only with the stop path first.
            return read.Meta.Keys
                .Any(t => read.List.Roots(t)
                    .Any(r => FloSyncAccess.Covers(s.Path, r)
                           || FloSyncAccess.Covers(r, s.Path)))
                || AllCompanyFolders().Any(f =>
                    FloSyncAccess.Covers(s.Path, FloSyncAccess.CanonPath(f.RelativePath)));
        }
        // Only the stop's own target is checked here; ticks on other computers do not keep a
        // per-computer stop.
        return AccessApply.RootsOf(read, s.Target, AllCompanyFolders(), null)
                    .Any(r => FloSyncAccess.Covers(r, s.Path)
                           || FloSyncAccess.Covers(s.Path, r));
    }

    /// <summary>Which version a computer reports. This computer knows its own.
    /// Another one is read from the registry, or else from the device entries
    /// already held.</summary>
    string VersionOf(string deviceId)
    {
        // Ids are normalized first so every later comparison can be ordinal.
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        // This computer answers from its own version without reading the registry.
        if (!string.IsNullOrEmpty(_myId) && string.Equals(id,
            FloSyncAccess.NormalizeDevice(_myId), StringComparison.Ordinal))
            return _appVersion;
        try
        {
            // Registry entries are matched on their normalized id; a read that throws falls
            // through to the cached device entries.
            var e = FloSyncRegistry.ReadAll(_registryFolder, null, DateTime.UtcNow).FirstOrDefault(x =>
                string.Equals(FloSyncAccess.NormalizeDevice(x.DeviceId), id, StringComparison.Ordinal));
            // A matching registry entry with a null version returns that null, without trying the
            // device entries.
            if (e is not null) return e.AppVersion;
        }
        catch { }
        // Null where no entry knows the computer; CanStopOn is handed this null too, and the
        // refusal message words it as an older Syderio.
        return _deviceEntries.TryGetValue(id, out var d) ? d.AppVersion : null;
    }

    /// <summary>Why a stop cannot be made on a computer, or null where it can.</summary>
    public string StopOnComputerRefusal(string deviceId)
    {
        var id = FloSyncAccess.NormalizeDevice(deviceId);
        if (!FloSyncRegistry.IsValidDeviceId(id))
            return "That is not a computer FloSync knows.";
        // The comparison with true lets the check pass when View or World is null.
        if (_access.View?.World?.IsServer(id) == true)
            return "The server keeps its files when a folder is unticked there.";
        var v = VersionOf(id);
        // A null version goes in unchanged, so an unknown computer is judged the same way as an
        // old one.
        if (!AccessStops.CanStopOn(v, null))
            return HistoryNameOf(id) is { Length: > 0 } w
                ? $"{w} runs {(v is null ? "an older Syderio" : "Syderio " + v)}. It must be on Syderio 4.0.30 or newer first to stop syncing and leave the files there."
                : "That computer must be on Syderio 4.0.30 or newer first to stop syncing and leave the files there.";
        return null;
    }

    /// <summary>Stop folders syncing on one computer while its files stay
    /// there. The stops are recorded against that computer, and the access
    /// list is then saved the way every save writes it.</summary>
    public AccessSaveResult StopOnComputer(string deviceId, IReadOnlyList<string> screenRoots,
        IReadOnlyList<string> stopPaths, bool isOwner)
    {
        // One empty diff map serves every refusal below.
        var none = new Dictionary<string, AccessDiff>();
        if (!isOwner) return new AccessSaveResult(false,
            "Only an admin or the owner can make changes.", null, none);
        if (_site.Kind != FloSyncSiteKind.Desktop)
            return new AccessSaveResult(false, "This can only be changed from a PC.", null, none);
        if (!SafeHealthy()) return new AccessSaveResult(false, FloSyncDriveText.NotAvailable, null, none);
        var store = _access.Store;
        if (store is null || !store.CanWrite)
            return new AccessSaveResult(false, "Access can only be changed from a PC.", null, none);

        // The id is normalized once here and used for the refusal check, the stops, the history
        // and the save.
        var dev = FloSyncAccess.NormalizeDevice(deviceId);
        var refusal = StopOnComputerRefusal(dev);
        if (refusal is not null) return new AccessSaveResult(false, refusal, null, none);

        var stopsFolder = StopsFolder();
        if (stopsFolder is null)
            return new AccessSaveResult(false,
                "The list of stopped folders is not available on this computer.", null, none);
        // The list is upgraded to the current folder list first, so the ticked roots match folders
        // as they now stand.
        var list = AccessVersions.Upgrade(_access.ReadStore(), AccessFolderList());
        if (!list.CanAdd) return new AccessSaveResult(false,
            "The access list could not be read right now, so nothing was changed. Try again in a minute.",
            null, none);
        var ticked = AccessApply.RootsOf(list, dev, AllCompanyFolders(), null);
        // Paths are canonicalized, empties dropped and duplicates merged ignoring case, so two
        // entries canonicalizing to "Projects" and "projects" give one stop.
        var stop = stopPaths.Select(FloSyncAccess.CanonPath)
            .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (stop.Count == 0) return new AccessSaveResult(false, "Choose the folders to stop.", null, none);
        foreach (var p in stop)
        {
            // A stop must equal a ticked root exactly, ignoring case. A subfolder inside a ticked
            // root, such as "Projects/A" under "Projects", is refused.
            if (!ticked.Any(r => string.Equals(FloSyncAccess.CanonPath(r), p,
                    StringComparison.OrdinalIgnoreCase)))
            {
                return new AccessSaveResult(false,
                    $"“{p}” is not ticked as a whole folder for that computer, so it cannot stop there on its own.",
                    null, none);
            }
        }
        // All new stops and the Apply call share this one timestamp.
        var now = DateTime.UtcNow;
        try
        {
            // The new stops are added with nothing unstopped. StopStillNeeded is passed as the
            // keep test.
            AccessStops.Apply(stopsFolder, stop.Select(p =>
                new FloSyncStop(dev, p, now, StopBy())), Array.Empty<FloSyncStop>(), now, StopStillNeeded);
        }
        catch (Exception ex)
        {
            return new AccessSaveResult(false, "Could not save it: " + ex.Message, null, none);
        }
        // The last argument is false here, while the unstop entries written in SaveAccessAndRecord
        // pass true.
        _history.StoppedOn(dev, stop, false);
        // The log shows at most the first seven characters of the device id.
        FloSyncLog.WriteInfo($"[FloSync] stop syncing on {dev[..Math.Min(7, dev.Length)]} " +
            $"(its files stay there): {string.Join(", ", stop)}, set from {Environment.MachineName}.");
        // Only this device's ticks are saved, using the screen's roots. SaveAccess checks rights
        // and the store again, then goes through SaveAccessAndRecord with keepStopped set.
        var result = SaveAccess(new Dictionary<string, IReadOnlyList<string>> { [dev] = screenRoots }, isOwner);
        // This is set whatever the save returned, because the stops file has already changed.
        _reconcileNow = true;
        return result;
    }

    /// <summary>
    /// Takes one path off every computer's ticks. This is refused where a company folder, not a
    /// device entry, covers the path, because such folders are deleted for everyone instead.
    /// </summary>
    public FolderAddResult ClearForEveryone(string relativePath, bool isOwner)
    {
        if (!isOwner) return new FolderAddResult(false, "Only an admin or the owner can make changes.", null);
        if (_site.Kind != FloSyncSiteKind.Desktop)
            return new FolderAddResult(false, "This can only be changed from a PC.", null);
        if (!SafeHealthy()) return new FolderAddResult(false, FloSyncDriveText.NotAvailable, null);
        var store = _access.Store;
        if (store is null || !store.CanWrite)
            return new FolderAddResult(false, "Access can only be changed from a PC.", null);
        var path = FloSyncAccess.CanonPath(relativePath);
        var list = ReadListFile();
        // The company-list check only applies when the list read Ok; an unreadable folder list
        // does not block the clear.
        if (list.Status == FolderListStatus.Ok
            && list.Folders.Any(f => !f.IsDeviceEntry && FloSyncAccess.Covers(
                FloSyncAccess.CanonPath(f.RelativePath), path)))
            return new FolderAddResult(false,
                "That folder is part of the company list. Use “Delete for everyone” on it.", null);

        AccessRead read;
        // A read that throws is treated like one that reports Unreadable.
        try { read = store.Read(); } catch { read = AccessRead.Unreadable; }
        if (read.Status == AccessStatus.Unreadable)
            return new FolderAddResult(false,
                "The access list could not be read right now, so nothing was changed. Try again in a minute.", null);

        // ClearTicks returns Ok with nothing saved when no computer has the path ticked. The
        // history entry and success message below still follow in that case.
        var result = ClearTicks(store, read, path, isOwner);
        if (!result.Ok) return result;

        // The cleared path is wrapped as a sub-folder, with its id and name derived from the path,
        // for the history and the caller.
        var sub = new FloSyncFolder(AccessApply.SubId(path),
            AccessApply.SubName(path), path);
        _history.Cleared(sub);

        _reconcileNow = true;
        return new FolderAddResult(true,
            $"“{sub.Name}” was taken off every computer's list.", sub);
    }

    private FolderAddResult ClearTicks(IAccessStore store, AccessRead access, string path, bool isOwner)
    {
        if (access.Status == AccessStatus.Unreadable)
            return new FolderAddResult(false,
                "The access list could not be read right now. Try again in a minute.", null);

        // WithoutPath gives, for each computer whose ticks held the path, its new tick list. Only
        // those computers are saved.
        var changed = FloSyncDelete.WithoutPath(access, path);
        if (changed.Count == 0)
            return new FolderAddResult(true,
                "No computer has it ticked.", null);

        AccessSaveResult save;
        // keepStopped is false here, so the stops are not adjusted during this save.
        try { save = SaveAccessAndRecord(store, changed, isOwner, AllCompanyFolders(), false); }
        catch (Exception ex)
        {
            return new FolderAddResult(false, "Could not save the access list: " + ex.Message, null);
        }
        if (!save.Ok) return new FolderAddResult(false, save.Message, null);
        return new FolderAddResult(true, "Saved.", null);
    }

    // --- Share indexes left on the drive that no computer holds -----------
    //
    // Read at most every thirty seconds.

    private IReadOnlyList<string> OrphansNow()
    {
        // The cache holds for thirty seconds. The second test forces a re-read when the clock has
        // gone back. Read at t, a call at t+20s gets the cached list and one at t+31s reads again.
        var now = DateTime.UtcNow;
        if (now - _orphansReadUtc < TimeSpan.FromSeconds(30) && now >= _orphansReadUtc)
            return _orphans;
        // The time is taken before the work, so a failed read also caches its empty result for
        // thirty seconds.
        _orphansReadUtc = now;
        try
        {
            var round = _round;
            // With no round yet, or no good folder list, there are no orphans.
            if (round is null || !_keeper.HasGoodList) return _orphans = Array.Empty<string>();
            // The folder list is rebuilt from the keeper's entries, with its removed folders
            // attached.
            var lists = new FolderListRead(_keeper.Entries.ToList(), FolderListStatus.Ok, Array.Empty<string>())
                { Removed = _keeper.Removed.ToList() };
            // The root always ends in one backslash, so relative paths can be appended directly.
            var root = (_driveRoot ?? FloSyncAccess.RootOf(_site)).TrimEnd('\\') + "\\";
            // This computer's id is passed when known, and folder existence is tested on this
            // drive.
            _orphans = FloSyncDelete.Orphans(round.Current, lists, round.Holds,
                string.IsNullOrEmpty(_myId) ? Array.Empty<string>() : new[] { _myId },
                p => Directory.Exists(root + p), now, round.Stops);
        }
        catch { _orphans = Array.Empty<string>(); }
        return _orphans;
    }

    /// <summary>
    /// Drops removed folders from the folder list once AccessApply.MayForgetRemoved allows it. The
    /// holds, the server ids and the current time are passed to that check.
    /// </summary>
    private void ForgetRemovedFolders(AccessRound round,
                                      IReadOnlyList<FloSyncDeviceEntry> others)
    {
        try
        {
            // The server is the device whose user name is "Server", or this
            // computer when it is the server.
            var serverIds = others
                .Where(o => string.Equals(o.UserName, "Server", StringComparison.OrdinalIgnoreCase))
                .Select(o => FloSyncAccess.NormalizeDevice(o.DeviceId)).ToList();
            // Servers are found by the user name "Server" on other devices, plus this computer
            // when it runs as the server.
            if (_site.Kind == FloSyncSiteKind.Server && !string.IsNullOrEmpty(_myId))
                serverIds.Add(FloSyncAccess.NormalizeDevice(_myId));
            // A folder is logged only when its removal from the folder store reports Ok.
            foreach (var removed in round.Removed)
                if (AccessApply.MayForgetRemoved(removed, round.Holds, serverIds, DateTime.UtcNow)
                    && _folderStore.Remove(removed.Id, true).Ok)
                    FloSyncLog.WriteInfo($"[FloSync] {removed.Name} is gone from every computer: it no longer stands in the folder list as removed.");
        }
        catch (Exception ex)
        {
            // Failures are logged through LogOnce and the round goes on.
            LogOnce($"removed folders could not be tidied up: {ex.Message}");
        }
    }

    /// <summary>Asks the page whether the person using this computer is the
    /// owner.</summary>
    public Func<bool> OwnerCheck { get; set; }

    private bool IsOwnerHere()
    {
        // A missing callback or one that throws counts as not the owner.
        try { return OwnerCheck?.Invoke() ?? false; }
        catch { return false; }
    }

    /// <summary>The folders on this computer's drive, each marked as a Resilio
    /// share or not and matched to the company folders. Empty where the drive
    /// cannot be read.</summary>
    public IReadOnlyList<DriveFolderRow> DriveFolders()
    {
        try
        {
            var root = (_driveRoot ?? FloSyncAccess.RootOf(_site)).TrimEnd('\\') + "\\";
            var folders = new DiskFolderTree(root);
            // Only the drive's top-level folders are listed; each is tested as a Resilio share by
            // its full path.
            return DriveFolderRows.Build(folders.Children(""),
                name => ResilioLetGo.IsResilioShare(root + name),
                AllCompanyFolders());
        }
        catch { return Array.Empty<DriveFolderRow>(); }
    }

    /// <summary>This computer's Syderio drive, as a folder tree.</summary>
    public IFolderTree DriveTree => new DiskFolderTree(_driveRoot ?? FloSyncAccess.RootOf(_site));

    /// <summary>Every computer that holds <paramref name="folderId"/>, for the per-folder
    /// "Copies" line. <paramref name="planned"/> is the page's own unsaved ticks, laid on
    /// top of what the access list says.</summary>
    public IReadOnlyList<string> CopiesOf(string folderId) => CopiesOf(folderId, null);
    /// <summary>
    /// An unknown folder id gives an empty list.
    /// </summary>
    public IReadOnlyList<string> CopiesOf(string folderId,
        IReadOnlyDictionary<string, IReadOnlyList<string>> planned)
    {
        var view = _access.View;
        var folder = AllCompanyFolders().FirstOrDefault(f => f.Id == folderId);
        if (folder is null) return Array.Empty<string>();

        var devices = _deviceEntries.Values.ToList();
        var myId = _myId;
        // A device holds the folder when it keeps all of it, or when the keep-all marks name it.
        var holders = devices.Where(d => d.KeepsAllOf(folderId)
                                      || FloSyncKeepAll.IsMarked(_keepMarks, d.DeviceId))
                             .Select(d => d.DeviceId).ToList();

        // This computer counts once.
        var own = !string.IsNullOrEmpty(myId) && (PcKeepAllNow()
            || _inPlace is not null && _inPlace.KeepFolders.Contains(folderId));
        if (own) holders.Add(myId);

        // Server ids are taken from the user name "Server", as in ForgetRemovedFolders, plus this
        // computer when it is the server.
        var serverIds = devices
            .Where(d => string.Equals(d.UserName, "Server", StringComparison.OrdinalIgnoreCase))
            .Select(d => d.DeviceId).ToList();
        if (_site.Kind == FloSyncSiteKind.Server && !string.IsNullOrEmpty(myId)) serverIds.Add(myId);
        var co = new List<string>();
        // Each cloud copy that is set up adds its provider's target id; a copy whose snapshot
        // throws is left out.
        foreach (var c in _cloud)
        {
            try { if (CloudIsSetUp(c.Snapshot())) co.Add(AccessTargets.ForProvider(c.Provider)); }
            catch { }
        }
        return AccessCopies.Of(folder, view?.World, serverIds, co, holders, planned);
    }

    /// <summary>
    /// Set up means installed and at least one of allocated, having members, or connected. For
    /// example, an installed copy with zero members that is connected counts.
    /// </summary>
    private static bool CloudIsSetUp(CloudCopySnapshot s) =>
        s.State != CloudCopyState.NotInstalled && (s.Allocated || s.Members > 0 || s.Connected);

    /// <summary>The access list as the Access tab shows it: upgraded to the
    /// current folder list, with stopped and declined folders shown unticked.</summary>
    public AccessRead ReadAccess()
    {
        var folders = AccessFolderList();
        var read = AccessVersions.Upgrade(_access.ReadStore(), folders);
        // Stops are shown unticked first, and declines are then laid over that result.
        read = AccessStops.ShowUnticked(read, Stops(), folders);
        var declined = _access.View?.Declined;
        // Declines are skipped when there are none or the read cannot take additions.
        if (declined is null || declined.Count == 0 || !read.CanAdd) return read;
        var company = FloSyncFolders.CompanyFolders(folders);
        return AccessDeclines.ShowUnticked(read, declined, company, folders, ServerPredicate());
    }

    public AccessSaveResult SaveAccess(IReadOnlyDictionary<string, IReadOnlyList<string>> changed, bool isOwner)
    {
        var none = new Dictionary<string, AccessDiff>();
        if (!isOwner) return new AccessSaveResult(false,
            "Only an admin or the owner can make changes.", null, none);
        var store = _access.Store;
        if (store is null)
            return new AccessSaveResult(false, "The access list is not available on this computer.", null, none);
        if (!store.CanWrite)
            return new AccessSaveResult(false, "Access can only be changed from a PC.", null, none);
        AccessSaveResult result;
        // keepStopped is true, so unticking or reticking a stopped folder updates the stops before
        // the list is saved.
        try { result = SaveAccessAndRecord(store, changed, isOwner, AllCompanyFolders(), true); }
        catch (Exception ex)
        {
            return new AccessSaveResult(false, "Could not save the access list: " + ex.Message, null, none);
        }
        // A failed save leaves the reconcile flag alone.
        if (result.Ok) _reconcileNow = true;
        return result;
    }

    /// <summary>Saves the access list and writes the change into the history.
    /// With <paramref name="keepStopped"/>, the stops are kept in step with
    /// the new ticks first.</summary>
    private AccessSaveResult SaveAccessAndRecord(IAccessStore store,
        IReadOnlyDictionary<string, IReadOnlyList<string>> changed, bool isOwner,
        IReadOnlyList<FloSyncFolder> company, bool keepStopped = true)
    {
        // This read serves both the stop plan and the history diff, so it happens before anything
        // is written.
        AccessRead before;
        try { before = store.Read(); } catch { before = AccessRead.Unreadable; }

        var toSave = changed;
        AccessStops.SavePlan plan = null;
        var stops = Stops();
        // The plan runs only when stops exist and the list before the save can be read.
        if (keepStopped && stops.Count > 0 && before.CanAdd)
        {
            plan = AccessStops.ForSave(changed, before, stops, company, DateTime.UtcNow, StopBy());
            // The plan may rewrite the ticks, and its version is what gets saved.
            toSave = plan.Changed;
            if (plan.ChangesStops)
            {
                // The stops are written before the access list, and a failure here returns before
                // the list is touched.
                var stopsFolder = StopsFolder();
                if (stopsFolder is null)
                    return new AccessSaveResult(false,
                        "The list of stopped folders is not available on this computer.", null,
                        new Dictionary<string, AccessDiff>());
                try
                {
                    AccessStops.Apply(stopsFolder, plan.Add, plan.Unstop, DateTime.UtcNow, StopStillNeeded);
                }
                catch (Exception ex)
                {
                    return new AccessSaveResult(false,
                        "Could not save the folders that sync again: " + ex.Message, null,
                        new Dictionary<string, AccessDiff>());
                }
            }
        }

        var result = store.Save(toSave, _site.ActorLabel, DateTime.UtcNow, isOwner);
        // History is written only when the save returned a list and the earlier read succeeded,
        // since the diff needs both.
        if (result.Ok && result.Saved is not null && before.Status != AccessStatus.Unreadable)
            _history.AccessSaved(before, result.Saved, toSave.Keys, company);

        if (plan is not null)
        {
            // Per-computer unstops are grouped so each computer gets one history entry.
            foreach (var byTarget in plan.Unstop.Where(s => !s.IsForEveryone).GroupBy(s => s.Target))
                _history.StoppedOn(byTarget.Key, byTarget.Select(s => s.Path), true);

            // An unstop for everyone is recorded against each computer in the caller's own changes
            // whose new ticks cover the path. The caller's changes are used here, not the plan's
            // rewritten ones.
            foreach (var everyone in plan.Unstop.Where(s => s.IsForEveryone))
                foreach (var pair in changed)
                    if ((pair.Value ?? Array.Empty<string>()).Any(n =>
                            FloSyncAccess.Covers(FloSyncAccess.CanonPath(n), everyone.Path)))
                        _history.StoppedOn(FloSyncAccess.NormalizeDevice(pair.Key), new[] { everyone.Path }, true);
        }
        return result;
    }

    /// <summary>Who is using the page, where the page can say so.</summary>
    public Func<FloSyncActor> ActorSource { get; set; }

    private FloSyncActor CurrentActor()
    {
        FloSyncActor given = null;
        try { given = ActorSource?.Invoke(); }
        catch { }
        // The Windows actor is built every time and fills any blank field the page left.
        var windows = FloSyncActor.FromWindows(_site, _myId);
        if (given is null) return windows;
        // FromServer always comes from this site's kind, whatever the page gave.
        return given with
        {
            WindowsUser = given.WindowsUser.Length > 0 ? given.WindowsUser : windows.WindowsUser,
            Machine = given.Machine.Length > 0 ? given.Machine : windows.Machine,
            DeviceId = given.DeviceId.Length > 0 ? given.DeviceId : windows.DeviceId,
            FromServer = _site.Kind == FloSyncSiteKind.Server
        };
    }

    /// <summary>The name a computer or a cloud copy goes by in the history,
    /// or an empty string where it cannot be found.</summary>
    private string HistoryNameOf(string targetId)
    {
        try
        {
            // The order is: cloud provider, then this computer, then cached device entries, then
            // the registry, then a short id.
            var provider = AccessTargets.ProviderOf(targetId);
            if (provider.HasValue) return CloudProviderInfo.DisplayName(provider.Value);
            if (string.Equals(targetId, _myId, StringComparison.OrdinalIgnoreCase))
                return NameOf(targetId, _site.UserLabel + " (" + Environment.MachineName + ")");
            if (_deviceEntries.TryGetValue(targetId, out var entry))
                return NameOf(targetId, entry.DisplayName);
            // The registry is matched ignoring case on the raw id, without normalizing it.
            var found = FloSyncRegistry.ReadAll(_registryFolder, null, DateTime.UtcNow).FirstOrDefault(x =>
                string.Equals(x.DeviceId, targetId, StringComparison.OrdinalIgnoreCase));
            // The last fallback is the first seven characters of the id.
            return NameOf(targetId, found?.DisplayName
                ?? (targetId.Length > 7 ? targetId[..7] : targetId));
        }
        catch { return ""; }
    }

    /// <summary>Which device ids count as the server: the known server id, or
    /// for a cloud company the owner's computers. Null where neither is known.</summary>
    internal Func<string, bool> ServerPredicate()
    {
        var serverId = ServerIdForHistory();
        if (string.IsNullOrEmpty(serverId))
        {
            // Null means no server is known, and callers such as AccessDeclines.ShowUnticked
            // receive it as it is.
            if (!CloudCompany) return null;
            return AccessWorld.OwnerPredicate(SyderioSystemFolder.OwnerComputers(
                SafeCompanyOwner(), _myId, LastCloudDevices?.Cards));
        }
        var server = FloSyncAccess.NormalizeDevice(serverId);
        // Both sides are normalized, and any device that IsServerDevice accepts also counts.
        return id => string.Equals(FloSyncAccess.NormalizeDevice(id), server, StringComparison.Ordinal)
                     || IsServerDevice(FloSyncAccess.NormalizeDevice(id));
    }

    /// <summary>What deleting <paramref name="relativePath"/> would do, read
    /// from the access list, the folder list and this computer's drive.</summary>
    public FloSyncDeletePlan PlanDelete(string relativePath)
    {
        AccessRead read;
        // A missing store and a store that throws both give Unreadable, so the plan is still
        // built.
        try { read = _access.Store?.Read() ?? AccessRead.Unreadable; }
        catch { read = AccessRead.Unreadable; }

        var root = (_driveRoot ?? FloSyncAccess.RootOf(_site)).TrimEnd('\\') + "\\";
        FolderListRead lists;
        try { lists = ReadListFile(); }
        catch
        {
            // An unreadable folder list is passed on as empty with Unreadable status, not thrown.
            lists = new FolderListRead(Array.Empty<FloSyncFolder>(),
                FolderListStatus.Unreadable, Array.Empty<string>());
        }
        return FloSyncDelete.Plan(relativePath, lists, read,
            n => ResilioLetGo.IsResilioShare(root + n));
    }
}
