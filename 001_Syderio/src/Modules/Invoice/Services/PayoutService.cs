using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Syderio.Services;
using Supabase.Postgrest.Constants;

namespace Syderio.Modules.Invoice.Services;

public sealed class PayoutService
{
    private readonly SupabaseClient _supabase;
    private readonly InvoiceMirrorWorker? _mirror;

    /// <summary>
    /// Every read filters on this tenant value, so each list query is scoped to the current tenant.
    /// </summary>
    private static Guid TenantFilter => TenantContext.ReadFilter;

    /// <summary>The table's columns are snake_case (vendor_name, amount_incl_vat…).</summary>
    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    public PayoutService(SupabaseClient supabase, InvoiceMirrorWorker? mirror = null)
    {
        _supabase = supabase;
        _mirror = mirror;
    }

    /// <summary>
    /// All pending sub-consultant payouts for a project (not yet linked to an invoice).
    /// </summary>
    public async Task<List<SubConsultantPayout>> ListPendingForProjectAsync(Guid projectId)
    {
        var response = await _supabase.Client.From<SubConsultantPayout>()
            .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
            .Filter("project_id", Operator.Equals, projectId.ToString())
            .Filter("invoice_id", Operator.Is, "null")
            .Filter("deleted_at", Operator.Is, "null")
            .Get();

        return response.Models;
    }

    /// <summary>
    /// All pending, unpaid payouts across every project for the current tenant.
    /// </summary>
    public async Task<List<SubConsultantPayout>> ListAllPendingAsync()
    {
        var response = await _supabase.Client.From<SubConsultantPayout>()
            .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
            .Filter("invoice_id", Operator.Is, "null")
            .Filter("date_paid", Operator.Is, "null")
            .Filter("deleted_at", Operator.Is, "null")
            .Get();

        return response.Models;
    }

