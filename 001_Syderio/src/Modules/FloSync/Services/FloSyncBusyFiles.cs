using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The "now: what FloSync is copying" file lines. Pure: the card-field codec with
/// its limits, the multi-file line rule (1 -> "Busy now:", several -> "Getting now:"/"Sending now:"),
/// the live tracker built from daemon DownloadProgress/ItemFinished events,
/// the slowdown screen's one-tip-per-link text, and the Google Drive download reader.
/// </summary>
public static class FloSyncBusyFiles
{
    /// <summary>
    /// Entries past this count are never written by ToJson nor read by FromJson, so a card carries
    /// at most ten paths.
    /// </summary>
    public const int MaxInFile = 10;        // at most this many paths travel per card
    public const int MaxShown = 8;          // at most this many names show before "and N more"
    public const int MaxPathLength = 400;   // longer paths are dropped (they are display names, not files)
    public const int ShownChars = 60;       // file lines shorten to this many characters
    public const string GettingLead = "Getting now:";
    public const string SendingLead = "Sending now:";
    public const string BusyLead = "Busy now:";

    /// <summary>
    /// One path from a peer's card: no control characters (a card is markdown-ish text), no surrounding
    /// slashes, and not too long. Returns null when the path is unusable.
    /// </summary>
    public static string CleanPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Every character below a space is dropped, tabs and newlines included, so a path cannot
        // break a line or start a new block in the card text.
        string clean = new(path.Where(c => c >= ' ').ToArray());
        // Forward slashes become backslashes before trimming, so "/a/b/" and "\a\b\" both clean to
        // "a\b".
        clean = clean.Replace('/', '\\').Trim().Trim('\\');
        // The length check runs after cleaning, so a path that is only slashes or control
        // characters comes back null.
        return clean.Length is > 0 and <= MaxPathLength ? clean : null;
    }

    // "an-extremely-long-folder/deeply/nested/report-final-v2.pdf" -> "an-extremely-...v2.pdf": a folder name
    // and a file name are usually both long enough to swallow a whole line, so a bare cut (or a no-wrap
    // overflow) shows no file name at all. Keeping both ends, and taking the joint out of the middle, is
    // what reads as a file. Used by every face that shows a path — the breakdown, the slowdown screen, the
    // Progress page — so they stay one shape.
    public static string Shorten(string text, int max = ShownChars)
    {
        // Below 8 there is no room for a useful head and tail around the three-dot gap, so the
        // text is returned whole.
        if (text.Length <= max || max < 8) return text;
        const string gap = "...";
        int keep = max - gap.Length;
        // Two fifths of the kept characters go to the head and the rest to the tail. With max 60:
        // keep 57, head 22, tail 35, so the file name end gets the larger share.
        int head = keep * 2 / 5, tail = keep - head;
        return text[..head] + gap + text[^tail..];
    }

    /// <summary>
    /// How one reported file reads: its path, prefixed with its folder's NAME once the machine has mapped
    /// it (sibling cards say folders by id — a card the mapping never reached falls back to the id, and a
    /// file is never dropped for it).
    /// </summary>
    public static string Display(FloSyncBusyFile f, Func<string, string> folderName = null)
    {
        // A name carried on the card wins over the local mapping, and the raw id is the last
        // fallback. An empty id gives a bare path with no leading backslash.
        string folder = f.FolderName?.Length > 0 ? f.FolderName : folderName?.Invoke(f.FolderId) ?? f.FolderId;
        return Shorten(folder.Length > 0 ? folder + "\\" + f.Path : f.Path);
    }

    /// <summary>
    /// The lines FloSync shows for what it is getting/sending: the lead line, up to eight file lines,
    /// then "  and N more" when the total carried by the card is larger. Empty when there are no files.
    /// </summary>
    public static List<string> Lines(string lead, IEnumerable<string> names, int total = 0)
    {
        // Duplicates are removed ignoring case, so two cards listing the same path show it once.
        List<string> list = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return new List<string>();
        List<string> lines = new() { lead };
        lines.AddRange(list.Take(MaxShown).Select(n => "  " + n));
        // The card's total may exceed the listed names. With total 15, 10 names and 8 shown, this
        // gives "and 7 more". A total of 0 counts only the unshown names.
        int more = Math.Max(total, list.Count) - Math.Min(list.Count, MaxShown);
        if (more > 0) lines.Add("  and " + more + " more");
        return lines;
    }

    // --- the card codec ---

    /// <summary>The "busy-files" array a card carries: folder, path and optional folder name (per entry).</summary>
    public static JsonArray ToJson(IEnumerable<FloSyncBusyFile> files)
    {
        JsonArray array = new();
        foreach (FloSyncBusyFile f in files.Take(MaxInFile))
        {
            JsonObject o = new() { ["folder"] = f.FolderId, ["path"] = f.Path };
            if (!string.IsNullOrEmpty(f.FolderName)) o["name"] = f.FolderName;
            array.Add(o);
        }
        return array;
    }

    /// <summary>
    /// Parses a card's "busy-files" value, cleaning every entry — a file from a card is a path from a
    /// peer's computer, so it is cleaned like every other field. Entries without a usable folder or
    /// path are skipped.
    /// </summary>
    public static List<FloSyncBusyFile> FromJson(JsonNode node)
    {
        List<FloSyncBusyFile> files = new();
        if (node is not JsonArray array) return files;
        foreach (JsonNode n in array.Take(MaxInFile))
        {
            try
            {
                if (n is not JsonObject o) continue;
                // A non-string "folder" makes GetValue throw, and the catch below skips that
                // entry.
                string folder = o["folder"]?.GetValue<string>()?.Trim();
                string path = CleanPath(o["path"]?.GetValue<string>());
                // Folder ids longer than 64 characters are treated as unusable, and the entry is
                // skipped.
                if (string.IsNullOrEmpty(folder) || folder.Length > 64 || path == null) continue;
                string name = o["name"]?.GetValue<string>()?.Trim();
                // A folder "name" is only ever shown (never resolved), so a bad one just drops back to the id.
                if (name != null && (name.Length == 0 || name.Length > 120 || name.Any(c => c < ' '))) name = null;
                files.Add(new FloSyncBusyFile(folder, path, name));
            }
            catch { /* one bad entry is skipped */ }
        }
        return files;
    }

    /// <summary>
    /// id -> the files (and the whole count) a device says it is GETTING right now: every other device's
    /// card while it is still fresh (rate-maximum-age window, and not more than 5 minutes ahead), plus
    /// this computer's own tracked files when there are any.
    /// </summary>
    public static Dictionary<string, FloSyncBusyList> ByDevice(string ownId, FloSyncBusyList own, IEnumerable<FloSyncLinkFile> others, DateTime nowUtc)
    {
        Dictionary<string, FloSyncBusyList> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (FloSyncLinkFile f in others)
        {
            // Stale cards, and cards dated more than five minutes ahead, add nothing, so a peer
            // whose clock runs fast cannot pin its list up.
            if (!FreshFor(f, nowUtc)) continue;
            IReadOnlyList<FloSyncBusyFile> files = f.Getting;
            if (files != null && files.Count > 0)
                map[f.DeviceId.ToUpperInvariant()] = new FloSyncBusyList(files, Math.Max(f.GettingTotal, files.Count));
        }
        // This computer's own tracked list is written last, so it overrides any card under the
        // same upper-cased id.
        if (!string.IsNullOrEmpty(ownId) && own != null && own.Any) map[ownId.ToUpperInvariant()] = own;
        return map;
    }

    /// <summary>Is this card's tally still fresh (rate-maximum-age window, not more than 5 minutes ahead)?</summary>
    public static bool FreshFor(FloSyncLinkFile f, DateTime nowUtc) =>
        nowUtc - f.UpdatedUtc <= FloSyncLinks.RateMaxAge && f.UpdatedUtc - nowUtc <= TimeSpan.FromMinutes(5);

    private static FloSyncBusyList Of(IReadOnlyDictionary<string, FloSyncBusyList> getting, string id) =>
        getting != null && getting.TryGetValue(id, out FloSyncBusyList l) ? l : FloSyncBusyList.Empty;

    /// <summary>
    /// The files a computer is allowed to show: all of them when <paramref name="allowed"/> is null, else
    /// ONLY those whose folder id is in the allowed set.
    /// </summary>
    public static List<FloSyncBusyFile> Visible(IEnumerable<FloSyncBusyFile> files, ISet<string> allowed) =>
        allowed == null ? files.ToList() : files.Where(f => allowed.Contains(f.FolderId)).ToList();

    /// <summary>
    /// The file lines one computer shows: "Getting now:" for its own downloads, then "Sending now:" for
    /// every connected device that is receiving from it. For this computer with an allowed set, the
    /// sending total counts the visible files plus each receiver's unlisted remainder; otherwise each
    /// receiver's reported total. Empty when nothing is reported.
    /// </summary>
    public static List<string> PcLines(string id, IReadOnlyDictionary<string, FloSyncBusyList> getting,
        IEnumerable<PcLink> links, Func<string, string> folderName = null, ISet<string> allowed = null,
        bool isThisPc = false)
    {
        List<string> lines = new();
        FloSyncBusyList own = Of(getting, id);
        lines.AddRange(Lines(GettingLead, Visible(own.Files, allowed).Select(f => Display(f, folderName)), own.Total));
        List<string> sending = new();
        int sendingTotal = 0;
        foreach (string peer in ReceiversOf(id, links))
        {
            FloSyncBusyList l = Of(getting, peer);
            List<FloSyncBusyFile> visible = Visible(l.Files, allowed);
            sending.AddRange(visible.Select(f => Display(f, folderName)));
            int extra = Math.Max(0, l.Total - l.Files.Count);
            // With an allowed set, only visible files count plus the peer's unlisted remainder, so
            // hidden listed files never reach "and N more". Elsewhere the peer's own total is
            // used.
            sendingTotal += isThisPc && allowed != null ? visible.Count + extra : l.Total;
        }
        lines.AddRange(Lines(SendingLead, sending, sendingTotal));
        return lines;
    }

    /// <summary>
    /// The connected peers this computer is SENDING to — the same direction rule the link buttons use
    /// (A→B under AtoB, B→A under BtoA).
    /// </summary>
    public static List<string> ReceiversOf(string id, IEnumerable<PcLink> links)
    {
        List<string> receivers = new();
        foreach (PcLink l in links)
        {
            if (!l.Connected) continue;
            // The else-if means a link whose both ends are this id yields only B.
            if (string.Equals(l.A, id, StringComparison.OrdinalIgnoreCase) && FloSyncLinks.IsActive(l.AtoB)) receivers.Add(l.B.ToUpperInvariant());
            else if (string.Equals(l.B, id, StringComparison.OrdinalIgnoreCase) && FloSyncLinks.IsActive(l.BtoA)) receivers.Add(l.A.ToUpperInvariant());
        }
        return receivers;
    }

    /// <summary>
    /// One line's slowdown-screen tip: the files each receiving end of this link is getting — with two
    /// receivers each gets a "To {label} now:" block, with one just "Busy now:" — null when nothing is
    /// reported.
    /// </summary>
    public static string LineTip(PcLink l, IReadOnlyDictionary<string, FloSyncBusyList> getting, Func<string, string> labelOf,
        Func<string, string> folderName = null, ISet<string> allowed = null)
    {
        List<string> receivers = new();
        // Connected is not checked here, unlike ReceiversOf, so a disconnected link can still show
        // a tip.
        if (FloSyncLinks.IsActive(l.AtoB)) receivers.Add(l.B.ToUpperInvariant());
        if (FloSyncLinks.IsActive(l.BtoA)) receivers.Add(l.A.ToUpperInvariant());
        List<string> lines = new();
        foreach (string r in receivers)
        {
            FloSyncBusyList v = Of(getting, r);
            // labelOf is called only when both directions are active.
            string lead = receivers.Count == 1 ? BusyLead : "To " + labelOf(r) + " now:";
            lines.AddRange(Lines(lead, Visible(v.Files, allowed).Select(f => Display(f, folderName)), v.Total));
        }
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    // --- Google Drive ---

    /// <summary>
    /// The files to list while a Google Drive folder downloads, from what its sync window is showing:
    /// the transferring names, prefixed with the current folder's name. Empty while nothing is
    /// transferring, or when the current folder is not in the allowed set.
    /// </summary>
    public static List<string> CloudLines(CloudCopySnapshot c, ISet<string> allowedFolderNames = null)
    {
        // An empty list is returned unless transfers are flagged and names are present.
        if (!c.Transferring || c.TransferringNames == null || c.TransferringNames.Count == 0)
            return new List<string>();
        string folder = c.CurrentFolder?.Name;
        // The same end rule the other faces apply: a paused Google Drive folder shows nowhere.
        if (allowedFolderNames != null && (folder == null || !allowedFolderNames.Contains(folder)))
            return new List<string>();
        List<string> files = c.TransferringNames.Select(CleanPath).Where(n => n != null)
            .Select(n => Shorten(folder is { Length: > 0 } ? folder + "\\" + n : n)).ToList();
        // TransferringFiles is the true count, so "and N more" covers names the window did not
        // list.
        return Lines(BusyLead, files, c.TransferringFiles);
    }
}

