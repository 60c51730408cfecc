using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Looks up cost + chargeout rates for an employee from Supabase (staff + staff_salary_history
/// + staff_rate_history).
/// </summary>
public sealed class CloudPersonnelRateService
{
    private readonly SupabaseClient _supabase;

    private static Guid TenantFilter => TenantContext.ReadFilter;

    public CloudPersonnelRateService(SupabaseClient supabase)
    {
        _supabase = supabase;
    }

    /// <summary>
    /// Fetch cost + chargeout rate for <paramref name="employeeName"/> as at <paramref name="asOf"/>.
    /// Reads staff, staff_salary_history and staff_rate_history via separate PostgREST queries.
    /// Returns null-null on miss; no local fallback — the Invoice module reads only Supabase.
    /// </summary>
    public async Task<(decimal? cost, decimal? chargeout)> GetRatesAtAsync(
        string employeeName, DateTime asOf)
    {
        if (string.IsNullOrWhiteSpace(employeeName))
            return (null, null);

        try
        {
            // Use the raw HTTP client with basic separate queries.
            using var http = _supabase.CreateAuthenticatedHttp();
            var asOfStr = asOf.ToString("yyyy-MM-dd");
            // The name is escaped into the query and matched with ilike without wildcards, so it
            // is case-insensitive but otherwise exact; a name containing % or _ is still read as a
            // pattern by ilike.
            var nameEsc = Uri.EscapeDataString(employeeName.Trim());
            // Find staff by name (case-insensitive) within the tenant
            var q1 = $"/rest/v1/staff" +
                     $"?tenant_id=eq.{TenantFilter}&name=ilike.{nameEsc}" +
                     "&select=id&limit=1";
            // A failed staff lookup returns null for both rates; later lookups can fail on their
            // own and return one rate without the other.
            var r1 = await http.GetAsync(q1);
            if (!r1.IsSuccessStatusCode) return (null, null);
            var staffJson = await r1.Content.ReadAsStringAsync();
            using var staffDoc = JsonDocument.Parse(staffJson);
            var staffArr = staffDoc.RootElement;
            if (staffArr.GetArrayLength() == 0) return (null, null);
            // GetString throws unless id is a JSON string; the catch below turns that into
            // null-null.
            var staffId = staffArr[0].TryGetProperty("id", out var idEl)
                ? idEl.GetString() : null;
            if (string.IsNullOrEmpty(staffId)) return (null, null);

            // Cost rate: latest salary_history row with effective_from <= asOf
            decimal? cost = null;
            {
                // Compared as date-only strings, so a row effective on the asOf day counts; asOf's
                // time of day is dropped.
                var qCost = $"/rest/v1/staff_salary_history" +
                            $"?staff_id=eq.{staffId}&effective_from=lte.{asOfStr}" +
                            "&select=cost_rate_per_hour&order=effective_from.desc&limit=1";
                // A non-success status leaves cost null but still tries the chargeout query.
                var rCost = await http.GetAsync(qCost);
                if (rCost.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await rCost.Content.ReadAsStringAsync());
                    var arr = doc.RootElement;
                    if (arr.GetArrayLength() > 0
                        && arr[0].TryGetProperty("cost_rate_per_hour", out var v)
                        && v.ValueKind == JsonValueKind.Number)
                    {
                        // Only JSON numbers are accepted; a null or string rate leaves the value
                        // null.
                        cost = v.GetDecimal();
                    }
                }
            }

            // Chargeout: latest rate_history row, same as-at gate
            decimal? chargeout = null;
            {
                var qRate = $"/rest/v1/staff_rate_history" +
                            $"?staff_id=eq.{staffId}&effective_from=lte.{asOfStr}" +
                            "&select=chargeout_rate_per_hour&order=effective_from.desc&limit=1";
                var rRate = await http.GetAsync(qRate);
                if (rRate.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await rRate.Content.ReadAsStringAsync());
                    var arr = doc.RootElement;
                    if (arr.GetArrayLength() > 0
                        && arr[0].TryGetProperty("chargeout_rate_per_hour", out var v)
                        && v.ValueKind == JsonValueKind.Number)
                    {
                        chargeout = v.GetDecimal();
                    }
                }
            }

            return (cost, chargeout);
        }
        catch (Exception ex)
        {
            // Any exception, including malformed JSON or a non-array body, gives null-null rather
            // than a partial result.
            Logger.Warn($"[Invoice] CloudPersonnelRateService: rate lookup for '{employeeName}' failed: {ex.Message}");
            return (null, null);
        }
    }
}
