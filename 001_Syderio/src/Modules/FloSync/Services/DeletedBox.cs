#nullable enable
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where the server keeps the folders it has deleted and moved into FloDrive Deleted Items.
/// </summary>
/// <remarks>
/// <para>
/// A folder deleted in an Office FloDrive is moved here. It is moved, never copied.
/// A folder that cannot be moved here is left where it is and an alert is raised - an
/// alert that nothing was deleted.
/// </para>
/// <para>
/// FloDrive Deleted Items is made locked like the server's internal folders, because it is
/// not shared: an Office FloDrive must never be able to change it.
/// </para>
/// </remarks>
public sealed partial class DeletedBox
{
    /// <summary>
    /// Used when the options give zero or a negative number of days.
    /// </summary>
    public const int DefaultKeepDays = 90;
    public const int MinKeepDays = 1;
    /// <summary>
    /// KeepDays is clamped into MinKeepDays..MaxKeepDays only when a purge date is worked out; the
    /// property itself takes any value.
    /// </summary>
    public const int MaxKeepDays = 3650;
    public const string DefaultFolderName = "FloDrive Deleted Items";
    public const string IndexFileName = "deleted-folders.json";

    /// <summary>
    /// Keeps the names from BoxNameFor short enough that Root plus the name stays a usable path.
    /// </summary>
    private const int MaxBoxNameLength = 200;     // staying well under the 260-character path limit
    /// <summary>
    /// Rename reports this as a move to another disk, so the caller can give the other-disk text
    /// instead of a bare error.
    /// </summary>
    private const int ErrorNotSameDevice = 17;    // Windows: ERROR_NOT_SAME_DEVICE, the rename cannot move between volumes

    /// <summary>
    /// Every read and write of the index goes through this lock, so two moves within this process
    /// never save over each other's list.
    /// </summary>
    private readonly object _lock = new();
    private readonly IBoxSecurity _security;
    /// <summary>
    /// Returns an id for the volume a path is on, or null when it cannot be told; a null always
    /// stops a move.
    /// </summary>
    private readonly Func<string, string?> _volumeOf;
    /// <summary>
    /// Can be replaced so that box names and purge dates can be worked out for a fixed moment.
    /// </summary>
    private readonly Func<DateTime> _now;

    public DeletedBox(DeletedBoxOptions options)
    {
        // Both roots are kept full and without a trailing backslash, because later checks join
        // them with "\\" and compare them as text.
        SiteRoot = Clean(options.SiteRoot ?? CompanyDrive.Current.ServerRoot);
        Root = Clean(options.Root ?? DefaultRootFor(SiteRoot));
        // A value of zero or below means none was given, so 90 days are kept.
        ConfiguredKeepDays = options.KeepDays > 0 ? options.KeepDays : DefaultKeepDays;
        KeepDays = ConfiguredKeepDays;
        ShortcutFolder = string.IsNullOrWhiteSpace(options.ShortcutFolder) ? null : options.ShortcutFolder;
        _security = options.Security ?? new WindowsBoxSecurity();
        _volumeOf = options.VolumeOf ?? VolumeIds.IdOf;
        _now = options.Now ?? (() => DateTime.UtcNow);
    }

    /// <summary>The folder on the server where folders deleted in an Office FloDrive are kept.</summary>
    public string Root { get; }

    /// <summary>The folder shared to the Office FloDrives.</summary>
    public string SiteRoot { get; }

    /// <summary>The number of days given in the options, or <see cref="DefaultKeepDays" /> when none is given.</summary>
    public int ConfiguredKeepDays { get; }

    /// <summary>The number of days a folder may be kept in FloDrive Deleted Items before it is deleted for good.</summary>
    public int KeepDays { get; set; }

    /// <summary>When <see cref="KeepDays" /> was lowered, or <c>null</c> while it has not been lowered since it was set: a lowering only ever takes effect after <see cref="LoweredKeepGrace" /> from that moment.</summary>
    public DateTime? KeepDaysChangedUtc { get; set; }

    /// <summary>The folder on this computer where the shortcut opening FloDrive Deleted Items is put, or <c>null</c> when there is none.</summary>
    public string? ShortcutFolder { get; }

    /// <summary>The file listing the folders that are in FloDrive Deleted Items.</summary>
    public string IndexFile => Path.Combine(Root, IndexFileName);

