using System.Net.Http;
using System.Text;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services;

public sealed class InvoiceService
{
    /// <summary>
    /// Filter Guid for client-direct COUNT/LIST query filters.
    /// </summary>
    private static Guid TenantFilter => TenantContext.ReadFilter;

    private readonly SupabaseClient _supabase;
    private readonly InvoiceCounterService _counter;
    private readonly InvoiceMirrorWorker? _mirror;

    public InvoiceService(SupabaseClient supabase, InvoiceCounterService counter, InvoiceMirrorWorker? mirror = null)
    {
        _supabase = supabase;
        _counter = counter;
        _mirror = mirror;
    }

    /// <summary>List invoices, optionally for one project. Deleted rows are always excluded,
    /// cancelled rows unless requested.</summary>
    public async Task<List<Models.Invoice>> ListAsync(Guid? projectId = null, bool unpaidOnly = false, bool includeCancelled = false)
    {
        // The tenant and deleted_at filters are always applied; the optional filters below only
        // narrow the result further.
        var q = _supabase.Client.From<Models.Invoice>()
            .Filter("tenant_id", Supabase.Postgrest.Constants.Operator.Equals, TenantFilter.ToString())
            .Filter("deleted_at", Supabase.Postgrest.Constants.Operator.Is, "null");
        if (!includeCancelled) q = q.Filter("cancelled_at", Supabase.Postgrest.Constants.Operator.Is, "null");
        if (projectId.HasValue) q = q.Filter("project_id", Supabase.Postgrest.Constants.Operator.Equals, projectId.Value.ToString());
        // Unpaid means date_paid is null; a partially paid row with a date counts as paid here.
        if (unpaidOnly) q = q.Filter("date_paid", Supabase.Postgrest.Constants.Operator.Is, "null");

        var resp = await q.Order("date_invoiced", Supabase.Postgrest.Constants.Ordering.Descending).Get();
        return resp.Models;
    }

    public async Task<Models.Invoice> CreateAsync(Models.Invoice draft, int reservedNumber)
    {
        draft.Id = Guid.NewGuid();
        // Require is used for writes while reads filter on ReadFilter, so inserts always carry the
        // tenant from Require.
        draft.TenantId = TenantContext.Require();
        draft.InvoiceNumber = reservedNumber;
        // Throws before any request is sent when no user is signed in, so no row is written and
        // the reserved number stays unconsumed.
        draft.CreatedBy = Guid.Parse(_supabase.CurrentUser?.Id ?? throw new InvalidOperationException("Not signed in"));
        draft.CreatedAt = DateTime.UtcNow;
        draft.UpdatedAt = DateTime.UtcNow;

        using var http = _supabase.CreateAuthenticatedHttp();
        var body = new StringContent(JsonSerializer.Serialize(InvoiceToInsertPayload(draft)), Encoding.UTF8, "application/json");
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var resp = await http.PostAsync("/rest/v1/invoices", body);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Insert invoice failed: {(int)resp.StatusCode} {err}");
        }

