using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>
    /// Fetches from the cloud the folders the server does not hold, with a sign-in handed on to this PC or with its own, and keeps
    /// every file of each such folder.
    ///
    /// Which fetch is due when several folders sync from one cloud is in <see cref="CloudFetchPlan"/>; the words for a provider's
    /// sign-in are in <see cref="CloudFetchDecider"/>; and the answer the person sees is in <see cref="FolderSourceText"/>.
    /// </summary>
    public sealed class CloudFetchService : IDisposable
    {
        public const string FetchFolderName = "fetch";

        public const string ActiveFileName = "fetch-active.json";

        /// <summary>The reason given while the folder is not quiet yet.</summary>
        public const string StillSyncingReason = "the folder is still syncing";

        /// <summary>The reason given when another sync of the folder on this computer holds its gate.</summary>
        public const string BusyReason = "another sync of this folder is running on this computer";

        private readonly FloSyncSite _site;
        private readonly Func<bool> _healthy;
        private readonly CloudFetchOptions _opt;
        private readonly string _rcloneExe;
        private readonly string _fetchFolder;
        private readonly CloudTokenStore _ownTokens;
        private readonly CloudTokenStore _fetchTokens;
        private readonly string _cloudFolder;
        private readonly string _machine;
        private readonly CancellationTokenSource _cts = new();
        private readonly SemaphoreSlim _runGate = new(1, 1);
        private readonly object _lock = new();

        /// <summary>The folders this PC fetches itself, steadied over several checks.</summary>
        private readonly FetchSteadiness _steady;

        private Dictionary<string, FolderSource> _sources = new(StringComparer.Ordinal);
        private HashSet<string> _covered = new(StringComparer.Ordinal);
        private readonly Dictionary<FetchPair, PairState> _states = new();
        private readonly Dictionary<CloudProvider, int> _dropStreak = new();
        private readonly HashSet<string> _failureKeys = new(StringComparer.Ordinal);
        private DateTime _lastSignInCheckUtc = DateTime.MinValue;
        private FetchPair? _running;
        private KillOnCloseJob _job;
        private Task _loop;
        private string _lastLogged;

        public CloudFetchService(FloSyncSite site, Func<bool> healthy, CloudFetchOptions options = null)
        {
            _site = site;
            _healthy = healthy;
            _opt = options ?? new CloudFetchOptions();
            _rcloneExe = _opt.RcloneExe ?? site.RcloneExePath ?? "";
            //A Windows-login installation keeps its sign-ins with its other per-Windows-user files; a machine installation keeps them in
            //the machine store too, where the service account can read them. The `fetch` subfolder beside them holds this service's own
            //sign-in and its bisync listings.
            string root = _opt.TokenFolder;
            if (root == null)
            {
                // The backslash is trimmed so the parent of the home folder is found even when the
                // path ends with one; a home folder at a drive root has no parent and the default
                // folder is used.
                string parent = Path.GetDirectoryName(site.HomeFolder.TrimEnd('\\'));
                root = parent == null ? CloudTokenStore.DefaultFolder : Path.Combine(parent, "cloud");
            }
            // A server site or a machine-mode site keeps its sign-ins in the machine store, which
            // the service account can read.
            bool machine = site.Kind == FloSyncSiteKind.Server || site.MachineMode;
            _fetchFolder = Path.Combine(root, FetchFolderName);
            _ownTokens = new CloudTokenStore(root, machine);
            _fetchTokens = new CloudTokenStore(_fetchFolder, machine);
            _cloudFolder = _opt.StatusFolder ?? CloudMemberStore.CloudFolderFor(site);
            _machine = _opt.MachineName ?? Environment.MachineName;
            //The fetches that were going at the end of the previous run go on.
            _steady = new FetchSteadiness(_opt.SteadyChecks, LoadActive());
        }

        /// <summary>Whether rclone is installed at all.</summary>
        public bool Installed => _rcloneExe is not "" && File.Exists(_rcloneExe);

        public string FetchFolder => _fetchFolder;

        /// <summary>The sign-in this service fetches with, for the screen that signs a PC in respectively out.</summary>
        public CloudTokenStore SignIns => _fetchTokens;

        /// <summary>Whether this PC fetches the folder itself, and so keeps every file of it.</summary>
        public bool KeepsWhole(string folderId)
        {
            lock (_lock) { return _steady.IsActive(folderId); }
        }

        /// <summary>The folders this PC fetches itself.</summary>
        public IReadOnlyCollection<FetchPair> Active
        {
            get { lock (_lock) { return _steady.Active; } }
        }

        public bool HasSignIn(CloudProvider p) => _fetchTokens.HasToken(p) || _ownTokens.HasToken(p);

        public void Start()
        {
            // Start does nothing when rclone is not installed or the loop already runs, so calling
            // it twice starts one loop.
            if (_loop is not null || !Installed) return;
            _loop = Task.Run(() => LoopAsync(_cts.Token));
        }

        public bool Running => _loop is not null;

        private async Task LoopAsync(CancellationToken ct)
        {
            // The first pass waits 30 seconds; a cancel during that wait ends the loop before any
            // pass.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            while (!ct.IsCancellationRequested)
            {
                try { await TickAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex) { LogOnce("cloud fetch error: " + ex.Message); }
                try { await Task.Delay(_opt.CheckEvery, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            }
        }

        /// <summary>
        /// One pass: read the folders, work out which ones this PC fetches itself, and sync what is due.
        /// </summary>
        public async Task TickAsync(CancellationToken ct)
        {
            if (!Installed) return;

            CloudPeerInfo info = await SafePeersAsync(ct).ConfigureAwait(false);
            string me = info?.MyDeviceId?.Trim().ToUpperInvariant();
            // Without a valid id for this device no sign-in can be matched or coverage worked out,
            // so the whole pass is skipped.
            if (info == null || me == null || !FloSyncRegistry.IsValidDeviceId(me)) return; //nothing a coverage decision could be based on

            // The five seconds taken off the interval let a check that falls a little early,
            // because the loop waits CheckEvery between passes, still count; without it a check
            // could be put off by a whole extra pass.
            if (DateTime.UtcNow - _lastSignInCheckUtc >= _opt.SignInCheckEvery - TimeSpan.FromSeconds(5))
            {
                _lastSignInCheckUtc = DateTime.UtcNow;
                foreach (CloudProvider p in Enum.GetValues<CloudProvider>())
                {
                    // The order matters: a hand-off for this device is taken first, the PC's own
                    // sign-in is copied only when no other is there, and only then is a sign-in
                    // that is no longer needed given up.
                    PickUpSignIn(p, me);
                    CopyOwnSignIn(p);
                    MaybeDropSignIn(p, me);
                }
            }

            IReadOnlyList<FolderSource> sources;
            try { sources = _opt.Sources?.Invoke(info) ?? Array.Empty<FolderSource>(); }
            catch (Exception ex) { LogOnce("cloud fetch: the folder sources could not be worked out: " + ex.Message); return; }

            HashSet<string> covered = new(StringComparer.Ordinal);
            IReadOnlyList<FetchPair> wanted = CloudFetchPlan.Choose(sources, (id, p) =>
            {
                bool copy = Covered(id, p);
                if (copy) covered.Add(id);
                return copy;
            });
            (IReadOnlyList<FetchPair> started, IReadOnlyList<FetchPair> stopped) steady;
            lock (_lock)
            {
                steady = _steady.Update(wanted);
                // When several sources share a folder id, the first one is kept.
                _sources = sources.GroupBy(s => s.FolderId).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                _covered = covered;
            }
            //The folders no longer fetched are forgotten; the newly fetched ones start with fresh listings.
            foreach (FetchPair p in steady.stopped)
            {
                // Listings are dropped both when a folder stops and when it starts, so a folder
                // fetched again is synced as a first sync.
                ForgetListings(p);
                lock (_lock) _states.Remove(p);
                FloSyncLog.WriteInfo("[FloSync] cloud fetch (" + Name(p) + ") stopped: this PC no longer fetches the folder from " + CloudProviderInfo.DisplayName(p.Provider) + " itself.");
            }
            foreach (FetchPair p in steady.started)
            {
                ForgetListings(p);
                lock (_lock) _states[p] = new PairState();
                FloSyncLog.WriteInfo("[FloSync] cloud fetch (" + Name(p) + ") started: this PC gets the folder from " + CloudProviderInfo.DisplayName(p.Provider) + " itself (the server does not hold it). It keeps every file of it.");
            }
            // The list is saved only when it changed, so an unchanged pass writes nothing.
            if (steady.started.Count + steady.stopped.Count > 0) SaveActive();
            // Steadiness and listings are still updated while the site is not healthy; only the
            // syncing is skipped.
            if (!SafeHealthy()) return; //the site is not healthy; nothing is synced

            await RunDueAsync(wanted, ct).ConfigureAwait(false);
        }

        private string Name(FetchPair p)
        {
            FolderSource s = null;
            lock (_lock) _sources.TryGetValue(p.FolderId, out s);
            return CloudProviderInfo.DisplayName(p.Provider) + " [" + (s?.Folder.Name ?? p.FolderId) + "]";
        }

        private bool Covered(string folderId, CloudProvider p)
        {
            try { return _opt.CoveredByCopy?.Invoke(folderId, p) ?? false; }
            catch { return true; } //a check that cannot be made is taken to mean the folder is covered: no fetch on a mistake
        }

        /// <summary>Syncs, one at a time, every folder a pass decided to fetch whose timer has run out, and records what each did.</summary>
        private async Task RunDueAsync(IReadOnlyList<FetchPair> wanted, CancellationToken ct)
        {
            // The wait is zero: when a sync from an earlier pass still holds the gate, this pass
            // skips syncing instead of queuing behind it.
            if (!await _runGate.WaitAsync(0, ct).ConfigureAwait(false)) return; //a sync is still going on
            try
            {
                foreach (FetchPair pair in wanted)
                {
                    if (ct.IsCancellationRequested) break;
                    if (!SafeHealthy()) break;

                    FolderSource entry;
                    PairState st;
                    lock (_lock)
                    {
                        // A pair whose folder has left the sources since the plan was made is
                        // skipped; the lock keeps _sources, _states and _running consistent with
                        // the status readers.
                        if (!_sources.TryGetValue(pair.FolderId, out entry)) continue;
                        if (!IsDue(pair)) continue; //its next sync is not due yet
                        // A pair the steadiness has not started yet still gets a state here, so
                        // its result can be recorded.
                        st = _states.TryGetValue(pair, out PairState existing) ? existing : _states[pair] = new PairState();
                        // _running is set under the lock so that MaybeDropSignIn never deletes the
                        // sign-in of a provider whose sync is under way.
                        _running = pair;
                    }
                    (CloudSyncResult res, bool waits) result;
                    try { result = await RunPairAsync(pair, entry.Folder, st, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) { result = (new CloudSyncResult(false, false, ex.Message, 0, 0), false); }
                    finally { lock (_lock) _running = null; }
                    Record(pair, entry.Folder, st, result.res, result.waits);
                }
            }
            finally
            {
                _runGate.Release();
            }
        }

        private async Task<(CloudSyncResult res, bool waits)> RunPairAsync(FetchPair pair, FloSyncFolder entry, PairState st, CancellationToken ct)
        {
            CloudProvider p = pair.Provider;
            //The folder id names the local listings directory; one that is not a plain id must not be allowed into a path.
            if (FloSyncFolders.ValidateId(entry.Id) != null)
                return (new CloudSyncResult(false, true, "the folder id is not valid", 0, 0), false);

            //Another sync of the folder on this computer holds the gate; this one waits.
            CloudFolderGate gate = _opt.Gate;
            // The gate is left in the finally below only when it was entered here; a busy gate
            // returns before the try.
            if (gate is not null && !gate.TryEnter(entry.Id))
                return (new CloudSyncResult(false, true, BusyReason, 0, 0), true);
            try
            {
                IReadOnlyList<FloSyncFolder> guard = SafeGuardList();
                CloudSyncTarget target = CloudSyncTarget.Resolve(_site, null, entry, guard);
                string versionsRoot = CloudVersions.DefaultRoot(target.Folder, p);
                string refusal = target.Refusal;
                if (refusal is null)
                {
                    // A FolderKeeps callback that throws is ignored, and the folder's version
                    // check below then decides.
                    try { refusal = _opt.FolderKeeps?.Invoke(entry); }
                    catch { refusal = null; }
                }
                refusal ??= CloudVersions.Refusal(target.Folder, versionsRoot);
                if (refusal is not null) return (new CloudSyncResult(false, true, refusal, 0, 0), false);

                //A folder that is not quiet yet is not synced now.
                if (_opt.FolderQuiet is { } probe)
                {
                    bool quiet;
                    try { quiet = await probe(entry.Id, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch { quiet = false; } //a probe that cannot be made is taken to mean "do not sync now"
                    if (!quiet) return (new CloudSyncResult(false, true, StillSyncingReason, 0, 0), true);
                }

                //a token rclone refreshed during the last run is taken over first
                _fetchTokens.AbsorbRefreshedToken(p);
                string token = _fetchTokens.LoadToken(p);
                if (token is null)
                    return (new CloudSyncResult(false, true, $"the {CloudFetchDecider.SignInWords(p)} {(CloudProviderInfo.IsNetworkStorage(p) ? "have" : "has")} not reached this PC yet", 0, 0), true);
                //Listings made with another sign-in key are dropped first; when that fails, nothing is synced.
                string keyProblem = ResetIfKeyChanged(p, token);
                if (keyProblem is not null) return (new CloudSyncResult(false, false, keyProblem, 0, 0), false);

                CloudDriveInfo drive = _fetchTokens.LoadDrive(p);
                // The cloud root comes from the options first, then from a network-storage
                // sign-in, and otherwise is "FloDrive".
                string cloudRoot = _opt.CloudRoot ?? (CloudProviderInfo.IsNetworkStorage(p) ? NasCredential.Parse(token)?.CloudRoot : null) ?? "FloDrive";
                IReadOnlyDictionary<string, string> environment;
                try { environment = RcloneCommands.BuildEnvironment(p, token, drive, _fetchTokens.RunConfigPath(p)); }
                catch (Exception ex) { return (new CloudSyncResult(false, false, ex.Message, 0, 0), false); }

                string workdir = WorkdirFor(pair);
                //A folder whose listings are gone is synced as a first sync; the pending conflicts are handed on to the next sync.
                bool firstSync = !CloudBisyncOutput.HasListings(workdir);
                // The pending conflicts are copied so the job works on a snapshot; they are
                // replaced from the result after the run.
                string[] pending = st.Pending.ToArray();

                //A fetch job set in the options runs instead of rclone.
                CloudSyncResult res;
                if (_opt.FetchJob is not null)
                {
                    res = await _opt.FetchJob(new CloudFetchJob(entry, p, target.Folder, target.Allowed, workdir, versionsRoot, cloudRoot,
                        entry.CloudName, pending, firstSync), ct).ConfigureAwait(false);
                }
                else
                {
                    // The job is made once and kept; when it cannot be made it stays null and is
                    // tried again on the next sync.
                    if (_opt.Runner is null && _job is null) _job = TryCreateJob();
                    var job = new CloudBisyncJob(_rcloneExe, _job)
                    {
                        DownloadFirstWhenEmpty = true,
                        Runner = _opt.Runner,
                        //Conflict copies are renamed only while the folder may still be synced here.
                        RenameGuard = () => SafeHealthy() && CloudSyncTarget.Resolve(_site, null, entry, SafeGuardList()) is { Refusal: null, Allowed: true },
                    };
                    res = await job.RunAsync(target.Folder, target.Allowed, workdir, versionsRoot, p, environment, DateTime.Now, ct,
                        cloudRoot, pending, cloudFolderName: entry.CloudName).ConfigureAwait(false);
                }
                // Pending conflicts are replaced only after a run that returned; an early return
                // or an exception keeps the earlier set for the next sync.
                st.Pending = new HashSet<string>(res.PendingConflicts, StringComparer.OrdinalIgnoreCase);
                return (res, false);
            }
            finally
            {
                // The refreshed token is taken over again after the run, even on failure, and a
                // failure of that is swallowed so the gate is always left.
                try { _fetchTokens.AbsorbRefreshedToken(p); } catch { }
                gate?.Exit(entry.Id);
            }
        }

        private void Record(FetchPair pair, FloSyncFolder entry, PairState st, CloudSyncResult res, bool waits)
        {
            DateTime now = DateTime.UtcNow;
            string text;
            lock (_lock)
            {
                if (res.Ok)
                {
                    text = "ok";
                    st.LastOkUtc = now;
                    st.WaitingSinceUtc = null;
                }
                else if (waits)
                {
                    text = "waiting: " + res.Message;
                }
                else if (res.Temporary)
                {
                    // WaitingSinceUtc is kept from the first temporary failure, so the grace
                    // period counts from when the waiting began and not from the latest try; for
                    // example with a grace of 30 minutes, a failure 40 minutes after the first
                    // gives a text past the grace.
                    st.WaitingSinceUtc ??= now;
                    // A result that says it waits leaves WaitingSinceUtc untouched, so a folder
                    // that is only busy or not quiet does not start the grace clock.
                    text = CloudRefusals.ResultText(res, now - st.WaitingSinceUtc.Value, _opt.WaitingGrace);
                }
                else
                {
                    st.WaitingSinceUtc = null;
                    text = "error: " + res.Message;
                }
                st.Text = text;
                st.RanUtc = now;
                // Success and plain errors are retried after Interval; refusals and waits use the
                // interval CloudRefusals works out from RefusalRetry.
                st.NextDueUtc = now + (res.Ok ? _opt.Interval : (res.Refused || waits)
                    ? CloudRefusals.NextInterval(true, _opt.Interval, _opt.RefusalRetry)
                    : _opt.Interval);
            }

            string label = CloudProviderInfo.DisplayName(pair.Provider) + " [" + entry.Name + "]";
            if (text == "ok")
            {
                // An unchanged "ok" is logged again only when the sync did something worth noting,
                // so a steady folder writes one line and not one per sync.
                if (st.LastLogged != "ok" || res.DidDownload || res.DidResync || res.RenamedConflicts.Count > 0)
                    FloSyncLog.WriteInfo("[FloSync] cloud fetch (" + label + ") ok: " + res.Files + " files" + (res.DidDownload ? " (first download into the empty folder)" : res.DidResync ? " (first sync of this PC, nothing deleted)" : "") + (res.RenamedConflicts.Count > 0 ? ", " + res.RenamedConflicts.Count + " conflict copies" : ""));
            }
            else if (st.LastLogged != text)
            {
                if (CloudRefusals.IsWaiting(text)) FloSyncLog.WriteInfo("[FloSync] cloud fetch (" + label + ") is waiting: " + CloudRefusals.ReasonOf(text));
                else FloSyncLog.WriteWarn("[FloSync] cloud fetch (" + label + ") " + (res.Refused ? "refused: " : "failed: ") + CloudRefusals.ReasonOf(text));
            }
            st.LastLogged = text;
        }

        #region Hand-off of the cloud sign-in

        /// <summary>The folder that provider's member files live in, as the status channel sees them.</summary>
        private string MemberFolder(CloudProvider p) => _cloudFolder is null ? null : CloudMemberStore.FolderIn(_cloudFolder, p);

        private DeviceKeyStore Keys => _opt.Keys ?? DeviceKeyStore.ForSite(_site);

        /// <summary>Takes, verifies and saves a hand-off sign-in addressed to this device, whatever this PC's own sign-in is.</summary>
        private void PickUpSignIn(CloudProvider p, string me)
        {
            string folder = MemberFolder(p);
            if (folder is null) return;
            try
            {
                string envelope = CloudFetchSignInStore.Read(folder, me);
                if (envelope is null) return;

                HandoverMeta meta = CloudHandoverEnvelope.ParseMeta(envelope);
                if (meta is null) { ReportFailure(p, me, "unknown", "the sign-in file is not readable"); return; }
                if (meta.Provider != p) return; //the file names another provider

                // A hand-off already applied is only removed from the folder; the sign-in is not
                // saved again.
                if (_fetchTokens.HasToken(p) && string.Equals(_fetchTokens.LoadHandoverId(p), meta.HandoverId, StringComparison.Ordinal)) { CloudFetchSignInStore.Delete(folder, me); return; } //already applied; the file is removed once the computer has taken it
                CloudAllocation allocation = CloudAllocationStore.Read(folder);
                string localCompany = CloudCompanyMarker.ReadLocalId(folder);
                //The sign-in is taken only when the allocation allows it and the local company marker is there.
                if (!CloudFetchSignInPolicy.MayAccept(allocation, meta, me, p) || localCompany is null)
                {
                    LogOnce($"cloud fetch ({CloudProviderInfo.DisplayName(p)}): a {CloudFetchDecider.SignInWord(p)} for this PC waits for the company file to arrive");
                    return;
                }

                HandoverOpenResult opened = CloudHandoverEnvelope.Open(envelope, Keys, me);
                if (!opened.Ok || opened.Payload is null) { ReportFailure(p, me, meta.HandoverId, opened.Error ?? "unknown problem"); return; }
                // A payload without a company id is not checked against the local marker.
                if (opened.Payload.CompanyId is not null && !string.Equals(opened.Payload.CompanyId, localCompany, StringComparison.OrdinalIgnoreCase))
                { ReportFailure(p, me, meta.HandoverId, "it belongs to a different company cloud"); return; }
                if (p == CloudProvider.OneDrive && opened.Payload.Drive is null) { ReportFailure(p, me, meta.HandoverId, "the OneDrive details are missing"); return; }
                if (CloudProviderInfo.IsNetworkStorage(p) && NasCredential.Parse(opened.Payload.Token) is null) { ReportFailure(p, me, meta.HandoverId, "the network storage details are missing"); return; }
                // The key of the current sign-in is recorded before the new token is saved; when
                // that fails the hand-off is reported and the old sign-in stays.
                if (!BeforeSignInReplaced(p)) { ReportFailure(p, me, meta.HandoverId, "the sync state on this PC could not be prepared"); return; }

                _fetchTokens.SaveToken(p, opened.Payload.Token);
                if (opened.Payload.Drive is not null) _fetchTokens.SaveDrive(p, opened.Payload.Drive);
                // The hand-off id is saved so the same file is recognised as applied on the next
                // pass.
                _fetchTokens.SaveHandoverMarker(p, meta.HandoverId);
                WriteStatus(p, me, meta.HandoverId, state: "accepted");
                CloudFetchSignInStore.Delete(folder, me);
                // A sign-in taken clears the failures remembered for this provider, so a later
                // hand-off that fails the same way is reported again.
                _failureKeys.RemoveWhere(k => k.StartsWith(CloudProviderInfo.Key(p) + "|", StringComparison.Ordinal));
                FloSyncLog.WriteInfo($"[FloSync] cloud fetch ({CloudProviderInfo.DisplayName(p)}): the {CloudFetchDecider.SignInWord(p)} was handed on to this PC by {(string.IsNullOrWhiteSpace(meta.FromName) ? "the computer that syncs it" : meta.FromName)}. It fetches the folders the server does not hold.");
            }
            catch (Exception ex) { LogOnce($"cloud fetch ({CloudProviderInfo.DisplayName(p)}): the sign-in check failed: " + ex.Message); }
        }

        private void ReportFailure(CloudProvider p, string me, string handoverId, string reason)
        {
            // Each provider, hand-off and reason is reported once; the key outlives the pass, so a
            // file that keeps failing the same way is not written back every time.
            if (!_failureKeys.Add(CloudProviderInfo.Key(p) + "|" + handoverId + "|" + reason)) return;
            WriteStatus(p, me, handoverId, "failed", reason);
            FloSyncLog.WriteWarn($"[FloSync] cloud fetch ({CloudProviderInfo.DisplayName(p)}): the {CloudFetchDecider.SignInWord(p)} handed on to this PC could not be taken: {reason}. The file was left in place.");
        }

        private void WriteStatus(CloudProvider p, string me, string handoverId, string state, string reason = null)
        {
            string folder = MemberFolder(p);
            if (folder is null) return;
            try { CloudFetchSignInStore.WriteStatus(folder, new HandoverStatus(p, me, _opt.DeviceName?.Invoke(me) ?? _machine, handoverId, state, reason, DateTime.UtcNow)); }
            catch (Exception ex) { LogOnce($"cloud fetch: the sign-in status could not be written: " + ex.Message); }
        }

        /// <summary>Fetches with this PC's own sign-in when it has no other and no allocation has been made for the provider.</summary>
        private void CopyOwnSignIn(CloudProvider p)
        {
            try
            {
                // The own sign-in is copied only when the fetch store has none, so a hand-off
                // already taken is never overwritten.
                if (_fetchTokens.HasToken(p) || !_ownTokens.HasToken(p)) return;
                // Only a plain true counts; a callback that is missing or throws gives null and
                // nothing is copied.
                if (SafeMayNeed(p) is not true) return; //no folder this PC syncs locally is bound with this provider
                string folder = MemberFolder(p);
                // Once an allocation exists the sign-in comes by hand-off only.
                if (folder is null || CloudAllocationStore.Read(folder) is not null) return;
                string token = _ownTokens.LoadToken(p);
                if (token is null) return;
                CloudDriveInfo drive = _ownTokens.LoadDrive(p);
                if (p == CloudProvider.OneDrive && drive is null) return;
                if (!BeforeSignInReplaced(p)) return;
                _fetchTokens.SaveToken(p, token);
                if (drive is not null) _fetchTokens.SaveDrive(p, drive);
                // "own" marks the sign-in as copied from this PC, which ShouldDrop is given as the
                // marker.
                _fetchTokens.SaveHandoverMarker(p, "own");
                FloSyncLog.WriteInfo($"[FloSync] cloud fetch ({CloudProviderInfo.DisplayName(p)}): this PC fetches with its own {CloudFetchDecider.SignInWord(p)}.");
            }
            catch (Exception ex) { LogOnce($"cloud fetch ({CloudProviderInfo.DisplayName(p)}): the own sign-in could not be used: " + ex.Message); }
        }

        /// <summary>Gives up a sign-in this PC no longer needs - only after it has been found unneeded DropAfterChecks times in a row, and never while a sync with it is running.</summary>
        private void MaybeDropSignIn(CloudProvider p, string me)
        {
            try
            {
                bool mine = _fetchTokens.HasToken(p);
                bool runningSync;
                lock (_lock) runningSync = _running?.Provider == p;
                string folder = MemberFolder(p);
                // The sign-in is never dropped while the site is not healthy or the provider's
                // member folder is unknown.
                bool drop = mine && !runningSync && SafeHealthy() && folder is not null
                    && CloudFetchSignInPolicy.ShouldDrop(true, SafeMayNeed(p), CloudAllocationStore.Read(folder), _fetchTokens.LoadHandoverMarker(p), CloudAllocationStore.ReadUnlinkNote(folder));
                if (!drop)
                { _dropStreak[p] = 0; return; }
                int streak = _dropStreak.TryGetValue(p, out int s) ? s + 1 : 1;
                _dropStreak[p] = streak;
                // A DropAfterChecks of zero or less is taken as one.
                if (streak < Math.Max(1, _opt.DropAfterChecks)) return;

                _dropStreak[p] = 0;
                _fetchTokens.Delete(p);
                CloudFetchSignInStore.DeleteStatus(folder, me);
                FloSyncLog.WriteInfo($"[FloSync] cloud fetch ({CloudProviderInfo.DisplayName(p)}): the {CloudFetchDecider.SignInWord(p)} was removed from this PC, it no longer needs it here.");
            }
            catch (Exception ex) { LogOnce($"cloud fetch ({CloudProviderInfo.DisplayName(p)}): the sign-in could not be given up: " + ex.Message); }
        }

        /// <summary>
        /// Records the key of the current sign-in before it is replaced, so a change of key can be seen from the listings. Returns
        /// false when that fails; the new sign-in is not taken then.
        /// </summary>
        private bool BeforeSignInReplaced(CloudProvider p)
        {
            try { CloudListingsKey.BeforeReplace(_fetchFolder, p, _fetchTokens.LoadToken(p)); return true; }
            catch (Exception ex) { LogOnce($"cloud fetch ({CloudProviderInfo.DisplayName(p)}): the key of the sync listings could not be recorded: " + ex.Message); return false; }
        }

        /// <summary>
        /// Drops a provider's listings when its sign-in uses another key than the one that built them, so the next sync of each folder
        /// is a first sync. Returns the cause when that cannot be done.
        /// </summary>
        private string ResetIfKeyChanged(CloudProvider p, string token)
        {
            int discarded;
            try
            {
                if (!CloudListingsKey.Changed(_fetchFolder, p, token)) return null;
                // The discard is inside the try, so a failure returns its cause and nothing is
                // synced with listings of the old key.
                discarded = CloudListingsKey.Discard(_fetchFolder, p, CloudListingsKey.ClientIdOf(p, token));
            }
            catch (Exception ex) { return $"the old sync listings could not be removed after the change of the sign-in key ({ex.Message}). Nothing was synced"; }
            //The provider's folders start over: their old results belong to the former sign-in.
            lock (_lock)
                foreach (KeyValuePair<FetchPair, PairState> kv in _states)
                    if (kv.Key.Provider == p) { kv.Value.Text = ""; kv.Value.LastOkUtc = null; kv.Value.WaitingSinceUtc = null; kv.Value.Pending.Clear(); }
            FloSyncLog.WriteInfo($"[FloSync] cloud fetch ({CloudProviderInfo.DisplayName(p)}): the sign-in uses another key than this PC's sync listings. The listings of {discarded} folder(s) were discarded: the next sync of each is a first sync (nothing is deleted on either side).");
            return null;
        }

        #endregion

        #region Status

        public FolderSourceView ViewOf(string folderId)
        {
            ViewFacts f;
            lock (_lock)
            {
                if (!_sources.TryGetValue(folderId, out FolderSource src)) return null;
                // Only the facts are taken under the lock; the text is built outside it.
                f = FactsLocked(src);
            }
            return Build(f);
        }

        public IReadOnlyList<FolderSourceView> Views()
        {
            List<ViewFacts> facts;
            lock (_lock)
                facts = _sources.Values.OrderBy(s => s.Folder.Name, StringComparer.OrdinalIgnoreCase)
                                .Select(FactsLocked).ToList();
            return facts.Select(Build).ToList(); //text building happens outside the lock
        }

        private ViewFacts FactsLocked(FolderSource s)
        {
            FetchPair? pair = s.Provider is { } p ? new FetchPair(s.FolderId, p) : null;
            PairState state = null;
            if (pair is not null) _states.TryGetValue(pair.Value, out state);
            return new ViewFacts
            {
                Source = s,
                Active = pair is not null && _steady.Active.Contains(pair.Value),
                Covered = _covered.Contains(s.FolderId),
                Running = pair is not null && _running == pair,
                Text = state?.Text,
                LastOkUtc = state?.LastOkUtc,
            };
        }

        private FolderSourceView Build(ViewFacts f)
            => FolderSourceText.View(f.Source, Installed, f.Active, f.Covered, f.Running, f.Text, f.LastOkUtc, _opt.DeviceName);

        #endregion

        #region Files

        public string WorkdirFor(FetchPair p) => Path.Combine(_fetchFolder, "bisync-" + CloudProviderInfo.Key(p.Provider) + "-" + p.FolderId);

        /// <summary>
        /// Removes the listings of a folder that starts or stops being fetched, so a folder fetched again is synced as a first sync.
        /// Only a folder inside the fetch folder is removed.
        /// </summary>
        private void ForgetListings(FetchPair p)
        {
            try
            {
                // The id is checked and the full path must lie inside the fetch folder before a
                // recursive delete, so no directory outside it can be removed.
                if (FloSyncFolders.ValidateId(p.FolderId) is not null) return;
                string dir = Path.GetFullPath(WorkdirFor(p));
                // The trailing backslash stops a sibling folder whose name starts with the fetch
                // folder's name from passing the check.
                string guard = Path.GetFullPath(_fetchFolder).TrimEnd('\\') + "\\";
                if (!dir.StartsWith(guard, StringComparison.OrdinalIgnoreCase)) return;
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex) { LogOnce("cloud fetch: the old listings of " + p.FolderId + " could not be removed: " + ex.Message); }
        }

        /// <summary>The folders that were being kept whole at the end of the previous run.</summary>
        private string ActiveFile => Path.Combine(_fetchFolder, ActiveFileName);

        private IReadOnlyList<FetchPair> LoadActive()
        {
            // A missing or unreadable file starts with no fetches carried over instead of failing
            // the constructor.
            try { return File.Exists(ActiveFile) ? FetchSteadiness.Parse(File.ReadAllText(ActiveFile)) : new List<FetchPair>(); }
            catch { return new List<FetchPair>(); }
        }

        private void SaveActive()
        {
            try
            {
                Directory.CreateDirectory(_fetchFolder);
                string json;
                lock (_lock) json = FetchSteadiness.Serialize(_steady.Active);
                string tmp = ActiveFile + ".tmp";
                // The list is written to a temporary file and moved over the old one, so a crash
                // while writing leaves the previous list whole.
                File.WriteAllText(tmp, json);
                File.Move(tmp, ActiveFile, overwrite: true);
            }
            catch (Exception ex) { LogOnce("cloud fetch: the list of fetched folders could not be saved: " + ex.Message); }
        }

        #endregion

        #region Small helpers

        private bool SafeHealthy() { try { return _healthy(); } catch { return false; } }

        private bool? SafeMayNeed(CloudProvider p) { try { return _opt.MayNeedSignIn?.Invoke(p); } catch { return null; } }

        private IReadOnlyList<FloSyncFolder> SafeGuardList()
        {
            // When the guard list is missing or throws, the Trial folder alone is used.
            try { return _opt.GuardList?.Invoke() ?? new[] { FloSyncFolders.Trial }; }
            catch { return new[] { FloSyncFolders.Trial }; }
        }

        /// <summary>The peers, or null when they cannot be read.</summary>
        private async Task<CloudPeerInfo> SafePeersAsync(CancellationToken ct)
        {
            if (_opt.Peers == null) return null;
            try { return await _opt.Peers(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        /// <summary>
        /// A job that ends the rclone processes once this service has stopped, or null where none can be made.
        /// </summary>
        private static KillOnCloseJob TryCreateJob() { try { return new KillOnCloseJob(); } catch { return null; } }

        private void LogOnce(string msg)
        {
            // Only a message that repeats the last one is held back; messages that alternate are
            // each logged.
            if (msg == _lastLogged) return;
            _lastLogged = msg;
            FloSyncLog.WriteWarn("[FloSync] " + msg);
        }

        public void Dispose()
        {
            // Cancelling ends the loop; disposing the job ends the rclone processes it holds.
            try { _cts.Cancel(); } catch { }
            try { _job?.Dispose(); } catch { }
        }

        /// <summary>
        /// A pair with no state yet is due at once, and so is a new state, because NextDueUtc
        /// starts at DateTime.MinValue.
        /// </summary>
        private bool IsDue(FetchPair p) => !_states.TryGetValue(p, out PairState state) || state.NextDueUtc <= DateTime.UtcNow;

        #endregion

        #region Nested types

        private sealed class PairState
        {
            public DateTime? RanUtc, LastOkUtc, WaitingSinceUtc;
            public DateTime NextDueUtc = DateTime.MinValue;
            public string Text = "";
            public string LastLogged;
            public HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The facts a folder's answer is written from, taken out while the lock is held so the strings can be built after it.</summary>
        private readonly record struct ViewFacts(
            FolderSource Source, bool Active, bool Covered, bool Running, string Text, DateTime? LastOkUtc);

        #endregion
    }
}
