/*
 * Builds a case-insensitive set of Outlook folder paths whose links point only at archived
 * projects. LoadAsync reads every named project from the app's timesheet sync and converts each
 * into its name, id and resolved email and root paths. It then passes the archived and active
 * lists, with the database's saved local email sources, to Find. LoadAsync returns an empty set
 * when the app or sync is unavailable, when no project is inactive, or when anything throws.
 * Folder-template overrides are loaded before any path is resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Services;

/// <summary>
/// Finds Outlook folder links that belong only to archived projects. A link
/// matches a project when the locally saved email source for the project's id
/// is that folder, or when the folder resolves to the project's own paths.
/// Links that also match an active project are never reported.
/// </summary>
internal static class ArchivedProjectEmailLinks
{
    internal sealed record ProjectPaths(string Name, Guid Id, string? EmailsDisk, string? Root);

    internal static HashSet<string> Find(
        IReadOnlyList<FolderMapping> mappings,
        IReadOnlyList<ProjectPaths> archived,
        IReadOnlyList<ProjectPaths> active,
        IReadOnlyDictionary<Guid, string> localSources)
    {
        // Paths that differ only in letter case count as a single link.
        var links = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (archived.Count == 0) return links;

        bool MatchesProject(FolderMapping m, ProjectPaths p)
        {
            // A project with Guid.Empty as its id skips the saved-source check and is judged by
            // its resolved paths alone.
            if (p.Id != Guid.Empty &&
                localSources.TryGetValue(p.Id, out var savedPath) &&
                string.Equals(savedPath, m.OutlookPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // An exception from the path audit counts as no match, so one bad project cannot abort
            // the scan.
            try { return EmailProjectLinkAudit.MatchesProjectPath(m, p.EmailsDisk, p.Root); }
            catch { return false; }
        }

        // A folder saved for archived project A that also resolves to active project B's root is
        // left out.
        foreach (var m in mappings)
            if (archived.Any(p => MatchesProject(m, p)) &&
                !active.Any(p => MatchesProject(m, p)))
                links.Add(m.OutlookPath);

        return links;
    }

    internal static async Task<HashSet<string>> LoadAsync(
        SyderioDatabase db, IReadOnlyList<FolderMapping> mappings)
    {
        try
        {
            if (System.Windows.Application.Current is not App app ||
                app.TimesheetSync is not { } sync)
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            var all = sync.GetAllProjectsIncludingInactive()
                .Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToList();
            // With no inactive project, no link can belong only to an archived one.
            if (!all.Any(p => !p.Active))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A failure here is ignored, and paths are still resolved.
            try
            {
                if (app.FolderTemplates is { } templates)
                    await templates.LoadAllProjectOverridesAsync();
            }
            catch { }

            ProjectPaths FromMirror(SharedProject p)
            {
                // A missing lookup or an unknown name yields Guid.Empty.
                var id = app.ProjectNameLookup?.TryGetIdByName(p.Name) ?? Guid.Empty;
                string? emailsDisk = null;
                string? root = null;
                // If resolving either path fails, any value still unset stays null.
                try
                {
                    emailsDisk = app.FolderTemplates?.ResolvePath(p.Name, "emails", id);
                    root = app.FolderTemplates?.ResolveProjectRoot(p.Name, id);
                }
                catch { }
                return new ProjectPaths(p.Name, id, emailsDisk, root);
            }

            var archived = all.Where(p => !p.Active)
                .Select(FromMirror).ToList();
            var active = all.Where(p => p.Active)
                .Select(FromMirror).ToList();
            return Find(mappings, archived, active, db.GetLocalEmailSources());
        }
        catch (Exception ex)
        {
            // Safety: failing to read the mirror means backing up every link.
            Logger.Warn("[EmailArchive] Could not read archived projects; backing up every link: " + ex.Message);
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
