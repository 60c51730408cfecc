using System.Net.Http;
using System.Text;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Gap-capable invoice number allocation. The first number of our own series
/// is 950. Allocation goes through the server reserve_invoice_number() RPC,
/// which returns a freshly-allocated new number or, when one exists, the
/// smallest free gap.
/// </summary>
public sealed class InvoiceCounterService
{
    private readonly SupabaseClient _supabase;
    private const int FirstIssuedNumber = 950;

    public InvoiceCounterService(SupabaseClient supabase) => _supabase = supabase;

    // Every write into the tenant-owned invoice/gap/counter tables carries
    // the authenticated user's tenant id explicitly.
    private static Guid WriteTenant => TenantContext.Require();

    /// <summary>
    /// Reserve the next number: server RPC reserve_invoice_number() returns a
    /// freshly-allocated number or, if one exists, the smallest free gap.
    /// </summary>
    public async Task<int> ReserveNumberAsync()
    {
        // Each call creates and disposes its own authenticated client, so the service holds no
        // HTTP state between calls.
        using var http = _supabase.CreateAuthenticatedHttp();
        var body = new StringContent(
            JsonSerializer.Serialize(new { p_tenant_id = WriteTenant }),
            Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/rpc/reserve_invoice_number", body);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"reserve_invoice_number failed: {(int)resp.StatusCode} {err}");
        }
        var numStr = await resp.Content.ReadAsStringAsync();
        // The RPC body must be a bare JSON integer. Any other shape makes Deserialize throw.
        return JsonSerializer.Deserialize<int>(numStr);
    }