    /// <summary>Puts the shortcut opening FloDrive Deleted Items into <see cref="ShortcutFolder" />. The check is by where the shortcut points, not by its name: it is made again only when it points somewhere else or at nothing.</summary>
    public string EnsureShortcut()
    {
        // With no shortcut folder set, nothing is made and there is nothing to report.
        if (ShortcutFolder == null) return null;
        try
        {
            // The box root is made and locked first, so the shortcut never points at a folder that
            // does not exist.
            var problem = EnsureRoot();
            if (problem != null) return problem;
            FloSyncWriteGuard.ThrowIfRefused(ShortcutFolder);
            if (!Directory.Exists(ShortcutFolder)) return "the desktop folder " + ShortcutFolder + " is not there";

            var path = Path.Combine(ShortcutFolder, ShortcutName);
            // A target with a trailing backslash still counts as the same place as Root, since
            // Root never ends in one.
            if (string.Equals(ShellShortcut.TargetOf(path)?.TrimEnd('\\'), Root, StringComparison.OrdinalIgnoreCase)) return null;

            var made = ShellShortcut.Create(path, Root, "Folders deleted for everyone in FloSync, kept " + KeepDays + " days (administrators only)");
            if (made == null) FloSyncLog.WriteInfo("[FloSync] shortcut " + path + " points at FloDrive Deleted Items (" + Root + ").");
            // Create returns null when it worked, or the text of what went wrong otherwise.
            return made == null ? null : "the shortcut could not be made: " + made;
        }
        catch (Exception ex)
        {
            // Any failure comes back as text, so a missing shortcut never stops the service.
            return ex.Message;
        }
    }

    private static string Clean(string p)
    {
        // When the path cannot be made full, the trimmed text is used as it is; a null path ends
        // up as an empty string.
        try { return Path.GetFullPath(p.Trim()).TrimEnd('\\'); }
        catch { return (p ?? "").Trim().TrimEnd('\\'); }
    }

    public static string DefaultRootFor(string siteRoot)
    {
        // When siteRoot gives no drive, this falls back to a folder on D:.
        try { return Path.Combine(Path.GetPathRoot(Path.GetFullPath(siteRoot))!, DefaultFolderName); }
        catch { return Path.Combine("D:\\", DefaultFolderName); }
    }

