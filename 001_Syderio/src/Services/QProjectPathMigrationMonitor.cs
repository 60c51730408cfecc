/*
 * Moves each active project's local filing root, and the disk side of its saved Outlook folder
 * link, onto the matching folder on the configured Q: root. A project moves only after that folder
 * has been seen ready across runs at least the stability delay apart. Start arms a timer whose
 * ticks go through RunTimerTickAsync into RunOnceAsync. That method checks sign-in and drive
 * health, resolves cloud IDs, gets plans from QProjectPathMigrationLogic, filters them through
 * readiness, stability, Outlook and destination checks, then backs up, writes, verifies and rolls
 * back on failure. First-seen times persist in a database setting, and every run writes a JSON
 * report.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;
using Syderio.Modules.Invoice.Services;

namespace Syderio.Services;

/// <summary>
/// One-way, non-destructive cleanup for supported Flo installations that stored
/// project filing under an unavailable derived path. For each active project,
/// Q:\&lt;project&gt; wins only when it is exact, ready and unchanged for the
/// configured stability interval. The rest of Q:\Projects is never searched or
/// adopted, because another similarly named project may legitimately live there.
///
/// Existing Outlook folders are never copied, renamed, moved, archived or deleted.
/// A lost Outlook link is recovered only from an existing absolute filing folder.
/// </summary>
public sealed class QProjectPathMigrationMonitor : IDisposable
{
    /// <summary>
    /// Database setting holding ObservationState as JSON; changing the key discards every recorded
    /// first-seen time, so every stability wait starts over.
    /// </summary>
    private const string StateKey = "QPathMigration.State.v1";
    /// <summary>
    /// Shared by the state setting, backups and reports: indented camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Depth limit for the breadth-first scan under Q:\Projects: the Projects folder is queued at
    /// depth 0, and folders queued at depth 4 are recorded but not expanded, so discovery reaches
    /// four levels below Projects.
    /// </summary>
    private const int MaxProjectDepth = 4;
    /// <summary>
    /// Keys are "projectId|UPPER-CASED target root", and values are the UTC time that pairing was
    /// first seen ready.
    /// </summary>
    private sealed class ObservationState { public Dictionary<string, DateTime> FirstSeenUtc { get; set; } = []; }

    private readonly SyderioDatabase _db;
    private readonly TimesheetSync _sync;
    private readonly Func<FolderTemplateService?> _templates;
    private readonly Func<ProjectNameLookup?> _lookup;
    /// <summary>
    /// Optional loader, awaited when templates, lookup or some project IDs are unavailable, after
    /// which the getters are read again.
    /// </summary>
    private readonly Func<Task>? _ensureDependencies;
    private readonly Func<bool> _signedIn;
    private readonly Action _resolverRefresh;
    private readonly System.Windows.Forms.NotifyIcon? _tray;
    private readonly string _qRoot;
    private readonly Func<bool> _healthProbe;
    private readonly Func<DateTime> _utcNow;
    private readonly TimeSpan _stabilityDelay;
    /// <summary>
    /// Signalled while no tick is running; RunTimerTickAsync resets it for the length of a tick and
    /// Dispose waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _idle = new(true);
    private System.Threading.Timer? _timer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so a tick that fires while another is still running returns
    /// at once.
    /// </summary>
    private int _running;
    private bool _disposed;

    public QProjectPathMigrationMonitor(
        SyderioDatabase db,
        TimesheetSync sync,
        Func<FolderTemplateService?> templates,
        Func<ProjectNameLookup?> lookup,
        Func<bool> signedIn,
        Action resolverRefresh,
        Func<Task>? ensureDependencies = null,
        System.Windows.Forms.NotifyIcon? tray = null,
        string qRoot = @"Q:\",
        Func<bool>? healthProbe = null,
        Func<DateTime>? utcNow = null,
        TimeSpan? stabilityDelay = null)
    {
        _db = db;
        _sync = sync;
        _templates = templates;
        _lookup = lookup;
        _ensureDependencies = ensureDependencies;
        _signedIn = signedIn;
        _resolverRefresh = resolverRefresh;
        _tray = tray;
        // Normalised once so the prefix and equality checks in LooksReady and the directory scans
        // compare full paths.
        _qRoot = Path.GetFullPath(qRoot);
        _healthProbe = healthProbe ?? IsConfiguredQHealthy;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Ten minutes by default; with the 15-minute timer period, a candidate first seen ready on
        // one tick normally passes on the next.
        _stabilityDelay = stabilityDelay ?? TimeSpan.FromMinutes(10);
    }

    public void Start()
    {
        // Calling Start again, or after Dispose, does nothing.
        if (_disposed || _timer is not null) return;
        // First tick after two minutes, then every fifteen; the returned task is discarded, and
        // overlap and errors are handled inside RunTimerTickAsync and RunOnceAsync.
        _timer = new System.Threading.Timer(_ => { _ = RunTimerTickAsync(); }, null,
            TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(15));
    }

    /// <summary>
    /// With dryRun, stability waits are not enforced, state is not saved, and no path, mapping or
    /// backup is written; the plans that pass are reported as would-migrate.
    /// </summary>
    internal async Task<QMigrationReport> RunOnceAsync(bool dryRun = false)
    {
        var report = new QMigrationReport
        {
            User = _sync.UserName,
            Machine = Environment.MachineName,
            RunUtc = _utcNow(),
            SignedIn = _signedIn()
        };
        OutlookArchiver? outlook = null;
        try
        {
            report.QHealthy = _healthProbe();
            // Without sign-in or a healthy Q:, only the report is written, and WriteReports then
            // skips the shared copy because QHealthy is false.
            if (!report.SignedIn || !report.QHealthy) { WriteReports(report); return report; }

            var templates = _templates();
            var lookup = _lookup();
            // The loader runs here only when a dependency is missing and a loader exists; if
            // either dependency is still null afterwards, the run ends and a later tick retries.
            if ((templates is null || lookup is null) && _ensureDependencies is not null)
            {
                await _ensureDependencies().ConfigureAwait(true);
                templates = _templates();
                lookup = _lookup();
            }
            if (templates is null || lookup is null)
            {
                Logger.Info("[QPathMigration] filing/project lookup not ready; retrying later.");
                WriteReports(report);
                return report;
            }

            var activeProjects = _sync.GetAllActiveProjects();
            var projects = new List<QMigrationProject>();
            var missingProjectIds = new List<string>();
            foreach (var project in activeProjects)
            {
                // A name with no ID, or with Guid.Empty, cannot key paths or Outlook sources, so
                // it is set aside for reporting.
                var id = lookup.TryGetIdByName(project.Name);
                if (id.HasValue && id.Value != Guid.Empty) projects.Add(new QMigrationProject(id.Value, project.Name));
                else missingProjectIds.Add(project.Name);
            }
            // One reload attempt for missing IDs; both lists are rebuilt from scratch so no
            // project is added twice, and `_lookup() ?? lookup` keeps the earlier lookup if the
            // reload yields none.
            if (missingProjectIds.Count > 0 && _ensureDependencies is not null)
            {
                await _ensureDependencies().ConfigureAwait(true);
                lookup = _lookup() ?? lookup;
                projects.Clear();
                missingProjectIds.Clear();
                foreach (var project in activeProjects)
                {
                    var id = lookup.TryGetIdByName(project.Name);
                    if (id.HasValue && id.Value != Guid.Empty) projects.Add(new QMigrationProject(id.Value, project.Name));
                    else missingProjectIds.Add(project.Name);
                }
            }
            // Unresolved names are reported with Guid.Empty and no paths; nothing is changed for
            // them.
            report.Projects.AddRange(missingProjectIds.Select(name => new QMigrationPlan(Guid.Empty, name, null, null,
                "cloud-id-missing", "Cloud project ID is unavailable. Left unchanged.")));

            // Kept unchanged for the backup and as the exact map restored on rollback.
            var currentPaths = templates.GetMyProjectPathsSnapshot();
            var qDirectories = EnumerateQProjectDirectories().ToList();
            var plans = QProjectPathMigrationLogic.BuildPlans(projects, qDirectories,
                currentPaths, EnumerateQProjectEmptyFiles(qDirectories, projects.Select(p => p.Name)));
            // Only "candidate" plans go on to the readiness checks; every other status the planner
            // produced is reported as it is.
            report.Projects.AddRange(plans.Where(p => p.Status != "candidate"));
            foreach (var plan in plans.Where(p => p.Status == "file-not-folder"))
                Logger.Warn($"[QPathMigration] {plan.ProjectName}: {plan.Message}");

            var state = LoadState();
            var ready = new List<QMigrationPlan>();
            foreach (var candidate in plans.Where(p => p.Status == "candidate"))
            {
                // The first-seen time is recorded only once the folder looks ready, so the
                // stability clock starts from readiness, not from discovery.
                if (candidate.TargetRoot is null || !LooksReady(candidate.TargetRoot))
                {
                    report.Projects.Add(candidate with
                    {
                        Status = "q-incomplete",
                        Message = "The exact Q: folder exists but is not ready. Left unchanged."
                    });
                    continue;
                }
                // Because the target root is part of the key, a project whose candidate folder
                // changes starts a new wait instead of inheriting the old time.
                var key = $"{candidate.ProjectId}|{candidate.TargetRoot.ToUpperInvariant()}";
                if (!state.FirstSeenUtc.TryGetValue(key, out var firstSeen))
                {
                    state.FirstSeenUtc[key] = report.RunUtc;
                    firstSeen = report.RunUtc;
                }
                // Example: first seen at 09:00 with a 10-minute delay; a run at 09:05 gives 5
                // minutes and waits, and a run at 09:15 gives 15 minutes and proceeds.
                if (!dryRun && report.RunUtc - firstSeen < _stabilityDelay)
                {
                    report.Projects.Add(candidate with
                    {
                        Status = "waiting-stability",
                        Message = "Exact Q: folder found. Waiting for a second stable check."
                    });
                    continue;
                }
                ready.Add(candidate);
            }
            // Saved even when nothing became ready, so first-seen times recorded in this run
            // survive to the next one.
            if (!dryRun) SaveState(state);

            // Maps project ID to saved Outlook folder path, and is compared again after the write
            // and after a rollback.
            var sourcesBefore = _db.GetLocalEmailSources();
            report.OutlookSourcesBefore = sourcesBefore.Count;
            // Outlook is contacted only when some ready project has a source and Outlook is
            // already running; it is never launched, and a failed connection leaves outlook null
            // so the live folder checks are skipped.
            if (ready.Any(plan => sourcesBefore.ContainsKey(plan.ProjectId)) && OutlookArchiver.IsOutlookRunning())
            {
                try { outlook = new OutlookArchiver(_db); outlook.Connect(3, launchIfNotRunning: false); report.OutlookAvailable = true; }
                catch (Exception ex) { outlook?.Dispose(); outlook = null; Logger.Info("[QPathMigration] Outlook validation deferred: " + ex.Message); }
            }

            // Keyed case-insensitively by Outlook path; two mappings differing only in case would
            // make ToDictionary throw, ending the run in the outer catch with an error entry.
            var mappingByOutlook = _db.GetAllFolderMappings().ToDictionary(
                m => m.OutlookPath, StringComparer.OrdinalIgnoreCase);
            // Outlook paths claimed by more than one project; those projects are held back because
            // moving one link would affect another project's mail.
            var ambiguousOutlook = sourcesBefore.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each entry holds the plan, its Outlook path (null when the project has none), the
            // new email disk path, and whether the mapping should be marked resolved.
            var prepared = new List<(QMigrationPlan Plan, string? OutlookPath, string? DiskPath, bool Resolve)>();
            foreach (var plan in ready)
            {
                // Absolute purpose bindings cannot be rebased without knowing the old root, so
                // such projects are held back.
                if (string.IsNullOrWhiteSpace(plan.CurrentRoot) && templates.HasAbsolutePurposeBinding(plan.ProjectId))
                {
                    report.Projects.Add(plan with { Status = "old-root-unknown", Message = "Absolute filing folders exist but the old project root is unknown. Left unchanged for review." });
                    continue;
                }
                // A project with no Outlook source moves only its project root.
                if (!sourcesBefore.TryGetValue(plan.ProjectId, out var outlookPath) || outlookPath is null)
                {
                    prepared.Add((plan, null, null, false));
                    continue;
                }
                if (ambiguousOutlook.Contains(outlookPath))
                {
                    report.Projects.Add(plan with { Status = "duplicate-outlook-source", Message = "More than one project uses this Outlook folder. Left unchanged for review." });
                    continue;
                }
                // Existence is checked live only when Outlook connected; otherwise the saved path
                // is trusted as it stands.
                if (outlook is not null && !outlook.FolderExists(outlookPath))
                {
                    report.Projects.Add(plan with { Status = "outlook-not-found", Message = "The saved Outlook folder was not found. Left unchanged for review." });
                    continue;
                }
                mappingByOutlook.TryGetValue(outlookPath, out var originalMapping);
                // The template's email folder for the new root is tried first; if it fails the
                // safety check, the old mapping's disk path is rebased from the current root to
                // the target root and checked again.
                var destination = templates.ResolvePurposePathForRoot(plan.ProjectName, "emails",
                    plan.ProjectId, plan.TargetRoot);
                if (!IsSafeEmailDestination(destination, plan.TargetRoot, originalMapping))
                    destination = QProjectPathMigrationLogic.RebaseExistingDiskPath(plan.CurrentRoot, originalMapping?.DiskPath, plan.TargetRoot, plan.ProjectName);
                if (!IsSafeEmailDestination(destination, plan.TargetRoot, originalMapping))
                {
                    report.Projects.Add(plan with { Status = "email-destination-missing", Message = "The Q: email destination is not ready. Left unchanged." });
                    continue;
                }
                // Marked resolved when Outlook was confirmed live, or when the existing mapping
                // was already resolved.
                var shouldResolve = outlook is not null || originalMapping?.IsResolved == true;
                prepared.Add((plan, outlookPath, destination!, shouldResolve));
            }

            if (dryRun)
            {
                report.Projects.AddRange(prepared.Select(x => x.Plan with
                {
                    Status = "would-migrate",
                    Message = "All safeguards pass; no write was made in dry-run mode."
                }));
                // Nothing was written, so the after-count equals the before-count.
                report.OutlookSourcesAfter = sourcesBefore.Count;
                WriteReports(report);
                return report;
            }

            if (prepared.Count > 0)
            {
                if (_disposed) return report;
                // The backup is written before any change and sits outside the inner try, so a
                // failure here ends the run in the outer catch with nothing modified.
                WriteBackup(report.RunUtc, currentPaths, sourcesBefore, mappingByOutlook.Values, prepared.Select(x => x.Plan));
                // A full copy of the current map in which only the prepared projects point at
                // their new roots; every other project keeps its path.
                var targetPaths = currentPaths.ToDictionary(kv => kv.Key, kv => kv.Value);
                foreach (var item in prepared) targetPaths[item.Plan.ProjectId] = item.Plan.TargetRoot!;
                // Old roots of the prepared projects that had one, passed along with the
                // replacement map.
                var expectedCleanupPaths = prepared.Where(x => !string.IsNullOrWhiteSpace(x.Plan.CurrentRoot))
                    .ToDictionary(x => x.Plan.ProjectId, x => x.Plan.CurrentRoot!);
                var replaced = templates.ReplaceMyProjectPathsSnapshot(targetPaths, expectedCleanupPaths);

                try
                {
                    // A false return is treated like any other failure, so the catch below
                    // restores the original snapshot.
                    if (!replaced) throw new InvalidOperationException("Local project-path update failed.");
                    // Only the disk side of each mapping changes; the Outlook path and its last
                    // segment are passed as the folder identity.
                    foreach (var item in prepared.Where(x => x.OutlookPath is not null))
                        _db.ApplyFolderMappingDiskMigration(
                            item.OutlookPath!, OutlookLeaf(item.OutlookPath!), item.DiskPath!, item.Resolve);
                    var sourcesAfter = _db.GetLocalEmailSources();
                    // The Outlook sources must match the earlier read exactly, since this
                    // migration may not change which Outlook folder any project uses.
                    if (!QProjectPathMigrationLogic.OutlookSourcesEqual(sourcesBefore, sourcesAfter))
                        throw new InvalidOperationException("An Outlook source changed during migration.");
                    // Read-back verification: each project root and each mapping must now hold
                    // exactly the planned values, and the Outlook folder must still exist when
                    // Outlook is connected.
                    foreach (var item in prepared)
                    {
                        if (!QProjectPathMigrationLogic.SamePath(templates.GetMyProjectPath(item.Plan.ProjectId), item.Plan.TargetRoot))
                            throw new InvalidOperationException($"Project root verification failed for {item.Plan.ProjectName}.");
                        if (item.OutlookPath is not null)
                        {
                            var actual = _db.GetFolderMapping(item.OutlookPath);
                            if (actual is null || !QProjectPathMigrationLogic.SamePath(actual.DiskPath, item.DiskPath)
                                || actual.IsResolved != item.Resolve
                                || (outlook is not null && !outlook.FolderExists(item.OutlookPath)))
                                throw new InvalidOperationException($"Outlook link verification failed for {item.Plan.ProjectName}.");
                        }
                    }
                    report.Projects.AddRange(prepared.Select(x => x.Plan with
                    {
                        Status = "migrated",
                        Message = outlook is null
                            ? "Linked to Q:. Saved Outlook source preserved exactly."
                            : "Linked to Q:. Outlook source preserved and verified live."
                    }));
                    // The resolver refresh and the tray balloon happen only after every check has
                    // passed.
                    _resolverRefresh();
                    NotifySuccess(prepared.Count);
                }
                catch (Exception ex)
                {
                    // Rollback puts back the whole original path map with no cleanup set, then
                    // restores each touched mapping, including mappings that did not exist before.
                    var pathsRolledBack = templates.ReplaceMyProjectPathsSnapshot(currentPaths, null);
                    var mappingsRolledBack = true;
                    foreach (var item in prepared.Where(x => x.OutlookPath is not null))
                    {
                        try
                        {
                            mappingByOutlook.TryGetValue(item.OutlookPath!, out var original);
                            _db.RestoreFolderMappingAfterMigration(original, item.OutlookPath!);
                            var actual = _db.GetFolderMapping(item.OutlookPath!);
                            // A restored mapping counts only if every field compared by
                            // FolderMappingsEqual matches the pre-run copy.
                            if (!FolderMappingsEqual(original, actual))
                                mappingsRolledBack = false;
                        }
                        catch (Exception rollbackEx)
                        {
                            mappingsRolledBack = false;
                            Logger.Error("[QPathMigration] mapping rollback failed", rollbackEx);
                        }
                    }
                    var sourcesRolledBack = QProjectPathMigrationLogic.OutlookSourcesEqual(sourcesBefore, _db.GetLocalEmailSources());
                    // All three of paths, mappings and Outlook sources must be back as they were
                    // for the run to count as rolled back.
                    var rollbackSucceeded = pathsRolledBack && mappingsRolledBack && sourcesRolledBack;
                    report.RolledBack = rollbackSucceeded;
                    report.Projects.AddRange(prepared.Select(x => x.Plan with
                    {
                        Status = rollbackSucceeded ? "rolled-back" : "rollback-failed",
                        Message = rollbackSucceeded
                            ? "Verification failed and the original links were restored: " + ex.Message
                            : "Verification failed and one or more original links could not be verified after rollback: " + ex.Message
                    }));
                    Logger.Warn(rollbackSucceeded ? "[QPathMigration] rolled back: " + ex.Message : "[QPathMigration] ROLLBACK FAILED: " + ex.Message);
                }
            }

            report.OutlookSourcesAfter = _db.GetLocalEmailSources().Count;
            WriteReports(report);
            return report;
        }
        catch (Exception ex)
        {
            Logger.Warn("[QPathMigration] run failed: " + ex.Message);
            // Any exception not handled above yields a single "(run)" error entry, and the report
            // is still written.
            report.Projects.Add(new QMigrationPlan(Guid.Empty, "(run)", null, null, "error", ex.Message));
            WriteReports(report);
            return report;
        }
        finally
        {
            // Runs on every exit path, including early returns, so the Outlook connection never
            // outlives the run.
            outlook?.Dispose();
        }
    }

    private async Task RunTimerTickAsync()
    {
        // Exchange sets the flag and returns its old value in one step, so only the first of two
        // overlapping ticks proceeds.
        if (_disposed || Interlocked.Exchange(ref _running, 1) == 1) return;
        _idle.Reset();
        try
        {
            // When a WPF application exists and this timer thread is not its UI thread, the run is
            // started on the dispatcher and Unwrap awaits the inner task; otherwise it runs on the
            // current thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
                await dispatcher.InvokeAsync(() => RunOnceAsync()).Task.Unwrap().ConfigureAwait(false);
            else
                await RunOnceAsync().ConfigureAwait(false);
        }
        finally { Interlocked.Exchange(ref _running, 0); _idle.Set(); }
    }

    /// <summary>
    /// In VHD mode the configured VHD is inspected by letter, path and serial; otherwise the drive
    /// must be ready and carry a Flo volume label. Any exception counts as unhealthy.
    /// </summary>
    private bool IsConfiguredQHealthy()
    {
        try
        {
            var state = FloDriveMachineState.Load();
            if (state is not null && state.IsVhdMode)
                return FloDriveDriveMapper.InspectVhd(state.Letter, state.VhdPath, state.VolumeSerial).IsFloDrive;
            var drive = new DriveInfo(_qRoot);
            return drive.IsReady && FloDriveDriveMapper.IsFloVolumeLabel(drive.VolumeLabel);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns full, case-insensitively de-duplicated paths: the folders directly under Q: plus the
    /// tree under Q:\Projects. Skipped names and reparse points are neither recorded nor descended
    /// into.
    /// </summary>
    private IEnumerable<string> EnumerateQProjectDirectories()
    {
        var discovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Discover folders at the root of Q: as well as the normal
        // Q:\Projects\<Project>\... folders, with the same safety skips.
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(_qRoot))
            {
                if (ShouldSkipDirectory(dir) || IsReparsePoint(dir)) continue;
                discovered.Add(Path.GetFullPath(dir));
            }
        }
        catch { /* Q root may vanish mid-scan */ }

        var root = Path.Combine(_qRoot, "Projects");
        // Without a Projects folder, only the folders at the root of Q: are returned.
        if (!Directory.Exists(root)) return discovered;
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
            var (current, depth) = queue.Dequeue();
            // A folder queued at depth 4 was already recorded when it was found, and here it is
            // simply not listed further.
            if (depth >= MaxProjectDepth) continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(current))
                {
                    if (ShouldSkipDirectory(dir) || IsReparsePoint(dir)) continue;
                    discovered.Add(Path.GetFullPath(dir));
                    queue.Enqueue((dir, depth + 1));
                }
            }
            catch { /* vanished mid-scan */ }
        }
        return discovered;
    }

    private IEnumerable<string> EnumerateQProjectEmptyFiles(IReadOnlyCollection<string> qDirectories, IEnumerable<string> projectNames)
        => EnumerateEmptyFilesNamed(_qRoot, qDirectories, projectNames);

    /// <summary>
    /// Looks only in the Q: root, Q:\Projects and the folders directly under Projects, for files
    /// whose whole name equals a trimmed project name and that IsEmptyFile accepts. For example,
    /// project "Alpha" matches a file named "Alpha" but not "Alpha.txt".
    /// </summary>
    internal static List<string> EnumerateEmptyFilesNamed(
        string qRoot, IEnumerable<string> qDirectories, IEnumerable<string> projectNames)
    {
        var allowed = new HashSet<string>(projectNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var found = new List<string>();
        // With no usable project names nothing can match, so no folder is listed.
        if (allowed.Count == 0) return found;
        string projectsFullPath;
        try { projectsFullPath = Path.GetFullPath(Path.Combine(qRoot, "Projects")).TrimEnd('\\', '/'); }
        catch { return found; }
        var roots = new List<string> { qRoot, projectsFullPath };
        // Include each folder directly under Projects so empty files sitting
        // inside those folders are also caught.
        foreach (var dir in qDirectories)
        {
            try
            {
                var full = Path.GetFullPath(dir).TrimEnd('\\', '/');
                var parent = Path.GetDirectoryName(full);
                // Only direct children of Projects are added; deeper discovered folders are not
                // searched for files.
                if (string.Equals(parent, projectsFullPath, StringComparison.OrdinalIgnoreCase)) roots.Add(dir);
            }
            catch { /* ignore */ }
        }
        // Distinct keeps a folder from being listed twice when it is reached through more than one
        // root.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(root))
                {
                    if (!allowed.Contains(Path.GetFileName(file))) continue;
                    if (QProjectPathMigrationLogic.IsEmptyFile(file)) found.Add(Path.GetFullPath(file));
                }
            }
            catch { /* vanished or access denied */ }
        }
        return found;
    }

    internal static bool ShouldSkipDirectory(string path)
    {
        // Trailing separators are trimmed first, so "Q:\Projects\Archive\" still yields the name
        // "Archive". Dot-prefixed names and the fixed list below are skipped in any case.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.StartsWith(".", StringComparison.Ordinal)
            || name.Equals("_gsdata_", StringComparison.OrdinalIgnoreCase)
            || name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Archive", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Archives", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Backup", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Backups", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Old Projects", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Temp", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Tmp", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReparsePoint(string path)
    {
        // An exception from the link check counts as not a link, so the folder is still scanned.
        try { return ReparseLinks.IsRealLink(path); } catch { return false; }
    }

    /// <summary>
    /// A folder is ready only when it lies strictly below the Q: root, has no link anywhere from
    /// itself up to that root, and already has content. Example: "Q:\Alpha" with one file passes,
    /// while "Q:\" itself fails the prefix check.
    /// </summary>
    private bool LooksReady(string path)
    {
        try
        {
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var root = Path.GetFullPath(_qRoot).TrimEnd('\\', '/');
            // The appended separator stops a sibling such as "Q:2" from passing as being inside
            // "Q:".
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            for (var cursor = new DirectoryInfo(full); cursor is not null; cursor = cursor.Parent)
            {
                if (ReparseLinks.IsRealLink(cursor)) return false;
                if (QProjectPathMigrationLogic.SamePath(cursor.FullName, root)) break;
            }
            // An empty folder is not considered ready yet: another workstation
            // may still be provisioning this exact folder.
            return Directory.EnumerateFileSystemEntries(full).Any();
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts an existing folder at or inside the project root whose chain up to the root has no
    /// link. Outside the root, it is accepted only when it equals the original mapping's disk path.
    /// Example: with root Q:\Alpha, Q:\Alpha\Emails passes, while Q:\Alphabet is treated as outside
    /// the root.
    /// </summary>
    internal static bool IsSafeEmailDestination(string? candidate, string projectRoot, FolderMapping? originalMapping)
    {
        if (string.IsNullOrWhiteSpace(candidate) || !Directory.Exists(candidate)) return false;
        var full = Path.GetFullPath(candidate).TrimEnd('\\', '/');
        var rootFull = Path.GetFullPath(projectRoot).TrimEnd('\\', '/');
        if (!full.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return originalMapping is not null && QProjectPathMigrationLogic.SamePath(full, originalMapping.DiskPath);
        for (var cursor = new DirectoryInfo(full); cursor is not null; cursor = cursor.Parent)
        {
            // Do not accept a root-level or intermediate reparse point in the
            // destination chain, even if the final folder is physical.
            if (ReparseLinks.IsRealLink(cursor)) return false;
            if (QProjectPathMigrationLogic.SamePath(cursor.FullName, rootFull)) return true;
        }
        return false;
    }

    private ObservationState LoadState()
    {
        try
        {
            // A missing, blank or unreadable value gives an empty state, which restarts every
            // stability wait.
            var raw = _db.GetSetting(StateKey);
            return string.IsNullOrWhiteSpace(raw) ? new ObservationState()
                : JsonSerializer.Deserialize<ObservationState>(raw, Json) ?? new ObservationState();
        }
        catch { return new ObservationState(); }
    }

    private void SaveState(ObservationState state)
    {
        // A failed save is only logged; the next run starts from the previously saved state.
        try { _db.SetSetting(StateKey, JsonSerializer.Serialize(state, Json)); }
        catch (Exception ex) { Logger.Warn("[QPathMigration] state save failed: " + ex.Message); }
    }

    private void WriteBackup(DateTime runUtc, IReadOnlyDictionary<Guid, string> paths, IReadOnlyDictionary<Guid, string> sources,
        IEnumerable<FolderMapping> mappings, IEnumerable<QMigrationPlan> plans)
    {
        // Backups stay on this machine, one per run that writes, named by the run time to the
        // second.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "QPathMigrationBackups");
        Directory.CreateDirectory(folder);
        var backup = new
        {
            schemaVersion = 1, runUtc,
            projectPaths = paths.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
            outlookSources = sources.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
            folderMappings = mappings.ToList(), plans = plans.ToList()
        };
        WriteJsonAtomic(Path.Combine(folder, $"q-path-migration-{runUtc:yyyyMMdd-HHmmss}.json"), backup);
        // The timestamp format makes name order chronological, so everything after the newest 20
        // is deleted; files that cannot be deleted are left in place.
        foreach (var old in Directory.GetFiles(folder, "q-path-migration-*.json").OrderByDescending(x => x).Skip(20))
        { try { File.Delete(old); } catch { } }
    }

    private void WriteReports(QMigrationReport report)
    {
        // One file per user and machine, overwritten on each run, so it always shows the latest
        // result.
        var name = SafeName(report.User) + "--" + SafeName(report.Machine) + ".json";
        var localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "QPathMigrationReports");
        // A failed local report write is ignored and does not stop the shared copy.
        try { WriteJsonAtomic(Path.Combine(localFolder, name), report); } catch { }
        if (!report.QHealthy) return; // Never write cloud data through an unsafe, uninitialised Q: context.
        try { WriteJsonAtomic(new SyderioDataLocations(_qRoot).WritePath(Path.Combine("Path Migration Reports", name)), report); }
        catch (Exception ex) { Logger.Warn("[QPathMigration] shared report failed: " + ex.Message); }
    }

    private static void WriteJsonAtomic(string path, object value)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Serialising to a sibling .tmp file and then moving it over the target keeps the target
        // intact if serialising or writing fails.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, overwrite: true);
    }

    private static string OutlookLeaf(string path)
        => path.TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? path;

    private static bool FolderMappingsEqual(FolderMapping? expected, FolderMapping? actual)
    {
        // Two nulls are equal, and a null against a mapping is not; all string fields are compared
        // ordinally, so case differences count.
        if (expected is null || actual is null) return expected is null && actual is null;
        return string.Equals(expected.OutlookPath, actual.OutlookPath, StringComparison.Ordinal)
            && string.Equals(expected.OutlookName, actual.OutlookName, StringComparison.Ordinal)
            && string.Equals(expected.DiskPath, actual.DiskPath, StringComparison.Ordinal)
            && string.Equals(expected.LastArchiveDate, actual.LastArchiveDate, StringComparison.Ordinal)
            && expected.IsResolved == actual.IsResolved
            && expected.IsOrphan == actual.IsOrphan
            && expected.IsIgnored == actual.IsIgnored
            && expected.Migrated == actual.Migrated;
    }

    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Null becomes "unknown", and each character not allowed in a file name becomes '_'.
        return new string((value ?? "unknown").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private void NotifySuccess(int count)
    {
        // The balloon shows for five seconds and uses "project" or "projects" according to the
        // count.
        try { _tray?.ShowBalloonTip(5_000, "Project paths updated",
             $"Flo safely linked {count} project{(count == 1 ? "" : "s")} to Q:. Outlook links were preserved.",
             System.Windows.Forms.ToolTipIcon.Info); }
        catch { /* tray notifications are advisory only */ }
    }

    public void Dispose()
    {
        // Dispose can be called more than once; setting _disposed first stops new ticks and stops
        // a run that reaches the write stage from writing.
        if (_disposed) return;
        _disposed = true;
        _timer?.Dispose();
        _timer = null;
        // Waits at most five seconds for a running tick; a run that takes longer is not awaited.
        try { _idle.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _idle.Dispose();
    }
}
