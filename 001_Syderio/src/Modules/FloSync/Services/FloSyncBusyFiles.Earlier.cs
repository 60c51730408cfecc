/*
 * Turns in-flight file lists into short display lines and into a bounded JSON form, and back.
 * CleanPath is the path filter used on input. Display and Shorten build each shown entry, and
 * Lines groups the entries under a heading with a count of the rest. ByDevice keys each device's
 * "getting" list by its upper-cased id. PcLines, LineTip and CloudLines read those lists, with an
 * optional folder filter, to describe a computer, a link or a cloud copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public static class FloSyncBusyFiles
{
    /// <summary>
    /// Upper bound on the entries written by ToJson and read by FromJson. It is also the default
    /// cap in BusyFileTracker.Current.
    /// </summary>
    public const int MaxInFile = 10;
    /// <summary>
    /// Most names listed under one heading before the rest are summed into an "and N more" line.
    /// </summary>
    public const int MaxShown = 8;
    public const int MaxPathLength = 400;
    public const int ShownChars = 60;
    public const string GettingLead = "Getting now:";
    public const string SendingLead = "Sending now:";
    public const string BusyLead = "Busy now:";

    public static string? CleanPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Drops control characters, turns slashes into backslashes, then trims spaces and outer
        // backslashes. For example, " /a/b/ " becomes "a\b". Anything empty afterwards, or longer
        // than 400 characters, is rejected.
        var s = new string(path.Where(c => c >= ' ').ToArray()).Replace('/', '\\').Trim().Trim('\\');
        return s.Length == 0 || s.Length > MaxPathLength ? null : s;
    }

    public static string Shorten(string text, int max = ShownChars)
    {
        // Keeps about two fifths of the text before the dots and the rest after them. With max 60:
        // keep is 57, head is 22 and tail is 35, so the result is exactly 60 characters.
        if (text.Length <= max || max < 8) return text;
        var keep = max - 3;
        var head = keep * 2 / 5;
        var tail = keep - head;
        return text[..head] + "..." + text[^tail..];
    }

    public static string Display(FloSyncBusyFile f, System.Func<string, string?>? folderName = null)
    {
        // A stored FolderName wins, then the callback, then the raw folder id. An empty folder
        // gives just the path.
        var folder = f.FolderName is { Length: > 0 } n ? n : (folderName?.Invoke(f.FolderId) ?? f.FolderId);
        var text = folder.Length > 0 ? folder + "\\" + f.Path : f.Path;
        return Shorten(text, ShownChars);
    }

    public static List<string> Lines(string lead, IEnumerable<string> names, int total = 0)
    {
        // Blank names are dropped and duplicates are merged regardless of case. When nothing is
        // left, no heading is returned either.
        var distinct = names.Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 0) return new List<string>();
        var lines = new List<string> { lead };
        lines.AddRange(distinct.Take(MaxShown).Select(n => "  " + n));
        // Counts names that are not shown. With total 15 and 10 distinct names, that is 15 − 8 = 7
        // more. With total 0 and 3 names, it is 3 − 3 = 0, so no extra line.
        var extra = System.Math.Max(total, distinct.Count) - System.Math.Min(distinct.Count, MaxShown);
        if (extra > 0) lines.Add("  and " + extra + " more");
        return lines;
    }

    public static JsonArray ToJson(IEnumerable<FloSyncBusyFile> files)
    {
        var a = new JsonArray();
        foreach (var f in files.Take(MaxInFile))
        {
            var o = new JsonObject { ["folder"] = f.FolderId, ["path"] = f.Path };
            if (!string.IsNullOrEmpty(f.FolderName)) o["name"] = f.FolderName;
            a.Add(o);
        }
        return a;
    }

    public static List<FloSyncBusyFile> FromJson(JsonNode? node)
    {
        var list = new List<FloSyncBusyFile>();
        if (node is not JsonArray a) return list;
        foreach (var item in a.Take(MaxInFile))
        {
            // Each entry is read on its own, so a non-string field only loses that entry.
            try
            {
                if (item is not JsonObject o) continue;
                var folder = o["folder"]?.GetValue<string>()?.Trim();
                var path = CleanPath(o["path"]?.GetValue<string>());
                // The folder id must be 1 to 64 characters. A bad name is dropped to null but the
                // entry is kept.
                if (string.IsNullOrEmpty(folder) || folder.Length > 64 || path is null) continue;
                var named = o["name"]?.GetValue<string>()?.Trim();
                if (named is not null && (named.Length == 0 || named.Length > 120
                    || named.Any(c => c < ' '))) named = null;
                list.Add(new FloSyncBusyFile(folder, path, named));
            }
            catch { }
        }
        return list;
    }

    public static Dictionary<string, FloSyncBusyList> ByDevice(string ownId, FloSyncBusyList own,
        IEnumerable<FloSyncLinkFile> others, System.DateTime nowUtc)
    {
        var byDevice = new Dictionary<string, FloSyncBusyList>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var f in others)
        {
            // Lists from stale link files are left out.
            if (!FreshFor(f, nowUtc)) continue;
            var names = f.Getting;
            if (names is { Count: > 0 })
                byDevice[f.DeviceId.ToUpperInvariant()] = new FloSyncBusyList(names, System.Math.Max(f.GettingTotal, names.Count));
        }
        // Written last, so this computer's own list replaces any entry for the same id that came
        // from others.
        if (!string.IsNullOrEmpty(ownId) && own is not null && own.Any)
            byDevice[ownId.ToUpperInvariant()] = own;
        return byDevice;
    }

    public static bool FreshFor(FloSyncLinkFile f, System.DateTime nowUtc)
        => nowUtc - f.UpdatedUtc <= FloSyncLinks.RateMaxAge
            && f.UpdatedUtc - nowUtc <= System.TimeSpan.FromMinutes(5);

    private static FloSyncBusyList Of(IReadOnlyDictionary<string, FloSyncBusyList>? getting, string id)
        => getting is not null && getting.TryGetValue(id, out var l) ? l : FloSyncBusyList.Empty;

    public static List<FloSyncBusyFile> Visible(IEnumerable<FloSyncBusyFile> files, ISet<string>? allowed)
        => allowed is null ? files.ToList() : files.Where(f => allowed.Contains(f.FolderId)).ToList();

    public static List<string> PcLines(string id, IReadOnlyDictionary<string, FloSyncBusyList>? getting,
        IEnumerable<PcLink> links, System.Func<string, string?>? folderName = null, ISet<string>? allowed = null,
        bool isThisPc = false)
    {
        var lines = new List<string>();
        var own = Of(getting, id);
        // Lists what this computer gets from its own list. What it sends is the sum of what each
        // receiver on an active link is getting.
        lines.AddRange(Lines(GettingLead,
            Visible(own.Files, allowed).Select(f => Display(f, folderName)), own.Total));
        var sending = new List<string>();
        var sendingTotal = 0;
        foreach (var r in ReceiversOf(id, links))
        {
            var l = Of(getting, r);
            var shown = Visible(l.Files, allowed);
            sending.AddRange(shown.Select(f => Display(f, folderName)));
            var unseen = System.Math.Max(0, l.Total - l.Files.Count);
            // For this computer with a filter, only visible entries plus those past the carried
            // list are counted. Example: Total 12, 10 carried, 3 visible gives 3 + 2 = 5.
            sendingTotal += isThisPc && allowed is not null ? shown.Count + unseen : l.Total;
        }
        lines.AddRange(Lines(SendingLead, sending, sendingTotal));
        return lines;
    }

    public static List<string> ReceiversOf(string id, IEnumerable<PcLink> links)
    {
        var ids = new List<string>();
        foreach (var l in links)
        {
            if (!l.Connected) continue;
            // Only connected links count, and only in a direction that is active away from id.
            if (string.Equals(l.A, id, System.StringComparison.OrdinalIgnoreCase) && FloSyncLinks.IsActive(l.AtoB))
                ids.Add(l.B.ToUpperInvariant());
            else if (string.Equals(l.B, id, System.StringComparison.OrdinalIgnoreCase) && FloSyncLinks.IsActive(l.BtoA))
                ids.Add(l.A.ToUpperInvariant());
        }
        return ids;
    }

    // What one link actually moves, read from what the receiving PC on each active
    // direction is getting. null when nothing is moving, so nothing is drawn.
    public static string? LineTip(PcLink l, IReadOnlyDictionary<string, FloSyncBusyList>? getting,
        System.Func<string, string?> labelOf, System.Func<string, string?>? folderName = null, ISet<string>? allowed = null)
    {
        // a single-direction link is one flow; a two-way link is two, one each way
        var flows = new List<string>();
        if (FloSyncLinks.IsActive(l.AtoB)) flows.Add(l.B.ToUpperInvariant());
        if (FloSyncLinks.IsActive(l.BtoA)) flows.Add(l.A.ToUpperInvariant());
        var linesOut = new List<string>();
        foreach (var id in flows)
        {
            var list = Of(getting, id);
            // One flow gets the plain heading. Two flows get one heading per receiver, so the
            // directions can be told apart.
            var to = flows.Count == 1 ? BusyLead : "To " + labelOf(id) + " now:";
            linesOut.AddRange(Lines(to, Visible(list.Files, allowed).Select(f => Display(f, folderName)), list.Total));
        }
        return linesOut.Count == 0 ? null : string.Join("\n", linesOut);
    }

    public static List<string> CloudLines(CloudCopySnapshot c, ISet<string>? allowedFolderNames = null)
    {
        // Nothing is shown unless a transfer is running and it has names.
        if (!c.Transferring || c.TransferringNames is not { Count: > 0 } names) return new List<string>();
        var folder = c.CurrentFolder?.Name;
        // With a filter, a copy whose folder is unknown or not allowed shows nothing.
        if (allowedFolderNames is not null && (folder is null || !allowedFolderNames.Contains(folder)))
            return new List<string>();
        var shown = names.Select(CleanPath).Where(n => n is not null)
            .Select(n => Shorten(folder is { Length: > 0 } ? folder + "\\" + n : n!, ShownChars)).ToList();
        // The count of transferring files sets the "more" figure.
        return Lines(BusyLead, shown, c.TransferringFiles);
    }
}