        // Called only after the insert succeeded, so a failed insert leaves the reserved number
        // unconsumed; if this call throws, the row already exists but nothing is enqueued for the
        // mirror.
        await _counter.MarkGapConsumedAsync(reservedNumber, draft.Id);
        _mirror?.EnqueueInvoiceUpsert(draft);
        return draft;
    }

    public async Task<Models.Invoice> UpdateAsync(Models.Invoice invoice)
    {
        invoice.UpdatedAt = DateTime.UtcNow;

        using var http = _supabase.CreateAuthenticatedHttp();
        var json = JsonSerializer.Serialize(InvoiceToUpdatePayload(invoice));
        var body = new StringContent(json, Encoding.UTF8, "application/json");
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var resp = await http.PatchAsync($"/rest/v1/invoices?id=eq.{invoice.Id}", body);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Update invoice failed: {(int)resp.StatusCode} {err}");
        }

        // The mirror enqueue must carry the server-authored updated_at (not the
        // client-local clock now, which UPSERT write-back stamps over Ninox's F32 and
        // which would falsely supersede Ninox's content edits).
        var saved = invoice;
        try
        {
            // Prefers the row the server returned so the mirror sees server-side values; if
            // decoding fails or no row comes back, the locally stamped invoice is enqueued instead
            // and the update still counts as successful.
            var returned = DecodeRows(await resp.Content.ReadAsStringAsync());
            if (returned.Count > 0) saved = returned[0];
        }
        catch (Exception ex)
        {
            Logger.Warn("Update invoice: response decode ignored: " + ex.Message);
        }
        _mirror?.EnqueueInvoiceUpsert(saved);
        return saved;
    }

    /// <summary>Decodes a PostgREST representation with the per-client resolver —
    /// DateTime columns must bypass the global Newtonsoft settings.</summary>
    public static List<Models.Invoice> DecodeRows(string json)
    {
        // A literal JSON null decodes to null and is returned as an empty list, so callers never
        // see null.
        return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Models.Invoice>>(
                   json,
                   new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Supabase.Postgrest.PostgrestContractResolver() }) ?? new List<Models.Invoice>();
    }

    /// <summary>Stamps cancelled_at/cancelled_by with all four cancellation fields
    /// in one PATCH — the cancel action's sole write.</summary>
    public async Task<Models.Invoice> CancelAsync(Guid id, string reason, string description)
    {
        var userId = _supabase.CurrentUser?.Id ?? throw new InvalidOperationException("Not signed in");

        // Every API-generated timestamp is UTC‑ISO.
        var patch = new
        {
            cancelled_at = DateTime.UtcNow.ToString("o"),
            cancelled_by = Guid.Parse(userId),
            cancellation_reason = reason,
            cancellation_description = description,
            updated_at = DateTime.UtcNow.ToString("o")
        };
        using var http = _supabase.CreateAuthenticatedHttp();
        var body = new StringContent(JsonSerializer.Serialize(patch), Encoding.UTF8, "application/json");
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        var resp = await http.PatchAsync($"/rest/v1/invoices?id=eq.{id}", body);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Cancel invoice failed: {(int)resp.StatusCode} {err}");
        }

        Models.Invoice? saved = null;
        try { saved = DecodeRows(await resp.Content.ReadAsStringAsync()).FirstOrDefault(); }
        catch (Exception ex) { Logger.Warn("Cancel invoice: response decode ignored: " + ex.Message); }
        // Without a decoded row nothing is enqueued for the mirror, and the method throws even
        // though the PATCH succeeded.
        if (saved is not null) _mirror?.EnqueueInvoiceUpsert(saved);
        return saved ?? throw new InvalidOperationException("Cancel invoice: no row returned.");
    }

    /// <summary>Renumber an existing invoice. Conservative policy: only allow renumbering
    /// to a number that doesn't already exist in our DB (active or cancelled). After the
    /// invoice row is updated, the old number is released to the counter as a gap and the
    /// changed invoice is enqueued for the mirror.
    ///
    /// Returns (Ok, ErrorMessage). On Ok=false, ErrorMessage is user-facing.</summary>
    public async Task<(bool Ok, string? Error)> RenumberAsync(Guid invoiceId, int newNumber)
    {
        if (newNumber <= 0) return (false, "Invoice number must be positive.");

        try
        {
            using var http = _supabase.CreateAuthenticatedHttp();

            // (1a) Check if new number is taken (by any invoice, including cancelled).
            var checkPath = $"/rest/v1/invoices?tenant_id=eq.{TenantContext.Require()}&invoice_number=eq.{newNumber}&id=neq.{invoiceId}" +
                            $"&select=id,deleted_at,cancelled_at";
            var checkResp = await http.GetAsync(checkPath);
            if (!checkResp.IsSuccessStatusCode)
            {
                var err = await checkResp.Content.ReadAsStringAsync();
                Logger.Warn($"Renumber check failed: {(int)checkResp.StatusCode} {err}");
                return (false, "Could not verify number uniqueness — try again.");
            }
            var checkJson = await checkResp.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(checkJson);
                // The array may hold MULTIPLE deleted/cancelled rows for the
                // same number (history persists) — if any active row exists, the number is
                // actively taken and the message must say so; only an all-dead hit gets
                // the "previously used by dead invoice" message.
                if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0)
                {
                    bool anyActive = false;
                    foreach (var row in doc.RootElement.EnumerateArray())
                    {
                        // A missing or JSON-null deleted_at/cancelled_at counts as live; only a
                        // non-null value marks the row dead or cancelled.
                        bool rowDead = row.TryGetProperty("deleted_at", out var d)
                                       && d.ValueKind != JsonValueKind.Null;
                        bool rowCancelled = row.TryGetProperty("cancelled_at", out var c)
                                            && c.ValueKind != JsonValueKind.Null;
                        if (!rowDead && !rowCancelled) { anyActive = true; break; }
                    }
                    if (anyActive)
                        return (false, $"Invoice #{newNumber} is already used by another active invoice. Pick a different number.");
                    return (false, $"Invoice #{newNumber} was previously used by a cancelled or deleted invoice. Pick a different number, or restore the original if it should be reused.");
                }
            }
            catch (JsonException ex)
            {
                Logger.Warn("Renumber check JSON parse failed: " + ex.Message);
                return (false, "Could not verify number uniqueness — try again.");
            }

            // (1b) Read the current row's old number.
            var current = await _supabase.Client.From<Models.Invoice>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, invoiceId.ToString())
                .Get();
            var inv = current.Models.FirstOrDefault();
            if (inv == null) return (false, "Invoice not found.");
            var oldNumber = inv.InvoiceNumber;

            // Checked after the lookup, so an unknown id reports "not found" even when the number
            // is unchanged.
            if (oldNumber == newNumber)
                return (true, null);  // No change; treat as success.

            // (2) UPDATE invoice with new number. Plus updated_at — the
            // supabase_to_ninox UPSERT write-back carries an F32 from updated_at, so
            // a renumber that left updated_at stale would propagate the OLD F32 to
            // Ninox, which superseded-skips the UPSERT and silently reverts the number
            // (supersession rule False-Match).
            var renumberedAt = DateTime.UtcNow;
            var patch = new { invoice_number = newNumber, updated_at = renumberedAt.ToString("o") };
            using var body = new StringContent(JsonSerializer.Serialize(patch), Encoding.UTF8, "application/json");
            // The same client is reused from the duplicate check, so any earlier Prefer header is
            // removed first; adding a second value would send two Prefer entries on the PATCH.
            http.DefaultRequestHeaders.Remove("Prefer");
            http.DefaultRequestHeaders.Add("Prefer", "return=representation");
            // The duplicate check and this PATCH are separate requests, so another writer can take
            // the number in between; the error branch below then reports it as a clash rather than
            // a generic failure.
            var patchResp = await http.PatchAsync($"/rest/v1/invoices?id=eq.{invoiceId}", body);
            if (!patchResp.IsSuccessStatusCode)
            {
                var err = await patchResp.Content.ReadAsStringAsync();
                // Unique-violation typically returns 409 with detail containing "invoice_number".
                if (err.Contains("23505") || err.Contains("invoice_number"))
                    return (false, $"Invoice #{newNumber} is already used by another invoice. Pick a different number.");
                return (false, $"Renumber failed: {(int)patchResp.StatusCode} {err}");
            }

            // (3) Release the OLD number as a fresh gap. Ordered AFTER the invoice UPDATE
            //     succeeds — releasing first would open a window in which a SUB-TENANT
            //     counter could re-issue the just-freed number while the invoice row still
            //     carried it. If the release POST itself fails, the old number is
            //     a legitimate ordinary gap and the reclaim sweep heals it.
            try
            {
                // Runs only after the PATCH succeeded, so the old number is never free while the
                // row still carries it; a failure here is logged and swallowed because the
                // renumber itself is already committed.
                await _counter.ReleaseConsumedGapAsync(oldNumber, invoiceId);
            }
            catch (Exception gapEx)
            {
                Logger.Warn($"Renumber: releasing old #{oldNumber} as gap failed — orphaned, recoverable via Reclaim: {gapEx.Message}");
            }

            // The local copy was read before the PATCH, so the row the server returned is
            // preferred; otherwise the local copy gets the number and updated_at just written.
            inv.InvoiceNumber = newNumber;
            inv.UpdatedAt = renumberedAt;
            var saved = inv;
            try
            {
                var returned = DecodeRows(await patchResp.Content.ReadAsStringAsync());
                if (returned.Count > 0) saved = returned[0];
            }
            catch (Exception decodeEx)
            {
                Logger.Warn("Renumber: response decode ignored: " + decodeEx.Message);
            }
            _mirror?.EnqueueInvoiceUpsert(saved);
            return (true, null);
        }
        catch (Exception ex)
        {
            Logger.Warn("RenumberAsync threw: " + ex.Message);
            return (false, "Renumber failed: " + ex.Message);
        }
    }

    /// <summary>Soft-delete: sets deleted_at = now(). Row stays for audit.</summary>
    public async Task SoftDeleteAsync(Guid id)
    {
        // Load the invoice so we have its InvoiceNumber for the mirror before deleting.
        var resp = await _supabase.Client.From<Models.Invoice>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id.ToString())
            .Get();
        var invoice = resp.Models.FirstOrDefault();
        // An unknown id returns silently with no write and no mirror delete.
        if (invoice is null) return;

        var now = DateTime.UtcNow;
        var patch = new { deleted_at = now.ToString("o"), updated_at = now.ToString("o") };
        using var http = _supabase.CreateAuthenticatedHttp();
        var body = new StringContent(JsonSerializer.Serialize(patch), Encoding.UTF8, "application/json");
        // No Prefer header here, so the response body is not read and the locally loaded row is
        // what gets mirrored.
        var resp2 = await http.PatchAsync($"/rest/v1/invoices?id=eq.{id}", body);
        if (!resp2.IsSuccessStatusCode)
        {
            var err = await resp2.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Soft-delete invoice failed: {(int)resp2.StatusCode} {err}");
        }

        // Set to the same instant sent in the PATCH so the mirror delete carries the stored
        // deleted_at and updated_at.
        invoice.DeletedAt = now;
        invoice.UpdatedAt = now;
        _mirror?.EnqueueInvoiceDelete(invoice);
    }

    private static object InvoiceToInsertPayload(Models.Invoice i) => new
    {
        id = i.Id,
        tenant_id = i.TenantId,
        project_id = i.ProjectId,
        invoice_number = i.InvoiceNumber,
        date_invoiced = i.DateInvoiced.ToString("yyyy-MM-dd"),
        amount_excl_vat = i.AmountExclVat,
        amount_incl_vat = i.AmountInclVat,
        vat_rate = i.VatRate,
        date_paid = i.DatePaid?.ToString("yyyy-MM-dd"),
        paid_amount = i.PaidAmount,
        paid_amount_difference_note = i.PaidAmountDifferenceNote,
        notes = i.Notes,
        client_name = i.ClientName,
        pdf_onedrive_path = i.PdfOneDrivePath,
        thumbnail_storage_path = i.ThumbnailStoragePath,
        created_by = i.CreatedBy
    };

    /// <summary>
    /// Leaves out id, tenant_id, invoice_number, created_by and the cancel/delete fields, so an
    /// ordinary update cannot change them; numbers change only through RenumberAsync.
    /// </summary>
    private static object InvoiceToUpdatePayload(Models.Invoice i) => new
    {
        date_invoiced = i.DateInvoiced.ToString("yyyy-MM-dd"),
        amount_excl_vat = i.AmountExclVat,
        amount_incl_vat = i.AmountInclVat,
        vat_rate = i.VatRate,
        date_paid = i.DatePaid?.ToString("yyyy-MM-dd"),
        paid_amount = i.PaidAmount,
        paid_amount_difference_note = i.PaidAmountDifferenceNote,
        notes = i.Notes,
        client_name = i.ClientName,
        pdf_onedrive_path = i.PdfOneDrivePath,
        thumbnail_storage_path = i.ThumbnailStoragePath,
        updated_at = i.UpdatedAt.ToString("o")
    };
}
