/*
 * Compares how many live invoice and payout rows the per-day backup CSVs hold with how many
 * Supabase holds. VerifyAsync first sums non-deleted rows across the subfolders of the backup
 * root, then asks Supabase for exact counts of rows whose deleted_at is null, then subtracts the
 * two and records the outcome as notes. Each stage catches its own exceptions and adds a note, so
 * a failure leaves that stage's counts at zero and the comparison still runs instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Verifies invoice backups: walks the per-day backup folders under a
/// backup root, counts the non-deleted invoice and payout rows in their
/// CSV files, counts the live rows in Supabase, and reports whether the
/// two agree.
/// </summary>
public sealed class InvoiceBackupRestorer
{
    /// <summary>
    /// All counts start at zero, and a count left at zero by a failed step still takes part in the
    /// comparison.
    /// </summary>
    public sealed class VerifyResult
    {
        public int    SupabaseInvoiceCount { get; set; }
        public int    BackupInvoiceCount   { get; set; }
        public int    SupabasePayoutCount  { get; set; }
        public int    BackupPayoutCount    { get; set; }
        public bool   IsConsistent         { get; set; }
        public List<string> Notes          { get; set; } = new();
    }

    public async Task<VerifyResult> VerifyAsync(string backupRoot, SupabaseClient supabase)
    {
        var result = new VerifyResult();

        // Step 1 — count rows in the backup folders.
        try
        {
            if (!Directory.Exists(backupRoot))
            {
                result.Notes.Add($"Backup root not found: {backupRoot}");
            }
            else
            {
                int totalInvoices = 0, totalPayouts = 0, daysWalked = 0, payoutDays = 0;
                // Only the immediate subfolders of backupRoot are visited. Counts add up across
                // every day folder, so two day folders each holding 10 live invoices give a backup
                // total of 20.
                foreach (var dayFolder in Directory.EnumerateDirectories(backupRoot))
                {
                    var invCsv    = Path.Combine(dayFolder, "invoices.csv");
                    var subCsv    = Path.Combine(dayFolder, "sub_consultant_payouts.csv");
                    var salesCsv  = Path.Combine(dayFolder, "payouts.csv");

                    if (File.Exists(invCsv))
                    {
                        totalInvoices += CountNonDeletedCsvRows(invCsv, deletedAtColumn: "deleted_at");
                        daysWalked++;
                    }

                    // When a folder has both payout files, only sub_consultant_payouts.csv is
                    // counted, so that day is counted once.
                    if (File.Exists(subCsv))
                    {
                        totalPayouts += CountNonDeletedCsvRows(subCsv, deletedAtColumn: "deleted_at");
                        payoutDays++;
                    }
                    else if (File.Exists(salesCsv))
                    {
                        // Older backups name the payout file payouts.csv.
                        totalPayouts += CountNonDeletedCsvRows(salesCsv, deletedAtColumn: "deleted_at");
                        payoutDays++;
                    }
                }

                result.BackupInvoiceCount = totalInvoices;
                result.BackupPayoutCount  = totalPayouts;
                result.Notes.Add($"Walked {daysWalked} invoices.csv / {payoutDays} payout files in backup tree.");
            }
        }
        catch (Exception ex)
        {
            result.Notes.Add($"Backup walk error: {ex.Message}");
            Logger.Warn($"InvoiceBackupRestorer backup walk: {ex.Message}");
        }

        // Step 2 — count rows in Supabase (exact-count query).
        try
        {
            result.SupabaseInvoiceCount = await CountSupabaseAsync(supabase, "invoices");
            result.SupabasePayoutCount  = await CountSupabaseAsync(supabase, "sub_consultant_payouts");
        }
        catch (Exception ex)
        {
            result.Notes.Add($"Supabase count error: {ex.Message}");
            Logger.Warn($"InvoiceBackupRestorer supabase count: {ex.Message}");
        }

        // Step 3 — compute delta signal.
        var inv = result.SupabaseInvoiceCount - result.BackupInvoiceCount;
        var pay = result.SupabasePayoutCount  - result.BackupPayoutCount;
        if (inv == 0 && pay == 0)
        {
            result.Notes.Add("OK — backup row counts match Supabase.");
            result.IsConsistent = true;
        }
        else
        {
            result.IsConsistent = false;
            if (inv > 0)
                result.Notes.Add($"Invoices: {inv} missing in backup (more rows live in Supabase).");
            else if (inv < 0)
                result.Notes.Add($"Invoices: {-inv} extra in backup (rows in CSV not in Supabase).");
            if (pay > 0)
                result.Notes.Add($"Payouts: {pay} missing in backup (more rows live in Supabase).");
            else if (pay < 0)
                result.Notes.Add($"Payouts: {-pay} extra in backup (rows in CSV not in Supabase).");
        }

        return result;
    }

    // ─── helpers ──────────────────────────────────────────────────────

    private static int CountNonDeletedCsvRows(string file, string deletedAtColumn)
    {
        int n = 0;
        using var sr = new StreamReader(file);
        // The first line is taken as the header, and an empty file or an empty first line counts
        // as zero rows. The column lookup is an exact, case-sensitive match; without a deleted_at
        // column, delIdx is -1 and every non-blank line is counted.
        var header = sr.ReadLine();
        if (string.IsNullOrEmpty(header)) return 0;
        var headers = SplitCsvHeader(header);
        int delIdx = Array.IndexOf(headers, deletedAtColumn);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // A non-empty value in the deleted-at column marks a
            // tombstoned row.
            if (delIdx >= 0)
            {
                var cells = SplitCsvLine(line);
                // A row with too few cells to reach the deleted_at column is counted as live.
                if (cells.Length > delIdx && !string.IsNullOrWhiteSpace(cells[delIdx])) continue;
            }
            n++;
        }
        return n;
    }

    /// <summary>
    /// Splits a CSV header line by commas. Header columns from backup
    /// CSVs never need escaping in our schema (snake_case identifiers
    /// only), so this is intentionally permissive.
    /// </summary>
    private static string[] SplitCsvHeader(string line)
        => line.Split(',');

    /// <summary>
    /// Robust-enough CSV-row split: handles double-quoted fields with
    /// embedded commas (used when notes/clients/projects contain commas).
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        var cells = new List<string>();
        var cur   = new System.Text.StringBuilder();
        bool inQ  = false;
        // Inside quotes, a doubled quote adds one literal quote and a single quote closes the
        // field. Outside quotes, a comma ends the cell.
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (inQ)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else inQ = false;
                }
                else cur.Append(ch);
            }
            else
            {
                if      (ch == ',') { cells.Add(cur.ToString()); cur.Clear(); }
                else if (ch == '"') inQ = true;
                else                cur.Append(ch);
            }
        }
        // The last cell is always added, so "a,,b" gives three cells and an empty line gives one
        // empty cell.
        cells.Add(cur.ToString());
        return cells.ToArray();
    }

    private static async Task<int> CountSupabaseAsync(SupabaseClient supabase, string table)
    {
        using var http = supabase.CreateAuthenticatedHttp();
        var qs = $"/rest/v1/{table}?select=id&deleted_at=is.null";
        using var req = new HttpRequestMessage(HttpMethod.Get, qs);
        // Range 0-0 together with Prefer count=exact asks for at most one row while the total
        // comes back in the Content-Range header.
        req.Headers.TryAddWithoutValidation("Range",  "0-0");
        req.Headers.Add("Prefer", "count=exact");
        using var resp = await http.SendAsync(req);
        // A non-success status returns 0 instead of throwing, so it appears as a count mismatch,
        // not as a Supabase count error note.
        if (!resp.IsSuccessStatusCode) return 0;

        // Postgrest puts the count in the Content-Range header.
        if (resp.Content.Headers.TryGetValues("Content-Range", out var rangeVals))
        {
            foreach (var rv in rangeVals)
            {
                // "0-0/42"  => total = 42
                var slash = rv.IndexOf('/');
                // If the part after the slash does not parse as an integer, the next header value
                // is tried, and after that the body fallback.
                if (slash >= 0 && int.TryParse(rv[(slash + 1)..], out var total))
                    return total;
            }
        }

        // Fall back to body length if the server didn't return Content-Range.
        try
        {
            // Counts the elements of a JSON array body. A body that is not an array, or that fails
            // to parse, falls through to 0.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                return doc.RootElement.GetArrayLength();
        }
        catch { /* ignore */ }

        return 0;
    }
}
