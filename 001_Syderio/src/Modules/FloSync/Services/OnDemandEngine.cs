namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The two-folder engine of files on demand: Syncthing keeps the store, the view shows every file
/// the server lists as a placeholder, and a file opened in the view is fetched into the store
/// (made wanted in the store's ignore lines) and read from there. With keep-all the store holds
/// every file.
/// </summary>
public sealed class OnDemandEngine : IDisposable
{
    private readonly SyncthingApiClient _api;
    private readonly string _folderId;
    private readonly string _store;
    private readonly string _view;
    private readonly OnDemandOptions _o;
    private readonly object _stateLock = new();
    private readonly SemaphoreSlim _kick = new(0, 1);
    private readonly CancellationTokenSource _life = new();
    private CloudFilesRoot? _root;
    private Task? _loop;
    private volatile bool _keepAll;
    private volatile bool _keepAllApplied;
    private int _disposed;

    public OnDemandEngine(SyncthingApiClient api, string folderId, string storeFolder, string viewFolder, OnDemandOptions options)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _folderId = folderId;
        _store = Path.GetFullPath(storeFolder).TrimEnd('\\', '/');
        _view = Path.GetFullPath(viewFolder).TrimEnd('\\', '/');
        _o = options ?? new OnDemandOptions();
        Source = new StoreSource(this);
    }

    /// <summary>What Windows reads through when a placeholder in the view is opened.</summary>
    public IPlaceholderSource Source { get; }

    /// <summary>Every file is kept in the store; a change is applied by the loop.</summary>
    public bool KeepAll
    {
        get => _keepAll;
        set
        {
            if (_keepAll == value) return;
            _keepAll = value;
            _keepAllApplied = false;
            Poke();
        }
    }

    /// <summary>True once Syncthing has the keep-everything ignore lines for the store.</summary>
    public bool KeepAllApplied => _keepAllApplied;

    public void Attach(CloudFilesRoot root) => _root = root;

    public void Start()
    {
        if (_root is null) throw new InvalidOperationException("call Attach first");
        _loop ??= Task.Run(() => LoopAsync(_life.Token));
    }

    private void Poke()
    {
        try { if (_kick.CurrentCount == 0) _kick.Release(); } catch (SemaphoreFullException) { }
    }

    private bool Healthy()
    {
        try { return _o.Healthy?.Invoke() ?? true; } catch { return false; }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (Healthy()) await PassAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn("[FloSync] files on demand: a pass failed: " + ex.Message);
            }
            try
            {
                await _kick.WaitAsync(_o.ReconcileInterval, ct).ConfigureAwait(false);
                // A burst of changes settles before the next pass.
                await Task.Delay(_o.Debounce, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
        }
    }

    private List<string> Wanted()
    {
        if (_o.StatePath is null) return new List<string>();
        lock (_stateLock)
        {
            var loaded = OnDemandStateStore.Load(_o.StatePath);
            return loaded.Status == StateLoadStatus.Ok ? loaded.State!.Wanted.ToList() : new List<string>();
        }
    }

    private async Task<bool> ApplyIgnoreAsync(CancellationToken ct)
    {
        bool keepAll = _keepAll;
        bool ok = await StoreIgnore.ApplyAsync(_api, _folderId, _store, Wanted(), ct, _o.SitePatterns, keepAll).ConfigureAwait(false);
        _keepAllApplied = ok && keepAll && _keepAll;
        return ok;
    }

    /// <summary>The store's ignore lines follow the wanted list, and every file the server lists gets a placeholder in the view.</summary>
    private async Task PassAsync(CancellationToken ct)
    {
        await ApplyIgnoreAsync(ct).ConfigureAwait(false);
        var root = _root;
        if (root is null) return;
        var tree = await _api.BrowseGlobalAsync(_folderId, prefix: null, levels: -1, ct).ConfigureAwait(false);
        if (tree is null) return;
        var global = InPlaceNames.ParseGlobal(tree);
        var missing = global.Values
            .Where(g => !InPlaceNames.IsInternal(g.Rel) && !InPlaceNames.IsSiteIgnored(g.Rel, _o.SitePatterns))
            .Where(g => !File.Exists(Path.Combine(_view, g.Rel)) && !Directory.Exists(Path.Combine(_view, g.Rel)))
            .OrderBy(g => g.Rel.Count(c => c == '\\')).ThenBy(g => g.Rel, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Folders come before what is in them: each level is made in one call per parent.
        foreach (var level in missing.GroupBy(g => g.Rel.Count(c => c == '\\')))
        {
            foreach (var parent in level.GroupBy(g => InPlaceNames.ParentOf(g.Rel), StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                if (parent.Key.Length > 0 && !Directory.Exists(Path.Combine(_view, parent.Key))) continue;
                try
                {
                    root.CreatePlaceholders(parent.Key,
                        parent.Select(g => new PlaceholderInfo(g.Rel, g.IsDirectory ? 0 : g.Size, g.ModifiedUtc, g.IsDirectory)));
                }
                catch (Exception ex)
                {
                    FloSyncLog.WriteWarn("[FloSync] files on demand: placeholders in '" + parent.Key + "' could not be made: " + ex.Message);
                }
            }
        }
    }

    /// <summary>Keeps a file in the store from now on; the loop applies it.</summary>
    public void AddWanted(string relativePath)
    {
        var rel = InPlaceNames.Normalize(relativePath);
        if (rel.Length == 0) return;
        SaveWanted(rel);
        Poke();
    }

    private void SaveWanted(string rel)
    {
        if (_o.StatePath is null) return;
        lock (_stateLock)
        {
            var loaded = OnDemandStateStore.Load(_o.StatePath);
            // A remembrance that is there but could not be read, nor set aside, is not written over.
            if (loaded.Status == StateLoadStatus.Corrupt && loaded.CorruptCopy is null) return;
            var state = loaded.Status == StateLoadStatus.Ok ? loaded.State! : new OnDemandSavedState { MigrationId = _o.MigrationId };
            if (state.Wanted.Contains(rel, StringComparer.OrdinalIgnoreCase)) return;
            state.Wanted.Add(rel);
            OnDemandStateStore.Save(state, _o.StatePath);
        }
    }

    /// <summary>
    /// The file from the store. One the store does not have yet is made wanted, and the read waits
    /// until Syncthing has brought it in, or until the hydration time is over.
    /// </summary>
    private async Task<Stream?> OpenAsync(string relativePath, CancellationToken ct)
    {
        var rel = InPlaceNames.Normalize(relativePath);
        if (rel.Length == 0 || rel.Split('\\').Any(p => p == "..")) return null;
        var abs = Path.Combine(_store, rel);
        if (!File.Exists(abs))
        {
            SaveWanted(rel);
            await ApplyIgnoreAsync(ct).ConfigureAwait(false);
            var until = DateTime.UtcNow + _o.HydrateTimeout;
            while (!File.Exists(abs))
            {
                if (DateTime.UtcNow >= until)
                {
                    FloSyncLog.WriteWarn("[FloSync] files on demand: '" + rel + "' did not arrive in time.");
                    return null;
                }
                await Task.Delay(_o.HydratePoll, ct).ConfigureAwait(false);
            }
        }
        try
        {
            return new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _life.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _life.Dispose();
    }

    private sealed class StoreSource : IPlaceholderSource
    {
        private readonly OnDemandEngine _engine;

        public StoreSource(OnDemandEngine engine) => _engine = engine;

        public async Task<Stream> OpenReadAsync(string relativePath, CancellationToken ct)
            => (await _engine.OpenAsync(relativePath, ct).ConfigureAwait(false))!;
    }
}
