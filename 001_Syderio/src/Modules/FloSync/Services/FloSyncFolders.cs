using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>A complete-folder row in the Folders pane.</summary>
public sealed record FloSyncFolderView(
    string Id,
    string Name,
    string RelativePath,
    string LocalPath,
    string Status,
    double Percent,
    long NeedBytes,
    long GlobalBytes,
    long LocalFiles,
    long GlobalFiles,
    int ConflictCopies,
    string? Warning = null,
    IReadOnlyList<string>? DeviceIds = null,
    InPlaceFolderInfo? InPlace = null,
    bool ServerPlaceholdersOnly = false,
    FolderSourceView? Source = null,
    long? NeedFiles = null,
    IReadOnlyList<string>? TickedDeviceIds = null)
{
    /// <summary>
    /// Only the folder whose Id is exactly "flosync-test" counts as the trial folder; the
    /// comparison is ordinal and case-sensitive.
    /// </summary>
    public bool IsTrial => Id == "flosync-test";

    /// <summary>The traffic-light colour of this row, derived from <see cref="Status"/>.</summary>
    public FolderHealth Health => FloSyncFolderRows.HealthOf(Status);
}

/// <summary>A folder row as presented, with its colour and three cell strings already decided.</summary>
public sealed record FolderRow(
    FloSyncFolderView Folder,
    FolderHealth Health,
    string StatusText,
    int ComputersOnline,
    int ComputersTotal,
    string ComputersText,
    string ThisPcText)
{
    /// <summary>
    /// Id and Name are read through from Folder on each access, so they always match the wrapped
    /// view and cannot drift.
    /// </summary>
    public string Id => Folder.Id;
    public string Name => Folder.Name;
    /// <summary>
    /// Null when the folder has no Source.
    /// </summary>
    public string? SourceText => Folder.Source?.Text;
}

/// <summary>
/// The shared list of company folders (<c>folders.json</c>, beside the device registry): its
/// rules for ids, names and paths, its reading and writing, and the changes the owner makes to it.
/// </summary>
/// <remarks>
/// File format (UTF-8, no byte-order mark):
/// <code>
/// {
///   "version": 1,
///   "folders": [ { "id": "sales", "name": "Sales", "path": "Sales", "createdBy": "...",
///                  "createdUtc": "...", "serverCopy": "full" } ],
///   "removed": [ { ..., "removedUtc": "..." } ]
/// }
/// </code>
/// Properties this build does not know are carried along, so a write never loses them.
/// </remarks>
public static class FloSyncFolders
{
    public const string FileName = "folders.json";

    /// <summary>The marker Resilio keeps inside every folder it shares.</summary>
    public const string AssignmentFile = @".sync\ID";

    public const long MaxFileBytes = 4 * 1024 * 1024;
    public const int MaxNameLength = 80;
    public const int MaxPathLength = 240;
    public const int MaxIdLength = 64;

    /// <summary>Set at start: false for a company that joins through the cloud, where there is no Resilio to take folders from.</summary>
    public static bool ResilioSharesApply { get; set; } = true;

    public static IReadOnlyList<FloSyncFolder> None { get; } = Array.Empty<FloSyncFolder>();

    /// <summary>The first folder FloSync ever synced, on every site at the same place.</summary>
    public static FloSyncFolder Trial { get; } =
        new(FloSyncConstants.FolderId, FloSyncConstants.FolderLabel, FloSyncConstants.FolderLabel);

    /// <summary>Top folders of the drive that are synced another way, or are the drive's own.</summary>
    private static readonly string[] ForbiddenRoots =
        { "General", SyderioSystemLayout.FolderName, "$RECYCLE.BIN", "System Volume Information" };

    private static readonly object WriteLock = new();

