using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>One failed remote day, as an admin can act on it without opening a log: which day,
/// which slot, the project and lane it belonged to, and the (scrubbed) server reason.</summary>
public sealed record CloudFailedDayRow(
    string Date, string Slot, string Project, string Lane, string Machine,
    int HttpStatus, string ServerMessage, int Attempts, string FirstFailedUtc);

/// <summary>Permanent failures: one CSV per client machine and day,
/// enumerating the remote days this client could not deliver — the row an admin reads
/// instead of walking the client log. Best-effort in the timesheet-audit sense: share down or
/// path unwritable is a status, never a throw.</summary>
public sealed class CloudFailedDaysAudit
{
    public const string FilePrefix = "cloud-failed-days";

    public const string Header = "Date,Slot,Project,Lane,Machine,HTTP status,Server message,Attempts,FirstFailedUtc";

    private readonly string _user;
    private readonly string _machine;
    private readonly Func<DateTime> _now;
    private readonly string? _sharedRoot;

    public CloudFailedDaysAudit(string user, string? machine = null, Func<DateTime>? now = null, string? sharedRoot = null)
    {
        _user = user;
        _machine = machine ?? Environment.MachineName;
        // Local time, so the file's date follows the machine clock, not UTC.
        _now = now ?? (() => DateTime.Now);
        // Under a test host the audit goes to a temp folder; otherwise null lets the exporter
        // choose its shared root.
        _sharedRoot = sharedRoot
            ?? (Logger.IsTestHost(Process.GetCurrentProcess().ProcessName)
                ? Path.Combine(Path.GetTempPath(), "syderio-test-audit")
                : null);
    }

    /// <summary>cloud-failed-days-yyyyMMdd.csv — one per day, rewritten each collection (the day's
    /// file is the machine's current picture of that day's remote failures).</summary>
    internal string FileName => $"cloud-failed-days-{_now().ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.csv";

    /// <summary>Writes the rows to the shared machine folder; returns the file path, or null when
    /// the share is down or the path unwritable (never throws — audits must not block shutdown).</summary>
    public string? Write(IReadOnlyList<CloudFailedDayRow> rows)
    {
        try
        {
            var folder = PermanentTimesheetAuditExporter.SharedMachineFolder(_user, _machine, _sharedRoot);
            var root = Path.GetPathRoot(folder) ?? "";
            // A missing drive or share root returns null without trying CreateDirectory, so a down
            // share is reported as a status and not a thrown error.
            if (root.Length == 0 || !Directory.Exists(root)) return null;
            Directory.CreateDirectory(folder);
            var csv = new StringBuilder();
            csv.AppendLine(Header);
            foreach (var row in rows)
                csv.AppendLine(string.Join(",", Csv(row.Date), Csv(row.Slot), Csv(row.Project), Csv(row.Lane),
                    Csv(row.Machine), row.HttpStatus.ToString(CultureInfo.InvariantCulture), Csv(row.ServerMessage),
                    row.Attempts.ToString(CultureInfo.InvariantCulture), Csv(row.FirstFailedUtc)));
            var path = Path.Combine(folder, FileName);
            // Overwrites the day's file, so each collection replaces that day's earlier picture
            // instead of appending to it.
            File.WriteAllText(path, csv.ToString());
            return path;
        }
        catch (Exception ex)
        {
            // Only the message is logged; the path is still returned as null so the caller treats
            // this the same as a share that is down.
            Logger.Warn("[CloudFailedDaysAudit] not written to the shared audit folder: " + ex.Message);
            return null;
        }
    }

    private static string Csv(string? v)
    {
        v ??= "";
        // Line breaks become spaces so one failure always stays on one CSV line.
        v = v.Replace("\r", " ").Replace("\n", " ");
        // A field is quoted only when it holds a comma or a quote; inner quotes are doubled, e.g.
        // a"b becomes "a""b".
        return v.Contains(',') || v.Contains('"') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
