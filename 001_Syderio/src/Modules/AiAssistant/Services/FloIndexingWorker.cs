/*
 * Builds a per-project list of files with cheap name-based notes and stores it through the
 * repository on a timer. Start arms a dispatcher timer that first fires after 30 s and then every
 * 24 h. Each tick calls RunOnceAsync, which honours the personal-brief opt-out, gets the visible
 * project names from the sync service and awaits IndexOneProjectAsync for each project in turn on
 * a thread-pool task. That method skips projects that are disabled or were indexed recently,
 * resolves the project folder and scans it breadth-first with ScanProjectSafely. It replaces the
 * stored rows only after a completed scan, re-reads them to verify, and records either a run or a
 * failed attempt. The _running flag and the two pass-start timestamps are shared across passes and
 * drive the overlap guard and the recency skip.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Per-employee nightly indexing worker.
    /// Runs once on sign-in (after a 30 s idle delay), then every 24 h while
    /// the app stays open. For each project the user can see, walks the
    /// resolved project root, derives cheap name-based notes per file, and
    /// writes through to flo-index.sqlite.
    ///
    /// Local index only — no LLM calls. Per-user scope: only the projects
    /// the user can see (Gate 1).
    /// </summary>
    public sealed class FloIndexingWorker : IDisposable
    {
        private readonly FloIndexRepository _repo;
        /// <summary>
        /// When null, ListUserProjects returns an empty list, so every pass ends before touching
        /// any project.
        /// </summary>
        private readonly TimesheetSync? _sync;
        private readonly FloPersonalisationService _personalisation;
        /// <summary>
        /// Used only by the legacy fallback in ResolveProjectRoot, which combines it with the
        /// project name.
        /// </summary>
        private readonly string _documentsRoot;
        private readonly string _userName;
        private DispatcherTimer? _timer;
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// True while a pass is in progress; a tick or direct call that arrives during a long pass
        /// returns at once instead of starting a second pass.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Start time of the latest pass that found projects; it is shifted into
        /// _previousPassStartUtc when the next such pass begins.
        /// </summary>
        private DateTime? _currentPassStartUtc;
        /// <summary>
        /// Start time of the pass before the current one; the recency check in IndexOneProjectAsync
        /// compares each project's last successful run with it.
        /// </summary>
        private DateTime? _previousPassStartUtc;

        // Minimum delay between actual scans of the same project (we skip
        // projects that were indexed recently).
        private static readonly TimeSpan MinTimeBetweenRuns = TimeSpan.FromHours(24);
        // Hard wall-clock cap per project — walking large network shares
        // can otherwise hold the loop for hours.
        private static readonly TimeSpan MaxScanTime = TimeSpan.FromMinutes(2);
        // Folders we never go into.
        private static readonly HashSet<string> AlwaysSkipFolders = new(StringComparer.OrdinalIgnoreCase)
        {
            "zz Claude", "99 Ai", "zz Flo", "zz Flo AI", "Flo Ai",
            "08 Sensitive Personnel Files", ".git", ".vs", ".vscode",
            "node_modules", "bin", "obj", "__pycache__", ".idea",
        };

        /// <summary>
        /// Only stores dependencies; no timer or scan exists until Start is called.
        /// </summary>
        public FloIndexingWorker(FloIndexRepository repo, TimesheetSync? sync,
            FloPersonalisationService personalisation, string documentsRoot, string userName)
        {
            _repo = repo;
            _sync = sync;
            _personalisation = personalisation;
            _documentsRoot = documentsRoot;
            _userName = userName;
        }

        /// <summary>
        /// Arm the worker. The first pass runs 30 s after Start (so login
        /// flow is responsive); subsequent passes run every 24 h on a
        /// UI-thread dispatcher timer.
        /// </summary>
        public void Start()
        {
            // A second Start is ignored while the timer exists; after Dispose clears it, Start
            // creates a fresh timer and cancellation source.
            if (_timer != null) return;
            _cts = new System.Threading.CancellationTokenSource();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _timer.Tick += async (_, _) =>
            {
                // The first tick switches the interval to 24 h before the pass runs, so later
                // ticks keep that spacing however long the pass takes.
                if (_timer != null) _timer.Interval = TimeSpan.FromHours(24);
                // _cts is assigned in Start before this handler can fire, and Dispose cancels that
                // same source, which stops the pass between projects and inside scans.
                await RunOnceAsync(_cts!.Token);
            };
            _timer.Start();
            Logger.Info("[FloIndex] worker scheduled — first run in 30 s, then every 24 h.");
        }

        public void Dispose()
        {
            // Cancelling first lets any pass in flight stop at its next check; stopping the timer
            // prevents further ticks.
            _cts?.Cancel();
            _timer?.Stop();
            _timer = null;
        }

        public async System.Threading.Tasks.Task RunOnceAsync(System.Threading.CancellationToken ct)
        {
            // Because _running is reset in the finally block, even a failed pass never blocks the
            // next one.
            if (_running) { Logger.Info("[FloIndex] run already in flight — skipping overlap."); return; }
            _running = true;
            try
            {
                // Skip if user opted out via flo-personal.md.
                var brief = _personalisation.LoadPersonalBrief();
                // The opt-out is a case-insensitive substring anywhere in the brief text; a null
                // brief counts as not opted out.
                if (brief != null && brief.IndexOf("disable-flo-indexing", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.Info("[FloIndex] user opted out via flo-personal.md — skipping.");
                    return;
                }

                // A missing legacy root is only logged, because the folder template resolver can
                // still find project folders; only the fallback needs this path.
                if (string.IsNullOrWhiteSpace(_documentsRoot) || !Directory.Exists(_documentsRoot))
                {
                    Logger.Info($"[FloIndex] legacy documents root missing ({_documentsRoot}); relying on multi-root resolver.");
                }

                var projectFolders = ListUserProjects().ToList();
                // Returning here, before the timestamps shift, means a pass that finds no projects
                // leaves the recency window unchanged.
                if (projectFolders.Count == 0)
                {
                    Logger.Info("[FloIndex] no projects to index for this user.");
                    return;
                }

                // Example: passes started at 02:00 yesterday and 02:00 today, so previous becomes
                // yesterday 02:00 and current becomes today 02:00.
                _previousPassStartUtc = _currentPassStartUtc;
                _currentPassStartUtc = DateTime.UtcNow;
                Logger.Info($"[FloIndex] starting pass for {projectFolders.Count} project(s).");
                foreach (var p in projectFolders)
                {
                    // Cancellation is checked between projects; IndexOneProjectAsync also gets the
                    // token for checks inside the scan.
                    if (ct.IsCancellationRequested) break;
                    await IndexOneProjectAsync(p, ct);
                }
                Logger.Info("[FloIndex] pass complete.");
            }
            catch (Exception ex)
            {
                // A cancelled project task surfaces here as an OperationCanceledException and is
                // logged like any other pass failure.
                Logger.Warn($"[FloIndex] pass failed: {ex.Message}");
            }
            finally
            {
                _running = false;
            }
        }

        /// <summary>
        /// The three failure routes (no sync, catalogue unavailable, exception) all return an empty
        /// list, which makes RunOnceAsync end the pass without indexing.
        /// </summary>
        private List<string> ListUserProjects()
        {
            // Use TimesheetSync's project cache — it only returns rows
            // the user can see and project_visibility has already been
            // applied (Gate 1). Returns nothing when the sync isn't
            // bootstrapped.
            if (_sync == null) return new List<string>();
            try
            {
                if (!_sync.TryGetSharedProjectNames(out List<string> names, out string? error))
                {
                    Logger.Warn($"[FloIndex] project catalogue is unavailable; skipping this pass instead of treating it as empty: {error}");
                    return new List<string>();
                }
                return names;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[FloIndex] list projects failed: {ex.Message}");
                return new List<string>();
            }
        }

        private System.Threading.Tasks.Task IndexOneProjectAsync(string projectName, System.Threading.CancellationToken ct)
        {
            // Work runs on the thread pool so the blocking database and file system calls stay off
            // the dispatcher thread that raised the tick.
            return System.Threading.Tasks.Task.Run(() =>
            {
                // Skip the whole project if indexing has been switched off for it.
                var stateResult = _repo.GetDetailedState(projectName);
                // A state read failure skips the project rather than treating it as never indexed.
                if (!stateResult.Success)
                {
                    Logger.Warn($"[FloIndex] {projectName} - index state could not be read; skipping instead of assuming a first run: {stateResult.ReadError}");
                    return;
                }
                if (!stateResult.IndexingEnabled)
                {
                    Logger.Info($"[FloIndex] {projectName} — indexing disabled, skipping.");
                    return;
                }

                // Only the last successful run is compared with the current time; a run finished
                // during this worker's previous pass is due again, as passes are 24 h apart. A
                // recent failed attempt does not delay the next try.
                if (stateResult.LastSuccessfulRun != null &&
                    (_previousPassStartUtc == null || stateResult.LastSuccessfulRun.Value < _previousPassStartUtc.Value) &&
                    (DateTime.UtcNow - stateResult.LastSuccessfulRun.Value) < MinTimeBetweenRuns)
                {
                    // Skip — indexed recently enough.
                    return;
                }

                // Resolve through the multi-root ladder. ProjectNameLookup
                // gives us the guid; the template service expands it to the
                // real project path.
                var root = ResolveProjectRoot(projectName);
                // No folder found: nothing is recorded for the project, neither a run nor a failed
                // attempt.
                if (root == null) return;

                var sw = Stopwatch.StartNew();
                string? runError = null;
                int processed = 0;
                int changed = 0;
                try
                {
                    // The stored listing is read before scanning; if that read fails, the
                    // exception is caught below and recorded as a failed attempt.
                    var previousResult = _repo.ReadFilesWithStatus(projectName);
                    if (!previousResult.Success)
                        throw new InvalidOperationException("The previous complete file index could not be read: " + previousResult.Error);
                    // Keys compare case-insensitively, the same way the scan's full paths are
                    // matched; two stored rows differing only in case make ToDictionary throw,
                    // which is recorded as a failed attempt.
                    var previous = previousResult.Items
                        .ToDictionary(f => f.FullPath, StringComparer.OrdinalIgnoreCase);
                    var scan = ScanProjectSafely(root, projectName, ct, MaxScanTime);
                    var files = scan.Files;
                    processed = files.Count;
                    // An incomplete scan never reaches ReplaceFiles, so the stored listing from
                    // the last completed scan stays as it was.
                    if (!scan.Completed)
                    {
                        // The stopwatch is stopped here because this path returns before the
                        // common stop and recording code below.
                        sw.Stop();
                        var error = string.IsNullOrWhiteSpace(scan.Error)
                            ? "The project scan was incomplete; the previous complete index was kept."
                            : scan.Error + " The previous complete index was kept.";
                        _repo.RecordFailedAttempt(projectName, sw.ElapsedMilliseconds, error);
                        Logger.Warn($"[FloIndex] {projectName} - {error}");
                        return;
                    }
                    // Example: stored rows a, b, c; scan finds a unchanged, b with a new write
                    // time, and d new; changed is 2, and the vanished c is not counted.
                    foreach (var file in files)
                    {
                        if (!previous.TryGetValue(file.FullPath, out var old)
                            || old.ModifiedAt != file.ModifiedAt
                            || old.SizeBytes != file.SizeBytes)
                            changed++;
                    }
                    // Verification compares both the count ReplaceFiles reports and the count read
                    // back against the scan; either mismatch or a failed read throws and the run
                    // becomes a failed attempt.
                    var stored = _repo.ReplaceFiles(projectName, files);
                    var verified = _repo.ReadFilesWithStatus(projectName);
                    if (!verified.Success || stored != files.Count || verified.Items.Count != files.Count)
                        throw new InvalidOperationException("The rebuilt file index could not be verified: " + (verified.Error ?? "stored row count did not match the scan"));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    runError = ex.Message;
                    Logger.Warn($"[FloIndex] {projectName}: {ex.Message}");
                }

                sw.Stop();

                // Any message captured above turns the outcome into a failed attempt; otherwise a
                // run with the scan's counts is recorded.
                if (!string.IsNullOrWhiteSpace(runError))
                {
                    _repo.RecordFailedAttempt(projectName, sw.ElapsedMilliseconds, runError);
                }
                else
                {
                    // FileCount + ChangedCount both written from the same pass.
                    _repo.RecordRun(projectName, processed, changed, sw.ElapsedMilliseconds, runError);
                    // Projects that contain no indexable files still get a recorded run but no log
                    // line.
                    if (processed > 0)
                        Logger.Info($"[FloIndex] {projectName} — indexed {processed} files ({changed} changed) in {sw.ElapsedMilliseconds} ms.");
                }
            }, ct);
        }

        /// <summary>
        /// Resolve the on-disk project folder via the folder template service —
        /// gives us SMB-mount-first ordering and includes configured
        /// extraRoots without us hardcoding paths.
        /// Falls back to the legacy single-root pickup if the resolver isn't
        /// wired in or finds nothing.
        /// </summary>
        private string? ResolveProjectRoot(string projectName)
        {
            try
            {
                // Either the app instance, the name lookup or the template service can be missing;
                // a missing service skips straight to the legacy fallback.
                var app = System.Windows.Application.Current as App;
                var lookup = app?.ProjectNameLookup;
                var svc = app?.FolderTemplates;
                if (svc != null)
                {
                    // Guid.Empty is used when the lookup is missing or does not know the name; in
                    // that case no override is loaded.
                    Guid projectId = lookup?.TryGetIdByName(projectName) ?? Guid.Empty;
                    // Pull project_overrides first so a per-project moveRoot
                    // pin in Supabase wins over the broader template fallback
                    // ladder. Synchronous block is fine — we're inside
                    // Task.Run in the worker pass, not the UI thread.
                    if (projectId != Guid.Empty)
                    {
                        // Blocking on the async call is acceptable here because the caller runs on
                        // a thread-pool task; a failed override load is logged and resolution
                        // continues.
                        try { svc.LoadProjectOverrideAsync(projectId).GetAwaiter().GetResult(); }
                        catch (Exception exO) { Logger.Warn($"[FloIndex] LoadProjectOverrideAsync('{projectName}'): {exO.Message}"); }
                    }
                    var resolved = svc.ResolveProjectRoot(projectName, projectId);
                    // A blank result from the resolver falls through to the legacy path instead of
                    // being returned.
                    if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[FloIndex] multi-root resolve failed for '{projectName}': {ex.Message}");
            }
            // Defensive legacy fallback.
            if (!string.IsNullOrWhiteSpace(_documentsRoot))
            {
                // The legacy candidate is returned only if the folder exists; otherwise the
                // project is skipped with null.
                var legacy = Path.Combine(_documentsRoot, projectName);
                if (Directory.Exists(legacy)) return legacy;
            }
            return null;
        }

        /// <summary>
        /// Completed false means Files holds only what was gathered before stopping and must not
        /// replace the stored listing; Error explains why.
        /// </summary>
        internal sealed record ProjectScan(List<FloIndexedFile> Files, bool Completed, string? Error = null);

        private ProjectScan ScanProject(string projectRoot, string projectName,
            System.Threading.CancellationToken ct, TimeSpan budget)
        {
            var rows = new List<FloIndexedFile>();
            var sw = Stopwatch.StartNew();
            var queue = new Queue<DirectoryInfo>();
            queue.Enqueue(new DirectoryInfo(projectRoot));

            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                if (sw.Elapsed > budget)
                {
                    Logger.Warn($"[FloIndex] {projectName} — scan budget exceeded ({budget.TotalSeconds:F0}s), stopping early.");
                    return new ProjectScan(rows, false);
                }

                var dir = queue.Dequeue();
                FileInfo[] files;
                DirectoryInfo[] subs;
                try
                {
                    files = dir.GetFiles();
                }
                catch (Exception openEx)
                {
                    return new ProjectScan(rows, false, "A project folder could not be fully read: " + openEx.Message);
                }
                foreach (var f in files)
                {
                    if (FloToolRegistry.IsRedirectingPath(f.FullName))
                        return new ProjectScan(rows, false, "A linked file was found at '" + f.FullName + "', so the scan was rejected.");
                    if ((f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    var rel = Path.GetRelativePath(projectRoot, f.FullName).Replace('\\', '/');
                    rows.Add(new FloIndexedFile
                    {
                        ProjectName  = projectName,
                        FullPath     = f.FullName,
                        RelativePath = rel,
                        SizeBytes    = f.Length,
                        ModifiedAt   = f.LastWriteTimeUtc,
                        Extension    = (f.Extension ?? "").TrimStart('.').ToLowerInvariant(),
                        OneLineNote  = DeriveNameNote(f.Name),
                    });
                }

                try
                {
                    subs = dir.GetDirectories();
                }
                catch (Exception subEx)
                {
                    return new ProjectScan(rows, false, "Project subfolders could not be fully read: " + subEx.Message);
                }
                foreach (var sub in subs)
                {
                    if (FloToolRegistry.IsRedirectingPath(sub.FullName))
                        return new ProjectScan(rows, false, "A linked folder was found at '" + sub.FullName + "', so the scan was rejected.");
                    if (AlwaysSkipFolders.Contains(sub.Name)) continue;
                    if (sub.Name.StartsWith("zz ", StringComparison.OrdinalIgnoreCase)) continue;
                    if ((sub.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    queue.Enqueue(sub);
                }
            }

            return new ProjectScan(rows, true);
        }

        /// <summary>
        /// The optional enumerators default to GetFiles and GetDirectories; passing others changes
        /// how folders are listed while keeping the boundary and link checks in place.
        /// </summary>
        internal static ProjectScan ScanProjectSafely(string projectRoot, string projectName,
            System.Threading.CancellationToken ct, TimeSpan budget,
            Func<DirectoryInfo, FileInfo[]>? enumerateFiles = null,
            Func<DirectoryInfo, DirectoryInfo[]>? enumerateDirectories = null)
        {
            var rows = new List<FloIndexedFile>();
            var sw = Stopwatch.StartNew();
            string root;
            string rootBoundary;
            try
            {
                // Normalising and trimming gives a boundary with one trailing separator. Example:
                // root C:\P\Alpha\ becomes C:\P\Alpha with boundary C:\P\Alpha\, so
                // C:\P\AlphaBeta\x fails the prefix test.
                root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
                rootBoundary = root + Path.DirectorySeparatorChar;
            }
            catch (Exception ex) when (IsScanAccessFailure(ex))
            {
                return Incomplete("The project root could not be resolved safely: " + ex.Message);
            }

            var queue = new Queue<DirectoryInfo>();
            queue.Enqueue(new DirectoryInfo(root));
            // Each dequeued folder, the root included, is read once for files and once for
            // subfolders, giving a breadth-first walk.
            enumerateFiles ??= directory => directory.GetFiles();
            enumerateDirectories ??= directory => directory.GetDirectories();

            // The local function captures rows, so every early return hands back the partial list
            // together with Completed false and an error message.
            ProjectScan Incomplete(string error) => new ProjectScan(rows, false, error);

            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                // The budget is checked once per folder, so a single very large folder can run
                // past it before the next check.
                if (sw.Elapsed > budget)
                {
                    Logger.Warn($"[FloIndex] {projectName} - scan budget exceeded ({budget.TotalSeconds:F0}s), stopping early.");
                    return Incomplete($"Scan exceeded its {budget.TotalMinutes:F0}-minute safety limit;");
                }

                var dir = queue.Dequeue();
                // Each folder is checked again when dequeued, after its files and subfolders were
                // listed, so a change to it since it was queued is still caught.
                if (!TryReadSafeScanEntry(dir, root, rootBoundary, out _, out var dirError))
                    return Incomplete(dirError!);

                FileInfo[] files;
                // The filter only catches the access-related exception types; any other exception
                // leaves the scan and is recorded by IndexOneProjectAsync as a failed attempt.
                try { files = enumerateFiles(dir); }
                catch (Exception ex) when (IsScanAccessFailure(ex))
                {
                    return Incomplete("The folder '" + RelativeScanLabel(root, dir.FullName) + "' could not be fully read: " + ex.Message);
                }
                foreach (var f in files)
                {
                    // The boundary and link check runs before the hidden and system test, so a
                    // linked file rejects the whole scan even when it is hidden.
                    if (!TryReadSafeScanEntry(f, root, rootBoundary, out var attributes, out var entryError))
                        return Incomplete(entryError!);
                    if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    try
                    {
                        // The normalised full path is stored so that the next pass matches it
                        // against the same key in the stored listing.
                        var fullPath = Path.GetFullPath(f.FullName);
                        var rel = Path.GetRelativePath(root, fullPath).Replace('\\', '/');
                        rows.Add(new FloIndexedFile
                        {
                            ProjectName  = projectName,
                            FullPath     = fullPath,
                            RelativePath = rel,
                            SizeBytes    = f.Length,
                            ModifiedAt   = f.LastWriteTimeUtc,
                            Extension    = (f.Extension ?? "").TrimStart('.').ToLowerInvariant(),
                            OneLineNote  = DeriveNameNote(f.Name),
                        });
                    }
                    catch (Exception ex) when (IsScanAccessFailure(ex))
                    {
                        return Incomplete("The file '" + RelativeScanLabel(root, f.FullName) + "' could not be fully inspected: " + ex.Message);
                    }
                }

                DirectoryInfo[] subs;
                try { subs = enumerateDirectories(dir); }
                catch (Exception ex) when (IsScanAccessFailure(ex))
                {
                    return Incomplete("The subfolders under '" + RelativeScanLabel(root, dir.FullName) + "' could not be fully read: " + ex.Message);
                }
                foreach (var sub in subs)
                {
                    // Subfolders are verified before the skip lists apply, so a linked folder
                    // named, for example, node_modules still rejects the scan.
                    if (!TryReadSafeScanEntry(sub, root, rootBoundary, out var attributes, out var subError))
                        return Incomplete(subError!);
                    if (AlwaysSkipFolders.Contains(sub.Name)) continue;
                    // Any folder whose name starts with "zz " is skipped, not only those listed in
                    // AlwaysSkipFolders.
                    if (sub.Name.StartsWith("zz ", StringComparison.OrdinalIgnoreCase)) continue;
                    if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    queue.Enqueue(sub);
                }
            }

            return new ProjectScan(rows, true);
        }

        private static bool TryReadSafeScanEntry(FileSystemInfo entry, string root, string rootBoundary,
            out FileAttributes attributes, out string? error)
        {
            attributes = FileAttributes.None;
            // A default message is set so error is assigned on every exit path; each false return
            // sets a more specific one.
            error = "The project entry could not be verified safely.";
            try
            {
                var fullPath = Path.GetFullPath(entry.FullName);
                // The entry must be the root itself or lie under root plus separator. Example:
                // with root C:\P\Alpha, C:\P\Alpha\docs passes and C:\P\Other is rejected.
                if (!string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase) &&
                    !fullPath.StartsWith(rootBoundary, StringComparison.OrdinalIgnoreCase))
                {
                    error = "The entry '" + entry.Name + "' resolved outside the project folder, so the scan was rejected.";
                    return false;
                }
                // Refresh re-reads the entry from disk, so the attributes and link target checked
                // below are current rather than the values cached when the folder was listed.
                entry.Refresh();
                attributes = entry.Attributes;
                // The attributes and the link target together decide whether FloToolRegistry
                // treats the entry as redirecting; if it does, the whole scan is rejected rather
                // than only the entry skipped.
                if (FloToolRegistry.IsRedirectingReparsePoint(attributes, entry.LinkTarget))
                {
                    error = "The linked entry '" + RelativeScanLabel(root, fullPath) + "' could redirect outside the project, so the scan was rejected.";
                    return false;
                }
                return true;
            }
            catch (Exception ex) when (IsScanAccessFailure(ex))
            {
                error = "The entry '" + RelativeScanLabel(root, entry.FullName) + "' could not be safely inspected: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the short path used in error messages. The root itself is shown as "project
        /// root", and any failure falls back to "project entry", so building a message never
        /// throws.
        /// </summary>
        private static string RelativeScanLabel(string root, string path)
        {
            try
            {
                var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
                return relative == "." ? "project root" : relative.Replace('\\', '/');
            }
            catch { return "project entry"; }
        }

        /// <summary>
        /// Lists the exception kinds the scan treats as unreadable or unresolvable entries; only
        /// these become incomplete-scan messages.
        /// </summary>
        private static bool IsScanAccessFailure(Exception ex) =>
            ex is ArgumentException or NotSupportedException or System.Security.SecurityException
                or IOException or UnauthorizedAccessException;

        private static string? DeriveNameNote(string fileName)
        {
            // Cheap, deterministic — no model call. The retriever gets a tiny
            // hint per file ("MOM ...", "Approval ...", "Drawing ...") so the
            // model can disambiguate similar names without listing folders.
            var lower = fileName.ToLowerInvariant();
            if (lower.Contains("minute") || lower.Contains("mom")) return "Meeting minutes (by name)";
            if (lower.Contains("agenda"))                            return "Meeting agenda (by name)";
            if (lower.Contains("ncr"))                               return "Non-conformance report (by name)";
            // The "si-" test applies only at the start of the name; "instruction" can appear
            // anywhere in it.
            if (lower.Contains("instruction") || lower.StartsWith("si-")) return "Site instruction (by name)";
            if (lower.Contains("approval"))                          return "Approval / inspection (by name)";
            if (lower.Contains("diary") || lower.Contains("dagboek")) return "Diary entry (by name)";
            if (lower.Contains("invoice") || lower.Contains("certificate")) return "Invoice / certificate (by name)";
            if (lower.Contains("drawing") || lower.Contains("dwg") || lower.EndsWith(".dwg")) return "Drawing (by name)";
            if (lower.Contains("calc") || lower.Contains("calculation")) return "Calculation (by name)";
            if (lower.Contains("specification") || lower.Contains("spec")) return "Specification (by name)";
            if (lower.Contains("report"))                            return "Report (by name)";
            if (lower.Contains("survey"))                            return "Survey data (by name)";
            // Photo keywords count only with an image extension. Example: "photo log.xlsx" matches
            // no earlier test and has extension xlsx, so it gets no note.
            if (lower.Contains("photo") || lower.Contains("img") || lower.Contains("foto"))
            {
                var ext = Path.GetExtension(lower).TrimStart('.');
                if (ext == "jpg" || ext == "jpeg" || ext == "png" || ext == "tif" || ext == "tiff")
                    return "Photo (by name)";
            }
            // Files that match no keyword are stored with a null note.
            return null;
        }
    }
}
