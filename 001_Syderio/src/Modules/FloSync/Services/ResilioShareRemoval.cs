using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Requests and answers about removing a Resilio share folder from a computer. The owner writes
/// a request for one computer, that computer answers with what it found in the folder, and a removal is
/// only asked for with the report of a look that says the folder is empty or holds only Resilio's own
/// files. Requests and answers are small JSON files, written with a temp file renamed into place.</summary>
public static class ResilioShareRemoval
{
    public const string FolderName = "resilio-remove";
    public const string RequestsName = "requests";
    public const string AnswersName = "answers";
    public const int Version = 1;

    /// <summary>Above this a listing stops and says it was cut short.</summary>
    public const int MaxEntries = 100_000;

    /// <summary>How many files an answer lists.</summary>
    public const int MaxListed = 2_000;

    /// <summary>An online-only placeholder is this size or smaller.</summary>
    public const long MaxStubBytes = 65_536;

    /// <summary>The message shown when the files are gone but Resilio may still list the share.</summary>
    public const string ResilioListNote = "Resilio may still list {0} as missing; it can be removed from Resilio's" +
                                          " list by hand, files are already safe in the Recycle Bin.";

    /// <summary>The directory that holds the request and answer folders, or null when this computer's
    /// registry folder is not a known one. The folder is placed beside the registry folder.</summary>
    public static string? FolderFor(FloSyncSite site)
    {
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder)) return null;
        var parent = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
        return parent == null ? null : Path.Combine(parent, FolderName);
    }

    /// <summary>The request file for one computer: the name is a hash of its device id.</summary>
    public static string RequestFile(string folder, string targetDeviceId)
    {
        var id = FloSyncAccess.NormalizeDevice(targetDeviceId);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
        return Path.Combine(folder, RequestsName, "req-" + hash[..20] + ".json");
    }

    /// <summary>One answer file per answering machine and user.</summary>
    public static string AnswerFile(string folder, string machine, string user) =>
        Path.Combine(folder, AnswersName, Safe(machine) + "__" + Safe(user) + ".json");

    private static string Safe(string x)
    {
        var bad = Path.GetInvalidFileNameChars();
        return x == null ? "" : string.Concat(x.Select(c => bad.Contains(c) ? '_' : c));
    }

    /// <summary>Whether a name may even be asked about: a single ordinary folder name that is none of the
    /// folders never touched and none of the FloSync folders. Null when it may. The name is trimmed first.</summary>
    public static string? NameRefusal(string share, IEnumerable<FloSyncFolder> folders)
    {
        var s = (share ?? "").Trim();
        if (s.Length == 0) return "No share was named.";
        if (s.Length > 255 || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            s.Contains('\\') || s.Contains('/') || s.Contains(':') ||
            s is "." or ".." || s.StartsWith('.') || s.StartsWith('$') ||
            s.EndsWith('.') || s.EndsWith(' '))
            return "“" + s + "” is not a top level folder name.";
        if (TakeoverStaleCopies.NeverTouched(s))
            return "“" + s + "” is never removed: FloSync's own folders and Windows' own folders stay.";
        if (folders != null)
            foreach (var f in folders)
                if (string.Equals(FloSyncAccess.CanonPath(f.RelativePath).Split('\\')[0], s, StringComparison.OrdinalIgnoreCase))
                    return "“" + s + "” is a FloSync folder" + (f.Takeover ? " (moved from Resilio)" : "") + ", so it is never removed here.";
        return null;
    }

    /// <summary>Whether a file name has an online-only placeholder's extension.</summary>
    public static bool IsStubName(string name) =>
        name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".rsl", StringComparison.OrdinalIgnoreCase);

    /// <summary>Everything in the folder, named relative to it: folders, files, stubs, links and Resilio's
    /// own files under &quot;.sync&quot;. A folder or item that cannot be read is listed as
    /// <see cref="ShareEntryKind.Unreadable"/>. The listing stops at <paramref name="maxEntries"/> and is
    /// then marked incomplete. Reparse points are listed as links and not looked into.</summary>
    public static ShareListing Scan(string shareFolder, int maxEntries = MaxEntries)
    {
        // Resilio's own files all live under the top level ".sync" folder.
        bool InSync(string rel) => rel.Equals(".sync", StringComparison.OrdinalIgnoreCase) ||
                                   rel.StartsWith(".sync\\", StringComparison.OrdinalIgnoreCase);

        var list = new List<ShareEntry>();
        var root = Path.GetFullPath(shareFolder).TrimEnd('\\');
        var prefix = root + "\\";
        // Rel turns a full path into one relative to the share root, compared without case as
        // Windows paths are; a path outside the root falls back to its bare file name so that an
        // entry always gets some name.
        string Rel(string full) => full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? full[prefix.Length..] : Path.GetFileName(full);
        var stack = new Stack<string>();
        stack.Push(root);
        bool complete = true;
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            FileSystemInfo[] kids;
            try { kids = new DirectoryInfo(dir).GetFileSystemInfos(); }
            catch
            {
                // A folder that cannot be read is listed, so the verdict is files.
                list.Add(new ShareEntry(dir == root ? "" : Rel(dir), 0, DateTime.MinValue, ShareEntryKind.Unreadable));
                continue;
            }
            foreach (var k in kids)
            {
                // The limit is checked before each entry is added, so the list holds at most
                // maxEntries items. Once it is reached, complete becomes false, and Verdict then
                // treats the whole listing as having files.
                if (list.Count >= maxEntries) { complete = false; break; }
                var rel = Rel(k.FullName);
                DateTime modified;
                try { modified = k.LastWriteTimeUtc; } catch { modified = DateTime.MinValue; }
                FileAttributes attrs;
                try { attrs = k.Attributes; }
                catch { list.Add(new ShareEntry(rel, 0, modified, ShareEntryKind.Unreadable)); continue; }
                // Reparse points (junctions, symbolic links, cloud files) are never pushed onto
                // the stack, so the walk does not follow a link out of the share or into a loop. A
                // link is not Folder, Resilio or Stub, so any link makes the verdict HasFiles.
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                {
                    long linkSize = 0;
                    if (k is FileInfo li) { try { linkSize = li.Length; } catch { } }
                    list.Add(new ShareEntry(rel, linkSize, modified, ShareEntryKind.Link));
                    continue;
                }
                if (k is DirectoryInfo di)
                {
                    list.Add(new ShareEntry(rel, 0, modified, ShareEntryKind.Folder));
                    stack.Push(di.FullName);
                    continue;
                }
                // Anything that is neither a folder nor a file is left out of the listing.
                if (k is not FileInfo f) continue;
                long size;
                try { size = f.Length; }
                catch { list.Add(new ShareEntry(rel, 0, modified, ShareEntryKind.Unreadable)); continue; }
                // A small file with a placeholder's name counts as a stub only when its attributes do not
                // say it may be a cloud placeholder; otherwise it is a file.
                var kind = InSync(rel) ? ShareEntryKind.Resilio :
                    IsStubName(f.Name) && size <= MaxStubBytes &&
                    !StaleCopyPlanner.MaybePlaceholder(attrs) ? ShareEntryKind.Stub : ShareEntryKind.File;
                list.Add(new ShareEntry(rel, size, modified, kind));
            }
            if (!complete) break;
        }
        // Entries are sorted by path without case, so the same folder gives the same order on
        // every run and the report hash stays stable.
        return new ShareListing(list.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList(), complete);
    }

    /// <summary>What is there makes the verdict; an incomplete listing has files.</summary>
    public static ResilioShareVerdict Verdict(ShareListing listing, bool stubsAreResilios)
    {
        // A listing cut short may hide files past the limit, so it never counts as removable.
        if (!listing.Complete) return ResilioShareVerdict.HasFiles;
        bool hasResilio = false;
        foreach (var e in listing.Entries)
        {
            switch (e.Kind)
            {
                case ShareEntryKind.Resilio: hasResilio = true; break;
                // A stub counts like Resilio's own files only when the caller says so. Otherwise
                // it falls through to the default case and makes the verdict HasFiles.
                case ShareEntryKind.Stub when stubsAreResilios: hasResilio = true; break;
                case ShareEntryKind.Folder: break;
                default: return ResilioShareVerdict.HasFiles;
            }
        }
        // A listing with only folders, or with no entries at all, is Empty. If Resilio's files or
        // allowed stubs are also present, it is ResilioOnly.
        return hasResilio ? ResilioShareVerdict.ResilioOnly : ResilioShareVerdict.Empty;
    }

    public static bool MayRemove(ResilioShareVerdict? v) =>
        v is ResilioShareVerdict.Empty or ResilioShareVerdict.ResilioOnly;

    /// <summary>The report both sides are compared on: the share, the device, whether the listing was
    /// complete, and every entry with its kind, plus size and date for files and stubs. With
    /// <paramref name="contentOnly"/> Resilio's own files and the &quot;.sync&quot; folder are left out.</summary>
    public static string Hash(ShareListing listing, string share, string deviceId, bool contentOnly = false)
    {
        var sb = new StringBuilder();
        // The share name is trimmed and upper cased, and paths are upper cased too, so the hash is
        // the same whatever the letter case. The device id is normalized the same way on both
        // sides before it goes into the hash.
        sb.Append("v1\n").Append(share.Trim().ToUpperInvariant())
            .Append('\n').Append(FloSyncAccess.NormalizeDevice(deviceId)).Append('\n');
        sb.Append(listing.Complete ? "complete\n" : "partial\n");
        // The entries are sorted again inside Hash, with kind breaking ties, so the hash does not
        // depend on the order the caller passes them in.
        foreach (var e in listing.Entries.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Kind))
        {
            if (contentOnly && (e.Kind == ShareEntryKind.Resilio || IsSyncFolder(e))) continue;
            sb.Append(e.Kind).Append('|').Append(e.Path.ToUpperInvariant());
            // Size and modified time go into the hash only for files and stubs. A folder whose
            // date changes keeps the same hash, but a file that is edited or resized changes it.
            if (e.Kind is ShareEntryKind.File or ShareEntryKind.Stub)
                sb.Append('|').Append(e.Size).Append('|').Append(e.ModifiedUtc.Ticks);
            sb.Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static bool IsSyncFolder(ShareEntry e) =>
        e.Path.Equals(".sync", StringComparison.OrdinalIgnoreCase) ||
        e.Path.StartsWith(".sync\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why this computer's online-only stubs may stand for real files: another computer reports
    /// the same share, or another computer has not reported at all. Null when neither is so.</summary>
    public static string? StubHolderProblem(IEnumerable<ResilioShareReport> reports,
        IEnumerable<(string DeviceId, string Machine)> others, string myDeviceId, string share)
    {
        var me = FloSyncAccess.NormalizeDevice(myDeviceId);
        var byId = new Dictionary<string, ResilioShareReport>(StringComparer.OrdinalIgnoreCase);
        // If one device has more than one report, the later one in the sequence overwrites the
        // earlier. This computer's own report is then left out by comparing normalized ids.
        foreach (var r in reports) byId[FloSyncAccess.NormalizeDevice(r.DeviceId)] = r;
        var has = byId.Values.Where(r => !string.Equals(FloSyncAccess.NormalizeDevice(r.DeviceId), me, StringComparison.Ordinal)
            && r.Shares.Any(s => string.Equals(s, share, StringComparison.OrdinalIgnoreCase)))
            .Select(r => r.Machine).ToList();
        if (has.Count > 0)
            return "another computer has “" + share + "” too (" + string.Join(", ", has) +
                   "), so its online-only stubs may stand for real files there";
        // A computer in others that has sent no report at all also blocks the use of stubs. Any
        // computer that has not answered is treated as one that might hold the real files.
        var none = others.Where(o => !string.Equals(FloSyncAccess.NormalizeDevice(o.DeviceId), me, StringComparison.Ordinal))
            .Where(o => !byId.ContainsKey(FloSyncAccess.NormalizeDevice(o.DeviceId)))
            .Select(o => o.Machine).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return none.Count > 0
            ? "not every computer has said whether it has “" + share + "” (" + string.Join(", ", none) +
              "), so its online-only stubs count as files"
            : null;
    }

    public static string VerdictText(ResilioShareVerdict? v) => v switch
    {
        ResilioShareVerdict.Empty => "Empty",
        ResilioShareVerdict.ResilioOnly => "Only Resilio's own files",
        ResilioShareVerdict.HasFiles => "Has files",
        _ => ""
    };

    public static string KindText(ShareEntryKind k) => k switch
    {
        ShareEntryKind.Resilio => "Resilio's own",
        ShareEntryKind.Stub => "online-only stub",
        ShareEntryKind.Folder => "folder",
        ShareEntryKind.Link => "linked item, not looked into",
        ShareEntryKind.Unreadable => "could not be read",
        _ => "file",
    };

    /// <summary>The line shown for an answer.</summary>
    public static string AnswerLine(ResilioRemoveAnswer a, string pcName)
    {
        // The count is formatted with the invariant culture, so the same answer reads the same on
        // every machine, for example "12,345 files". It says "1 file" only when the count is
        // exactly one.
        var n = a.FileCount != 1 ? a.FileCount.ToString("N0", CultureInfo.InvariantCulture) + " files" : "1 file";
        return a.State switch
        {
            ResilioRemoveState.Looked => "“" + a.Share + "” on " + pcName + ": " + VerdictText(a.Verdict) + " (" + n + ")." +
                                          (MayRemove(a.Verdict) ? " It can be removed." : " It is not removed by FloSync; the files are listed below."),
            ResilioRemoveState.Removed => a.Message,
            ResilioRemoveState.Kept => "Nothing was removed from " + pcName + ": " + a.Message,
            ResilioRemoveState.Refused => pcName + " refused: " + a.Message,
            ResilioRemoveState.Problem => "Problem on " + pcName + ": " + a.Message,
            _ => a.Message,
        };
    }

    public static string Serialize(ResilioRemoveRequest r)
    {
        var o = new JsonObject { ["version"] = Version, ["id"] = r.Id,
            ["kind"] = r.Kind == ResilioRemoveKind.Remove ? "remove" : "look",
            ["share"] = r.Share, ["targetDeviceId"] = FloSyncAccess.NormalizeDevice(r.TargetDeviceId),
            ["targetName"] = r.TargetName, ["requestedBy"] = r.RequestedBy,
            ["requestedByDevice"] = r.RequestedByDevice,
            ["createdUtc"] = r.CreatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) };
        // lookId and reportHash are written only when they are set, so a plain look request leaves
        // them out.
        if (r.LookId != null) o["lookId"] = r.LookId;
        if (r.ReportHash != null) o["reportHash"] = r.ReportHash;
        return o.ToJsonString(Indented);
    }

    public static ResilioRemoveRequest? ParseRequest(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            string? S(string k) { try { return o[k]?.GetValue<string>(); } catch { return null; } }
            var id = S("id") ?? "";
            var share = (S("share") ?? "").Trim();
            var target = FloSyncAccess.NormalizeDevice(S("targetDeviceId"));
            // A request with no id, an id over 64 characters, an empty share after trimming, or an
            // invalid target device is dropped whole. The caller then treats it as if there were
            // no request.
            if (id.Length is > 64 or 0 || share.Length == 0 || !FloSyncRegistry.IsValidDeviceId(target)) return null;
            var kind = S("kind") switch { "look" => ResilioRemoveKind.Look, "remove" => ResilioRemoveKind.Remove, _ => (ResilioRemoveKind?)null };
            if (kind == null || !Enum.IsDefined(kind.Value)) return null;
            if (!DateTime.TryParse(S("createdUtc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created)) return null;
            return new ResilioRemoveRequest(id, kind.Value, share, target, S("targetName") ?? "",
                S("requestedBy") ?? "", S("requestedByDevice") ?? "",
                DateTime.SpecifyKind(created, DateTimeKind.Utc), S("lookId"), S("reportHash"));
        }
        catch { return null; }
    }

    public static string Serialize(ResilioRemoveAnswer a)
    {
        var files = new JsonArray();
        // An answer lists at most MaxListed files. If more were found, truncated is forced to true
        // so the reader knows the list is not complete.
        foreach (var f in a.Files.Take(MaxListed))
            files.Add(new JsonArray(f.Path, f.Size, f.ModifiedUtc == DateTime.MinValue ? (long)0L
                : new DateTimeOffset(DateTime.SpecifyKind(f.ModifiedUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds(), KindKey(f.Kind)));
        var o = new JsonObject { ["version"] = Version, ["requestId"] = a.RequestId,
            ["kind"] = a.Kind == ResilioRemoveKind.Remove ? "remove" : "look",
            ["share"] = a.Share, ["deviceId"] = FloSyncAccess.NormalizeDevice(a.DeviceId),
            ["machine"] = a.Machine, ["userName"] = a.UserName,
            ["answeredUtc"] = a.AnsweredUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["state"] = a.State.ToString().ToLowerInvariant(),
            ["verdict"] = a.Verdict.HasValue ? VerdictKey(a.Verdict.Value) : null,
            ["fileCount"] = a.FileCount, ["bytes"] = a.Bytes,
            ["truncated"] = a.Truncated || a.Files.Count > MaxListed,
            ["reportHash"] = a.ReportHash, ["message"] = a.Message,
            ["where"] = a.Where, ["files"] = files };
        return o.ToJsonString(Indented);
    }

    private static string KindKey(ShareEntryKind k) => k switch
    {
        ShareEntryKind.Resilio => "resilio", ShareEntryKind.Stub => "stub",
        ShareEntryKind.Folder => "folder", ShareEntryKind.Link => "link",
        ShareEntryKind.Unreadable => "unreadable", _ => "file"
    };

    private static ShareEntryKind? KindOf(string k) => k switch
    {
        "file" => ShareEntryKind.File, "resilio" => ShareEntryKind.Resilio, "stub" => ShareEntryKind.Stub,
        "folder" => ShareEntryKind.Folder, "link" => ShareEntryKind.Link,
        "unreadable" => ShareEntryKind.Unreadable, _ => null
    };

    private static string VerdictKey(ResilioShareVerdict v) => v switch
    {
        ResilioShareVerdict.Empty => "empty", ResilioShareVerdict.ResilioOnly => "resilio-only",
        _ => "has-files"
    };

    /// <summary>Reads an answer; null when it lacks a valid device id, a request id, a known state or its
    /// time. File rows that cannot be read are skipped.</summary>
    public static ResilioRemoveAnswer? ParseAnswer(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            string? S(string k) { try { return o[k]?.GetValue<string>(); } catch { return null; } }
            var deviceId = FloSyncAccess.NormalizeDevice(S("deviceId"));
            var requestId = S("requestId") ?? "";
            if (!FloSyncRegistry.IsValidDeviceId(deviceId) || requestId.Length == 0) return null;
            // Any kind other than "remove", including a missing one, is read as Look.
            var kind = S("kind") == "remove" ? ResilioRemoveKind.Remove : ResilioRemoveKind.Look;
            // The state is matched without case, because Serialize writes it in lower case.
            if (!Enum.TryParse<ResilioRemoveState>(S("state") ?? "", true, out var state)) return null;
            ResilioShareVerdict? v = S("verdict") switch
            {
                "empty" => ResilioShareVerdict.Empty,
                "resilio-only" => ResilioShareVerdict.ResilioOnly,
                "has-files" => ResilioShareVerdict.HasFiles, _ => null
            };
            if (!DateTime.TryParse(S("answeredUtc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var answered)) return null;
            var files = new List<ShareEntry>();
            if (o["files"] is JsonArray arr)
                foreach (var node in arr.Take(MaxListed))
                    if (node is JsonArray t && t.Count >= 4)
                        try
                        {
                            var path = t[0]!.GetValue<string>();
                            var sizeV = t[1]!.GetValue<long>();
                            var msV = t[2]!.GetValue<long>();
                            var kindOk = KindOf(t[3]!.GetValue<string>());
                            if (kindOk == null) continue;
                            files.Add(new ShareEntry(path, sizeV, msV == 0 ? DateTime.MinValue
                                : DateTimeOffset.FromUnixTimeMilliseconds(msV).UtcDateTime, kindOk.Value));
                        }
                        catch { }
            bool truncated; try { truncated = o["truncated"]?.GetValue<bool>() ?? false; } catch { truncated = false; }
            return new ResilioRemoveAnswer(requestId, kind, S("share") ?? "", deviceId,
                S("machine") ?? "", S("userName") ?? "", DateTime.SpecifyKind(answered, DateTimeKind.Utc), state, v, files,
                (int)Long(o, "fileCount"), Long(o, "bytes"), truncated, S("reportHash") ?? "", S("message") ?? "",
                S("where") ?? "");
        }
        catch { return null; }
    }

    private static long Long(JsonObject o, string k) { try { return o[k]?.GetValue<long>() ?? 0; } catch { return 0; } }

    public static void WriteAtomic(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The text is written to a uniquely named temp file beside the target and then moved over
        // the target, so a reader sees either the old file or the new one, never one half written.
        var temp = file + ".tmp-" + Guid.NewGuid().ToString("N")[..6];
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        File.Move(temp, file, overwrite: true);
    }

    public static ResilioRemoveRequest? ReadRequest(string folder, string targetDeviceId)
    {
        try
        {
            var file = RequestFile(folder, targetDeviceId);
            if (!File.Exists(file)) return null;
            var r = ParseRequest(File.ReadAllText(file));
            // The file name holds only 20 hex digits of the hash, so the target id stored inside
            // the file is checked as well. A request for a different device is treated as none.
            return r != null && string.Equals(r.TargetDeviceId, FloSyncAccess.NormalizeDevice(targetDeviceId), StringComparison.Ordinal) ? r : null;
        }
        catch { return null; }
    }

    public static List<ResilioRemoveAnswer> ReadAnswers(string folder)
    {
        var best = new Dictionary<string, ResilioRemoveAnswer>(StringComparer.Ordinal);
        try
        {
            var dir = Path.Combine(folder, AnswersName);
            if (!Directory.Exists(dir)) return new List<ResilioRemoveAnswer>();
            foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
                try
                {
                    var a = ParseAnswer(File.ReadAllText(file));
                    if (a == null) continue;
                    // One per device; if more than one file holds the same device, the one answered
                    // last is the answer.
                    if (!best.TryGetValue(a.DeviceId, out var old) || old.AnsweredUtc < a.AnsweredUtc) best[a.DeviceId] = a;
                }
                catch { }
        }
        catch { }
        return best.Values.ToList();
    }

    /// <summary>Whether a request is still waiting for its answer: it has none yet, it is not older than
    /// <see cref="MaxAge"/>, and it is not dated more than an hour ahead.</summary>
    public static bool IsWaiting(ResilioRemoveRequest? r, ResilioRemoveAnswer? a, DateTime nowUtc) =>
        r != null && (a == null || a.RequestId != r.Id) && nowUtc - r.CreatedUtc <= MaxAge &&
        r.CreatedUtc <= nowUtc + TimeSpan.FromHours(1);

    /// <summary>Writes a request for the target computer and returns why it may not go ahead, or null
    /// when it was written. Only the owner may ask, the share name must be allowed, and nothing is written
    /// while an earlier request to the same computer waits. A removal needs the look this machine asked
    /// for, answered about the same share, with a removable verdict, not older than <see cref="MaxAge"/>
    /// and with the same report hash.</summary>
    public static string? WriteRequest(string folder, ResilioRemoveRequest r, bool isOwner,
        IEnumerable<FloSyncFolder>? folders, DateTime nowUtc)
    {
        if (!isOwner) return "Only the owner can remove a Resilio share from a computer.";
        // NameRefusal checks folders for null itself, so a null list only skips the FloSync folder
        // check.
        var refusal = NameRefusal(r.Share, folders!);
        if (refusal != null) return refusal;
        if (!FloSyncRegistry.IsValidDeviceId(FloSyncAccess.NormalizeDevice(r.TargetDeviceId)))
            return "That computer is not known.";
        var existing = ReadRequest(folder, r.TargetDeviceId);
        var existingAnswer = ReadAnswers(folder).FirstOrDefault(a =>
            string.Equals(a.DeviceId, FloSyncAccess.NormalizeDevice(r.TargetDeviceId), StringComparison.Ordinal));
        // The check for a waiting request comes before the check for a removal. A removal needs
        // its look to be answered already, so a look that is still waiting blocks it here.
        if (IsWaiting(existing, existingAnswer, nowUtc))
            return "A request to " + (existing!.TargetName.Length > 0 ? existing.TargetName : "that computer") +
                   " is still waiting for its answer (sent " + FloSyncText.When(existing.CreatedUtc) + "). Wait for it or cancel it first.";
        if (r.Kind == ResilioRemoveKind.Remove)
        {
            // A removal only goes ahead with the look this machine is still holding, read back from disk:
            // the answer has to be the one this machine asked for, say what it asked about, and carry the
            // exact report the confirmation was worded from.
            if (existing == null || existing.Kind != ResilioRemoveKind.Look || existing.Id != r.LookId)
                return "Look at the files first.";
            if (existingAnswer == null || existingAnswer.RequestId != existing.Id ||
                existingAnswer.State != ResilioRemoveState.Looked)
                return "Look at the files first.";
            if (!string.Equals(existingAnswer.Share, r.Share, StringComparison.OrdinalIgnoreCase))
                return "Look at the files first.";
            if (!MayRemove(existingAnswer.Verdict))
                return "“" + r.Share + "” has files, so FloSync does not remove it. The files are listed.";
            if (nowUtc - existingAnswer.AnsweredUtc > MaxAge)
                return "The list is more than " + MaxAge.Days + " days old. Look at the files again.";
            // The hash is compared exactly and with case, so a removal goes ahead only when its
            // hash matches the report the look answer carried, character for character.
            if (!string.Equals(existingAnswer.ReportHash, r.ReportHash, StringComparison.Ordinal))
                return "The list changed. Look at the files again.";
        }
        // Writing the new request replaces the earlier one for this computer, including the look
        // it answered. After a removal is sent, that look can no longer back another removal.
        WriteAtomic(RequestFile(folder, r.TargetDeviceId), Serialize(r));
        return null;
    }

    /// <summary>Owner only: deletes the request for a computer.</summary>
    public static string? CancelRequest(string folder, string targetDeviceId, bool isOwner)
    {
        if (!isOwner) return "Only the owner can remove a Resilio share from a computer.";
        try
        {
            var file = RequestFile(folder, targetDeviceId);
            // Cancelling a request that does not exist succeeds and returns null.
            if (File.Exists(file)) File.Delete(file);
            return null;
        }
        catch (Exception ex) { return "The request could not be cancelled: " + ex.Message; }
    }

    /// <summary>
    /// MaxAge sets both how long a request waits for an answer and how old a look may be when a
    /// removal relies on it.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
