using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

public sealed record CloudPathDeleteOutcome(CloudDeleteStep Step, string Message);

/// <summary>
/// One record of a company folder that was deleted from the cloud.
/// </summary>
public sealed record CloudDeletedRecord(
    string BoxId,
    string FolderId,
    string Name,
    DateTime WhenUtc,
    /// <summary>Which computer did it.</summary>
    string Machine,
    /// <summary>"deleted" (it was on the cloud) or "not-there" (it was already gone).</summary>
    string Result)
{ }

/// <summary>
/// One cloud delete's end, for the line the log records it by and for the storage window
/// to show against the row.
/// </summary>
public sealed record CloudDeleteOutcome(
    DeletedBoxListedEntry Entry,
    bool Done,
    /// <summary>
    /// What the sync log records, and what the row shows — plainly, not as a rclone code.
    /// </summary>
    string Message)
{ }

/// <summary>
/// <para>
/// <b>Deleted folders, acted out on the cloud.</b> From a listing of the deleted folders this works
/// out which are <b>due</b>: not already done, not being brought back, with a valid name, and not a
/// folder that is registered again.
/// </para>
/// <para>
/// Each one gets a <c>purge</c> of exactly <c>&lt;root&gt;/&lt;name&gt;</c>, and what was done is
/// remembered in <c>deleted.json</c> in the member folder.
/// </para>
/// </summary>
public static class CloudDeletedFolders
{
    /// <summary>What this file is called, inside the member folder.</summary>
    public const string FileName = "deleted.json";

    /// <summary>A purge of one named folder is bounded — "take this long" is not an argument.</summary>
    public static readonly TimeSpan PurgeTimeout = TimeSpan.FromMinutes(30);

    /// <summary>The file that remembers the deletes this kit has already done, in a member folder.</summary>
    public static string? FileIn(string? memberFolder)
        => string.IsNullOrWhiteSpace(memberFolder) ? null : Path.Combine(memberFolder, FileName);

