using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Syderio.Services;

/// <summary>
/// The workflow audit on this computer: one CSV file per UTC day under the local Syderio folder.
/// Decisions (amber picks, AI splits, timesheet recovery) are appended as rows; the shared
/// evidence copy uses the same columns and the same CSV form.
/// </summary>
internal sealed class LocalWorkflowAudit
{
    internal static readonly string[] Headers =
    {
        "id", "occurred_utc", "event_type", "machine", "month",
        "block_key", "project", "previous_project", "process_name", "window_title",
        "detail", "description", "left_state", "right_state", "basis",
        "document_text", "deep_context", "document_path", "browser_url", "from_title",
        "to_title", "user_messages_json", "conversation_id", "outcome", "duration_seconds",
        "app_version", "user_name", "error", "evidence_json",
    };

    private static readonly object FileGate = new();
    private readonly string _folder;
    private readonly ILocalWorkflowAuditRetentionPolicy _retention;
    private bool _pruned;

    /// <summary>Raised after a row reached the local file, with the row and its time.</summary>
    internal event Action<string[], DateTimeOffset>? RowRecorded;

    public LocalWorkflowAudit(string? folder = null, ILocalWorkflowAuditRetentionPolicy? retention = null)
    {
        _folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", AppConstants.WorkflowAuditFolder);
        _retention = retention ?? new RollingHoursRetentionPolicy();
    }

    internal static string?[] NewRow(string id, string eventType, DateTimeOffset occurredUtc)
    {
        var row = new string?[Headers.Length];
        row[0] = id;
        row[1] = occurredUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        row[2] = eventType;
        row[3] = Environment.MachineName;
        return row;
    }

    /// <summary>Empty cells for nulls; a cell a spreadsheet would run as a formula gets a leading quote.</summary>
    internal static string[] EncodeRow(string?[] row) =>
        row.Select(cell => cell is { Length: > 0 } && "=+-@".Contains(cell[0]) ? "'" + cell : cell ?? "").ToArray();

    internal static string FormatCsvRecord(IEnumerable<string?> cells) =>
        string.Join(",", cells.Select(cell =>
        {
            var value = cell ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        })) + "\n";

    internal bool TryRecordDecision(
        DateTimeOffset occurredUtc,
        string id,
        out string error,
        string? month = null,
        string? blockKey = null,
        string? project = null,
        string? previousProject = null,
        string? description = null,
        string? eventType = null,
        string? leftState = null,
        string? evidenceJson = null,
        string? detail = null)
    {
        var row = NewRow(id, eventType ?? "decision", occurredUtc);
        row[4] = month;
        row[5] = blockKey;
        row[6] = project;
        row[7] = previousProject;
        row[10] = detail;
        row[11] = description;
        row[12] = leftState;
        row[26] = Environment.UserName;
        row[28] = evidenceJson;
        var encoded = EncodeRow(row);
        try
        {
            lock (FileGate)
            {
                Directory.CreateDirectory(_folder);
                if (!_pruned)
                {
                    PruneExpired(occurredUtc);
                    _pruned = true;
                }
                var file = FileFor(occurredUtc);
                var text = (File.Exists(file) && new FileInfo(file).Length > 0 ? "" : FormatCsvRecord(Headers)) + FormatCsvRecord(encoded);
                File.AppendAllText(file, text, new UTF8Encoding(false));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
        error = "";
        RowRecorded?.Invoke(encoded, occurredUtc.ToUniversalTime());
        return true;
    }

    /// <summary>
    /// The audit rows between the two times, oldest first, one line each, cut to maxLength characters.
    /// </summary>
    internal string ReadTransitionEvidence(DateTimeOffset startUtc, DateTimeOffset endUtc, int maxLength)
    {
        var lines = new List<string>();
        for (var day = startUtc.UtcDateTime.Date; day <= endUtc.UtcDateTime.Date; day = day.AddDays(1))
        {
            var file = FileFor(new DateTimeOffset(day, TimeSpan.Zero));
            List<string[]> records;
            try
            {
                lock (FileGate)
                {
                    if (!File.Exists(file)) continue;
                    records = ParseCsv(File.ReadAllText(file));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var record in records.Skip(1))
            {
                if (record.Length != Headers.Length
                    || !DateTimeOffset.TryParse(record[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                    || at < startUtc || at > endUtc) continue;
                var parts = new[] { record[2], record[6], record[11], record[12], record[10] }.Where(p => p.Length > 0);
                lines.Add($"{at.UtcDateTime:HH:mm} {string.Join(" | ", parts)}");
            }
        }
        var text = string.Join("\n", lines);
        return text.Length > maxLength ? text[..maxLength] : text;
    }

    private string FileFor(DateTimeOffset occurredUtc) =>
        Path.Combine(_folder, $"audit-{occurredUtc.UtcDateTime:yyyyMMdd}.csv");

    private void PruneExpired(DateTimeOffset nowUtc)
    {
        var cutoff = _retention.GetCutoffUtc(nowUtc);
        foreach (var file in Directory.EnumerateFiles(_folder, "audit-????????.csv"))
        {
            var name = Path.GetFileName(file);
            if (name.Length != 18 || !DateOnly.TryParseExact(name.AsSpan(6, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) continue;
            if (new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) <= cutoff)
                File.Delete(file);
        }
    }

    private static List<string[]> ParseCsv(string text)
    {
        var records = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\n')
            {
                cells.Add(cell.ToString()); cell.Clear();
                records.Add(cells.ToArray()); cells.Clear();
            }
            else if (ch != '\r') cell.Append(ch);
        }
        return records;
    }
}
