using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One row of the Drive panel's folder table. A row is either a first-level folder on the chosen
/// drive, or the first-level folder of a FloSync folder that is recorded for the drive but not
/// found on disk (then OnDisk is false). FloSync folders are matched by their path, and
/// RelativePath is the folder's name.
/// </summary>
public sealed record DriveFolderRow(
    string Name,
    string RelativePath,
    DriveFolderKind Kind,
    string? FolderId,
    bool OnDisk = true)
{
    /// <summary>The ids of the FloSync folders that lie strictly inside this folder.</summary>
    public IReadOnlyList<string> FloSyncInside { get; init; } = Array.Empty<string>();
}

/// <summary>Builds the rows of the Drive panel's folder table.</summary>
public static class DriveFolderRows
{
    /// <summary>
    /// Disk names come first and win over recorded folders of the same name, compared without case;
    /// the rows come out sorted by name, also without case.
    /// </summary>
    public static List<DriveFolderRow> Build(
        IEnumerable<string> diskNames,
        Func<string, bool> isResilio,
        IReadOnlyList<FloSyncFolder> company)
    {
        // Blank or whitespace names are dropped, so they never form a row.
        var disk = new HashSet<string>(diskNames.Where(n => !string.IsNullOrWhiteSpace(n)),
            StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (string n in disk) names[n] = true;

        foreach (FloSyncFolder f in company)
        {
            // Only the first path segment counts, so a recorded folder A\B adds a missing row A,
            // not A\B.
            string top = FloSyncAccess.CanonPath(f.RelativePath).Split('\\')[0];
            if (top.Length > 0 && !names.ContainsKey(top)) names[top] = false;
        }

        var rows = new List<DriveFolderRow>();
        foreach (var (name, onDisk) in names.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A row is FloSync only when a recorded folder's whole path equals the name; a folder
            // that merely contains FloSync folders is listed through FloSyncInside instead.
            FloSyncFolder? home = company.FirstOrDefault(f =>
                string.Equals(FloSyncAccess.CanonPath(f.RelativePath), name, StringComparison.OrdinalIgnoreCase));
            var inside = company.Where(f => FloSyncAccess.StrictlyInside(name, FloSyncAccess.CanonPath(f.RelativePath)))
                .Select(f => f.Id).ToList();

            DriveFolderKind kind;
            if (home != null) kind = DriveFolderKind.FloSync;
            else
            {
                bool res = false;
                // The Resilio check runs only for folders found on disk, and a throwing check
                // makes the row Plain.
                if (onDisk)
                {
                    try { res = isResilio(name); }
                    catch { res = false; }
                }
                kind = res ? DriveFolderKind.Resilio : DriveFolderKind.Plain;
            }

            rows.Add(new DriveFolderRow(name, name, kind, home?.Id, onDisk) { FloSyncInside = inside });
        }
        return rows;
    }
}
