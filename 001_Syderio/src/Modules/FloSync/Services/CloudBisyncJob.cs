using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

// one cloud folder's bisync with rclone: guards so a missing or emptied folder cannot wipe the other side, a one-way
// download or upload first where a first comparison would delete files, bounded retries when bisync stops on its
// delete safety, and conflicted files renamed aside afterwards
public sealed class CloudBisyncJob
{
    private readonly string _exe;
    private readonly KillOnCloseJob? _job;
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _firstRunTimeout;
    public bool RequireMarker { get; init; } = true;

    public CloudBisyncJob(string rcloneExe, KillOnCloseJob? job = null,
        TimeSpan? timeout = null, TimeSpan? firstRunTimeout = null)
    {
        _exe = rcloneExe;
        _job = job;
        _timeout = timeout ?? RcloneCommands.SyncTimeout;
        var first = firstRunTimeout ?? RcloneCommands.FirstSyncTimeout;
        // The first-run limit is never shorter than the normal one; e.g. a normal limit of 3 hours
        // with a first-run limit of 1 hour gives 3 hours for both.
        _firstRunTimeout = first < _timeout ? _timeout : first;
    }

    // the limit that applies to a run: the first run uploads every file, so it gets the longer one
    public TimeSpan LimitFor(bool resync) => resync ? _firstRunTimeout : _timeout;

    // the message when a run is stopped for going past its limit
    public static string TookTooLongText(TimeSpan limit, bool resync)
    {
        // Whole hours are only used from two hours up; 90 minutes reads "90 minutes", 180 minutes
        // reads "3 hours", and 150 minutes stays "150 minutes" because it is not a whole number of
        // hours.
        var howLong = limit.TotalMinutes >= 120 && limit.TotalHours % 1 == 0
            ? ((int)limit.TotalHours) + " hours"
            : ((int)Math.Round(limit.TotalMinutes)) + " minutes";
        return "the sync took longer than " + howLong + " and was stopped"
            + (resync ? "; the next run carries on from what is already copied" : "; the next run picks it up where it stopped");
    }

    public async Task<CloudSyncResult> RunAsync(string localFolder, bool folderAllowed, string workdir,
        string versionsRoot, CloudProvider provider, IReadOnlyDictionary<string, string> env,
        DateTime nowLocal, CancellationToken ct, string cloudRoot = "FloDrive",
        IEnumerable<string>? pendingConflicts = null, bool forceResync = false,
        string? cloudFolderName = null)
    {
        // this run's version folder is touched last, whatever the run turned out to be,
        // so clean-up counts it as recent
        try
        {
            return await RunCoreAsync(localFolder, folderAllowed, workdir, versionsRoot, provider, env, nowLocal,
                    ct, cloudRoot, pendingConflicts, forceResync, cloudFolderName)
                .ConfigureAwait(false);
        }
        finally
        {
            // The stamp comes from nowLocal, the same value the bisync's backup folder is built
            // from, so this touches the folder that run wrote its old copies into; it runs on
            // early returns, refusals and exceptions too.
            CloudVersions.TouchFolder(Path.Combine(versionsRoot, RcloneCommands.VersionStamp(nowLocal)),
                DateTime.UtcNow);
        }
    }

