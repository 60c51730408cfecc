using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Services;

/// <summary>
/// Encodes the filing structure for matter files and email folders.
/// Same routing rules for every client
/// — only the destination root varies — so this is generic, not bespoke.
///
/// TWO LEVELS: a tenant default (tenant_settings.project_template) plus an
/// optional per-project override (project_meta.folder_template_override, set
/// for the matters that don't follow the default). The override is just a
/// ProjectTemplate with the same shape; a NULL override inherits the tenant
/// default wholesale.
///
/// This does NOT move any documents. It only knows WHERE things go
/// (and can pre-create a matter's empty folder skeleton).
///
/// Usage:
/// await _folderTemplate.LoadAsync(); (Syderio, once after login — loads the tenant default)
/// await _folderTemplate.LoadAllProjectOverridesAsync();
/// await _folderTemplate.EnsureProjectFoldersAsync("Client-001-25"); (after ProjectManager.CreateAsync)
/// string path = _folderTemplate.ResolvePath("Client-001-25", "case_record");
/// </summary>
public sealed class FolderTemplateService
{
    private readonly SupabaseClient _supabase;
    private readonly Data.SyderioDatabase _db;
    private readonly Guid _tenantId;

    // ---- tenant-level template ---------------------------------------
    private ProjectTemplate? _tenantTemplate;
    /// <summary>
    /// Guards the tenant template and the override dictionary together, so one lock gives a
    /// consistent pair of reads.
    /// </summary>
    private readonly object _cacheLock = new();

    // ---- per-project overrides (project_id → template, or null = inherit) ----
    private readonly Dictionary<Guid, ProjectTemplate?> _projectOverrides = new();

    /// <summary>
    /// Notes key whose string value names the matter root, either absolute or relative to the
    /// Documents root.
    /// </summary>
    public const string ProjectRootNoteKey = "project_root";

    /// <summary>Caches resolved project roots by name and id. Cleared on cache reset.</summary>
    private readonly Dictionary<string, string?> _projectRootCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _projectRootCacheLock = new();

    /// <summary>
    /// Project id to this machine's pinned matter root, mirrored in the local paths file.
    /// </summary>
    private readonly Dictionary<Guid, string> _myPathOverrides = new();
    /// <summary>
    /// Project id to an earlier root of that matter, used to remap absolute bindings after a move.
    /// </summary>
    private readonly Dictionary<Guid, string> _previousMyPathRoots = new();
    private readonly object _myPathLock = new();

    /// <summary>
    /// Derived project-containing roots — auto-discovered from existing absolute
    /// tenant-template paths (walk up to the kernel that owns the project folder).
    /// Lets cross-user resolution find project folders without any registered
    /// root: CandidateRoots = QProjectRoots + these + Documents-tree fallback.
    /// Populated lazily whenever the effective template is read.
    /// Not persisted — rediscovered on every launch from tenant_settings.
    /// </summary>
    private readonly HashSet<string> _derivedContainerRoots = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _derivedRootsLock = new();
    private readonly object _myPathSaveLock = new();
    private static string LocalPathsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Syderio", "project-paths.json");
    private static string PreviousPathRootsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Syderio", "project-path-history.json");

    public FolderTemplateService(SupabaseClient supabase, Data.SyderioDatabase db, Guid tenantId)
    {
        _supabase = supabase;
        _db = db;
        _tenantId = tenantId;
    }

    // ========================================================================
    // LOCAL PER-USER PATH OVERRIDES. A user path choice must not be shared with
    // another matter assigned to the same attorney and must not rewrite another
    // workstation's folder mapping.
    // ========================================================================

