/*
 * Keeps a local folder in step with a Syncthing folder. It tracks which files are wanted, which
 * are placeholders and which adoptions or pins are in progress, mostly in case-insensitive
 * concurrent dictionaries keyed by relative path. Construction checks the folder path, settles the
 * options and loads the saved state; Start then connects and begins the loop. AdoptLocalAsync
 * checks the server's copy against a verified local file and registers it in _adopt. It then reads
 * the placeholder once to fill it and polls until the engine and Syncthing both show the expected
 * contents; OpenAdoptStream serves byte ranges of such a local copy. WriteInitialIgnore turns
 * IgnoreInputs into the .stignore text, and NotePlainCopies keeps a short sliding window of plain
 * copies to raise one warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
  /// <summary>
  /// The placeholder engine. Keeps a folder in step with a Syncthing folder: wanted files are
  /// kept on the device, everything else is a placeholder, and the ignore list matches what is
  /// wanted.
  /// </summary>
  public sealed partial class InPlaceEngine : IDisposable
  {
    public const string KeptOnDeviceText = "The file is in a folder that is kept on this device, so it stays here.";
    internal const int FolderConversionsPerPass = 500;

    // offline, recall on open, recall on data access
    const FileAttributes RecallAny = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

    /// <summary>
    /// Bytes served from adopted local copies, added through the AdoptStream callback with
    /// Interlocked and read back with Interlocked.Read.
    /// </summary>
    long _adoptedBytes;
    /// <summary>
    /// Counts every OpenAdoptStream attempt, including ones that then return null at the size
    /// check.
    /// </summary>
    long _adoptStreams;
    /// <summary>
    /// The plain-copy warning text, whether it has been logged since the count last fell below the
    /// threshold, and when it stops being shown.
    /// </summary>
    string _plainWarning;
    bool _plainWarningLogged;
    DateTime _plainWarningUntil = DateTime.MinValue;

    readonly SyncthingApiClient _api;
    readonly string _folderId;
    readonly string _folder;
    readonly InPlaceOptions _opt;

    /// <summary>
    /// While this is null, AdoptLocalAsync refuses with "not connected yet".
    /// </summary>
    CloudFilesRoot _root;
    string _appliedKey;
    volatile bool _dirty;
    /// <summary>
    /// Written only through KeepAll, so each real change also pokes the engine.
    /// </summary>
    volatile bool _keepAll;
    bool _massRemovalSeen;
    int _pruneCursor;
    volatile bool _rootPinned;
    bool _pinBaselineDone;
    /// <summary>
    /// Sized from PinFetchParallel with a floor of one: a setting of 0 still allows one fetch at a
    /// time.
    /// </summary>
    readonly SemaphoreSlim _pinGate;
    volatile bool _keepsEverything;
    volatile int _stubsOnDisk;
    volatile bool _passedOnce;
    volatile bool _diskKick;
    volatile bool _syncthingKick;
    volatile bool _quietChange;
    volatile bool _lastPassComplete;
    FileSystemWatcher _watcher;
    CancellationTokenSource _loopCts;
    Task _loop;
    bool _disposed;
    long _streamRequests;
    long _streamedBytes;
    int _passRemovedOtherWay;
    long _folderPlaceholdersMade;
    bool _folderGuard;
    volatile IReadOnlyDictionary<string, GlobalEntry> _lastGlobal;
    volatile int _orphanFiles;
    DateTime? _failingSinceUtc;
    volatile int _noCopyBehind;
    long _pauseUntilTicks;
    volatile bool _pauseKeepCatchUp;
    int _waitFiles;
    long _waitBytes;
    volatile bool _pauseStreamRefused;
    int _probeCursor;
    volatile bool _repairAll;
    long _markedFiles;
    long _markedFolders;

    /// <summary>
    /// Local sources for files being adopted, keyed by normalized relative path; TryAdd allows one
    /// adoption per path at a time.
    /// </summary>
    readonly ConcurrentDictionary<string, AdoptSource> _adopt = new ConcurrentDictionary<string, AdoptSource>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// First time each path was seen plain-copied; TryAdd keeps the earliest time, so copying the
    /// same file again does not extend its window.
    /// </summary>
    readonly ConcurrentDictionary<string, DateTime> _plainSeen = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Wanted files and folders; IgnoreInputs leaves out any entry under a pinned folder, because
    /// the folder line covers it.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _wanted = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _wantedDirs = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Known placeholders with their sizes; AdoptLocalAsync refuses when the recorded size differs
    /// from the verified size.
    /// </summary>
    readonly ConcurrentDictionary<string, KnownPlaceholder> _known = new ConcurrentDictionary<string, KnownPlaceholder>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _knownDirs = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _freeing = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, DateTime> _pendingDeletes = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, int> _busy = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, Task> _renames = new ConcurrentDictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, DateTime> _renameRetryAt = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _readOnlyAgain = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    readonly SemaphoreSlim _reconcileGate = new SemaphoreSlim(1, 1);
    readonly SemaphoreSlim _ignoreGate = new SemaphoreSlim(1, 1);
    string _lastProblem = "";
    /// <summary>
    /// Replaced as a whole array rather than changed in place, so a reader that takes the reference
    /// sees one consistent set.
    /// </summary>
    volatile string[] _pinnedTop = Array.Empty<string>();
    HashSet<string> _unpinnedSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, (DateTime Until, DateTime NextTry)> _freePending = new ConcurrentDictionary<string, (DateTime Until, DateTime NextTry)>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _pinFetching = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, DateTime> _pinFetchRetryAt = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    DateTime _lastPassEndUtc = DateTime.MinValue;
    TimeSpan _lastPassDuration = TimeSpan.Zero;
    readonly ConcurrentDictionary<string, DateTime> _selfTouched = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts empty with a maximum count of one, so at most one signal is ever pending.
    /// </summary>
    readonly SemaphoreSlim _kick = new SemaphoreSlim(0, 1);
    readonly CancellationTokenSource _lifeCts = new CancellationTokenSource();
    readonly ConcurrentQueue<string> _streamLog = new ConcurrentQueue<string>();
    readonly ConcurrentQueue<string> _deleteLog = new ConcurrentQueue<string>();
    HashSet<string> _remadeAfterLoss = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    DateTime _remadeAtUtc = DateTime.MinValue;
    DateTime _remakeHoldUntil = DateTime.MinValue;
    TimeSpan _remakeHoldStep = TimeSpan.Zero;
    HashSet<string> _lastNotes = new HashSet<string>();
    readonly ConcurrentDictionary<string, byte> _revertLogged = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, (int, DateTime)> _removeRefused = new ConcurrentDictionary<string, (int, DateTime)>(StringComparer.OrdinalIgnoreCase);
    readonly List<(string, string, string)> _passRefusals = new List<(string, string, string)>();
    readonly ConcurrentDictionary<string, byte> _folderConvertLogged = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    IReadOnlyList<HeldName> _held = Array.Empty<HeldName>();
    IReadOnlyList<ForeignStub> _foreign = Array.Empty<ForeignStub>();
    readonly ConcurrentDictionary<string, SavedFollow> _follows = new ConcurrentDictionary<string, SavedFollow>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, SavedMove> _movedOut = new ConcurrentDictionary<string, SavedMove>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, SavedDeleteHere> _deletedHere = new ConcurrentDictionary<string, SavedDeleteHere>(StringComparer.OrdinalIgnoreCase);
    readonly object _saveLock = new object();
    IReadOnlyList<string> _orphanFolders = Array.Empty<string>();
    IReadOnlyList<string> _unknownTops = Array.Empty<string>();
    readonly ConcurrentDictionary<string, SavedPauseOpened> _pauseOpened = new ConcurrentDictionary<string, SavedPauseOpened>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, SavedTurnedBack> _turnedBack = new ConcurrentDictionary<string, SavedTurnedBack>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, PauseLook> _pauseLooks = new ConcurrentDictionary<string, PauseLook>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _pauseOpenRetry = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _turnBackLogged = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    DateTime _resumedSeenUtc = DateTime.MinValue;
    string _lastPauseLine = "";
    string _lastFreeLine = "";
    IReadOnlyList<RefusedPin> _refusedPins = Array.Empty<RefusedPin>();
    readonly PlaceholderRepair _repair = new PlaceholderRepair(null, null);
    readonly ConcurrentDictionary<string, byte> _brokenSeen = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    DateTime _lastProbeUtc = DateTime.MinValue;
    readonly ConcurrentDictionary<string, (DateTime Until, long Length, DateTime Modified)> _inSyncWait = new ConcurrentDictionary<string, (DateTime Until, long Length, DateTime Modified)>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, byte> _inSyncProblemLogged = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each call copies the current keys into a new array, so callers can enumerate while the
    /// dictionaries keep changing.
    /// </summary>
    public IReadOnlyCollection<string> Wanted => _wanted.Keys.ToArray();
    public IReadOnlyCollection<string> Placeholders => _known.Keys.ToArray();
    public IPlaceholderSource Source { get; }
    public long StreamRequests => Interlocked.Read(ref _streamRequests);
    public long StreamedBytes => Interlocked.Read(ref _streamedBytes);
    public IReadOnlyCollection<string> StreamLog => _streamLog.ToArray();
    public IReadOnlyCollection<string> DeleteLog => _deleteLog.ToArray();
    public string Folder => _folder;
    /// <summary>Every file in the folder is wanted right now, change applied or pending.</summary>
    public bool KeepAllNow => (_keepAll || _rootPinned) && !PauseShape;
    public bool KeepsEverything => _keepsEverything;
    public int StubsOnDisk => _stubsOnDisk;
    public bool HasPassed => _passedOnce;

    public long AdoptedBytes => Interlocked.Read(ref _adoptedBytes);
    public long AdoptStreams => Interlocked.Read(ref _adoptStreams);
    public IReadOnlyCollection<string> Adopting => _adopt.Keys.ToArray();

    public ConcurrentQueue<string> Notices { get; } = new ConcurrentQueue<string>();
    public TimeSpan TurnedBackMaxAge { get; set; } = TimeSpan.FromHours(1);

    /// <summary>The warning about a recent bulk plain copy, while it is still shown.</summary>
    public string PlainCopyWarning => DateTime.UtcNow < _plainWarningUntil ? _plainWarning : null;

    /// <summary>The folders the user has kept on this device.</summary>
    public IReadOnlyList<string> PinnedFolders => _pinnedTop;
    /// <summary>Changing this pokes the engine to apply it.</summary>
    public bool KeepAll
    {
      get => _keepAll;
      // Setting the same value again does not poke the loop.
      set { if (_keepAll != value) { _keepAll = value; Poke(); } }
    }

    public InPlaceEngine(SyncthingApiClient api, string folderId, string folderPath, InPlaceOptions options = null)
    {
      _api = api ?? throw new ArgumentNullException(nameof(api));
      _folderId = folderId;
      // A relative or blank path is refused before anything is resolved, so _folder is always
      // rooted.
      if (string.IsNullOrWhiteSpace(folderPath) || !Path.IsPathRooted(folderPath))
        throw new ArgumentException("the folder must be an absolute path", nameof(folderPath));
      // One canonical form with no trailing backslash, so Path.Combine and path comparisons use
      // the same text; "C:\Data\" becomes "C:\Data".
      _folder = Path.GetFullPath(folderPath).TrimEnd('\\');
      // Without options only the default state path is set; other options keep their defaults.
      _opt = options ?? new InPlaceOptions { StatePath = InPlaceStateStore.DefaultPath };
      // Math.Max guards against a zero or negative PinFetchParallel, which SemaphoreSlim would
      // reject.
      _pinGate = new SemaphoreSlim(Math.Max(1, _opt.PinFetchParallel));
      Source = new InPlaceSource(this);
      // Saved state is loaded here, before Start, so it is in place before the engine connects or
      // runs its loop.
      LoadSavedState();
    }

    /// <summary>An engine for a desktop site's own folder.</summary>
    public static InPlaceEngine ForSite(SyncthingApiClient api, FloSyncSite site, Func<bool> healthy,
      Func<IReadOnlyCollection<string>> freeUpHolders, string statePath = null)
    {
      // The checks run in order: missing callback, non-desktop site, then the folder path guard.
      if (freeUpHolders == null) throw new ArgumentNullException(nameof(freeUpHolders));
      if (site.Kind != FloSyncSiteKind.Desktop)
        throw new InvalidOperationException("placeholders are for desktop sites only");
      if (!FloSyncPathGuard.IsAllowedFolderPath(site.FolderPath, site))
        throw new InvalidOperationException("the site's folder path is not allowed");
      // PathAllowed captures this site, so later path checks use the same guard as the one applied
      // to the folder.
      return new InPlaceEngine(api, "flosync-test", site.FolderPath, new InPlaceOptions
      {
        StatePath = statePath ?? InPlaceStateStore.DefaultPath,
        Healthy = healthy,
        PathAllowed = p => FloSyncPathGuard.IsAllowedFolderPath(p, site),
        FreeUpHolders = freeUpHolders
      });
    }

    /// <summary>One <see cref="FloSyncFolder"/> entry as its own engine, own Syncthing folder id, own folder on the disk.</summary>
    public static InPlaceEngine ForFolder(SyncthingApiClient api, FloSyncSite site, FloSyncFolder entry,
      IReadOnlyList<FloSyncFolder> list, Func<bool> healthy, Func<IReadOnlyCollection<string>> freeUpHolders,
      string stateFolder = null, Func<InPlaceOptions, InPlaceOptions> tune = null,
      IReadOnlyList<string> importedIgnore = null)
    {
      if (freeUpHolders == null) throw new ArgumentNullException(nameof(freeUpHolders));
      // A device entry is refused before its path is worked out.
      if (entry.IsDeviceEntry)
        throw new InvalidOperationException("a computer's own sub-folder has no placeholders");
      var path = site.FolderPathFor(entry);
      if (!FloSyncPathGuard.IsAllowedFolderPath(path, site, list))
        throw new InvalidOperationException("the folder path is not allowed: " + path);
      // Each entry gets its own state file named after its id, and its ignore patterns are built
      // from the entry, the service-wide patterns and any imported ignore.
      var opt = new InPlaceOptions
      {
        StatePath = Path.Combine(stateFolder ?? InPlaceStateStore.FolderFor(site), entry.Id + ".json"),
        Healthy = healthy,
        PathAllowed = p => FloSyncPathGuard.IsAllowedFolderPath(p, site, list),
        FreeUpHolders = freeUpHolders,
        NotifyMoves = true,
        SitePatterns = TakeoverEngine.IgnorePatternsFor(entry, FloSyncService.IgnorePatterns, importedIgnore).ToList()
      };
      // tune gets the finished options and may return different ones, so it can override any
      // field, PathAllowed included.
      if (tune != null) opt = tune(opt);
      return new InPlaceEngine(api, entry.Id, path, opt);
    }

    /// <summary>
    /// Brings a verified local copy in as the content of a placeholder: the server's copy must
    /// match the verified file, then the placeholder is filled from the local copy and the call
    /// waits until Syncthing lists the file with the server's contents.
    /// </summary>
    public async Task<AdoptResult> AdoptLocalAsync(string relativePath, VerifiedLocalFile verified, CancellationToken ct)
    {
      // Nothing can be filled before the root is connected.
      if (_root == null) return AdoptResult.No("the folder is not connected yet");
      string rel;
      // Normalizing throws ArgumentException for a path outside the folder, which becomes a plain
      // refusal.
      try { rel = InPlaceNames.Normalize(CloudFilesRoot.NormalizeRelative(relativePath, false)); }
      catch (ArgumentException) { return AdoptResult.No("that is not a path inside the folder"); }
      var abs = Path.Combine(_folder, rel);
      if (!File.Exists(abs)) return AdoptResult.No("the placeholder is not there");
      // A file that is already real rather than a placeholder is reported as Held instead of being
      // filled again.
      if (!IsStub(rel)) return AdoptResult.Held();

      JsonObject global;
      try
      {
        var info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
        global = info?["global"] as JsonObject;
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
      catch (Exception ex) { return AdoptResult.No("Syncthing did not answer (" + ex.Message + ")"); }

      // A missing, deleted or invalid global entry means there is nothing on the server to match.
      if (global == null || (global["deleted"]?.GetValue<bool>() ?? false) || (global["invalid"]?.GetValue<bool>() ?? false))
        return AdoptResult.No("the server no longer has this file");
      long size = verified.Size;
      var localHash = verified.BlocksHash;
      // A missing size reads as -1, so it can only match a verified size of -1.
      if ((global["size"]?.GetValue<long>() ?? -1L) != size)
        return AdoptResult.No("the file on the server has a different size now");
      var serverHash = GlobalHash(global);
      // Hashes are compared only for non-empty files: a zero-byte file matches on size alone.
      if (size > 0 && !string.Equals(serverHash, localHash, StringComparison.Ordinal))
        return AdoptResult.No("the file on the server changed since it was checked");
      // If the placeholder still has an older size, the fill would not match the verified file, so
      // the caller is asked to retry.
      if (_known.TryGetValue(rel, out var known) && known.Size != size)
        return AdoptResult.No("the placeholder still shows an older size, try again in a moment");

      var source = new AdoptSource(verified.Path, size);
      // The source is registered before the read, so it is in place when the fill starts; a second
      // caller for the same path is refused here.
      if (!_adopt.TryAdd(rel, source)) return AdoptResult.No("this file is being brought in already");
      try
      {
        // Reading the placeholder once asks Windows to fill it.
        if (!await ReadOnceAsync(abs, ct).ConfigureAwait(false))
          return AdoptResult.No("Windows could not fill the placeholder");
        // Waits up to 40 seconds, checking every 50, until the path is wanted and no longer a
        // stub.
        if (!await WaitForAsync(() => _wanted.ContainsKey(rel) && !IsStub(rel), TimeSpan.FromSeconds(40), ct, 50).ConfigureAwait(false))
          return AdoptResult.No("the file was filled but the engine did not take it yet");
        // Waits up to 90 seconds until Syncthing's local record has the server's size and hash.
        if (!await WaitForAsync(() => SyncthingHoldsAsync(rel, size, serverHash, ct), TimeSpan.FromSeconds(90), ct, 300).ConfigureAwait(false))
          return AdoptResult.No("Syncthing has not listed the file with the server's contents yet");

        bool sameVersion = false;
        try
        {
          var info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
          // The two version objects are compared as JSON text; any failure other than cancellation
          // leaves sameVersion false, and the adoption still reports Done.
          sameVersion = info?["local"]?["version"]?.ToJsonString() == info?["global"]?["version"]?.ToJsonString();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        return AdoptResult.Done(sameVersion);
      }
      finally
      {
        // Runs on every exit, exceptions included, so a failed adoption never blocks a later one
        // for the same path.
        _adopt.TryRemove(rel, out _);
      }
    }

    /// <summary>Counts files put over the folder with a plain copy and warns once when there are many in a short time.</summary>
    public void NotePlainCopies(IReadOnlyCollection<string> rels, DateTime nowUtc)
    {
      // The policy is read once, so one call uses a single window and threshold throughout.
      var policy = MyCopyPlainDragPolicy.Current;
      foreach (var rel in rels)
        _plainSeen.TryAdd(rel, nowUtc);
      // Works on a copy of the entries so they can be removed while looping; with a one-minute
      // window, an entry seen at 10:00 is dropped at a call at 10:02.
      foreach (var seen in _plainSeen.ToList())
      {
        if (nowUtc - seen.Value > policy.Window)
          _plainSeen.TryRemove(seen.Key, out _);
      }
      int count = _plainSeen.Count;
      if (count < policy.BulkFiles)
      {
        // Below the threshold, the logged flag is cleared only when no warning is showing, so a
        // warning that is still shown is not logged again if the count climbs back.
        if (_plainWarning == null || nowUtc >= _plainWarningUntil)
          _plainWarningLogged = false;
        return;
      }
      _plainWarning = count.ToString("N0", CultureInfo.InvariantCulture) + " files were put over the company files in " + _folder
        + " with a plain copy, for example with Explorer. They may have replaced newer versions. Nothing was deleted. To bring in your own copy of a folder, use Bring in my copy.";
      // Each call at or above the threshold pushes the display time out again from nowUtc.
      _plainWarningUntil = nowUtc + policy.ShowFor;
      if (!_plainWarningLogged)
      {
        _plainWarningLogged = true;
        FloSyncLog.WriteWarn("[FloSync] placeholders: " + _plainWarning
          + (policy.HoldBack ? " (holding them back is not built, they are shared as usual)" : ""));
      }
    }

    /// <summary>
    /// Returns null for a missing or non-string blocksHash instead of throwing; the same helper
    /// reads both global and local entries.
    /// </summary>
    static string GlobalHash(JsonObject info)
    {
      try { return info["blocksHash"]?.GetValue<string>(); }
      catch { return null; }
    }

    /// <summary>
    /// True only when Syncthing's local entry is live and has the expected size and, for non-empty
    /// files, the server's hash; used as the polling condition during adoption.
    /// </summary>
    async Task<bool> SyncthingHoldsAsync(string rel, long size, string serverHash, CancellationToken ct)
    {
      var info = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(rel), ct).ConfigureAwait(false);
      var local = info?["local"] as JsonObject;
      if (local == null) return false;
      if ((local["deleted"]?.GetValue<bool>() ?? false) || (local["ignored"]?.GetValue<bool>() ?? false) || (local["invalid"]?.GetValue<bool>() ?? false))
        return false;
      if ((local["size"]?.GetValue<long>() ?? -1L) != size) return false;
      return size == 0 || string.Equals(GlobalHash(local), serverHash, StringComparison.Ordinal);
    }

    Stream OpenAdoptStream(string rel, AdoptSource src, long offset, long length)
    {
      // The path is marked busy before the file is opened; handedOver keeps that mark when a
      // stream is returned, so it outlives this call.
      BusyAdd(rel);
      bool handedOver = false;
      try
      {
        Interlocked.Increment(ref _adoptStreams);
        var file = new FileStream(src.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        // A length that differs from the verified size means the local copy changed and is
        // refused; an offset equal to the size is allowed and yields an empty stream.
        if (file.Length != src.Size || offset < 0 || offset > src.Size)
        {
          file.Dispose();
          return null;
        }
        if (offset > 0) file.Seek(offset, SeekOrigin.Begin);
        // A positive length is capped at what remains and a length of zero or less means to the
        // end: with a size of 1000 and an offset of 400, a length of 1000 gives 600, and a length
        // of 0 also gives 600.
        long count = length > 0 ? Math.Min(length, src.Size - offset) : src.Size - offset;
        long total = src.Size;
        handedOver = true;
        return new AdoptStream(file, count,
          n => Interlocked.Add(ref _adoptedBytes, n),
          delivered => OnStreamEnded(rel, offset, delivered, total));
      }
      catch (IOException) { return null; }
      catch (UnauthorizedAccessException) { return null; }
      finally
      {
        // Any early return or exception releases the busy mark taken above.
        if (!handedOver) BusyRemove(rel);
      }
    }

    /// <summary>Connects to the local Syncthing and starts the engine's loop.</summary>
    public void Start()
    {
      // The connection is made before the loop starts.
      Connect();
      StartLoop();
    }

    public void WriteInitialIgnore()
    {
      // The wanted set is rebuilt from the disk first, so the ignore reflects what is there now.
      RebuildWantedFromDisk();
      var stignorePath = Path.Combine(_folder, ".stignore");
      string current = null;
      // An unreadable ignore file is treated as none.
      try { current = StignoreWriter.Read(stignorePath); } catch { }
      var (off, pins, dirPins, w) = IgnoreInputs();
      var text = StoreIgnore.Build(pins, current, _opt.SitePatterns, null, off, dirPins);
      // The comparison ignores CRLF versus LF and surrounding whitespace, so an equivalent file is
      // not rewritten.
      if (!string.Equals(NormalizeText(current), NormalizeText(text), StringComparison.Ordinal))
        StoreIgnore.WriteAtomic(_folder, text);
      // State is saved even when the ignore did not change.
      SaveState();
    }

    static string NormalizeText(string t) => (t ?? "").Replace("\r\n", "\n").Trim();

    /// <summary>
    /// The ignore's inputs as of now: whether everything is kept, the wanted files and kept
    /// folders, the wanted folders, and all of it as one text.
    /// </summary>
    (bool Off, List<string> Pins, List<string> DirPins, string Want) IgnoreInputs()
    {
      // When everything is kept, both lists stay empty and Want is "K\n\n#dirs\n".
      bool off = KeepAllNow;
      // While paused, pinned folders count for nothing, so their files are listed one by one.
      string[] pins = PauseShape ? Array.Empty<string>() : _pinnedTop;
      var pins2 = new List<string>();
      var dirPins2 = new List<string>();
      if (!off)
      {
        // Sorted case-insensitively so the same set always gives the same text and comparisons do
        // not see false changes.
        pins2.AddRange(_wanted.Keys.Where(k => !InPlacePins.IsUnderAny(k, pins))
                                  .OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
        // Pinned folders come after the files, with a trailing backslash: with wanted "a\x.txt"
        // and pin "Docs", Want becomes "W\na\x.txt\nDocs\\\n#dirs\n".
        pins2.AddRange(pins.Select(p => p + "\\"));
        // A wanted folder that equals a pin or sits under one is left out, because the pin line
        // already covers it.
        dirPins2.AddRange(_wantedDirs.Keys.Where(k => !InPlacePins.IsUnderAny(k, pins) && !pins.Contains(k, StringComparer.OrdinalIgnoreCase))
                                         .OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
      }
      var want = (off ? "K\n" : "W\n") + string.Join("\n", pins2) + "\n#dirs\n" + string.Join("\n", dirPins2);
      return (off, pins2, dirPins2, want);
    }
  }
}
