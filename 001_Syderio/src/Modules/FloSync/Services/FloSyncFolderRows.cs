using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Services;

// the per-folder rows of the folder list, and the lines drawn over them.
public static class FloSyncFolderRows
{
    // up to this many folders the filter box only adds noise.
    public const int SearchAbove = 8;

    // the status prefix of a folder that is listed but not checked on this PC.
    public const string NotCheckedStatus = "Not checked here";

    // whether the folder search box draws.
    public static bool ShowSearch(int folderCount) => folderCount > SearchAbove;

    // the health of a folder, classified by the prefix of its status text.
    public static FolderHealth HealthOf(string status)
    {
        var s = status ?? "";
        // The order of these checks sets which prefix wins. The not-checked prefix is tested
        // first, and anything unmatched, including an empty or null status, reads as syncing.
        if (s.StartsWith(NotCheckedStatus, StringComparison.OrdinalIgnoreCase))
            return FolderHealth.NotChecked;
        if (s.StartsWith("Error", StringComparison.OrdinalIgnoreCase)) return FolderHealth.Problem;
        if (s.StartsWith("Paused", StringComparison.OrdinalIgnoreCase)) return FolderHealth.Paused;
        if (s.StartsWith("Up to date", StringComparison.OrdinalIgnoreCase)) return FolderHealth.UpToDate;
        return FolderHealth.Syncing;
    }

    // whether the status says this folder is not configured here yet.
    public static bool IsSettingUp(string status) =>
        (status ?? "").StartsWith("Not configured", StringComparison.OrdinalIgnoreCase);

    // the dashboard's folders ARE the view's: the same objects, no filter or copy between.
    public static IReadOnlyList<FloSyncFolderView> FoldersOf(FloSyncSnapshot s) => s.Folders;

    // how many computers this folder is on, and how many of them are on. a computer counts when
    // it is this PC, connected or in the registry, and (when the folder names its devices) is one
    // of them; it is on when it is this PC or connected.
    public static (int Online, int Total) Computers(FloSyncSnapshot s, FloSyncFolderView f)
    {
        // This filter is repeated in the other ComputersText overload, and the two must stay the
        // same or the counts and the paused note will disagree.
        var all = s.Devices.Where(d => d.IsThisPc || d.Connected || d.InRegistry).ToList();
        // A null list means the folder is on every counted device, while an empty list leaves
        // none.
        if (f.DeviceIds != null)
        {
            var inSet = new HashSet<string>(f.DeviceIds, StringComparer.OrdinalIgnoreCase);
            all = all.Where(d => inSet.Contains(d.DeviceId)).ToList();
        }
        return (all.Count(d => d.IsThisPc || d.Connected), all.Count);
    }

    // the computers line's wording: 'N of M computers'.
    public static string ComputersText(int online, int total) =>
        online + " of " + total + (total == 1 ? " computer" : " computers");

    public static string ComputersText(FloSyncSnapshot s, FloSyncFolderView f, int online, int total,
        DateTime nowUtc)
    {
        var t = ComputersText(online, total);
        var all = s.Devices.Where(d => d.IsThisPc || d.Connected || d.InRegistry);
        if (f.DeviceIds != null)
        {
            var inSet = new HashSet<string>(f.DeviceIds, StringComparer.OrdinalIgnoreCase);
            all = all.Where(d => inSet.Contains(d.DeviceId));
        }
        // the devices this folder is on that are paused, with their expiries.
        var pausedOn = all.Select(d => (dev: d, t: FloSyncPausedPcs.UntilOf(d, nowUtc)))
            .Where(x => x.t != null).ToList();
        // With exactly one paused device the note names it and its expiry. With more it shows only
        // a count, and with none the plain text is returned.
        if (pausedOn.Count == 1)
        {
            var dev = pausedOn[0].dev;
            // The custom name wins. Otherwise the machine name is used, falling back to the device
            // name when the machine name is blank.
            var name = dev.IsThisPc ? "this PC" : dev.CustomName ?? (string.IsNullOrWhiteSpace(dev.Machine) ? dev.Name : dev.Machine);
            return t + ", " + name + " " + FloSyncPauseText.PausedUntil(pausedOn[0].t!.Value, nowUtc);
        }
        return pausedOn.Count <= 1 ? t : t + ", " + pausedOn.Count + " paused";
    }

    // the 'this PC' line: partial only while in-place sync is running and either keeps
    // placeholders or holds fewer files than the folder has; otherwise all.
    public static string ThisPcText(FloSyncFolderView f)
    {
        var ip = f.InPlace;
        if (ip is { Running: true } && f.GlobalFiles > 0)
        {
            // Placeholder mode reads as partial even when the local count equals the folder's
            // count.
            if (ip.Mode == InPlaceMode.Placeholders)
                return "On this PC: " + f.LocalFiles + " of " + f.GlobalFiles + " files";
            if (f.LocalFiles < f.GlobalFiles)
                return "On this PC: " + f.LocalFiles + " of " + f.GlobalFiles + " files";
        }
        return "On this PC: all";
    }

    public static FolderRow RowOf(FloSyncSnapshot s, FloSyncFolderView f)
    {
        var (online, total) = Computers(s, f);
        return new FolderRow(f, f.Health,
            FloSyncTransferAmounts.DownloadOf(f) ?? f.Status, online, total,
            ComputersText(s, f, online, total, DateTime.UtcNow), ThisPcText(f));
    }

