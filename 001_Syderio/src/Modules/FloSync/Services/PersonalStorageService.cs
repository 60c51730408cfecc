/*
 * Keeps local folders in two-way sync with per-link folders in a personal OneDrive or Google Drive
 * by running an external sync tool, on a background loop or on demand. Links are kept in
 * links.json and each link's last result in status.json, both under the service folder. _lock
 * guards the in-memory link list, saved results, per-link runtime records and open sign-ins, while
 * _gate lets only one sweep run at a time. Sign-in gets a token, checks it with a small cloud
 * listing and only then saves it. Link and Unlink rewrite the links file under the lock, and Start
 * must be called before any sweep runs on its own.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Keeps folders on this PC in two-way sync with a folder in the person's own cloud storage
/// (OneDrive or Google Drive), one link per folder.  Old versions of changed files are kept
/// in .stversions for <see cref="VersionsKeepFor"/>.
/// </summary>
public sealed class PersonalStorageService : IDisposable
{
    /// <summary>The folder at the top of the cloud under which every link has its own
    /// folder.</summary>
    public const string CloudRoot = "FloSync";

    // Versions that have changed are kept here for this long.
    public static readonly TimeSpan VersionsKeepFor = TimeSpan.FromDays(30);

    // ---------------------------------------------------------------- instance

    private readonly PersonalStorageOptions _opt;
    private readonly PersonalRules _rules;
    private readonly string _folder;
    private readonly string _rcloneExe;
    private readonly string _linksFile;
    private readonly string _statusFile;
    private readonly CloudTokenStore _tokens;

    /// <summary>
    /// Guards _links, _linksOk, _states, _runtime and _signingIn; it is held only around in-memory
    /// work and file writes, never across an await.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Single permit; RunNowAsync tries it without waiting, so a sweep that overlaps another
    /// returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts at zero with no practical cap; each Release cuts the loop's current wait short, and
    /// extra releases stay counted, so later waits also return at once, one per release.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    /// <summary>
    /// Cancelled only by Dispose; it stops the loop and is linked into the authorize step so
    /// shutdown also ends an open sign-in.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly string _cloudRoot;

    /// <summary>
    /// Replaced as a whole, never edited in place, so copies handed out under the lock stay valid.
    /// </summary>
    private List<PersonalLink> _links = new();
    private bool _linksOk = true;                       // false once the file could not be read
    /// <summary>
    /// Last result per link id, loaded from and saved to status.json.
    /// </summary>
    private readonly Dictionary<string, PersonalRunState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-link state held only in memory, created by Link or on a link's first sweep.
    /// </summary>
    private readonly Dictionary<string, Runtime> _runtime = new(StringComparer.Ordinal);
    /// <summary>
    /// Providers with a sign-in in progress; a second sign-in for the same provider is refused
    /// while one is open.
    /// </summary>
    private readonly HashSet<CloudProvider> _signingIn = new();

    /// <summary>
    /// Created on first use by any external run and shared by all later runs; it stays null if
    /// creation throws, and the ??= at each use then tries again.
    /// </summary>
    private KillOnCloseJob? _job;
    private Task? _loop;
    /// <summary>
    /// Last warning written, shared by Log and LogOnce so an identical warning repeated on every
    /// sweep reaches the log once.
    /// </summary>
    private string? _lastLogged;

    public static string DefaultFolder =>
        Path.Combine(FloSyncStateRoot.UserFolder, "personal");

    public string Folder => _folder;
    public string SignInFolder => _tokens.Folder;
    /// <summary>
    /// Both Start and SignInAsync refuse to do anything while this is false.
    /// </summary>
    public bool Installed => !string.IsNullOrEmpty(_rcloneExe) && File.Exists(_rcloneExe);
    public bool Running => _loop != null;
    public PersonalRules Rules => _rules;

    public bool HasSignIn(CloudProvider p) => _tokens.HasToken(p);

    /// <summary>
    /// Reads the links and saved results from disk synchronously; no sync runs until Start is
    /// called.
    /// </summary>
    public PersonalStorageService(PersonalStorageOptions? options = null)
    {
        _opt = options ?? new PersonalStorageOptions();
        _rules = _opt.Rules ?? new PersonalRules();
        _folder = _opt.Folder ?? DefaultFolder;
        _rcloneExe = _opt.RcloneExe ?? "";
        _linksFile = Path.Combine(_folder, "links.json");
        _statusFile = Path.Combine(_folder, "status.json");
        _tokens = new CloudTokenStore(Path.Combine(_folder, "signin"));
        _cloudRoot = _opt.CloudRootOverride ?? CloudRoot;
        // At construction the list read is taken as is, even when the read failed; _linksOk
        // records whether it did.
        Reload();
        LoadStates();
    }

    public void Start()
    {
        // Calling again, or calling before the executable exists, does nothing; after an early
        // refusal a later call can still start the loop.
        if (_loop != null || !Installed) return;
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        // The first sweep waits StartDelay; a shutdown during that wait ends the loop without any
        // sweep.
        try { await Task.Delay(_opt.StartDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Only links whose NextDueUtc has passed are run; any error other than shutdown is
            // logged once and the loop carries on.
            try { await RunNowAsync(ct, onlyDue: true).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { LogOnce("personal storage error: " + ex.Message); }

            // Wakes after CheckEvery or as soon as _wake is released; which of the two happened is
            // not used, and the next sweep runs either way.
            try { await _wake.WaitAsync(_opt.CheckEvery, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }

    public void Dispose()
    {
        // Cancels the loop and then disposes the job; the loop task itself is not awaited.
        try { _cts.Cancel(); } catch { }
        try { _job?.Dispose(); } catch { }
    }

    // ---------------------------------------------------------------- the links

    private void Reload()
    {
        // Used only by the constructor; later rereads go through ReloadLocked.
        var (links, ok) = PersonalLinkStore.Read(_linksFile);
        lock (_lock) { _links = links; _linksOk = ok; }
    }

    // Called with _lock held: a list that could not be read leaves the last one in place.
    private void ReloadLocked()
    {
        // Rereads the file each time, so changes made to links.json outside the service are seen
        // at the next Link, Unlink or sweep.
        var (links, ok) = PersonalLinkStore.Read(_linksFile);
        _linksOk = ok;
        // A failed read keeps the old list, but _linksOk stays false, so Link and Unlink refuse
        // until a later read succeeds.
        if (ok) _links = links;
    }

    /// <summary>
    /// Returns a copy so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<PersonalLink> Links { get { lock (_lock) return _links.ToList(); } }

    /// <summary>One line per link, for display.</summary>
    public List<PersonalLinkView> Views() => Views(DateTime.UtcNow);

    /// <summary>
    /// Builds every line under one lock so a link, its saved result and its runtime state are read
    /// together; links are ordered by provider enum value, then by name ignoring case.
    /// </summary>
    public List<PersonalLinkView> Views(DateTime nowUtc)
    {
        lock (_lock)
        {
            var list = new List<PersonalLinkView>();
            foreach (var l in _links.OrderBy(x => x.Provider).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                _states.TryGetValue(l.Id, out var st);
                _runtime.TryGetValue(l.Id, out var rt);
                bool busy = rt?.Running == true;
                var (text, warn) = PersonalText.StatusLine(st, busy, rt?.Progress, nowUtc);
                // Syncing is shown only while a run is active and its progress reports a transfer
                // at nowUtc.
                bool syncing = busy && rt?.Progress?.IsTransferring(nowUtc) == true;
                list.Add(new PersonalLinkView(l.Id, l.Provider, l.Name, l.LocalPath,
                    text, warn, syncing,
                    st?.IsOk == true ? st.LastRunUtc : null));
            }
            return list;
        }
    }

    // ---------------------------------------------------------------- signing in

    public bool IsSigningIn(CloudProvider p) { lock (_lock) return _signingIn.Contains(p); }

    public async Task<PersonalResult> SignInAsync(CloudProvider provider, CancellationToken ct = default)
    {
        // Only the two providers handled below are accepted; any other gets a refusal naming it.
        if (provider is not (CloudProvider.OneDrive or CloudProvider.GoogleDrive))
            return new PersonalResult(false, CloudProviderInfo.DisplayName(provider) + " cannot be used as personal storage yet.");
        if (!Installed)
            return new PersonalResult(false, "Cloud link not installed on this PC");
        // An existing token counts as signed in without being checked again.
        if (_tokens.HasToken(provider))
            return new PersonalResult(true, "Already signed in to " + CloudProviderInfo.DisplayName(provider) + " on this PC.");
        lock (_lock)
        {
            // Add returns false when a sign-in for this provider is already open; the returns
            // above this point never added the provider, so they need no removal.
            if (!_signingIn.Add(provider))
                return new PersonalResult(false, "Sign-in is already open.");
        }

        try
        {
            // Null means the person did not finish signing in.
            string? token = await AuthorizeAsync(provider, ct).ConfigureAwait(false);
            if (token == null)
                return new PersonalResult(false, "Sign-in was not completed.");

            // OneDrive needs its drive details read once after sign-in.
            CloudDriveInfo? drive = null;
            if (provider == CloudProvider.OneDrive)
            {
                // The drive details are read with the new access token before anything is saved;
                // failing to read them fails the whole sign-in.
                drive = await FetchDriveAsync(token, ct).ConfigureAwait(false);
                if (drive == null)
                    return new PersonalResult(false, "Could not read the OneDrive details after sign-in.");
            }

            IReadOnlyDictionary<string, string>? env;
            string? tested;
            // Building the environment can throw, for instance from the options delegate; this
            // return still passes through the finally that clears _signingIn.
            try { env = EnvironmentFor(provider, token, drive); }
            catch (Exception ex) { return new PersonalResult(false, "Could not sign in: " + ex.Message); }

            // The finally picks up a token the check refreshed even when the check throws, so the
            // newer token is the one saved.
            try { tested = await CheckSignInAsync(provider, env, ct).ConfigureAwait(false); }
            finally
            {
                // A token the check refreshed replaces the one it started with.
                token = _tokens.TakeRunConfigToken(provider, token) ?? token;
            }

            // A non-null result is the error text; nothing is saved, so HasToken stays false and
            // the person must sign in again.
            if (tested != null)
                return new PersonalResult(false,
                    "Could not check the " + CloudProviderInfo.DisplayName(provider) + " account: " + tested);

            // Token and drive details are saved only after a successful check, so a stored sign-in
            // has worked at least once.
            _tokens.SaveToken(provider, token);
            if (drive != null) _tokens.SaveDrive(provider, drive);
            FloSyncLog.WriteInfo("[FloSync] personal storage: signed in to " +
                                 CloudProviderInfo.DisplayName(provider) + " on this PC.");
            return new PersonalResult(true, "Signed in to " + CloudProviderInfo.DisplayName(provider) + ".");
        }
        catch (OperationCanceledException)
        {
            // Covers the caller cancelling, the service shutting down, and AuthorizeTimeout
            // expiring, since all three reach the linked source in AuthorizeAsync.
            return new PersonalResult(false, "Sign-in was cancelled or timed out.");
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] personal storage sign-in failed: " + ex.Message);
            return new PersonalResult(false, "Could not sign in: " + ex.Message);
        }
        finally
        {
            // Runs on every path after the Add above, including returns and exceptions, so a
            // failed sign-in never blocks the next one.
            lock (_lock) _signingIn.Remove(provider);
        }
    }

    private async Task<string?> AuthorizeAsync(CloudProvider provider, CancellationToken ct)
    {
        // Linked to both the caller's token and the service's, with the authorize timeout added on
        // top.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        cts.CancelAfter(RcloneCommands.AuthorizeTimeout);

        // The OAuth client is fetched first because both paths attach it to the token they return.
        var client = await CloudCopyService.OAuthClientForAsync(provider, _opt.OAuthClient).ConfigureAwait(false);

        // When an Authorizer is supplied it replaces launching the external tool entirely.
        if (_opt.Authorizer != null)
        {
            var t = await _opt.Authorizer(provider, cts.Token).ConfigureAwait(false);
            return t == null ? null : RcloneCommands.AttachClient(t, client);
        }

        // Makes sure the sign-in folder exists before the external tool runs.
        Directory.CreateDirectory(_tokens.Folder);
        _job ??= TryCreateJob();
        var res = await RcloneRunner.RunAsync(
            _rcloneExe,
            RcloneCommands.AuthorizeArgs(provider),
            RcloneCommands.AuthorizeEnvironment(provider, _tokens.NoConfigPath, client),
            RcloneCommands.AuthorizeTimeout,
            _job,
            cts.Token).ConfigureAwait(false);

        // Both cancellation and timeout become OperationCanceledException, which SignInAsync
        // reports as cancelled or timed out.
        if (res.Cancelled) throw new OperationCanceledException();
        if (res.TimedOut) throw new OperationCanceledException("timed out");
        // Both output streams are searched, since the token may be printed on either.
        var t2 = RcloneCommands.ParseAuthorizeOutput(res.StdOut + "\n" + res.StdErr);
        return t2 == null ? null : RcloneCommands.AttachClient(t2, client);
    }

    private async Task<CloudDriveInfo?> FetchDriveAsync(string tokenJson, CancellationToken ct)
    {
        // Without an access token inside the token JSON there is nothing to call with, so the
        // caller treats null as a failed sign-in.
        string? access = RcloneCommands.AccessTokenOf(tokenJson);
        if (string.IsNullOrEmpty(access)) return null;

        string? body;
        // A supplied GraphGet replaces the HTTP request, for example in tests.
        if (_opt.GraphGet != null)
            body = await _opt.GraphGet(access, ct).ConfigureAwait(false);
        else
        {
            // A 30-second limit on the Microsoft Graph drive request; a non-success status returns
            // null, while network exceptions propagate to SignInAsync's general catch.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/drive");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        // The body may be null when GraphGet returns null; a body that cannot be parsed also ends
        // as a null drive.
        return RcloneCommands.ParseGraphDrive(body);
    }

    private async Task<string?> CheckSignInAsync(
        CloudProvider provider,
        IReadOnlyDictionary<string, string> env,
        CancellationToken ct)
    {
        // A supplied TokenCheck replaces the listing below; it follows the same convention of
        // returning null for a working sign-in and error text otherwise.
        if (_opt.TokenCheck != null)
            return await _opt.TokenCheck(provider, env, ct).ConfigureAwait(false);

        _job ??= TryCreateJob();
        // A small listing of the top of the cloud; an empty answer is still a working sign-in.
        var args = new List<string>
        {
            "lsf", "flocloud:", "--dirs-only", "--max-depth", "1",
            "--retries", "1", "--low-level-retries", "1", "--use-json-log"
        };
        // Single retries keep a bad sign-in from retrying for long; the two-minute limit is the
        // one named in the timeout message below.
        var res = await RcloneRunner.RunAsync(_rcloneExe, args, env, TimeSpan.FromMinutes(2), _job, ct).ConfigureAwait(false);
        // Cancellation is thrown, not returned as text, so SignInAsync reports it as cancelled
        // rather than as a failed check.
        if (res.Cancelled) throw new OperationCanceledException();
        if (res.TimedOut) return "the cloud did not answer within 2 minutes";
        return res.Success ? null : RcloneCommands.SummarizeError(res.StdErr);
    }

    /// <summary>
    /// The default environment carries this provider's run-config path, which TakeRunConfigToken
    /// and AbsorbRefreshedToken are later asked about.
    /// </summary>
    private IReadOnlyDictionary<string, string> EnvironmentFor(CloudProvider p, string token, CloudDriveInfo? drive) =>
        _opt.EnvironmentFor != null
            ? _opt.EnvironmentFor(p, token, drive)
            : RcloneCommands.BuildEnvironment(p, token, drive, _tokens.RunConfigPath(p));

    // ---------------------------------------------------------------- add / remove a link

    public PersonalLinkResult Link(CloudProvider provider, string? path, string? name)
    {
        // The provider and sign-in checks need no lock, so they are made before taking it.
        if (provider is not (CloudProvider.OneDrive or CloudProvider.GoogleDrive))
            return new PersonalLinkResult(false, CloudProviderInfo.DisplayName(provider) + " cannot be used as personal storage yet.", null);

        if (!_tokens.HasToken(provider))
            return new PersonalLinkResult(false,
                "This PC is not signed in to " + CloudProviderInfo.DisplayName(provider) + ".", null);

        lock (_lock)
        {
            // The file is reread under the lock so the new link is added to what is on disk right
            // now.
            ReloadLocked();
            if (!_linksOk)
                return new PersonalLinkResult(false, "The list of your personal storage could not be read, so nothing was changed.", null);

            // CheckFolder returns refusal text or null, and on success gives the full path stored
            // in the link.
            var r1 = _rules.CheckFolder(path, _links, out var full);
            if (r1 != null) return new PersonalLinkResult(false, r1, null);

            // CheckName returns the cloud folder name, or null with the reason in r2.
            var cloudName = PersonalRules.CheckName(name, provider, _links, out var r2);
            if (cloudName == null) return new PersonalLinkResult(false, r2!, null);

            var link = new PersonalLink(PersonalRules.NewId(), provider, cloudName, full!, DateTime.UtcNow);
            // The new list is written before _links is replaced, so a failed write leaves memory
            // and file in agreement.
            var next = _links.Append(link).ToList();

            try { PersonalLinkStore.Write(_linksFile, next); }
            catch (Exception ex)
            {
                return new PersonalLinkResult(false, "Could not save the link: " + ex.Message, null);
            }
            _links = next;
            // A new link is due at once.
            _runtime[link.Id] = new Runtime { NextDueUtc = DateTime.MinValue };
            FloSyncLog.WriteInfo("[FloSync] personal storage: linked a folder to " +
                                 CloudProviderInfo.DisplayName(provider) + " as " + link.CloudPath +
                                 " (" + link.LocalPath + ").");
            // Cuts the loop's wait short so the new link runs without waiting CheckEvery; if Start
            // was never called, nothing runs it.
            try { _wake.Release(); } catch { }
            return new PersonalLinkResult(true,
                "Linked “" + cloudName + "”. It syncs two-way with " + link.CloudPath +
                " in your " + CloudProviderInfo.DisplayName(provider) + ".", link);
        }
    }

    public PersonalResult Unlink(string id)
    {
        lock (_lock)
        {
            ReloadLocked();
            if (!_linksOk)
                return new PersonalResult(false, "The list of your personal storage could not be read, so nothing was changed.");

            // An id no longer in the reread list is reported as already gone.
            var link = _links.FirstOrDefault(l => l.Id == id);
            if (link == null)
                return new PersonalResult(false, "That link is not there any more.");

            // A link whose sync is running is not removed until the run ends.
            if (_runtime.TryGetValue(id, out var rt) && rt.Running)
                return new PersonalResult(false, "A sync is running right now. Try again in a minute.");

            // As in Link, the file is written first and memory replaced only after the write
            // succeeds.
            var next = _links.Where(l => l.Id != id).ToList();
            try { PersonalLinkStore.Write(_linksFile, next); }
            catch (Exception ex) { return new PersonalResult(false, "Could not save the change: " + ex.Message); }

            _links = next;
            _runtime.Remove(id);
            _states.Remove(id);
            // Saves at once so the removed link's result does not come back from status.json after
            // a restart.
            SaveStates();

            // The link's working files go; the files in the folder stay.
            try { Directory.Delete(WorkdirFor(link), recursive: true); } catch { }

            // The sign-in is shared by all links of the same provider, so it is kept while any
            // other link still uses it.
            bool tokenKept = next.Any(l => l.Provider == link.Provider);
            if (!tokenKept)
            {
                // Nothing else uses this cloud, so the sign-in goes too.   The files in the
                // folder and in the cloud are not deleted.
                try { _tokens.Delete(link.Provider); } catch { }
            }

            FloSyncLog.WriteInfo("[FloSync] personal storage: unlinked " + link.CloudPath +
                                 " in " + CloudProviderInfo.DisplayName(link.Provider) +
                                 (tokenKept ? "" : " (the sign-in on this PC was removed)") + ". No file was touched.");
            return new PersonalResult(true,
                "Unlinked “" + link.Name + "”. The files in the folder and in " +
                CloudProviderInfo.DisplayName(link.Provider) + " were left as they are." +
                (tokenKept ? "" : " This PC is no longer signed in to " +
                                  CloudProviderInfo.DisplayName(link.Provider) + "."));
        }
    }

    /// <summary>
    /// Provider key plus link id gives every link its own working folder, which Unlink deletes.
    /// </summary>
    private string WorkdirFor(PersonalLink l) =>
        Path.Combine(_folder, "work", CloudProviderInfo.Key(l.Provider) + "-" + l.Id);

    // ---------------------------------------------------------------- running

    public async Task RunNowAsync(CancellationToken ct, bool onlyDue = false)
    {
        // One sweep at a time: the loop and a manual run may overlap.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return;
        // WaitAsync(0, ...) returns false at once when another sweep holds the gate; a token that
        // is already cancelled throws here instead.
        try
        {
            List<PersonalLink> links;
            // Works on a copy, so links added during the sweep wait for the next one.
            lock (_lock) { ReloadLocked(); links = _links.ToList(); }

            foreach (var link in links)
            {
                ct.ThrowIfCancellationRequested();
                lock (_lock)
                {
                    // A link without an entry gets a new Runtime whose NextDueUtc is MinValue, so
                    // it counts as due.
                    if (!_runtime.TryGetValue(link.Id, out var rt2)) { _runtime[link.Id] = rt2 = new Runtime(); }
                    if (onlyDue && rt2.NextDueUtc > DateTime.UtcNow) continue;
                    // Set under the lock so Unlink sees the run and refuses to remove the link
                    // until it ends.
                    rt2.Running = true;
                    rt2.Progress = null;
                }
                try { await RunLinkAsync(link, ct).ConfigureAwait(false); }
                finally
                {
                    lock (_lock)
                    {
                        // Cleared in a finally, so an exception or shutdown never leaves a link
                        // marked running.
                        if (_runtime.TryGetValue(link.Id, out var rt3)) { rt3.Running = false; rt3.Progress = null; }
                    }
                }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Each check that fails produces a result instead of throwing, so every outcome except
    /// shutdown is recorded, logged and given a next due time below.
    /// </summary>
    private async Task RunLinkAsync(PersonalLink link, CancellationToken ct)
    {
        string folder = link.LocalPath;
        string? versionsRoot = null;
        CloudSyncResult res;

        try
        {
            if (!_rules.DirectoryExists(folder))
            {
                // A missing folder is marked temporary, so its waiting time builds up over runs
                // instead of failing at once.
                res = new CloudSyncResult(false, true, "the folder is not there (is its drive connected?)", 0, 0) { TemporaryOverride = true };
            }
            else
            {
                // The folder must still pass the checks against every other link's folder.
                List<PersonalLink> others;
                // The other links are copied once and used both here and in the rename guard
                // during the run.
                lock (_lock) { others = _links.Where(l => l.Id != link.Id).ToList(); }
                var coverR = _rules.CheckFolder(folder, others, out var here);
                if (coverR != null)
                {
                    res = new CloudSyncResult(false, true, coverR, 0, 0) { TemporaryOverride = false };
                }
                else
                {
                    // Take in a token refreshed by an earlier run, then read it.
                    _tokens.AbsorbRefreshedToken(link.Provider);
                    // Null means the saved sign-in is gone, for instance after a sign-in was
                    // removed.
                    var tokenJson = _tokens.LoadToken(link.Provider);
                    if (tokenJson == null)
                    {
                        res = new CloudSyncResult(false, true, "this PC is not signed in to " +
                              CloudProviderInfo.DisplayName(link.Provider) + " any more. Unlink and link the folder again", 0, 0) { TemporaryOverride = false };
                    }
                    else
                    {
                        IReadOnlyDictionary<string, string>? env = null;
                        string? envProblem = null;
                        try { env = EnvironmentFor(link.Provider, tokenJson, _tokens.LoadDrive(link.Provider)); }
                        catch (Exception ex) { envProblem = ex.Message; }

                        // Once versionsRoot is set, pruning runs after the result is recorded,
                        // even when the environment or the versions check failed below.
                        versionsRoot = CloudVersions.DefaultRoot(folder, link.Provider);
                        // A non-null refusal means the versions folder cannot be used for this
                        // folder, and the sync is refused.
                        var versionsRefusal = CloudVersions.Refusal(folder, versionsRoot);

                        if (env == null)
                        {
                            res = new CloudSyncResult(false, false, envProblem ?? "no sign-in", 0, 0);
                        }
                        else if (versionsRefusal != null)
                        {
                            res = new CloudSyncResult(false, true, versionsRefusal, 0, 0) { TemporaryOverride = false };
                        }
                        else
                        {
                            _job ??= TryCreateJob();
                            var job = new CloudBisyncJob(_rcloneExe, _job)
                            {
                                RequireMarker = false,
                                // The folder must still be there and still pass the checks.
                                RenameGuard = () => _rules.DirectoryExists(folder) &&
                                                    _rules.CheckFolder(folder, others, out _) == null,
                                OnProgress = p => { lock (_lock) { if (_runtime.TryGetValue(link.Id, out var rt)) rt.Progress = p; } }
                            };

                            string[] pending;
                            // Conflicts left by the previous run are passed into this one; the
                            // array is copied under the lock.
                            lock (_lock) { pending = _runtime.TryGetValue(link.Id, out var rt2) ? rt2.PendingConflicts.ToArray() : Array.Empty<string>(); }

                            res = await job.RunAsync(
                                folder, folderAllowed: true,
                                workdir: WorkdirFor(link),
                                versionsRoot: versionsRoot, provider: link.Provider,
                                env: env, nowLocal: DateTime.Now,
                                ct: ct,
                                cloudRoot: _cloudRoot, pendingConflicts: pending,
                                forceResync: false, cloudFolderName: link.Name).ConfigureAwait(false);

                            lock (_lock)
                            {
                                if (_runtime.TryGetValue(link.Id, out var rt3))
                                    rt3.PendingConflicts = new HashSet<string>(res.PendingConflicts, StringComparer.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown; other cancellations are caught below
            // and recorded as a failed run.
            throw;
        }
        catch (Exception ex)
        {
            res = new CloudSyncResult(false, false, ex.Message, 0, 0);
        }
        finally
        {
            // However the run ended, a token that was refreshed is kept.
            try { if (_tokens.AbsorbRefreshedToken(link.Provider))
                      FloSyncLog.WriteInfo("[FloSync] personal storage (" + CloudProviderInfo.DisplayName(link.Provider) + ") sign-in refreshed and saved."); }
            catch { }
        }

        // The run's own cancellation (the shutdown) is not a result to record.
        if (res.Message == "cancelled") return;

        var now = DateTime.UtcNow;
        TimeSpan waited = TimeSpan.Zero;
        string text;
        lock (_lock)
        {
            // No entry means the link's runtime state was removed, and nothing is recorded.
            if (!_runtime.TryGetValue(link.Id, out var rt)) return;

            if (res.Temporary)
            {
                // WaitingSinceUtc is set at the first temporary result and kept across runs; a
                // temporary result at 10:00 and another at 10:30 give waited = 30 minutes, which
                // ResultText compares with WaitingGrace.
                rt.WaitingSinceUtc ??= now;
                waited = now - rt.WaitingSinceUtc.Value;
            }
            else rt.WaitingSinceUtc = null;

            text = CloudRefusals.ResultText(res, waited, _opt.WaitingGrace);
            // The next due time is now plus Interval after an ok run, or the shorter RefusalRetry
            // interval after one that was not ok, as chosen by NextInterval.
            rt.NextDueUtc = now + CloudRefusals.NextInterval(
                lastRunRefused: !res.Ok,
                interval: _opt.Interval,
                retry: _opt.RefusalRetry);
            // A failed run keeps the file count of the last saved result, or 0 if there is none,
            // so the display does not drop to zero.
            _states[link.Id] = new PersonalRunState(now, text, res.Ok ? res.Files :
                _states.TryGetValue(link.Id, out var prev) ? prev.Files : 0);
            SaveStates();
        }

        // Old versions are cleared after every run that got this far.
        if (versionsRoot != null)
        {
            // Pruning and hiding happen outside the lock, as they touch only the file system.
            PruneVersions(versionsRoot, now);
            HideVersionsFolder(folder);
        }

        // Logged last, after the state is saved.
        Log(link, res, text);
    }

    /// <summary>
    /// Deletes the dated folders in a link's versions folder that are older than
    /// <see cref="VersionsKeepFor"/>.   The age is read off the folder's own name; a folder
    /// whose name is not such a date is left alone.
    /// </summary>
    public static int PruneVersions(string versionsRoot, DateTime nowUtc)
    {
        // Returns how many dated folders were deleted; any error ends the scan quietly with the
        // count so far.
        int removed = 0;
        try
        {
            // Acts only on a path CloudVersions accepts as a .stversions location, so a wrong root
            // can never cause deletions elsewhere.
            if (!CloudVersions.IsUnderStversions(versionsRoot) || !Directory.Exists(versionsRoot)) return 0;
            foreach (var day in Directory.GetDirectories(versionsRoot))
            {
                // Names are read as local time and converted to UTC for the age check; a name in
                // any other format is skipped.
                if (!DateTime.TryParseExact(Path.GetFileName(day), "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out var when)) continue;
                // A folder named for a moment exactly 30 days before nowUtc is kept, since the
                // test is <=; one from 31 days before is deleted.
                if (nowUtc - when.ToUniversalTime() <= VersionsKeepFor) continue;
                // A folder that cannot be deleted is not counted and is tried again after the next
                // run.
                try { Directory.Delete(day, recursive: true); removed++; } catch { }
            }
        }
        catch { }
        return removed;
    }

    /// <summary>
    /// Marks the folder's .stversions folder hidden.   An attribute that cannot be read or set
    /// is left as it is.
    /// </summary>
    private static void HideVersionsFolder(string folder)
    {
        try
        {
            var dir = new DirectoryInfo(Path.Combine(folder, ".stversions"));
            // The attribute is changed only when the folder exists and is not hidden yet.
            if (dir.Exists && !dir.Attributes.HasFlag(FileAttributes.Hidden))
                dir.Attributes |= FileAttributes.Hidden;
        }
        catch { }
    }

    /// <summary>
    /// A success clears _lastLogged, so the next failure is always written even if it matches the
    /// one before.
    /// </summary>
    private void Log(PersonalLink link, CloudSyncResult res, string text)
    {
        string what = CloudProviderInfo.DisplayName(link.Provider) + " [" + link.Name + "]";
        if (res.Ok)
        {
            _lastLogged = null;
            FloSyncLog.WriteInfo("[FloSync] personal sync (" + what + ") ok: " + res.Files + " files" +
                                 (res.DidResync ? " (first sync or resync)" : ""));
            return;
        }

        // The wording is picked from the result text first (waiting), then from Refused; an
        // unchanged line is written once only.
        string line = "personal sync (" + what + ") " +
                      (CloudRefusals.IsWaiting(text) ? "is waiting: " : res.Refused ? "refused: " : "failed: ") + res.Message;
        if (line == _lastLogged) return;
        _lastLogged = line;
        FloSyncLog.WriteWarn("[FloSync] " + line);
    }

    /// <summary>
    /// Shares _lastLogged with Log, so a loop error repeated on every sweep is written once.
    /// </summary>
    private void LogOnce(string msg)
    {
        if (msg == _lastLogged) return;
        _lastLogged = msg;
        FloSyncLog.WriteWarn("[FloSync] " + msg);
    }

    // ---------------------------------------------------------------- status

    private void LoadStates()
    {
        // Any read or parse error stops loading; entries already read stay in _states, and entries
        // that are not objects are skipped.
        try
        {
            if (!File.Exists(_statusFile)) return;
            if (JsonNode.Parse(File.ReadAllText(_statusFile)) is not JsonObject obj) return;
            foreach (var kv in obj)
            {
                if (kv.Value is not JsonObject o) continue;
                // The stored time is read as UTC; a missing or unreadable value gives null.
                DateTime? last = DateTime.TryParse(o["lastRunUtc"]?.GetValue<string>(), null,
                                                   System.Globalization.DateTimeStyles.AdjustToUniversal |
                                                   System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                    ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
                // A missing result becomes an empty string and missing files become 0.
                _states[kv.Key] = new PersonalRunState(last, o["result"]?.GetValue<string>() ?? "",
                                                       o["files"]?.GetValue<long>() ?? 0);
            }
        }
        catch { }
    }

    /// <summary>
    /// Called under _lock from Unlink and RunLinkAsync, so _states is not changed while it is being
    /// written.
    /// </summary>
    private void SaveStates()
    {
        // Written whole to a temporary file and moved into place; a failure is ignored.
        try
        {
            var obj = new JsonObject();
            foreach (var kv in _states)
                obj[kv.Key] = new JsonObject
                {
                    ["lastRunUtc"] = kv.Value.LastRunUtc?.ToUniversalTime().ToString("o"),
                    ["result"] = kv.Value.Result,
                    ["files"] = kv.Value.Files
                };
            Directory.CreateDirectory(_folder);
            // Writing to a temporary file and moving it over status.json means a reader never sees
            // a half-written file.
            var tmp = _statusFile + ".tmp";
            File.WriteAllText(tmp, obj.ToJsonString());
            File.Move(tmp, _statusFile, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Returns null when the job cannot be created; callers pass null on, and the ??= at each use
    /// tries again next time.
    /// </summary>
    private static KillOnCloseJob? TryCreateJob()
    {
        try { return new KillOnCloseJob(); } catch { return null; }
    }

    /// <summary>
    /// Held only in memory: after a restart every link is due at once and starts with no pending
    /// conflicts.
    /// </summary>
    private sealed class Runtime
    {
        public bool Running;
        public CloudRunProgress? Progress;
        /// <summary>
        /// Time of the first temporary result in an unbroken run of them; null otherwise.
        /// </summary>
        public DateTime? WaitingSinceUtc;
        public DateTime NextDueUtc = DateTime.MinValue;
        /// <summary>
        /// Compared ignoring case, like the set built from each run's result.
        /// </summary>
        public HashSet<string> PendingConflicts = new(StringComparer.OrdinalIgnoreCase);
    }
}
