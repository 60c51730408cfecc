using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Reads and writes <see cref="FileName"/> — the list that says which
/// shared folders each computer is allowed to send and receive.
/// </summary>
/// <remarks>
/// File format (UTF-8, no byte-order mark):
/// <code>
/// {
///   "version": 2,
///   "devices": {
///     "a1b2c3d4": { "folders": [ "PDF K", "Company Wide\\Receiving Room" ],
///                   "changedBy": "Firstname Lastname", "changedUtc": "2024-01-01T12:00:00Z" }
///   }
/// }
/// </code>
///
/// The file is not edited by hand. It is written whole through a temporary
/// file when changed and read back immediately after.
/// </remarks>
public sealed class FileAccessStore : IAccessStore
{
    public const string FileName = "access.json";

    /// <summary>
    /// The largest file this will read. Anything larger is not treated as
    /// an access list.
    /// </summary>
    public const long MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Static, so two stores on the same file in one process cannot interleave a read, write and
    /// move.
    /// </summary>
    private static readonly object WriteLock = new();

    private readonly string _folder;
    private readonly bool _writable;
    private readonly Func<IReadOnlyList<FloSyncFolder>?>? _folders;

    public FileAccessStore(
        string folder,
        bool isWriter = true,
        Func<IReadOnlyList<FloSyncFolder>?>? folders = null)
    {
        _folder = folder;
        _writable = isWriter;
        _folders = folders;
    }

    /// <summary>
    /// The current folder list, or null when none was given or it could
    /// not be read.
    /// </summary>
    private IReadOnlyList<FloSyncFolder>? FoldersNow()
    {
        // Any failure in the supplier counts as no folder list, which later blocks a save that
        // needs one.
        try { return _folders?.Invoke(); }
        catch { return null; }
    }

    public string File => Path.Combine(_folder, FileName);

    /// <summary>True when this computer owns the list and may change it.</summary>
    public bool CanWrite => _writable;

    // ===== Where it lives =====

