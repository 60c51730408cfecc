/*
 * Holds the mutable state of the sync service and the constructor that builds its helpers. Each
 * option falls back to a default taken from the site. The constructor then creates the access
 * applier and, depending on the site kind, the server-only deleted box, one cloud copy service per
 * provider, the fetch service, personal storage, the on-demand host and the in-place host. Many of
 * these helpers get lambdas that read service fields only when called. So fields assigned later in
 * the constructor, such as _inPlace, _fetch and _onDemand, are visible to those callbacks once
 * they run, and stay null if their branch is skipped.
 */
using System.Text.Json;

using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    private readonly object _linkGuardLock = new();

    /// <summary>
    /// Device or folder keys seen here are compared without regard to case.
    /// </summary>
    private readonly HashSet<string> _cloudAnnounced =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Volatile so a reader on another thread sees the most recently assigned step text without
    /// taking a lock; it starts as "not started".
    /// </summary>
    private volatile string _reconcileStep = "not started";

    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _relayGate = new(1, 1);

    private readonly object _walkLock = new();

    /// <summary>
    /// Keyed with an ordinal, case-sensitive comparer; each entry carries the folder, a path, a
    /// fetch flag and the folder list to check against.
    /// </summary>
    private readonly Dictionary<string, (FloSyncFolder folder, string path, bool fetch, IReadOnlyList<FloSyncFolder> guard)> _walkQueue =
        new(StringComparer.Ordinal);

    private readonly CancellationTokenSource _cts = new();

    private readonly object _stateLock = new();

    private DateTime _lastRegistryWriteUtc = DateTime.MinValue;

    private DateTime _lastCardHealUtc = DateTime.MinValue;

    /// <summary>
    /// Volatile reference: writers replace the whole list, and readers such as the disk watch
    /// callback get either the old or the new list, never a partly built one.
    /// </summary>
    private volatile IReadOnlyList<string> _folderStatuses = Array.Empty<string>();

    private DateTime _nextStartTryUtc = DateTime.MinValue;

    private string _lastLogged = "";

    private readonly Dictionary<string, DateTime> _deviceLogAt = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _pollLock = new();

    private DateTime _lastPollUtc = DateTime.MinValue;

    /// <summary>
    /// Uses the default, case-sensitive string comparer, unlike the device dictionaries near it.
    /// </summary>
    private readonly Dictionary<string, (long Files, long Bytes)> _lastTotals = new();

    private readonly List<FloSyncEventView> _events = new();

    /// <summary>
    /// Uses the default case-sensitive comparer, while _deviceEntries below ignores case; a lookup
    /// by id can therefore match one and miss the other.
    /// </summary>
    private Dictionary<string, string> _deviceNames = new();
    private Dictionary<string, FloSyncDeviceEntry> _deviceEntries =
        new(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, FloSyncNameEntry> _names =
        new(StringComparer.OrdinalIgnoreCase);

    private DateTime _namesReadUtc = DateTime.MinValue;

    private List<FloSyncLinkFile> _linkFiles = new();

    private DateTime _linkFilesReadUtc = DateTime.MinValue;
    private readonly LinkRateTracker _linkRates = new();

    private readonly BusyFileTracker _busy = new();

    /// <summary>
    /// Volatile for the same reason as _folderStatuses; it starts as the shared empty folder list
    /// rather than null.
    /// </summary>
    private volatile IReadOnlyList<FloSyncFolder> _folders = FloSyncFolders.None;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _markerWarnings =
        new(StringComparer.Ordinal);

    private Dictionary<string, FloSyncKeepAllEntry> _keepMarks =
        new(StringComparer.OrdinalIgnoreCase);

    private string _lastKeepKey = "";

    private readonly List<CloudCopyService> _cloud = new();

    private readonly CloudFolderGate _cloudGate = new();

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _settledWithErrorsLogged =
        new(StringComparer.Ordinal);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<FloSyncConflictCopy>> _conflictCopiesByFolder =
        new(StringComparer.Ordinal);

    private IReadOnlyList<string> _orphans = Array.Empty<string>();

    private DateTime _orphansReadUtc = DateTime.MinValue;

    private DateTime _linksWrittenUtc = DateTime.MinValue;
    private readonly LinkWriteReporter _linkWrites = new();

    /// <summary>
    /// Volatile, and replaced as a whole dictionary, so readers need no lock to see a consistent
    /// set of counts.
    /// </summary>
    private volatile Dictionary<string, LinkCount> _ownCounts =
        new(StringComparer.OrdinalIgnoreCase);

    private DateTime _ownCountsUtc = DateTime.MinValue;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _conflictWalkAt =
        new(StringComparer.Ordinal);

    private DateTime _lastSnapshotUtc = DateTime.MinValue;

    private IReadOnlyDictionary<string, AccessHolds.HoldsFile> _holdsCache =
        new Dictionary<string, AccessHolds.HoldsFile>();

    private DateTime _holdsReadUtc = DateTime.MinValue;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.List<TombstoneKept>> _keptByFolder =
        new(StringComparer.Ordinal);

    private string _lastKeptKey = "";

    private DateTime _emptyCheckUtc = DateTime.MinValue;

    /// <summary>
    /// Starts from the static request counter's value at construction, not from zero.
    /// </summary>
    private long _emptySeenRequests = EmptyFolderFiles.RequestCount;

    private DateTime _emptyReportWrittenUtc = DateTime.MinValue;

    private DateTime _serverListWrittenUtc = DateTime.MinValue;

    private readonly HashSet<string> _emptyLogged = new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<EmptyFolderFileFinding> _emptyFindings = Array.Empty<EmptyFolderFileFinding>();

    private DateTime _logCheckUtc = DateTime.MinValue;

    private readonly Dictionary<string, EmptyFolderFileFinding> _peerFindings =
        new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<EmptyFolderFileAlert> _emptyAlerts = Array.Empty<EmptyFolderFileAlert>();

    private DateTime _emptyAlertsReadUtc = DateTime.MinValue;

    private readonly SemaphoreSlim _myCopyGate = new(1, 1);

    private readonly object _pauseInit = new();

    /// <summary>
    /// Starts unsignalled with a maximum count of one; releasing it while the count is already one
    /// throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _pauseKick = new(0, 1);

    private string _lastPauseProblem = "";

    private DateTime _phoneAskedUtc = DateTime.MinValue;

    private DateTime _listMirrorAskedUtc = DateTime.MinValue;

    private DateTime _resilioRemoveCheckedUtc = DateTime.MinValue;

    private readonly HashSet<string> _retiredSaid = new(StringComparer.OrdinalIgnoreCase);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _scanAfterWritePending =
        new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<(string ListName, string Path)> _syncedFolders =
        Array.Empty<(string ListName, string Path)>();

    private DateTime _syncedFoldersReadUtc = DateTime.MinValue;

    private readonly object _sharedDiskLock = new();
    private DateTime _sharedDiskLookedUtc = DateTime.MinValue;

    private DateTime _systemFolderCheckedUtc = DateTime.MinValue;

    private DateTime _systemMoveRunUtc = DateTime.MinValue;

    private readonly Dictionary<string, long> _relaySeen = new(StringComparer.Ordinal);

    private IReadOnlyDictionary<string, DateTime> _controlHandedOver =
        new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    private DateTime _controlHoldingPurgedUtc = DateTime.MinValue;

    private readonly object _takeoverLock = new();

    private DateTime _resilioReportWrittenUtc = DateTime.MinValue;

    private DateTime _resilioReportCheckedUtc = DateTime.MinValue;
    private DateTime _readinessReadUtc = DateTime.MinValue;

    private IReadOnlyList<(string Id, string Name, bool Cloud, bool OnThisPc)> _takeoverDevices =
        Array.Empty<(string, string, bool, bool)>();

    private readonly Dictionary<string, (DateTime Asked, DateTime FolderChanged, TakeoverReservedNames.ScanResult Result)> _reservedScans =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed case-insensitively, like _reservedScans, so both dictionaries treat keys that differ
    /// only by case as the same key.
    /// </summary>
    private readonly Dictionary<string, Task<TakeoverReservedNames.ScanResult>> _reservedRunning =
        new(StringComparer.OrdinalIgnoreCase);

    public FloSyncService(Func<bool> healthy, FloSyncSite? site = null, FloSyncServiceOptions? options = null)
    {
        // Kept as given; callbacks below call it through SafeHealthy.
        _qHealthy = healthy;
        // With no site given, the desktop site is used, and the executable and registry paths come
        // from it.
        _site = site ?? FloSyncSite.Desktop();
        _exe = _site.ExePath;
        _registryFolder = _site.RegistryFolder;
        _listFileOverride = options?.FolderListFile;
        _pauseFileOption = options?.PauseFile;
        _folderCheck = options?.FolderCheck;
        _takeoverOptions = options?.Takeover;
        _bringIn = options?.BringIn;
        _myCopy = options?.MyCopy;
        // Stores not supplied in options are built from the site; the folder list store also
        // honours the list file override read just above.
        _folderStore = options?.FolderStore ?? FileFolderListStore.ForSite(_site, _listFileOverride);
        _nameStore = options?.NameStore ?? FileNameStore.ForSite(_site);
        _phones = options?.PhoneStore;
        _listMirror = options?.ListMirror;
        _cloudDevices = options?.CloudDevices;
        // Assigned before the access applier is built, because its Serverless value is copied from
        // this property at that point.
        CloudCompany = options?.CloudCompany ?? false;
        _companyOwner = options?.CompanyOwner;
        // By default the folder list is read by ReadListFile; the keeper wraps whichever reader is
        // chosen together with a last-good file.
        _readFolders = options?.FolderList ?? new Func<FolderListRead>(ReadListFile);
        _keeper = new FolderListKeeper(_readFolders, options?.LastGoodFile ?? _site.LastGoodFolderListFile);
        // ReleaseFolderChecked uses the in-place host when one exists and otherwise unregisters
        // the cloud files root. MayResumeFolder is true only if the service is healthy, the folder
        // has no link guard warning, it is not the trial folder, and its path under the root is
        // not a real reparse link.
        _access = new AccessApplier(_site, options?.Access, AccessFolderList, options?.AccessStore)
        {
            ReleaseFolderChecked = (id, path) =>
                _inPlace != null ? _inPlace.ReleaseForWipe(id, path) : CloudFilesRoot.TryUnregister(path),
            MayResumeFolder = (id, rel) =>
                SafeHealthy()
                && LinkGuard.WarningOf(id) == null
                && !string.Equals(id, FloSyncFolders.Trial.Id, StringComparison.Ordinal)
                && !ReparseLinks.IsRealLink(Path.Combine(_site.RootFolder, rel)),
            PauseFolderEngine = id => _inPlace?.PauseFolder(id),
            CloudBusy = () => _cloud.Any(c => c.SyncingNow),
            PausedUntil = () => OwnPausedUntil(),
            LetGoEpoch = () => PauseKeeper.LetGoEpoch,
            SharedDisk = () => SharedDiskNow(),
            Serverless = CloudCompany,
            OwnerComputers = () =>
                SyderioSystemFolder.OwnerComputers(SafeCompanyOwner(), _myId, LastCloudDevices?.Cards),
        };
        _driveRoot = options?.DriveRoot;
        _load = options?.Load ?? MachineLoadReport.ForSite(_site);
        _reportedProblems = options?.ReportedProblems;
        // On a server site the backing path defaults to the site root; on other sites it defaults
        // to null.
        Func<string?> qBackingPath = options?.QBackingPath
            ?? (() => _site.Kind == FloSyncSiteKind.Server ? _site.RootFolder : null);
        _myCopyQBacking = qBackingPath;
        _driveEncryption = options?.DriveEncryption ?? new DriveEncryptionReport(qBackingPath, null, null);
        _diskWatch = new FloSyncDiskWatch(
            () => _site.HomeFolder,
            () =>
            {
                // Falls back to the home folder when the backing path is null; if the path
                // callback throws, the watch gets null instead.
                try { return qBackingPath() ?? _site.HomeFolder; }
                catch { return null; }
            },
            () => _folderStatuses,
            options?.DiskSpace,
            null);

        _history = new FloSyncHistoryRecorder(
            FloSyncHistoryWriter.ForThisUser(options?.HistoryFolder, null),
            CurrentActor,
            HistoryNameOf,
            null);

        // Only server sites get a deleted box and its worker; on other sites _box and _boxWorker
        // are left unassigned here.
        if (_site.Kind == FloSyncSiteKind.Server)
        {
            DeletedBoxOptions? boxOptions = options?.DeletedBox;
            // The first non-null of these wins: the deleted box options' site root, then the
            // access root, then the site's root folder.
            string siteRoot = boxOptions?.SiteRoot ?? options?.Access?.Root ?? _site.RootFolder;
            _box = new DeletedBox(new DeletedBoxOptions
            {
                Root = boxOptions?.Root,
                SiteRoot = siteRoot,
                KeepDays = boxOptions?.KeepDays ?? 90,
                Security = boxOptions?.Security,
                VolumeOf = boxOptions?.VolumeOf,
                Now = boxOptions?.Now,
                ShortcutFolder = boxOptions?.ShortcutFolder,
            });
            _access.Box = _box;
            _access.DeletedByOf = DeletedByOf;
            _access.Boxed = e => _history.DeletedBoxBoxed(e, _box.KeepDays);
            string? listFile = _listFileOverride ?? FloSyncFolders.FileFor(_site);
            // No registrar is made when there is no list file or no shared folder. Its id callback
            // returns null while _myId is still null or empty.
            DeletedBoxRegistrar? registrar = listFile == null || SharedFolder == null
                ? null
                : new DeletedBoxRegistrar(listFile, SharedFolder, siteRoot, KnownTargets,
                    () => string.IsNullOrEmpty(_myId) ? null : _myId, null);
            _boxWorker = new DeletedBoxWorker(_box, SharedFolder, registrar, _history, () => _access.BoxProblems, null);
        }

        // Reconciling is limited to twenty minutes unless options say otherwise.
        _reconcileLimit = options?.ReconcileLimit ?? TimeSpan.FromMinutes(20);
        _appVersion = FloSyncAppVersion.Normalize(options?.AppVersion);
        // If the app kind normalizes to null, it is set from the site kind: "server" for server
        // sites, otherwise "desktop".
        _appKind = FloSyncAppKinds.Normalize(options?.AppKind)
            ?? (_site.Kind == FloSyncSiteKind.Server ? "server" : "desktop");
        _systemFolderOn = options?.SystemFolderEnabled ?? false;
        // Sets a static flag, so it affects the whole process; this code only ever turns it on.
        if (_systemFolderOn)
            SyderioSystemHealth.Enabled = true;
        // The other installer folder is passed only when options give no installer folder.
        _latest = new LatestVersionReader(options?.InstallerFolder ?? _site.InstallerFolder, null, null,
            options?.InstallerFolder == null ? _site.OtherInstallerFolder : null);
        // Checked once, at construction; the value does not follow later installs or removals.
        Installed = File.Exists(_exe);
        _settings = options?.Settings ?? (() => FloSyncTraySettingsStore.Load(null));
        _keys = DeviceKeyStore.ForSite(_site);

        if (_site.Kind == FloSyncSiteKind.Desktop)
        {
            FloSyncMachineState state = FloSyncStateRoot.Current;
            // A trailing backslash is trimmed and case is ignored, so "C:\State\" matches a state
            // root of "c:\state".
            bool fromStateRoot = string.Equals(_site.AccessStateFolder?.TrimEnd('\\'), state.StateRoot,
                StringComparison.OrdinalIgnoreCase);
            FloSyncLog.WriteInfo($"[FloSync] state folder {_site.AccessStateFolder}"
                + (fromStateRoot ? $": {state.Reason}" : "")
                + (_site.MachineMode ? $", card {Environment.MachineName}__{_site.UserLabel}" : "")
                + ".");
        }

        // Only desktop sites in machine mode with a state folder rewrap their protected sign-in
        // files; any exception is swallowed so construction still finishes.
        if (_site.Kind == FloSyncSiteKind.Desktop && _site.MachineMode && _site.AccessStateFolder != null)
        {
            try
            {
                FloSyncDpapiRewrap.Result rewrap = FloSyncDpapiRewrap.Run(_site.AccessStateFolder);
                if (rewrap.Rewrapped > 0)
                    FloSyncLog.WriteInfo($"[FloSync] {rewrap.Rewrapped} protected sign-in file(s) now open for every Windows user of this PC.");
                if (rewrap.Failed > 0)
                    FloSyncLog.WriteWarn($"[FloSync] {rewrap.Failed} protected sign-in file(s) were made by another Windows user of this PC and open only for that person until they start Syderio.");
            }
            catch { }
        }

        // Desktop sites, or server sites that have an rclone path, get one cloud copy service for
        // every CloudProvider value. The callbacks passed in read _inPlace, _onDemand and
        // _accessFolders when they are called.
        if (_site.Kind == FloSyncSiteKind.Desktop || _site.RcloneExePath != null)
        {
            foreach (CloudProvider provider in Enum.GetValues<CloudProvider>())
            {
                _cloud.Add(new CloudCopyService(_site, provider, SafeHealthy, IsAnyFolderSettledForCloudAsync,
                    new CloudCopyOptions
                    {
                        Peers = GetCloudPeersAsync,
                        Folders = CloudFoldersFor(provider),
                        FolderIdle = IsFolderSettledForCloudAsync,
                        OnDemand = () => _onDemand?.CloudInfo(),
                        PausedHere = () => OwnPausedUntil().HasValue,
                        PausedPeers = PausedOthers,
                        FolderKeeps = f => _inPlace?.CloudRefusalFor(f),
                        DeletesRecorded = (f, paths, ct) => AreDeletesRecordedAsync(f.Id, paths, ct),
                        Keys = _keys,
                        Candidates = GetHandoverTargets,
                        DeviceName = id => CustomNameOf(id),
                        TokenFolder = _site.Kind == FloSyncSiteKind.Server ? Path.Combine(_site.HomeFolder, "cloud") : null,
                        FetchTargets = () => FetchTargetsFor(provider),
                        FolderGate = _cloudGate,
                        DeletedBox = () => DeletedBoxShared.Read(SharedFolder),
                        CompanyFolders = () => _keeper.HasGoodList ? _accessFolders : null,
                        CloudCopyDeleted = (prov, e) => _history.CloudCopyDeleted(prov, e.Name, e.RelativePath),
                        OAuthClient = options?.OAuthClient,
                    }));
            }
        }

        // The fetch service needs both a desktop site and rclone; _fetch stays null otherwise, and
        // the in-place CloudFetchHere callback then returns false.
        if (_site.Kind == FloSyncSiteKind.Desktop && _site.RcloneExePath != null)
        {
            var fetchOptions = new CloudFetchOptions
            {
                Peers = GetCloudPeersAsync,
                Sources = FolderSourcesFor,
                CoveredByCopy = (id, provider) =>
                    _cloud.FirstOrDefault(c => c.Provider == provider)?.CoversFolderHere(id) ?? false,
                FolderKeeps = f => _inPlace?.FetchRefusalFor(f),
                FolderQuiet = IsFolderQuietAsync,
                MayNeedSignIn = SelfMayFetch,
                GuardList = () => _round?.GuardList ?? _folders,
                Keys = _keys,
                Gate = _cloudGate,
                DeviceName = id =>
                    CustomNameOf(id) ?? (_deviceNames.TryGetValue(id, out string? known) ? known : null),
            };
            // The tweak gets the finished options and may replace them before the service is
            // created.
            if (options?.CloudFetchTweak != null)
                fetchOptions = options.CloudFetchTweak(fetchOptions);
            _fetch = new CloudFetchService(_site, SafeHealthy, fetchOptions);
        }

        if (_site.Kind == FloSyncSiteKind.Desktop)
        {
            // Personal storage sits next to the home folder: a home of C:\Users\a\Syderio\ is
            // trimmed, its parent is C:\Users\a, and the folder becomes C:\Users\a\personal. A
            // home with no parent falls back to the default folder.
            string? homeParent = Path.GetDirectoryName(_site.HomeFolder.TrimEnd('\\'));
            PersonalStorageOptions personalOptions = options?.Personal ?? new PersonalStorageOptions
            {
                RcloneExe = _site.RcloneExePath,
                Folder = homeParent == null ? PersonalStorageService.DefaultFolder : Path.Combine(homeParent, "personal"),
                OAuthClient = options?.OAuthClient,
            };
            _personal = new PersonalStorageService(personalOptions);
        }

        if (_site.Kind == FloSyncSiteKind.Desktop && _site.StoreFolderPath != null)
        {
            OnDemandHostOptions? onDemandOptions = options?.OnDemand;
            // Placeholders in the plain folder are allowed under the same test that decides below
            // whether the in-place host is created.
            _onDemand = Syderio.Modules.FloSync.Services.OnDemandHost.ForSite(_site, new OnDemandHostOptions
            {
                Healthy = SafeHealthy,
                Enabled = () => _settings().OnDemand,
                KeepAll = KeepAllNow,
                Engine = onDemandOptions?.Engine,
                FetchTimeout = onDemandOptions?.FetchTimeout ?? TimeSpan.FromMinutes(3),
                PlaceholdersAllowedInPlainFolder = options?.DisableInPlace != true && _site.IsConsistent,
            });
        }

        _keepAllFileOverride = options?.KeepAllFile;
        // The in-place host is created unless options disable it or the site is not consistent;
        // when it is not created, _inPlace stays null and the null-conditional calls above return
        // null.
        if (options?.DisableInPlace != true && _site.IsConsistent)
        {
            // MayRun holds back a trial folder until the on-demand host reports plain ready (when
            // such a host exists), and it holds back any folder the access applier is letting go.
            var inPlaceOptions = new InPlaceHostOptions
            {
                Healthy = SafeHealthy,
                Folders = () => _folders,
                PcKeepAll = PcKeepAllNow,
                CloudRunnerHere = CloudRunnerHere,
                CloudFetchHere = f => _fetch?.KeepsWhole(f.Id) ?? false,
                FreeUpHolders = f => InPlaceHolders.For(f, _deviceEntries.Values.ToList(), _myId, PausedOthers(), null),
                MayRun = f => (!f.IsTrial || _onDemand == null || _onDemand.PlainReady) && !_access.IsLettingGo(f.Id),
                ImportedIgnore = ImportedIgnoreFor,
                PinFolders = f => FloSyncCodeTree.PinsHere(f, _myId, _site.Kind),
                PlainHere = f => FloSyncCodeTree.PlainHere(f, _myId),
                Tune = o => o with { WatchPlainCopies = () => MyCopyAvailable },
            };
            // The tweak runs before the host is created, so it can change any of these callbacks,
            // including Tune.
            if (options?.InPlaceTweak != null)
                inPlaceOptions = options.InPlaceTweak(inPlaceOptions);
            _inPlace = new FloSyncInPlaceHost(_site, inPlaceOptions);
        }
    }
}
