using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The server window's "Files" page: it reads the shared FloSync folder into the screen's snapshot and carries out the owner's changes to it.
/// </summary>
public sealed class FloSyncFilesPage : IFloSyncPageSource
{
    private readonly FloSyncSite _site;
    private readonly string _folder;
    private readonly string _root;
    private readonly string _serverMachine;
    private readonly string _rclone;
    private readonly Func<DateTime> _now;
    private readonly FloSyncHistoryRecorder _history;
    private readonly TakeoverEngine _takeover;
    private readonly StopsKeeper _stops;
    private readonly RemovedPcsKeeper _removedPcs;
    private readonly LatestVersionReader _latest;
    private readonly object _lock = new object();
    private FloSyncFilesResult _last;
    private FolderListRead _lastList;
    private IReadOnlyDictionary<string, AccessHolds.HoldsFile> _lastHolds = new Dictionary<string, AccessHolds.HoldsFile>();
    private const string NotAvailable = "The company FloSync folder is not available on this server right now.";

    /// <summary>The shared folder above the site's registry folder; null when that folder is not known.</summary>
    public static string SharedFolderFor(FloSyncSite site) => FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder) ? Path.GetDirectoryName(site.RegistryFolder!.TrimEnd('\\')) : null;
    
    public FloSyncFilesPage(FloSyncSite site, FloSyncFilesPageOptions options = null)
    {
        _site = site;
        _folder = options?.FloSyncFolder;
        // Construction fails here for a folder the write guard refuses, before any store or writer
        // is built on it.
        FloSyncWriteGuard.ThrowIfRefused(_folder);
        // The root always ends in exactly one backslash, so paths can be joined by plain
        // concatenation.
        _root = (options?.DriveRoot ?? FloSyncAccess.RootOf(site)).TrimEnd('\\') + "\\";
        _serverMachine = options?.ServerMachine ?? Environment.MachineName;
        _rclone = options?.RcloneExe ?? site.RcloneExePath;
        _now = options?.Now ?? (() => DateTime.UtcNow);
        // The history folder is null when the FloSync folder is unknown.
        _history = new FloSyncHistoryRecorder(new FloSyncHistoryWriter(_folder is null ? null : Path.Combine(_folder, "access-history"), options?.WriterMachine ?? Environment.MachineName, options?.WriterUser ?? Environment.UserName, options?.Warn), CurrentActor, TargetName, _now);
        _stops = new StopsKeeper(() => SharedFile("access-stopped.json"));
        _removedPcs = new RemovedPcsKeeper(() => SharedFile("removed-pcs.json"));
        _latest = new LatestVersionReader(options?.InstallerFolder ?? InstallerNextTo(_folder));
        // Each page gets its own takeover state file in a fresh temp folder, so two windows never
        // share or overwrite one another's state.
        _takeover = new TakeoverEngine(site, new TakeoverOptions{StateFile = Path.Combine(Path.GetTempPath(), "Syderio-FloSync-window-" + Guid.NewGuid().ToString("N"), "takeover-state.json"), RootFolder = _root.TrimEnd('\\'), StatusFolderOf = id => _folder is null ? null : Path.Combine(_folder, "takeover", id), Now = _now});
    }

    /// <summary>The Installer folder beside the FloSync folder. Null when the FloSync folder or its parent is not known.</summary>
    public static string InstallerNextTo(string floSyncFolder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(floSyncFolder)) return null;
            string parent = Path.GetDirectoryName(floSyncFolder.TrimEnd('\\'));
            return string.IsNullOrEmpty(parent) ? null : Path.Combine(parent, "Installer");
        }
        catch { return null; }
    }

    public FloSyncSite Site => _site;
    public IReadOnlyList<FloSyncStop> Stops() => _stops.Current();
    public string FloSyncFolder => _folder;

    /// <summary>Asked at the moment of each change whether the person at the console may manage.</summary>
    public Func<bool> CanManageCheck { get; set; }

    /// <summary>Who is at the console right now; used for the change history.</summary>
    public Func<FloSyncActor> ActorSource { get; set; }

    private bool CanManageNow()
    {
        // A missing check or one that throws means no changes, never yes.
        try { return CanManageCheck?.Invoke() ?? false; } catch { return false; }
    }

    /// <summary>Changes need the owner and a current admin check (<see cref="CanManageNow"/>).</summary>
    private bool Allowed(bool isOwner) => isOwner && CanManageNow();

    private string SharedFile(string name) => _folder is null ? null : Path.Combine(_folder, name);
    private string DevicesFolder => _folder is null ? null : Path.Combine(_folder, "devices");
    private bool FolderReady()
    {
        try { return _folder is not null && Directory.Exists(_folder); } catch { return false; }
    }

    private FloSyncActor CurrentActor()
    {
        FloSyncActor who = null;
        try { who = ActorSource?.Invoke(); } catch { }
        string me;
        // The server id comes from the last read, so before any read it is empty in the history.
        lock (_lock) me = _last?.ServerId;
        var local = new FloSyncActor("", "", "", Environment.UserName, Environment.MachineName, me ?? "", FromServer: true);
        // The console actor keeps its own person fields but borrows this server's device id and
        // machine name when it has none, and every change is marked as coming from the server.
        return who is null ? local : who with { DeviceId = who.DeviceId.Length > 0 ? who.DeviceId : local.DeviceId, Machine = who.Machine.Length > 0 ? who.Machine : local.Machine, FromServer = true };
    }

    /// <summary>The line the change history writes as "who": the person and the computer at the console.</summary>
    private string ChangedBy() => FloSyncHistory.Who(CurrentActor());

    /// <summary>What FloSync calls a computer (or a cloud account) on screen.</summary>
    private string TargetName(string id)
    {
        var cloud = AccessTargets.ProviderOf(id);
        if (cloud is not null) return CloudProviderInfo.DisplayName(cloud.Value);
        lock (_lock) return _last?.Snapshot.Devices.FirstOrDefault(d => string.Equals(d.DeviceId, id, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
    }

    /// <summary>Reads right now, on a worker thread.</summary>
    public Task<FloSyncSnapshot> PollAsync(CancellationToken ct) => Task.Run(() => Read().Snapshot, ct);

    /// <summary>Read everything once: the folders, the access rules, the holds, the cloud accounts, the stops and the removed computers. Never throws.</summary>
    public FloSyncFilesResult Read()
    {
        var now = _now();
        try
        {
            if (!FolderReady())
            {
                // A missing folder still replaces the last result, so a later change that looks at
                // _last sees no devices and no server id rather than stale ones.
                var empty = new FloSyncFilesResult(new FloSyncSnapshot { Problem = NotSetUpText() }, null, null, Array.Empty<FloSyncFolder>(), Array.Empty<string>(), Array.Empty<string>());
                lock (_lock) _last = empty;
                return empty;
            }
            var list = FloSyncFolders.Read(SharedFile("folders.json"));
            // Removed folders too, so the access rules still know them.
            var withRemoved = list.Status == FolderListStatus.Ok ? list.Folders.Concat(list.Removed).ToList() : null;
            var access = new FileAccessStore(_folder, isWriter: false, folders: () => withRemoved).Read();
            var holds = AccessHolds.ReadAllFull(Path.Combine(_folder, "access-holds"), now);
            var clouds = new List<FloSyncFilesCloud>();
            // Each cloud provider is read from its own folder.
            var cloudRoot = Path.Combine(_folder, "cloud");
            bool rclone = SafeExists(_rclone);
            foreach (CloudProvider provider in Enum.GetValues<CloudProvider>())
            {
                try
                {
                    string dir = CloudMemberStore.FolderIn(cloudRoot, provider);
                    var members = CloudMemberStore.ReadAll(dir, provider);
                    // An older uploader record counts as a member when no member matches it.
                    var legacy = CloudStatusStore.Read(cloudRoot, provider);
                    // A member matching the older uploader's machine and user already stands for
                    // it, so adding it again would list the same uploader twice.
                    if (legacy is not null && !members.Any(m => m.IsSame(legacy.UploaderMachine, legacy.UploaderUser)))
                        members.Add(CloudMemberStore.LegacyAsMember(legacy));
                    var allocation = CloudAllocationStore.Read(dir);
                    clouds.Add(new FloSyncFilesCloud(provider, members, allocation,
                        allocation is null ? null : CloudHandoverStatusStore.Read(dir, allocation.RunnerDeviceId),
                        allocation is not null && CloudHandoverStore.Exists(dir, allocation.RunnerDeviceId),
                        rclone || members.Count > 0 || allocation is not null));
                }
                catch { }
            }
            var built = FloSyncFilesSnapshot.Build(new FloSyncFilesInput
                {
                    NowUtc = now,
                    ServerMachine = _serverMachine,
                    RootFolder = _root.TrimEnd('\\'),
                    Registry = FloSyncRegistry.ReadAll(DevicesFolder, null, now),
                    Links = FloSyncLinks.ReadFresh(DevicesFolder, null, now),
                    Names = FloSyncNames.Read(SharedFile("names.json")),
                    KeepMarks = FloSyncKeepAll.Read(SharedFile("keepall.json")),
                    FolderList = list,
                    Access = access,
                    Holds = holds,
                    Clouds = clouds,
                    Stops = Stops(),
                    RemovedPcs = RemovedPcList(),
                    Latest = SafeLatest(now),
                    OnThisDisk = p => Directory.Exists(_root + p),
                    // Only read when the folder list could be read; any failure gives no takeover picture.
                    Takeover = (devs, gets) =>
                    {
                        try
                        {
                            if (list.Status != FolderListStatus.Ok) return null;
                            // No device is passed as "mine": the server window looks at the
                            // takeover of every computer, not its own.
                            return _takeover.Snapshot(new TakeoverContext { List = list.Folders, MyDeviceId = "", Devices = devs, ListReadOk = true, GetsFolder = gets });
                        }
                        catch { return null; }
                    },
                });
            lock (_lock)
            {
                // All three are swapped together under the lock, so readers never see a folder
                // list from one read beside holds from another.
                _last = built;
                _lastList = list;
                _lastHolds = holds;
            }
            return built;
        }
        catch (Exception ex)
        {
            // A failed read also clears the last result; screens and checks built on it then treat
            // every computer as unknown until the next good read.
            var failed = new FloSyncFilesResult(new FloSyncSnapshot { Problem = $"The FloSync files could not be read right now: {ex.Message}" }, null, null, Array.Empty<FloSyncFolder>(), Array.Empty<string>(), Array.Empty<string>());
            lock (_lock) _last = failed;
            return failed;
        }
    }

    /// <summary>The words shown when FloSync has not been set up on this server.</summary>
    private static string NotSetUpText() => "FloSync has not been set up on this server yet.";

    /// <summary>The latest versions from the Installer folder; null when they could not be read.</summary>
    private FloSyncLatestVersions SafeLatest(DateTime nowUtc)
    {
        try { return _latest.Read(nowUtc); } catch { return null; }
    }

    /// <summary>Whether the file exists; an error counts as not there.</summary>
    private static bool SafeExists(string file)
    {
        try { return !string.IsNullOrEmpty(file) && File.Exists(file); } catch { return false; }
    }

    /// <summary>The top-level folders on the disk for the drive-wide list, with Resilio shares and the company folders marked. Empty on any error.</summary>
    public IReadOnlyList<DriveFolderRow> DriveFolders()
    {
        try
        {
            return DriveFolderRows.Build(new DiskFolderTree(_root).Children(""), n => ResilioLetGo.IsResilioShare(_root + n), AllCompanyFolders());
        }
        catch { return Array.Empty<DriveFolderRow>(); }
    }

    /// <summary>The drive's own folder tree.</summary>
    public IFolderTree DriveTree => new DiskFolderTree(_root);

    /// <summary>The company folders, from the last read of the list when it was readable, else read now; empty when the list can not be read.</summary>
    public IReadOnlyList<FloSyncFolder> AllCompanyFolders()
    {
        // The cached list is only used when its read succeeded; an older failed read falls through
        // to a fresh read.
        lock (_lock) if (_lastList is { Status: FolderListStatus.Ok } last) return FloSyncFolders.CompanyFolders(last.Folders);
        var read = FloSyncFolders.Read(SharedFile("folders.json"));
        return read.Status != FolderListStatus.Ok ? new List<FloSyncFolder>() : FloSyncFolders.CompanyFolders(read.Folders);
    }

    /// <summary>The folder list the access rules are read against, removed folders included. Null when it can not be read.</summary>
    public IReadOnlyList<FloSyncFolder> AccessFolders()
    {
        var read = FloSyncFolders.Read(SharedFile("folders.json"));
        return read.Status != FolderListStatus.Ok ? null : read.Folders.Concat(read.Removed).ToList();
    }

    /// <summary>The copies of a company folder (AccessCopies): the server first, if known, then the clouds set up, the keep-all marks and the planned changes. Empty when nothing has been read yet or the folder is unknown.</summary>
    public IReadOnlyList<string> CopiesOf(string folderId, IReadOnlyDictionary<string, IReadOnlyList<string>> planned)
    {
        FloSyncFilesResult last;
        lock (_lock) last = _last;
        if (last is null) return Array.Empty<string>();
        var folder = last.Company.FirstOrDefault(f => f.Id == folderId);
        if (folder is null) return Array.Empty<string>();
        // The server is listed first as a copy only once a read has found its id.
        var listed = last.ServerId is not null ? new List<string> { last.ServerId } : new List<string>();
        return AccessCopies.Of(folder, last.World, listed, last.CloudsSetUp, last.KeepAll, planned);
    }

    /// <summary>The change history, at most 2000 entries.</summary>
    public IReadOnlyList<FloSyncHistoryEntry> ReadHistory() => FloSyncHistory.ReadAll(_history.Writer.Folder, 2000);

    /// <summary>The store the access screen works with; saves go through <see cref="SaveAccess"/>.</summary>
    public IAccessStore PageAccessStore => new FilesAccessStore(this);

    private sealed class FilesAccessStore : IAccessStore
    {
        /// <summary>
        /// Writing needs only a known folder; whether the change is allowed is checked again inside
        /// SaveAccess.
        /// </summary>
        public bool CanWrite => _page._folder is not null;
        private readonly FloSyncFilesPage _page;
        public FilesAccessStore(FloSyncFilesPage page) { _page = page; }
        public AccessRead Read() { try { return _page.ReadAccessForScreen(); } catch { return AccessRead.Unreadable; } }
        /// <summary>
        /// The caller's changedBy and time are ignored: the save records the console actor and this
        /// page's clock.
        /// </summary>
        public AccessSaveResult Save(IReadOnlyDictionary<string, IReadOnlyList<string>> changed, string changedBy, DateTime nowUtc, bool isOwner) => _page.SaveAccess(changed, isOwner);
    }

    /// <summary>The access rules as the screen shows them: the file upgraded, stopped paths shown unticked, and declined holds shown unticked (AccessDeclines).</summary>
    internal AccessRead ReadAccessForScreen()
    {
        if (_folder is null) return AccessRead.Unreadable;
        var folders = AccessFolders();
        var rule = AccessVersions.Upgrade(new FileAccessStore(_folder, isWriter: false, folders: () => folders).Read(), folders);
        rule = AccessStops.ShowUnticked(rule, Stops(), folders);
        IReadOnlyDictionary<string, AccessHolds.HoldsFile> holds; lock (_lock) holds = _lastHolds;
        var declines = AccessHolds.DeclinedOf(holds);
        // Declined holds only matter when there are some, the rules can take additions and the
        // folder list was read; otherwise the rules show as read.
        if (declines.Count == 0 || !rule.CanAdd || folders is null) return rule;
        string server; lock (_lock) server = _last?.ServerId;
        // Without a known server id no hold is treated as the server's.
        Func<string, bool> isServer = server is null ? null : id => string.Equals(FloSyncAccess.NormalizeDevice(id), FloSyncAccess.NormalizeDevice(server), StringComparison.Ordinal);
        return AccessDeclines.ShowUnticked(rule, declines, FloSyncFolders.CompanyFolders(folders), folders, isServer);
    }

    /// <summary>Saves the access screen's changed rules (device id -> paths). Owner and admin only; stops are updated first when the change asks for it, and the change is written to the history.</summary>
    internal AccessSaveResult SaveAccess(IReadOnlyDictionary<string, IReadOnlyList<string>> changed, bool isOwner)
    {
        var diffs = new Dictionary<string, AccessDiff>();
        if (!Allowed(isOwner))
            return new AccessSaveResult(false, "Only an admin or the owner can make changes.", null, diffs);
        if (!FolderReady())
            return new AccessSaveResult(false, NotAvailable, null, diffs);
        try
        {
            var folders = AccessFolders();
            var company = folders is not null ? FloSyncFolders.CompanyFolders(folders) : new List<FloSyncFolder>();
            var store = new FileAccessStore(_folder, isWriter: true, folders: () => folders);
            var before = store.Read();

            // A folder ticked again on a computer where it was stopped syncs there again (AccessStops.ForSave).
            var effective = changed;
            AccessStops.SavePlan plan = null;
            var stops = Stops();
            // Stops are only looked at when some exist and the current rules could be read, since
            // the plan is built against them.
            if (stops.Count > 0 && before.CanAdd)
            {
                plan = AccessStops.ForSave(changed, before, stops, company, _now(), ChangedBy());
                effective = plan.Changed;
                if (plan.ChangesStops)
                {
                    // The stop file is written before the access list, so a folder ticked again
                    // never stays stopped after the new ticks land; a failure here saves no ticks
                    // at all.
                    try { AccessStops.Apply(_folder, plan.Add, plan.Unstop, _now(), s => StopStillNeeded(s, before, company)); }
                    catch (Exception exc) { return new AccessSaveResult(false, $"Could not save the folders that sync again: {exc.Message}", null, diffs); }
                }
            }

            var saved = store.Save(effective, ChangedBy(), _now(), isOwner: true);
            // History is written only when the rules before the save were readable, since the
            // difference needs both sides.
            if (saved.Ok && saved.Saved is not null && before.Status != AccessStatus.Unreadable)
                _history.AccessSaved(before, saved.Saved, effective.Keys, company);
            // The stopped-folder history uses the screen's change as asked, not the plan's version
            // of it.
            if (plan is not null) RecordSyncingAgain(plan, changed);
            return saved;
        }
        catch (Exception exc) { return new AccessSaveResult(false, $"Could not save the access list: {exc.Message}", null, diffs); }
    }

    /// <summary>Writes a history line for each computer whose stopped folders sync again through this save.</summary>
    private void RecordSyncingAgain(AccessStops.SavePlan plan, IReadOnlyDictionary<string, IReadOnlyList<string>> changed)
    {
        foreach (var group in plan.Unstop.Where(s => !s.IsForEveryone).GroupBy(s => s.Target))
            _history.StoppedOn(group.Key, group.Select(s => s.Path), true);
        // A stop for every computer: each computer that ticks it in this change syncs it again.
        foreach (var stop in plan.Unstop.Where(s => s.IsForEveryone))
            foreach (var (computer, names) in changed)
                if ((names ?? Array.Empty<string>()).Any(n => FloSyncAccess.Covers(FloSyncAccess.CanonPath(n), stop.Path)))
                    _history.StoppedOn(FloSyncAccess.NormalizeDevice(computer), new[] { stop.Path }, again: true);
    }
    
    /// <summary>Whether a stop is still needed: when the rules could not be read it is kept; otherwise only while some rule or company folder still touches its path.</summary>
    private static bool StopStillNeeded(FloSyncStop s, AccessRead read, IReadOnlyList<FloSyncFolder> company)
    {
        // With unreadable rules nothing can prove a stop is unused, so every stop stays.
        if (!read.CanAdd) return true;
        if (s.IsForEveryone)
            return read.Meta.Keys.Any(t => read.List.Roots(t).Any(r => FloSyncAccess.Covers(s.Path, r) || FloSyncAccess.Covers(r, s.Path))) ||
                   company.Any(f => FloSyncAccess.Covers(s.Path, FloSyncAccess.CanonPath(f.RelativePath)));
        return AccessApply.RootsOf(read, s.Target, company).Any(r => FloSyncAccess.Covers(r, s.Path) || FloSyncAccess.Covers(s.Path, r));
    }
    
    /// <summary>Whether "Stop syncing" can be offered for this computer: a known computer, not the server, whose app is new enough (AccessStops.CanStopOn). Null if it can, else the words why not.</summary>
    public string StopOnComputerRefusal(string deviceId)
    {
        string id = FloSyncAccess.NormalizeDevice(deviceId);
        if (!FloSyncRegistry.IsValidDeviceId(id)) return "That is not a computer FloSync knows.";
        FloSyncFilesResult last; lock (_lock) last = _last;
        // Checked both by the last read's server id and, below, by the computer's app kind, so the
        // server is refused even when its id is not yet known.
        if (last?.ServerId is not null && string.Equals(last.ServerId, id, StringComparison.Ordinal)) return "The server keeps its files when a folder is unticked there.";
        var computer = last?.Snapshot.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, id, StringComparison.Ordinal));
        if (computer is null) return "That computer is not known yet. Wait a moment and try again.";
        if (FloSyncAppKinds.Of(computer) == "server") return "The server keeps its files when a folder is unticked there.";
        string version = FloSyncAppVersion.Normalize(computer.AppVersion);
        return AccessStops.CanStopOn(version, computer.AppKind) ? null : $"{computer.Name} runs {(version is null ? "an older Syderio" : "Syderio " + version)}. It must be on Syderio 4.0.30 or newer first to stop syncing and leave the files there.";
    }

    /// <summary>Stops syncing the given whole folders on one computer, which keeps its files, then saves that computer's roots from the screen. Owner and admin only.</summary>
    public AccessSaveResult StopOnComputer(string deviceId, IReadOnlyList<string> screenRoots, IReadOnlyList<string> stopPaths, bool isOwner)
    {
        var diffs = new Dictionary<string, AccessDiff>();
        if (!Allowed(isOwner)) return new AccessSaveResult(false, "Only an admin or the owner can make changes.", null, diffs);
        if (!FolderReady()) return new AccessSaveResult(false, NotAvailable, null, diffs);
        string dev = FloSyncAccess.NormalizeDevice(deviceId);
        string refused = StopOnComputerRefusal(dev);
        if (refused is not null) return new AccessSaveResult(false, refused, null, diffs);
        IReadOnlyList<FloSyncFolder> folders = null;
        try
        {
            folders = AccessFolders();
            var company = folders is not null ? FloSyncFolders.CompanyFolders(folders) : (IReadOnlyList<FloSyncFolder>)new List<FloSyncFolder>();
            var before = AccessVersions.Upgrade(new FileAccessStore(_folder, isWriter: false, folders: () => folders).Read(), folders);
            if (!before.CanAdd) return new AccessSaveResult(false, "The access list could not be read right now, so nothing was changed. Try again in a minute.", null, diffs);
            var keep = AccessApply.RootsOf(before, dev, company);
            // Paths are made canonical, blanks dropped and repeats removed without regard to case;
            // for example "Sales", "sales\" and "" become one target if CanonPath makes them the
            // same.
            var targets = stopPaths.Select(FloSyncAccess.CanonPath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (targets.Count == 0) return new AccessSaveResult(false, "Choose the folders to stop.", null, diffs);
            // Only a path ticked as a whole root for that computer can stop alone; a folder inside
            // a ticked root is refused.
            foreach (var p in targets)
                if (!keep.Any(r => string.Equals(FloSyncAccess.CanonPath(r), p, StringComparison.OrdinalIgnoreCase)))
                    return new AccessSaveResult(false, $"“{p}” is not ticked as a whole folder for that computer, so it cannot stop there on its own.", null, diffs);

            var now = _now();
            AccessStops.Apply(_folder, targets.Select(p => new FloSyncStop(dev, p, now, ChangedBy())), Array.Empty<FloSyncStop>(), now, s => StopStillNeeded(s, before, company));
            _history.StoppedOn(dev, targets, again: false);
            // Only the first seven characters of the device id go into the log, or fewer when the
            // id is shorter.
            FloSyncLog.WriteInfo($"[FloSync] stop syncing on {dev[..Math.Min(7, dev.Length)]} from the server window (its files stay there): {string.Join(", ", targets)}.");
        }
        catch (Exception exc) { return new AccessSaveResult(false, $"Could not save it: {exc.Message}", null, diffs); }
        // The stop is written before the screen's roots are saved; if that save then fails, the
        // stop already stays in place.
        return SaveAccess(new Dictionary<string, IReadOnlyList<string>> { [dev] = screenRoots }, isOwner);
    }

    /// <summary>Renames what FloSync calls a computer. Owner and admin only. Null on success, else the words why not.</summary>
    public string Rename(string deviceId, string newName, bool isOwner)
    {
        if (!Allowed(isOwner)) return "Only an admin or the owner can make changes.";
        string id = FloSyncAccess.NormalizeDevice(deviceId);
        if (!FloSyncRegistry.IsValidDeviceId(id)) return "That is not a computer FloSync knows.";
        string name = FloSyncNames.Validate(newName, out string problem);
        if (name is null) return problem;
        if (!FolderReady()) return NotAvailable;
        try
        {
            // The old name, for the history line.
            string old = TargetName(id);
            FloSyncNames.Set(_folder, id, name, ChangedBy(), _now());
            _history.Renamed(id, old.Length > 0 ? old : id, name);
            return null;
        }
        catch (Exception exc) { return $"Could not save the name: {exc.Message}"; }
    }

    /// <summary>Turns keep-all on or off for a computer. Owner and admin only. Null on success.</summary>
    public string SetComputerKeepAll(string deviceId, bool on, bool isOwner)
    {
        if (!Allowed(isOwner)) return "Only an admin or the owner can make changes.";
        string id = FloSyncAccess.NormalizeDevice(deviceId);
        if (!FloSyncRegistry.IsValidDeviceId(id)) return "That is not a computer FloSync knows.";
        if (!FolderReady()) return NotAvailable;
        try { FloSyncKeepAll.Set(_folder, id, on, ChangedBy(), _now(), isOwner: true); _history.KeepAllChanged(id, on); return null; }
        catch (Exception exc) { return $"Could not save: {exc.Message}"; }
    }
    
    /// <summary>Sets the server's copy of a company folder to placeholders only or full. Owner and admin only. Null on success, else the words why not.</summary>
    public string SetServerCopy(string folderId, bool placeholdersOnly, bool isOwner)
    {
        if (!Allowed(isOwner)) return "Only an admin or the owner can make changes.";
        if (!FolderReady()) return NotAvailable;
        var store = new FileFolderListStore(SharedFile("folders.json"), isWriter: true, now: _now);
        var result = store.SetServerCopy(folderId, placeholdersOnly ? "placeholders" : "full", true);
        if (!result.Ok) return result.Message;
        string me; lock (_lock) me = _last?.ServerId;
        // The folder falls back to the store's result, then the company list, then a bare full
        // folder named by its id, so the history line always has a folder.
        _history.ServerCopyChanged(result.Folder ?? AllCompanyFolders().FirstOrDefault(f => f.Id == folderId) ?? new FloSyncFolder(folderId, folderId, folderId, "", null, null, false, null, "full"), placeholdersOnly, me);
        return null;
    }

    /// <summary>Removes a company folder from the list for everyone and takes its ticks off the computers' lists. Owner and admin only.</summary>
    public FolderAddResult RemoveFolderForEveryone(string folderId, bool isOwner)
    {
        if (!Allowed(isOwner)) return new FolderAddResult(false, "Only an admin or the owner can make changes.", null);
        if (!FolderReady()) return new FolderAddResult(false, NotAvailable, null);
        var store = new FileFolderListStore(SharedFile("folders.json"), isWriter: true, now: _now);
        var read = store.Read();
        if (read.Status != FolderListStatus.Ok) return new FolderAddResult(false, "The folder list could not be read right now, so nothing was removed. Try again in a minute.", null);
        // Device entries are not company folders and are never removed here.
        var found = read.Folders.FirstOrDefault(f => f.Id == folderId && !f.IsDeviceEntry);
        // A folder already in the removed part of the list gets its own message, so a second click
        // does not read as "not in the list".
        if (found is null) return new FolderAddResult(false, read.Removed.Any(r => r.Id == folderId) ? "That folder is already being removed for everyone." : "That folder is not in the list.", null);
        var result = store.Remove(folderId, isOwner: true);
        if (result.Ok)
        {
            FloSyncLog.WriteInfo($"[FloSync] folder removed for everyone from the server window: {found.Name} ({found.RelativePath}).");
            _history.FolderRemovedForEveryone(found);
            // The folder is already off the list when its ticks are cleared; a failure to clear is
            // only logged and the remove still counts as done.
            var cleared = ClearTicks(found.RelativePath);
            if (!cleared.Ok) FloSyncLog.WriteWarn($"[FloSync] the ticks of {found.Name} could not be taken off the computers' lists: {cleared.Message}");
        }
        return !result.Ok ? result : result with { Message = DeletedBoxText.Deleted(found.Name, DeletedFolders().KeepDays) };
    }

    /// <summary>Deletes a folder for everyone, as planned by <see cref="PlanDelete"/>: a company folder is removed from the list; any other folder gets a tombstone in the list and its ticks are taken off. Owner and admin only.</summary>
    public FolderAddResult DeleteForEveryone(string relativePath, bool isOwner)
    {
        if (!Allowed(isOwner)) return new FolderAddResult(false, "Only an admin or the owner can make changes.", null);
        if (!FolderReady()) return new FolderAddResult(false, NotAvailable, null);
        var plan = PlanDelete(relativePath);
        if (!plan.CanDelete) return new FolderAddResult(false, plan.Refusal, null);
        // A company folder goes through the remove path instead, which checks the owner again.
        if (plan.Kind == FloSyncDeleteKind.RegisteredFolder) return RemoveFolderForEveryone(plan.Folder.Id, isOwner);
        var tombstone = FloSyncDelete.TombstoneFor(plan.Path, ChangedBy());
        var store = new FileFolderListStore(SharedFile("folders.json"), isWriter: true, now: _now);
        var marked = store.MarkRemoved(tombstone, isOwner: true);
        if (!marked.Ok) return marked;
        _history.DeletedForEveryone(marked.Folder ?? tombstone);
        var cleared = ClearTicks(plan.Path);
        // Here a failure to clear the ticks fails the call even though the tombstone is already
        // written and recorded.
        if (!cleared.Ok) return new FolderAddResult(false, $"“{plan.Name}” is being deleted from every computer, but it could not be taken off their lists yet: {cleared.Message}", null);
        FloSyncLog.WriteInfo($"[FloSync] folder deleted for everyone from the server window: {plan.Path}.");
        return new FolderAddResult(true, DeletedBoxText.Deleted(plan.Name, DeletedFolders().KeepDays), marked.Folder ?? tombstone);
    }

    /// <summary>The server's FloDrive Deleted Items, with the owner's keep setting applied; Unreadable on any error.</summary>
    public DeletedBoxListing DeletedFolders()
    {
        try { return DeletedBoxSettings.WithOwnersKeep(DeletedBoxShared.Read(_folder), _folder); }
        catch { return DeletedBoxListing.Unreadable; }
    }

    /// <summary>The ids of the restore requests still waiting.</summary>
    public IReadOnlySet<string> RestoresWaiting()
    {
        try { return DeletedBoxShared.WaitingEntryIds(_folder); }
        catch { return new HashSet<string>(); }
    }

    /// <summary>Sets how many days deleted folders are kept. Owner and admin only. Null on success, else the words why not.</summary>
    public string SetDeletedKeepDays(int days, bool isOwner)
    {
        if (!Allowed(isOwner)) return "Only an admin or the owner can make changes.";
        if (!FolderReady()) return NotAvailable;
        string why = DeletedBoxSettings.Write(_folder, days, ChangedBy(), _now());
        if (why is not null) return why;
        _history.DeletedKeepDaysChanged(days);
        return null;
    }

    /// <summary>Asks the server to bring a folder back from FloDrive Deleted Items. Owner and admin only. Null on success, else the words why not.</summary>
    public string RequestRestore(string entryId, bool isOwner)
    {
        if (!Allowed(isOwner)) return "Only an admin or the owner can make changes.";
        if (!FolderReady()) return NotAvailable;
        var listing = DeletedFolders();
        if (listing.Status != DeletedBoxListingStatus.Ok) return "The server's FloDrive Deleted Items could not be read right now. Try again in a minute.";
        var entry = listing.Folders.FirstOrDefault(f => f.Id == entryId);
        if (entry is null) return "That folder is no longer in the server's FloDrive Deleted Items.";
        string refused = DeletedBoxText.RestoreRefusal(entry, RestoresWaiting().Contains(entryId));
        if (refused is not null) return refused;
        string why = DeletedBoxShared.WriteRequest(_folder, entryId, CurrentActor(), _now(), out _);
        if (why is not null) return why;
        _history.DeletedBoxRestoreAsked(entry);
        FloSyncLog.WriteInfo($"[FloSync] restore of {entry.Name} ({entry.RelativePath}) from FloDrive Deleted Items asked from the server window.");
        return null;
    }
    
    /// <summary>Stops syncing a folder for every computer without deleting anything: every computer and the server keep their files, and the clouds' ticks for it are taken off. Owner and admin only.</summary>
    public FolderAddResult StopSyncingForEveryone(string relativePath, bool isOwner)
    {
        if (!Allowed(isOwner)) return new FolderAddResult(false, "Only an admin or the owner can make changes.", null);
        if (!FolderReady()) return new FolderAddResult(false, NotAvailable, null);
        var plan = PlanDelete(relativePath);
        if (!plan.CanDelete) return new FolderAddResult(false, plan.Refusal, null);
        if (!plan.CanStopSyncing) return new FolderAddResult(false, plan.StopRefusal ?? "This folder was moved from Resilio. To stop syncing it with FloSync, give it back to Resilio from its own row.", null);
        // A folder not in the list is described from its path alone, so the history and the
        // message have a name for it.
        var folder = plan.Folder ?? new FloSyncFolder(AccessApply.SubId(plan.Path), AccessApply.SubName(plan.Path), plan.Path, "", null, null, false, null, "full");
        var now = _now();

        // An unreadable access list keeps every stop (StopStillNeeded).
        var folders = AccessFolders();
        IReadOnlyList<FloSyncFolder> company;
        if (folders is not null) {
            company = FloSyncFolders.CompanyFolders(folders);
        } else {
            IReadOnlyList<FloSyncFolder> g = new List<FloSyncFolder>();
            company = g;
        }
        AccessRead read; try { read = new FileAccessStore(_folder, isWriter: false, folders: () => folders).Read(); } catch { read = AccessRead.Unreadable; }
        // "ALL" marks a stop for every computer; the rules read just before decide which stops are
        // still needed.
        try { AccessStops.Apply(_folder, new[] { new FloSyncStop("ALL", plan.Path, now, ChangedBy()) }, Array.Empty<FloSyncStop>(), now, s => StopStillNeeded(s, read, company)); }
        catch (Exception exc) { return new FolderAddResult(false, $"Could not save it: {exc.Message}", null); }
        _history.StoppedSyncing(folder);
        // Only cloud targets lose their ticks; computers keep theirs, and the stop keeps them from
        // syncing the folder.
        var cleared = ClearTicks(plan.Path, cloudsOnly: true);
        if (!cleared.Ok) FloSyncLog.WriteWarn($"[FloSync] the storages' ticks of {folder.Name} could not be taken off: {cleared.Message}");
        FloSyncLog.WriteInfo($"[FloSync] folder stops syncing everywhere from the server window (every computer keeps its files): {folder.Name} ({plan.Path}).");
        return new FolderAddResult(true, $"“{folder.Name}” stops syncing everywhere. Every computer and the server keep their files.", folder);
    }

    // ===== Removed PCs =====
    /// <summary>The computers taken off the network.</summary>
    public IReadOnlyList<FloSyncRemovedPc> RemovedPcList() { return _removedPcs.Current(); }

    /// <summary>Why a computer cannot be taken off the network (RemovedPcChange.RemoveRefusal); null when it can.</summary>
    public string RemovePcRefusal(string deviceId)
    {
        string id = FloSyncAccess.NormalizeDevice(deviceId);
        FloSyncFilesResult last; lock (_lock) last = _last;
        var device = last is null ? null : last.Snapshot.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, id, StringComparison.Ordinal));
        // A computer is treated as the server when its id matches the last read's server id or its
        // app kind says so.
        bool isServer = (last?.ServerId is not null && string.Equals(last.ServerId, id, StringComparison.Ordinal)) || (device is not null && FloSyncAppKinds.Of(device) == "server");
        return RemovedPcChange.RemoveRefusal(id, null, isServer, device is not null, RemovedPcList());
    }

    /// <summary>Takes a computer off the network. Owner and admin only.</summary>
    public FolderAddResult RemovePcFromNetwork(string deviceId, bool isOwner)
    {
        if (!Allowed(isOwner)) return new FolderAddResult(false, "Only an admin or the owner can make changes.", null);
        if (!FolderReady()) return new FolderAddResult(false, NotAvailable, null);
        string id = FloSyncAccess.NormalizeDevice(deviceId);
        string why = RemovePcRefusal(id);
        if (why is not null) return new FolderAddResult(false, why, null);
        FloSyncDeviceView device; lock (_lock) device = _last?.Snapshot.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, id, StringComparison.Ordinal));
        var folders = AccessFolders();
        var store = new FileAccessStore(_folder, isWriter: true, folders: () => folders);
        // Without a known name the first seven characters of the id are used; the id must be at
        // least that long or this throws.
        return RemovedPcChange.Remove(_folder, store, id, device?.Name ?? id[..7], ChangedBy(), _now(), _history, device?.AppVersion);
    }

    public FolderAddResult AddPcBack(string deviceId, bool isOwner)
    {
        if (!Allowed(isOwner)) return new FolderAddResult(false, "Only an admin or the owner can make changes.", null);
        if (!FolderReady()) return new FolderAddResult(false, NotAvailable, null);
        string id = FloSyncAccess.NormalizeDevice(deviceId);
        var removed = RemovedPcList();
        string why = RemovedPcChange.AddBackRefusal(id, removed);
        if (why is not null) return new FolderAddResult(false, why, null);
        string knownName = TargetName(id);
        // The name shown now is preferred, then the name saved when the PC was removed, then the
        // first seven characters of the id.
        return RemovedPcChange.AddBack(_folder, id, knownName.Length > 0 ? knownName : (RemovedPcs.Find(removed, id)?.Name ?? id[..7]), _history);
    }

    /// <summary>Takes a path that is not part of the company list off every computer's list. Owner and admin only.</summary>
    public FolderAddResult ClearForEveryone(string relativePath, bool isOwner)
    {
        if (!Allowed(isOwner)) return new FolderAddResult(false, "Only an admin or the owner can make changes.", null);
        if (!FolderReady()) return new FolderAddResult(false, NotAvailable, null);
        string path = FloSyncAccess.CanonPath(relativePath);
        var read = FloSyncFolders.Read(SharedFile("folders.json"));
        // A path inside any company folder is refused here; this only holds when the list was
        // readable, and an unreadable list lets the clear go ahead.
        if (read.Status == FolderListStatus.Ok && read.Folders.Any(f => !f.IsDeviceEntry && FloSyncAccess.Covers(FloSyncAccess.CanonPath(f.RelativePath), path)))
            return new FolderAddResult(false, "That folder is part of the company list. Use “Delete for everyone” on it.", null);
        var cleared = ClearTicks(path);
        if (!cleared.Ok) return cleared;
        var folder = new FloSyncFolder(AccessApply.SubId(path), AccessApply.SubName(path), path, "", null, null, false, null, "full");
        _history.Cleared(folder);
        return new FolderAddResult(true, $"“{folder.Name}” was taken off every computer's list.", folder);
    }

    /// <summary>Plans a delete of the given path (FloSyncDelete.Plan) from the folder list and the access rules as they are now. Nothing is changed.</summary>
    public FloSyncDeletePlan PlanDelete(string relativePath)
    {
        var read = FloSyncFolders.Read(SharedFile("folders.json"));
        string Root(string n) => _root + n;
        // Without a folder the plan is made against rules marked unreadable, not a failed read.
        AccessRead access = _folder is null ? AccessRead.Unreadable
            : new FileAccessStore(_folder, isWriter: false, folders: () => read.Status == FolderListStatus.Ok ? read.Folders.Concat(read.Removed).ToList() : null).Read();
        return FloSyncDelete.Plan(relativePath, read, access, n => ResilioLetGo.IsResilioShare(Root(n)));
    }

    private FolderAddResult ClearTicks(string relativePath, bool cloudsOnly = false)
    {
        try
        {
            // Nothing is saved when the access list can not be read.
            var folders = AccessFolders();
            var store = new FileAccessStore(_folder, isWriter: true, folders: () => folders);
            var before = store.Read();
            // Nothing is saved when the rules are unreadable, so ticks can not be lost by saving
            // over a list that failed to read.
            if (before.Status == AccessStatus.Unreadable)
                return new FolderAddResult(false, "The access list could not be read right now. Try again in a minute.", null);
            var cleared = FloSyncDelete.WithoutPath(before, relativePath);
            if (cloudsOnly)
                cleared = cleared.Where(kv => AccessTargets.IsCloud(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            // A path no target has ticked counts as success with nothing written.
            if (cleared.Count == 0)
                return new FolderAddResult(true, "No computer has it ticked.", null);
            var saved = store.Save(cleared, ChangedBy(), _now(), isOwner: true);
            if (!saved.Ok || saved.Saved is null)
                return new FolderAddResult(false, saved.Message, null);
            _history.AccessSaved(before, saved.Saved, cleared.Keys, folders is not null ? FloSyncFolders.CompanyFolders(folders) : new List<FloSyncFolder>());
            return new FolderAddResult(true, "Saved.", null);
        }
        catch (Exception exc) { return new FolderAddResult(false, $"Could not save the access list: {exc.Message}", null); }
    }
}

/// <summary>Where and how the page reads; unset values fall back to the site and this computer.</summary>
public sealed class FloSyncFilesPageOptions
{
    /// <summary>The company FloSync folder.</summary>
    public string FloSyncFolder { get; set; }

    /// <summary>The FloSync drive's root. Default: <see cref="FloSyncAccess.RootOf"/> for the site.</summary>
    public string DriveRoot { get; set; }

    /// <summary>This computer's own name. Default: Environment.MachineName.</summary>
    public string ServerMachine { get; set; }

    /// <summary>The machine name written with history lines. Default: Environment.MachineName.</summary>
    public string WriterMachine { get; set; }

    /// <summary>The user name written with history lines. Default: Environment.UserName.</summary>
    public string WriterUser { get; set; }

    /// <summary>The rclone executable. Default: the site's RcloneExePath.</summary>
    public string RcloneExe { get; set; }

    /// <summary>The Installer folder the latest versions are read from. Default: beside the FloSync folder (<see cref="FloSyncFilesPage.InstallerNextTo"/>).</summary>
    public string InstallerFolder { get; set; }

    /// <summary>The clock. Default: DateTime.UtcNow.</summary>
    public Func<DateTime> Now { get; set; }

    /// <summary>Called when the history writer could not save an entry.</summary>
    public Action<string> Warn { get; set; }
}