    private static readonly char[] BadNameChars =
        { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

    private static readonly string[] KnownTop = { "version", "folders", "removed" };

    private static readonly string[] KnownEntry =
    {
        "id", "name", "path", "createdBy", "createdUtc", "forDevice", "takeover", "takeoverFrom",
        "serverCopy", "removed", "removedUtc", "skip", "codeTree", "keepOnEveryPc", "localPaths"
    };

    // ===== Where it lives =====

    /// <summary>The list beside a site's device registry, or null where the registry folder is not a known one.</summary>
    public static string? FileFor(FloSyncSite site)
    {
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder)) return null;
        var parent = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
        return parent == null ? null : Path.Combine(parent, FileName);
    }

    /// <summary>True when <paramref name="file"/> sits right in <paramref name="folder"/>.</summary>
    public static bool IsAllowedFile(string? file, string? folder)
    {
        if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            return dir != null && Path.GetFileName(file).Length > 0
                && string.Equals(dir.TrimEnd('\\', '/'), Path.GetFullPath(folder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Only the owner, and only from a PC, changes the list.</summary>
    public static bool CanAdd(bool isOwner, FloSyncSite site) => isOwner && site.Kind == FloSyncSiteKind.Desktop;

    // ===== Rules =====

    /// <summary>Null when <paramref name="id"/> may name a folder; otherwise why not.</summary>
    public static string? ValidateId(string? id)
    {
        if (string.IsNullOrEmpty(id)) return "The folder has no id.";
        if (id.Length > MaxIdLength) return "The folder id is too long.";
        if (!char.IsAsciiLetterOrDigit(id[0])) return "The folder id must start with a letter or a digit.";
        if (id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            return "The folder id may hold only letters, digits, '-' and '_'.";
        return null;
    }

    /// <summary>A folder's shown name, trimmed, or null with the reason in <paramref name="error"/>.</summary>
    public static string? ValidateName(string? name, out string error)
    {
        error = "";
        var n = (name ?? "").Trim();
        if (n.Length == 0) { error = "Give the folder a name."; return null; }
        if (n.Length > MaxNameLength) { error = $"The name is longer than {MaxNameLength} characters."; return null; }
        if (n.Any(char.IsControl) || n.IndexOfAny(BadNameChars) >= 0)
        {
            error = "The name cannot hold any of \\ / : * ? \" < > |.";
            return null;
        }
        if (n is "." or ".." || n.EndsWith('.')) { error = "The name cannot end with a dot."; return null; }
        return n;
    }

    /// <summary>True for a top folder of the drive FloSync never shares on its own.</summary>
    public static bool IsForbiddenRoot(string? name)
    {
        var n = (name ?? "").Trim();
        return ForbiddenRoots.Any(r => string.Equals(r, n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A folder's place under the drive root, made canonical, or null with the reason in
    /// <paramref name="why"/>. A place under a top folder synced another way is allowed only
    /// where a folder of <paramref name="list"/> moved from Resilio (or one computer's own
    /// folder) already holds it.
    /// </summary>
    public static string? NormalizeRelativePath(string? path, out string why, IEnumerable<FloSyncFolder>? list = null)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(path)) { why = "The folder has no place on the drive."; return null; }
        if (path.Contains(':') || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            why = "The place must be a folder on the drive, not a full path.";
            return null;
        }
        var canon = FloSyncAccess.CanonPath(path);
        if (canon.Length == 0) { why = "The folder has no place on the drive."; return null; }
        if (canon.Length > MaxPathLength) { why = "The folder's place is too long."; return null; }
        var parts = canon.Split('\\');
        foreach (var part in parts)
        {
            if (part is "." or ".." || part.EndsWith('.') || part.Any(char.IsControl) || part.IndexOfAny(BadNameChars) >= 0)
            {
                why = $"\"{part}\" is not a folder name Windows can use.";
                return null;
            }
        }
        if (parts[0].StartsWith('.') || parts[0].StartsWith('$'))
        {
            why = $"\"{parts[0]}\" holds the drive's own files.";
            return null;
        }
        if (IsForbiddenRoot(parts[0])
            && list?.Any(f => (f.Takeover || f.IsDeviceEntry) && FloSyncAccess.Covers(f.RelativePath, canon)) != true)
        {
            why = $"\"{parts[0]}\" is a company folder that is synced another way.";
            return null;
        }
        return canon;
    }

    /// <summary>"full" or "placeholders"; anything else reads as "full".</summary>
    public static string NormalizeServerCopy(string? value) =>
        string.Equals((value ?? "").Trim(), "placeholders", StringComparison.OrdinalIgnoreCase) ? "placeholders" : "full";

    /// <summary>True when one path is the other or holds it.</summary>
    public static bool Overlaps(string? a, string? b) => FloSyncAccess.Covers(a, b) || FloSyncAccess.Covers(b, a);

    /// <summary>
    /// An id made from the name: lower case, letters and digits joined by '-', with a number on
    /// the end when the id is taken already.
    /// </summary>
    public static string MakeId(string? name, IEnumerable<string> taken)
    {
        var used = new HashSet<string>(taken.Where(t => t != null), StringComparer.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        foreach (var ch in (name ?? "").Normalize(System.Text.NormalizationForm.FormD))
        {
            if (char.IsAsciiLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            else if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) { }
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var stem = sb.ToString().Trim('-');
        if (stem.Length > 40) stem = stem[..40].Trim('-');
        if (stem.Length == 0) stem = "folder";
        var id = stem;
        for (var n = 2; used.Contains(id); n++) id = stem + "-" + n;
        return id;
    }

    /// <summary>
    /// Null when <paramref name="e"/> may join <paramref name="existing"/>; otherwise why not. The
    /// entry to store, with its name, place and server copy made clean, comes back in <paramref name="ok"/>.
    /// </summary>
    public static string? Validate(FloSyncFolder e, IEnumerable<FloSyncFolder> existing, out FloSyncFolder? ok)
    {
        ok = null;
        var others = existing?.Where(f => f != null).ToList() ?? new List<FloSyncFolder>();
        var idError = ValidateId(e.Id);
        if (idError != null) return idError;
        var name = ValidateName(e.Name, out var nameError);
        if (name == null) return nameError;
        var rel = NormalizeRelativePath(e.RelativePath, out var why, others.Append(e));
        if (rel == null) return why;
        if (others.Any(f => string.Equals(f.Id, e.Id, StringComparison.Ordinal)))
            return "A folder with the same id is already in the list.";
        if (!e.IsDeviceEntry)
        {
            var clash = others.FirstOrDefault(f => !f.IsDeviceEntry && Overlaps(f.RelativePath, rel));
            if (clash != null) return $"\"{clash.Name}\" is already shared and overlaps this folder.";
        }
        ok = e with
        {
            Name = name,
            RelativePath = rel,
            ServerCopy = NormalizeServerCopy(e.ServerCopy),
            ForDeviceId = string.IsNullOrWhiteSpace(e.ForDeviceId) ? null : FloSyncAccess.NormalizeDevice(e.ForDeviceId),
        };
        return null;
    }

    /// <summary>The entries that pass the rules, the first of each id.</summary>
    public static IReadOnlyList<FloSyncFolder> Valid(IEnumerable<FloSyncFolder>? list)
    {
        if (list == null) return None;
        var all = list.Where(f => f != null).ToList();
        var kept = new List<FloSyncFolder>();
        foreach (var f in all)
        {
            if (ValidateId(f.Id) != null || ValidateName(f.Name, out _) == null
                || NormalizeRelativePath(f.RelativePath, out _, all) == null)
                continue;
            if (kept.Any(k => string.Equals(k.Id, f.Id, StringComparison.Ordinal))) continue;
            kept.Add(f);
        }
        return kept;
    }

    /// <summary>The folders the whole company shares: valid, not one computer's own, not removed.</summary>
    public static IReadOnlyList<FloSyncFolder> CompanyFolders(IEnumerable<FloSyncFolder>? list) =>
        Valid(list).Where(f => !f.IsDeviceEntry && !f.Removed).ToList();

    /// <summary>A full path's place under <paramref name="root"/>, or null with the reason.</summary>
    public static string? RelativeFromRoot(string? absolutePath, string root, out string reason, IEnumerable<FloSyncFolder>? list = null)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(absolutePath) || string.IsNullOrWhiteSpace(root))
        {
            reason = "Choose a folder.";
            return null;
        }
        var prefix = root.Trim().Replace('/', '\\').TrimEnd('\\');
        var full = absolutePath.Trim().Replace('/', '\\').TrimEnd('\\');
        if (!full.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase))
        {
            reason = $"The folder must be inside {prefix}\\.";
            return null;
        }
        return NormalizeRelativePath(full[(prefix.Length + 1)..], out reason, list);
    }

    public static string? RelativeFromRoot(string? absolutePath, FloSyncSite site, out string reason, IEnumerable<FloSyncFolder>? list = null) =>
        RelativeFromRoot(absolutePath, site.RootFolder, out reason, list);

    /// <summary>
    /// Where a folder chosen on the drive would be listed, or null when it cannot be: outside the
    /// root, not a usable place, or overlapping a folder already listed.
    /// </summary>
    public static string? PlanAdd(string? absolutePath, string root, IEnumerable<FloSyncFolder>? folders, out string reason)
    {
        var list = folders?.ToList() ?? new List<FloSyncFolder>();
        var rel = RelativeFromRoot(absolutePath, root, out reason, list);
        if (rel == null) return null;
        var clash = list.FirstOrDefault(f => !f.IsDeviceEntry && !f.Removed && Overlaps(f.RelativePath, rel));
        if (clash != null)
        {
            reason = string.Equals(FloSyncAccess.CanonPath(clash.RelativePath), rel, StringComparison.OrdinalIgnoreCase)
                ? $"\"{clash.Name}\" is already in the list."
                : $"\"{clash.Name}\" is already shared and overlaps this folder.";
            return null;
        }
        return rel;
    }

    public static string? PlanAdd(string? absolutePath, FloSyncSite site, IEnumerable<FloSyncFolder>? folders, out string reason) =>
        PlanAdd(absolutePath, site.RootFolder, folders, out reason);

    // ===== Folders moved from Resilio =====

    /// <summary>
    /// Why a top folder may not be moved from Resilio to FloSync, or null: Syderio's own folder
    /// never moves, General only once Syderio's files have left it, and nothing the company keeps
    /// on its never-move list.
    /// </summary>
    public static string? TakeoverRefusal(string? name, SyderioSystemReadiness? readiness, IEnumerable<string>? neverMove)
    {
        var n = (name ?? "").Trim();
        if (string.Equals(n, SyderioSystemLayout.FolderName, StringComparison.OrdinalIgnoreCase))
            return $"\"{n}\" holds Syderio's own files and is never moved.";
        if (string.Equals(n, "General", StringComparison.OrdinalIgnoreCase) && readiness?.Ready != true)
            return "General still holds Syderio's own files. It can move once every computer uses the Syderio System folder.";
        if (neverMove?.Any(x => string.Equals((x ?? "").Trim(), n, StringComparison.OrdinalIgnoreCase)) == true)
            return $"\"{n}\" is on the company's list of folders that never move.";
        return null;
    }

    /// <summary>
    /// A top folder's name as it is moved, or null with the reason: one folder right under the
    /// root, with a name Windows can use, and not refused.
    /// </summary>
    public static string? NormalizeTakeoverPath(string? name, out string bad, SyderioSystemReadiness? readiness, IEnumerable<string>? neverMove)
    {
        bad = "";
        var n = ValidateName(name, out var error);
        if (n == null) { bad = error; return null; }
        if (n.StartsWith('.') || n.StartsWith('$')) { bad = $"\"{n}\" holds the drive's own files."; return null; }
        var refusal = TakeoverRefusal(n, readiness, neverMove);
        if (refusal != null) { bad = refusal; return null; }
        return n;
    }

    /// <summary>True for a Resilio share that may be offered for moving to FloSync.</summary>
    public static bool IsTakeoverCandidate(string? name, SyderioSystemReadiness? readiness, IEnumerable<string>? neverMove) =>
        ResilioSharesApply && NormalizeTakeoverPath(name, out _, readiness, neverMove) != null;

    // ===== Reading and writing =====

    /// <summary>Reads the list file. No file is Missing; a file that cannot be read is Unreadable, never empty.</summary>
    public static FolderListRead Read(string? file)
    {
        if (string.IsNullOrEmpty(file)) return new FolderListRead(None, FolderListStatus.Missing, Array.Empty<string>());
        try
        {
            if (!File.Exists(file)) return new FolderListRead(None, FolderListStatus.Missing, Array.Empty<string>());
            if (new FileInfo(file).Length > MaxFileBytes)
                return new FolderListRead(None, FolderListStatus.Unreadable, new[] { "the folder list file is too large" });
            byte[] bytes;
            try { bytes = File.ReadAllBytes(file); }
            catch (IOException)
            {
                // Most likely caught while being written; one more try after a moment.
                Thread.Sleep(100);
                bytes = File.ReadAllBytes(file);
            }
            var read = Parse(FloSyncControlWatch.DecodeText(bytes));
            FloSyncControlWatch.Observed(file, bytes, "folders", read.Status == FolderListStatus.Ok);
            return read;
        }
        catch (Exception ex)
        {
            return new FolderListRead(None, FolderListStatus.Unreadable, new[] { ex.Message });
        }
    }

    /// <summary>
    /// The list from its text. Entries that break the rules, or repeat an id, are left out and
    /// named in Dropped; the rest still reads Ok.
    /// </summary>
    public static FolderListRead Parse(string? json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject root || root["folders"] is not JsonArray folders)
                return new FolderListRead(None, FolderListStatus.Unreadable, new[] { "the folder list is not a folder list" });
            var dropped = new List<string>();
            var raw = new List<FloSyncFolder>();
            void Take(JsonNode? node, bool asRemoved)
            {
                if (node is not JsonObject o) { dropped.Add("an entry that is not an object"); return; }
                var e = FromJson(o, out var error);
                if (e == null) dropped.Add(error);
                else raw.Add(e with { Removed = asRemoved || e.Removed });
            }
            foreach (var node in folders) Take(node, false);
            if (root["removed"] is JsonArray gone)
                foreach (var node in gone) Take(node, true);
            var entries = new List<FloSyncFolder>();
            var removed = new List<FloSyncFolder>();
            foreach (var e in raw)
            {
                var target = e.Removed ? removed : entries;
                var rel = NormalizeRelativePath(e.RelativePath, out var why, raw);
                var problem = ValidateId(e.Id) ?? (ValidateName(e.Name, out var nameError) == null ? nameError : null) ?? (rel == null ? why : null);
                if (problem == null && target.Any(f => string.Equals(f.Id, e.Id, StringComparison.Ordinal)))
                    problem = "the id is in the list twice";
                // Tombstones may share the place of a live folder that came back.
                if (problem == null && !e.Removed && !e.IsDeviceEntry
                    && entries.FirstOrDefault(f => !f.IsDeviceEntry && Overlaps(f.RelativePath, rel)) is { } clash)
                    problem = $"overlaps {clash.Name}";
                if (problem != null) { dropped.Add($"{e.Name} ({e.Id}): {problem}"); continue; }
                target.Add(e with { Name = e.Name.Trim(), RelativePath = rel! });
            }
            return new FolderListRead(entries, FolderListStatus.Ok, dropped)
            {
                Removed = removed,
                Extra = JsonExtras.From(root, KnownTop),
            };
        }
        catch (Exception ex)
        {
            return new FolderListRead(None, FolderListStatus.Unreadable, new[] { ex.Message });
        }
    }

    private static FloSyncFolder? FromJson(JsonObject o, out string error)
    {
        error = "";
        var id = Str(o["id"]);
        var name = Str(o["name"]);
        var path = Str(o["path"]);
        if (id.Length == 0 || path.Length == 0) { error = "an entry without an id or a place"; return null; }
        FolderSkip? skip = null;
        if (o["skip"] is JsonObject so)
        {
            skip = FloSyncSkipList.Clean(Strings(so["patterns"]), Strings(so["keep"]), Bool(so["confirmed"]), out var why);
            if (skip == null) { error = $"{name} ({id}): the skip list is not valid: {why}"; return null; }
        }
        FolderCodeTree? tree = null;
        if (o["codeTree"] is JsonNode tn)
        {
            tree = FolderCodeTree.FromJson(tn, out var treeError);
            if (tree == null) { error = $"{name} ({id}): {treeError}"; return null; }
        }
        FolderKeepList? keep = null;
        if (o["keepOnEveryPc"] is JsonArray ka)
        {
            keep = FolderKeepList.Check(Strings(ka), out var problem);
            if (keep == null) { error = $"{name} ({id}): {problem}"; return null; }
        }
        LocalPathMap? local = null;
        if (o["localPaths"] is JsonObject lo)
            local = new LocalPathMap(lo.Select(kv => new KeyValuePair<string, string>(kv.Key, Str(kv.Value))));
        return new FloSyncFolder(id, name, path, Str(o["createdBy"]), Time(o["createdUtc"]),
            Str(o["forDevice"]) is { Length: > 0 } dev ? dev : null, Bool(o["takeover"]),
            Str(o["takeoverFrom"]) is { Length: > 0 } from ? from : null, NormalizeServerCopy(Str(o["serverCopy"])))
        {
            Removed = Bool(o["removed"]),
            RemovedUtc = Time(o["removedUtc"]),
            Skip = skip,
            CodeTree = tree,
            KeepOnEveryPc = keep is { Count: > 0 } ? keep : null,
            LocalPaths = local is { Count: > 0 } ? local : null,
            Extra = JsonExtras.From(o, KnownEntry),
        };
    }

    private static JsonObject ToJson(FloSyncFolder f)
    {
        var o = new JsonObject
        {
            ["id"] = f.Id,
            ["name"] = f.Name,
            ["path"] = f.RelativePath,
            ["createdBy"] = f.CreatedBy ?? "",
            ["createdUtc"] = f.CreatedUtc?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ["serverCopy"] = NormalizeServerCopy(f.ServerCopy),
        };
        if (f.IsDeviceEntry) o["forDevice"] = f.ForDeviceId;
        if (f.Takeover)
        {
            o["takeover"] = true;
            o["takeoverFrom"] = f.TakeoverFrom;
        }
        if (f.Removed) o["removed"] = true;
        if (f.RemovedUtc is { } r) o["removedUtc"] = r.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        if (f.Skip is { } s)
            o["skip"] = new JsonObject
            {
                ["patterns"] = new JsonArray(s.Patterns.Select(p => (JsonNode?)JsonValue.Create(p)).ToArray()),
                ["keep"] = new JsonArray(s.Keep.Select(p => (JsonNode?)JsonValue.Create(p)).ToArray()),
                ["confirmed"] = s.Confirmed,
            };
        if (f.CodeTree is { } t) o["codeTree"] = t.ToJson();
        if (f.KeepOnEveryPc is { Count: > 0 } k)
            o["keepOnEveryPc"] = new JsonArray(k.Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
        if (f.LocalPaths is { Count: > 0 } lp)
        {
            var m = new JsonObject();
            foreach (var (dev, path) in lp.OrderBy(x => x.Key, StringComparer.Ordinal)) m[dev] = path;
            o["localPaths"] = m;
        }
        f.Extra?.WriteTo(o);
        return o;
    }

    /// <summary>The list as its file holds it.</summary>
    public static string Serialize(IEnumerable<FloSyncFolder> folders, IEnumerable<FloSyncFolder>? removed, JsonExtras? extra = null)
    {
        var root = new JsonObject
        {
            ["version"] = 1,
            ["folders"] = new JsonArray(folders.Select(f => (JsonNode?)ToJson(f with { Removed = false })).ToArray()),
            ["removed"] = new JsonArray((removed ?? None).Select(f => (JsonNode?)ToJson(f with { Removed = true })).ToArray()),
        };
        extra?.WriteTo(root);
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Writes the whole list through a temporary file, so a reader sees the old list or the new one.</summary>
    public static void WriteAtomic(string file, IEnumerable<FloSyncFolder> folders, IEnumerable<FloSyncFolder>? removed, JsonExtras? extra = null)
    {
        FloSyncWriteGuard.ThrowIfRefused(Path.GetDirectoryName(file));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temp = file + ".tmp";
        File.WriteAllText(temp, Serialize(folders, removed, extra), new System.Text.UTF8Encoding(false));
        File.Move(temp, file, overwrite: true);
    }

    // ===== Changes to the file =====

    /// <summary>
    /// Reads the list, lets <paramref name="change"/> make the new one and writes it, all under
    /// one lock, then reads it back. A list that does not read Ok is never written over; a
    /// missing one only where <paramref name="allowCreate"/> says so.
    /// </summary>
    private static FolderAddResult Change(string file, string folder, bool allowCreate,
        Func<FolderListRead, (List<FloSyncFolder> Folders, List<FloSyncFolder> Removed, FolderAddResult? Refusal, FloSyncFolder? Result, string Message)> change)
    {
        if (!IsAllowedFile(file, folder)) return new FolderAddResult(false, "The folder list file is not in the FloSync folder.");
        lock (WriteLock)
        {
            try
            {
                var read = Read(file);
                if (read.Status == FolderListStatus.Unreadable)
                    return new FolderAddResult(false, "The folder list could not be read right now. Try again in a minute.");
                if (read.Status == FolderListStatus.Missing && !allowCreate)
                    return new FolderAddResult(false, "The folder list file is not there right now (it may be being copied). Try again in a minute.");
                var (folders, removed, refusal, result, message) = change(read);
                if (refusal != null) return refusal;
                WriteAtomic(file, folders, removed, read.Extra);
                var back = Read(file);
                if (back.Status != FolderListStatus.Ok)
                    return new FolderAddResult(false, "The folder list was written but could not be read back. Check it before relying on it.");
                var saved = result == null ? null
                    : back.Folders.Concat(back.Removed).FirstOrDefault(f => string.Equals(f.Id, result.Id, StringComparison.Ordinal)) ?? result;
                return new FolderAddResult(true, message, saved);
            }
            catch (Exception ex)
            {
                return new FolderAddResult(false, "Could not save the folder list: " + ex.Message);
            }
        }
    }

    private static FolderAddResult NotListed => new(false, "That folder is not in the list.");

    public static FolderAddResult AddToFile(string file, string folder, FloSyncFolder e, bool allowCreate = false) =>
        Change(file, folder, allowCreate, read =>
        {
            var folders = read.Folders.ToList();
            if (read.Removed.Any(r => string.Equals(r.Id, e.Id, StringComparison.Ordinal)))
                return (folders, read.Removed.ToList(), new FolderAddResult(false, "A folder with the same id was removed for everyone and cannot come back under it."), null, "");
            var error = Validate(e, folders, out var ok);
            if (error != null || ok == null) return (folders, read.Removed.ToList(), new FolderAddResult(false, error ?? "The folder is not valid."), null, "");
            folders.Add(ok);
            return (folders, read.Removed.ToList(), null, ok, "Added.");
        });

    /// <summary>A folder leaves the list for everyone; it stays as a tombstone stamped with the time.</summary>
    public static FolderAddResult RemoveForEveryoneInFile(string file, string folder, string id, DateTime nowUtc) =>
        Change(file, folder, false, read =>
        {
            var folders = read.Folders.ToList();
            var found = folders.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));
            if (found == null) return (folders, read.Removed.ToList(), NotListed, null, "");
            folders.Remove(found);
            var tomb = found with { Removed = true, RemovedUtc = nowUtc.ToUniversalTime() };
            return (folders, read.Removed.Append(tomb).ToList(), null, tomb, "Removed for everyone.");
        });

    /// <summary>A folder stays in the file but stops syncing everywhere: a tombstone without a time.</summary>
    public static FolderAddResult UnlistInFile(string file, string folder, string id) =>
        Change(file, folder, false, read =>
        {
            var folders = read.Folders.ToList();
            var found = folders.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));
            if (found == null) return (folders, read.Removed.ToList(), NotListed, null, "");
            folders.Remove(found);
            var tomb = found with { Removed = true };
            return (folders, read.Removed.Append(tomb).ToList(), null, tomb, "No longer synced.");
        });

    /// <summary>Records a folder as removed for every PC, whether or not it is still listed.</summary>
    public static FolderAddResult MarkRemovedInFile(string file, string folder, FloSyncFolder tomb, DateTime nowUtc) =>
        Change(file, folder, false, read =>
        {
            var folders = read.Folders.Where(f => !string.Equals(f.Id, tomb.Id, StringComparison.Ordinal)).ToList();
            var removed = read.Removed.ToList();
            var had = removed.FirstOrDefault(r => string.Equals(r.Id, tomb.Id, StringComparison.Ordinal));
            if (had != null) return (folders, removed, null, had, "Already removed for everyone.");
            var stamped = tomb with { Removed = true, RemovedUtc = (tomb.RemovedUtc ?? nowUtc).ToUniversalTime() };
            removed.Add(stamped);
            return (folders, removed, null, stamped, "Removed for everyone.");
        });

    private static FolderAddResult Update(string file, string folder, string id, Func<FloSyncFolder, (FloSyncFolder? Next, string? Refusal)> update, string message) =>
        Change(file, folder, false, read =>
        {
            var folders = read.Folders.ToList();
            var i = folders.FindIndex(f => string.Equals(f.Id, id, StringComparison.Ordinal));
            if (i < 0) return (folders, read.Removed.ToList(), NotListed, null, "");
            var (next, refusal) = update(folders[i]);
            if (refusal != null || next == null) return (folders, read.Removed.ToList(), new FolderAddResult(false, refusal ?? "Nothing changed."), null, "");
            folders[i] = next;
            return (folders, read.Removed.ToList(), null, next, message);
        });

    public static FolderAddResult SetServerCopyInFile(string file, string folder, string id, string value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        if (v is not ("full" or "placeholders")) return new FolderAddResult(false, "Choose full files or placeholders for the server copy.");
        return Update(file, folder, id, f => (f with { ServerCopy = v }, null), "Saved.");
    }

    /// <summary>What every PC keeps on the drive for a folder; an empty list clears it.</summary>
    public static FolderAddResult SetKeepOnEveryPcInFile(string file, string folder, string id, IReadOnlyList<string> paths)
    {
        var keep = FolderKeepList.Check(paths ?? Array.Empty<string>(), out var problem);
        if (keep == null) return new FolderAddResult(false, problem);
        return Update(file, folder, id, f => (f with { KeepOnEveryPc = keep.Count > 0 ? keep : null }, null), "Saved.");
    }

    /// <summary>
    /// A folder's skip list. A list that would leave out much of the folder, by the counts made on
    /// disk, needs the owner's confirmation first. An empty list clears it.
    /// </summary>
    public static FolderAddResult SetSkipInFile(string file, string folder, string id, FolderSkip skip, bool isOwner, (int Skipped, int Kept)? counts)
    {
        if (!isOwner) return new FolderAddResult(false, "Only the owner changes what a folder skips.");
        if (counts is { } c && FloSyncSkipList.TooMuch(c.Skipped, c.Kept, skip.Confirmed) is { } tooMuch)
            return new FolderAddResult(false, tooMuch);
        return Update(file, folder, id, f => (f with { Skip = skip.IsEmpty ? null : skip }, null), "Saved.");
    }

    // ===== For others =====

    /// <summary>
    /// The company folders that are on this PC's disk, with where they are: FloSync's own
    /// connections, as FloDrive lists them. A list file or device id not given is the site's own.
    /// </summary>
    public static IReadOnlyList<(string Name, string LocalFolder)> ExistingFolders(FloSyncSite site, string? listFile, string? deviceId)
    {
        var read = Read(listFile ?? FileFor(site));
        if (read.Status != FolderListStatus.Ok) return Array.Empty<(string, string)>();
        var found = new List<(string, string)>();
        foreach (var f in CompanyFolders(read.Folders))
        {
            try
            {
                var local = FloSyncLinkedFolders.PathFor(site, f, deviceId ?? "");
                if (Directory.Exists(local)) found.Add((f.Name, local));
            }
            catch { }
        }
        return found;
    }

    private static string Str(JsonNode? n)
    {
        try { return n is JsonValue v && v.TryGetValue<string>(out var s) && s != null ? s.Trim() : ""; }
        catch { return ""; }
    }

    private static bool Bool(JsonNode? n)
    {
        try { return n is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        catch { return false; }
    }

    private static DateTime? Time(JsonNode? n) =>
        DateTime.TryParse(Str(n), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : null;

    private static List<string> Strings(JsonNode? n) =>
        n is JsonArray a ? a.Select(Str).Where(s => s.Length > 0).ToList() : new List<string>();
}
