/*
 * Builds a per-project report of whether the email folder link works on this PC. LoadAsync gathers
 * project names from the timesheet sync, either assigned projects only or all shared ones,
 * de-duplicated case-insensitively and sorted. It then refreshes the folder template overrides,
 * loads the non-ignored folder mappings and hands everything to Evaluate, together with delegates
 * for duplicate marks and path resolution. Evaluate picks a matching mapping for each project and
 * turns its flags and disk state into one status row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Data;

namespace Syderio.Modules.EmailArchive.Services;

public static class EmailProjectLinkAudit
{
    /// <summary>
    /// Compares full paths with trailing separators removed and ignores case: parent "C:\P\" and
    /// child "C:\P\Emails" become "C:\P" and "C:\P\Emails", which starts with "C:\P\", so the
    /// result is true; "C:\P2" does not, so the extra separator keeps sibling folders from
    /// matching.
    /// </summary>
    internal static bool IsPathAtOrUnder(string parent, string child)
    {
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(child))
            return false;

        var p = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var c = Path.GetFullPath(child).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(p, c, StringComparison.OrdinalIgnoreCase))
            return true;
        return c.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A mapping matches when its disk path equals the resolved emails folder or lies at or under
    /// the project root; a blank root makes the second test false.
    /// </summary>
    internal static bool MatchesProjectPath(Syderio.Models.FolderMapping mapping, string emailsDisk, string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(mapping.DiskPath))
            return false;

        if (!string.IsNullOrWhiteSpace(emailsDisk)
            && string.Equals(Path.GetFullPath(mapping.DiskPath), Path.GetFullPath(emailsDisk), StringComparison.OrdinalIgnoreCase))
            return true;

        return IsPathAtOrUnder(projectRoot, mapping.DiskPath);
    }

    public static async Task<IReadOnlyList<EmailProjectLinkStatus>> LoadAsync(
        SyderioDatabase db, bool assignedProjectsOnly)
    {
        // With no App instance or no sync service, the audit returns an empty list rather than
        // failing.
        if (Application.Current is not App app || app.TimesheetSync is not { } sync)
            return Array.Empty<EmailProjectLinkStatus>();

        var projects = (assignedProjectsOnly
                ? sync.GetAssignedProjects().Select(p => p.Name)
                : sync.SharedProjectNames())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Failures while loading overrides are ignored, so the audit still runs on whatever
        // templates are already loaded.
        if (app.FolderTemplates != null)
        {
            try
            {
                await app.FolderTemplates.LoadAllProjectOverridesAsync();
            }
            catch
            {
            }
        }

        var mappings = db.GetAllFolderMappings().Where(m => !m.IsIgnored).ToList();

        return Evaluate(
            projects,
            mappings,
            markedDuplicateOf: projectName => Syderio.Services.ProjectDuplicateMarks.MarkedAs(db, projectName),
            resolvePaths: projectName =>
            {
                // When no id is found for the name, Guid.Empty is passed to the resolvers.
                var projectId = app.ProjectNameLookup?.TryGetIdByName(projectName);
                var emailsDisk = app.FolderTemplates?.ResolvePath(
                    projectName, "emails", projectId ?? Guid.Empty);
                var projectRoot = app.FolderTemplates?.ResolveProjectRoot(
                    projectName, projectId ?? Guid.Empty);
                return (emailsDisk, projectRoot);
            });
    }

    internal static IReadOnlyList<EmailProjectLinkStatus> Evaluate(
        IReadOnlyList<string> projects,
        IReadOnlyList<Syderio.Models.FolderMapping> mappings,
        Func<string, string?> markedDuplicateOf,
        Func<string, (string? EmailsDisk, string? ProjectRoot)> resolvePaths)
    {
        var rows = new List<EmailProjectLinkStatus>(projects.Count);
        foreach (var projectName in projects)
        {
            var markedAs = markedDuplicateOf(projectName);
            // A project marked as a duplicate gets an informational row: not working, but not
            // flagged as needing attention.
            if (markedAs != null)
            {
                rows.Add(new EmailProjectLinkStatus(
                    projectName,
                    Mapping: null,
                    IsWorking: false,
                    IsDiskMissing: false,
                    RequiresAttention: false,
                    StatusLine: $"Marked as a duplicate of \"{markedAs}\" - not linked separately."));
                continue;
            }

            var (emailsDisk, projectRoot) = resolvePaths(projectName);
            var matching = mappings.Where(m => MatchesProjectPath(m, emailsDisk, projectRoot)).ToList();
            // Prefers a matching mapping that is fully usable; otherwise it takes the first match
            // so that the status can explain what is wrong with it.
            var mapping = matching.FirstOrDefault(m =>
                           m.IsMapped && !m.IsOrphan && m.IsResolved && Directory.Exists(m.DiskPath))
                       ?? matching.FirstOrDefault();
            var works = mapping != null
                        && mapping.IsMapped
                        && !mapping.IsOrphan
                        && mapping.IsResolved
                        && !string.IsNullOrWhiteSpace(mapping.DiskPath)
                        && Directory.Exists(mapping.DiskPath);
            // True only for a resolved, non-orphan mapping whose disk path is blank or no longer
            // exists.
            var staleOrUnresolved = mapping != null && !mapping.IsOrphan && mapping.IsResolved
                                    && (string.IsNullOrWhiteSpace(mapping.DiskPath) ||
                                        !Directory.Exists(mapping.DiskPath));

            // Checks run in this order: working, no mapping, orphan, unresolved, missing folder;
            // the last fallback covers a resolved mapping with an existing folder whose IsMapped
            // is false.
            var statusText = works
                ? "Email link works on this PC."
                : mapping == null
                    ? "No email link is set up for this project on this PC."
                    : mapping.IsOrphan
                        ? "The earlier email link is stale and must be linked again."
                        : !mapping.IsResolved
                            ? "The Outlook folder is not linked in this user's Outlook on this PC."
                            : staleOrUnresolved
                                ? "The linked project folder cannot be found on this PC."
                                : "The email link is not working on this PC.";

            // RequiresAttention is simply the inverse of IsWorking for every project that is not
            // marked as a duplicate.
            rows.Add(new EmailProjectLinkStatus(
                projectName,
                mapping,
                IsWorking: works,
                IsDiskMissing: staleOrUnresolved,
                RequiresAttention: !works,
                StatusLine: statusText));
        }

        return rows;
    }
}
