using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services.Notices;

/// <summary>
/// Queries Supabase for invoices that are still unpaid more than 30 days after they were
/// invoiced (not cancelled or deleted). Surfaces the oldest ones and a count.
/// </summary>
public sealed class OverdueInvoicesCheck : IFloCheck
{
    public string Key => FloNoticeKeys.OverdueInvoices;
    public string Label => "Overdue invoices to send";
    public string Description => "Tell me when invoices are still unpaid 30 days after they were invoiced, so they can be followed up.";

    private readonly Func<bool> _isSignedIn;
    private readonly Func<HttpClient> _createHttp;

    public OverdueInvoicesCheck(SupabaseClient? supabase)
    {
        // A null client reports not signed in, which becomes a Failed outcome rather than an
        // exception.
        _isSignedIn = () => supabase?.IsSignedIn == true;
        _createHttp = () =>
            supabase?.CreateAuthenticatedHttp()
            ?? throw new InvalidOperationException("The invoice service is unavailable.");
    }

    public async Task<FloCheckOutcome> CheckAsync()
    {
        try
        {
            if (!_isSignedIn())
                return FloCheckOutcome.Failed("Flo is not signed in, so overdue invoices were not checked.");

            var cutoffDate = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var path =
                "/rest/v1/invoices" +
                "?date_paid=is.null" +
                "&deleted_at=is.null" +
                "&cancelled_at=is.null" +
                $"&date_invoiced=lt.{cutoffDate}" +
                "&select=invoice_number,client_name,amount_incl_vat,date_invoiced" +
                "&order=date_invoiced.asc" +
                "&limit=50";

            using var http = _createHttp();
            using var resp = await http.GetAsync(path);
            if (!resp.IsSuccessStatusCode)
                return FloCheckOutcome.Failed(
                    $"The invoice source returned HTTP {(int)resp.StatusCode}, so overdue invoices were not checked.");

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return FloCheckOutcome.Failed(
                    "The invoice source returned an unexpected response, so overdue invoices were not checked.");
            if (doc.RootElement.GetArrayLength() == 0)
                return FloCheckOutcome.Clear();

            var total = doc.RootElement.GetArrayLength();
            var sample = new List<string>();
            foreach (var row in doc.RootElement.EnumerateArray().Take(10))
            {
                var number = row.TryGetProperty("invoice_number", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32().ToString(CultureInfo.InvariantCulture) : "?";
                var client = row.TryGetProperty("client_name", out var c) ? (c.GetString() ?? "") : "";
                var amount = row.TryGetProperty("amount_incl_vat", out var a) && a.ValueKind == JsonValueKind.Number
                    ? a.GetDecimal().ToString("N2", CultureInfo.InvariantCulture) : "?";
                var when = row.TryGetProperty("date_invoiced", out var d) && DateTime.TryParse(d.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                    ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : "?";
                sample.Add($"• Invoice {number} — {client}  ({amount}, invoiced {when})");
            }

            var more = total > 10 ? $"\n…and {total - 10} more." : "";
            var title = $"Overdue invoices — {total}";
            var note =
                $"{total} invoice{(total == 1 ? " is" : "s are")} still unpaid more than 30 days after invoicing:" +
                $"\n{string.Join("\n", sample)}{more}" +
                "\n\nOpen the Invoice tab to follow them up.";

            return FloCheckOutcome.Found(new FloCheckResult(title, FloNoticeKeys.AdminProject, note));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[FloNotices] OverdueInvoicesCheck failed: {ex.Message}");
            return FloCheckOutcome.Failed($"The invoice source could not be read ({ex.Message}).");
        }
    }
}