    /// <summary>
    /// The deletes this kit has done, read back. A file that is not there, or is not the shape it
    /// was written in, is "none done" — this is what remembers, not what decides, and a file that
    /// cannot be read must not be what stops the sweep.
    /// </summary>
    public static IReadOnlyList<CloudDeletedRecord> ReadDone(string? memberFolder)
    {
        var path = FileIn(memberFolder);
        var records = new List<CloudDeletedRecord>();
        try
        {
            if (path == null || !File.Exists(path)) return records;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root
                || root["deleted"] is not JsonArray items) return records;
            foreach (var node in items.OfType<JsonObject>())
            {
                // A key that is absent, or not a string, reads as "".
                string S(string key) => node[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
                // A missing or unreadable time leaves `when` as DateTime.MinValue. Such a record
                // sorts first and is the first one trimmed.
                DateTime.TryParse(S("whenUtc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when);
                // Due matches on BoxId, so a record without one could never exclude anything and
                // is skipped.
                if (S("boxId").Length > 0)
                    records.Add(new CloudDeletedRecord(S("boxId"), S("folderId"), S("name"),
                                                       DateTime.SpecifyKind(when, DateTimeKind.Utc),
                                                       S("machine"), S("result")));
            }
        }
        catch
        {
            // It is not there, or it is not as this was written: "none done", and what is still on
            // the list is done again.
        }
        return records;
    }

    private static void WriteDone(string? memberFolder, IReadOnlyList<CloudDeletedRecord> records)
    {
        // This is checked before the folder is created or anything is written.
        FloSyncWriteGuard.ThrowIfRefused(memberFolder);
        var items = new JsonArray();
        // Only the newest 500 records by WhenUtc are kept. Once a record is dropped, Due no longer
        // sees its BoxId as done, so an entry still listed would become due again.
        foreach (var r in records.OrderBy(r => r.WhenUtc).TakeLast(500))
        {
            items.Add(new JsonObject
            {
                ["boxId"] = r.BoxId,
                ["folderId"] = r.FolderId,
                ["name"] = r.Name,
                ["whenUtc"] = r.WhenUtc.ToUniversalTime().ToString("o"),
                ["machine"] = r.Machine,
                ["result"] = r.Result,
            });
        }
        var path = FileIn(memberFolder)!;
        Directory.CreateDirectory(memberFolder!);
        // The file is written whole to a side file and then moved over the old one. A write that
        // fails partway leaves the previous file as it was.
        File.WriteAllText(path + ".tmp",
            new JsonObject { ["version"] = 1, ["deleted"] = items }
                .ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Which of the listed deleted folders are due to go. A due folder is one not already done here,
    /// not being brought back, with a name that validates as itself, and not one of <i>our</i> live
    /// company folders again (by cloud name or by id).
    /// </summary>
    public static IReadOnlyList<DeletedBoxListedEntry> Due(
        DeletedBoxListing box,
        IReadOnlyList<CloudDeletedRecord> done,
        IEnumerable<FloSyncFolder> liveCompanyFolders)
    {
        // A listing that did not read Ok yields nothing due, so a failed listing never leads to a
        // delete.
        if (box.Status != DeletedBoxListingStatus.Ok)
            return Array.Empty<DeletedBoxListedEntry>();
        var live = liveCompanyFolders.ToList();
        var doneIds = new HashSet<string>(done.Select(d => d.BoxId), StringComparer.Ordinal);
        // The name must come back from ValidateName unchanged (ordinal), or it is not purged at
        // all. Live folders match by cloud name ignoring case, or by id exactly.
        return box.Folders.Where(e => !e.Restoring && !doneIds.Contains(e.Id)
            && FloSyncFolders.ValidateName(e.Name, out _) is { } ok
            && string.Equals(ok, e.Name, StringComparison.Ordinal)
            && !live.Any(f => string.Equals(f.CloudName, e.Name, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(f.Id, e.FolderId, StringComparison.Ordinal)))
            .ToList();
    }

    /// <summary>
    /// rclone's <c>purge</c> against a directory that is not there — exit 3, "directory not found"
    /// — means the folder is already gone.
    /// </summary>
    public static bool IsNotFound(RcloneRunResult r)
        => r.ExitCode == 3
           || (r.StdErr ?? "").Contains("directory not found", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With the listing already read, delete each due folder (<c>purge</c> of its exact name) and
    /// record it done. Deletion is irreversible and permanent: the files are gone.
    /// </summary>
    public static async Task<IReadOnlyList<CloudDeleteOutcome>> RunAsync(
        CloudProvider provider, string cloudRoot,
        DeletedBoxListing box, IEnumerable<FloSyncFolder> liveCompanyFolders,
        string? memberFolder, string machine,
        Func<IReadOnlyList<string>, TimeSpan, CancellationToken, Task<RcloneRunResult>> run,
        Func<DateTime> now, CancellationToken ct)
    {
        var outcomes = new List<CloudDeleteOutcome>();
        var done = ReadDone(memberFolder).ToList();
        var due = Due(box, done, liveCompanyFolders);
        foreach (var entry in due)
        {
            // Cancellation is checked between folders. A purge already started is left to `run`
            // and its timeout.
            ct.ThrowIfCancellationRequested();
            // Exactly `<root>/<name>`. The name is a folder name that was validated above.
            RcloneRunResult run0;
            try
            {
                run0 = await run(RcloneCommands.PurgeArgs(provider, cloudRoot, entry.Name), PurgeTimeout, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                outcomes.Add(new CloudDeleteOutcome(entry, false, ex.Message));
                continue;
            }

            // Already gone counts as done. It is recorded as "not-there" so it is not tried again
            // on the next sweep.
            var notThere = !run0.Success && IsNotFound(run0);
            if (!run0.Success && !notThere)
            {
                // Not done, recorded as such.
                var says = run0.TimedOut ? "it took too long" : run0.Cancelled ? "it was stopped"
                           : FirstLine(run0.StdErr) ?? "rclone answered " + run0.ExitCode;
                outcomes.Add(new CloudDeleteOutcome(entry, false, says));
                continue;
            }

            // The time comes from `now`, not the clock, so the record's time is whatever the
            // caller supplies.
            var record = new CloudDeletedRecord(entry.Id, entry.FolderId, entry.Name, now(), machine,
                notThere ? "not-there" : "deleted");
            // The whole list is written again after each folder. If the sweep stops partway, the
            // deletes before it are still remembered.
            done.Add(record);
            // A record that cannot be written is only logged; the delete itself still counts as done.
            try { WriteDone(memberFolder, done); }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(provider)
                                     + "): the deleted copy of " + entry.Name + " could not be written down: " + ex.Message);
            }
            outcomes.Add(new CloudDeleteOutcome(entry, true,
                notThere ? "it was not in " + CloudProviderInfo.DisplayName(provider) : "deleted"));
        }
        return outcomes;
    }

    private static string? FirstLine(string? text)
    {
        foreach (var line in (text ?? "").Split('\n').Select(l => l.Trim()))
            if (line.Length > 0) return line.Length > 300 ? line[..300] : line;
        return null;
    }
}

/// <summary>
/// Which computer this was, and how it takes part.
/// </summary>
public sealed record FetchComputer(string DeviceId, bool Connected, bool IsServer, bool KeepsAll);