    private async Task<CloudSyncResult> RunCoreAsync(string localFolder, bool folderAllowed, string workdir,
        string versionsRoot, CloudProvider provider, IReadOnlyDictionary<string, string> env,
        DateTime nowLocal, CancellationToken ct, string cloudRoot,
        IEnumerable<string>? pendingConflicts, bool forceResync, string? cloudFolderName)
    {
        if (!File.Exists(_exe))
            return new CloudSyncResult(false, true, "rclone.exe is not installed", 0, 0);
        // With RequireMarker off, an allowed folder counts as marked without looking for the
        // marker file; a folder that is not allowed never counts as marked.
        var marker = folderAllowed && (!RequireMarker || CloudCopyGuards.MarkerPresent(localFolder));
        // The counts 1 and 0 are placeholders so only the folder and marker checks can refuse
        // here; the real counts are checked once the cloud has been counted.
        var preflight = CloudCopyGuards.RefusalReason(folderAllowed, marker, 1, 0);
        if (preflight != null)
            return new CloudSyncResult(false, true, preflight, 0, 0);

        // the cloud root is put in place first; network storage has none to move
        if (!CloudProviderInfo.IsNetworkStorage(provider))
        {
            var rootMove = await CloudRootMigration.EnsureAsync(_exe, env, _job, cloudRoot, ct, Runner)
                .ConfigureAwait(false);
            // A cancelled or failed root move stops the run before anything is listed or copied.
            if (rootMove.Cancelled) return new CloudSyncResult(false, false, "cancelled", 0, 0);
            if (rootMove.Error != null) return new CloudSyncResult(false, false, rootMove.Error, 0, 0);
            // a moved root: the next comparison starts afresh
            if (rootMove.Moved) forceResync = true;
        }

        var local = CloudCopyGuards.CountUploadableFiles(localFolder);
        IReadOnlyList<string> linkArgs;
        if (HoldsEveryFile)
            linkArgs = CloudLinkArgs.For(localFolder, provider, cloudFolderName ?? "FloSync Test");
        else
            linkArgs = Array.Empty<string>();
        // The local count only sets how long the cloud count may take; a failed count leaves cloud
        // null with the reason in checkError.
        var (cloud, checkError) = await CloudFileCountAsync(env, cloudRoot, cloudFolderName, ct, local).ConfigureAwait(false);
        // Only cancellation ends the run here; any other failed count is passed on to the refusal
        // check below with a null cloud count.
        if (cloud == null && checkError == "cancelled")
            return new CloudSyncResult(false, false, "cancelled", 0, 0);

        var didDownload = false;
        // an empty local folder with files on the cloud and no listings yet: the folder is copied down in one direction
        // first, so the bisync below does not take the files as deleted on this side
        if (DownloadFirstWhenEmpty && folderAllowed && marker && local == 0
            && cloud is { } cloudFiles && cloudFiles > 0 && !CloudBisyncOutput.HasListings(workdir))
        {
            // first downloads can be very large: they get the longer time limit and their own reading of the progress
            var dlTracker = new CloudBisyncStats.Tracker();
            Action<string>? onProgress = OnProgress == null ? null : line =>
            {
                var p = dlTracker.Feed(line, DateTime.UtcNow);
                if (p != null) OnProgress(p);
            };
            var download = await RunRcloneAsync(
                WithLinks(RcloneCommands.CopyDownArgs(localFolder, cloudRoot, cloudFolderName, provider, BwLimit), linkArgs),
                env, _firstRunTimeout, ct, onProgress, line => !CloudBisyncStats.IsStatsLine(line)).ConfigureAwait(false);
            if (download.Cancelled) return new CloudSyncResult(false, false, "cancelled", 0, 0);
            if (download.TimedOut) return new CloudSyncResult(false, false,
                TookTooLongText(_firstRunTimeout, true), 0, 0) { DidDownload = true };
            if (!download.Success)
                return new CloudSyncResult(false, false, "could not get the folder from " + CloudProviderInfo.DisplayName(provider) + ": " + CloudBisyncOutput.Reason(download.StdOut, download.StdErr, 300), 0, 0);
            didDownload = true;
            // Recounted so the refusal check below sees the downloaded files and does not refuse
            // as an empty local side.
            local = CloudCopyGuards.CountUploadableFiles(localFolder);
        }

        var refusal = CloudCopyGuards.RefusalReason(folderAllowed, marker, local, cloud);
        // The count failure is only added when the cloud count is missing, so the reason shows why
        // the comparison could not be judged.
        if (refusal != null && cloud == null && !string.IsNullOrEmpty(checkError))
            refusal = refusal + " (" + checkError + ")";
        if (refusal != null)
            return new CloudSyncResult(false, true, refusal, 0, 0) { DidDownload = didDownload };
        // The cloud folder is made before the bisync because bisync needs both paths to exist; on
        // a folder that already exists this is expected to succeed.
        var mk = await RunRcloneAsync(RcloneCommands.MkdirArgs(cloudRoot, cloudFolderName), env, TimeSpan.FromMinutes(5), ct)
            .ConfigureAwait(false);
        if (mk.Cancelled) return new CloudSyncResult(false, false, "cancelled", 0, 0);
        if (!mk.Success)
            return new CloudSyncResult(false, false, "could not create the cloud folder: " + CloudBisyncOutput.Reason(mk.StdOut, mk.StdErr, 300), 0, 0);
        // Created only after every refusal, so a refused run leaves no work folder behind.
        try { Directory.CreateDirectory(workdir); }
        catch (Exception ex) { return new CloudSyncResult(false, false, "could not create the work folder: " + ex.Message, 0, 0); }
        // a "Delete everywhere" of one of these files is still being done: running
        // this folder's bisync now would upload the deleted files back from this side
        if (CloudDeleteBlock.IsBlocked(workdir))
            return new CloudSyncResult(false, true, "a \"Delete everywhere\" of files in this folder is being done", 0, 0) { DidDownload = didDownload };

        var backup1 = Path.Combine(versionsRoot, RcloneCommands.VersionStamp(nowLocal));
        var shownName = cloudFolderName ?? "FloSync Test";
        // the first upload's limit: the configured time, or one worked out from the folder's size and the speed limit
        var longLimit = HoldsEveryFile
            ? FirstUploadLimit ?? CloudFirstUpload.Limit(CloudFirstUpload.UploadableBytes(localFolder), SpeedLimit)
            : _firstRunTimeout;
        // A size-based first upload limit is raised to at least the normal limit, so a small
        // folder never gets less time than an ordinary run.
        if (longLimit < _timeout) longLimit = _timeout;
        // Missing listings force a first comparison even when no resync was asked for.
        var resync = forceResync || !CloudBisyncOutput.HasListings(workdir);
        var force = false;
        var didResync = false;
        var didForce = false;

        var didUpload = false;

        // a one-way upload before a first comparison on a folder that holds every file; files only the cloud has would be
        // left out of the comparison, so the upload is refused unless FloSync recorded them as deleted. null means it went ahead
        async Task<CloudSyncResult?> UploadFirstAsync()
        {
            // The local side is recounted here because this can also run mid-loop after local
            // deletes.
            var firstRefusal = CloudFirstUpload.Refusal(CloudCopyGuards.CountUploadableFiles(localFolder), cloud);
            if (firstRefusal != null && DeletesRecorded != null)
            {
                var onlyCloud = await CloudOnlyFilesAsync(env, cloudRoot, cloudFolderName, localFolder, linkArgs, ct)
                    .ConfigureAwait(false);
                // The cloud-only check is skipped for an empty cloud list, more than 20000 paths,
                // or an empty local folder; the refusal then stands as it is.
                if (onlyCloud != null && onlyCloud.Count > 0 && onlyCloud.Count <= 20000
                    && CloudCopyGuards.CountUploadableFiles(localFolder) > 0)
                {
                    bool onlyCloudRecorded;
                    // A cancellation of this run is reported as cancelled; any other failure of
                    // the check counts as not recorded, so the upload stays refused.
                    try { onlyCloudRecorded = await DeletesRecorded(onlyCloud, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    { return new CloudSyncResult(false, false, "cancelled", 0, 0); }
                    catch { onlyCloudRecorded = false; }
                    if (onlyCloudRecorded)
                    {
                        FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(provider)
                            + " [" + shownName + "]): the " + onlyCloud.Count
                            + " file(s) only the cloud still has are recorded as deleted by FloSync; the upload goes ahead (the cloud keeps them in its version folder).");
                        firstRefusal = null;
                    }
                    else
                    {
                        firstRefusal += " (FloSync has not recorded those files as deleted)";
                    }
                }
            }
            if (firstRefusal != null)
                return new CloudSyncResult(false, true, firstRefusal, 0, 0) { DidDownload = didDownload };

            var upTracker = new CloudBisyncStats.Tracker();
            Action<string>? onUpProgress = OnProgress == null ? null : line =>
            {
                var p = upTracker.Feed(line, DateTime.UtcNow);
                if (p != null) OnProgress(p);
            };
            var up = await RunRcloneAsync(
                WithLinks(RcloneCommands.SyncUpArgs(localFolder, nowLocal, cloudRoot, cloudFolderName, provider, BwLimit), linkArgs),
                env, longLimit, ct, onUpProgress, line => !CloudBisyncStats.IsStatsLine(line)).ConfigureAwait(false);
            if (up.Cancelled) return new CloudSyncResult(false, false, "cancelled", 0, 0);
            if (up.TimedOut)
                return new CloudSyncResult(false, false,
                    CloudFirstUpload.NotSafeText(shownName) + " (" + TookTooLongText(longLimit, true) + ")", 0, 0) { DidUpload = true };
            if (!up.Success)
                return new CloudSyncResult(false, false,
                    CloudFirstUpload.NotSafeText(shownName) + " (the upload failed: " + CloudBisyncOutput.Reason(up.StdOut, up.StdErr, 300) + ")", 0, 0) { DidUpload = true };
            didUpload = true;
            FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(provider) + " [" + shownName
                + "]): copied one way up (nothing was taken from the cloud); the listings are made next.");
            // null tells the caller to go on to the bisync.
            return null;
        }

        // a first comparison on a folder that holds every file: one direction up first, then the comparison has a record
        if (resync && HoldsEveryFile && await UploadFirstAsync().ConfigureAwait(false) is { } early)
            return early;

        RcloneRunResult run;
        while (true)
        {
            // the folder's bisync: a first run (no listings) compares both sides and makes the record of the last run
            var bisyncArgs = WithLinks(
                RcloneCommands.BisyncArgs(localFolder, workdir, backup1, nowLocal, resync, cloudRoot, provider, force,
                    cloudFolderName, BwLimit),
                linkArgs);
            // Extra arguments go last, after the link arguments, on every attempt of the loop.
            if (ExtraArgs != null) bisyncArgs.AddRange(ExtraArgs);
            var tracker = new CloudBisyncStats.Tracker();
            Action<string>? onProgress = OnProgress == null ? null : line =>
            {
                var p = tracker.Feed(line, DateTime.UtcNow);
                if (p != null) OnProgress(p);
            };
            // Only a comparison run gets the long limit; a retry with force keeps the normal one.
            var limit = resync ? longLimit : _timeout;
            run = await RunRcloneAsync(bisyncArgs, env, limit, ct, onProgress,
                line => !CloudBisyncStats.IsStatsLine(line)).ConfigureAwait(false);
            if (run.Cancelled) return new CloudSyncResult(false, false, "cancelled", 0, 0);
            if (run.TimedOut) return new CloudSyncResult(false, false,
                (resync && HoldsEveryFile ? CloudFirstUpload.NotSafeText(shownName) + " (" : "")
                + TookTooLongText(limit, resync) + (resync && HoldsEveryFile ? ")" : ""), 0, 0) { DidResync = resync, DidDownload = didDownload, DidUpload = didUpload };
            // Set after the timeout check, so a timed-out first comparison is reported through
            // DidResync on the result instead.
            if (resync) didResync = true;
            if (run.Success) break;

            var problem = CloudBisyncOutput.Classify(run.StdOut, run.StdErr);
            var reason = CloudBisyncOutput.Reason(run.StdOut, run.StdErr, 300);
            // Each retry needs !force, so the loop sends at most one forced run for a delete stop;
            // a second stop falls through to the refusal message below.
            if (problem == BisyncProblem.TooManyDeletes && !resync && !force
                && CloudBisyncOutput.IsSmallDelete(CloudBisyncOutput.TooManyDeletesCount(run.StdOut, run.StdErr)))
            {
                // a few deletes over the limit: the counts on both sides are checked again, and when they still agree
                // the same comparison is retried once with the safety stepped down
                var (retryCloud, retryError) = await CloudFileCountAsync(env, cloudRoot, cloudFolderName, ct, local).ConfigureAwait(false);
                if (retryCloud == null && retryError == "cancelled") return new CloudSyncResult(false, false, "cancelled", 0, 0);
                // The marker is read from disk again even when RequireMarker is off, so a folder
                // that lost its marker since the start is refused.
                var retryMarker = folderAllowed && CloudCopyGuards.MarkerPresent(localFolder);
                var after = CloudBisyncOutput.SmallDeleteRetryRefusal(folderAllowed, retryMarker,
                    CloudCopyGuards.CountUploadableFiles(localFolder), local, cloud, retryCloud);
                if (after == null)
                {
                    force = true;
                    didForce = true;
                    continue;
                }
                return new CloudSyncResult(false, true, after, 0, 0) { DidResync = didResync };
            }
            // the delete safety stopped a run on deletes made on this computer: retried once with the safety stepped down
            // when FloSync recorded those files as deleted and the counts on both sides still agree
            if (problem == BisyncProblem.TooManyDeletes && !resync && !force && DeletesRecorded != null
                && CloudBisyncOutput.TooManyDeletesOnLocalSide(run.StdOut, run.StdErr))
            {
                // Paths are taken from the last listing against what is now missing on disk; more
                // than 20000 of them are not asked about and the stop stands.
                var gone = CloudListings.LocalDeletedPaths(workdir, localFolder);
                if (gone != null && gone.Count > 0 && gone.Count <= 20000)
                {
                    bool recorded;
                    try { recorded = await DeletesRecorded(gone, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    { return new CloudSyncResult(false, false, "cancelled", 0, 0); }
                    catch { recorded = false; }
                    var (retryCloud, retryError) = await CloudFileCountAsync(env, cloudRoot, cloudFolderName, ct, local).ConfigureAwait(false);
                    if (retryCloud == null && retryError == "cancelled") return new CloudSyncResult(false, false, "cancelled", 0, 0);
                    var retryMarker = folderAllowed && CloudCopyGuards.MarkerPresent(localFolder);
                    var after = CloudBisyncOutput.ConfirmedDeleteRetryRefusal(folderAllowed, retryMarker,
                        gone.Count, recorded,
                        CloudCopyGuards.CountUploadableFiles(localFolder), local, cloud, retryCloud,
                        CloudListings.CloudFilesAtLastRun(workdir));
                    if (after == null)
                    {
                        FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(provider)
                            + " [" + shownName + "]): " + gone.Count
                            + " file(s) deleted on this computer are recorded as deleted by FloSync; the deletes are sent to the cloud (the old copies are kept in its version folder).");
                        force = true;
                        didForce = true;
                        continue;
                    }
                    // A refused retry still ends in the too-many-deletes message below, with this
                    // reason added.
                    reason += "; " + after;
                }
            }
            if (problem == BisyncProblem.TooManyDeletes)
                return new CloudSyncResult(false, false,
                    "Sync stopped because more than half of the files would have been deleted at once. Nothing was changed. Check the folder before syncing again (" + reason + ")", 0, 0)
                    { DidResync = didResync, DidForce = didForce };
            if (problem == BisyncProblem.NeedsResync && !resync)
            {
                // a folder that holds every file, with deletes on this computer since the last comparison (or no count of
                // them): the files are copied up one way first, so the fresh comparison deletes none of them
                if (HoldsEveryFile && !didUpload
                    && CloudListings.LocalDeletesSince(workdir, localFolder) is not 0
                    && await UploadFirstAsync().ConfigureAwait(false) is { } mid)
                    return mid with { DidResync = didResync, DidForce = didForce };
                // out of date listings: bisync asks for a comparison run that refreshes the record of the last run
                resync = true;
                // The comparison run starts without force, so it keeps bisync's own safety checks.
                force = false;
            }
            else if (problem == BisyncProblem.AllFilesChanged && !resync && !force)
            {
                // every file seen as changed: the counts on both sides are checked again, and when they allow it the
                // same comparison is retried once with the safety stepped down
                var (retryCloud, retryError) = await CloudFileCountAsync(env, cloudRoot, cloudFolderName, ct, local).ConfigureAwait(false);
                if (retryCloud == null && retryError == "cancelled") return new CloudSyncResult(false, false, "cancelled", 0, 0);
                // Compares local and cloud counts from the start of the run with fresh ones; the
                // loop then retries once with force set.
                var after = CloudBisyncOutput.ForceRetryRefusal(local,
                    CloudCopyGuards.CountUploadableFiles(localFolder), cloud, retryCloud);
                if (after != null) return new CloudSyncResult(false, true, after, 0, 0) { DidResync = didResync };
                force = true;
                didForce = true;
            }
            else return new CloudSyncResult(false, false, reason, 0, 0)
                { DidResync = didResync, DidForce = didForce, DidDownload = didDownload };
        }
        // A failed size check leaves after2 null; the result then reports the local file count and
        // zero bytes.
        var after2 = await SizeAsync(env, cloudRoot, cloudFolderName, ct, local).ConfigureAwait(false);

        // conflicted files reported by this run and those left over from earlier runs are renamed aside;
        // the ones that could not be renamed are kept for the next run
        var notes = CloudBisyncOutput.ConflictPaths(run.StdOut, run.StdErr);
        // Leftover conflicts from earlier runs are added after this run's, so both lists are
        // renamed in one pass.
        if (pendingConflicts != null) notes.AddRange(pendingConflicts);
        var (renamed, pending) = CloudConflicts.RenameCopies(localFolder, notes, provider,
            () => folderAllowed && (RenameGuard?.Invoke() ?? true), nowLocal, FloSyncLog.WriteInfo);

        return new CloudSyncResult(true, false, "ok",
            after2?.size ?? local,
            after2?.bytes ?? 0)
        { RenamedConflicts = renamed, PendingConflicts = pending, DidResync = didResync,
           DidForce = didForce, DidDownload = didDownload, DidUpload = didUpload };
    }

    public bool HoldsEveryFile { get; init; }
    public CloudBandwidthLimit? SpeedLimit { get; init; }

    // the time allowed for the first upload of a folder that holds every file: null works it out from the size and speed limit
    public TimeSpan? FirstUploadLimit { get; init; }
    public bool DownloadFirstWhenEmpty { get; init; }

    // a non-null value replaces RcloneRunner.RunAsync, which otherwise runs
    // the rclone executable; every call (list, size, bisync, force retry) goes through here
    public Func<RcloneCall, CancellationToken, Task<RcloneRunResult>>? Runner { get; init; }

    private Task<RcloneRunResult> RunRcloneAsync(List<string> args,
        IReadOnlyDictionary<string, string> env, TimeSpan timeout, CancellationToken ct,
        Action<string>? onLine = null, Func<string, bool>? keep = null)
        => Runner is not null
            ? Runner(new RcloneCall(_exe, args, env, timeout, onLine, keep), ct)
            : RcloneRunner.RunAsync(_exe, args, env, timeout, _job, ct, onLine, keep);
    // asked before conflicted files are renamed; false stops the renaming
    public Func<bool>? RenameGuard { get; init; }
    
    public Action<CloudRunProgress>? OnProgress { get; init; }
    public string? BwLimit { get; init; }
    public IReadOnlyList<string>? ExtraArgs { get; init; }
    
    // asks whether FloSync recorded the given paths as deleted; when it did, a stopped delete may be retried
    // and a first upload may go ahead although the cloud still holds those files
    public Func<IReadOnlyList<string>, CancellationToken, Task<bool>>? DeletesRecorded { get; init; }

    // five minutes plus a minute for every 5000 files, at most two hours
    public static TimeSpan CountTimeout(long localFiles)
    {
        // Negative counts count as zero; e.g. 12000 files give 5 + 2 = 7 minutes, and 600000 files
        // are capped at 120 minutes.
        var extra = Math.Max(0, localFiles) / 5000;
        return TimeSpan.FromMinutes(Math.Min(120, 5 + extra));
    }

    // every file on the cloud (relative paths) that the local folder does not hold, or null when the listing failed
    private async Task<List<string>?> CloudOnlyFilesAsync(IReadOnlyDictionary<string, string> env, string cloudRoot,
        string? folderName, string localFolder, IReadOnlyList<string> linkArgs, CancellationToken ct)
    {
        var args = new List<string> { "lsf", "-R", "--files-only", RcloneCommands.DestPath(cloudRoot, folderName) };
        foreach (var excl in RcloneCommands.Excludes) { args.Add("--exclude"); args.Add(excl); }
        var result = await RunRcloneAsync(args, env,
                CountTimeout(0) + CountTimeout(CloudCopyGuards.CountUploadableFiles(localFolder)), ct)
            .ConfigureAwait(false);
        if (!result.Success) return null;
        var onlyCloud = new List<string>();
        // Carriage returns are removed so Windows line endings leave no trailing characters on the
        // paths.
        foreach (var raw in (result.StdOut ?? "").Replace("\r", "").Split('\n'))
        {
            var rel = raw.Trim();
            if (rel.Length == 0) continue;
            // rclone lists with forward slashes; they are turned into backslashes before the path
            // is checked on disk.
            try { if (File.Exists(Path.Combine(localFolder, rel.Replace('/', '\\')))) continue; }
            catch { /* a path that cannot be checked counts as missing here */ }
            onlyCloud.Add(rel);
        }
        return onlyCloud;
    }

    private static List<string> WithLinks(List<string> args, IReadOnlyList<string> linkArgs)
    {
        // Adds to the list passed in and returns that same list, so callers pass a freshly built
        // one each time.
        args.AddRange(linkArgs);
        return args;
    }

    private static string MinutesText(TimeSpan t) => ((int)Math.Round(t.TotalMinutes)) + " minutes";

    private async Task<(long? count, string? error)> CloudFileCountAsync(
        IReadOnlyDictionary<string, string> env, string cloudRoot, string? folderName, CancellationToken ct,
        long localFiles = 0)
    {
        var limit = CountTimeout(localFiles);
        var size = await RunRcloneAsync(RcloneCommands.SizeArgs(cloudRoot, folderName), env, limit, ct)
            .ConfigureAwait(false);
        if (size.Cancelled) return (null, "cancelled");
        if (size.TimedOut) return (null, "the cloud did not answer within " + MinutesText(limit));
        // a missing cloud folder is not an error here: it means nothing is up there yet, so the first full sync can run
        var notFound = size.ExitCode == 3
                       || (!size.Success && RcloneCommands.IsDirectoryNotFound(size.StdErr));
        if (notFound) return (0, null);
        if (!size.Success)
        {
            var reason = RcloneCommands.SummarizeError(size.StdErr, 300);
            FloSyncLog.WriteWarn("[FloSync] cloud size check failed (exit " + size.ExitCode + "): " + reason);
            return (null, reason);
        }
        var parsed = RcloneCommands.ParseSizeJson(size.StdOut);
        if (parsed == null) return (null, "the cloud's answer could not be read");
        // Only the file count is used here; the byte total is left out.
        return (parsed.Value.Item1, null);
    }

    private async Task<(long size, long bytes)?> SizeAsync(IReadOnlyDictionary<string, string> env, string cloudRoot,
        string? folderName, CancellationToken ct, long localFiles = 0)
    {
        var result = await RunRcloneAsync(RcloneCommands.SizeArgs(cloudRoot, folderName), env, CountTimeout(localFiles), ct)
            .ConfigureAwait(false);
        // Any failure, cancellation or timeout included, gives null.
        return result.Success ? RcloneCommands.ParseSizeJson(result.StdOut) : null;
    }
}
