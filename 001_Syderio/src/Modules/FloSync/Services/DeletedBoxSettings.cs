using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Owners' keep time for the server's Deleted Items box, stored as a small JSON file in the shared
/// FloSync folder so every machine reads the same value.
/// </summary>
public static class DeletedBoxSettings
{
    public const string FileName = "deleted-items-settings.json";

    public static string? FileIn(string sharedFolder) =>
        string.IsNullOrWhiteSpace(sharedFolder) ? null : Path.Combine(sharedFolder, FileName);

    /// <summary>
    /// Null means the value is allowed; the range is 1 to 3650 days inclusive, so 0 and negatives
    /// are refused as well as anything over 3650.
    /// </summary>
    public static string? RangeRefusal(int days) =>
        days >= 1 && days <= 3650
            ? null
            : $"Choose between {1} and {3650} days.";

    /// <summary>The file, or null when there isn't one yet or it's unusable. Read on every machine the
    /// FloSync folder is on, not only the one allowed to change it.</summary>
    public static DeletedBoxKeep? Read(string? sharedFolder)
    {
        try
        {
            var path = FileIn(sharedFolder);
            // Files over 64 KB are treated as absent rather than read, which keeps a stray large
            // file from being loaded on every machine.
            if (path == null || !File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return null;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o) return null;
            // An out-of-range keepDays makes the whole file count as absent, so a hand-edited 0 or
            // 9999 falls back to the machine's own setting.
            if (o["keepDays"] is not JsonValue dv || !dv.TryGetValue<int>(out var days)
                || RangeRefusal(days) != null) return null;
            var by = o["changedBy"] is JsonValue bv && bv.TryGetValue<string>(out var b) && b != null ? b : "";
            // Unparseable or missing changedUtc becomes the Unix epoch rather than failing the
            // read; the keep time alone decides whether the file is used.
            var utc = o["changedUtc"] is JsonValue uv && uv.TryGetValue<string>(out var u)
                && DateTime.TryParse(u, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                    ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : DateTime.UnixEpoch;
            return new DeletedBoxKeep(days, by, utc);
        }
        catch { return null; }   // unreadable is the same as absent: a set-up that can't be read
    }

    /// <summary>Write it atomically, the way every FloSync file is written, so another machine reading at
    /// the same moment sees the old file or the new one, never half of either.</summary>
    public static string? Write(string? sharedFolder, int days,
                                string? changedBy, DateTime nowUtc)
    {
        // The range check runs first, so a bad value is refused even when the shared folder is
        // missing.
        var refusal = RangeRefusal(days);
        if (refusal != null) return refusal;
        var file = FileIn(sharedFolder);
        if (file == null || !Directory.Exists(sharedFolder!))
            return "The company FloSync folder is not available right now.";
        try
        {
            // This throws InvalidOperationException, which the catch below rethrows instead of
            // turning it into a refusal sentence.
            FloSyncWriteGuard.ThrowIfRefused(sharedFolder!);  // an owner's kill stands even for this
            var o = new JsonObject
            {
                ["version"] = 1,
                ["keepDays"] = days,
                ["changedBy"] = changedBy ?? "",
                ["changedUtc"] = nowUtc.ToUniversalTime().ToString("o"),
            };
            File.WriteAllText(file + ".tmp", o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                              new UTF8Encoding(false));
            // The overwriting move is what makes the write atomic; a failure before it leaves the
            // old file in place and only a stale .tmp behind.
            File.Move(file + ".tmp", file, overwrite: true);
            return null;
        }
        catch (InvalidOperationException) { throw; }
        catch (Exception ex) { return $"The keep time could not be saved: {ex.Message}"; }
    }

    /// <summary>The listing, with the owners' own time in <see cref="DeletedBoxListing.KeepDays"/> instead
    /// of the machine's setting. Everything else in the listing stays the machine's.</summary>
    public static DeletedBoxListing WithOwnersKeep(DeletedBoxListing listing, string? sharedFolder)
    {
        var keep = Read(sharedFolder);
        return keep == null ? listing : listing with { KeepDays = keep.Days };
    }

    /// <summary>
    /// from and to are only placed into the text; callers decide when a lower value needs this
    /// question.
    /// </summary>
    public static string LowerQuestion(int from, int to) =>
        "Keep deleted folders " + to + " days instead of " + from + "?\n\n" +
        "Folders already in the server's FloDrive Deleted Items that are older than " + to + " days are " +
        "deleted for good from about 24 hours from now. Their cloud copies stay in the clouds' own bins." +
        "\n\nChange it?";
}