    /// <summary>Reads this machine's per-user path overrides (and the path history) into the cache.</summary>
    private void LoadLocalPathsIntoCache()
    {
        LoadPreviousPathRoots();
        try
        {
            // A missing or unreadable file leaves the in-memory overrides untouched. Only a
            // successful parse clears and reloads them.
            if (!File.Exists(LocalPathsFile)) return;
            var json = File.ReadAllText(LocalPathsFile);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict == null) return;
            lock (_myPathLock)
            {
                _myPathOverrides.Clear();
                foreach (var (k, v) in dict)
                    if (Guid.TryParse(k, out var gid) && !string.IsNullOrWhiteSpace(v))
                        _myPathOverrides[gid] = v;
            }
        }
        catch (Exception ex) { Logger.Warn("[FolderTemplate] LoadLocalPaths: " + ex.Message); }
    }

    private void LoadPreviousPathRoots()
    {
        try
        {
            if (!File.Exists(PreviousPathRootsFile)) return;
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PreviousPathRootsFile));
            if (dict == null) return;
            lock (_myPathLock)
            {
                _previousMyPathRoots.Clear();
                foreach (var (k, v) in dict)
                    if (Guid.TryParse(k, out var gid) && !string.IsNullOrWhiteSpace(v))
                        _previousMyPathRoots[gid] = v;
            }
        }
        catch (Exception ex) { Logger.Warn("[FolderTemplate] LoadPathHistory: " + ex.Message); }
    }

    private bool SavePreviousPathRoots(IReadOnlyDictionary<Guid, string> roots)
    {
        try
        {
            var dict = roots.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
            var dir = Path.GetDirectoryName(PreviousPathRootsFile);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // The file is written to a temp file and then moved over the target, so a failed write
            // leaves the previous file intact instead of a truncated one.
            var tmp = PreviousPathRootsFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, PreviousPathRootsFile, overwrite: true);
            return true;
        }
        catch (Exception ex) { Logger.Warn("[FolderTemplate] SavePathHistory: " + ex.Message); return false; }
    }

    private bool SaveLocalPaths()
    {
        // The outer lock serialises whole saves so two writers never share the same .tmp file. The
        // inner lock is held only for the copy, so path reads are not blocked during disk I/O.
        lock (_myPathSaveLock)
        {
            try
            {
                Dictionary<string, string> dict;
                lock (_myPathLock)
                    dict = _myPathOverrides.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
                var dir = Path.GetDirectoryName(LocalPathsFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = LocalPathsFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, LocalPathsFile, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("[FolderTemplate] SaveLocalPaths: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Load each user's machine-local matter paths. On the very first run on a
    /// machine (no local file), seed once from the cloud per-user table so the
    /// user keeps their rows after upgrading. After that the local file is the
    /// only thing consulted — the cloud is no longer the source of truth.
    /// </summary>
    public async Task LoadMyProjectPathOverridesAsync()
    {
        LoadLocalPathsIntoCache();

        // This checks the file after loading. The cloud is consulted only while no local file
        // exists, and a successful seed writes one even with zero rows, so seeding happens at most
        // once per machine.
        if (!File.Exists(LocalPathsFile))
        {
            if (await SeedFromCloudOnceAsync().ConfigureAwait(false))
                SaveLocalPaths();
        }

        // The count is read without the lock and is only used for logging.
        Logger.Info($"[FolderTemplate] {_myPathOverrides.Count} local per-user project path override(s).");
    }

    /// <summary>One-time migration: pull this user's rows from project_user_paths.</summary>
    private async Task<bool> SeedFromCloudOnceAsync()
    {
        try
        {
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            // Intentionally NO user_id filter — RLS scopes this to the caller's
            // own rows.
            var resp = await http.GetAsync($"{SupabaseClient.SupabaseUrl}/rest/v1/project_user_paths?select=project_id,root_path").ConfigureAwait(false);
            // An HTTP failure returns false, so no local file is written and seeding is retried on
            // the next launch.
            if (!resp.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A non-array body counts as success with nothing to migrate. The resulting empty file
            // stops any further seeding.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return true; // nothing to migrate
            lock (_myPathLock)
            {
                foreach (var row in doc.RootElement.EnumerateArray())
                {
                    // Rows without a parsable project_id or a non-blank root_path are ignored. A
                    // later duplicate project_id overwrites an earlier one.
                    if (row.TryGetProperty("project_id", out var p) &&
                        Guid.TryParse(p.GetString(), out var gpid) &&
                        row.TryGetProperty("root_path", out var rp) && !string.IsNullOrWhiteSpace(rp.GetString()))
                        _myPathOverrides[gpid] = rp.GetString()!;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[FolderTemplate] one-time cloud seed: " + ex.Message);
            return false;
        }
    }

    /// <summary>True only if this user explicitly pinned a path for the project.</summary>
    public bool HasMyProjectPath(Guid projectId)
    { lock (_myPathLock) return _myPathOverrides.ContainsKey(projectId); }

    public string? GetMyProjectPath(Guid projectId)
    { lock (_myPathLock) return _myPathOverrides.TryGetValue(projectId, out var p) ? p : null; }

    public Dictionary<Guid, string> GetMyProjectPathsSnapshot()
    {
        lock (_myPathLock)
            return _myPathOverrides.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public bool ReplaceMyProjectPathsSnapshot(
        IReadOnlyDictionary<Guid, string> snapshot,
        IReadOnlyDictionary<Guid, string>? previousRoots = null)
    {
        Dictionary<Guid, string> prior;
        try
        {
            // The path history is merged and saved before the overrides are replaced. If the
            // history save fails, the method returns false with neither history nor overrides
            // changed in memory.
            if (previousRoots is { Count: > 0 })
            {
                Dictionary<Guid, string> history;
                lock (_myPathLock)
                {
                    history = _previousMyPathRoots.ToDictionary(kv => kv.Key, kv => kv.Value);
                    // Incoming history entries overwrite older ones per project, while projects
                    // not in previousRoots keep their earlier history. Empty ids and blank paths
                    // are dropped.
                    foreach (var entry in previousRoots)
                        if (entry.Key != Guid.Empty && !string.IsNullOrWhiteSpace(entry.Value))
                            history[entry.Key] = entry.Value;
                }
                if (!SavePreviousPathRoots(history)) return false;
                lock (_myPathLock)
                {
                    _previousMyPathRoots.Clear();
                    foreach (var entry in history) _previousMyPathRoots[entry.Key] = entry.Value;
                }
            }

            lock (_myPathLock)
            {
                prior = _myPathOverrides.ToDictionary(kv => kv.Key, kv => kv.Value);
                // The snapshot replaces all overrides, so a project missing from it loses its pin.
                // Empty ids and blank paths are dropped rather than stored.
                _myPathOverrides.Clear();
                foreach (var entry in snapshot)
                    if (entry.Key != Guid.Empty && !string.IsNullOrWhiteSpace(entry.Value))
                        _myPathOverrides[entry.Key] = entry.Value;
            }
            // If the save fails, memory is rolled back to the prior overrides. The history written
            // above is kept, so the two can differ until the next successful replace.
            if (!SaveLocalPaths())
            {
                lock (_myPathLock)
                {
                    _myPathOverrides.Clear();
                    foreach (var entry in prior) _myPathOverrides[entry.Key] = entry.Value;
                }
                return false;
            }
            // Root cache entries may have come from the old pins, so they are dropped only after
            // the new file is on disk.
            ClearProjectRootCache();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn("[QPathMigration] local path snapshot replace failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>The physical override only when it still names an existing folder.</summary>
    private string? GetExistingMyProjectPath(Guid projectId)
    {
        // Guid.Empty never has a usable pin, so callers using the default id skip straight to
        // template resolution.
        if (projectId == Guid.Empty) return null;
        string? p;
        lock (_myPathLock) _myPathOverrides.TryGetValue(projectId, out p);
        // A pin whose folder is gone is ignored rather than returned. The pin itself stays stored.
        return string.IsNullOrWhiteSpace(p) || !Directory.Exists(p) ? null : p;
    }

    /// <summary>
    /// Pure path calculation for a purpose under a given matter root. Absolute
    /// bindings under a previous root of this matter are remapped under the given
    /// root; no filesystem access is performed here so migration can simulate the change.
    /// </summary>
    public string? ResolvePurposePathForRoot(
        string projectName, string purpose, Guid projectId, string? projectRoot)
    {
        // A blank root gives null here, and there is no fallback to another root inside this
        // method.
        if (string.IsNullOrWhiteSpace(projectName) ||
            string.IsNullOrWhiteSpace(purpose) ||
            string.IsNullOrWhiteSpace(projectRoot))
            return null;

        // The omission and binding rules come from the effective template, so an omitted purpose
        // yields null under any root.
        var relative = ResolveRelative(purpose, projectId);
        if (string.IsNullOrWhiteSpace(relative)) return null;

        var rootFull = Path.GetFullPath(projectRoot.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var relativeNative = relative.Replace('/', Path.DirectorySeparatorChar);
        // A leading separator is trimmed before combining, because Path.Combine would otherwise
        // treat "\Mail" as rooted and drop the matter root.
        if (!Path.IsPathFullyQualified(relativeNative))
        {
            // The relative path is combined and normalised, then checked against the root. A
            // binding containing ".." that climbs above the matter root yields null instead of a
            // path outside it. For example, "..\Other" under "D:\M" resolves to "D:\Other" and is
            // refused.
            var combinedRelative = Path.GetFullPath(
                Path.Combine(rootFull, relativeNative.TrimStart(Path.DirectorySeparatorChar)));
            return IsSameOrChildPath(combinedRelative, rootFull) ? combinedRelative : null;
        }

        // An absolute binding already inside the given root is used as is. Otherwise it may sit
        // under an older root of this matter and needs remapping.
        var absolute = Path.GetFullPath(relativeNative);
        if (IsSameOrChildPath(absolute, rootFull)) return absolute;

        // The machine pin is tried before the recorded history entry as a previous root. Each one
        // is only used if the absolute binding actually lies under it.
        string? machineRoot = GetMyProjectPath(projectId);
        string? previousRoot;
        lock (_myPathLock) _previousMyPathRoots.TryGetValue(projectId, out previousRoot);
        return ResolveAbsolutePurposePath(absolute, rootFull, machineRoot, previousRoot);
    }

    internal static string ResolveAbsolutePurposePath(
        string absolutePath, string targetRoot, params string?[] previousRoots)
    {
        var absolute = Path.GetFullPath(absolutePath);
        var target = Path.GetFullPath(targetRoot);
        if (IsSameOrChildPath(absolute, target)) return absolute;
        foreach (var previousRoot in previousRoots.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            if (!IsSameOrChildPath(absolute, previousRoot!)) continue;
            // This keeps the binding's tail and swaps its root. For example, previous root
            // "C:\Old\M", binding "C:\Old\M\Mail\In" and target "D:\New\M" give
            // "D:\New\M\Mail\In".
            var remapped = Path.GetFullPath(Path.Combine(target,
                Path.GetRelativePath(Path.GetFullPath(previousRoot!), absolute)));
            // The remapped result is checked again, so a tail that normalises outside the target
            // is not returned and the next previous root is tried.
            if (IsSameOrChildPath(remapped, target)) return remapped;
        }
        // With no matching previous root, the absolute binding comes back unchanged even though it
        // lies outside the target root. Callers must not assume containment.
        return absolute;
    }

    public bool HasAbsolutePurposeBinding(Guid projectId)
    {
        var template = GetEffectiveTemplate(projectId);
        return template?.Purposes?.Values.Any(binding =>
            !string.IsNullOrWhiteSpace(binding.Path) && Path.IsPathRooted(binding.Path)) == true;
    }

    /// <summary>Directory-boundary containment check for absolute purpose bindings.</summary>
    private static bool IsSameOrChildPath(string candidate, string root)
    {
        var full = Path.GetFullPath(candidate)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootFull = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is appended before StartsWith so "C:\P\Matter2" is not taken as a child of
        // "C:\P\Matter". Both sides are trimmed of trailing separators first, so "C:\P\Matter\"
        // equals "C:\P\Matter". The comparison ignores case.
        return string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase) ||
               full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Returns a LOCAL folder for this matter that is proven to exist, or null:
    /// first a pinned path whose folder name equals the matter name, then the
    /// first existing candidate root. Does NOT create or mutate anything.
    /// </summary>
    public string? ResolveKnownLocalProjectFolder(string projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName)) return null;

        // Any pinned path whose last folder name equals the matter name is accepted, whichever
        // project id it was pinned for. The first match in dictionary order wins.
        lock (_myPathLock)
            foreach (var p in _myPathOverrides.Values)
                if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p) &&
                    string.Equals(Path.GetFileName(p.TrimEnd(System.IO.Path.DirectorySeparatorChar,
                           System.IO.Path.AltDirectorySeparatorChar)),
                        projectName, StringComparison.OrdinalIgnoreCase))
                    return p;

        // Candidate roots are returned in collection order, so registered roots win over derived
        // ones and the Documents root.
        foreach (var root in CollectCandidateRoots(projectName))
            if (Directory.Exists(root)) return root;
        return null;
    }

    /// <summary>
    /// Save the calling user's explicit local project path as a device-only
    /// override. No cloud table write, cloud read, server credential or live auth
    /// refresh is required or attempted.
    /// </summary>
    public Task<bool> SetMyProjectPathAsync(Guid projectId, string rootPath)
    {
        if (projectId == Guid.Empty || string.IsNullOrWhiteSpace(rootPath))
            return Task.FromResult(false);
        // The root cache is consulted on every matter operation, so it is
        // cleared after a successful write.
        try
        {
            bool hadPrior; string? prior;
            lock (_myPathLock)
            {
                // The previous value is remembered so a failed save restores exactly what was
                // there, including removing a pin that did not exist before.
                hadPrior = _myPathOverrides.TryGetValue(projectId, out prior);
                _myPathOverrides[projectId] = rootPath;
            }
            if (!SaveLocalPaths())
            {
                lock (_myPathLock)
                {
                    if (hadPrior) _myPathOverrides[projectId] = prior!;
                    else _myPathOverrides.Remove(projectId);
                }
                return Task.FromResult(false);
            }
            ClearProjectRootCache();
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FolderTemplate] SetMyProjectPathAsync: " + ex.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>Remove only this workstation's explicit override.</summary>
    public Task<bool> ClearMyProjectPathAsync(Guid projectId)
    {
        if (projectId == Guid.Empty) return Task.FromResult(false);
        try
        {
            string? prior;
            lock (_myPathLock)
            {
                // Clearing a project with no pin succeeds without touching the file or the root
                // cache.
                if (!_myPathOverrides.TryGetValue(projectId, out prior))
                    return Task.FromResult(true);
                _myPathOverrides.Remove(projectId);
            }
            if (!SaveLocalPaths())
            {
                // A failed save puts the removed pin back so memory still matches the file on
                // disk.
                lock (_myPathLock) _myPathOverrides[projectId] = prior!;
                return Task.FromResult(false);
            }
            ClearProjectRootCache();
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Logger.Warn("[FolderTemplate] ClearMyProjectPathAsync: " + ex.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Best-effort: pre-create the whole traditional folder skeleton for a matter.
    /// Safe on any folder (CreateDirectory is idempotent); never overwrites or
    /// deletes. Run after CreateAsync, fire-and-forget. Uses the tenant default
    /// unless the project has an override.
    /// </summary>
    public Task EnsureProjectFoldersAsync(string projectName, Guid projectId = default)
        => Task.Run(() =>
        {
            try
            {
                var tpl = GetEffectiveTemplate(projectId);
                if (tpl == null) return;
                // GUARD: if ResolveProjectRoot can't place the matter, skip —
                // never write an inferred folder skeleton.
                var base_ = ResolveProjectRoot(projectName, projectId);
                // When no root can be resolved, nothing is created. Only the template's folders
                // under a resolved root are ever made.
                if (base_ == null)
                {
                    Logger.Warn($"[FolderTemplate] EnsureProjectFoldersAsync('{projectName}') — root not resolved from the filing template; REFUSING to create an inferred folder tree. Record the project's location via Settings → Projects → Filing structure first.");
                    return;
                }
                System.IO.Directory.CreateDirectory(base_);
                foreach (var f in tpl.Folders)
                {
                    if (string.IsNullOrWhiteSpace(f.Path)) continue;
                    // Template folder paths use forward slashes and are converted to native
                    // separators before combining.
                    var native = f.Path.Replace('/', System.IO.Path.DirectorySeparatorChar);
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(base_, native));
                }
                Logger.Info($"[FolderTemplate] Ensured project folders for '{projectName}' ({tpl.Folders.Count} folders).");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[FolderTemplate] EnsureProjectFoldersAsync failed for '{projectName}': {ex.Message}");
            }
        });

    /// <summary>Loads the tenant default template.</summary>
    public async Task LoadAsync()
    {
        await ReloadAsync().ConfigureAwait(false);
    }

    public async Task ReloadAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var resp = await http.GetAsync(
                $"{SupabaseClient.SupabaseUrl}/rest/v1/tenant_settings" +
                $"?tenant_id=eq.{_tenantId}&select=project_template").ConfigureAwait(false);
            // A failed request or empty result keeps the previously loaded tenant template, so
            // going offline does not erase it.
            if (!resp.IsSuccessStatusCode) return;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
            if (doc.RootElement.GetArrayLength() == 0) return;
            var row = doc.RootElement[0];

            // A missing or null project_template column clears the cached template, and
            // HasTemplate then reports false.
            if (!row.TryGetProperty("project_template", out var tplEl) ||
                tplEl.ValueKind == JsonValueKind.Null)
            {
                lock (_cacheLock) { _tenantTemplate = null; }
                return;
            }

            var deserialized = JsonSerializer.Deserialize<ProjectTemplate>(tplEl.GetRawText(), _json);
            lock (_cacheLock) { _tenantTemplate = deserialized; }
        }
        catch (Exception ex)
        {
            Logger.Warn("[FolderTemplate] ReloadAsync failed (offline?): " + ex.Message);
        }
    }

    public bool HasTemplate { get { lock (_cacheLock) return _tenantTemplate != null; } }
    public string DocumentsRoot => GetDocumentsRoot();

    /// <summary>
    /// The full path for a purpose, or null if this template does not define it.
    /// </summary>
        public string? ResolvePath(string projectName, string purpose, Guid projectId = default)
    {
        if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(purpose)) return null;
        var relative = ResolveRelative(purpose, projectId);
        if (relative == null) return null;

        // Prefer the path this user explicitly pinned for this project.
        // Only when the pin still names an existing folder; otherwise
        // inference handles it as before.
        string? pin = GetExistingMyProjectPath(projectId);
        if (pin != null)
        {
            string? hit = ResolvePurposePathForRoot(projectName, purpose, projectId, pin);
            if (!string.IsNullOrWhiteSpace(hit)) return hit;
        }

        // ResolveProjectRoot checks: user pin → notes_template →
        // absolute purpose bindings → candidate-root probe → first existing candidate.
        var baseRoot = ResolveProjectRoot(projectName, projectId);
        // Unlike the pin path above, this joins a relative binding under the root without checking
        // containment or existence. A fully qualified binding replaces baseRoot entirely in
        // Path.Combine; a leading separator is trimmed first, as in ResolvePurposePathForRoot.
        if (baseRoot == null) return null; // root not yet known — give up, don't guess

        relative = relative.Replace('/', Path.DirectorySeparatorChar);
        if (!Path.IsPathFullyQualified(relative)) relative = relative.TrimStart(Path.DirectorySeparatorChar);
        return Path.Combine(baseRoot, relative);
    }

    /// <summary>
    /// ResolvePath + a write-safety verdict. Spec: for a RECORDED root, the purpose
    /// target must verify FIRST and fail closed if its containing root is absent —
    /// never falling back to string-relative Path.Combine under a template/root
    /// mismatch (which fabricated under the wrong tree). Returns the path only when
    /// it verifies or can be safely re-based under the recorded root; else null
    /// (caller must skip + record a missing fold, not write). Reads stay tolerant.
    /// </summary>
    public string? ResolvePathForWrite(string projectName, string purpose, Guid projectId = default)
    {
        if (string.IsNullOrWhiteSpace(projectName) || string.IsNullOrWhiteSpace(purpose)) return null;
        var relative = ResolveRelative(purpose, projectId);
        if (relative == null) return null;

        // Local pinned root: apply the same root identity and remap used by reads.
        string? pin = GetExistingMyProjectPath(projectId);
        if (pin != null)
        {
            var pinResolved = ResolvePurposePathForRoot(projectName, purpose, projectId, pin);
            // A pinned root never falls through to the recorded-root logic. If the purpose folder
            // under the pin is missing, the write target is null rather than a path somewhere
            // else.
            return string.IsNullOrWhiteSpace(pinResolved) || !Directory.Exists(pinResolved)
                ? null
                : pinResolved;
        }

        // Resolve the recorded root STRICTLY — null means no reliable root (never infer).
        string? root;
        if (Path.IsPathFullyQualified(relative))
        {
            root = relative;
            if (!Directory.Exists(root))
            {
                // Absolute purpose target under a DIFFERENT recorded root (template-
                // snapshot mismatch): re-base its tail under the confirmed root; if we
                // cannot produce a verified target under the recorded root, fail closed.
                var strict = ResolveProjectRootStrict(projectName, projectId);
                if (!string.IsNullOrWhiteSpace(strict))
                {
                    var native = relative.Replace('/', Path.DirectorySeparatorChar);
                    // The matter name is matched as a whole path segment between separators, so
                    // "Matter" does not match inside "Matter2". For example, binding
                    // "E:\Root\Matter\Mail", name "Matter" and strict root "D:\X\Matter" give the
                    // tail "Mail" and the target "D:\X\Matter\Mail".
                    var marker = Path.DirectorySeparatorChar + projectName.Trim() + Path.DirectorySeparatorChar;
                    // Only the first occurrence of the segment is used. If the matter name appears
                    // twice in the path, the tail starts after the outer one.
                    int idx = native.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        var tail = native.Substring(idx + marker.Length);
                        if (!string.IsNullOrWhiteSpace(tail))
                        {
                            var rebased = Path.Combine(strict, tail);
                            // A re-based target is returned only if it already exists on disk.
                            // Otherwise control falls to the final check on the original absolute
                            // path, which does not exist, so the result is null.
                            if (Directory.Exists(rebased)) return rebased;
                        }
                    }
                }
            }
        }
        else
        {
            // Relative purpose: it MUST sit under the recorded root.
            var strict = ResolveProjectRootStrict(projectName, projectId);
            // A relative purpose with no recorded root fails closed. The candidate-root inference
            // used by ResolvePath is deliberately not consulted for writes.
            if (strict == null) return null;
            root = Path.Combine(strict, relative.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }
        // Writes only ever get a directory that already exists. Creating it is left to
        // EnsureProjectFoldersAsync or the caller.
        return Directory.Exists(root) ? root : null;
    }

    /// <summary>
    /// The root in which the matter FOLDER itself lives. Resolves through the
    /// user pin → notes_template.project_root → absolute purpose bindings →
    /// candidate-root probe → first existing candidate.
    /// Returns null only if none of those produce an existing directory.
    /// </summary>
    public string? ResolveProjectRoot(string projectName, Guid projectId = default)
    {
        if (string.IsNullOrWhiteSpace(projectName)) return null;
        // The pin is checked before the cache, so a newly pinned or moved folder takes effect even
        // while an inferred root for the same key is still cached.
        if (projectId != Guid.Empty)
        {
            string? pinned;
            lock (_myPathLock) _myPathOverrides.TryGetValue(projectId, out pinned);
            if (!string.IsNullOrWhiteSpace(pinned) && Directory.Exists(pinned)) return pinned;
        }

        // Fast path: return a cached result.
        var cacheKey = projectName + "|" + projectId;
        lock (_projectRootCacheLock)
            if (_projectRootCache.TryGetValue(cacheKey, out var cached) && cached != null)
                return cached; // cached hit — Directory.Exists already verified at store time

        var result = ComputeProjectRoot(projectName, projectId);
        // Only non-null roots that existed at compute time are cached. A null result is recomputed
        // on every call, so a folder created later is found without a reset.
        if (result != null && Directory.Exists(result))
            lock (_projectRootCacheLock) _projectRootCache[cacheKey] = result;
        return result;
    }

    private string? ComputeProjectRoot(string projectName, Guid projectId)
    {
        // 0. A per-user local path pin set by THIS user (project setup / move tool).
        // Local only — another user's pin never decides this machine's root.
        if (projectId != Guid.Empty)
        {
            string? pinned;
            lock (_myPathLock) _myPathOverrides.TryGetValue(projectId, out pinned);
            if (!string.IsNullOrWhiteSpace(pinned) && Directory.Exists(pinned)) return pinned;
        }

        var tpl = GetEffectiveTemplate(projectId);

        // 1. Explicit notes key — the filer should set this once when creating a matter.
        var notesRoot = ReadProjectRootFromNotes(tpl);
        // The notes root is used here only if it exists. As in ResolveProjectRootStrict, a
        // relative notes value is joined to the Documents root.
        if (notesRoot != null && !Path.IsPathRooted(notesRoot))
        {
            var docsRoot = GetDocumentsRoot();
            notesRoot = string.IsNullOrWhiteSpace(docsRoot) ? null : Path.Combine(docsRoot,
                notesRoot.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }
        if (notesRoot != null && Directory.Exists(notesRoot)) return notesRoot;

        // 2. Collect absolute purpose bindings. Any binding walkable to a segment
        // equal to projectName is an authoritative CONTAINMENT clue (the purpose
        // demonstrably lives inside the project folder). A common-prefix
        // inference then resolves the project root from the directory shared by
        // every absolute purpose — no hardcoded partition labels; works for any
        // tenant layout. Callers get the root only; filing destinations for
        // unbound purposes still fail closed via ResolvePath.
        var abs = new List<string>();
        var rel = new List<string>();

        if (tpl?.Purposes != null)
            foreach (var kv in tpl.Purposes)
            {
                var p = kv.Value?.Path;
                // Omitted purposes never contribute to root inference, even when they still carry
                // a path.
                if (string.IsNullOrWhiteSpace(p) || kv.Value!.Omitted) continue;
                if (Path.IsPathRooted(p)) abs.Add(p);
                else rel.Add(p.Replace('/', Path.DirectorySeparatorChar).Trim('\\'));
            }

        if (abs.Count > 0)
        {
            foreach (var path in abs)
            {
                // The first binding that walks up to an existing folder named after the matter
                // wins, in dictionary enumeration order.
                var r = WalkUpToProjectName(path, projectName);
                if (r != null && Directory.Exists(r)) return r;
            }
            // If no binding contains the matter name, the directory shared by all absolute
            // bindings is used. For example, "D:\P\M\Mail" and "D:\P\M\Docs" give "D:\P\M". A
            // single binding gives its own full path.
            var prefix = LongestCommonDirectoryPrefix(abs);
            if (prefix != null && Directory.Exists(prefix)) return prefix;
        }

        // 3. candidate-root probe: collect all candidate root directories, pick the
        // one that already contains the most of this template's relative subfolders.
        var candidates = CollectCandidateRoots(projectName);

        if (rel.Count > 0 && candidates.Count > 0)
        {
            (string root, int score)? best = null;
            foreach (var c in candidates)
            {
                int score = 0;
                foreach (var r in rel)
                    if (Directory.Exists(Path.Combine(c, r))) score++;
                // Ties keep the earlier candidate, so registration order decides among equal
                // scores. A best score of 0 is not accepted here and falls to step 4.
                if (best == null || score > best.Value.score)
                    best = (c, score);
            }
            if (best != null && best.Value.score > 0) return best.Value.root;
        }

        // 4. Last resort: first existing candidate.
        foreach (var c in candidates)
            if (Directory.Exists(c)) return c;

        return null;
    }

    /// <summary>
    /// Auto-discover project roots from existing absolute bindings. Robust path:
    /// from an absolute purpose path, walk ancestors and record any directory
    /// that looks like a project container (or an ancestor three levels up).
    ///
    /// This walk-up-collect approach handles paths like
    /// "C:\Users\X\Org\Data - Documents\Matter\…" and any layout — flat Documents,
    /// nested tree, or entirely custom organization paths — without code changes.
    /// </summary>
    private void ExtractDerivedRoots(ProjectTemplate? tpl)
    {
        if (tpl?.Purposes == null) return;
        try
        {
            foreach (var kv in tpl.Purposes)
            {
                var p = kv.Value?.Path;
                if (string.IsNullOrWhiteSpace(p) || !Path.IsPathRooted(p) || kv.Value!.Omitted) continue;

                // Walk ancestors. Capture the first directory that looks like a
                // project container (not an obvious archive); otherwise register
                // the ancestor reached at the third step.
                string? current = Path.GetDirectoryName(p);
                // At most eight ancestors are examined, starting at the binding's parent
                // directory.
                for (int i = 0; i < 8 && !string.IsNullOrWhiteSpace(current); i++)
                {
                    // Names containing Old, Archive or Backup, or starting with "zz", are never
                    // taken as containers. They can still be passed through and registered by the
                    // i == 2 rule below.
                    var name = Path.GetFileName(current) ?? "";
                    bool skip = name.IndexOf("Old",     StringComparison.OrdinalIgnoreCase) >= 0 ||
                                name.IndexOf("Archive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                name.IndexOf("Backup",  StringComparison.OrdinalIgnoreCase) >= 0 ||
                                name.StartsWith("zz",   StringComparison.OrdinalIgnoreCase);
                    if (!skip)
                    {
                        bool isContainer =
                            name.IndexOf("Projects - Documents", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("Prilebex Projects",     StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (name.IndexOf("Projects", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                name.Length <= 20); // guard: only short "Projects XYZ" names
                        if (isContainer)
                        {
                            // The derived set only grows during the process. ClearProjectRootCache
                            // does not empty it, so roots discovered from any template stay
                            // candidates for every matter.
                            lock (_derivedRootsLock) { _derivedContainerRoots.Add(current); }
                            break;
                        }
                    }
                    var parent = Path.GetDirectoryName(current);
                    // Only register fairly short, container-shaped parent chains
                    // (cap so we don't accidentally promote /Users itself).
                    if (i == 2 && !string.IsNullOrWhiteSpace(parent))
                        lock (_derivedRootsLock) { _derivedContainerRoots.Add(parent); }
                    current = parent;
                }
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Returns all candidate matter roots: registered fixed roots for this
    /// matter, registered containers, derived containers and the Documents
    /// root, each combined with the matter name. CANDIDATE roots only — the
    /// template / probe layer is what picks the actual matter root.
    /// </summary>
    private List<string> CollectCandidateRoots(string projectName)
    {
        var candidates = new List<string>();

        try
        {
            foreach (var r in _db.GetProjectRoots())
            {
                if (string.IsNullOrWhiteSpace(r.Path)) continue;
                // A "fixed" root is the matter folder itself and is used only for its own matter
                // name. Any other root type is a container, and the matter name is appended to it.
                if (string.Equals(r.RootType, "fixed", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(r.ProjectName, projectName, StringComparison.OrdinalIgnoreCase))
                        candidates.Add(r.Path);
                }
                else
                {
                    candidates.Add(Path.Combine(r.Path, projectName));
                }
            }
        }
        catch (Exception ex) { Logger.Warn("[FolderTemplate] CollectCandidateRoots: " + ex.Message); }

        // Auto-derived folders from absolute bindings the user already has
        // access to (union across all fallback candidates).
        lock (_derivedRootsLock)
        {
            foreach (var dr in _derivedContainerRoots)
            {
                var combined = Path.Combine(dr, projectName);
                // Derived and Documents candidates are de-duplicated ignoring case. Registered
                // roots are added as they come, even if repeated.
                if (!candidates.Any(c => string.Equals(c, combined, StringComparison.OrdinalIgnoreCase)))
                    candidates.Add(combined);
            }
        }

        var legacyRoot = GetDocumentsRoot();
        if (legacyRoot != null)
        {
            var candidate = Path.Combine(legacyRoot, projectName);
            if (!candidates.Any(c => string.Equals(c, candidate, StringComparison.OrdinalIgnoreCase)))
                candidates.Add(candidate);
        }

        return candidates;
    }

    /// <summary>Public accessor for the local-only candidate roots.</summary>
    public List<string> GetProjectContainerRoots()
    {
        // Every non-fixed registered root that exists locally is a project
        // container, in registration order.
        var containers = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var r in _db.GetProjectRoots())
            {
                if (!string.IsNullOrWhiteSpace(r.Path) &&
                    !string.Equals(r.RootType, "fixed", StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(r.Path) &&
                    seen.Add(r.Path))
                    containers.Add(r.Path);
            }
        }
        catch (Exception ex) { Logger.Warn("[FolderTemplate] GetProjectContainerRoots: " + ex.Message); }

        // Tenant default container (legacy setting written by older app versions).
        var legacyRoot = GetDocumentsRoot();
        if (!string.IsNullOrWhiteSpace(legacyRoot) &&
            Directory.Exists(legacyRoot) &&
            seen.Add(legacyRoot))
            containers.Add(legacyRoot);

        return containers;
    }

    // ========================================================================
    // ABSOLUTE-PATH PROJECT ROOT INFERENCE
    // ========================================================================
    // Forms the basis of the template-independent ResolveProjectRoot fallback.
    // A project root is implied by any folder binding that is an absolute path
    // containing the project name as an ancestor segment. By walking up from
    // such a path until we find a directory whose basename matches the project
    // name, we get the project root — both flat (`Projects - Documents\{Matter}`)
    // and nested (`Projects - Documents\<dir>\{Matter}`) layouts, no hardcoding required.

    private static string? ReadProjectRootFromNotes(ProjectTemplate? tpl)
    {
        if (tpl?.Notes == null) return null;
        if (!tpl.Notes.TryGetValue(ProjectRootNoteKey, out var v) || v == null) return null;
        // Notes values may arrive as a plain string or as a JsonElement, depending on how the
        // template was built. Any other type is treated as absent.
        var s = v is string ss ? ss : (v is JsonElement je && je.ValueKind == JsonValueKind.String ? je.GetString() : null);
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Walk up a path until we find a directory whose basename equals projectName (case-insensitive).
    /// This identifies the project root inside an absolute path that contains it as a segment.
    /// </summary>
    private static string? WalkUpToProjectName(string absolutePath, string projectName)
    {
        try
        {
            var cur = new DirectoryInfo(absolutePath);
            // DirectoryInfo and Parent work on the path text. The matter folder need not exist for
            // the walk, and the caller checks existence separately.
            while (cur != null)
            {
                // Only a whole segment equal to the matter name matches, ignoring case. The
                // deepest such segment is returned, because the walk starts at the leaf.
                if (string.Equals(cur.Name, projectName, StringComparison.OrdinalIgnoreCase))
                    return cur.FullName;
                cur = cur.Parent;
            }
        }
        catch { /* path may not exist or be invalid */ }
        return null;
    }

    /// <summary>
    /// Compute the longest directory-path segment-prefix shared by all the given paths.
    /// Returns null if the set is empty or the paths share no common prefix beyond the root separator.
    /// </summary>
    private static string? LongestCommonDirectoryPrefix(List<string> paths)
    {
        if (paths.Count == 0) return null;
        var split = paths
            .Select(p => p.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            .ToList();
        // Comparison stops at the shortest path's length, so the prefix can never exceed any
        // single input path.
        var minLen = split.Min(s => s.Length);
        var prefix = new List<string>();
        for (int i = 0; i < minLen; i++)
        {
            var seg = split[0][i];
            if (!split.All(s => string.Equals(s[i], seg, StringComparison.OrdinalIgnoreCase))) break;
            prefix.Add(seg);
        }
        if (prefix.Count == 0) return null;
        // Splitting drops empty entries, which loses the leading "\\" of a UNC path, so it is
        // restored here. For example, "\\srv\s\P\a" and "\\srv\s\P\b" give "\\srv\s\P". Only the
        // first path is checked for the UNC prefix.
        return (paths[0].StartsWith(@"\\") ? @"\\" : "") + string.Join(Path.DirectorySeparatorChar, prefix);
    }

    public void ClearProjectRootCache()
    {
        lock (_projectRootCacheLock) _projectRootCache.Clear();
    }

    /// <summary>
    /// The matter root from recorded sources only: this user's pin, the
    /// notes_template project_root key, or an absolute purpose binding that walks
    /// up to the project folder. Never infers from candidate containers; null
    /// when none of those names an existing directory.
    /// </summary>
    public string? ResolveProjectRootStrict(string projectName, Guid projectId = default)
    {
        if (string.IsNullOrWhiteSpace(projectName)) return null;
        if (projectId != Guid.Empty)
        {
            string? pinned = null;
            lock (_myPathLock) _myPathOverrides.TryGetValue(projectId, out pinned);
            if (!string.IsNullOrWhiteSpace(pinned) && Directory.Exists(pinned)) return pinned;
        }

        var tpl = GetEffectiveTemplate(projectId);
        var notesRoot = ReadProjectRootFromNotes(tpl);
        if (!string.IsNullOrWhiteSpace(notesRoot))
        {
            string recorded;
            // A relative notes root is taken under the tenant Documents root. Without a Documents
            // root it fails closed instead of trying other sources.
            if (Path.IsPathRooted(notesRoot))
            {
                recorded = notesRoot;
            }
            else
            {
                var docsRoot = GetDocumentsRoot();
                if (string.IsNullOrWhiteSpace(docsRoot)) return null;
                recorded = Path.Combine(docsRoot,
                    notesRoot.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
            }
            // A notes root that is set but missing returns null without trying the purpose
            // bindings below.
            return Directory.Exists(recorded) ? recorded : null;
        }

        if (tpl?.Purposes != null)
            foreach (var kv in tpl.Purposes)
            {
                var p = kv.Value?.Path;
                if (string.IsNullOrWhiteSpace(p) || kv.Value!.Omitted || !Path.IsPathRooted(p)) continue;
                var walked = WalkUpToProjectName(p, projectName);
                if (walked != null && Directory.Exists(walked)) return walked;
            }

        return null;
    }

    private string? ResolveRelative(string purpose, Guid projectId)
    {
        var tpl = GetEffectiveTemplate(projectId);
        if (tpl == null) return null;

        // 1. Prefer the purpose bindings dictionary — filer-controlled.
        if (tpl.Purposes != null && tpl.Purposes.TryGetValue(purpose, out var binding) && binding != null)
        {
            // An explicit omission stops the lookup. The folders[] fallback below is never
            // consulted for an omitted purpose.
            if (binding.Omitted) return null;

            if (!string.IsNullOrWhiteSpace(binding.Path))
            {
                return binding.Path;
            }
        }

        // 2. Fallback: folders[] entry with matching purpose.
        foreach (var f in tpl.Folders)
            if (string.Equals(f.Purpose, purpose, StringComparison.OrdinalIgnoreCase))
                return f.Path;

        return null;
    }

    /// <summary>True if the named purpose has been explicitly marked omitted=true.</summary>
    public bool IsOmitted(string purpose, Guid projectId = default)
    {
        var tpl = GetEffectiveTemplate(projectId);
        if (tpl?.Purposes == null) return false;
        return tpl.Purposes.TryGetValue(purpose, out var b) && b != null && b.Omitted;
    }

    /// <summary>Project override if one exists, otherwise the tenant default.</summary>
    private ProjectTemplate? GetEffectiveTemplate(Guid projectId)
    {
        ProjectTemplate? result;
        lock (_cacheLock)
        {
            // A cached null override, or no entry at all, means the tenant default is used. Only a
            // real override template replaces it.
            if (projectId != Guid.Empty &&
                _projectOverrides.TryGetValue(projectId, out var ov) && ov != null)
                result = ov;
            else
                result = _tenantTemplate;
        }
        // Auto-discover candidate roots from any absolute bindings. Means a
        // brand-new install or a different user finds the same data just by
        // hitting the bound path once.
        if (result != null) ExtractDerivedRoots(result);
        return result;
    }

    private string? GetDocumentsRoot()
    {
        try
        {
            // The stored root is per tenant and used only if it exists. Otherwise a fixed folder
            // under the user profile is tried.
            var stored = _db.GetSetting($"Tenant.{_tenantId}.DocumentsRoot");
            if (!string.IsNullOrWhiteSpace(stored) && Directory.Exists(stored)) return stored;
        }
        catch { }

        // Read errors from the settings store are swallowed, so a broken setting falls back the
        // same way as a missing one.
        try
        {
            var defaultRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Prilebex Consulting", "Projects - Documents");
            if (Directory.Exists(defaultRoot)) return defaultRoot;
        }
        catch { }

        return null;
    }

    // ========================================================================
    // PROJECT OVERRIDES
    // ========================================================================

        /// <summary>
    /// Load every project override for the tenant in one call and populate the
    /// cache. Call once after LoadAsync at login.
    /// </summary>
    public async Task LoadAllProjectOverridesAsync()
    {
        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var resp = await http.GetAsync(
                $"{SupabaseClient.SupabaseUrl}/rest/v1/project_meta" +
                $"?select=project_id,folder_template_override&tenant_id=eq.{_tenantId}").ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode) return;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return;

            lock (_cacheLock)
            {
                foreach (var row in doc.RootElement.EnumerateArray())
                {
                    if (!row.TryGetProperty("project_id", out var pidEl)) continue;
                    if (!Guid.TryParse(pidEl.GetString(), out var pid)) continue;

                    if (row.TryGetProperty("folder_template_override", out var ov) &&
                        ov.ValueKind != JsonValueKind.Null)
                    {
                        try
                        {
                            var tpl = JsonSerializer.Deserialize<ProjectTemplate>(ov.GetRawText(), _json);
                            _projectOverrides[pid] = tpl;
                        }
                        catch { _projectOverrides[pid] = null; }
                    }
                    else
                    {
                        // Present but NULL → show as "uses tenant default".
                        _projectOverrides[pid] = null;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[FolderTemplate] LoadAllProjectOverridesAsync failed: " + ex.Message);
        }
    }

        /// <summary>
    /// Traffic-light status combining tenant default + per-project override.
    /// </summary>
    public FilingBindingStatus ComputeFilingStatus(Guid projectId)
    {
        ProjectTemplate? tenant;
        bool haveOverrideEntry;
        ProjectTemplate? @override;
        lock (_cacheLock)
        {
            tenant = _tenantTemplate;
            haveOverrideEntry = _projectOverrides.TryGetValue(projectId, out @override);
        }

        // No override data loaded yet for this project.
        if (!haveOverrideEntry) return FilingBindingStatus.Unknown;

        // Override exists: null = "uses tenant default", a real template = custom override.
        if (@override == null)
        {
            // An explicit inherit with no tenant template loaded is Red, since nothing usable is
            // bound.
            return tenant == null ? FilingBindingStatus.Red : FilingBindingStatus.UsesTenantDefault;
        }

        // Custom override state is EXPLICIT; it does not fall back to a
        // positional tenant-default purpose.
        if (@override.Purposes == null || @override.Purposes.Count == 0)
            return FilingBindingStatus.Orange;

        int missing = 0;
        int bound = 0;
        foreach (var kv in @override.Purposes)
        {
            if (kv.Value == null || kv.Value.Omitted) continue;
            // Omitted and null bindings count as neither missing nor bound. An override whose
            // purposes are all omitted therefore ends as Red.
            if (string.IsNullOrWhiteSpace(kv.Value.Path)) { missing++; }
            else bound++;
        }

        if (missing == 0 && bound > 0) return FilingBindingStatus.Green;   // custom, complete
        if (bound > 0) return FilingBindingStatus.Orange;                   // partial custom
        return FilingBindingStatus.Red;                                     // nothing usable
    }

    /// <summary>Counts for the editor summary (bound / total non-omitted purposes).</summary>
    public (int bound, int total) ComputeFilingCounts(Guid projectId)
    {
        ProjectTemplate? tpl;
        bool hasOverride;
        ProjectTemplate? ov;
        lock (_cacheLock) { tpl = _tenantTemplate; hasOverride = _projectOverrides.TryGetValue(projectId, out ov); }
        // Counts are (0, 0) until this project's override entry is loaded, even when a tenant
        // template exists.
        if (!hasOverride) return (0, 0);

        // An inherit entry counts the tenant template, and a real override counts only itself.
        return CountBoundPurposes(ov ?? tpl);
    }

    internal sealed record ProjectOverrideReadResult(bool Success, ProjectTemplate? Override, string? Error);

    internal static ProjectOverrideReadResult ParseProjectOverrideResponse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A response with more than one row is rejected rather than taking the first, because
            // a second row would make the override for this project ambiguous. An empty array is
            // not an error: it falls through to the next check and counts as "no override", so the
            // tenant default applies.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() > 1)
                return new(false, null, "The response was not one unambiguous array row.");
            if (doc.RootElement.GetArrayLength() == 0)
                return new(true, null, null);
            var row = doc.RootElement[0];
            var properties = row.ValueKind == JsonValueKind.Object
                ? row.EnumerateObject().ToArray() : Array.Empty<JsonProperty>();
            // The row must have exactly one property, named folder_template_override, matching the
            // select in LoadProjectOverrideAsync. Any other shape fails, so a changed query or
            // schema surfaces as an error instead of being read as "inherit".
            if (properties.Length != 1 ||
                !string.Equals(properties[0].Name, "folder_template_override", StringComparison.Ordinal))
                return new(false, null, "The response row did not have the expected shape.");
            var ov = properties[0].Value;
            // A JSON null is a successful read meaning explicit inherit. Only an object is parsed
            // as a template; strings, numbers and arrays are rejected.
            if (ov.ValueKind == JsonValueKind.Null) return new(true, null, null);
            if (ov.ValueKind != JsonValueKind.Object)
                return new(false, null, "The project override was not an object or null.");
            var template = JsonSerializer.Deserialize<ProjectTemplate>(ov.GetRawText(), _json);
            // Deserialize can return null even for an object. That is reported as a failure so a
            // Success result with a null Override only ever means inherit.
            return template == null
                ? new(false, null, "The project override was null after parsing.")
                : new(true, template, null);
        }
        catch (JsonException ex)
        {
            return new(false, null, "The response was malformed JSON: " + ex.Message);
        }
    }

        /// <summary>
    /// Load (or refresh) ONE project's override into the shared cache.
    /// Absent/NULL means the tenant default applies. Idempotent.
    /// </summary>
    public async Task<bool> LoadProjectOverrideAsync(Guid projectId)
    {
        if (projectId == Guid.Empty) return false;

        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();
            var resp = await http.GetAsync(
                $"{SupabaseClient.SupabaseUrl}/rest/v1/project_meta" +
                $"?project_id=eq.{projectId}&select=folder_template_override").ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[FolderTemplate] LoadProjectOverrideAsync({projectId}) returned HTTP {(int)resp.StatusCode}.");
                return false;
            }

            var result = ParseProjectOverrideResponse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (!result.Success)
            {
                Logger.Warn($"[FolderTemplate] LoadProjectOverrideAsync({projectId}) rejected its response: {result.Error}");
                return false;
            }

            lock (_cacheLock)
            {
                // Null is stored on purpose. It records that this project was loaded and inherits,
                // which status reporting distinguishes from "not loaded".
                _projectOverrides[projectId] = result.Override; // null = explicit inherit
            }
            // The effective template may have changed, and cached roots were inferred from the old
            // one.
            ClearProjectRootCache();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[FolderTemplate] LoadProjectOverrideAsync({projectId}) failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Template JSON uses snake_case names, so the same options must be used for every template
    /// deserialised here.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Bound / total non-omitted purposes of a template.</summary>
    internal static (int bound, int total) CountBoundPurposes(ProjectTemplate? t)
    {
        int a = 0; int b = 0;
        if (t?.Purposes != null)
        {
            foreach (var kv in t.Purposes)
            {
                if (kv.Value == null || kv.Value.Omitted) continue;
                b++;
                bool hasPath = !string.IsNullOrWhiteSpace(kv.Value.Path);
                // Emails needs BOTH the Outlook source + saved-email folder.
                if (string.Equals(kv.Key, "emails", StringComparison.OrdinalIgnoreCase))
                {
                    // The "emails" purpose counts as bound only when both its path and
                    // OutlookSource are set. It still always counts toward the total. For example,
                    // three non-omitted purposes with emails missing its source give (2, 3).
                    if (hasPath && !string.IsNullOrWhiteSpace(kv.Value.OutlookSource)) a++;
                }
                else if (hasPath) a++;
            }
        }
        return (a, b);
    }

    /// <summary>
    /// The numeric values are fixed explicitly, so reordering members does not change any stored or
    /// compared value.
    /// </summary>
    public enum FilingBindingStatus
    {
        Green = 0,
        Orange = 1,
        Red = 2,
        UsesTenantDefault = 3,
        Unknown = 4,
    }
}
