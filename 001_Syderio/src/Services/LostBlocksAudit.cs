using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// A one-time, read-only look through the block decision history for time the person had booked
/// and confirmed that a later change not made by them took away: the block was deleted, or moved
/// to another project. Each such change is one row of a CSV report, written on this computer and
/// to the shared audit folder, with the project the block has now and whether the person booked
/// it again themselves. Nothing in the database is changed.
/// </summary>
public sealed class LostBlocksAudit
{
    public const string Header = "Date,Start,End,ProjectBefore,ConfidenceBefore,EventUtc,EventSource,Change,ProjectNow,RebookedByPerson,Minutes";

    private readonly string _user;
    private readonly string _localFolder;
    private readonly string? _sharedFolder;

    public LostBlocksAudit(string user, string localFolder, string? sharedFolder = null)
    {
        _user = string.IsNullOrWhiteSpace(user) ? "unknown" : user.Trim();
        _localFolder = localFolder;
        _sharedFolder = sharedFolder;
    }

    private sealed record Entry(string LogicalId, string Kind, string Source, string Actor, string OccurredUtc,
        string Date, string Start, string End, string? Project, string Confidence, bool Confirmed);

    /// <summary>
    /// Runs once: a flag already "true" answers AlreadyDone. The flag is set only after the
    /// local report has been written; a shared copy that fails is retried at the next start.
    /// </summary>
    public LostBlocksAuditResult Run(string databasePath, Func<string?> getFlag, Action<string> setFlagDone)
    {
        if (string.Equals(getFlag(), "true", StringComparison.OrdinalIgnoreCase))
            return new LostBlocksAuditResult("AlreadyDone", 0, 0, 0, "", "");

        var rows = Find(ReadHistory(databasePath));
        var csv = new StringBuilder(Header).Append("\r\n");
        foreach (var r in rows)
            csv.Append(string.Join(",", new[]
            {
                r.Date, r.Start, r.End, Cell(r.ProjectBefore), Cell(r.ConfidenceBefore), r.EventUtc,
                Cell(r.EventSource), Cell(r.Change), Cell(r.ProjectNow), r.RebookedByPerson ? "yes" : "no",
                r.Minutes.ToString(CultureInfo.InvariantCulture),
            })).Append("\r\n");

        string name = "lost-blocks-" + Safe(_user) + "-" + Safe(Environment.MachineName) + ".csv";
        Directory.CreateDirectory(_localFolder);
        string local = Path.Combine(_localFolder, name);
        File.WriteAllText(local, csv.ToString(), new UTF8Encoding(true));

        string shared = "";
        string? sharedFolder = _sharedFolder ?? SharedFolder();
        bool sharedOk = sharedFolder == null;
        if (sharedFolder != null)
        {
            try
            {
                Directory.CreateDirectory(sharedFolder);
                shared = Path.Combine(sharedFolder, name);
                File.Copy(local, shared, overwrite: true);
                sharedOk = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Warn("[LostBlocksAudit] the shared copy could not be written: " + ex.Message);
                shared = "";
            }
        }
        if (sharedOk) setFlagDone("true");
        return new LostBlocksAuditResult(sharedOk ? "Done" : "SharedCopyFailed",
            rows.Count, rows.Sum(r => r.Minutes), rows.Count(r => r.RebookedByPerson), local, shared);
    }

    private static string? SharedFolder()
    {
        try { return AppConstants.SharedDataPath("Timesheet Audit"); }
        catch { return null; }
    }

    private static List<Entry> ReadHistory(string databasePath)
    {
        var list = new List<Entry>();
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT LogicalBlockId, MutationKind, EventSource, ActorType, OccurredUtc,
                   Date, StartTime, EndTime, ProjectName, Confidence, IsConfirmed
            FROM TimeBlockAllocationHistory ORDER BY LogicalBlockId, Id
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Entry(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetString(5), r.GetString(6), r.GetString(7), r.IsDBNull(8) ? null : r.GetString(8),
                r.GetString(9), r.GetInt64(10) != 0));
        return list;
    }

    /// <summary>The lost changes in a history already ordered by block and by time.</summary>
    private static List<LostBlockRow> Find(List<Entry> history)
    {
        var found = new List<LostBlockRow>();
        foreach (var block in history.GroupBy(e => e.LogicalId))
        {
            var steps = block.ToList();
            Entry last = steps[^1];
            string projectNow = string.Equals(last.Kind, "delete", StringComparison.OrdinalIgnoreCase) ? "" : last.Project ?? "";
            for (int i = 1; i < steps.Count; i++)
            {
                Entry before = steps[i - 1], change = steps[i];
                if (!before.Confirmed || string.IsNullOrWhiteSpace(before.Project)) continue;
                if (string.Equals(change.Actor, "user", StringComparison.OrdinalIgnoreCase)) continue;
                bool deleted = string.Equals(change.Kind, "delete", StringComparison.OrdinalIgnoreCase);
                bool moved = !deleted && !string.Equals(before.Project, change.Project, StringComparison.OrdinalIgnoreCase);
                if (!deleted && !moved) continue;
                bool rebooked = steps.Skip(i + 1).Any(s =>
                    string.Equals(s.Actor, "user", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(s.Kind, "delete", StringComparison.OrdinalIgnoreCase));
                found.Add(new LostBlockRow(before.Date, Clock(before.Start), Clock(before.End), before.Project!,
                    before.Confidence, change.OccurredUtc, change.Source,
                    deleted ? "deleted" : "moved to " + (change.Project ?? "no project"),
                    projectNow, rebooked, Minutes(before.Start, before.End)));
            }
        }
        return found;
    }

    private static string Clock(string stored) =>
        BlockTime.TryParse(stored, out var t, null) ? t.ToString("HH:mm", CultureInfo.InvariantCulture) : stored;

    private static int Minutes(string start, string end) =>
        BlockTime.TryParse(start, out var s, null) && BlockTime.TryParse(end, out var e, null) && e > s
            ? (int)Math.Round((e - s).TotalMinutes)
            : 0;

    private static string Cell(string? text)
    {
        string value = text ?? "";
        // A cell Excel would read as a formula is opened as text.
        if (value.Length > 0 && "=+-@".Contains(value[0])) value = "'" + value;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
