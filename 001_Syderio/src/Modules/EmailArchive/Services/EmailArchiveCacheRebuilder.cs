using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Services
{
    /// <summary>
    /// Rebuilds the email-archive cache (<see cref="SyderioDatabase.UpsertFolderMappingFromCache"/>)
    /// from the cloud-synced purposes.emails bindings of every project, merged with this machine's local
    /// email sources. Each live binding is resolved through the folder templates to its project's emails
    /// folder. Writes only this machine's cache, nothing cloud.
    /// A mapping with no live binding is weighed before it demotes (see <see cref="DecideNotLiveLink"/>):
    /// a folder whose project moved is re-adopted; only an unclaimed one is marked an orphan.
    ///
    /// Also: the one-shot v1 → v2 migration that folds project-scoped legacy mappings into their project's folder_template_override.
    /// </summary>
    internal static class EmailArchiveCacheRebuilder
    {
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Rebuild the local cache from the live bindings; returns the number of live bindings written
        /// (0 on failure). Mappings no live binding confirmed are kept, re-linked or orphaned.
        /// </summary>
        public static async Task<int> RebuildAsync(
            SyderioDatabase db, SupabaseClient supabase,
            FolderTemplateService folderTemplates, ProjectNameLookup projectNames,
            OutlookArchiver? archiver, Guid tenantId, Func<Guid, bool>? isUserOnProject = null)
        {
            try
            {
                var bindings = await FetchEmailBindingsAsync(supabase, tenantId).ConfigureAwait(false);
                // A project with a blank source from the cloud gets no entry, so the loop below
                // can still supply one for it from this machine.
                var merged = new Dictionary<Guid, string>();
                foreach (var (projectId, source) in bindings)
                {
                    if (!string.IsNullOrWhiteSpace(source))
                        merged[projectId] = source;
                }

                // This machine's own sources win over the cloud bindings.
                var localSources = db.GetLocalEmailSources();
                // Applied after the cloud bindings so a local source replaces the cloud one for
                // the same project id.
                foreach (var kv in localSources)
                    merged[kv.Key] = kv.Value;

                // Case-insensitive keys so a live source differing only in case finds its cached
                // row and keeps its archive date and ignore flag. Two cached rows whose paths
                // differ only in case would make ToDictionary throw, and the catch below returns
                // 0.
                var existing = db.GetAllFolderMappings()
                    .ToDictionary(m => m.OutlookPath, StringComparer.OrdinalIgnoreCase);
                // Own stores get both the stored list and the stores of the local sources, so
                // aliases can be built even when the stored list is empty or unreadable.
                var liveLinks = BuildLiveLinks(merged, LoadOwnMailboxStores(db, localSources.Values),
                    isUserOnProject ?? DefaultIsUserOnProject(projectNames));

                // Shares the case-insensitive comparer with existing, so a live path shields its
                // cached row from the not-live pass whatever its casing.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Filled only by live bindings whose email folder lies under the project root; it
                // is the candidate list for re-adopting moved folders.
                var liveProjects = new List<(string ProjectTail, string EmailPath)>();
                int count = 0;

                foreach (var (projectId, outlookSource) in liveLinks)
                {
                    if (string.IsNullOrWhiteSpace(outlookSource))
                        continue;

                    // Loads the per-project override before resolving, so ResolvePath sees that
                    // project's own template and not only the tenant default.
                    await folderTemplates.LoadProjectOverrideAsync(projectId).ConfigureAwait(false);
                    var name = projectNames.GetName(projectId);
                    var diskPath = folderTemplates.ResolvePath(name, "emails", projectId);
                    // A project whose template gives no emails folder is skipped; it is not
                    // counted, and its cached row is judged by the not-live pass below.
                    if (string.IsNullOrWhiteSpace(diskPath))
                        continue;

                    // ProjectTail may give null; the binding is still written, it only can't be a
                    // re-adoption target.
                    var tail = EmailLinkMatching.ProjectTail(diskPath, folderTemplates.ResolveProjectRoot(name, projectId));
                    if (tail != null)
                        liveProjects.Add((tail, diskPath));

                    existing.TryGetValue(outlookSource, out var known);
                    // The cached spelling wins over the source's casing, so the upsert hits the
                    // existing row instead of adding a near-duplicate.
                    var outlookPath = known?.OutlookPath ?? outlookSource;
                    // Without an archiver the folder can't be checked; a known row keeps its flag
                    // and a new one is assumed resolved.
                    var resolved = archiver == null
                        ? known?.IsResolved ?? true
                        : archiver.FolderExists(outlookPath);

                    db.UpsertFolderMappingFromCache(new FolderMapping
                    {
                        OutlookPath = outlookPath,
                        OutlookName = LeafName(outlookPath),
                        DiskPath = diskPath,
                        LastArchiveDate = known?.LastArchiveDate,
                        IsResolved = resolved,
                        IsIgnored = known?.IsIgnored ?? false
                    });
                    // Records the path actually written, so the not-live pass skips it.
                    seen.Add(outlookPath);
                    count++;
                }

                foreach (var (outlookPath, mapping) in existing)
                {
                    if (seen.Contains(outlookPath))
                        continue;

                    // Directory.Exists is passed in so the decision can be tested without touching
                    // disk.
                    var (action, readoptPath) = DecideNotLiveLink(mapping, Directory.Exists, liveProjects);
                    switch (action)
                    {
                        // Ignored or already-orphaned rows are left alone to avoid needless
                        // writes.
                        case NotLiveLinkAction.KeepAsIs:
                            break;
                        case NotLiveLinkAction.Keep:
                            // Keep clears a stale orphan flag, since the folder is on disk again.
                            if (mapping.IsOrphan)
                                db.MarkFolderMappingOrphan(mapping.Id, false);
                            break;
                        case NotLiveLinkAction.Readopt:
                            db.UpsertFolderMappingFromCache(new FolderMapping
                            {
                                OutlookPath = mapping.OutlookPath,
                                OutlookName = mapping.OutlookName,
                                DiskPath = readoptPath,
                                LastArchiveDate = mapping.LastArchiveDate,
                                IsResolved = mapping.IsResolved,
                                IsIgnored = false
                            });
                            Logger.Info($"[EmailArchive] Re-linked '{mapping.OutlookName}' to its project's current email folder ({readoptPath}).");
                            break;
                        default:
                            // Only writes when the flag would change.
                            if (!mapping.IsOrphan)
                                db.MarkFolderMappingOrphan(mapping.Id, true);
                            break;
                    }
                }

                // Written only on success, so a failed rebuild leaves the cache stale and
                // IsCacheStale keeps asking for another try. The round-trip "O" format is what
                // IsCacheStale parses back.
                db.SetSetting("EmailArchive.LastCacheRebuild", DateTime.UtcNow.ToString("O"));
                Logger.Info($"[EmailArchive] Cache rebuilt from filing template: {count} live bindings.");
                return count;
            }
            catch (Exception ex)
            {
                Logger.Warn("[EmailArchive] Cache rebuild failed: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Fold every project-scoped mapping that lacks migrated=true into the matching project's
        /// <c>folder_template_override.purposes.emails</c>, mark it migrated locally, set the one-shot
        /// <c>EmailArchiveMigrationV1</c> setting. Needs an active session (write-back is per-tenant RLS).
        /// Idempotent — safe to call on every startup; the setting makes it a no-op after the first run.
        /// </summary>
        public static async Task RunMigrationIfNeededAsync(
            SyderioDatabase db, SupabaseClient supabase,
            FolderTemplateService folderTemplates, ProjectNameLookup projectNames,
            Guid tenantId, bool isOwner)
        {
            // Once the setting is "true" the migration never runs again, even for rows skipped by
            // a non-owner or a failed write.
            if (string.Equals(db.GetSetting("EmailArchiveMigrationV1"), "true", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                // Rows with no disk path have nothing to fold. Ignored rows stay as they are and
                // are never marked migrated.
                var rows = db.GetAllFolderMappings()
                    .Where(m => !m.Migrated && !m.IsIgnored && !string.IsNullOrEmpty(m.DiskPath))
                    .ToList();
                int folded = 0, orphaned = 0, skipped = 0;

                foreach (var row in rows)
                {
                    // Legacy rows are matched to a project by the Outlook folder's leaf name, e.g.
                    // "Inbox\Projects\Acme" looks up "Acme".
                    var projectName = LeafName(row.OutlookPath);
                    var projectId = projectNames.TryGetIdByName(projectName);
                    if (projectId == null || !isOwner)
                    {
                        // Orphan if the project vanished from the cloud; skip for non-owners (they can't write).
                        if (projectId == null)
                        {
                            db.MarkFolderMappingOrphan(row.Id, true);
                            // Marked migrated too, so a later run without the setting won't fold
                            // it again.
                            db.MarkFolderMappingMigrated(row.Id, true);
                            orphaned++;
                        }
                        else
                            skipped++;
                        continue;
                    }

                    // Store as tenant-relative path when possible (portability).
                    var name = projectNames.GetName(projectId.Value);
                    // Guid.Empty resolves the root from the name alone, before any project
                    // override applies.
                    var root = folderTemplates.ResolveProjectRoot(name, Guid.Empty);
                    var relativeDisk = row.DiskPath ?? "";
                    if (root != null && row.DiskPath != null
                        && row.DiskPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        // E.g. root "D:\P\Acme" and disk "D:\P\Acme\Mail\In" give "Mail/In". A
                        // path outside the root is stored absolute.
                        relativeDisk = row.DiskPath.Substring(root.Length)
                            .TrimStart('\\', '/')
                            .Replace('\\', '/');
                    }

                    // A failed fetch skips the row, so a new template is only used when the
                    // project has no override.
                    ProjectTemplate? existing;
                    try
                    {
                        existing = await FetchExistingOverrideAsync(supabase, projectId.Value).ConfigureAwait(false);
                    }
                    catch
                    {
                        skipped++;
                        continue;
                    }
                    var merged = existing ?? new ProjectTemplate
                    {
                        Version = 2,
                        Starter = "ai-custom",
                        Folders = new List<TemplateFolder>(),
                        Purposes = new Dictionary<string, PurposeBinding>()
                    };
                    // An override read from the cloud may lack purposes.
                    merged.Purposes ??= new Dictionary<string, PurposeBinding>();
                    // Only the emails binding is replaced; other purposes and folders in the
                    // override are kept.
                    merged.Purposes["emails"] = new PurposeBinding
                    {
                        Path = relativeDisk,
                        OutlookSource = row.OutlookPath,
                        SetBy = "email-archive-migration",
                        SetAt = DateTime.UtcNow
                    };

                    var mergedJson = JsonSerializer.Serialize(merged, JsonOpts);
                    if (await UpsertProjectOverrideAsync(supabase, tenantId, projectId.Value, mergedJson).ConfigureAwait(false))
                    {
                        db.MarkFolderMappingMigrated(row.Id, true);
                        folded++;
                    }
                    else
                    {
                        skipped++;
                    }
                }

                // Set even when rows were skipped, so skipped rows are not retried on a later
                // startup.
                db.SetSetting("EmailArchiveMigrationV1", "true");
                Logger.Info($"[EmailArchive] One-shot v1 migration done: {folded} folded into overrides, " +
                            $"{orphaned} orphaned, {skipped} skipped (non-owner / cloud-write failed).");
            }
            catch (Exception ex)
            {
                Logger.Warn("[EmailArchive] Migration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Read every project_meta override for the tenant whose purposes.emails exists and extract
        /// (project_id, outlook_source) pairs. Cheap — a single GET with a JSON projection client-side.
        /// </summary>
        private static async Task<List<(Guid projectId, string outlookSource)>> FetchEmailBindingsAsync(
            SupabaseClient supabase, Guid tenantId)
        {
            var results = new List<(Guid, string)>();
            try
            {
                using var http = supabase.CreateAuthenticatedHttp();
                var url = "/rest/v1/project_meta" +
                          $"?tenant_id=eq.{tenantId}&folder_template_override=not.is.null" +
                          "&select=project_id,folder_template_override";
                var resp = await http.GetAsync(url).ConfigureAwait(false);
                // Any failure yields an empty list, so the rebuild relies on local sources alone
                // and the cached mappings go through the not-live pass.
                if (!resp.IsSuccessStatusCode) return results;

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return results;

                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    // Each level is checked for kind before descending; a row with a malformed
                    // override is skipped instead of failing the whole fetch.
                    if (!el.TryGetProperty("project_id", out var pidEl)) continue;
                    var pidStr = pidEl.GetString();
                    if (!Guid.TryParse(pidStr, out var projectId)) continue;

                    if (!el.TryGetProperty("folder_template_override", out var overrideEl)) continue;
                    if (overrideEl.ValueKind == JsonValueKind.Null) continue;
                    if (!overrideEl.TryGetProperty("purposes", out var purposesEl)) continue;
                    if (purposesEl.ValueKind != JsonValueKind.Object) continue;
                    if (!purposesEl.TryGetProperty("emails", out var emailEl)) continue;
                    if (emailEl.ValueKind != JsonValueKind.Object) continue;
                    if (!emailEl.TryGetProperty("outlook_source", out var outlookEl)) continue;
                    if (outlookEl.ValueKind != JsonValueKind.String) continue;
                    var source = outlookEl.GetString();
                    if (string.IsNullOrWhiteSpace(source)) continue;

                    results.Add((projectId, source));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("[EmailArchive] FetchEmailBindingsAsync failed: " + ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Read the existing folder_template_override for a project (or null if there isn't one).
        /// Used by the migration when folding a legacy row into a project that already has an override.
        /// </summary>
        private static async Task<ProjectTemplate?> FetchExistingOverrideAsync(
            SupabaseClient supabase, Guid projectId)
        {
            try
            {
                using var http = supabase.CreateAuthenticatedHttp();
                var url = "/rest/v1/project_meta" +
                          $"?project_id=eq.{projectId}&select=folder_template_override";
                var resp = await http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"status {(int)resp.StatusCode}");

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(body);
                // An empty array means the project has no project_meta row yet.
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                    return null;

                var row = doc.RootElement[0];
                if (!row.TryGetProperty("folder_template_override", out var overrideEl)) return null;
                if (overrideEl.ValueKind == JsonValueKind.Null) return null;
                return JsonSerializer.Deserialize<ProjectTemplate>(overrideEl.GetRawText(), JsonOpts);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[EmailArchive] FetchExistingOverrideAsync({projectId}) failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// UPSERT (tenant_id, project_id) → folder_template_override on project_meta, just for the one
        /// column — does NOT touch name/archived, so existing project-meta rows keep their other fields.
        /// </summary>
        private static async Task<bool> UpsertProjectOverrideAsync(
            SupabaseClient supabase, Guid tenantId, Guid projectId, string overrideJson)
        {
            // An empty tenant id would write a row no tenant owns; treated as a failed write so
            // the row stays unmigrated.
            if (tenantId == Guid.Empty) return false;
            try
            {
                using var http = supabase.CreateAuthenticatedHttp();
                // merge-duplicates plus on_conflict makes the POST an upsert on (tenant_id,
                // project_id).
                http.DefaultRequestHeaders.Add("Prefer", "resolution=merge-duplicates,return=minimal");
                // overrideJson is embedded raw, so it must already be a valid JSON object.
                var body = $"{{\"tenant_id\":\"{tenantId}\",\"project_id\":\"{projectId}\",\"folder_template_override\":{overrideJson}}}";
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                var url = "/rest/v1/project_meta?on_conflict=tenant_id,project_id";
                var resp = await http.PostAsync(url, content).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var err = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Warn($"[EmailArchive] Upsert override failed ({(int)resp.StatusCode}): {err}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("[EmailArchive] UpsertProjectOverrideAsync failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// KeepAsIs writes nothing; Keep only clears an orphan flag; Readopt rewrites the disk
        /// path; Orphan sets the orphan flag.
        /// </summary>
        internal enum NotLiveLinkAction { KeepAsIs, Keep, Readopt, Orphan }

        /// <summary>
        /// Decide the fate of a mapping that no live binding confirmed this rebuild (first matching rule wins):
        /// a user-ignored mapping is left as is; a never-resolved, never-archived mapping is marked an orphan
        /// (left as is if it already is one); a folder still on disk keeps; a folder that can be traced to a
        /// live project's current email folder (<paramref name="liveProjects"/>) is re-adopted there;
        /// anything else is marked an orphan (left as is if it already is one).
        /// </summary>
        internal static (NotLiveLinkAction Action, string? ReadoptPath) DecideNotLiveLink(
            FolderMapping row, Func<string, bool> directoryExists,
            IReadOnlyList<(string ProjectTail, string EmailPath)> liveProjects)
        {
            if (row.IsIgnored)
                return (NotLiveLinkAction.KeepAsIs, null);

            // Never resolved to a real folder and never archived to: nothing was ever filed under this entry.
            if (!row.IsResolved && string.IsNullOrWhiteSpace(row.LastArchiveDate))
                return (row.IsOrphan ? NotLiveLinkAction.KeepAsIs : NotLiveLinkAction.Orphan, null);

            // Folder still on disk — keep it.
            if (!string.IsNullOrWhiteSpace(row.DiskPath) && directoryExists(row.DiskPath))
                return (NotLiveLinkAction.Keep, null);

            // Only tried once the old folder is gone; the target must exist on disk too.
            var adoptTarget = EmailLinkMatching.FindAdoptionTarget(row.DiskPath, liveProjects);
            if (adoptTarget != null && directoryExists(adoptTarget))
                return (NotLiveLinkAction.Readopt, adoptTarget);

            return (row.IsOrphan ? NotLiveLinkAction.KeepAsIs : NotLiveLinkAction.Orphan, null);
        }

        /// <summary>
        /// True once the last successful rebuild is more than 24 hours old (or has never run).
        /// </summary>
        public static bool IsCacheStale(SyderioDatabase db)
        {
            var last = db.GetSetting("EmailArchive.LastCacheRebuild");
            if (string.IsNullOrWhiteSpace(last)) return true;
            // An unparsable value counts as stale, forcing a rebuild that rewrites it.
            if (!DateTime.TryParse(last, null, DateTimeStyles.RoundtripKind, out var t)) return true;
            return DateTime.UtcNow - t.ToUniversalTime() > TimeSpan.FromHours(24);
        }

        /// <summary>
        /// The merged (project, outlook source) bindings as live links, plus — for projects the user is on —
        /// the same folder's alias in the user's own mailbox stores.
        /// </summary>
        internal static List<(Guid ProjectId, string OutlookSource)> BuildLiveLinks(
            IReadOnlyDictionary<Guid, string> merged, IReadOnlyCollection<string> ownStores,
            Func<Guid, bool>? isUserOnProject)
        {
            var links = merged
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                .Select(kv => (kv.Key, kv.Value))
                .ToList();
            // With no way to check membership or no own stores, only the merged bindings are live.
            if (isUserOnProject == null || ownStores.Count == 0)
                return links;

            // Seeded with every source, so an alias already bound to some project is never added a
            // second time.
            var known = new HashSet<string>(links.Select(l => l.Item2), StringComparer.OrdinalIgnoreCase);
            // Iterates a copy because aliases are appended to links inside the loop.
            foreach (var (projectId, source) in links.ToList())
            {
                var alias = EmailLinkMatching.OwnMailboxAlias(source, ownStores);
                if (alias == null || known.Contains(alias))
                    continue;

                bool onProject;
                // A failing membership check counts as not on the project and does not stop the
                // rebuild.
                try { onProject = isUserOnProject(projectId); }
                catch { onProject = false; }

                if (onProject)
                {
                    links.Add((projectId, alias));
                    known.Add(alias);
                }
            }
            return links;
        }

        /// <summary>
        /// The user's own mailbox stores: the stored list plus the stores of this machine's local sources.
        /// </summary>
        internal static List<string> LoadOwnMailboxStores(SyderioDatabase db, IEnumerable<string> localSourcePaths)
        {
            var stores = new List<string>();
            try
            {
                var json = db.GetSetting("EmailArchive.OwnMailboxStores");
                if (!string.IsNullOrWhiteSpace(json))
                    stores.AddRange(JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>());
            }
            catch (Exception ex)
            {
                Logger.Warn("[EmailArchive] Own mailbox list unreadable: " + ex.Message);
            }

            foreach (var path in localSourcePaths)
                stores.Add(OutlookArchiver.StoreOf(path));

            // StoreOf can give blanks, and a store may appear in both lists.
            return stores
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static Func<Guid, bool>? DefaultIsUserOnProject(ProjectNameLookup projectNames)
        {
            try
            {
                var timesheetSync = (System.Windows.Application.Current as App)?.TimesheetSync;
                if (timesheetSync == null)
                    return null;

                var assigned = timesheetSync.GetAssignedProjects()
                    .Select(p => p.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // No assignments means null, which turns off aliasing, not a check that always
                // fails.
                if (assigned.Count == 0)
                    return null;

                // Membership is by project name, not id, matched case-insensitively.
                return projectId => assigned.Contains(projectNames.GetName(projectId));
            }
            catch (Exception ex)
            {
                Logger.Warn("[EmailArchive] Project assignments unavailable for own-mailbox links: " + ex.Message);
                return null;
            }
        }

        private static string LeafName(string outlookPath)
        {
            if (string.IsNullOrEmpty(outlookPath))
                return "";
            // No backslash means the whole path is the leaf.
            var idx = outlookPath.LastIndexOf('\\');
            return idx >= 0 ? outlookPath.Substring(idx + 1) : outlookPath;
        }
    }
}
