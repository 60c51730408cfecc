/*
 * Keeps the shared Deleted Items listing as one JSON file in the shared folder and keeps restore
 * requests as one JSON file each in a subfolder. Read and Parse turn the file into a
 * DeletedBoxListing, with a missing file giving Missing and any other failure giving Unreadable.
 * ListingOf builds a listing from the in-memory DeletedBox, and Serialize and Write put it on disk
 * through a .tmp file that is then moved over the real one. WriteRequest creates request files,
 * and ReadRequests scans, filters and orders them. Both writing paths call
 * FloSyncWriteGuard.ThrowIfRefused before touching disk.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The shared FloDrive Deleted Items area, as the surfaces see it:
/// • the Read/Parse/Serialize/Write of the listing (deleted-box.json),
/// • the ListingOf view of the in-memory box, and
/// • the request folder a surface uses to ask for a restore, and the scan of the pending requests.
/// </summary>
public static class DeletedBoxShared
{
    public const string ListingFileName   = "deleted-box.json";
    public const string RequestsFolderName = "deleted-box-requests";
    /// <summary>
    /// Caps how many restore results ListingOf keeps on the listing.
    /// </summary>
    public const int    MaxResults        = 20;

    /// <summary>How long a finished restore stays on the listing, so every surface sees it.</summary>
    public static readonly TimeSpan ResultsKeptFor = TimeSpan.FromDays(7);

    /// <summary>An entry id is 12–32 lower-case hex; anything else is refused before it is used as a path.</summary>
    private static readonly Regex IdPattern = new(@"^[0-9a-f]{12,32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The null check comes first because Regex.IsMatch throws on a null input.
    /// </summary>
    public static bool IsValidId(string id) => id != null && IdPattern.IsMatch(id);

    /// <summary>
    /// A blank folder gives null, which Read treats as Missing.
    /// </summary>
    public static string? ListingFile(string sharedFolder)
        => string.IsNullOrWhiteSpace(sharedFolder) ? null : Path.Combine(sharedFolder, ListingFileName);

    // ---- reading ----------------------------------------------------------------

    /// <summary>Read the listing. Missing when there is no such file yet; Unreadable when the file is there but not what it should be.</summary>
    public static DeletedBoxListing Read(string sharedFolder)
    {
        string? file = ListingFile(sharedFolder);
        try
        {
            if (file == null || !File.Exists(file)) return DeletedBoxListing.Missing;
            return Parse(File.ReadAllText(file));
        }
        catch
        {
            // Every exception, including IO and access failures on the shared folder, ends up as
            // Unreadable rather than reaching the caller.
            return DeletedBoxListing.Unreadable;
        }
    }

    /// <summary>
    /// S, L and B never throw. A missing node, a JSON null or a value of another kind gives "", 0
    /// or false. For example, "bytes": "12" reads as 0, and B is true only for a JSON true.
    /// </summary>
    private static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out string? r) && r != null ? r : "";
    private static long L(JsonNode? n)   => n is JsonValue v && v.TryGetValue<long>(out long r) ? r : 0;
    private static bool B(JsonNode? n)   => n is JsonValue v && v.TryGetValue<bool>(out bool r) && r;
    /// <summary>
    /// A time without an offset is taken as UTC, and one with an offset such as +02:00 is shifted
    /// back two hours. The kind is then forced to Utc. An empty or unparsable text gives null.
    /// </summary>
    private static DateTime? D(JsonNode? n)
        => DateTime.TryParse(S(n), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
    /// <summary>
    /// An Unspecified time is treated as UTC, not local, and Local times are converted. The
    /// round-trip "o" format is what D reads back.
    /// </summary>
    private static string Utc(DateTime d)
    {
        DateTime u = DateTime.SpecifyKind(d, d.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : d.Kind);
        return u.ToUniversalTime().ToString("o");
    }

    /// <summary>Parse the listing. A text that is not it gives Unreadable.</summary>
    public static DeletedBoxListing Parse(string text)
    {
        try
        {
            // Only a JSON object with a "folders" array counts as a listing. Problems, results and
            // unrecorded are optional and default to empty.
            if (string.IsNullOrWhiteSpace(text)) return DeletedBoxListing.Unreadable;
            if (JsonNode.Parse(text) is not JsonObject root) return DeletedBoxListing.Unreadable;
            if (root["folders"] is not JsonArray folders) return DeletedBoxListing.Unreadable;

            // A missing, zero or negative keepDays becomes 90 at the return below.
            int keepDays = (int)L(root["keepDays"]);
            var list = new List<DeletedBoxListedEntry>();
            foreach (JsonNode? item in folders)
            {
                if (item is not JsonObject o) continue;
                string id = S(o["id"]);
                // An entry with a bad id is dropped on its own instead of failing the whole
                // listing.
                if (!IsValidId(id)) continue;
                // Missing or unparsable dates fall back to the Unix epoch.
                list.Add(new DeletedBoxListedEntry(
                    id, S(o["folderId"]), S(o["name"]), S(o["path"]),
                    D(o["deletedUtc"]) ?? DateTime.UnixEpoch, S(o["deletedBy"]),
                    L(o["bytes"]), L(o["files"]), D(o["purgeAfterUtc"]) ?? DateTime.UnixEpoch)
                {
                    PlaceholdersOnly = B(o["placeholdersOnly"]),
                    Takeover = B(o["takeover"]),
                    Restoring = B(o["restoring"]),
                });
            }

            var problems = new List<DeletedBoxProblem>();
            // Items that are not objects are skipped. Problems and results get no id check.
            if (root["problems"] is JsonArray probs)
                foreach (JsonObject o in probs.OfType<JsonObject>())
                    problems.Add(new DeletedBoxProblem(S(o["folderId"]), S(o["name"]), S(o["path"]), S(o["message"]),
                        D(o["sinceUtc"]) ?? DateTime.UnixEpoch));

            var results = new List<DeletedBoxResultLine>();
            if (root["results"] is JsonArray resArr)
                foreach (JsonObject o in resArr.OfType<JsonObject>())
                    results.Add(new DeletedBoxResultLine(S(o["requestId"]), S(o["entryId"]), S(o["name"]), B(o["ok"]),
                        S(o["message"]), D(o["whenUtc"]) ?? DateTime.UnixEpoch));

            // Non-string and empty items are dropped.
            IReadOnlyList<string> unrecorded = root["unrecorded"] is JsonArray uArr
                ? uArr.Select(S).Where(s => s.Length > 0).ToList()
                : new List<string>();

            return new DeletedBoxListing(DeletedBoxListingStatus.Ok, keepDays > 0 ? keepDays : 90,
                list, problems, results, unrecorded, D(root["updatedUtc"]));
        }
        catch
        {
            return DeletedBoxListing.Unreadable;
        }
    }

    /// <summary>Serialise a listing to the file's contract.</summary>
    public static string Serialize(DeletedBoxListing l, bool withTime = true)
    {
        var folders = new JsonArray();
        foreach (DeletedBoxListedEntry e in l.Folders)
        {
            var o = new JsonObject
            {
                ["id"] = e.Id,
                ["folderId"] = e.FolderId,
                ["name"] = e.Name,
                ["path"] = e.RelativePath,
                ["deletedUtc"] = Utc(e.DeletedUtc),
                ["deletedBy"] = e.DeletedBy,
                ["bytes"] = e.Bytes,
                ["files"] = e.Files,
                ["purgeAfterUtc"] = Utc(e.PurgeAfterUtc),
            };
            // Flags are written only when true. Parse reads an absent flag as false, so they
            // round-trip.
            if (e.PlaceholdersOnly) o["placeholdersOnly"] = true;
            if (e.Takeover) o["takeover"] = true;
            if (e.Restoring) o["restoring"] = true;
            folders.Add(o);
        }
        var probs = new JsonArray();
        foreach (DeletedBoxProblem p in l.Problems)
            probs.Add(new JsonObject { ["folderId"] = p.FolderId, ["name"] = p.Name, ["path"] = p.RelativePath, ["message"] = p.Message, ["sinceUtc"] = Utc(p.SinceUtc) });
        var res = new JsonArray();
        foreach (DeletedBoxResultLine r in l.Results)
            res.Add(new JsonObject { ["requestId"] = r.RequestId, ["entryId"] = r.EntryId, ["name"] = r.Name, ["ok"] = r.Ok, ["message"] = r.Message, ["whenUtc"] = Utc(r.WhenUtc) });

        // The version is written but Parse does not check it.
        var root = new JsonObject
        {
            ["version"] = 1,
            ["keepDays"] = l.KeepDays,
            ["folders"] = folders,
            ["problems"] = probs,
            ["results"] = res,
            ["unrecorded"] = new JsonArray(l.Unrecorded.Select(u => (JsonNode)JsonValue.Create(u)!).ToArray()),
        };
        // With withTime false the output depends only on the listing's content, so two listings
        // built at different moments serialise alike.
        if (withTime && l.UpdatedUtc.HasValue) root["updatedUtc"] = Utc(l.UpdatedUtc.Value);

        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Put the listing where the surfaces look, written whole.</summary>
    public static void Write(string sharedFolder, DeletedBoxListing l)
    {
        // Any refusal or IO exception reaches the caller, unlike Read, which swallows them.
        FloSyncWriteGuard.ThrowIfRefused(sharedFolder);
        // sharedFolder must be non-blank here, since ListingFile returns null otherwise.
        string file = ListingFile(sharedFolder)!;
        string temp = file + ".tmp";
        // The text is written to a side file without a BOM and then moved over the listing.
        // Readers on other surfaces see the listing only after it is fully written.
        File.WriteAllText(temp, Serialize(l), new System.Text.UTF8Encoding(false));
        File.Move(temp, file, true);
    }

    // ---- building the listing from the box ----

    /// <summary>Build the listing from the service's model: the entries not set aside, newest first, and a purge date apiece.</summary>
    public static DeletedBoxListing ListingOf(DeletedBox box, IEnumerable<DeletedBoxProblem> problems,
                                              IEnumerable<DeletedBoxResultLine> results, DateTime nowUtc)
    {
        // Purging entries are left off the listing. The Restoring state becomes a flag, the box
        // supplies each purge date, and entries are ordered newest deletion first.
        var entries = box.Entries()
            .Where(e => e.State != DeletedBoxState.Purging)
            .Select(e => new DeletedBoxListedEntry(e.Id, e.FolderId, e.Name, e.RelativePath, e.DeletedUtc,
                                                   e.DeletedBy, e.Bytes, e.Files, box.PurgeAfterUtc(e))
            { PlaceholdersOnly = e.PlaceholdersOnly, Takeover = e.Takeover, Restoring = e.State == DeletedBoxState.Restoring })
            .OrderByDescending(e => e.DeletedUtc).ToList();

        // Results older than seven days are dropped even when fewer than MaxResults remain. Of 25
        // results all from this week, the newest 20 are kept.
        var kept = results.Where(r => nowUtc - r.WhenUtc <= ResultsKeptFor).OrderByDescending(r => r.WhenUtc).Take(MaxResults).ToList();

        // UpdatedUtc is stamped with nowUtc, so Serialize writes it.
        return new DeletedBoxListing(DeletedBoxListingStatus.Ok, box.KeepDays, entries,
            problems.ToList(), kept, box.Unrecorded(), nowUtc);
    }

    // ---- asking for a restore --------------------------------------------------

    public static string? RequestsFolder(string sharedFolder)
        => string.IsNullOrWhiteSpace(sharedFolder) ? null : Path.Combine(sharedFolder, RequestsFolderName);

    /// <summary>One file per request: {requestId}.json, written whole. Restore only.</summary>
    public static string? WriteRequest(string sharedFolder, string entryId, FloSyncActor by, DateTime nowUtc, out string? requestId)
    {
        // requestId stays null on every failure path. The return value is an error message, or
        // null on success.
        requestId = null;
        if (!IsValidId(entryId)) return "That is not a folder of the server's FloDrive Deleted Items.";
        string folder = RequestsFolder(sharedFolder) ?? "";
        if (folder.Length == 0) return "The company FloSync folder is not available right now.";
        try
        {
            // An InvalidOperationException propagates to the caller. Every other exception becomes
            // the returned message.
            FloSyncWriteGuard.ThrowIfRefused(folder);
            Directory.CreateDirectory(folder);
            // The first 16 characters of an "N" GUID are lower-case hex, so the id passes
            // IsValidId when read back.
            string id = Guid.NewGuid().ToString("N")[..16];
            var obj = new JsonObject
            {
                ["version"] = 1, ["id"] = id, ["entryId"] = entryId, ["kind"] = "restore", ["whenUtc"] = Utc(nowUtc),
                ["byName"] = by.PersonName, ["byLogin"] = by.Login, ["byUserId"] = by.UserId,
                ["windowsUser"] = by.WindowsUser, ["machine"] = by.Machine, ["deviceId"] = by.DeviceId, ["fromServer"] = by.FromServer,
            };
            // The file is named after the id, which ReadRequests checks against the id inside. The
            // ".json.tmp" side file does not match the "*.json" scan.
            string path = Path.Combine(folder, id + ".json");
            File.WriteAllText(path + ".tmp", obj.ToJsonString(), new System.Text.UTF8Encoding(false));
            File.Move(path + ".tmp", path, true);
            requestId = id;
            return null;
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex) { return "The restore could not be asked for: " + ex.Message; }
    }

    /// <summary>The pending requests, oldest first. A request that cannot be read is skipped, so it cannot cover the rest.</summary>
    public static IReadOnlyList<(DeletedBoxRequest Request, string FilePath)> ReadRequests(string sharedFolder)
    {
        var list = new List<(DeletedBoxRequest, string)>();
        string folder = RequestsFolder(sharedFolder) ?? "";
        try
        {
            // A blank or absent folder yields no requests rather than an error.
            if (folder.Length == 0 || !Directory.Exists(folder)) return list;
            foreach (string file in Directory.EnumerateFiles(folder, "*.json"))
            {
                try
                {
                    // Files over 64 KiB are skipped without being read.
                    if (new FileInfo(file).Length > 65536) continue;            // a request is one line of text
                    if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o) continue;
                    string id = S(o["id"]), entryId = S(o["entryId"]);
                    // A request is kept only when both ids are valid, the file name equals its id
                    // and its kind is restore.
                    if (!IsValidId(id) || !IsValidId(entryId)) continue;
                    if (!string.Equals(Path.GetFileNameWithoutExtension(file), id, StringComparison.Ordinal)) continue;
                    if (S(o["kind"]) != "restore") continue;
                    var by = new FloSyncActor(S(o["byName"]), S(o["byLogin"]), S(o["byUserId"]), S(o["windowsUser"]),
                                              S(o["machine"]), S(o["deviceId"]), B(o["fromServer"]));
                    // A request without a readable time gets the Unix epoch and so sorts first.
                    list.Add((new DeletedBoxRequest(id, entryId, D(o["whenUtc"]) ?? DateTime.UnixEpoch, by), file));
                }
                catch { /* one bad request must not hide the rest */ }
            }
        }
        catch { /* the folder is read over the network */ }
        // If enumeration fails partway, the requests gathered so far are still returned, oldest
        // first.
        return list.OrderBy(x => x.Item1.WhenUtc).ToList();
    }

    /// <summary>The ids that already have a request waiting, so a surface can say so instead of asking twice.</summary>
    public static IReadOnlySet<string> WaitingEntryIds(string sharedFolder)
        => ReadRequests(sharedFolder).Select(r => r.Request.EntryId).ToHashSet(StringComparer.Ordinal);
}