    /// <summary>
    /// All sub-consultant payouts linked to an invoice.
    /// </summary>
    public async Task<List<SubConsultantPayout>> ListForInvoiceAsync(Guid invoiceId)
    {
        var response = await _supabase.Client.From<SubConsultantPayout>()
            .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
            .Filter("invoice_id", Operator.Equals, invoiceId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Get();

        return response.Models;
    }

    /// <summary>
    /// Returns unpaid sub-consultant payouts filtered by the To Pay tab chip.
    /// Due now = the parent invoice has been paid; coming up = everything else.
    /// </summary>
    public async Task<List<SubConsultantPayout>> ListForToPayTabAsync(PayoutFilter filter)
    {
        // Fetch all unpaid payouts for this tenant
        var allUnpaidResponse = await _supabase.Client.From<SubConsultantPayout>()
            .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
            .Filter("date_paid", Operator.Is, "null")
            .Filter("deleted_at", Operator.Is, "null")
            .Get();

        var allUnpaid = allUnpaidResponse.Models;

        // The All filter skips the invoice fetch entirely, which saves a query.
        if (filter == PayoutFilter.All)
            return allUnpaid;

        // For chip-specific filtering we need parent invoice date_paid — fetch invoices for payouts
        // that have an invoice_id to get their date_paid status.
        var invoicesResponse = await _supabase.Client.From<Models.Invoice>()
            .Filter("tenant_id", Operator.Equals, TenantFilter.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Get();

        // ToDictionary throws if two invoice rows share an Id. A payout whose invoice is
        // soft-deleted or absent finds no entry and is treated as coming up.
        var parentDatePaidMap = invoicesResponse.Models
            .ToDictionary(i => i.Id, i => i.DatePaid);

        // DueNow and ComingUp partition the unpaid set exactly, because each predicate is the
        // negation of the other.
        return filter switch
        {
            PayoutFilter.DueNow => allUnpaid.Where(p =>
                p.InvoiceId.HasValue &&
                parentDatePaidMap.TryGetValue(p.InvoiceId.Value, out var dp) &&
                dp != null).ToList(),

            PayoutFilter.ComingUp => allUnpaid.Where(p =>
                !p.InvoiceId.HasValue ||
                !parentDatePaidMap.TryGetValue(p.InvoiceId.Value, out var dp) ||
                dp == null).ToList(),

            _ => allUnpaid
        };
    }

    /// <summary>
    /// Identity, tenant, creator and timestamps are assigned here and overwrite anything set on the
    /// draft. The server's response body is not read back.
    /// </summary>
    public async Task<SubConsultantPayout> CreateAsync(SubConsultantPayout draft)
    {
        draft.Id = Guid.NewGuid();
        draft.TenantId = TenantContext.Require();
        // Throws before any network call when no user is signed in, so nothing is written.
        draft.CreatedBy = Guid.Parse(_supabase.CurrentUser?.Id
            ?? throw new InvalidOperationException("Not signed in"));
        draft.CreatedAt = DateTime.UtcNow;
        draft.UpdatedAt = DateTime.UtcNow;

        using var http = _supabase.CreateAuthenticatedHttp();
        var content = new StringContent(JsonSerializer.Serialize(ToInsertPayload(draft), Wire), Encoding.UTF8, "application/json");
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        // The insert goes through raw HTTP with ToInsertPayload, so the wire shape, including
        // date-only formats, is controlled here rather than by the model's attributes.
        var resp = await http.PostAsync("/rest/v1/sub_consultant_payouts", content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Insert payout failed: {(int)resp.StatusCode} {body}");
        }
        // The mirror is queued only after the insert succeeds. A failed insert throws and leaves
        // the mirror untouched.
        _mirror?.EnqueuePayoutUpsert(draft);
        return draft;
    }

    /// <summary>
    /// UpdatedAt is stamped on the caller's object before sending, so the caller sees the new time
    /// even if the request then fails.
    /// </summary>
    public async Task<SubConsultantPayout> UpdateAsync(SubConsultantPayout payout)
    {
        payout.UpdatedAt = DateTime.UtcNow;

        using var http = _supabase.CreateAuthenticatedHttp();
        var content = new StringContent(JsonSerializer.Serialize(ToUpdatePayload(payout), Wire), Encoding.UTF8, "application/json");
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        // The update is keyed by id alone. The row's tenant is neither filtered here nor sent in
        // the payload.
        var resp = await http.PatchAsync(
            $"/rest/v1/sub_consultant_payouts?id=eq.{payout.Id}", content);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Update payout failed: {(int)resp.StatusCode} {body}");
        }
        // The row read back is the server's authoritative truth (trigger-maintained
        // columns included) — mirror that, falling back to the in-memory payout.
        var saved = payout;
        // A response that fails to decode is logged and ignored rather than failing the call,
        // because the update already succeeded on the server.
        try
        {
            var rows = JsonSerializer.Deserialize<List<SubConsultantPayout>>(
                await resp.Content.ReadAsStringAsync(), Wire);
            if (rows != null && rows.Count > 0) saved = rows[0];
        }
        catch (Exception ex) { Logger.Warn($"Update payout: response decode ignored: {ex.Message}"); }
        _mirror?.EnqueuePayoutUpsert(saved);
        return saved;
    }

    /// <summary>Links a payout to a generated invoice by writing invoice_id
    /// onto the existing payout row. Soft-deleted rows are ignored.</summary>
    public async Task LinkToInvoiceAsync(Guid payoutId, Guid invoiceId)
    {
        // Returns silently when the payout is missing or soft-deleted, so callers cannot tell a
        // no-op from a successful link.
        var existing = (await _supabase.Client.From<SubConsultantPayout>()
            .Filter("id", Operator.Equals, payoutId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Get()).Models.FirstOrDefault();
        if (existing == null) return;
        existing.InvoiceId = invoiceId;
        await UpdateAsync(existing);
    }

    /// <summary>Soft-deletes a payout — stamps deleted_at so list queries stop
    /// returning the row.</summary>
    public async Task SoftDeleteAsync(Guid payoutId)
    {
        var existing = (await _supabase.Client.From<SubConsultantPayout>()
            .Filter("id", Operator.Equals, payoutId.ToString())
            .Filter("deleted_at", Operator.Is, "null")
            .Get()).Models.FirstOrDefault();
        if (existing == null) return;
        // Goes through UpdateAsync, so the deleted row is still pushed to the mirror with
        // DeletedAt set.
        existing.DeletedAt = DateTime.UtcNow;
        await UpdateAsync(existing);
    }

    public async Task MarkPaidAsync(Guid payoutId, DateTime datePaid)
    {
        var existing = (await _supabase.Client.From<SubConsultantPayout>()
            .Filter("id", Operator.Equals, payoutId.ToString())
            .Filter("deleted_at", Operator.Is, "null") // defensive: never resurrect a soft-deleted row
            .Get()).Models.FirstOrDefault();

        if (existing == null) return;
        // Overwrites any earlier paid date. Calling again with a different date moves it.
        existing.DatePaid = datePaid;
        await UpdateAsync(existing);
    }

    // Explicit wire payloads: DateTime? DatePaid formats "yyyy-MM-dd" explicitly —
    // never implicit ISO precision.
    private static object ToInsertPayload(SubConsultantPayout p) => new
    {
        p.Id, p.TenantId, p.ProjectId, p.InvoiceId, p.VendorName,
        p.AmountExclVat, p.AmountInclVat, p.VatRate,
        DateReceived = p.DateReceived.ToString("yyyy-MM-dd"),
        DatePaid = p.DatePaid?.ToString("yyyy-MM-dd"),
        p.Notes, pdf_onedrive_path = p.PdfOneDrivePath, p.ThumbnailStoragePath,
        p.CreatedBy
    };

    /// <summary>
    /// Update wire payload: the editable fields only — id, tenant and creator are
    /// omitted. Dates are formatted explicitly ("yyyy-MM-dd" for the day fields,
    /// round-trip "o" for the timestamps).
    /// </summary>
    private static object ToUpdatePayload(SubConsultantPayout p) => new
    {
        p.ProjectId, p.InvoiceId, p.VendorName,
        p.AmountExclVat, p.AmountInclVat, p.VatRate,
        DateReceived = p.DateReceived.ToString("yyyy-MM-dd"),
        DatePaid = p.DatePaid?.ToString("yyyy-MM-dd"),
        p.Notes, pdf_onedrive_path = p.PdfOneDrivePath, p.ThumbnailStoragePath,
        UpdatedAt = p.UpdatedAt.ToString("o"),
        DeletedAt = p.DeletedAt?.ToString("o")
    };
}