    // the pure row model, ordered by health, then name, then id (ordinal) - so two folders
    // sharing a display name keep a stable order.
    public static List<FolderRow> Build(FloSyncSnapshot s, string? search = null)
    {
        // The search text is trimmed, so a blank or whitespace-only search matches every folder.
        var q = (search ?? "").Trim();
        return FoldersOf(s)
            .Where(f => q.Length == 0
                || f.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                // the relative path matches too
                || f.RelativePath.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(f => RowOf(s, f))
            .OrderBy(r => (int)r.Health)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToList();
    }

    // the header line: the per-health nonzero counts joined with commas.
    public static string Summary(FloSyncSnapshot s)
    {
        var fs = FoldersOf(s);
        int up = fs.Count(f => f.Health == FolderHealth.UpToDate),
            sync = fs.Count(f => f.Health == FolderHealth.Syncing),
            prob = fs.Count(f => f.Health == FolderHealth.Problem),
            paus = fs.Count(f => f.Health == FolderHealth.Paused),
            list = fs.Count(f => f.Health == FolderHealth.NotChecked);
        var parts = new List<(int n, string label)>();
        if (up > 0) parts.Add((up, "up to date"));
        if (sync > 0) parts.Add((sync, "syncing"));
        if (prob > 0) parts.Add((prob, prob == 1 ? "has a problem" : "have a problem"));
        if (paus > 0) parts.Add((paus, "paused"));
        if (list > 0) parts.Add((list, "listed"));
        if (parts.Count == 0) return "No folders yet";
        // count labels joined with commas and spaces, the first carrying 'folder'/'folders':
        // '1 folder up to date, 1 listed'
        var labels = new List<string>();
        // Only the first part carries 'folder'/'folders'; for example 2 up to date and 1 listed
        // gives '2 folders up to date, 1 listed'.
        for (int i = 0; i < parts.Count; i++)
            labels.Add(i == 0
                ? parts[i].n + (parts[i].n == 1 ? " folder " : " folders ") + parts[i].label
                : parts[i].n + " " + parts[i].label);
        return string.Join(", ", labels);
    }

    // the WORST-CASE condition across several folders: it always surfaces with its cause and its
    // folder named, the percent is the bytes-weighted overall done figure.
    public static (string Status, double Percent, long NeedBytes) Aggregate(IReadOnlyList<FloSyncFolderView> folders)
    {
        // With no folders there is nothing to sync, so the percent is reported as complete.
        if (folders.Count == 0) return ("Not configured yet", 100, 0);
        // Only folders with a known size count toward the percent: 400 total with 100 still needed
        // reads 75.0. Need is summed over every folder.
        long need = folders.Sum(f => f.NeedBytes), total = folders.Where(f => f.GlobalBytes > 0).Sum(f => f.GlobalBytes);
        var pct = total > 0
            ? Math.Round(100.0 * (total - folders.Where(f => f.GlobalBytes > 0).Sum(f => f.NeedBytes)) / total, 1)
            : 100;
        // A single folder reports its own status and percent unchanged, so the worst-case wording
        // below applies only to two or more folders.
        if (folders.Count == 1) return (folders[0].Status, folders[0].Percent, need);
        // not-checked folders are left out when any other folder is there; when all of them are
        // not checked, the whole reads as not checked.
        if (folders.Any(f => f.Health == FolderHealth.NotChecked))
        {
            var checkedF = folders.Where(f => f.Health != FolderHealth.NotChecked).ToList();
            // Recursing on the checked folders alone can land in the single-folder case, which
            // returns that folder's own status and percent.
            return checkedF.Count > 0 ? Aggregate(checkedF) : (NotCheckedStatus, 100, need);
        }
        var problems = folders.Where(f => f.Health == FolderHealth.Problem).ToList();
        if (problems.Count > 0)
        {
            // the first problem folder is named with its error text (without the leading
            // 'Error'), plus how many more there are.
            var q0 = problems[0].Status.StartsWith("Error", StringComparison.OrdinalIgnoreCase)
                ? problems[0].Status[5..].TrimStart(':', ' ') : problems[0].Status;
            // The problem branch comes before the syncing and paused branches, so one failing
            // folder outranks any number of syncing ones.
            return ("Error: " + problems[0].Name + (q0.Length > 0 ? ": " + q0 : "")
                + (problems.Count > 1 ? " (and " + (problems.Count - 1) + " more)" : ""),
                pct, need);
        }
        var setupN = folders.Count(f => IsSettingUp(f.Status));
        // Folders still being set up fall under Syncing health but are kept out here; they surface
        // later as 'Not configured yet' or 'Scanning'.
        var first2 = folders.Where(f => f.Health == FolderHealth.Syncing && !IsSettingUp(f.Status)).ToList();
        if (first2.Count > 0)
        {
            // all scanning reads 'Scanning', all waiting reads 'Waiting for other PCs', anything
            // else reads as syncing with the overall percent.
            bool allScan = first2.All(f => f.Status.StartsWith("Scanning", StringComparison.OrdinalIgnoreCase));
            bool allWait = first2.All(f => f.Status.StartsWith("Waiting", StringComparison.OrdinalIgnoreCase));
            if (allScan) return ("Scanning", pct, need);
            // The percent is rounded to a whole number here, so 74.6 shows as 75%.
            if (allWait) return ($"Waiting for other PCs ({pct:0}%)", pct, need);
            return ($"Syncing {pct:0}%", pct, need);
        }
        // every state before this point outranks paused
        if (folders.Any(f => f.Health == FolderHealth.Paused)) return ("Paused", pct, need);
        if (folders.All(f => IsSettingUp(f.Status))) return ("Not configured yet", 100, need);
        // This is reached only when some folders are setting up and the rest are up to date, and
        // then the whole reads as scanning.
        if (setupN > 0) return ("Scanning", pct, need);
        return ("Up to date", 100, need);
    }
}