/// <summary>
/// Turns the engine's live event pushes into what this computer's faces show: a "DownloadProgress"
/// snapshot replaces the set with the files it lists, ItemFinished removes the finished file,
/// and other events are ignored. Pure: the Start page feeds it every poll's event batch in order.
/// </summary>
public sealed class BusyFileTracker
{
    private readonly object _lock = new();
    private long _lastId;
    private List<FloSyncBusyFile> _files = new();

    /// <summary>Forgets everything (the batch was pruned, or the recording started fresh).</summary>
    public void Reset()
    {
        lock (_lock) { _lastId = 0; _files = new List<FloSyncBusyFile>(); }
    }

    /// <summary>
    /// Applies one poll's events, skipping any already applied. <paramref name="newest"/> means the batch
    /// reflects what the engine has now: a newest id below the last applied one then means the batch was
    /// rebuilt, so the old ids no longer stand for the same events and the set starts over instead of
    /// ignoring the new ones.
    /// </summary>
    public void Apply(IEnumerable<JsonObject> events, bool newest = false)
    {
        if (events == null) return;
        // Events are sorted by id, so an out-of-order batch applies oldest first. Events with no
        // id or an unreadable id sort as 0.
        List<(long Id, JsonObject E)> batch = events.Select(e => (Id: IdOf(e), E: e)).OrderBy(x => x.Id).ToList();
        lock (_lock)
        {
            // This reset happens only when the caller says the batch is current. Otherwise a lower
            // id would look like an already applied event and be skipped for good.
            if (newest && batch.Count > 0 && batch[^1].Id > 0 && batch[^1].Id < _lastId)
            {
                _lastId = 0;
                _files = new List<FloSyncBusyFile>();
            }
            foreach ((long id, JsonObject e) in batch)
            {
                // Events with id 0 are never treated as already applied, so they run on every
                // batch that contains them.
                if (id > 0 && id <= _lastId) continue;
                if (id > _lastId) _lastId = id;
                string type = Str(e["type"]) ?? "";
                // The id is recorded even when the data is missing, so a malformed event is not
                // retried.
                if (e["data"] is not JsonObject data) continue;
                if (type == "DownloadProgress")
                {
                    // The engine's snapshot (relayed as folder id → relative path → file
                    // data) replaces what is reported in flight wholesale: a file that finished during a
                    // long window is simply not there anymore.
                    List<FloSyncBusyFile> snapshot = new();
                    foreach (KeyValuePair<string, JsonNode> folder in data)
                    {
                        if (folder.Value is not JsonObject files) continue;
                        foreach (KeyValuePair<string, JsonNode> fi in files)
                        {
                            string path = FloSyncBusyFiles.CleanPath(fi.Key);
                            if (path != null && !string.IsNullOrWhiteSpace(folder.Key))
                                snapshot.Add(new FloSyncBusyFile(folder.Key, path));
                        }
                    }
                    // The whole list is replaced, not mutated, so a list reference already
                    // returned by Current stays unchanged.
                    _files = snapshot;
                }
                else if (type == "ItemFinished")
                {
                    string folder = Str(data["folder"]);
                    string item = FloSyncBusyFiles.CleanPath(Str(data["item"]));
                    if (folder != null && item != null)
                        _files = _files.Where(f => !(f.FolderId == folder
                            && string.Equals(f.Path, item, StringComparison.OrdinalIgnoreCase))).ToList();
                }
            }
        }
    }

    /// <summary>What the rate poll reports: the files now, the true count, and each one's folder name.</summary>
    public FloSyncBusyList Current(Func<string, string> folderName = null, int max = FloSyncBusyFiles.MaxInFile)
    {
        List<FloSyncBusyFile> files;
        // A reference is taken under the lock and read outside it. This works because Apply only
        // ever swaps in new lists.
        lock (_lock) files = _files;
        if (files.Count == 0) return FloSyncBusyList.Empty;
        // The count is the full tracked number, not the trimmed one, so "and N more" stays
        // correct.
        return new FloSyncBusyList(files.Take(max).Select(f => f with { FolderName = folderName?.Invoke(f.FolderId) }).ToList(), files.Count);
    }

    private static long IdOf(JsonObject e) { try { return e["id"]?.GetValue<long>() ?? 0; } catch { return 0; } }
    private static string Str(JsonNode n) { try { return n?.GetValue<string>(); } catch { return null; } }
}
