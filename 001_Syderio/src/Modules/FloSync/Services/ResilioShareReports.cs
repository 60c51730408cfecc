using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What Resilio Sync, not FloSync, says a computer has in it: one small file per computer, next to
/// the sync root.
/// </summary>
/// <param name="Shares">the Resilio folder names this computer has, as Resilio says it</param>
/// <param name="UpdatedUtc">when this computer last wrote the list</param>
public sealed record ResilioShareReport(
    string DeviceId,
    string Machine,
    string UserName,
    IReadOnlyList<string> Shares,
    DateTime UpdatedUtc);

/// <summary>
/// The <c>resilio-shares</c> folder next to the sync root: one JSON file per computer, written by
/// that computer and read by the others.
/// </summary>
public static class ResilioShareReports
{
    /// <summary>the folder's name next to the sync root</summary>
    public const string FolderName = "resilio-shares";

    /// <summary>Write again at least this often, so the roster never looks abandoned.</summary>
    public static readonly TimeSpan RewriteEvery = TimeSpan.FromHours(6);

    /// <summary>A file nobody has rewritten for this long belongs to a computer that is gone.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    /// <summary>Caps the share list, so a corrupt file cannot make it grow without end.</summary>
    private const int MaxShares = 200;

    /// <summary>the roster folder for a site, or null when the site has no usable path</summary>
    public static string? FolderFor(FloSyncSite site)
    {
        // A site with an unrecognised registry folder has no roster, and readers then treat every
        // computer as "did not say".
        if (!FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder))
        {
            return null;
        }
        // The roster sits beside the registry folder. Trailing backslashes are trimmed first so
        // the parent is the sync root and not the folder itself.
        var root = Path.GetDirectoryName(site.RegistryFolder.TrimEnd('\\'));
        return root is null ? null : Path.Combine(root, FolderName);
    }

    public static string Serialize(ResilioShareReport r)
    {
        var shares = new JsonArray();
        foreach (var s in r.Shares.Take(MaxShares))
        {
            shares.Add(s);
        }
        var root = new JsonObject
        {
            ["deviceId"] = r.DeviceId,
            ["machine"] = r.Machine,
            ["userName"] = r.UserName,
            ["shares"] = shares,
            ["updatedUtc"] = r.UpdatedUtc.ToUniversalTime().ToString("o"),
        };
        // The output must keep the same keys that Parse reads back.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>null when the file is not a roster this build can use</summary>
    public static ResilioShareReport? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                return null;
            }
            // The device id is upper-cased so that ReadAll and Holders can key it with ordinal
            // comparison.
            var id = root["deviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var machine = root["machine"]?.GetValue<string>()?.Trim() ?? "";
            var user = root["userName"]?.GetValue<string>()?.Trim() ?? "";
            // A missing or over-long machine name, or an over-long user name, rejects the whole
            // file rather than truncating it.
            if (!FloSyncRegistry.IsValidDeviceId(id) || machine.Length == 0 || machine.Length > 64 || user.Length > 128)
            {
                return null;
            }
            // A timestamp without an offset is read as UTC. A missing or unparsable timestamp
            // rejects the file, because staleness cannot be judged without it.
            if (!DateTime.TryParse(
                    root["updatedUtc"]?.GetValue<string>(), null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var updated))
            {
                return null;
            }
            var shares = new List<string>();
            if (root["shares"] is JsonArray arr)
            {
                // Bad entries are skipped one by one. A share name containing a path separator or
                // a colon is dropped, not the whole file.
                foreach (var node in arr.Take(MaxShares))
                {
                    if (node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)
                        && s.Length <= 255 && s.IndexOfAny(new[] { '\\', '/', ':' }) < 0)
                    {
                        shares.Add(s.Trim());
                    }
                }
            }
            return new ResilioShareReport(id!, machine, user, shares, DateTime.SpecifyKind(updated, DateTimeKind.Utc));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>One file per computer and user: the machine and user names make the file name.</summary>
    public static void WriteOwn(string folder, ResilioShareReport r)
    {
        Directory.CreateDirectory(folder);
        var bad = Path.GetInvalidFileNameChars();
        // Invalid file name characters become '_', so different machine or user names can map to
        // the same file and overwrite each other.
        string Clean(string x) => string.Concat(x.Select(c => bad.Contains(c) ? '_' : c));
        var path = Path.Combine(folder, Clean(r.Machine) + "__" + Clean(r.UserName) + ".json");
        // The file is written to a temp file and then moved into place, so readers never see a
        // half-written roster.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Serialize(r));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Every fresh report, one per device (the newest file wins if two exist: the same computer
    /// under two user names is still one computer). Corrupt and old files are skipped.
    /// </summary>
    public static List<ResilioShareReport> ReadAll(string? folder, DateTime nowUtc)
    {
        var best = new Dictionary<string, ResilioShareReport>(StringComparer.Ordinal);
        try
        {
            if (folder is null || !Directory.Exists(folder))
            {
                return new List<ResilioShareReport>();
            }
            foreach (var path in Directory.EnumerateFiles(folder, "*.json"))
            {
                try
                {
                    var r = Parse(File.ReadAllText(path));
                    if (r is null || nowUtc - r.UpdatedUtc > MaxAge)
                    {
                        continue;
                    }
                    // When two files report the same device, the newer one wins. If both have the
                    // same timestamp, the one enumerated first stays.
                    if (!best.TryGetValue(r.DeviceId, out var old) || old.UpdatedUtc < r.UpdatedUtc)
                    {
                        best[r.DeviceId] = r;
                    }
                }
                catch
                {
                    // one bad file is one bad computer, not the roster
                }
            }
        }
        catch
        {
            // no roster yet: nothing was written anywhere
        }
        return best.Values.ToList();
    }

    /// <summary>
    /// The devices that do have the share, and the devices whose report is on file (a computer
    /// with no report is "not known" instead of being treated as a computer that is out).
    /// </summary>
    public static (HashSet<string> Has, HashSet<string> Known) Holders(IEnumerable<ResilioShareReport> reports, string shareName)
    {
        var has = new HashSet<string>(StringComparer.Ordinal);
        var known = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in reports)
        {
            known.Add(r.DeviceId);
            // Share names match case-insensitively, as in ShouldWrite.
            if (r.Shares.Any(s => string.Equals(s, shareName, StringComparison.OrdinalIgnoreCase)))
            {
                has.Add(r.DeviceId);
            }
        }
        return (has, known);
    }

    /// <summary>
    /// Write the own report when it would say something new: the share list changed, or the
    /// computer has not written for <see cref="RewriteEvery" />. Keeps the shared folder quiet and
    /// keeps the staleness rule meaningful.
    /// </summary>
    public static bool ShouldWrite(
        IReadOnlyList<string> shares, IReadOnlyList<string>? lastWritten, DateTime lastWrittenUtc, DateTime nowUtc) =>
        lastWritten is null
            || nowUtc < lastWrittenUtc
            || nowUtc - lastWrittenUtc >= RewriteEvery
            || !shares.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .SequenceEqual(lastWritten.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
}
