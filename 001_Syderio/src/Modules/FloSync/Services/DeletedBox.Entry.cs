using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
    /// <summary>The entries listed in FloDrive Deleted Items, none when the list cannot be read.</summary>
    public IReadOnlyList<DeletedBoxEntry> Entries()
    {
        lock (_lock)
        {
            // An index that cannot be read is shown as empty; the reason is dropped.
            return Load(out _) ?? new List<DeletedBoxEntry>();
        }
    }

    /// <summary>The folders in FloDrive Deleted Items that the list does not name, sorted by name.</summary>
    public IReadOnlyList<string> Unrecorded()
    {
        lock (_lock)
        {
            try
            {
                var entries = Load(out _);
                // Shows nothing when the index cannot be read, so every folder is never reported
                // as unrecorded.
                if (entries == null || !Directory.Exists(Root)) return Array.Empty<string>();
                // Names are compared ignoring case, as Windows does.
                var known = new HashSet<string>(entries.Select(e => e.BoxName), StringComparer.OrdinalIgnoreCase);
                return Directory.EnumerateDirectories(Root)
                    .Select(Path.GetFileName)
                    .Where(n => n != null && !known.Contains(n))
                    .Select(n => n!)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }

    /// <summary>
    /// The box name is checked in Parse, so this path always stays directly inside Root.
    /// </summary>
    private string BoxPath(DeletedBoxEntry e) => Path.Combine(Root, e.BoxName);

    /// <summary>
    /// Relies on RelativePath being relative; a rooted path would make Path.Combine drop SiteRoot.
    /// </summary>
    private string TargetPath(DeletedBoxEntry e) => Path.Combine(SiteRoot, e.RelativePath);
}