    /// <summary>
    /// The list beside a site's folder registry, or null where the registry
    /// folder is not a known one.
    /// </summary>
    public static string? FileFor(FloSyncSite site)
    {
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder))
            return null;
        // TrimEnd keeps a trailing backslash from making the registry folder its own parent.
        var parent = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
        return parent == null ? null : Path.Combine(parent, FileName);
    }

    /// <summary>
    /// The store for a site's list, which may be changed only from a desktop
    /// site, or null where the site has none.
    /// </summary>
    public static FileAccessStore? ForSite(
        FloSyncSite site, Func<IReadOnlyList<FloSyncFolder>?>? folders = null)
    {
        var file = FileFor(site);
        return file == null ? null
            : new FileAccessStore(Path.GetDirectoryName(file)!, site.Kind == FloSyncSiteKind.Desktop, folders);
    }

    // ===== Serialisation =====

    public static string Serialize(AccessList list, IReadOnlyDictionary<string, AccessMeta> meta)
    {
        var devices = new JsonObject();
        // Computers with metadata but no folders are written too, in ordinal order so unchanged
        // lists serialise identically.
        foreach (var id in list.DeviceIds.Concat(meta.Keys).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
        {
            var folders = new JsonArray();
            foreach (var f in list.Roots(id))
                folders.Add(f);

            var entry = new JsonObject { ["folders"] = folders };
            if (meta.TryGetValue(id, out var m))
            {
                entry["changedBy"] = m.ChangedBy;
                // The round-trip "o" format is what Parse reads back as UTC.
                entry["changedUtc"] = m.ChangedUtc.ToUniversalTime().ToString("o");
            }
            devices[id] = entry;
        }

        var root = new JsonObject { ["version"] = AccessVersions.Current, ["devices"] = devices };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// <paramref name="list"/> lets an older file be moved to the current
    /// version; without it the read stays at the version the file gives.
    /// </summary>
    public static AccessRead Parse(string? json, IEnumerable<FloSyncFolder>? list = null)
    {
        try
        {
            // Empty text is unreadable, not an empty list; only a file that does not exist counts
            // as missing.
            if (string.IsNullOrWhiteSpace(json)) return AccessRead.Unreadable;
            if (JsonNode.Parse(json) is not JsonObject root) return AccessRead.Unreadable;
            if (root["devices"] is not JsonObject devices) return AccessRead.Unreadable;

            var sources = list?.ToList();

            // A file that gives no usable version is read as version 1.
            var version = 1;
            try
            {
                // Zero, negative or non-numeric versions fall back to 1, so such a file goes
                // through the upgrade.
                if (root["version"] is JsonValue v && v.TryGetValue<int>(out var n) && n > 0)
                    version = n;
            }
            catch { version = 1; }

            var errors = new List<string>();
            var warnings = new List<string>();
            var roots = new Dictionary<string, string[]>(StringComparer.Ordinal);
            var meta = new Dictionary<string, AccessMeta>(StringComparer.Ordinal);

            foreach (var prop in devices)
            {
                var id = FloSyncAccess.NormalizeDevice(prop.Key);
                if (!AccessTargets.IsValid(id))
                {
                    // Noted and skipped; the rest of the file is still read.
                    errors.Add("a computer entry with an invalid id");
                    continue;
                }
                // Unlike an invalid id, this stops the whole read rather than dropping only the
                // entry.
                if (prop.Value is not JsonObject entry || entry["folders"] is not JsonArray folders)
                {
                    // An entry without a folder list makes the whole file unreadable.
                    return AccessRead.Unreadable;
                }

                // Problems with phone entries are warnings and do not make the read Partial, so
                // removals stay allowed.
                var issues = AccessTargets.IsPhone(id) ? warnings : errors;
                if (meta.ContainsKey(id))
                {
                    // The first entry for an id wins; ids are compared after normalising, so
                    // differently written keys can collide.
                    issues.Add($"{id}: the computer is in the file twice");
                    continue;
                }

                var names = new List<string>();
                foreach (var f in folders)
                {
                    if (f is JsonValue v && v.TryGetValue<string>(out var s) && s != null) names.Add(s);
                    else issues.Add($"{id}: a folder that is not text");
                }
                // Folders CleanSet drops are reported per computer instead of failing the read.
                var clean = FloSyncAccess.CleanSet(names, out var dropped, sources);
                issues.AddRange(dropped.Select(d => $"{id}: {d}"));

                // Only a list with folders in it is kept; the computer's
                // entry is recorded either way.
                if (clean.Count > 0) roots[id] = clean.ToArray();

                var changedBy = SafeString(entry["changedBy"]);
                // A missing or bad time becomes DateTime.MinValue in UTC rather than an error.
                var changedUtc = DateTime.TryParse(SafeString(entry["changedUtc"]),
                    null, System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                    ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
                    : DateTime.MinValue.ToUniversalTime();
                // An over-long name or one with control characters is kept as empty, not rejected.
                meta[id] = new AccessMeta(
                    changedBy.Length <= 128 && !changedBy.Any(char.IsControl) ? changedBy : "",
                    changedUtc);
            }

            // Errors come before warnings in Dropped; the upgrade runs only when a folder list was
            // given.
            return AccessVersions.Upgrade(
                new AccessRead(new AccessList(roots),
                    errors.Count == 0 ? AccessStatus.Ok : AccessStatus.Partial,
                    meta, errors.Concat(warnings).ToList()) { Version = version },
                sources);
        }
        catch
        {
            // Any exception, including deep or malformed JSON, gives Unreadable and never a
            // partial list.
            return AccessRead.Unreadable;
        }
    }

    /// <summary>Text that arrived without being text, as empty rather than lost with the file.</summary>
    private static string SafeString(JsonNode? n)
    {
        try { return n is JsonValue v && v.TryGetValue<string>(out var s) && s != null ? s : ""; }
        catch { return ""; }
    }

    // ===== Read =====

    public AccessRead Read()
    {
        try
        {
            var file = File;
            if (!System.IO.File.Exists(file))
                return AccessRead.Missing;
            // Larger than any real list, so it is not read at all.
            if (new FileInfo(file).Length > MaxFileBytes)
                return AccessRead.Unreadable;

            byte[] bytes;
            try
            {
                bytes = System.IO.File.ReadAllBytes(file);
            }
            catch (IOException)
            {
                // Most likely caught while being written; one more try after a moment.
                Thread.Sleep(100);
                // A second IOException goes to the outer catch and the read is reported as
                // unreadable.
                bytes = System.IO.File.ReadAllBytes(file);
            }

            var read = Parse(FloSyncControlWatch.DecodeText(bytes), FoldersNow());
            // Recorded as good only when the read had no errors.
            FloSyncControlWatch.Observed(file, bytes, "access", read.Status == AccessStatus.Ok);
            return read;
        }
        catch
        {
            return AccessRead.Unreadable;
        }
    }

    // ===== Save =====

    /// <param name="changed">Desired lists, keyed by computer id, exactly as that computer should have them.</param>
    /// <param name="changedBy">Who is making the change.</param>
    /// <param name="nowUtc">A time this computer believes is current.</param>
    /// <param name="isOwner">Whether the person making the change may change access.</param>
    public AccessSaveResult Save(
        IReadOnlyDictionary<string, IReadOnlyList<string>> changed,
        string changedBy, DateTime nowUtc, bool isOwner)
    {
        var empty = new Dictionary<string, AccessDiff>();
        if (!isOwner)
            return new AccessSaveResult(false, "Only an admin or the owner can make changes.", null, empty);
        if (!_writable)
            return new AccessSaveResult(false, "Access can only be changed from a PC.", null, empty);

        // Nothing to write is not an error — the file was left exactly as
        // it was, which is what the person asked for.
        if (changed.Count == 0)
            return new AccessSaveResult(true, "Nothing to save.", Read(), empty);

        var folders = FoldersNow();

        // Check every path before touching the file, so a save that cannot
        // succeed changes nothing at all.
        var wanted = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (idIn, leaves) in changed)
        {
            var id = FloSyncAccess.NormalizeDevice(idIn);
            // One bad id or path fails the whole save before the file is touched.
            if (!AccessTargets.IsValid(id))
                return new AccessSaveResult(false, "That is not a valid computer.", null, empty);

            var clean = new List<string>();
            foreach (var leaf in leaves ?? Array.Empty<string>())
            {
                var path = FloSyncAccess.NormalizePath(leaf, out var why, folders);
                if (path == null)
                    return new AccessSaveResult(false, $"\"{leaf}\" cannot be shared. {why}", null, empty);
                clean.Add(path);
            }

            // Only the minimal set of folders is written.
            var kept = FloSyncAccess.Minimal(clean);
            // The limit applies after Minimal, so nested folders that collapse into one parent do
            // not count.
            if (kept.Count > 1000)
                return new AccessSaveResult(false,
                    $"That is more than {1000} separate folders.", null, empty);
            wanted[id] = kept;
        }

        lock (WriteLock)
        {
            try
            {
                // Read again under the lock; the diff is taken against this copy.
                var before = Read();
                // A missing file may be created, but an unreadable one is never overwritten.
                if (before.Status == AccessStatus.Unreadable)
                    return new AccessSaveResult(false,
                        "The access list could not be read just now, so it was not changed. Try again in a minute.",
                        null, empty);
                // An older or unverifiable file is left alone without the folder list; a missing
                // file has nothing to lose.
                if (before.Version < AccessVersions.Current || (folders == null && HoldsRootThatNeedsTheList(File)))
                    if (before.Status != AccessStatus.Missing)
                        return new AccessSaveResult(false,
                            "The folder list is not known on this PC yet, so the access list was not changed. Try again in a minute.",
                            null, empty);
                var current = before.List;
                var meta = new Dictionary<string, AccessMeta>(before.Meta, StringComparer.Ordinal);
                // Names over 128 characters are cut to 128, while Parse empties them; both drop
                // control characters.
                var who = (changedBy ?? "").Length <= 128 ? changedBy ?? "" : changedBy![..128];
                if (who.Any(char.IsControl)) who = "";

                foreach (var (id, kept) in wanted)
                {
                    // Each listed computer's folders are replaced whole, not merged with what it
                    // had.
                    current = current.With(id, kept, folders);
                    meta[id] = new AccessMeta(who, nowUtc.ToUniversalTime());
                }

                Directory.CreateDirectory(_folder);
                var temp = File + ".tmp";
                // Written to a temporary file first so a reader sees either the old list or the
                // new one, never half of it.
                System.IO.File.WriteAllText(temp, Serialize(current, meta), new UTF8Encoding(false));
                System.IO.File.Move(temp, File, overwrite: true);

                // Read it back rather than trusting what was just written.
                var saved = Read();
                // A Partial read-back is a failure here, since the file just written should have
                // no errors.
                if (!saved.CanRemove)
                    return new AccessSaveResult(false,
                        "The access list was written but could not be read back. Check it before relying on it.",
                        saved, empty);

                return new AccessSaveResult(true, "Saved.", saved,
                    FloSyncAccess.DiffSafe(before, saved));
            }
            catch (Exception ex)
            {
                // The lock is still held here; the message carries the exception text to the
                // person saving.
                return new AccessSaveResult(false, "Could not save the access list: " + ex.Message, null, empty);
            }
        }
    }

    /// <summary>
    /// True when an entry in the file names a folder under a root that can
    /// only be checked against the folder list.
    /// </summary>
    /// <remarks>
    /// Used only when the folder list is not available.
    /// </remarks>
    private static bool HoldsRootThatNeedsTheList(string file)
    {
        try
        {
            if (!System.IO.File.Exists(file)) return false;
            // Read without the size limit or Read's decoding; any failure here means false.
            if (JsonNode.Parse(System.IO.File.ReadAllText(file)) is not JsonObject r) return false;
            if (r["devices"] is not JsonObject devices) return false;
            foreach (var prop in devices)
            {
                if (prop.Value is not JsonObject entry || entry["folders"] is not JsonArray folders) continue;
                foreach (var f in folders)
                {
                    if (f is not JsonValue v || !v.TryGetValue<string>(out var s) || s == null) continue;
                    // Only the first path segment is checked against the forbidden roots.
                    if (FloSyncFolders.IsForbiddenRoot(FloSyncAccess.CanonPath(s).Split('\\')[0]))
                        return true;
                }
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>One computer, one folder list.</summary>
    public AccessSaveResult Save(
        string deviceId, IEnumerable<string> folders, string changedBy, DateTime nowUtc, bool isOwner)
        => Save(new Dictionary<string, IReadOnlyList<string>>
        {
            [deviceId] = folders.ToList()
        }, changedBy, nowUtc, isOwner);
}