    /// <summary>
    /// Return an unconsumed reserved number to the free pool (abandoned /
    /// failed creation) so allocation can reuse it.
    /// A failed call is logged and then thrown.
    /// </summary>
    public async Task CancelReservationAsync(int number)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var body = new StringContent(
            JsonSerializer.Serialize(new { p_tenant_id = WriteTenant, p_number = number }),
            Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/rpc/cancel_invoice_number_reservation", body);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            var msg = $"cancel_invoice_number_reservation failed: {(int)resp.StatusCode} {err}";
            // The exception is logged here and then thrown, so callers that catch it, such as
            // ReclaimLostAsync, log the same failure a second time.
            Helpers.Logger.Warn(msg);
            throw new InvalidOperationException(msg);
        }
    }

    /// <summary>
    /// Release a consumed gap number back to 'reserved' so a retry of the same
    /// consume can re-claim it.
    /// Tries the RPC first; if it is missing (404), falls back to
    /// cancel_invoice_number_reservation, which releases the reservation.
    /// Any other failure of the RPC is logged only.
    /// </summary>
    public async Task ReleaseConsumedGapAsync(int number, Guid invoiceId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var body = new StringContent(
            JsonSerializer.Serialize(new { p_tenant_id = WriteTenant, p_number = number, p_invoice_id = invoiceId }),
            Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/rpc/release_consumed_gap", body);
        if (resp.IsSuccessStatusCode)
            return;
        // A 404 here means the RPC is absent, and the code falls back to a plain cancel, which
        // ignores invoiceId. Any exception thrown by that cancel is passed on to the caller, while
        // other status codes from the RPC are only logged.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            Helpers.Logger.Warn("release_consumed_gap RPC not deployed; falling back to cancel_invoice_number_reservation.");
            await CancelReservationAsync(number);
            return;
        }
        var errText = await resp.Content.ReadAsStringAsync();
        Helpers.Logger.Warn($"release_consumed_gap failed: {(int)resp.StatusCode} {errText}");
    }

    /// <summary>
    /// Mark a reserved gap as consumed by the given invoice after a successful
    /// insert. A failed call is logged only.
    /// </summary>
    public async Task MarkGapConsumedAsync(int number, Guid invoiceId)
    {
        using var http = _supabase.CreateAuthenticatedHttp();
        var body = new StringContent(
            JsonSerializer.Serialize(new { p_tenant_id = WriteTenant, p_number = number, p_invoice_id = invoiceId }),
            Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("/rest/v1/rpc/mark_gap_consumed", body);
        // Failure is only logged, so the gap stays reserved with no consumer even though the
        // invoice exists. FindLostNumbersAsync still skips it, because the number is in use.
        if (!resp.IsSuccessStatusCode)
            Helpers.Logger.Warn($"mark_gap_consumed failed: {(int)resp.StatusCode}");
    }

    /// <summary>
    /// Gap-import candidates — sequence numbers from the first issued number
    /// up to the current counter that no invoice row uses yet, plus gaps stuck
    /// on a consuming invoice.
    /// </summary>
    public async Task<System.Collections.Generic.List<LostNumber>> FindLostNumbersAsync()
    {
        using var http = _supabase.CreateAuthenticatedHttp();

        // Current counter level (allocated high-water mark within tenant),
        // read through the server RPC get_invoice_counter().
        var scopeBody = new StringContent(
            JsonSerializer.Serialize(new { p_tenant_id = WriteTenant }),
            Encoding.UTF8, "application/json");
        var cnt = await http.PostAsync("/rest/v1/rpc/get_invoice_counter", scopeBody);
        if (!cnt.IsSuccessStatusCode)
        {
            var err = await cnt.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"get_invoice_counter failed: {(int)cnt.StatusCode} {err} " +
                "(have you applied phase9-counter-read.sql?)");
        }
        var current = JsonSerializer.Deserialize<int>(await cnt.Content.ReadAsStringAsync());

        // Numbers in use by any invoice rows
        var inv = await http.GetAsync(
            $"/rest/v1/invoices?tenant_id=eq.{WriteTenant}&select=id,invoice_number");
        if (!inv.IsSuccessStatusCode)
        {
            var err = await inv.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"invoices read failed: {(int)inv.StatusCode} {err}");
        }
        var inUse = new HashSet<int>();
        // Map from invoice id -> invoice number so we can resolve gap consumer ids.
        var invoiceIdToNumber = new Dictionary<Guid, int>();
        using (var doc = JsonDocument.Parse(await inv.Content.ReadAsStringAsync()))
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // GetInt32 throws if invoice_number is null or missing, and that aborts the whole
                // scan.
                var invNum = e.GetProperty("invoice_number").GetInt32();
                inUse.Add(invNum);
                // Rows without a parseable id still mark their number as in use but cannot be used
                // to resolve a gap consumer.
                if (e.TryGetProperty("id", out var idEl) && Guid.TryParse(idEl.GetString(), out var invId))
                    invoiceIdToNumber[invId] = invNum;
            }

        // Gaps reserved/consumed by the allocator. A gap number that is 'reserved'
        // by a live creation must NOT be offered as reclaimable, or the user could
        // import it while the save is still in flight.
        var gapReq = await http.GetAsync(
            $"/rest/v1/invoice_number_gaps?tenant_id=eq.{WriteTenant}&select=gap_number,consumed_by_invoice_id");
        var gapReserved = new HashSet<int>();        // reserved, no consumer (abandoned save in flight)
        var gapConsumed = new List<(int num, Guid invoiceId)>();  // reserved WITH a consuming invoice
        if (gapReq.IsSuccessStatusCode)
        {
            using var gd = JsonDocument.Parse(await gapReq.Content.ReadAsStringAsync());
            foreach (var e in gd.RootElement.EnumerateArray())
            {
                var gapNum = e.GetProperty("gap_number").GetInt32();
                // A gap counts as consumed only when consumed_by_invoice_id is present, non-null
                // and a valid Guid. Anything else, including a value that does not parse, is
                // treated as reserved with no consumer and is hidden from the lost list.
                if (e.TryGetProperty("consumed_by_invoice_id", out var cidEl)
                    && cidEl.ValueKind != JsonValueKind.Null
                    && Guid.TryParse(cidEl.GetString(), out var cidGuid))
                {
                    gapConsumed.Add((gapNum, cidGuid));
                }
                else
                {
                    gapReserved.Add(gapNum);
                }
            }
        }
        else if (gapReq.StatusCode != System.Net.HttpStatusCode.NotFound)
        {
            var err = await gapReq.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"gaps read failed: {(int)gapReq.StatusCode} {err}");
        }

        var result = new System.Collections.Generic.List<LostNumber>();
        var stuckInvoiceIds = new HashSet<int>();   // numbers surfaced as "stuck-gap"
        // Stuck gaps are collected before the range scan because the scan relies on
        // stuckInvoiceIds to avoid listing the same number twice.
        foreach (var g in GapTracker.ComputeStuck(gapConsumed, invoiceIdToNumber, inUse))
        {
            stuckInvoiceIds.Add(g.GapNumber);
            result.Add(new LostNumber
            {
                Number     = g.GapNumber,
                Reason     = "stuck-gap",
                ConsumingInvoiceId = g.ConsumingInvoiceId,
            });
        }

        // The counter is the high-water mark, so numbers run from 950 up to current minus one;
        // current itself is excluded. Example: with current 955, 950 to 954 are checked. If
        // current is at or below 950 the loop does nothing and only stuck gaps are returned.
        for (int n = FirstIssuedNumber; n < current; n++)
        {
            if (inUse.Contains(n))
                continue;

            // Numbers already listed as stuck-gap are skipped so they are not also listed as
            // "lost", and reserved gaps with no consumer are skipped so a save still in flight is
            // not offered for import.
            if (gapReserved.Contains(n) || stuckInvoiceIds.Contains(n))
                continue;   // reserved in-flight or surfaced as stuck-gap above

            result.Add(new LostNumber { Number = n, Reason = "lost" });
        }
        return result;
    }

    /// <summary>
    /// Reclaim a group of sequence gaps: stuck gaps are released from their
    /// consuming invoice, all others are returned to the free pool.
    /// Failures are logged per number.
    /// </summary>
    public async Task ReclaimLostAsync(
        IEnumerable<LostNumber> lostNumbers)
    {
        foreach (var l in lostNumbers)
        {
            // Each number is tried on its own, so one failure is logged and the remaining numbers
            // are still processed.
            try
            {
                // A stuck-gap entry without a consuming invoice id is treated like a lost number
                // and cancelled.
                if (l.Reason == "stuck-gap" && l.ConsumingInvoiceId.HasValue)
                    await ReleaseConsumedGapAsync(l.Number, l.ConsumingInvoiceId.Value);
                else
                    await CancelReservationAsync(l.Number);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Reclaim {l.Number} ({l.Reason}) failed: {ex.Message}");
            }
        }
    }

    /// <summary>Convenience overload: accepts plain int numbers (treated as "lost").</summary>
    public Task ReclaimLostAsync(IEnumerable<int> lostNumbers)
        => ReclaimLostAsync(lostNumbers.Select(n => new LostNumber { Number = n, Reason = "lost" }));
}