    /// <summary>Why <paramref name="boxRoot" /> cannot be FloDrive Deleted Items, or <c>null</c> when it can: it must be a full local path, not on Q:, not a whole drive, with no empty, hidden or dot part, and not inside or around <paramref name="siteRoot" />.</summary>
    public static string? RootRefusal(string boxRoot, string? siteRoot)
    {
        if (string.IsNullOrWhiteSpace(boxRoot)) return "no folder is set for the server's FloDrive Deleted Items";
        var trimmed = boxRoot.Trim();
        // Checked before the fully-qualified test, because a UNC path would pass that test.
        if (trimmed.StartsWith("\\\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal)) return "FloDrive Deleted Items cannot be on a network path";
        if (!Path.IsPathFullyQualified(trimmed)) return "FloDrive Deleted Items needs a full path such as D:\\FloDrive Deleted Items";

        string box;
        try { box = Path.GetFullPath(trimmed).TrimEnd('\\'); }
        catch (Exception ex) { return "FloDrive Deleted Items path is not valid: " + ex.Message; }

        // Checked on the full path, so a relative spelling cannot get round it.
        if (box.StartsWith("Q:", StringComparison.OrdinalIgnoreCase)) return "FloDrive Deleted Items can never be on Q: (Q: is synced to every computer)";

        var root = Path.GetPathRoot(box);
        // Example: for "D:\\" the root is "D:\\", and the trimmed box "D:" is no longer than "D:",
        // so it is refused.
        if (root == null || box.Length <= root.TrimEnd('\\').Length) return "FloDrive Deleted Items cannot be a whole drive";

        var parts = box[root.Length..].Split('\\');
        // Windows drops trailing dots and spaces from names, so such a part could point at a
        // folder other than the one written.
        if (parts.Any(s => s.Length == 0 || s.StartsWith('.') || s.EndsWith('.') || s.EndsWith(' '))) return "FloDrive Deleted Items path has an empty, hidden or dot part";

        if (!string.IsNullOrWhiteSpace(siteRoot))
        {
            string? site;
            try { site = Path.GetFullPath(siteRoot.Trim()).TrimEnd('\\'); }
            catch { site = siteRoot.Trim().TrimEnd('\\'); }
            // Refused in both directions: a box inside the shared folder would be synced, and a
            // box around it would take in live data.
            if (string.Equals(box, site, StringComparison.OrdinalIgnoreCase)
                || box.StartsWith(site + "\\", StringComparison.OrdinalIgnoreCase)
                || site.StartsWith(box + "\\", StringComparison.OrdinalIgnoreCase))
                return "FloDrive Deleted Items cannot be inside or around the shared folders (" + site + ")";
        }
        return null;
    }

    /// <summary>The name given to a folder in FloDrive Deleted Items: its own name, the date and time it was deleted and who deleted it, so that one folder's name never hides which copy is which.</summary>
    public static string BoxNameFor(string name, string deletedBy, DateTime whenUtc)
    {
        // Control characters and any character not allowed in a file name become '_', so the name
        // is always one path part.
        string Strip(string s, char[] bad) => new((s ?? "").Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        var bad = Path.GetInvalidFileNameChars();
        var stem = Strip(name, bad).Trim().Trim('.', ' ');
        if (stem.Length == 0) stem = "folder";
        // The name and who deleted it are cut separately (80 and 60 characters), so a long name
        // cannot push out the date and the person.
        if (stem.Length > 80) stem = stem[..80].Trim();
        var who = Strip(deletedBy, bad).Trim().Trim('.', ' ');
        if (who.Length == 0) who = "someone";
        if (who.Length > 60) who = who[..60].Trim();
        // The date shown is local time; DeletedUtc in the entry stays in UTC.
        var local = DateTime.SpecifyKind(whenUtc, DateTimeKind.Utc).ToLocalTime();
        // Example: "Plans (deleted 2024-03-05 1412 by anna)". Two deletions of the same name in
        // the same minute get the same text, so MoveIn adds " (2)".
        var box = stem + " (deleted " + local.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + " by " + who + ")";
        // A cut name is trimmed again, so it never ends in a space.
        return box.Length <= MaxBoxNameLength ? box : box[..MaxBoxNameLength].Trim();
    }

    /// <summary>When a box folder is due to be deleted for good: its deletion plus the days it is kept at that time, and, only right after <see cref="KeepDays" /> is lowered, at least <see cref="LoweredKeepGrace" /> from the lowering.</summary>
    public DateTime PurgeAfterUtc(DeletedBoxEntry e)
    {
        // The days in force now are used, not the days in force when the folder was deleted, so a
        // change applies to every folder already in the box.
        var due = e.DeletedUtc + TimeSpan.FromDays(Math.Clamp(KeepDays, MinKeepDays, MaxKeepDays));
        // This stays null while KeepDaysChangedUtc is null, and then the grace plays no part.
        var lowered = KeepDaysChangedUtc + LoweredKeepGrace;
        // Example: deleted 100 days ago, days lowered to 30 an hour ago: due was 70 days ago, so
        // the folder is purged one day after the lowering.
        return lowered is { } l && l > due ? l : due;
    }

    /// <summary>Makes FloDrive Deleted Items on the server: outside the shared folders, locked so that a user on an Office FloDrive cannot read it or put anything into it.</summary>
    public string? EnsureRoot()
    {
        var refused = RootRefusal(Root, SiteRoot);
        if (refused != null) return refused;
        // This throws instead of returning text; EnsureShortcut catches it, and MoveIn does not.
        FloSyncWriteGuard.ThrowIfRefused(Root);

        try
        {
            // A file with the box name would make CreateDirectory fail, so that case is named on
            // its own.
            if (File.Exists(Root)) return "a file has the name of FloDrive Deleted Items (" + Root + ")";
            if (!Directory.Exists(Root)) Directory.CreateDirectory(Root);
            // A link in place of the box would send the moved folders and the purges to wherever
            // it points.
            if ((File.GetAttributes(Root) & FileAttributes.ReparsePoint) != 0) return "FloDrive Deleted Items (" + Root + ") is a link, not a folder";
        }
        catch (Exception ex)
        {
            return "FloDrive Deleted Items (" + Root + ") could not be made: " + ex.Message;
        }

        // A box that is already locked is not locked again, and nothing is logged.
        if (_security.IsLocked(Root)) return null;
        var problem = _security.Lock(Root);
        if (problem != null) return "FloDrive Deleted Items (" + Root + ") could not be locked: " + problem;

        FloSyncLog.WriteInfo("[FloSync] the server's FloDrive Deleted Items " + Root + " is locked (SYSTEM and Administrators only).");
        return null;
    }

    /// <summary>Reads the index of folders in FloDrive Deleted Items, none when there is none yet, and <c>null</c> when the index file exists but cannot be read or is not a valid index (the text of the failure is in <paramref name="error" />).</summary>
    public List<DeletedBoxEntry>? Load(out string error)
    {
        error = "";
        try
        {
            // A missing index means an empty box. This is different from an index that cannot be
            // read, which returns null.
            if (!File.Exists(IndexFile)) return new List<DeletedBoxEntry>();
            var root = JsonNode.Parse(File.ReadAllText(IndexFile)) as JsonObject;
            // Without a "folders" array the whole file is refused, so it is never saved over with
            // an empty list.
            if (root?["folders"] is not JsonArray array)
            {
                error = "the list of FloDrive Deleted Items (" + IndexFile + ") is not valid";
                return null;
            }
            var result = new List<DeletedBoxEntry>();
            foreach (var node in array)
            {
                // Entries that are not objects, or that cannot be parsed, are skipped; the next
                // Save leaves them out for good.
                if (node is not JsonObject o) continue;
                var entry = Parse(o);
                if (entry != null) result.Add(entry);
            }
            return result;
        }
        catch (Exception ex)
        {
            error = "the list of FloDrive Deleted Items (" + IndexFile + ") could not be read: " + ex.Message;
            return null;
        }
    }

    /// <summary>Writes the index file: a temporary file first, then a move, so that a stop in the middle never destroys the last good index file.</summary>
    private void Save(IEnumerable<DeletedBoxEntry> list)
    {
        var array = new JsonArray();
        foreach (var e in list)
        {
            var o = new JsonObject
            {
                ["id"] = e.Id,
                ["folderId"] = e.FolderId,
                ["name"] = e.Name,
                ["path"] = e.RelativePath,
                ["boxName"] = e.BoxName,
                ["deletedUtc"] = e.DeletedUtc.ToUniversalTime().ToString("o"),
                ["deletedBy"] = e.DeletedBy,
                ["state"] = e.State.ToString(),
                ["bytes"] = e.Bytes,
                ["files"] = e.Files,
                ["locked"] = e.Locked
            };
            // Optional fields are only written when they are set, and Parse reads a missing field
            // as empty or false.
            if (e.RemovedUtc != null) o["removedUtc"] = e.RemovedUtc.Value.ToUniversalTime().ToString("o");
            if (e.OriginalAcl != null) o["originalAcl"] = e.OriginalAcl;
            if (e.PlaceholdersOnly) o["placeholdersOnly"] = true;
            if (e.Takeover) o["takeover"] = true;
            if (e.RestoreRequestId != null) o["restoreRequest"] = e.RestoreRequestId;
            if (e.RestoreBy != null) o["restoreBy"] = e.RestoreBy;
            if (e.IsFile) o["isFile"] = true;
            array.Add(o);
        }
        var json = new JsonObject { ["version"] = 1, ["folders"] = array }
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        FloSyncWriteGuard.ThrowIfRefused(Root);
        var temp = IndexFile + ".tmp";
        // Written without a byte order mark.
        File.WriteAllText(temp, json, new UTF8Encoding(false));
        // The move replaces the index in one step, so a reader finds either the old file or the
        // new one.
        File.Move(temp, IndexFile, true);
    }

    /// <summary>Reads one entry of the index; a value of wrong type or missing reads as empty, and an entry without an id or a usable box name is skipped.</summary>
    private static DeletedBoxEntry? Parse(JsonObject o)
    {
        try
        {
            // A missing key, or a value of another JSON type, reads as "" and never throws.
            string S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? (s ?? "") : "";
            long L(string k) => o[k] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
            bool B(string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            // A date with no zone is taken as UTC, and a date that cannot be read gives null.
            DateTime? D(string k) => DateTime.TryParse(S(k), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;

            var id = S("id");
            var boxName = S("boxName");
            // The box name is joined to Root for deletes and moves, so a path separator or "." or
            // ".." would point outside the box folder.
            if (id.Length == 0 || boxName.Length == 0 || boxName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || boxName is "." or "..") return null;
            // An unknown state reads as Boxed, which lets the entry be purged.
            var state = Enum.TryParse<DeletedBoxState>(S("state"), true, out var parsed) ? parsed : DeletedBoxState.Boxed;
            // A missing deletion date becomes the Unix epoch, so that entry is due for purging at
            // once.
            var acl = S("originalAcl");
            var request = S("restoreRequest");
            var by = S("restoreBy");
            var entry = new DeletedBoxEntry(id, S("folderId"), S("name"), S("path"), boxName, D("deletedUtc") ?? DateTime.UnixEpoch, S("deletedBy"))
            {
                State = state,
                Bytes = L("bytes"),
                Files = L("files"),
                RemovedUtc = D("removedUtc"),
                Locked = B("locked"),
                OriginalAcl = acl.Length > 0 ? acl : null,
                PlaceholdersOnly = B("placeholdersOnly"),
                Takeover = B("takeover"),
                RestoreRequestId = request.Length > 0 ? request : null,
                RestoreBy = by.Length > 0 ? by : null,
                IsFile = B("isFile")
            };
            return entry;
        }
        catch
        {
            return null;
        }
    }
}
